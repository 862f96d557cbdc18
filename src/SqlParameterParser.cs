/*
 * Rewrites SQL that mixes parameter markers into the positional form the server receives, then
 * maps each marker to a parameter index. Parse walks the text once and copies literals, comments
 * and bracketed identifiers untouched. It replaces ?, ?name and accepted @name markers with a bare
 * ?, recording each name and input offset. Bind then takes the marker list: a leading '? =' goes
 * to the first return-value parameter, named markers are looked up, and unnamed markers take the
 * leftover parameters in order. Parse must run before Bind, because Bind relies on the rewritten
 * text and the marker order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient
{
    internal static class SqlParameterParser
    {
        internal sealed class Marker
        {
            public Marker(string name, int position)
            {
                Name = name;
                Position = position;
            }
            public string Name { get; }
            public int Position { get; }
        }

        /// <summary>
        /// Markers are kept in the order of the ? placeholders in Sql, so marker m lines up with
        /// the m-th placeholder the server sees.
        /// </summary>
        internal sealed class ParsedSql
        {
            public ParsedSql(string sql, List<Marker> markers)
            {
                Sql = sql;
                Markers = markers;
            }
            public string Sql { get; }
            public List<Marker> Markers { get; }
        }

        private static bool IsIdentStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsIdentPart(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
        }

        /// <summary>
        /// Rewrites SQL so the server sees only positional ? markers: every ?
        /// and ?name marker becomes ?, and an @name becomes ? when isKnownName
        /// accepts it. Quoted text, comments and bracketed identifiers are
        /// copied unchanged.
        /// </summary>
        public static ParsedSql Parse(string sql, Func<string, bool> isKnownName)
        {
            List<Marker> markers = new List<Marker>();
            if (string.IsNullOrEmpty(sql))
            {
                return new ParsedSql(sql ?? string.Empty, markers);
            }
            StringBuilder output = new StringBuilder(sql.Length);
            int i = 0;
            int length = sql.Length;
            // Set by a MATCH or PATH_COMP keyword and cleared at the next ';', which limits the
            // dash-bracket rule below to the rest of that statement.
            bool scanning = false;
            while (i < length)
            {
                char c = sql[i];
                // Single-, double- and back-quoted literals are copied whole, so a ? or @name
                // inside them is never taken as a marker.
                if (c == '\'' || c == '"' || c == '`')
                {
                    int end = SkipQuoted(sql, i, c);
                    output.Append(sql, i, end - i);
                    i = end;
                    continue;
                }
                // FollowsDash inspects the output written so far. In 'MATCH (a)-[e:?x]->(b)' the
                // '[' is therefore emitted alone, and the ?x inside it still becomes a marker
                // instead of being copied verbatim as a bracketed identifier.
                if (c == '[' && scanning && FollowsDash(output))
                {
                    // after MATCH or PATH_COMP, a bracket following a dash is not a quoted identifier
                    output.Append(c);
                    i++;
                    continue;
                }
                if (c == ';')
                {
                    scanning = false;
                }
                // Whole words are copied at once, so MATCH and PATH_COMP match only as complete
                // words and not inside names such as 'xmatch'.
                if (IsIdentStart(c) && (i == 0 || !IsIdentPart(sql[i - 1])))
                {
                    int b = i + 1;
                    while (b < length && IsIdentPart(sql[b]))
                    {
                        b++;
                    }
                    string word = sql.Substring(i, b - i);
                    if (string.Equals(word, "MATCH", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(word, "PATH_COMP", StringComparison.OrdinalIgnoreCase))
                    {
                        scanning = true;
                    }
                    output.Append(word);
                    i = b;
                    continue;
                }
                // An unclosed '[' copies the rest of the input unchanged, so no markers are found
                // after it.
                if (c == '[')
                {
                    int close = sql.IndexOf(']', i + 1);
                    int b = close < 0 ? length : close + 1;
                    output.Append(sql, i, b - i);
                    i = b;
                }
                else if ((c == '-' && i + 1 < length && sql[i + 1] == '-') || (c == '/' && i + 1 < length && sql[i + 1] == '/'))
                {
                    // A line comment (-- or //) runs up to, but not including, the newline, which
                    // the next pass copies as a plain character; with no newline the comment takes
                    // the rest of the text.
                    int end = sql.IndexOf('\n', i);
                    int b = end < 0 ? length : end;
                    output.Append(sql, i, b - i);
                    i = b;
                }
                else if (c == '/' && i + 1 < length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    int b = end < 0 ? length : end + 2;
                    output.Append(sql, i, b - i);
                    i = b;
                }
                else if (c == '?')
                {
                    if (i + 1 < length && IsIdentStart(sql[i + 1]))
                    {
                        int b = i + 1;
                        while (b < length && IsIdentPart(sql[b]))
                        {
                            b++;
                        }
                        // For '?id = 1' the recorded name is '?id' and the output becomes '? = 1'.
                        markers.Add(new Marker(sql.Substring(i, b - i), i));
                        output.Append('?');
                        i = b;
                    }
                    else
                    {
                        markers.Add(new Marker(null, i));
                        output.Append('?');
                        i++;
                    }
                }
                else if (c == '@' && i + 1 < length && IsIdentStart(sql[i + 1]))
                {
                    // An '@' directly after an identifier character, as in 'a@b', is copied alone
                    // and is not a marker.
                    if (i == 0 || !IsIdentPart(sql[i - 1]))
                    {
                        int b = i + 1;
                        while (b < length && IsIdentPart(sql[b]))
                        {
                            b++;
                        }
                        string name = sql.Substring(i, b - i);
                        // A null isKnownName accepts nothing, so every @name stays in the output
                        // as literal text.
                        if (isKnownName != null && isKnownName(name))
                        {
                            markers.Add(new Marker(name, i));
                            output.Append('?');
                        }
                        else
                        {
                            output.Append(name);
                        }
                        i = b;
                        continue;
                    }
                    output.Append(c);
                    i++;
                }
                else
                {
                    output.Append(c);
                    i++;
                }
            }
            return new ParsedSql(output.ToString(), markers);
        }

        /// <summary>True if the last significant character is a dash.</summary>
        private static bool FollowsDash(StringBuilder sb)
        {
            // Trailing whitespace is skipped, so '- [' also counts as following a dash; an empty
            // builder yields false.
            for (int i = sb.Length - 1; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(sb[i]))
                {
                    return sb[i] == '-';
                }
            }
            return false;
        }

        /// <summary>True if the SQL starts with ? followed by =.</summary>
        public static bool IsReturnMarker(string sql)
        {
            // Whitespace is ignored on both sides of the ?, so ' ?  = call f()' matches. '?x = 1'
            // does not match, because the character after the ? is not '='.
            string text = (sql ?? string.Empty).TrimStart();
            if (!text.StartsWith("?", StringComparison.Ordinal))
            {
                return false;
            }
            text = text.Substring(1).TrimStart();
            return text.StartsWith("=", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the index just past the closing quote, or the input length when the literal is
        /// unterminated. A doubled quote, as in 'it''s', is an escaped quote and does not end the
        /// literal.
        /// </summary>
        private static int SkipQuoted(string sql, int start, char quote)
        {
            int i = start + 1;
            int length = sql.Length;
            while (i < length)
            {
                if (sql[i] == quote)
                {
                    if (i + 1 < length && sql[i + 1] == quote)
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return length;
        }

        /// <summary>
        /// Maps every marker to an index in the parameter collection. Unnamed
        /// ? markers take the remaining parameters in collection order,
        /// skipping the ones bound by name and return values.
        /// </summary>
        public static int[] Bind(ParsedSql parsed, IList<VeltaNexParameter> parameters, Func<string, int> indexOfName)
        {
            int[] targets = new int[parsed.Markers.Count];
            HashSet<int> bound = new HashSet<int>();
            int returnIndex = -1;
            // The rewritten Sql also shows '? =' for a leading '?x =' or an accepted '@x =', so
            // the null-name check keeps named markers off the return path. If no parameter has
            // ReturnValue direction, returnIndex stays -1 and the first marker binds like any
            // other unnamed marker.
            if (targets.Length > 0 && parsed.Markers[0].Name == null && IsReturnMarker(parsed.Sql))
            {
                for (int k = 0; k < parameters.Count; k++)
                {
                    if (parameters[k].Direction == ParameterDirection.ReturnValue)
                    {
                        returnIndex = k;
                        break;
                    }
                }
            }
            for (int m = 0; m < targets.Length; m++)
            {
                Marker marker = parsed.Markers[m];
                if (m == 0 && returnIndex >= 0)
                {
                    targets[m] = returnIndex;
                    bound.Add(returnIndex);
                }
                else if (marker.Name == null)
                {
                    targets[m] = -1;
                }
                else
                {
                    // A name that appears several times maps every occurrence to the same index.
                    // indexOfName receives the name with its '?' or '@' prefix.
                    int index = indexOfName(marker.Name);
                    if (index < 0)
                    {
                        throw new VeltaNexException((int)VeltaNexErrorCode.ER_NOT_BIND, marker.Name + ": " + Messages.Get(MsgId.ParameterNotFound));
                    }
                    targets[m] = index;
                    bound.Add(index);
                }
            }
            int next = 0;
            for (int m = 0; m < targets.Length; m++)
            {
                if (targets[m] != -1)
                {
                    continue;
                }
                // Example: parameters [ret (ReturnValue), @a, p2, p3] and '? = call f(?, @a, ?)'
                // give [0, -1, 1, -1] after the first pass; next skips 0 and 1 as bound, giving
                // [0, 2, 1, 3]. A ReturnValue parameter is never handed to an unnamed marker.
                while (next < parameters.Count && (bound.Contains(next) || parameters[next].Direction == ParameterDirection.ReturnValue))
                {
                    next++;
                }
                if (next >= parameters.Count)
                {
                    // More unnamed markers than free parameters fails with the bare ER_NOT_BIND
                    // code, while an unknown name fails above with the name in its message.
                    throw new VeltaNexException(VeltaNexErrorCode.ER_NOT_BIND);
                }
                targets[m] = next++;
            }
            return targets;
        }
    }
}
