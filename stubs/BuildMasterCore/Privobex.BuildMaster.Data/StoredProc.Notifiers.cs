// Plain stand-in of the host's data layer: an older stored procedure call's result read as ADO.NET tables, as the
// legacy notifiers read it (a Y/N column holds a YNIndicator, a null a DBNull).
using System.Collections;
using System.Data;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public sealed partial class StoredProc<T>
    {
        /// <summary>The result as tables: a list of rows is one table, named by the first name given (else its row type);
        /// a result holding lists of rows has one table per list, named after it (the names given pick and order them).</summary>
        public DataSet ExecuteDataSet(params string[] tableNames)
        {
            var result = this.Execute();
            var set = new DataSet();
            if (result is IEnumerable rows)
            {
                var rowType = typeof(T).IsArray ? typeof(T).GetElementType() : typeof(T).GetGenericArguments().Single();
                set.Tables.Add(ToTable(tableNames.FirstOrDefault() ?? rowType.Name, rowType, rows));
                return set;
            }
            var lists = typeof(T).GetProperties().Where(p => p.PropertyType.IsArray).ToList();
            foreach (var name in tableNames.Length > 0 ? tableNames : lists.Select(p => p.Name).ToArray())
            {
                var list = lists.FirstOrDefault(p => p.Name == name);
                if (list != null)
                    set.Tables.Add(ToTable(name, list.PropertyType.GetElementType(), (IEnumerable)list.GetValue(result) ?? new object[0]));
            }
            return set;
        }

        public DataTable ExecuteDataTable() => this.ExecuteDataSet().Tables[0];

        /// <summary>The first row, or null when there is none.</summary>
        public DataRow ExecuteDataRow()
        {
            var table = this.ExecuteDataTable();
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>Runs the procedure; gives the number of rows it changed.</summary>
        public int ExecuteNonQuery() => this.Execute() is int count ? count : -1;

        private static DataTable ToTable(string name, Type rowType, IEnumerable rows)
        {
            var table = new DataTable(name);
            var properties = rowType.GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToList();
            foreach (var p in properties)
            {
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                table.Columns.Add(p.Name, type == typeof(bool) ? typeof(YNIndicator) : type);
            }
            foreach (var row in rows)
                table.Rows.Add(properties.Select(p => p.GetValue(row) is object v ? (v is bool b ? (YNIndicator)b : v) : DBNull.Value).ToArray());
            return table;
        }
    }
}

namespace Privobex.Data
{
    public static partial class DataTableExtensions
    {
        /// <summary>The rows as objects of <typeparamref name="T"/>, their properties set from the columns of the same name.</summary>
        public static IEnumerable<T> AsStrongTyped<T>(this DataTable table) where T : new()
        {
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (var p in typeof(T).GetProperties().Where(p => p.CanWrite && table.Columns.Contains(p.Name)))
                {
                    var value = row[p.Name];
                    p.SetValue(item, value is DBNull ? null : value is YNIndicator yn ? (bool)yn : value);
                }
                yield return item;
            }
        }
    }
}
