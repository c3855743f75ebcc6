// Stand-in for Sage 200: persistent objects over the tables of the active company's database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sage.Common.Data;
using Sage.ObjectStore.Builder;

namespace Sage.ObjectStore
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PersistentObjectAttribute : Attribute
    {
        public string TableName { get; set; }
    }

    public class FieldDescriptor
    {
        public string FriendlyName { get; internal set; }
    }

    /// <summary>
    /// One column of a table, and its value on a found row.
    /// </summary>
    public class Field
    {
        public string ActualColumnName { get; internal set; }
        public Type Type { get; internal set; }
        public FieldDescriptor FieldDescriptor { get; internal set; }
        public object Value { get; set; }
    }

    public class Fields : List<Field>
    {
        public Field FindItemByColumnName(string column_name)
        {
            return this.FirstOrDefault(field => string.Equals(field.ActualColumnName, column_name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface IMetaDataObject
    {
        Fields Fields { get; }
    }

    /// <summary>
    /// An object whose fields are the columns of the table that its [PersistentObject] names.
    /// </summary>
    public abstract class MetaDataObject : IMetaDataObject
    {
        private Fields _fields;

        public Fields Fields => _fields ?? (_fields = CreateFields());

        internal string TableName => GetType().GetCustomAttributes(typeof(PersistentObjectAttribute), false).OfType<PersistentObjectAttribute>().First().TableName;

        private Fields CreateFields()
        {
            var fields = new Fields();
            foreach (var column in CompanyDatabase.Columns(TableName))
            {
                fields.Add(new Field
                {
                    ActualColumnName = column.Key,
                    Type = ColumnType(column.Value),
                    FieldDescriptor = new FieldDescriptor { FriendlyName = Regex.Replace(column.Key, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ") }
                });
            }
            return fields;
        }

        private static Type ColumnType(string declared_type)
        {
            var type = declared_type.ToUpperInvariant();
            if (type.Contains("INT")) return typeof(int);
            if (type.Contains("BOOL") || type.Contains("BIT")) return typeof(bool);
            if (type.Contains("DATE")) return typeof(DateTime);
            if (type.Contains("NUMERIC") || type.Contains("DECIMAL") || type.Contains("REAL")) return typeof(decimal);
            return typeof(string);
        }

        internal void Load(Dictionary<string, object> row)
        {
            foreach (var field in Fields)
            {
                row.TryGetValue(field.ActualColumnName, out var value);
                try
                {
                    field.Value = value == null ? null : Convert.ChangeType(value, field.Type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    field.Value = value;
                }
            }
        }
    }

    public abstract class PersistentObject : MetaDataObject
    {
    }

    /// <summary>
    /// Selects the owner table's columns, inner-joins each join, filters by FilterText as given and takes at most Max rows (0: all).
    /// </summary>
    public class Query
    {
        public PersistentObject Owner { get; set; }
        public string FilterText { get; set; }
        public int Max { get; set; }
        public List<Join> Joins { get; } = new List<Join>();
        public Filters Filters { get; } = new Filters();

        internal string ToSql()
        {
            var table = Owner.TableName;
            var sql = $"SELECT [{table}].* FROM [{table}]";
            foreach (var join in Joins)
            {
                sql += $" INNER JOIN [{join.RightTable}] ON [{join.LeftTable}].[{join.LeftColumn}] = [{join.RightTable}].[{join.RightColumn}]";
            }
            if (!string.IsNullOrEmpty(FilterText))
            {
                sql += " WHERE " + FilterText;
            }
            return sql + (Max > 0 ? " LIMIT @p0" : "");
        }
    }

    public class PersistentObjectCollection : IEnumerable
    {
        private readonly Query _query;
        private readonly List<PersistentObject> _items = new List<PersistentObject>();

        public PersistentObjectCollection(Query query)
        {
            _query = query;
        }

        public int Count => _items.Count;

        /// <summary>
        /// Runs the query; each row comes back as an instance of the owner's type.
        /// </summary>
        public void Find()
        {
            _items.Clear();
            foreach (var row in CompanyDatabase.Select(_query.ToSql(), _query.Max > 0 ? new object[] { _query.Max } : new object[0]))
            {
                var item = (PersistentObject)Activator.CreateInstance(_query.Owner.GetType());
                item.Load(row);
                _items.Add(item);
            }
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Sage.ObjectStore.Builder
{
    public class Join
    {
        public Join(string left_table, string right_table, string left_column, string right_column)
        {
            LeftTable = left_table;
            RightTable = right_table;
            LeftColumn = left_column;
            RightColumn = right_column;
        }

        public string LeftTable { get; }
        public string RightTable { get; }
        public string LeftColumn { get; }
        public string RightColumn { get; }
    }
}
