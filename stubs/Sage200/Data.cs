// Stand-in for Sage 200: filters, and the SQLite access that the stand-in's objects share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace Sage.Common.Data
{
    /// <summary>
    /// Only Equals exists in this stub, and Filter.Match always tests equality of the invariant
    /// string forms, ignoring case; Sage 200's FilterOperator also offers other comparisons, such
    /// as greater than.
    /// </summary>
    public enum FilterOperator { Equals }

    public enum LogicalOperator { And, Or }

    /// <summary>
    /// A condition on a property of the objects in a collection.
    /// </summary>
    public class Filter
    {
        public Filter(string column, object value) : this(column, FilterOperator.Equals, value) { }

        public Filter(string column, FilterOperator filter_operator, object value)
        {
            Column = column;
            Operator = filter_operator;
            Value = value;
        }

        public string Column { get; }
        public FilterOperator Operator { get; }
        public object Value { get; }

        internal bool Match(object item)
        {
            var value = item.GetType().GetProperty(Column)?.GetValue(item);
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(Value, CultureInfo.InvariantCulture), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class Filters : List<Filter>
    {
        public LogicalOperator LogicalOperator { get; set; } = LogicalOperator.And;

        internal bool Match(object item)
        {
            if (Count == 0) return true;
            return LogicalOperator == LogicalOperator.Or ? this.Any(filter => filter.Match(item)) : this.All(filter => filter.Match(item));
        }
    }

    /// <summary>
    /// The active company's database. Each call opens its own connection; values go in as parameters @p0, @p1...
    /// </summary>
    internal static class CompanyDatabase
    {
        internal static string Path { get; set; }

        private static SqliteConnection Open(string path)
        {
            if (path == null) throw new InvalidOperationException("No company is active");
            var connection = new SqliteConnection("Data Source=" + path + ";Version=3");
            connection.Open();
            return connection;
        }

        internal static void Create(string path, string script)
        {
            using (var connection = Open(path))
            using (var command = new SqliteCommand(script, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        internal static List<Dictionary<string, object>> Select(string sql, params object[] values)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = Open(Path))
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        internal static Dictionary<string, object> SelectFirst(string sql, params object[] values)
        {
            return Select(sql, values).FirstOrDefault();
        }

        internal static int Execute(string sql, params object[] values)
        {
            using (var connection = Open(Path))
            using (var command = Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal static long Insert(string table, IDictionary<string, object> row)
        {
            var columns = string.Join(", ", row.Keys.Select(key => "[" + key + "]"));
            var parameters = string.Join(", ", row.Keys.Select((key, i) => "@p" + i));
            using (var connection = Open(Path))
            using (var command = Command(connection, $"INSERT INTO [{table}] ({columns}) VALUES ({parameters}); SELECT last_insert_rowid();", row.Values.ToArray()))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Column names and declared types, in table order.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Columns(string table)
        {
            return Select($"PRAGMA table_info([{table}])").Select(row => new KeyValuePair<string, string>((string)row["name"], Convert.ToString(row["type"]))).ToList();
        }

        internal static decimal ToDecimal(object value) => value == null ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        internal static long ToLong(object value) => value == null ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        internal static string ToText(object value) => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
