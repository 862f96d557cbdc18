/*
 * Holds the description of one result column: its type, its element type for collections, its
 * charset, scale and precision, its names, its table, its default value and its key and index
 * flags. It is a plain settable holder with no logic of its own.
 */
using System.Text;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Metadata of one result column, as the broker describes it.
    /// </summary>
    public sealed class ColumnMetaData
    {
        public VeltaNexDataType Type { get; set; }
        /// <summary>The element type of a collection column.</summary>
        public VeltaNexDataType ElementType { get; set; }
        /// <summary>
        /// CharsetId and Charset are set separately, and nothing here keeps the two in agreement.
        /// </summary>
        public int CharsetId { get; set; }
        public Encoding Charset { get; set; }
        public short Scale { get; set; }
        public int Precision { get; set; }
        public string Name { get; set; }
        public string RealName { get; set; }
        public string Table { get; set; }
        public bool IsNullable { get; set; }
        public string DefaultValue { get; set; }
        public bool IsAutoIncrement { get; set; }
        public bool IsUniqueKey { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsReverseIndex { get; set; }
        public bool IsReverseUnique { get; set; }
        public bool IsForeignKey { get; set; }
        public bool IsShared { get; set; }
    }
}
