// Part of the SQL Server stand-in: turns the T-SQL that the helpdesk service sends into SQLite statements.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public static class TSql
    {
        static readonly Regex StatementStart = new Regex(@"\G(select|insert|update|delete)\b", RegexOptions.IgnoreCase);

        public static string Translate(string sql)
        {
            RegexOptions i = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s*primary\s+key", "integer primary key", i);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", i);
            // Unlike SQL Server, which evaluates GETDATE() as a datetime when the statement runs,
            // each call here becomes a text literal holding the local time at translation, with
            // millisecond precision.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'", i);
            return Regex.Replace(sql, @"\bdatediff\s*\(\s*d\s*,([^,()]+),([^,()]+)\)",
                "CAST(julianday(date($2)) - julianday(date($1)) AS INTEGER)", i);
        }

        //在引号和括号之外，按 ; 和 select/insert/update/delete 关键字拆分语句
        public static List<string> Split(string sql)
        {
            List<string> list = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quote = false;
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    quote = !quote;
                else if (!quote && c == '(')
                    depth++;
                else if (!quote && c == ')')
                    depth--;
                else if (!quote && depth == 0 && c == ';')
                {
                    Add(list, sb);
                    continue;
                }
                else if (!quote && depth == 0 && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '@'))
                    && StatementStart.IsMatch(sql, i))
                    Add(list, sb);
                sb.Append(c);
            }
            Add(list, sb);
            return list;
        }

        static void Add(List<string> list, StringBuilder sb)
        {
            if (sb.ToString().Trim() != "")
                list.Add(sb.ToString());
            sb.Clear();
        }
    }
}
