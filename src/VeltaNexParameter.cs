using System.Data;
using System.Data.Common;
using System;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// A <see cref="DbParameter" /> implementation for the CUBRID database.
    /// </summary>
    /// <remarks>
    /// The underlying <see cref="VeltaNexDataType" /> can be inferred from the value of the parameter.
    /// </remarks>
    public sealed class VeltaNexParameter : DbParameter, ICloneable
    {
        private VeltaNexDataType innerDataType;
        private VeltaNexDataType dataType;
        private int size;
        private bool sourceColumnNullMapping;
        private object? value;
        private Encoding? parameterEncoding;
        /// <summary>
        /// While this is true, VeltaNexDataType and DbType are recomputed from Value on every read.
        /// Setting either property clears it, and only ResetDbType sets it again.
        /// </summary>
        private bool inferDataTypesFromValue = true;
        private DbType dbType = DbType.Object;
        private ParameterDirection direction = ParameterDirection.Input;
        private string name = string.Empty;
        private string sourceColumn = string.Empty;
        private DataRowVersion sourceVersion = DataRowVersion.Current;

        /// <summary>
        /// Marks the position of a positional ('?' or '@') parameter for
        /// index-based binding, </summary>
        /// <remarks>
        /// <c>-1</c> means the parameter is a named '$name' parameter, which is never bound by position.
        /// </remarks>
        public int Pos { get; set; } = -1;

        public VeltaNexParameter() { }

        public VeltaNexParameter(object value)
        {
            this.Value = value;
        }

        public VeltaNexParameter(VeltaNexDataType veltanexDataType)
        {
            this.VeltaNexDataType = veltanexDataType;
        }

        public VeltaNexParameter(string parameterName, object value)
        {
            this.ParameterName = parameterName;
            this.Value = value;
        }

        public VeltaNexParameter(string parameterName, DbType dbType)
        {
            this.ParameterName = parameterName;
            this.DbType = dbType;
        }

        public VeltaNexParameter(string parameterName, VeltaNexDataType veltanexDataType)
        {
            this.ParameterName = parameterName;
            this.VeltaNexDataType = veltanexDataType;
        }

        public VeltaNexParameter(string parameterName, VeltaNexDataType veltanexDataType, int size)
            : this(parameterName, veltanexDataType)
        {
            // A later Value assignment replaces this size for string and byte[] values.
            this.size = size;
        }

        public VeltaNexParameter(string parameterName, VeltaNexDataType veltanexDataType, int size, string sourceColumn)
            : this(parameterName, veltanexDataType, size)
        {
            this.SourceColumn = sourceColumn;
        }

        public VeltaNexParameter(string parameterName, DbType type, ParameterDirection dir, string col, DataRowVersion ver, object val)
        {
            this.ParameterName = parameterName;
            this.DbType = type;
            this.direction = dir;
            this.SourceColumn = col;
            this.sourceVersion = ver;
            // The field is assigned directly, bypassing the Value setter, so Size stays 0 here
            // instead of taking the string or array length.
            this.value = val;
        }

        public VeltaNexParameter(string parameterName, VeltaNexDataType veltanexDataType, ParameterDirection dir, string col, DataRowVersion ver, object val)
        {
            this.ParameterName = parameterName;
            this.VeltaNexDataType = veltanexDataType;
            this.direction = dir;
            this.SourceColumn = col;
            this.sourceVersion = ver;
            this.value = val;
        }

        public VeltaNexParameter(string parameterName, VeltaNexDataType veltanexDataType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            this.ParameterName = parameterName;
            this.VeltaNexDataType = veltanexDataType;
            this.size = size;
            this.direction = direction;
            this.IsNullable = isNullable;
            this.Precision = precision;
            this.Scale = scale;
            this.SourceColumn = sourceColumn;
            this.sourceVersion = sourceVersion;
            // Assigned directly so the explicit size argument is not overwritten by the value's
            // length.
            this.value = value;
        }

        /// <summary>
        /// The <see cref="VeltaNexDataType" /> of the parameter.
        /// </summary>
        public VeltaNexDataType VeltaNexDataType
        {
            get
            {
                if (inferDataTypesFromValue)
                    return InferFromValue();
                else
                    return dataType;
            }
            set
            {
                // Any type set here turns inference off, even CCI_U_TYPE_FIRST; ResetDbType is the
                // only way back. ToDbType throws VeltaNexException for types without a case.
                dataType = value;
                dbType = ToDbType(value);
                inferDataTypesFromValue = false;
            }
        }

        /// <summary>
        /// Gets or sets the inner <see cref="VeltaNexDataType" /> of the collection data type specified for JDBC-like
        /// <c>setArray</c> support. The set of valid values is limited to the following:
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_CHAR" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_NCHAR" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_VARNCHAR" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_STRING" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_BIT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_VARBIT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_NUMERIC" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_INT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_SHORT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_MONETARY" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_FLOAT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_DOUBLE" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_DATE" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_TIME" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_TIMESTAMP" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_DATETIME" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_BIGINT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_OBJECT" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_BLOB" />,
        /// <see cref="VeltaNexDataType.CCI_U_TYPE_CLOB" />.
        /// </summary>
        public VeltaNexDataType InnerVeltaNexDataType
        {
            get { return innerDataType; }
            set { innerDataType = value; }
        }

        /// <summary>
        /// The <see cref="DbType" /> of the parameter.
        /// </summary>
        public override DbType DbType
        {
            get
            {
                if (inferDataTypesFromValue)
                    return ToDbType(InferFromValue());
                return dbType;
            }
            set
            {
                // Object is the "unspecified" state (derived from the value when executing),
                // so route it through ResetDbType rather than mis-mapping it to CCI_U_TYPE_OBJECT.
                if (value == DbType.Object)
                {
                    ResetDbType();
                    return;
                }

                // FromDbType runs before any field changes, so a value it cannot map throws and
                // leaves the parameter as it was. Every defined DbType member has a case, so only
                // an out-of-range cast value reaches its default.
                dataType = FromDbType(value);
                // The requested DbType is stored as given and not recomputed from dataType.
                // Setting Boolean reads back as Boolean while the server type is CCI_U_TYPE_SHORT.
                dbType = value;
                inferDataTypesFromValue = false;
            }
        }

        public override ParameterDirection Direction
        {
            get { return direction; }
            set
            {
                direction = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the parameter is nullable or not.
        /// </summary>
        /// <remarks>
        /// The value of this property is ignored and therefore <see cref="VeltaNexParameter.IsNullable" />
        /// is not taken into account by CUBRID providers.
        /// </remarks>
        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get { return name; }
            // Null becomes empty, and an empty name is later refused by the collection's Validate.
            set { name = value ?? string.Empty; }
        }

        public override string SourceColumn
        {
            get { return sourceColumn; }
            set { sourceColumn = value ?? string.Empty; }
        }

        public override bool SourceColumnNullMapping
        {
            get { return sourceColumnNullMapping; }
            set { sourceColumnNullMapping = value; }
        }

        public override DataRowVersion SourceVersion
        {
            get { return sourceVersion; }
            set { sourceVersion = value; }
        }

        /// <summary>
        /// Gets or sets the value of the parameter. The actual type must be compatible with the underlying
        /// <see cref="VeltaNexDataType" />.
        /// </summary>
        public override object? Value
        {
            get { return value; }
            set
            {
                this.value = value;

                if (value is byte[] bytes)
                {
                    // Size follows the value only for byte arrays and strings. For a string it is
                    // the UTF-16 char count, not the encoded byte count, so "é" gives 1 though
                    // UTF-8 needs 2. Null and other value types keep the previous size.
                    this.size = bytes.Length;
                }
                else if (value is string s)
                {
                    this.size = s.Length;
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum size (in number of bytes) of the parameter value.
        /// </summary>
        /// <remarks>
        /// The value of this property is ignored and therefore <see cref="VeltaNexParameter.Size" /> is not
        /// taken into account by CUBRID providers except for BLOB/CLOB streaming,
        /// where Size (AUTO_BIND_MAX_SIZE) controls the maximum LOB payload bytes.
        /// See https://www.cubrid.org/manual/en/11.2/api/jdbc.html#auto-bind-max-size.
        /// For other types, size is advisory only.
        /// </remarks>
        public override int Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        /// <summary>
        /// Gets or sets floating point precision.
        /// </summary>
        /// <remarks>
        /// The value of this property is ignored and therefore <see cref="VeltaNexParameter.Precision" /> is not
        /// taken into account by CUBRID providers.
        /// </remarks>
        public override byte Precision { get; set; }

        /// <summary>
        /// Gets or sets floating point scale.
        /// </summary>
        /// <remarks>
        /// The value of this property is ignored and therefore <see cref="VeltaNexParameter.Scale" /> is not
        /// taken into account by CUBRID providers.
        /// </remarks>
        public override byte Scale { get; set; }

        /// <summary>
        /// Sets this parameter so that its <see cref="DbType" /> is determined by the underlying value.
        /// </summary>
        public override void ResetDbType()
        {
            inferDataTypesFromValue = true;
            // CCI_U_TYPE_FIRST is the no-type marker, and ToDbType maps it to DbType.Object.
            dataType = VeltaNexDataType.CCI_U_TYPE_FIRST;
            dbType = DbType.Object;
        }

        /// <summary>
        /// Gets whether the type is inferred or not by reading the value.
        /// </summary>
        public bool IsTypeInferred => inferDataTypesFromValue;

        private VeltaNexDataType InferFromValue()
        {
            // Null and DBNull give the marker type, so DbType reads as Object for them.
            if (value == null || value is DBNull)
                return VeltaNexDataType.CCI_U_TYPE_FIRST;

            VeltaNexDataType type = Protocol.ValueConverter.InferDataType(value.GetType());
            // A zero result from InferDataType is treated as a string.
            return type == 0 ? VeltaNexDataType.CCI_U_TYPE_STRING : type;
        }

        // http://msdn.microsoft.com/en-us/library/System.Data.DbType.aspx
        // http://www.cubrid.org/manual/91/en/sql/datatype.html
        public static VeltaNexDataType FromDbType(DbType type)
        {
            // Unsigned types widen to the next larger signed type so that their full range fits.
            // UInt16 up to 65535 needs INT, and UInt32 needs BIGINT. UInt64 up to
            // 18446744073709551615 exceeds BIGINT, so it goes to NUMERIC. Byte and Boolean fit in
            // SHORT.
            switch (type)
            {
                case DbType.Byte:
                case DbType.Boolean:
                case DbType.Int16:
                case DbType.SByte:
                    return VeltaNexDataType.CCI_U_TYPE_SHORT;

                case DbType.Int32:
                case DbType.UInt16:
                    return VeltaNexDataType.CCI_U_TYPE_INT;

                case DbType.Int64:
                case DbType.UInt32:
                    return VeltaNexDataType.CCI_U_TYPE_BIGINT;

                case DbType.UInt64:
                    return VeltaNexDataType.CCI_U_TYPE_NUMERIC;

                case DbType.AnsiString:
                // A Guid is sent as text.
                case DbType.Guid:
                case DbType.String:
                case DbType.Xml:
                    return VeltaNexDataType.CCI_U_TYPE_STRING;

                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                    return VeltaNexDataType.CCI_U_TYPE_CHAR;

                case DbType.Single:
                    return VeltaNexDataType.CCI_U_TYPE_FLOAT;

                case DbType.Double:
                    return VeltaNexDataType.CCI_U_TYPE_DOUBLE;

                case DbType.Decimal:
                case DbType.VarNumeric:
                    return VeltaNexDataType.CCI_U_TYPE_NUMERIC;

                case DbType.Currency:
                    return VeltaNexDataType.CCI_U_TYPE_MONETARY;

                case DbType.Date:
                    return VeltaNexDataType.CCI_U_TYPE_DATE;

                case DbType.Time:
                    return VeltaNexDataType.CCI_U_TYPE_TIME;

                case DbType.DateTime:
                case DbType.DateTime2:
                    return VeltaNexDataType.CCI_U_TYPE_DATETIME;

                case DbType.DateTimeOffset:
                    return VeltaNexDataType.CCI_U_TYPE_DATETIMETZ;

                case DbType.Binary:
                    return VeltaNexDataType.CCI_U_TYPE_VARBIT;

                // Reached only through direct calls, because the DbType setter intercepts Object
                // before calling here.
                case DbType.Object:
                    return VeltaNexDataType.CCI_U_TYPE_OBJECT;

                default:
                    throw new VeltaNexException(Messages.Get(MsgId.DbTypeCantBeMappedToVeltaNexDataType) + ": " + type.ToString());
            }
        }

        // http://msdn.microsoft.com/en-us/library/bbw6zyha.aspx
        // http://www.cubrid.org/manual/91/en/sql/datatype.html
        public static DbType ToDbType(VeltaNexDataType type)
        {
            // Several server types collapse onto one DbType, so ToDbType followed by FromDbType
            // need not return the starting type. TIMESTAMP gives DateTime, which maps back to
            // DATETIME. Types without a case throw.
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_FIRST:
                    return DbType.Object;

                case VeltaNexDataType.CCI_U_TYPE_SHORT:
                    return DbType.Int16;

                case VeltaNexDataType.CCI_U_TYPE_USHORT:
                    return DbType.UInt16;

                case VeltaNexDataType.CCI_U_TYPE_INT:
                    return DbType.Int32;

                case VeltaNexDataType.CCI_U_TYPE_UINT:
                    return DbType.UInt32;

                case VeltaNexDataType.CCI_U_TYPE_BIGINT:
                    return DbType.Int64;

                case VeltaNexDataType.CCI_U_TYPE_UBIGINT:
                    return DbType.UInt64;

                case VeltaNexDataType.CCI_U_TYPE_STRING:
                case VeltaNexDataType.CCI_U_TYPE_VARNCHAR:
                case VeltaNexDataType.CCI_U_TYPE_ENUM:
                case VeltaNexDataType.CCI_U_TYPE_JSON:
                case VeltaNexDataType.CCI_U_TYPE_GRAPH_OBJECT:
                    return DbType.String;

                case VeltaNexDataType.CCI_U_TYPE_CHAR:
                case VeltaNexDataType.CCI_U_TYPE_NCHAR:
                    return DbType.StringFixedLength;

                case VeltaNexDataType.CCI_U_TYPE_FLOAT:
                    return DbType.Single;

                case VeltaNexDataType.CCI_U_TYPE_DOUBLE:
                    return DbType.Double;

                case VeltaNexDataType.CCI_U_TYPE_MONETARY:
                    return DbType.Currency;

                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                    return DbType.Decimal;

                case VeltaNexDataType.CCI_U_TYPE_DATE:
                    return DbType.Date;

                case VeltaNexDataType.CCI_U_TYPE_TIME:
                    return DbType.Time;

                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                    return DbType.DateTime;

                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMETZ:
                    return DbType.DateTimeOffset;

                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                    return DbType.Binary;

                // CLOB reads as String, while BLOB reads as Binary.
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    return DbType.String;

                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                case VeltaNexDataType.CCI_U_TYPE_RESULTSET:
                    return DbType.Object;

                default:
                    throw new VeltaNexException(Messages.Get(MsgId.VeltaNexDataTypeCantBeMappedToDbType) + ": " + type.ToString());
            }
        }

        public void SetParameterEncoding(Encoding encoding)
        {
            this.parameterEncoding = encoding;
        }

        public Encoding? GetParameterEncoding()
        {
            return this.parameterEncoding;
        }

        public override string ToString()
        {
            // May be empty, since ParameterName turns null into empty.
            return name;
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        public VeltaNexParameter Clone()
        {
            // Fields are copied directly so no setter re-runs: the inference flag, the size and
            // the stored DbType stay exactly as they are. Value and encoding are shared
            // references, not copies.
            return new VeltaNexParameter()
            {
                name = name,
                dataType = dataType,
                dbType = dbType,
                inferDataTypesFromValue = inferDataTypesFromValue,
                innerDataType = innerDataType,
                size = size,
                direction = direction,
                IsNullable = IsNullable,
                Precision = Precision,
                Scale = Scale,
                sourceColumn = sourceColumn,
                sourceVersion = sourceVersion,
                sourceColumnNullMapping = sourceColumnNullMapping,
                value = value,
                parameterEncoding = parameterEncoding,
                Pos = Pos,
            };
        }
    }
}
