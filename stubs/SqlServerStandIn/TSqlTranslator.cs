// Stand-in for SQL Server (stubs/): rewrites the T-SQL that EF's SQL Server provider writes, and the
// schema script, into PostgreSQL.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSqlTranslator
    {
        // String literals and [identifiers] are set aside behind this mark while the rest is rewritten.
        private const char Mark = '\u0001';
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex Top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(\s*([^)]+?)\s*\)", Options);
        private static readonly Regex Apply = new Regex(@"\b(OUTER|CROSS)\s+APPLY\s*\(", Options);
        private static readonly Regex Alias = new Regex(@"\G\s+AS\s+\u0001\d+\u0001", Options);

        private static readonly string[][] Replacements =
        {
            new[] { @"\bn?varchar\s*\(\s*max\s*\)", "text" },
            new[] { @"\bnvarchar\b", "varchar" },
            new[] { @"\bbit\b", "boolean" },
            new[] { @"\buniqueidentifier\b", "uuid" },
            new[] { @"\bdatetime2?\b", "timestamp" },
            new[] { @"\bconvert\s*\(\s*(\w+)\s*,\s*(\u0001\d+\u0001)\s*(,\s*\d+\s*)?\)", "CAST($2 AS $1)" },
            new[] { @"\bINSERT\s+(?=\u0001)", "INSERT INTO " },
            new[] { @"\bDELETE\s+(?=\u0001)", "DELETE FROM " },
        };

        public static string Translate(string sql)
        {
            var setAside = new List<string>();
            var code = SetAside(sql, setAside);
            foreach (var replacement in Replacements)
            {
                code = Regex.Replace(code, replacement[0], replacement[1], Options);
            }
            code = RewriteTop(code);
            code = RewriteApply(code);
            return Regex.Replace(code, Mark + @"(\d+)" + Mark, m => setAside[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// N'..' becomes '..' and [x] becomes "x"; both are replaced by numbered marks. Comments are dropped.
        /// </summary>
        private static string SetAside(string sql, List<string> setAside)
        {
            var code = new StringBuilder();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var national = (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''
                    && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_'));
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    // A comment runs to the end of its line.
                    var lineEnd = sql.IndexOf('\n', i);
                    i = lineEnd < 0 ? sql.Length : lineEnd;
                }
                else if (c == '\'' || national || c == '[')
                {
                    var start = national ? i + 1 : i;
                    var close = c == '[' ? ']' : '\'';
                    var end = start + 1;
                    while (end < sql.Length)
                    {
                        if (sql[end] == close)
                        {
                            // A doubled closing character stands for itself inside the literal.
                            if (end + 1 < sql.Length && sql[end + 1] == close)
                            {
                                end += 2;
                                continue;
                            }
                            break;
                        }
                        end++;
                    }
                    var text = sql.Substring(start, end - start + 1);
                    if (c == '[')
                    {
                        text = "\"" + text.Substring(1, text.Length - 2).Replace("]]", "]").Replace("\"", "\"\"") + "\"";
                    }
                    code.Append(Mark).Append(setAside.Count).Append(Mark);
                    setAside.Add(text);
                    i = end + 1;
                }
                else
                {
                    code.Append(c);
                    i++;
                }
            }
            return code.ToString();
        }

        /// <summary>
        /// SELECT TOP (n) ... becomes SELECT ... LIMIT n, the LIMIT placed where that select ends:
        /// at the parenthesis that closes it, a semicolon, or the end of the text.
        /// </summary>
        private static string RewriteTop(string code)
        {
            Match match;
            while ((match = Top.Match(code)).Success)
            {
                var end = match.Index + match.Length;
                var depth = 0;
                for (; end < code.Length; end++)
                {
                    if (code[end] == '(') depth++;
                    else if (code[end] == ')' && depth-- == 0) break;
                    else if (code[end] == ';' && depth == 0) break;
                }
                code = code.Substring(0, end) + " LIMIT " + match.Groups[2].Value + code.Substring(end);
                code = code.Substring(0, match.Index) + "SELECT" + match.Groups[1].Value + code.Substring(match.Index + match.Length);
            }
            return code;
        }

        /// <summary>
        /// OUTER APPLY (...) AS x becomes LEFT JOIN LATERAL (...) AS x ON TRUE; CROSS APPLY becomes
        /// CROSS JOIN LATERAL.
        /// </summary>
        private static string RewriteApply(string code)
        {
            Match match;
            while ((match = Apply.Match(code)).Success)
            {
                var outer = match.Groups[1].Value.ToUpperInvariant() == "OUTER";
                if (outer)
                {
                    var end = match.Index + match.Length;
                    for (var depth = 1; depth > 0; end++)
                    {
                        if (code[end] == '(') depth++;
                        else if (code[end] == ')') depth--;
                    }
                    var alias = Alias.Match(code, end);
                    var at = alias.Success ? alias.Index + alias.Length : end;
                    code = code.Substring(0, at) + " ON TRUE" + code.Substring(at);
                }
                code = code.Substring(0, match.Index) + (outer ? "LEFT JOIN LATERAL (" : "CROSS JOIN LATERAL (") + code.Substring(match.Index + match.Length);
            }
            return code;
        }
    }
}
