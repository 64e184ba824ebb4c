// Stand-in for Microsoft SQL Server: turns the T-SQL that DalleTra sends into SQL that SQLite runs.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class Sql
    {
        const RegexOptions I = RegexOptions.IgnoreCase;

        /// <summary>Splits a batch into statements: at ';' and before a statement keyword at the top level.</summary>
        public static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    for (i++; i < sql.Length && !(sql[i] == end && (i + 1 >= sql.Length || sql[i + 1] != end)); i++)
                        if (sql[i] == end) i++;
                }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && (c == ';' || (i > 0 && !IsWord(sql[i - 1])
                    && Regex.IsMatch(sql.Substring(i, Math.Min(8, sql.Length - i)), @"^(create|insert|update|delete|use|alter|drop)\b", I)
                    && !Regex.IsMatch(sql.Substring(start, i - start), @"(\bon|,)\s*$", I))))
                {
                    Add(statements, sql.Substring(start, i - start));
                    start = c == ';' ? i + 1 : i;
                }
            }
            Add(statements, sql.Substring(start));
            return statements;
        }

        static bool IsWord(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '@'; }

        static void Add(List<string> statements, string s) { if (s.Trim() != "") statements.Add(s.Trim()); }

        /// <summary>T-SQL to SQLite for what DalleTra and its schema scripts send.</summary>
        public static string Translate(string sql, string login)
        {
            // string literals out of the way: 'true'/'false' become 1/0 (bit), N'..' plain '..'
            List<string> literals = new List<string>();
            // Translation is a chain of regex rewrites for the forms handled below; other T-SQL
            // reaches SQLite as it is, where SQL Server would parse the whole language.
            sql = Regex.Replace(sql, @"(\bN)?'(?:[^']|'')*'", m =>
            {
                string lit = m.Value.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? m.Value.Substring(1) : m.Value;
                literals.Add(lit.ToLowerInvariant() == "'true'" ? "1" : lit.ToLowerInvariant() == "'false'" ? "0" : lit);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", m => Regex.IsMatch(m.Groups[1].Value, @"^((big|small|tiny)?int|bit|(small)?datetime|n?(var)?char|n?text|float|real|decimal|numeric|money|(var)?binary|image|uniqueidentifier)$", I)
                ? m.Groups[1].Value : "\"" + m.Groups[1].Value + "\"");
            sql = Regex.Replace(sql, @"(\bdbo|""dbo"")\.", "", I);
            sql = Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", "", I);
            sql = Regex.Replace(sql, @"\bcurrent_user\b", "'" + login.Replace("'", "''") + "'", I);
            // GETDATE() becomes a text timestamp here, not a datetime value as in SQL Server.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", I);
            sql = Regex.Replace(sql, @"^\s*delete\s+(?!from\b)", "DELETE FROM ", I);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", I);
            for (Match m; (m = Regex.Match(sql, @"\bselect\s+(distinct\s+)?top\s*(?:\(\s*(\d+)\s*\)|(\d+))", I)).Success; )
            {
                int end = m.Index + m.Length, depth = 0;
                for (; end < sql.Length && !(sql[end] == ')' && depth == 0) && sql[end] != ';'; end++)
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                sql = sql.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + sql.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd()
                    + " LIMIT " + m.Groups[2].Value + m.Groups[3].Value + sql.Substring(end);
            }
            if (Regex.IsMatch(sql, @"^\s*create\s+table\b", I))
            {
                // int IDENTITY(1,1) -> INTEGER PRIMARY KEY AUTOINCREMENT; bigint/smallint/tinyint IDENTITY keep their
                // type (for the result's column type), UNIQUE, numbered from the rowid by a trigger; the table's own
                // primary key is then dropped
                string trigger = "";
                // The seed and increment of IDENTITY(seed, step) are dropped, so values follow
                // SQLite's rowid, unlike SQL Server, which starts at the seed and adds the step.
                Match id = Regex.Match(sql, @"(""?\w+""?)\s+((big|small|tiny)?int)\s+identity\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null)?(\s+primary\s+key)?(\s+(non)?clustered)?", I);
                string t = sql;
                if (id.Success)
                {
                    t = sql.Substring(0, id.Index) + id.Groups[1].Value + (id.Groups[3].Success ? " " + id.Groups[2].Value + " UNIQUE" : " INTEGER PRIMARY KEY AUTOINCREMENT")
                        + sql.Substring(id.Index + id.Length);
                    t = Regex.Replace(t, @",\s*(constraint\s+\S+\s+)?primary\s+key\s*((non)?clustered)?\s*\([^)]*\)", "", I);
                    string table = Regex.Match(sql, @"^\s*create\s+table\s+(""?\w+""?)", I).Groups[1].Value, column = id.Groups[1].Value;
                    if (id.Groups[3].Success)
                        trigger = "; CREATE TRIGGER \"" + table.Trim('"') + "_identity\" AFTER INSERT ON " + table + " WHEN NEW." + column + " IS NULL BEGIN UPDATE "
                            + table + " SET " + column + " = NEW.rowid WHERE rowid = NEW.rowid; END";
                }
                t = Regex.Replace(t, @"\b(non)?clustered\b", "", I);
                t = Regex.Replace(t, @"\bwith\s*\(\s*\w+\s*=[^)]*\)", "", I);
                t = Regex.Replace(t, @"\b(textimage_)?on\s+""?primary""?", "", I);
                sql = t + trigger;
            }
            return Regex.Replace(sql, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        public static ServerError ToServerError(SqliteException e)
        {
            string msg = e.Message;
            // Only five SQLite messages map to SQL Server error numbers; any other failure becomes
            // 50000 with SQLite's own text instead of SQL Server's number and message.
            int number = msg.Contains("no such table") ? 208 : msg.Contains("no such column") ? 207 : msg.Contains("syntax error") ? 102
                : msg.Contains("UNIQUE constraint") ? 2627 : msg.Contains("NOT NULL constraint") ? 515 : 50000;
            return new ServerError(number, 16, msg.Replace("\r", "").Replace("\n", " "));
        }
    }
}
