using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ModelFramework.Extensions;

namespace ModelFramework
{
    /// <summary>
    /// A table kept in a dBase III file (version byte 3, no memo). Rows are read lazily when
    /// AllData is first used, or streamed with GetEnumerator; they are written record by record
    /// (OpenFileForWriting, WriteRecord, CloseFile) or from the rows added to AllData (SaveData).
    /// Numeric cells read back as int when the column has no decimals, otherwise as double;
    /// character cells as trimmed strings. Blank numeric cells read as 0.
    /// </summary>
    public class DbfDataReference : DataReferenceBase, IOutputDataReference, IDisposable
    {
        public class ColumnDefinition
        {
            /// dBase field types; the sources use several spellings of the same codes.
            public enum DbfDataType
            {
                Character = 'C', Char = Character,
                Numeric = 'N', N = Numeric, NUMERIC = Numeric, Number = Numeric, kNumeric = Numeric,
                Float = 'F', Double = 'B', Integer = 'I'
            }

            public ColumnDefinition(string name, DbfDataType type, int width, int nDecimals)
            {
                Name = name;
                Type = type;
                Width = width;
                NDecimals = nDecimals;
            }

            internal string Name { get; }
            internal DbfDataType Type { get; }
            internal int Width { get; }
            public int NDecimals { get; }

            private bool IsNumeric => Type is DbfDataType.Numeric or DbfDataType.Float or DbfDataType.Integer or DbfDataType.Double;

            /// <summary>
            /// The type code written to the file: Integer and Double are stored as text like
            /// Numeric and Float, so they are written as N and F, which any dBase reader knows.
            /// </summary>
            internal byte FileType => (byte)(Type == DbfDataType.Integer ? 'N' : Type == DbfDataType.Double ? 'F' : (char)Type);

            /// <summary>
            /// The value of a cell: int for a numeric column without decimals (double if it does
            /// not fit), double for one with decimals, otherwise the trimmed text.
            /// </summary>
            internal object Parse(string text)
            {
                text = text.Trim();
                if (!IsNumeric)
                {
                    return text;
                }
                if (text.Length == 0)
                {
                    return NDecimals == 0 ? (object)0 : 0.0;
                }
                int whole;
                if (NDecimals == 0 && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                {
                    return whole;
                }
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The cell text, exactly Width characters: text left-aligned, numbers right-aligned
            /// with NDecimals decimals (fewer if the number would not fit otherwise), null blank.
            /// </summary>
            internal string Format(object value)
            {
                if (!IsNumeric)
                {
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    return text.Length > Width ? text.Substring(0, Width) : text.PadRight(Width);
                }
                if (value == null || value is string s && s.Trim().Length == 0)
                {
                    return new string(' ', Width);
                }
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                for (int decimals = NDecimals; decimals >= 0; decimals--)
                {
                    string text = number.ToString("F" + decimals, CultureInfo.InvariantCulture);
                    if (text.Length <= Width)
                    {
                        return text.PadLeft(Width);
                    }
                }
                throw new ArgumentException($"Value {value} does not fit the {Width} characters of column '{Name}'.");
            }
        }

        private readonly string fileName;
        private List<ColumnDefinition> columns;
        private List<string> names;
        private IList rows;
        private int rowsReadFromFile;
        private FileStream output;
        private List<ColumnDefinition> outputColumns;
        private int outputCount;

        /// <summary>
        /// A reference to the file. Without columns, the columns are those of the file's header
        /// (read when first needed); given columns stand until the file is written.
        /// </summary>
        public DbfDataReference(string name, string fileName, List<ColumnDefinition> columns)
        {
            Name = name;
            this.fileName = fileName;
            if (columns != null)
            {
                SetColumns(columns);
            }
        }

        /// <summary>
        /// The columns: the given or last written ones, else the file header's (none without a file).
        /// </summary>
        private List<ColumnDefinition> Columns
        {
            get
            {
                if (columns == null && File.Exists(fileName))
                {
                    using (var reader = GetEnumerator())
                    {
                        SetColumns(reader.Columns);
                    }
                }
                return columns ?? new List<ColumnDefinition>();
            }
        }

        public override IList<string> DataNames => Columns.Count == 0 ? new List<string>() : names;

        /// <summary>
        /// A copy of the column definitions, which callers extend for their output files.
        /// </summary>
        public List<ColumnDefinition> ColumnSpecs => new List<ColumnDefinition>(Columns);

        public ICollection Header => Columns;

