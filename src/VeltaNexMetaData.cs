/*
 * Classifies broker type names: the Is… predicates and SupportsScale each lowercase the name with
 * the invariant culture and test it against a fixed set of spellings, while NameToType turns a
 * declared type name into a VeltaNexDataType. All members are static and share no state, so they
 * can be called in any order. The predicates dereference the name directly, so a null name throws
 * NullReferenceException; only NameToType accepts null.
 */
using System;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
	    /// <summary>VeltaNex‑specific metadata utilities.</summary>
	    public class VeltaNexMetaData
    {
        /// <summary>
        /// The match is exact after lowercasing, so "NUMERIC" is numeric but " numeric" or
        /// "numeric(10,2)" is not, because nothing here trims or strips a precision suffix the way
        /// NameToType does.
        /// </summary>
        public static bool IsNumericType(string typeName)
        {
            switch (typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "int":
                case "integer":
                case "numeric":
                case "decimal":
                case "real":
                case "double":
                case "serial":
                case "bigint":
                case "float":
                case "short":
                case "smallint":
                case "monetary":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both the "nvarchar" and "varnchar" spellings count as text, but multiword forms such as
        /// "char varying", which NameToType accepts, return false here.
        /// </summary>
        public static bool IsTextType(string typeName)
        {
            string checkStr = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (checkStr == "varchar" ||
                checkStr == "char" ||
                checkStr == "string" ||
                checkStr == "nchar" ||
                checkStr == "nvarchar" ||
                checkStr == "varnchar")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// "bit varying" matches only with exactly one space between the words; any other spacing
        /// returns false.
        /// </summary>
        public static bool IsBitType(string typeName)
        {
            string checkStr = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (checkStr == "bit" ||
                checkStr == "bit varying" ||
                checkStr == "varbit")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// "list" and "sequence" are both accepted, matching NameToType, which maps both to
        /// CCI_U_TYPE_SEQUENCE.
        /// </summary>
        public static bool IsCollectionType(string typeName)
        {
            string checkStr = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (checkStr == "set" ||
                checkStr == "multiset" ||
                checkStr == "list" ||
                checkStr == "sequence")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The zone-bearing and local-zone variants count as date/time types alongside the plain
        /// ones.
        /// </summary>
        public static bool IsDateTimeType(string typeName)
        {
            switch (typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "date":
                case "time":
                case "datetime":
                case "timestamp":
                case "datetimetz":
                case "datetimeltz":
                case "timestamptz":
                case "timestampltz":
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLOBType(string typeName)
        {
            string checkStr = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (checkStr == "blob" ||
                checkStr == "clob")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// float and real report scale support here, even though NameToType maps REAL to the FLOAT
        /// type code rather than NUMERIC.
        /// </summary>
        public static bool SupportsScale(string typeName)
        {
            string checkStr = typeName.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (checkStr == "numeric" ||
                checkStr == "decimal" ||
                checkStr == "float" ||
                checkStr == "real")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the predicates, this accepts decorated names. It trims the input, removes any
        /// parenthesised suffix and then matches upper-case spellings, so several aliases can share
        /// one code, such as DECIMAL and NUMERIC, or INT and INTEGER.
        /// </summary>
        public static VeltaNexDataType NameToType(string typeName)
        {
            // A null name yields the same CCI_U_TYPE_FIRST result as an unrecognised one, so
            // callers cannot tell the two apart.
            if (typeName == null) return VeltaNexDataType.CCI_U_TYPE_FIRST;
            string name = typeName.Trim();
            int paren = name.IndexOf('(');
            // Example: "  varchar(255) " is trimmed to "varchar(255)", '(' is found at index 7 and
            // the name becomes "varchar", which maps to CCI_U_TYPE_STRING. A name that starts with
            // '(' keeps its parenthesis and falls through to the default.
            if (paren > 0) name = name.Substring(0, paren).TrimEnd();
            // Multiword cases such as "CHAR VARYING" match only with a single inner space, because
            // only the ends of the name are trimmed.
            switch (name.ToUpper(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "STRING": return VeltaNexDataType.CCI_U_TYPE_STRING;
                case "CHAR": return VeltaNexDataType.CCI_U_TYPE_CHAR;
                case "VARCHAR": return VeltaNexDataType.CCI_U_TYPE_STRING;
                case "DATE": return VeltaNexDataType.CCI_U_TYPE_DATE;
                case "DATETIME": return VeltaNexDataType.CCI_U_TYPE_DATETIME;
                case "TIME": return VeltaNexDataType.CCI_U_TYPE_TIME;
                case "TIMESTAMP": return VeltaNexDataType.CCI_U_TYPE_TIMESTAMP;
                case "NUMERIC": return VeltaNexDataType.CCI_U_TYPE_NUMERIC;
                case "DECIMAL": return VeltaNexDataType.CCI_U_TYPE_NUMERIC;
                case "SET": return VeltaNexDataType.CCI_U_TYPE_SET;
                case "MULTISET": return VeltaNexDataType.CCI_U_TYPE_MULTISET;
                case "SEQUENCE": return VeltaNexDataType.CCI_U_TYPE_SEQUENCE;
                case "SHORT": return VeltaNexDataType.CCI_U_TYPE_SHORT;
                case "BIT": return VeltaNexDataType.CCI_U_TYPE_BIT;
                case "VARBIT": return VeltaNexDataType.CCI_U_TYPE_VARBIT;
                case "INTEGER": return VeltaNexDataType.CCI_U_TYPE_INT;
                case "INT": return VeltaNexDataType.CCI_U_TYPE_INT;
                case "BIGINT": return VeltaNexDataType.CCI_U_TYPE_BIGINT;
                case "FLOAT": return VeltaNexDataType.CCI_U_TYPE_FLOAT;
                case "DOUBLE": return VeltaNexDataType.CCI_U_TYPE_DOUBLE;
                case "BLOB": return VeltaNexDataType.CCI_U_TYPE_BLOB;
                case "CLOB": return VeltaNexDataType.CCI_U_TYPE_CLOB;
                case "MONETARY": return VeltaNexDataType.CCI_U_TYPE_MONETARY;
                case "NCHAR": return VeltaNexDataType.CCI_U_TYPE_NCHAR;
                case "VARNCHAR": return VeltaNexDataType.CCI_U_TYPE_VARNCHAR;
                case "ENUM": return VeltaNexDataType.CCI_U_TYPE_ENUM;
                case "OBJECT": return VeltaNexDataType.CCI_U_TYPE_OBJECT;
                case "SMALLINT": return VeltaNexDataType.CCI_U_TYPE_SHORT;
                case "REAL": return VeltaNexDataType.CCI_U_TYPE_FLOAT;
                case "LIST": return VeltaNexDataType.CCI_U_TYPE_SEQUENCE;
                case "BIT VARYING": return VeltaNexDataType.CCI_U_TYPE_VARBIT;
                case "CHAR VARYING": return VeltaNexDataType.CCI_U_TYPE_STRING;
                case "CHARACTER VARYING": return VeltaNexDataType.CCI_U_TYPE_STRING;
                case "NCHAR VARYING": return VeltaNexDataType.CCI_U_TYPE_VARNCHAR;
                case "JSON": return VeltaNexDataType.CCI_U_TYPE_JSON;
                case "TIMESTAMPTZ": return VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ;
                case "TIMESTAMPLTZ": return VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ;
                case "DATETIMETZ": return VeltaNexDataType.CCI_U_TYPE_DATETIMETZ;
                case "DATETIMELTZ": return VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ;
                // Every unlisted name ends here, and so does a name that is empty after trimming.
                default: return VeltaNexDataType.CCI_U_TYPE_FIRST;
            }
        }
    }
}
