using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// A <see cref="DbParameterCollection" /> implementation for the CUBRID database.
    /// </summary>
    public sealed class VeltaNexParameterCollection : DbParameterCollection, IList<VeltaNexParameter>
    {
        private Encoding? parametersEncoding;
        private readonly List<VeltaNexParameter> paramList = new List<VeltaNexParameter>();

        public VeltaNexParameterCollection()
        {
        }

        public string sql { get; set; }

        /// <summary>
        /// Gets the number of <see cref="VeltaNexParameter" /> objects in the collection.
        /// </summary>
        public override int Count => paramList.Count;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="VeltaNexParameterCollection" /> has a fixed size.
        /// </summary>
        public override bool IsFixedSize => false;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="VeltaNexParameterCollection" /> is read-only.
        /// </summary>
        public override bool IsReadOnly => false;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="VeltaNexParameterCollection" /> is synchronized.
        /// </summary>
        public override bool IsSynchronized => (paramList as ICollection).IsSynchronized;

        /// <summary>
        /// Gets an object that can be used to synchronize access to the <see cref="VeltaNexParameterCollection" />.
        /// </summary>
        public override object SyncRoot => (paramList as ICollection).SyncRoot;

        /// <summary>
        /// Gets the parameter at the given index.
        /// </summary>
        /// <param name="index">The index of the parameter.</param>
        /// <returns>The <see cref="VeltaNexParameter" /> object.</returns>
        public new VeltaNexParameter this[int index]
        {
            get { return (VeltaNexParameter)GetParameter(index); }
            set { SetParameter(index, value); }
        }

        /// <summary>
        /// Gets the <see cref="VeltaNexParameter" /> object with the given name.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <returns>The <see cref="VeltaNexParameter" /> object.</returns>
        public new VeltaNexParameter this[string name]
        {
            get { return (VeltaNexParameter)GetParameter(name); }
            set { SetParameter(name, value); }
        }

        /// <summary>
        /// Removes all parameters from the collection.
        /// </summary>
        public override void Clear()
        {
            paramList.Clear();
        }

        /// <summary>
        /// Sets the encoding for all parameters in the collection.
        /// </summary>
        /// <param name="encoding"></param>
        public void SetParametersEncoding(Encoding encoding)
        {
            this.parametersEncoding = encoding;
        }

        /// <summary>
        /// Gets the parameters encoding.
        /// </summary>
        /// <returns></returns>
        public Encoding? GetParametersEncoding()
        {
            return this.parametersEncoding;
        }

        // A prefixed parameter name starts with '?' or '@'.
        internal static bool IsValidName(string name)
        {
            // Only '?' and '@' count as prefixes, and IndexOf strips just these when matching
            // aliases.
            return !string.IsNullOrEmpty(name) && (name[0] == '?' || name[0] == '@');
        }

        // What this collection accepts as a parameter name: '@'/'?' or a
        // letter/underscore.
        internal static bool IsAcceptedName(string name)
        {
            // Example: "@id", "?id", "id" and "_id" pass, while "1id", "$id" and "" fail.
            return IsValidName(name) || (!string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_'));
        }

        // A positional placeholder is named '?'; every other
        // parameter has a name.
        internal static bool IsPositionalName(string name)
        {
            // Only the bare "?" is positional. "?id" is a named parameter with a '?' prefix.
            return name == "?";
        }

        private void ValidateIndex(int index)
        {
            if (index < 0 || index >= Count)
                throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// Gets the <see cref="VeltaNexParameter" /> object at the given index.
        /// </summary>
        /// <param name="index">The index of the parameter.</param>
        /// <returns>The <see cref="VeltaNexParameter" /> object.</returns>
        protected override DbParameter GetParameter(int index)
        {
            ValidateIndex(index);
            return paramList[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            int index = IndexOf(parameterName);

            if (index < 0)
            {
                // An unprefixed name that is not found gets the missing-prefix message, even
                // though unprefixed names are accepted on add. A null name gets the generic
                // not-found message.
                if (parameterName != null && !IsValidName(parameterName))
                    throw new ArgumentException(Messages.Get(MsgId.ParameterNotFoundMissingPrefix));
                else
                    throw new ArgumentException(parameterName + ": " + Messages.Get(MsgId.ParameterNotFound));
            }

            return paramList[index];
        }

        /// <summary>
        /// Adds a new <see cref="VeltaNexParameter" /> parameter.
        /// </summary>
        public void Add()
        {
            // This skips Validate, so the added parameter has an empty name and no lookup by name
            // can find it.
            paramList.Add(new VeltaNexParameter());
        }

        public override int Add(object value)
        {
            VeltaNexParameter param = Validate(value);
            paramList.Add(param);
            return paramList.Count - 1;
        }

        /// <summary>
        /// Adds the specified System.Data.VeltaNexClient.VeltaNexParameter object to the <see cref="VeltaNexParameterCollection" />.
        /// </summary>
        /// <param name="parameter">The System.Data.VeltaNexClient.VeltaNexParameter to add to the collection.</param>
        /// <returns>The System.Data.VeltaNexClient.VeltaNexParameter object.</returns>
        public VeltaNexParameter Add(VeltaNexParameter parameter)
        {
            this.Add((object)parameter);
            return parameter;
        }

        public VeltaNexParameter Add(string parameterName, VeltaNexDataType dataType)
        {
            return Add(new VeltaNexParameter(parameterName, dataType));
        }

        public VeltaNexParameter Add(string parameterName, VeltaNexDataType dataType, int size)
        {
            return Add(new VeltaNexParameter(parameterName, dataType, size));
        }

        public VeltaNexParameter AddWithValue(string parameterName, object? value)
        {
            // Null is stored as DBNull, so the inferred type is the no-type marker and DbType
            // reads Object.
            return Add(new VeltaNexParameter(parameterName, value ?? DBNull.Value));
        }

        /// <summary>
        /// Adds a new <see cref="VeltaNexParameter" /> parameter for a placeholder.
        /// </summary>
        /// <returns>The added <see cref="VeltaNexParameter" /> object.</returns>
        public VeltaNexParameter AddPositional(object? value)
        {
            // This skips Validate, so the same instance may be added twice. A VeltaNexParameter that
            // keeps a name like "id" is added without the uniqueness check. Only an empty name is
            // replaced by "?".
            VeltaNexParameter? param = value as VeltaNexParameter;
            if(!(value is VeltaNexParameter))
                param = new VeltaNexParameter("?",value ?? DBNull.Value);

            if (string.IsNullOrEmpty(param.ParameterName))
                param.ParameterName = "?";

            paramList.Add(param);
            return param;
        }

        public override void AddRange(Array values)
        {
            // Each item goes through Validate. If one throws, the items before it stay added.
            foreach (object obj in values)
                this.Add(obj);
        }

        public override bool Contains(object? value)
        {
            VeltaNexParameter? parameter = value as VeltaNexParameter;
            // Null or a non-parameter throws here, while Remove(object) ignores them. Matching
            // uses Equals, which VeltaNexParameter does not override, so it is by reference.
            if (parameter == null)
                throw new ArgumentException(Messages.Get(MsgId.ArgumentMustBeVeltaNexParameter));

            return paramList.Contains(parameter);
        }

        public override bool Contains(string parameterName)
        {
            return (IndexOf(parameterName) >= 0);
        }

        public override void CopyTo(Array array, int index)
        {
            (paramList as ICollection).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return paramList.GetEnumerator();
        }

        IEnumerator<VeltaNexParameter> IEnumerable<VeltaNexParameter>.GetEnumerator()
        {
            return paramList.GetEnumerator();
        }

        public override int IndexOf(object? value)
        {
            VeltaNexParameter? parameter = value as VeltaNexParameter;
            if (parameter == null)
                throw new ArgumentException(Messages.Get(MsgId.ArgumentMustBeVeltaNexParameter));

            return paramList.IndexOf(parameter);
        }


        // NOTE: Only for named parameters
        public override int IndexOf(string? parameterName)
        {
            // Positional "?" parameters can never be found by name, so RemoveAt(string) and the
            // string indexer cannot reach them.
            if (string.IsNullOrEmpty(parameterName) || IsPositionalName(parameterName))
                return -1;

            // An exact case-insensitive match wins over any alias match, even one earlier in the
            // list.
            for (int i = 0; i < paramList.Count; ++i)
            {
                if (string.Equals(paramList[i].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            // try to guess the dialects, so that:
            // - '@a' will also match 'a', and vice versa
            var specifier = IsValidName(parameterName) ? parameterName[0] : '\0';
            // The second pass strips one leading '?' or '@' from both sides. For example, "id"
            // finds "@id" or "?id", and "?id" finds "@id" or "id". "@id" finds "id" but skips
            // "?id".
            var name = specifier != '\0' ? parameterName.Substring(1) : parameterName;
            for (int i = 0; i < paramList.Count; ++i)
            {
                string paramName = paramList[i].ParameterName;
                if (string.IsNullOrEmpty(paramName) || IsPositionalName(paramName)) continue;

                var paramSpecifier = IsValidName(paramName) ? paramName[0] : '\0';
                var paramAlias = paramSpecifier != '\0' ? paramName.Substring(1) : paramName;

                if (string.Equals(paramAlias, name, StringComparison.OrdinalIgnoreCase))
                {
                    // '@xyz' is bindable to '?' due to volatility, but not vice versa.
                    if (specifier == '@' && paramSpecifier == '?')
                        continue;

                    return i;
                }
            }

            return -1;
        }

        public override void Insert(int index, object value)
        {
            // Unlike ValidateIndex, index == Count is allowed here and appends.
            if (index < 0 || index > Count)
                throw new IndexOutOfRangeException();

            paramList.Insert(index, Validate(value));
        }

        public override void Remove(object value)
        {
            VeltaNexParameter? parameter = value as VeltaNexParameter;
            if (parameter != null)
                _ = paramList.Remove(parameter);
        }

        public override void RemoveAt(int index)
        {
            ValidateIndex(index);
            paramList.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new ArgumentException(parameterName + ": " + Messages.Get(MsgId.ParameterNotFound));

            paramList.RemoveAt(index);
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            ValidateIndex(index);

            VeltaNexParameter? parameter = value as VeltaNexParameter;
            if (parameter == null)
                throw new ArgumentException(Messages.Get(MsgId.OnlyVeltaNexParameterObjectsAreValid));

            // Only the name form is checked. Validate's same-instance and unique-name checks do
            // not run when replacing.
            if (!IsAcceptedName(parameter.ParameterName))
                throw new ArgumentException(Messages.Get(MsgId.ParameterNameMustStartWith));
            else
                paramList[index] = parameter;
        }

        protected override void SetParameter(string? parameterName, DbParameter value)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
                throw new ArgumentException(parameterName + ": " + Messages.Get(MsgId.ParameterNotFound));

            SetParameter(index, value);
        }

        private VeltaNexParameter Validate(object? value)
        {
            VeltaNexParameter? parameter = value as VeltaNexParameter;

            if (parameter == null)
                throw new ArgumentException(Messages.Get(MsgId.OnlyVeltaNexParameterObjectsAreValid));
            if (string.IsNullOrEmpty(parameter.ParameterName))
                throw new ArgumentException(Messages.Get(MsgId.ParametersMustBeNamed));
            else if (!IsAcceptedName(parameter.ParameterName))
                throw new ArgumentException(Messages.Get(MsgId.ParameterNameMustStartWith));

            // This applies to positional parameters too: one instance cannot be added twice
            // through Add or Insert.
            if (paramList.Contains(parameter))
                throw new ArgumentException(Messages.Get(MsgId.ParameterAlreadyAdded));

            // Any number of positional ('?') parameters is allowed; named ones
            // must be unique (every named name is non-empty by now).
            if (!IsPositionalName(parameter.ParameterName))
            {
                // The comparison uses the full name, prefix included, so "@id" and "id" may both
                // be added. IndexOf then returns whichever matches exactly.
                var same = paramList.Any(p =>
                                string.Equals(p.ParameterName, parameter.ParameterName, StringComparison.OrdinalIgnoreCase)
                            );
                if (same)
                    throw new ArgumentException(Messages.Get(MsgId.ParameterAlreadyAdded) + ": " + parameter.ParameterName);
            }

            return parameter;
        }

        #region IList<VeltaNexParameter> implementation

        /// <summary>
        /// These explicit IList members do not throw on null or foreign items as the object
        /// overloads do. Insert and Add still go through Validate.
        /// </summary>
        int IList<VeltaNexParameter>.IndexOf(VeltaNexParameter item)
        {
            return paramList.IndexOf(item);
        }

        /// <summary>
        /// Inserts a single element into the collection at the specified index.
        /// </summary>
        /// <param name="index">The index at which item should be inserted.</param>
        /// <param name="item">The element to insert.</param>
        void IList<VeltaNexParameter>.Insert(int index, VeltaNexParameter item)
        {
            Insert(index, item);
        }

        void ICollection<VeltaNexParameter>.Add(VeltaNexParameter item)
        {
            Add(item);
        }

        bool ICollection<VeltaNexParameter>.Contains(VeltaNexParameter item)
        {
            return paramList.Contains(item);
        }

        void ICollection<VeltaNexParameter>.CopyTo(VeltaNexParameter[] array, int arrayIndex)
        {
            paramList.CopyTo(array, arrayIndex);
        }

        bool ICollection<VeltaNexParameter>.Remove(VeltaNexParameter item)
        {
            return paramList.Remove(item);
        }
        #endregion
    }
}