        /// <summary>
        /// All rows of the file (object[] each), read on first use and again after the file is
        /// written. Rows added to it are what SaveData writes.
        /// </summary>
        public override IList AllData
        {
            get
            {
                if (rows == null)
                {
                    var read = new List<object>();
                    if (File.Exists(fileName))
                    {
                        using (var reader = GetEnumerator())
                        {
                            while (reader.MoveNext())
                            {
                                read.Add(reader.Current);
                            }
                        }
                    }
                    rows = read;
                    rowsReadFromFile = read.Count;
                }
                return rows;
            }
            set
            {
                rows = value;
                rowsReadFromFile = 0;
            }
        }

        /// <summary>
        /// Creates the file with these columns (a copy is kept: callers go on changing their
        /// list); disposing the result closes it.
        /// </summary>
        public IDisposable OpenFileForWriting(IList<ColumnDefinition> columns)
        {
            CloseFile();
            SetColumns(columns);
            outputColumns = new List<ColumnDefinition>(columns);
            outputCount = 0;
            rows = null;
            output = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
            int headerLength = 32 + 32 * outputColumns.Count + 1;
            var header = new byte[headerLength];
            header[0] = 3;
            header[1] = (byte)(DateTime.Today.Year - 1900);
            header[2] = (byte)DateTime.Today.Month;
            header[3] = (byte)DateTime.Today.Day;
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), (ushort)headerLength);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), (ushort)(1 + outputColumns.Sum(c => c.Width)));
            for (int i = 0; i < outputColumns.Count; i++)
            {
                int offset = 32 + 32 * i;
                byte[] name = Encoding.Latin1.GetBytes(outputColumns[i].Name);
                Array.Copy(name, 0, header, offset, Math.Min(name.Length, 11));
                header[offset + 11] = outputColumns[i].FileType;
                header[offset + 16] = (byte)outputColumns[i].Width;
                header[offset + 17] = (byte)outputColumns[i].NDecimals;
            }
            header[headerLength - 1] = 0x0D;
            output.Write(header);
            return this;
        }

        /// <summary>
        /// Appends a record to the open file. Missing values are blank; values beyond the last
        /// column are ignored.
        /// </summary>
        public void WriteRecord(params object[] values)
        {
            WriteRow(values);
        }

        private void WriteRow(IList values)
        {
            if (output == null)
            {
                throw new InvalidOperationException($"Data reference '{Name}': the file {fileName} is not open for writing.");
            }
            var record = new StringBuilder(" ");
            for (int i = 0; i < outputColumns.Count; i++)
            {
                record.Append(outputColumns[i].Format(i < values.Count ? values[i] : null));
            }
            output.Write(Encoding.Latin1.GetBytes(record.ToString()));
            outputCount++;
        }

        /// <summary>
        /// Ends the file and stores its record count; nothing happens when no file is open.
        /// </summary>
        public void CloseFile()
        {
            if (output == null)
            {
                return;
            }
            output.WriteByte(0x1A);
            output.Position = 4;
            var count = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(count, outputCount);
            output.Write(count);
            output.Dispose();
            output = null;
            rows = null;
        }

        /// <summary>
        /// Adds a row (a list of values, or one value such as a line of text) for SaveData.
        /// </summary>
        public void AddData(object row)
        {
            AllData.Add(row);
        }

        /// <summary>
        /// Writes the added rows with the reference's columns (one text column when it has none).
        /// </summary>
        public void SaveData()
        {
            SaveData(Columns.Count > 0
                ? Columns
                : new List<ColumnDefinition> { new ColumnDefinition("text", ColumnDefinition.DbfDataType.Character, 254, 0) });
        }

        /// <summary>
        /// Replaces the file with the rows added to AllData, under the given columns. Rows that
        /// were read from an earlier file are not written again.
        /// </summary>
        public void SaveData(IList<ColumnDefinition> columns)
        {
            List<object> added = rows == null ? new List<object>() : rows.Cast<object>().Skip(rowsReadFromFile).ToList();
            OpenFileForWriting(columns);
            foreach (object row in added)
            {
                WriteRow(row as IList ?? new[] { row });
            }
            CloseFile();
        }

        /// <summary>
        /// Streams the rows of the file, one record at a time.
        /// </summary>
        public new DbfDataReferenceEnumerator GetEnumerator()
        {
            return new DbfDataReferenceEnumerator(fileName);
        }

        public void Dispose()
        {
            CloseFile();
        }

        private void SetColumns(IEnumerable<ColumnDefinition> value)
        {
            columns = new List<ColumnDefinition>(value);
            names = columns.Select(c => c.Name).ToList();
        }
    }

    /// <summary>
    /// Reads the records of a dBase file in order; Current is the row (object[]) just read.
    /// Deleted records are skipped.
    /// </summary>
    public class DbfDataReferenceEnumerator : IEnumerator, IDisposable
    {
        private readonly FileStream stream;
        private readonly int headerLength;
        private readonly int recordCount;
        private readonly byte[] record;
        private int recordsRead;

        internal DbfDataReferenceEnumerator(string fileName)
        {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            var header = new byte[32];
            stream.ReadExactly(header);
            recordCount = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            headerLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
            record = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10))];
            Columns = new List<DbfDataReference.ColumnDefinition>();
            var field = new byte[32];
            while (stream.Position + 32 <= headerLength)
            {
                stream.ReadExactly(field);
                if (field[0] == 0x0D)
                {
                    break;
                }
                int nameLength = Array.IndexOf(field, (byte)0, 0, 11);
                Columns.Add(new DbfDataReference.ColumnDefinition(
                    Encoding.Latin1.GetString(field, 0, nameLength < 0 ? 11 : nameLength),
                    (DbfDataReference.ColumnDefinition.DbfDataType)field[11], field[16], field[17]));
            }
            stream.Position = headerLength;
        }

        internal List<DbfDataReference.ColumnDefinition> Columns { get; }

        public object Current { get; private set; }

        public bool MoveNext()
        {
            while (recordsRead < recordCount)
            {
                recordsRead++;
                if (stream.ReadAtLeast(record, record.Length, false) < record.Length || record[0] == 0x1A)
                {
                    break;
                }
                if (record[0] == '*')
                {
                    continue;
                }
                var row = new object[Columns.Count];
                int offset = 1;
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = Columns[i].Parse(Encoding.Latin1.GetString(record, offset, Columns[i].Width));
                    offset += Columns[i].Width;
                }
                Current = row;
                return true;
            }
            Current = null;
            return false;
        }

        public void Reset()
        {
            stream.Position = headerLength;
            recordsRead = 0;
            Current = null;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Hands out the rows of a file sorted by an integer key column, one run of equal keys at a
    /// time. The file is opened at the first request.
    /// </summary>
    public class DbfDataChunker : IDisposable
    {
        private readonly DbfDataReference dataReference;
        private readonly int keyColumn;
        private DbfDataReferenceEnumerator reader;
        private IList next;

        public DbfDataChunker(DbfDataReference dataReference, int keyColumn)
        {
            this.dataReference = dataReference;
            this.keyColumn = keyColumn;
        }

        /// <summary>
        /// Key of the first row not yet handed out; null at the end of the file.
        /// </summary>
        internal int? NextKey
        {
            get
            {
                if (reader == null)
                {
                    reader = dataReference.GetEnumerator();
                    Advance();
                }
                return next?.GetInt(keyColumn);
            }
        }

        /// <summary>
        /// The next run of rows sharing one key, and that key; false at the end of the file.
        /// </summary>
        public bool GetNextChunk(ref List<IList> chunk, ref int? key)
        {
            int? nextKey = NextKey;
            if (nextKey == null)
            {
                return false;
            }
            key = nextKey;
            chunk = TakeRun(nextKey.Value);
            return true;
        }

        /// <summary>
        /// The rows with this key, skipping rows with smaller keys; empty when there are none.
        /// Rows with larger keys stay for later requests.
        /// </summary>
        public List<IList> GetMatchingChunk(int key)
        {
            while (NextKey < key)
            {
                Advance();
            }
            return TakeRun(key);
        }

        public void Dispose()
        {
            reader?.Dispose();
        }

        private List<IList> TakeRun(int key)
        {
            var chunk = new List<IList>();
            while (NextKey == key)
            {
                chunk.Add(next);
                Advance();
            }
            return chunk;
        }

        private void Advance()
        {
            next = reader.MoveNext() ? (IList)reader.Current : null;
        }
    }

    /// <summary>
    /// Walks two chunkers with the same key in step.
    /// </summary>
    public class DbfChunkCoordinator
    {
        private readonly DbfDataChunker first;
        private readonly DbfDataChunker second;

        public DbfChunkCoordinator(DbfDataChunker first, DbfDataChunker second)
        {
            this.first = first;
            this.second = second;
        }

        /// <summary>
        /// The next key found in either file, with each file's rows for it (possibly empty);
        /// false when both are at their end.
        /// </summary>
        public bool GetNextChunk(ref List<IList> firstChunk, ref List<IList> secondChunk, ref int? key)
        {
            int? firstKey = first.NextKey, secondKey = second.NextKey;
            if (firstKey == null && secondKey == null)
            {
                return false;
            }
            key = firstKey == null ? secondKey : secondKey == null ? firstKey : Math.Min(firstKey.Value, secondKey.Value);
            firstChunk = first.GetMatchingChunk(key.Value);
            secondChunk = second.GetMatchingChunk(key.Value);
            return true;
        }
    }

    /// <summary>
    /// Walks a household file and a person (or tour) file, both sorted by home zone, zone by
    /// zone, and hands out the rows of the second file that belong to a household of the
    /// current zone.
    /// </summary>
    public class HouseholdDataUtility : IDisposable
    {
        private readonly DbfDataChunker households;
        private readonly DbfDataChunker persons;
        private readonly int householdIdColumn;
        private readonly int personHouseholdIdColumn;
        private int incomeColumn = -1;
        private int? zone;
        private List<IList> householdsInZone = new List<IList>();
        private Dictionary<int, List<IList>> personsByHousehold = new Dictionary<int, List<IList>>();

        public HouseholdDataUtility(DbfDataReference households, DbfDataReference persons, int householdIdColumn, int personHouseholdIdColumn, int householdZoneColumn, int personZoneColumn)
            : this(new DbfDataChunker(households, householdZoneColumn), new DbfDataChunker(persons, personZoneColumn),
                   householdIdColumn, personHouseholdIdColumn, householdZoneColumn, personZoneColumn)
        {
        }

        /// <summary>
        /// From chunkers keyed by zone (the zone columns are then those of the chunkers).
        /// </summary>
        public HouseholdDataUtility(DbfDataChunker households, DbfDataChunker persons, int householdIdColumn, int personHouseholdIdColumn, int householdZoneColumn, int personZoneColumn)
        {
            this.households = households;
            this.persons = persons;
            this.householdIdColumn = householdIdColumn;
            this.personHouseholdIdColumn = personHouseholdIdColumn;
        }

        /// <summary>
        /// Sets the person income column that GetPersonsForHousehold(income, householdId) matches
        /// besides the household id (the same person household-id column as given before).
        /// </summary>
        public void InitializeComparer(int incomeColumn, int householdIdColumn)
        {
            this.incomeColumn = incomeColumn;
        }

        /// <summary>
        /// The household rows of the next zone, and that zone; false after the last zone.
        /// </summary>
        public bool GetHouseholdDataForNextZone(ref List<IList> households, ref int? zone)
        {
            List<IList> chunk = null;
            int? key = null;
            if (!this.households.GetNextChunk(ref chunk, ref key))
            {
                return false;
            }
            MoveToZone(key.Value, chunk);
            households = chunk;
            zone = key;
            return true;
        }

        /// <summary>
        /// The household row, moving on to the zone first if needed; null when there is none.
        /// </summary>
        public IList GetHouseholdData(int zone, int householdId)
        {
            if (this.zone != zone)
            {
                MoveToZone(zone, households.GetMatchingChunk(zone));
            }
            return householdsInZone.Find(h => h.GetInt(householdIdColumn) == householdId);
        }

        /// <summary>
        /// The persons of a household of the current zone (empty when none).
        /// </summary>
        public List<IList> GetPersonsForHousehold(int householdId)
        {
            List<IList> found;
            return personsByHousehold.TryGetValue(householdId, out found) ? new List<IList>(found) : new List<IList>();
        }

        /// <summary>
        /// The persons of a household of the current zone whose income column (InitializeComparer)
        /// holds this income.
        /// </summary>
        public List<IList> GetPersonsForHousehold(int income, int householdId)
        {
            return GetPersonsForHousehold(householdId).FindAll(p => incomeColumn < 0 || p.GetInt(incomeColumn) == income);
        }

        /// <summary>
        /// The rows of the second file (persons, tours) of a household of the current zone.
        /// </summary>
        public List<IList> GetRelatedItemsForHousehold(int householdId)
        {
            return GetPersonsForHousehold(householdId);
        }

        /// <summary>
        /// Closes both chunkers.
        /// </summary>
        public void Dispose()
        {
            households.Dispose();
            persons.Dispose();
        }

        private void MoveToZone(int zone, List<IList> householdRows)
        {
            this.zone = zone;
            householdsInZone = householdRows;
            personsByHousehold = persons.GetMatchingChunk(zone)
                .GroupBy(p => p.GetInt(personHouseholdIdColumn))
                .ToDictionary(g => g.Key, g => g.ToList());
        }
    }
}
