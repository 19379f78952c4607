// Stand-in for Microsoft SQL Server (which cannot run on these machines); not part of the library.
// Turns the T-SQL that the library and its callers send into SQL that SQLite runs.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Rewrites T-SQL for SQLite with a few regular-expression substitutions rather than a parser,
    /// so any T-SQL outside those patterns passes through as written. Unlike SQL Server, newid()
    /// becomes an integer from random() rather than a uniqueidentifier, and decimals are bound as
    /// double, losing digits beyond its precision. A create proc batch is only split and stored,
    /// not compiled.
    /// </summary>
    static class Sql
    {
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>按不在引号或方括号内的分号拆分语句</summary>
        public static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            foreach (char ch in text)
            {
                if (quote != '\0')
                {
                    if (ch == quote) quote = '\0';
                }
                else if (ch == '\'' || ch == '"')
                    quote = ch;
                else if (ch == '[')
                    quote = ']';
                else if (ch == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(ch);
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>一条 T-SQL 语句转为 SQLite 的；SET 语句无事可做，返回 null</summary>
        public static string Translate(string statement)
        {
            string s = statement.Trim();
            if (Regex.IsMatch(s, @"^set\s", I)) return null;
            s = Regex.Replace(s, @"\bwith\s*\(\s*(nolock|readpast)\s*\)", "", I);
            Match m = Regex.Match(Regex.Replace(s, "'[^']*'", "''"), @"\b(true|false)\b", I); // T-SQL 没有布尔字面量，SQLite 有
            if (m.Success) throw new InvalidOperationException("Invalid column name '" + m.Value + "'.");
            m = Regex.Match(s, @"^select\s+distinct\s+(?<cols>[^()]+?)\s+from\s+[^()]+?\s+order\s+by\s+(?<order>[^()]+)$", I);
            if (m.Success && m.Groups["order"].Value.Split(',').Select(o => o.Trim().Split(' ')[0]).Except(m.Groups["cols"].Value.Split(',').Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase).Any())
                throw new InvalidOperationException("ORDER BY items must appear in the select list if SELECT DISTINCT is specified.");
            s = Regex.Replace(s, @"'%'\s*\+\s*@", "'%'||@");
            s = Regex.Replace(s, @"(@\w+)\s*\+\s*'%'", "$1||'%'");
            s = Regex.Replace(s, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", I);
            s = Regex.Replace(s, @"\bnewid\s*\(\s*\)", "random()", I);
            s = Regex.Replace(s, @"\[sys\]\.\[databases\]|\bsys\.databases\b", "pragma_database_list", I);
            s = Regex.Replace(s, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)\s+primary\s+key", "integer primary key autoincrement", I);
            m = Regex.Match(s, @"^truncate\s+table\s+(.+)$", I);
            if (m.Success)
                return "delete from " + m.Groups[1].Value + "; delete from sqlite_sequence where name = '" + BareName(m.Groups[1].Value) + "' collate nocase";
            m = Regex.Match(s, @"^select\s+top\s+(\d+)\s+(.*)$", I);
            return m.Success ? "select " + m.Groups[2].Value + " limit " + m.Groups[1].Value : s;
        }

        /// <summary>[dbo].[T] 或 dbo.T 取 T</summary>
        public static string BareName(string name)
        {
            return name.Trim().Split('.').Last().Trim('[', ']', ' ');
        }

        /// <summary>绑定到 SQLite 的值</summary>
        public static object ToSqlite(object value)
        {
            return value switch
            {
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                decimal m => (double)m,
                null => DBNull.Value,
                _ => value,
            };
        }
    }

    /// <summary>create proc[edure] 定义的存储过程：参数名和语句</summary>
    sealed class Procedure
    {
        public List<string> Parameters;
        public List<string> Statements;

        public static bool TryDefine(string text, ConcurrentDictionary<string, Procedure> procedures)
        {
            Match m = Regex.Match(text, @"^\s*create\s+proc(?:edure)?\s+(?<name>[^\s(]+)(?<params>.*?)\bas\b(?<body>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return false;
            string body = Regex.Replace(m.Groups["body"].Value, @"^\s*begin\b(.*)\bend\s*;?\s*$", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            procedures[Sql.BareName(m.Groups["name"].Value)] = new Procedure
            {
                Parameters = Regex.Matches(m.Groups["params"].Value, @"@\w+").Select(p => p.Value).ToList(),
                Statements = Sql.Split(body),
            };
            return true;
        }
    }
}
