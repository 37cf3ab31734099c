// Part of the OleDb stand-in (OleDb.cs): turns the SQL Server syntax that the project sends and
// MariaDB does not take into MariaDB's. Only words outside "quoted" names, [bracketed] names and
// 'literals' are touched; everything else passes as it is.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal static class SqlServerSyntax
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex Quoted = new Regex("\"(?:[^\"]|\"\")*\"|\\[(?:[^\\]]|\\]\\])*\\]|'(?:[^']|'')*'");
        private static readonly Regex Mark = new Regex("\u0001(\\d+)\u0002");
        private static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+(\w+)\s*(.*?)\s*$", Options);
        private static readonly Regex Insert = new Regex(@"^\s*insert\s+into\s+(\S+?)\s*\(([^)]*)\)\s*values\s*\((.*)\)\s*$", Options);
        private static readonly Regex Update = new Regex(@"^\s*update\s+(\S+)\s+set\s+(.*?)(\s+where\s.*)?$", Options);
        private static readonly Regex Types = new Regex(@"\b(bit|tinyint|float|real|money|smallmoney|smalldatetime|image|ntext|uniqueidentifier)\b|\bvarbinary\b(?!\s*\()", Options);
        private static readonly Dictionary<string, string> TypeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "bit", "tinyint(1)" }, { "tinyint", "tinyint unsigned" }, { "float", "double" }, { "real", "float" },
            { "money", "decimal(19,4)" }, { "smallmoney", "decimal(10,4)" }, { "smalldatetime", "datetime" },
            { "image", "longblob" }, { "ntext", "longtext" }, { "uniqueidentifier", "char(36)" }, { "varbinary", "varbinary(1)" }
        };

        /// <summary>
        /// ADateColumns gives the date and datetime columns of the table that an insert or update writes.
        /// </summary>
        public static string Translate(string ASql, Func<string, ICollection<string>> ADateColumns)
        {
            // Each quoted part is masked as \u0001n\u0002 while the rules run.
            List<string> parts = new List<string>();
            string sql = Quoted.Replace(ASql, m => { parts.Add(m.Value); return "\u0001" + (parts.Count - 1) + "\u0002"; });
            Func<string, string> part = s => { Match m = Mark.Match(s); return m.Success && m.Value == s.Trim() ? Unquote(parts[int.Parse(m.Groups[1].Value)]) : s.Trim(); };

            Match exec = Exec.Match(sql);
            if (exec.Success)
            {
                List<string> args = new List<string>();
                foreach (string arg in exec.Groups[2].Value.Split(','))
                {
                    if (arg.Trim() != "") args.Add(part(arg));
                }
                if (exec.Groups[1].Value.ToLower() != "sp_rename")
                    return "CALL " + exec.Groups[1].Value + "(" + string.Join(", ", args.ConvertAll(a => "'" + a.Replace("'", "''") + "'")) + ")";
                if (args.Count > 2 && args[2].ToUpper() == "COLUMN")
                {
                    int dot = args[0].LastIndexOf('.');
                    return "alter table " + Name(args[0].Substring(0, dot)) + " rename column " + Name(args[0].Substring(dot + 1)) + " to " + Name(args[1]);
                }
                return "rename table " + Name(args[0]) + " to " + Name(args[1]);
            }

            // SQL Server stores '' given for a date column as 1900-01-01; strict MariaDB refuses it.
            Match insert = Insert.Match(sql);
            Match update = Update.Match(sql);
            List<string[]> sets = new List<string[]>();
            if (insert.Success)
            {
                string[] names = insert.Groups[2].Value.Split(',');
                string[] values = insert.Groups[3].Value.Split(',');
                for (int i = 0; i < names.Length && i < values.Length; i++)
                    sets.Add(new string[] { names[i], values[i] });
            }
            else if (update.Success)
            {
                foreach (string item in update.Groups[2].Value.Split(','))
                {
                    string[] pair = item.Split(new char[] { '=' }, 2);
                    if (pair.Length == 2) sets.Add(pair);
                }
            }
            ICollection<string> dates = null;
            foreach (string[] set in sets)
            {
                Match empty = Mark.Match(set[1]);
                if (empty.Success && empty.Value == set[1].Trim() && parts[int.Parse(empty.Groups[1].Value)] == "''")
                {
                    dates = dates ?? ADateColumns(part((insert.Success ? insert : update).Groups[1].Value));
                    if (dates.Contains(part(set[0])))
                        parts[int.Parse(empty.Groups[1].Value)] = "'1900-01-01 00:00:00'";
                }
            }

            sql = Regex.Replace(sql, @"^\s*delete\s+(?!from\b)", "delete from ", Options);
            sql = Regex.Replace(sql, @"\balter\s+column\b", "modify column", Options);
            sql = Regex.Replace(sql, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "AUTO_INCREMENT UNIQUE", Options);
            sql = Regex.Replace(sql, @"\bprimary\s+key\s+clustered\b", "PRIMARY KEY", Options);
            sql = Regex.Replace(sql, @"\s+on\s+(\u0001\d+\u0002)", m => part(m.Groups[1].Value).ToUpper() == "PRIMARY" ? "" : m.Value, Options);
            sql = Regex.Replace(sql, @"\bwith\s+nocheck\b", "", Options);
            sql = Regex.Replace(sql, @"\bdrop\s+constraint\s+(\u0001\d+\u0002)", m => part(m.Groups[1].Value).StartsWith("PK_") ? "drop primary key" : m.Value, Options);
            if (Regex.IsMatch(sql, @"^\s*(create|alter)\s+table\b", Options))
                sql = Types.Replace(sql, m => TypeMap[m.Value]);
            return Mark.Replace(sql, m => parts[int.Parse(m.Groups[1].Value)]);
        }

        private static string Unquote(string APart)
        {
            string inner = APart.Substring(1, APart.Length - 2);
            switch (APart[0])
            {
                case '"':
                    return inner.Replace("\"\"", "\"");
                case '[':
                    return inner.Replace("]]", "]");
                default:
                    return inner.Replace("''", "'");
            }
        }

        private static string Name(string AName)
        {
            return "\"" + AName.Replace("\"", "\"\"") + "\"";
        }
    }
}
