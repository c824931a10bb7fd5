// Part of the SQL Server stand-in: turns the T-SQL that this project sends into SQLite's, as far
// as the project's own statements need it.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Rewrites the project's T-SQL into SQLite text with regular expressions and parenthesis
    /// matching rather than a parser: Translate is applied to each statement that SplitStatements
    /// cuts out of a batch, and SplitAssignments turns variable-assigning selects into plain ones.
    /// Unlike SQL Server, a batch is split into statements only at semicolons, dateadd accepts only
    /// day units and throws otherwise, and top is rewritten only when a bare number follows a
    /// leading select.
    /// </summary>
    static class TSql
    {
        const RegexOptions IC = RegexOptions.IgnoreCase;

        /// <summary>Splits a batch at the semicolons that stand outside quotes and brackets.</summary>
        public static List<string> SplitStatements(string sql)
        {
            var statements = new List<string>();
            int start = 0;
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length && sql[i] != ';')
                {
                    i = SkipQuoted(sql, i);
                    continue;
                }
                string statement = sql.Substring(start, i - start);
                if (Regex.Replace(statement, @"--[^\n]*", "").Trim() != "") statements.Add(statement);
                start = i + 1;
            }
            return statements;
        }

        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", IC);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", IC);
            sql = Regex.Replace(sql, @"\b\w+\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", IC);
            sql = Regex.Replace(sql, @"^(\s*delete)\s+(?!from\b)", "$1 from ", IC);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", IC);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", IC);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", IC);
            sql = Functions(sql);

            Match top = Regex.Match(sql, @"^(\s*select\s+)top\s+(\d+)\s+", IC);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length) + " limit " + top.Groups[2].Value;
            }
            return sql;
        }

        /// <summary>
        /// "select @a = x, @b = y from ..." assigns to variables instead of returning rows. Gives
        /// the variable names and "select x, y from ...", or null for any other statement.
        /// </summary>
        public static string SplitAssignments(string sql, out List<string> variables)
        {
            variables = new List<string>();
            Match m = Regex.Match(sql, @"^\s*select\s+(?=@)", IC);
            if (!m.Success) return null;

            int end = m.Length;
            var expressions = new List<string>();
            int itemStart = end;
            int depth = 0;
            for (; end <= sql.Length; end++)
            {
                bool atFrom = end < sql.Length && depth == 0 && Regex.IsMatch(sql.Substring(end), @"^\s+from\b", IC);
                if (end == sql.Length || atFrom || (depth == 0 && sql[end] == ','))
                {
                    Match item = Regex.Match(sql.Substring(itemStart, end - itemStart), @"^\s*(@\w+)\s*=\s*(.*)$", IC | RegexOptions.Singleline);
                    if (!item.Success) throw new NotSupportedException("Mixed assignment and result columns: " + sql);
                    variables.Add(item.Groups[1].Value);
                    expressions.Add(item.Groups[2].Value.Trim());
                    itemStart = end + 1;
                    if (end == sql.Length || atFrom) break;
                    continue;
                }
                if (sql[end] == '(') depth++;
                else if (sql[end] == ')') depth--;
                else end = SkipQuoted(sql, end);
            }
            return "select " + string.Join(", ", expressions) + (end < sql.Length ? sql.Substring(end) : "");
        }

        /// <summary>Rewrites dateadd(d, n, x) and cast(x as date), innermost first.</summary>
        static string Functions(string sql)
        {
            var result = new StringBuilder();
            int pos = 0;
            Match m;
            while ((m = new Regex(@"\b(dateadd|cast)\s*\(", IC).Match(sql, pos)).Success)
            {
                int open = m.Index + m.Length - 1;
                int close = MatchingParenthesis(sql, open);
                string inner = Functions(sql.Substring(open + 1, close - open - 1));
                result.Append(sql, pos, m.Index - pos);

                if (m.Groups[1].Value.ToLower() == "dateadd")
                {
                    List<string> args = SplitArguments(inner);
                    if (!Regex.IsMatch(args[0].Trim(), @"^(d|dd|day)$", IC))
                        throw new NotSupportedException("dateadd(" + args[0] + ", ...)");
                    result.Append("datetime(" + args[2].Trim() + ", (" + args[1].Trim() + ") || ' days')");
                }
                else
                {
                    // cast(x as date) becomes the day at midnight as datetime text, not a value of
                    // SQL Server's date type.
                    Match cast = Regex.Match(inner, @"^(.*)\s+as\s+(\w+)\s*$", IC | RegexOptions.Singleline);
                    result.Append(cast.Success && cast.Groups[2].Value.ToLower() == "date"
                        ? "datetime(date(" + cast.Groups[1].Value + "))"
                        : "cast(" + inner + ")");
                }
                pos = close + 1;
            }
            result.Append(sql.Substring(pos));
            return result.ToString();
        }

        static List<string> SplitArguments(string args)
        {
            var list = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == '(') depth++;
                else if (args[i] == ')') depth--;
                else if (args[i] == ',' && depth == 0)
                {
                    list.Add(args.Substring(start, i - start));
                    start = i + 1;
                }
                else i = SkipQuoted(args, i);
            }
            list.Add(args.Substring(start));
            return list;
        }

        static int MatchingParenthesis(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && --depth == 0) return i;
                else i = SkipQuoted(sql, i);
            }
            throw new FormatException("Unbalanced parentheses: " + sql);
        }

        /// <summary>At a quote or '[', gives the index of its closing character; else i.</summary>
        static int SkipQuoted(string sql, int i)
        {
            char c = sql[i];
            if (c != '\'' && c != '"' && c != '[') return i;
            int end = sql.IndexOf(c == '[' ? ']' : c, i + 1);
            return end < 0 ? sql.Length - 1 : end;
        }
    }
}
