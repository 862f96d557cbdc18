// Stand-in for the VeltaNex broker, for tests and the example only: it is not the real broker.
// Splits SQL texts into statements, numbers their ? markers and tells each statement's type.
using System.Globalization;
using System.Text;
using VeltaNex.Data.VeltaNexClient;

namespace VeltaNexBroker
{
    /// <summary>One statement of a SQL text, its markers numbered ?1, ?2, ... for SQLite.</summary>
    internal sealed class SqlStatement
    {
        public string Text { get; set; }
        public string Numbered { get; set; }
        public int Markers { get; set; }
        public VeltaNexStatementType Type { get; set; }
    }

    internal static class SqlText
    {
        /// <summary>
        /// Splits at ';' outside quotes and comments; each ? marker becomes ?n, counted from 1
        /// within its statement.
        /// </summary>
        public static List<SqlStatement> Split(string sql)
        {
            var statements = new List<SqlStatement>();
            var text = new StringBuilder();
            var numbered = new StringBuilder();
            int markers = 0;
            int i = 0;
            while (i <= sql.Length)
            {
                char c = i < sql.Length ? sql[i] : ';';
                int end = i + 1;
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    end = sql.IndexOf(close, i + 1);
                    end = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                }
                else if (c == ';')
                {
                    if (text.ToString().Trim().Length > 0)
                    {
                        statements.Add(new SqlStatement
                        {
                            Text = text.ToString().Trim(),
                            Numbered = numbered.ToString().Trim(),
                            Markers = markers,
                            Type = TypeOf(text.ToString()),
                        });
                    }
                    text.Clear();
                    numbered.Clear();
                    markers = 0;
                    i++;
                    continue;
                }
                else if (c == '?')
                {
                    text.Append(c);
                    numbered.Append('?').Append((++markers).ToString(CultureInfo.InvariantCulture));
                    i++;
                    continue;
                }
                string piece = sql.Substring(i, end - i);
                text.Append(piece);
                numbered.Append(piece);
                i = end;
            }
            return statements;
        }

        /// <summary>The statement type from the first words of the statement.</summary>
        public static VeltaNexStatementType TypeOf(string sql)
        {
            string[] words = sql.Trim().Split(new[] { ' ', '\t', '\r', '\n', '(' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string first = words.Length > 0 ? words[0].ToUpperInvariant() : string.Empty;
            string second = words.Length > 1 ? words[1].ToUpperInvariant() : string.Empty;
            if (first.StartsWith("?", StringComparison.Ordinal))
            {
                return VeltaNexStatementType.VELTANEX_STMT_CALL_SP;
            }
            switch (first)
            {
                case "SELECT":
                case "WITH":
                case "VALUES":
                case "PRAGMA":
                case "EXPLAIN":
                    return VeltaNexStatementType.VELTANEX_STMT_SELECT;
                case "INSERT":
                case "REPLACE":
                    return VeltaNexStatementType.VELTANEX_STMT_INSERT;
                case "UPDATE":
                    return VeltaNexStatementType.VELTANEX_STMT_UPDATE;
                case "DELETE":
                    return VeltaNexStatementType.VELTANEX_STMT_DELETE;
                case "CALL":
                    return VeltaNexStatementType.VELTANEX_STMT_CALL_SP;
                case "ALTER":
                    return VeltaNexStatementType.VELTANEX_STMT_ALTER_CLASS;
                case "COMMIT":
                case "END":
                    return VeltaNexStatementType.VELTANEX_STMT_COMMIT_WORK;
                case "ROLLBACK":
                    return VeltaNexStatementType.VELTANEX_STMT_ROLLBACK_WORK;
                case "SAVEPOINT":
                    return VeltaNexStatementType.VELTANEX_STMT_SAVEPOINT;
                case "CREATE":
                    return second == "INDEX" || second == "UNIQUE" ? VeltaNexStatementType.VELTANEX_STMT_CREATE_INDEX
                        : second == "TRIGGER" ? VeltaNexStatementType.VELTANEX_STMT_CREATE_TRIGGER
                        : VeltaNexStatementType.VELTANEX_STMT_CREATE_CLASS;
                case "DROP":
                    return second == "INDEX" ? VeltaNexStatementType.VELTANEX_STMT_DROP_INDEX
                        : second == "TRIGGER" ? VeltaNexStatementType.VELTANEX_STMT_DROP_TRIGGER
                        : VeltaNexStatementType.VELTANEX_STMT_DROP_CLASS;
                default:
                    return VeltaNexStatementType.VELTANEX_STMT_UNKNOWN;
            }
        }

        /// <summary>Quotes an identifier for SQLite.</summary>
        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
