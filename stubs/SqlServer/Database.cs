// Part of the SQL Server stand-in (see Program.cs): hands T-SQL to SQLite (Mono.Data.Sqlite),
// with davp and davp_archive as two attached databases. Only what the program's SQL and the
// schema use is translated: three-part names, TOP, '+' between strings, davp.dbo.Hex, GETDATE(),
// SET IDENTITY_INSERT, batch variables, DELETE ... OUTPUT ... INTO, and the schema's DDL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    /// <summary>One result of a statement: rows with their columns, or a count of changed rows.</summary>
    public class StatementResult
    {
        public List<string> Names = new List<string>();
        public List<Type> Types = new List<Type>();
        public List<bool> Identity;
        public List<object[]> Rows = new List<object[]>();
        public bool IsQuery;
        public int RowsAffected;
    }

    [SqliteFunction(Name = "dbo_hex", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class HexFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
                return DBNull.Value;
            return Convert.ToInt64(args[0], CultureInfo.InvariantCulture).ToString("X");
        }
    }

    public class Database : IDisposable
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly string[] StatementWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "CREATE", "USE" };

        readonly SqliteConnection connection;
        bool inTransaction;

        static Database()
        {
            SqliteFunction.RegisterFunction(typeof(HexFunction));
        }

        public Database(string folder)
        {
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Run("PRAGMA busy_timeout = 10000");
            Run("ATTACH DATABASE '" + Path.Combine(folder, "davp.db").Replace("'", "''") + "' AS davp");
            Run("ATTACH DATABASE '" + Path.Combine(folder, "davp_archive.db").Replace("'", "''") + "' AS davp_archive");
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        void Run(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        public void Begin()
        {
            Run("BEGIN");
            inTransaction = true;
        }

        public void Commit()
        {
            if (inTransaction)
                Run("COMMIT");
            inTransaction = false;
        }

        public void Rollback()
        {
            try
            {
                if (inTransaction)
                    Run("ROLLBACK");
            }
            catch (SqliteException)
            {
            }
            inTransaction = false;
        }

        /// <summary>Runs a script: batches separated by GO lines.</summary>
        public void RunScript(string text)
        {
            foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                // A CREATE FUNCTION batch is skipped here, whereas SQL Server would create the
                // function; dbo.Hex calls are instead rewritten to the dbo_hex function registered
                // with SQLite.
                if (Regex.IsMatch(batch, @"^\s*CREATE\s+FUNCTION\b", Options))
                    continue;
                Execute(batch, new Dictionary<string, object>());
            }
        }

        /// <summary>Runs each statement of a T-SQL batch with the given parameters.</summary>
        public List<StatementResult> Execute(string batch, Dictionary<string, object> parameters)
        {
            List<StatementResult> results = new List<StatementResult>();
            foreach (string statement in Split(batch))
            {
                StatementResult result = ExecuteStatement(statement.Trim(), parameters);
                if (result != null)
                    results.Add(result);
            }
            return results;
        }

        StatementResult ExecuteStatement(string statement, Dictionary<string, object> parameters)
        {
            if (statement.Length == 0)
                return null;
            Match m;
            // USE, CREATE DATABASE and SET options such as NOCOUNT or IDENTITY_INSERT do nothing
            // in this stub. SQL Server applies them; for example, it refuses explicit identity
            // values unless IDENTITY_INSERT is ON.
            if (Regex.IsMatch(statement, @"^(USE\b|CREATE\s+DATABASE\b|SET\s+(?!@)\w+)", Options))
                return null;
            if ((m = Regex.Match(statement, @"^DECLARE\s+(.*)$", Options)).Success)
            {
                // Each declared variable starts as null, and its type and any "= value"
                // initializer are ignored, unlike SQL Server, where DECLARE @n int = 5 gives 5.
                foreach (Match v in Regex.Matches(m.Groups[1].Value, @"@\w+"))
                    parameters[v.Value] = null;
                return null;
            }
            if ((m = Regex.Match(statement, @"^SET\s+(@\w+)\s*=\s*(.*)$", Options)).Success)
            {
                StatementResult value = Query("SELECT " + m.Groups[2].Value, parameters);
                parameters[m.Groups[1].Value] = value.Rows.Count > 0 ? value.Rows[0][0] : null;
                return null;
            }
            // DELETE ... OUTPUT ... INTO runs as two statements, an INSERT ... SELECT followed by
            // a DELETE. SQL Server does this in one statement. The form is recognised only when a
            // WHERE clause follows, and only the DELETED. prefix is stripped from the output
            // columns.
            m = Regex.Match(statement, @"^DELETE\s+FROM\s+(?<t>\S+)\s+OUTPUT\s+(?<cols>.+?)\s+INTO\s+(?<into>\S+)\s*\((?<intoCols>[^)]*)\)\s*(?<where>WHERE\s+.*)$", Options);
            if (m.Success)
            {
                string columns = Regex.Replace(m.Groups["cols"].Value, @"\bDELETED\.", "", RegexOptions.IgnoreCase);
                string where = m.Groups["where"].Value;
                Query("INSERT INTO " + m.Groups["into"].Value + " (" + m.Groups["intoCols"].Value + ") SELECT " + columns + " FROM " + m.Groups["t"].Value + " " + where, parameters);
                return Query("DELETE FROM " + m.Groups["t"].Value + " " + where, parameters);
            }
            return Query(statement, parameters);
        }

        StatementResult Query(string statement, Dictionary<string, object> parameters)
        {
            string sql = Translate(statement);
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"\b", RegexOptions.IgnoreCase))
                        command.Parameters.AddWithValue(parameter.Key, ToSqlite(parameter.Value));
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    StatementResult result = new StatementResult();
                    if (reader.FieldCount == 0)
                    {
                        reader.Close();
                        using (SqliteCommand changes = new SqliteCommand("SELECT changes()", connection))
                            result.RowsAffected = Convert.ToInt32(changes.ExecuteScalar());
                        return result;
                    }
                    result.IsQuery = true;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        result.Names.Add(reader.GetName(i));
                        // SQL Server always reports a column type. Here an expression column
                        // without a declared type takes the type of its first non-null value, or
                        // string when there is none.
                        result.Types.Add(string.IsNullOrEmpty(reader.GetDataTypeName(i)) ? null : reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            if (result.Types[i] == null && row[i] != null)
                                result.Types[i] = row[i].GetType();
                        }
                        result.Rows.Add(row);
                    }
                    for (int i = 0; i < result.Types.Count; i++)
                    {
                        if (result.Types[i] == null || result.Types[i] == typeof(object))
                            result.Types[i] = typeof(string);
                    }
                    return result;
                }
            }
        }

        static object ToSqlite(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is float)
                return (double)(float)value;
            return value;
        }

        /// <summary>The columns of a table, with the SQL Server types they were declared with.</summary>
        public StatementResult TableColumns(string table)
        {
            Match m = Regex.Match(Translate(table), @"^(?:\[?(\w+)\]?\.)?\[?(\w+)\]?$");
            StatementResult result = new StatementResult { IsQuery = true, Identity = new List<bool>() };
            string sql = "PRAGMA " + (m.Groups[1].Success ? m.Groups[1].Value + "." : "") + "table_info([" + m.Groups[2].Value + "])";
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string declared = Convert.ToString(reader["type"]).ToLowerInvariant();
                    bool identity = Convert.ToInt64(reader["pk"]) == 1 && declared == "integer";
                    result.Names.Add(Convert.ToString(reader["name"]));
                    result.Types.Add(identity ? typeof(int) : DeclaredType(declared));
                    result.Identity.Add(identity);
                }
            }
            if (result.Names.Count == 0)
                throw new InvalidOperationException("Invalid object name '" + table + "'.");
            return result;
        }

        static Type DeclaredType(string declared)
        {
            string name = Regex.Match(declared, @"^\w+").Value;
            switch (name)
            {
                case "int": return typeof(int);
                case "integer": case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "datetime": case "date": case "smalldatetime": return typeof(DateTime);
                case "varbinary": case "binary": case "image": case "blob": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        /// <summary>Inserts bulk rows into a table by column name.</summary>
        public int Insert(string table, IList<string> columns, IEnumerable<object[]> rows)
        {
            string sql = "INSERT INTO " + Translate(table) + " (" + string.Join(", ", columns.Select(c => "[" + c + "]"))
                + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            int count = 0;
            foreach (object[] row in rows)
            {
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    for (int i = 0; i < row.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, ToSqlite(row[i]));
                    count += command.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>
        /// Splits a batch into statements: at ';' and at a line that starts with a statement
        /// word, outside parentheses and strings; a '--' comment outside a string is dropped.
        /// </summary>
        static IEnumerable<string> Split(string batch)
        {
            StringBuilder current = new StringBuilder();
            int depth = 0;
            bool inString = false;
            foreach (string line in batch.Replace("\r\n", "\n").Split('\n'))
            {
                string word = Regex.Match(line, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
                string sofar = current.ToString().Trim();
                bool updateWithoutSet = Regex.IsMatch(sofar, @"^UPDATE\b", Options) && !Regex.IsMatch(sofar, @"\bSET\b", Options);
                if (depth == 0 && !inString && StatementWords.Contains(word) && sofar.Length > 0 && !(word == "SET" && updateWithoutSet))
                {
                    yield return sofar;
                    current.Clear();
                }
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (!inString && c == '-' && i + 1 < line.Length && line[i + 1] == '-')
                        break;
                    if (c == '\'')
                        inString = !inString;
                    else if (!inString && c == '(')
                        depth++;
                    else if (!inString && c == ')')
                        depth--;
                    if (c == ';' && !inString && depth == 0)
                    {
                        yield return current.ToString().Trim();
                        current.Clear();
                        continue;
                    }
                    current.Append(c);
                }
                current.Append('\n');
            }
            if (current.ToString().Trim().Length > 0)
                yield return current.ToString().Trim();
        }

        /// <summary>T-SQL to SQLite for one statement.</summary>
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\b(?:davp\.)?dbo\.Hex\s*\(", "dbo_hex(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[?\b(davp|davp_archive)\b\]?\.(?:dbo)?\.", "$1.", RegexOptions.IgnoreCase);
            // GETDATE() becomes a local-time text value with milliseconds, so the column holds a
            // string rather than SQL Server's datetime.
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
            // The seed and increment of IDENTITY(seed, increment) are dropped. SQLite's
            // AUTOINCREMENT always starts at 1 and steps by 1, while SQL Server honours values
            // such as IDENTITY(100, 5).
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY(\s+CLUSTERED)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = ConcatStrings(sql);
            return MoveTop(sql);
        }

        /// <summary>'+' next to a string literal joins strings.</summary>
        static string ConcatStrings(string sql)
        {
            StringBuilder result = new StringBuilder();
            bool inString = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    inString = !inString;
                // A '+' is turned into '||' only when a string literal is on one side. Two string
                // columns joined with '+' stay an arithmetic addition in SQLite, whereas SQL
                // Server would concatenate them.
                if (c == '+' && !inString)
                {
                    string before = sql.Substring(0, i).TrimEnd();
                    string after = sql.Substring(i + 1).TrimStart();
                    if (before.EndsWith("'") || after.StartsWith("'"))
                    {
                        result.Append("||");
                        continue;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of its own query.</summary>
        static string MoveTop(string sql)
        {
            Match m;
            // Only a literal count is moved, so TOP (@n) and TOP n PERCENT, which SQL Server
            // accepts, pass through unchanged.
            while ((m = Regex.Match(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase)).Success)
            {
                int end = m.Index + m.Length;
                int depth = 0;
                bool inString = false;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'') inString = !inString;
                    if (inString) continue;
                    if (c == '(') depth++;
                    if (c == ')' && depth-- == 0) break;
                    if (c == ';' && depth == 0) break;
                }
                sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd()
                    + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }
    }
}
