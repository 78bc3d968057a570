using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModelFramework
{
    /// <summary>
    /// A table of rows (each row an IList) with named columns. Enumerating it gives the rows.
    /// </summary>
    public interface IDataReference : IEnumerable
    {
        string Name { get; }
        /// <summary>All rows; row i is read as AllData[i] as IList.</summary>
        IList AllData { get; set; }
        /// <summary>Column names in column order.</summary>
        IList<string> DataNames { get; }
        /// <summary>Rows per chunk hint; 0 means no chunking.</summary>
        int SuggestedChunkSize { get; }
        int GetDataOffset(string columnName);
        int GetRowLength();
        Dictionary<string, int> MapDataOffsets();
        int?[] MapDestinationColumnsFromSource(IDataReference source);
        int?[] MapDestinationColumnsFromSource(IDataReference source, Dictionary<string, string> destinationAliases);
        void CopyMappedDataFromSource(int destinationRow, int?[] destinationColumnOfSourceColumn, IList sourceRow);
    }

    /// <summary>
    /// The write side of a data reference.
    /// </summary>
    public interface IOutputDataReference
    {
        void AddData(object row);
        void SaveData();
    }

    /// <summary>
    /// A data reference whose rows live in memory and can be (re)allocated.
    /// </summary>
    public interface IMemoryDataReference : IDataReference
    {
        void AllocateDataRows(int rows);
    }

    /// <summary>
    /// The IDataReference members shared by every kind of reference. Column names match ignoring case.
    /// </summary>
    public abstract class DataReferenceBase : IDataReference
    {
        public string Name { get; set; }
        public virtual IList AllData { get; set; }
        public virtual IList<string> DataNames { get; set; }
        public int SuggestedChunkSize { get; set; }

        /// <summary>
        /// Index of the named column (any case); a column that is not there throws, naming it.
        /// </summary>
        public int GetDataOffset(string columnName)
        {
            int offset = FindOffset(columnName);
            if (offset < 0)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidData, string.Format("data reference '{0}' has no column '{1}'", Name, columnName));
            }
            return offset;
        }

        private int FindOffset(string columnName)
        {
            IList<string> names = DataNames;
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public int GetRowLength()
        {
            return DataNames.Count;
        }

        /// <summary>
        /// Column name to index for every column; the dictionary ignores case.
        /// </summary>
        public Dictionary<string, int> MapDataOffsets()
        {
            var offsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < DataNames.Count; i++)
            {
                offsets.TryAdd(DataNames[i], i);
            }
            return offsets;
        }

        public int?[] MapDestinationColumnsFromSource(IDataReference source)
        {
            return MapDestinationColumnsFromSource(source, null);
        }

        /// <summary>
        /// For each column of this reference, the index of the source column of the same name
        /// (null when the source has none). An alias (destination name -> source name) makes a
        /// destination column read a differently named source column.
        /// </summary>
        public int?[] MapDestinationColumnsFromSource(IDataReference source, Dictionary<string, string> destinationAliases)
        {
            var aliases = new Dictionary<string, string>(destinationAliases ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            var map = new int?[GetRowLength()];
            Dictionary<string, int> sourceOffsets = source.MapDataOffsets();
            for (int i = 0; i < map.Length; i++)
            {
                string sourceName;
                if (!aliases.TryGetValue(DataNames[i], out sourceName))
                {
                    sourceName = DataNames[i];
                }
                int offset;
                map[i] = sourceOffsets.TryGetValue(sourceName, out offset) ? offset : (int?)null;
            }
            return map;
        }

        /// <summary>
        /// Copies sourceRow into row destinationRow following a map from
        /// MapDestinationColumnsFromSource (destination column i gets source column map[i]).
        /// Values are converted to the element type of a typed row.
        /// </summary>
        public void CopyMappedDataFromSource(int destinationRow, int?[] destinationColumnOfSourceColumn, IList sourceRow)
        {
            IList row = (IList)AllData[destinationRow];
            Type elementType = row.GetType().GetElementType();
            for (int i = 0; i < destinationColumnOfSourceColumn.Length; i++)
            {
                if (destinationColumnOfSourceColumn[i].HasValue)
                {
                    row[i] = ConvertCell(sourceRow[destinationColumnOfSourceColumn[i].Value], elementType);
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return AllData.GetEnumerator();
        }

        /// <summary>
        /// A cell converted to the given type (null or object: unchanged); null becomes the type's default.
        /// </summary>
        internal static object ConvertCell(object value, Type type)
        {
            if (type == null || type == typeof(object))
            {
                return value;
            }
            if (value == null || value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        internal static T[] ConvertRow<T>(IList row)
        {
            var result = new T[row.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (T)ConvertCell(row[i], typeof(T));
            }
            return result;
        }
    }

    /// <summary>
    /// An in-memory table of T[] rows (T is int or double), mostly a single working row that a
    /// component fills and a submodel reads.
    /// </summary>
    public class MemoryDataReference<T> : DataReferenceBase, IMemoryDataReference
    {
        /// <summary>
        /// Named columns and their rows; with no rows given it holds one row of zeros.
        /// </summary>
        public MemoryDataReference(string name, IList<string> dataNames, T[][] data = null)
        {
            Name = name;
            DataNames = dataNames;
            if (data == null)
            {
                AllocateDataRows(1);
            }
            else
            {
                Data = data;
            }
        }

        /// <summary>
        /// A copy with its own rows (for example one per thread).
        /// </summary>
        public MemoryDataReference(IDataReference source)
        {
            Name = source.Name;
            DataNames = new List<string>(source.DataNames);
            SuggestedChunkSize = source.SuggestedChunkSize;
            Data = source.AllData.Cast<IList>().Select(ConvertRow<T>).ToArray();
        }

        public T[][] Data { get; set; }

        /// <summary>
        /// Gets the rows, or shares the given rows (a T[][], such as another reference's Data).
        /// </summary>
        public override IList AllData
        {
            get { return Data; }
            set { Data = (T[][])value; }
        }

        public T[] FirstRow()
        {
            return Data[0];
        }

        /// <summary>
        /// Replaces the rows with the given number of new rows of GetRowLength() zeros.
        /// </summary>
        public void AllocateDataRows(int rows)
        {
            Data = new T[rows][];
            for (int i = 0; i < rows; i++)
            {
                Data[i] = new T[GetRowLength()];
            }
        }

        /// <summary>
        /// The same as AllocateDataRows: new rows already hold default(T).
        /// </summary>
        public void AllocateDataRowsWithDefaultValueForType(int rows)
        {
            AllocateDataRows(rows);
        }
    }

    /// <summary>
    /// Named constants given in the configuration, usually a single row.
    /// </summary>
    public class ConstantDataReference<T> : DataReferenceBase
    {
        public ConstantDataReference(string name, IList<string> dataNames, T[][] data)
        {
            Name = name;
            DataNames = dataNames;
            Data = data;
        }

        public T[][] Data { get; private set; }

        public override IList AllData
        {
            get { return Data; }
            set { Data = (T[][])value; }
        }

        public T[] FirstRow()
        {
            return Data[0];
        }
    }

    /// <summary>
    /// A grid of constants given in the configuration, read as Data[row][column].
    /// </summary>
    public class ConstantsGridDataReference<T> : ConstantDataReference<T>
    {
        public ConstantsGridDataReference(string name, IList<string> dataNames, T[][] data) : base(name, dataNames, data)
        {
        }
    }

    /// <summary>
    /// One row of columns computed from the current rows of other references. Each column is an
    /// expression (System.Data.DataColumn.Expression syntax, e.g. "nKids > 0" or
    /// "IIF(nCars &lt; nWorkers, 1, 0)") over source column names; true/false give 1/0.
    /// </summary>
    public class ComputedDataReference : DataReferenceBase
    {
        private readonly IList<KeyValuePair<string, string>> expressions;
        private readonly System.Data.DataTable table = new System.Data.DataTable();
        private readonly System.Data.DataRow inputs;
        private readonly Dictionary<IDataReference, System.Data.DataColumn[]> columnsOfSource = new Dictionary<IDataReference, System.Data.DataColumn[]>();
        private System.Data.DataColumn[] computedColumns;

        /// <summary>
        /// The computed columns in order, as (name, expression) pairs.
        /// </summary>
        public ComputedDataReference(string name, IList<KeyValuePair<string, string>> expressions)
        {
            Name = name;
            this.expressions = expressions;
            DataNames = expressions.Select(e => e.Key).ToList();
            Data = new double[][] { new double[expressions.Count] };
            inputs = table.NewRow();
            table.Rows.Add(inputs);
        }

        public double[][] Data { get; private set; }

        public override IList AllData
        {
            get { return Data; }
            set { Data = (double[][])value; }
        }

        /// <summary>
        /// Takes the values of sourceRow as the inputs named by the source's columns (a null row
        /// gives zeros). Same-named columns of different sources share one input.
        /// </summary>
        public void UpdateFromDataReference(IDataReference source, IList sourceRow)
        {
            System.Data.DataColumn[] columns;
            if (!columnsOfSource.TryGetValue(source, out columns))
            {
                columns = source.DataNames
                    .Select(n => table.Columns.Contains(n) ? table.Columns[n] : table.Columns.Add(n, typeof(object)))
                    .ToArray();
                columnsOfSource.Add(source, columns);
            }
            inputs.BeginEdit();
            for (int i = 0; i < columns.Length; i++)
            {
                inputs[columns[i]] = sourceRow == null ? 0 : (sourceRow[i] ?? DBNull.Value);
            }
            inputs.EndEdit();
        }

        /// <summary>
        /// Evaluates every expression on the current inputs into Data[0].
        /// </summary>
        public void ComputeColumns()
        {
            if (computedColumns == null)
            {
                computedColumns = expressions.Select(AddComputedColumn).ToArray();
            }
            for (int i = 0; i < computedColumns.Length; i++)
            {
                Data[0][i] = Convert.ToDouble(inputs[computedColumns[i]]);
            }
        }

        private System.Data.DataColumn AddComputedColumn(KeyValuePair<string, string> expression)
        {
            try
            {
                return table.Columns.Add(expression.Key, typeof(double), expression.Value);
            }
            catch (Exception e) when (e is System.Data.DataException || e is ArgumentException)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.ConfigurationError,
                    $"Computed data reference '{Name}', column '{expression.Key}' = \"{expression.Value}\": {e.Message}");
            }
        }
    }

    /// <summary>
    /// Builds the data references of a component from the entries of its "dataReferences"
    /// configuration list. Keys: name, type (dbf, memory, constant, constantsGrid, computed),
    /// file and columns (dbf), dataType (int/double), columns and values (memory, constant,
    /// constantsGrid), columns as [name, expression] pairs (computed), chunkSize (any).
    /// </summary>
    public class DataReferenceFactory
    {
        /// <summary>
        /// The arguments are not needed to build the references.
        /// </summary>
        public DataReferenceFactory(Data.IDBPersist dbPersist, global::Utils.Utils utils, Data.ISerializer serializer)
        {
        }

        /// <summary>
        /// One reference from one configuration entry (a JSON object read by Newtonsoft.Json, so
        /// lists arrive as JArray and objects as JObject).
        /// </summary>
        public IDataReference CreateDataReference(Dictionary<string, object> configuration)
        {
            var config = new Dictionary<string, object>(configuration, StringComparer.OrdinalIgnoreCase);
            string name = Convert.ToString(Required(config, "name", "a data reference"));
            string type = Convert.ToString(Required(config, "type", name));
            DataReferenceBase reference;
            switch (type.ToLowerInvariant())
            {
                case "dbf":
                    reference = new DbfDataReference(name, Convert.ToString(Required(config, "file", name)), DbfColumns(config));
                    break;
                case "memory":
                    reference = IsInt(config, name)
                        ? new MemoryDataReference<int>(name, Names(config), Rows<int>(config)) as DataReferenceBase
                        : new MemoryDataReference<double>(name, Names(config), Rows<double>(config));
                    break;
                case "constant":
                    Required(config, "values", name);
                    reference = IsInt(config, name)
                        ? new ConstantDataReference<int>(name, Names(config), Rows<int>(config)) as DataReferenceBase
                        : new ConstantDataReference<double>(name, Names(config), Rows<double>(config));
                    break;
                case "constantsgrid":
                    Required(config, "values", name);
                    reference = IsInt(config, name)
                        ? new ConstantsGridDataReference<int>(name, Names(config), Rows<int>(config)) as DataReferenceBase
                        : new ConstantsGridDataReference<double>(name, Names(config), Rows<double>(config));
                    break;
                case "computed":
                    var expressions = ((IEnumerable)Required(config, "columns", name)).Cast<IList>()
                        .Select(c => new KeyValuePair<string, string>(Convert.ToString(c[0]), Convert.ToString(c[1])))
                        .ToList();
                    reference = new ComputedDataReference(name, expressions);
                    break;
                default:
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.ConfigurationError,
                        $"Data reference '{name}' has unknown type '{type}'; expected dbf, memory, constant, constantsGrid or computed.");
            }
            if (config.ContainsKey("chunkSize"))
            {
                reference.SuggestedChunkSize = Convert.ToInt32(config["chunkSize"]);
            }
            return reference;
        }

        /// <summary>
        /// Second pass once all references of a component exist. Nothing needs it: every
        /// reference is complete when created, and a computed reference gets its source
        /// references with each row.
        /// </summary>
        public void InitializeDataReferences(Dictionary<string, IDataReference> dataReferences)
        {
        }

        private static object Required(Dictionary<string, object> config, string key, string referenceName)
        {
            object value;
            if (!config.TryGetValue(key, out value) || value == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters,
                    $"Data reference '{referenceName}' lacks the '{key}' key.");
            }
            return value;
        }

        private static bool IsInt(Dictionary<string, object> config, string name)
        {
            string dataType = Convert.ToString(Required(config, "dataType", name));
            if (!dataType.Equals("int", StringComparison.OrdinalIgnoreCase) && !dataType.Equals("double", StringComparison.OrdinalIgnoreCase))
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.ConfigurationError,
                    $"Data reference '{name}' has dataType '{dataType}'; expected int or double.");
            }
            return dataType.Equals("int", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "columns" names; none when absent.
        /// </summary>
        private static List<string> Names(Dictionary<string, object> config)
        {
            object columns;
            config.TryGetValue("columns", out columns);
            return columns == null ? new List<string>() : ((IEnumerable)columns).Cast<object>().Select(Convert.ToString).ToList();
        }

        /// <summary>
        /// The "values" as rows: a list of lists, or a flat list for a single row; null when absent.
        /// </summary>
        private static T[][] Rows<T>(Dictionary<string, object> config)
        {
            object values;
            if (!config.TryGetValue("values", out values) || values == null)
            {
                return null;
            }
            List<object> items = ((IEnumerable)values).Cast<object>().ToList();
            if (items.Count > 0 && !(items[0] is IList))
            {
                items = new List<object> { items };
            }
            return items.Select(row => DataReferenceBase.ConvertRow<T>((IList)row)).ToArray();
        }

        /// <summary>
        /// A dbf entry's "columns" as [name, type letter C/N/F/I/B, width, decimals] lists; null
        /// (take them from the file) when absent.
        /// </summary>
        private static List<DbfDataReference.ColumnDefinition> DbfColumns(Dictionary<string, object> config)
        {
            object columns;
            if (!config.TryGetValue("columns", out columns) || columns == null)
            {
                return null;
            }
            return ((IEnumerable)columns).Cast<IList>()
                .Select(c => new DbfDataReference.ColumnDefinition(
                    Convert.ToString(c[0]),
                    (DbfDataReference.ColumnDefinition.DbfDataType)char.ToUpperInvariant(Convert.ToString(c[1])[0]),
                    Convert.ToInt32(c[2]),
                    Convert.ToInt32(c[3])))
                .ToList();
        }
    }

    /// <summary>
    /// A component lacks data references it needs.
    /// </summary>
    public class MissingDataReferenceException : Exception
    {
        public MissingDataReferenceException(string componentName, List<string> missingDataReferences)
            : base($"Component {componentName} is missing the data reference(s) {string.Join(", ", missingDataReferences)}; add them to the component's dataReferences configuration.")
        {
        }
    }
}
