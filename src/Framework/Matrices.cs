using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ModelFramework
{
    /// <summary>
    /// A zone-to-zone skim matrix with one or more named cores, read from a CSV file (see
    /// MatrixDataReferenceFactory). Rows are indexed by origin zone (1-based); a row holds one value per
    /// destination zone, destination n at index n - 1. Core names are matched case-insensitively.
    /// </summary>
    public class MatrixReaderDataReference
    {
        /// <summary>core -> rows by origin zone - 1; shared by all copies.</summary>
        private readonly Dictionary<string, double[][]> cores;
        private string defaultCore;

        internal MatrixReaderDataReference(string name, Dictionary<string, double[][]> cores, string defaultCore, double? startTime, double? endTime)
        {
            Name = name;
            this.cores = cores;
            StartTime = startTime;
            EndTime = endTime;
            SetDefaultCore(defaultCore);
        }

        /// <summary>Copy for a worker thread: shares the loaded data, has its own current zone and default core.</summary>
        public MatrixReaderDataReference(MatrixReaderDataReference source)
            : this(source.Name, source.cores, source.defaultCore, source.StartTime, source.EndTime) { }

        public string Name { get; }

        /// <summary>True for highway matrices, which cover the clock hours StartTime..EndTime.</summary>
        public bool IsHighwayTimeSpanMatrix => StartTime.HasValue && EndTime.HasValue;

        /// <summary>Start hour of the span covered (0..23.5).</summary>
        public double? StartTime { get; }

        /// <summary>End hour of the span covered (0..23.5), inclusive.</summary>
        public double? EndTime { get; }

        /// <summary>Sets the 1-based origin zone whose rows CurrentRows exposes.</summary>
        public int CurrentZone
        {
            set
            {
                foreach (var core in cores)
                    CurrentRows[core.Key] = core.Value[value - 1];
            }
        }

        /// <summary>core -> row of CurrentZone.</summary>
        public Dictionary<string, double[]> CurrentRows { get; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Row of the default core for an origin zone.</summary>
        public double[] this[int originZone] => cores[defaultCore][originZone - 1];

        public double[] this[string core, int originZone] => cores[core][originZone - 1];

        public void SetDefaultCore(string core)
        {
            if (!cores.ContainsKey(core))
                throw new ArgumentException($"Matrix {Name} has no core named {core}.");
            defaultCore = core;
        }
    }

    /// <summary>A configured matrix output; components only read its Name.</summary>
    public class MatrixWriterDataReference
    {
        internal MatrixWriterDataReference(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Builds matrix references from the 'matrixReferences' / 'matrixWriterReferences' entries of a component
    /// configuration. A matrix file is a CSV file with the header "origin,destination,core1,core2,..." and one
    /// line per zone pair; zones are numbered from 1 and the number of zones is the largest zone id in the
    /// file. Pairs missing from the file read as 0. Each file is read once per factory.
    /// Reader entry keys: "name", "file", optional "defaultCore" (else the first core), and "startTime"
    /// plus "endTime" (clock hours) for a highway time-span matrix. Writer entry keys: "name", "file".
    /// </summary>
    public class MatrixDataReferenceFactory
    {
        /// <summary>full file path -> (cores, name of the first core)</summary>
        private readonly Dictionary<string, (Dictionary<string, double[][]> cores, string firstCore)> loadedFiles =
            new Dictionary<string, (Dictionary<string, double[][]>, string)>();

        /// <summary>The serializer is not needed: an entry holds all a matrix reference needs.</summary>
        public MatrixDataReferenceFactory(Data.ISerializer serializer) { }

        public MatrixReaderDataReference CreateMatrixDataReference(Dictionary<string, object> configuration)
        {
            string file = Path.GetFullPath(GetString(configuration, "file"));
            if (!loadedFiles.TryGetValue(file, out var matrix))
            {
                matrix = ReadMatrixFile(file);
                loadedFiles[file] = matrix;
            }
            configuration.TryGetValue("defaultCore", out object defaultCore);
            return new MatrixReaderDataReference(GetString(configuration, "name"), matrix.cores, defaultCore?.ToString() ?? matrix.firstCore,
                GetHours(configuration, "startTime"), GetHours(configuration, "endTime"));
        }

        public MatrixWriterDataReference CreateMatrixWriterDataReference(Dictionary<string, object> configuration)
        {
            return new MatrixWriterDataReference(GetString(configuration, "name"));
        }

        /// <summary>
        /// Reads the file twice: once for the largest zone id, which sizes the rows, and once for the values.
        /// </summary>
        private static (Dictionary<string, double[][]> cores, string firstCore) ReadMatrixFile(string file)
        {
            string[] header;
            using (var reader = new StreamReader(file))
                header = (reader.ReadLine() ?? "").Split(',');
            if (header.Length < 3)
                throw new InvalidDataException($"Matrix file {file} must start with the header origin,destination,<core>,...");

            int numberOfZones = 0;
            foreach (string[] fields in DataLines(file))
                numberOfZones = Math.Max(numberOfZones, Math.Max(ParseZone(fields[0], file), ParseZone(fields[1], file)));

            var cores = new Dictionary<string, double[][]>(StringComparer.OrdinalIgnoreCase);
            var coreRows = new double[header.Length - 2][][];
            for (int c = 0; c < coreRows.Length; c++)
            {
                coreRows[c] = new double[numberOfZones][];
                for (int zone = 0; zone < numberOfZones; zone++)
                    coreRows[c][zone] = new double[numberOfZones];
                cores.Add(header[c + 2].Trim(), coreRows[c]);
            }

            foreach (string[] fields in DataLines(file))
            {
                if (fields.Length != header.Length)
                    throw new InvalidDataException($"Matrix file {file}: line \"{string.Join(",", fields)}\" does not have {header.Length} fields.");
                int origin = ParseZone(fields[0], file) - 1;
                int destination = ParseZone(fields[1], file) - 1;
                for (int c = 0; c < coreRows.Length; c++)
                    coreRows[c][origin][destination] = double.Parse(fields[c + 2], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return (cores, header[2].Trim());
        }

        /// <summary>The fields of each non-blank line after the header.</summary>
        private static IEnumerable<string[]> DataLines(string file)
        {
            bool isHeader = true;
            foreach (string line in File.ReadLines(file))
            {
                if (!isHeader && line.Trim().Length > 0)
                    yield return line.Split(',');
                isHeader = false;
            }
        }

        private static int ParseZone(string field, string file)
        {
            int zone = int.Parse(field, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (zone < 1)
                throw new InvalidDataException($"Matrix file {file}: zone {zone} is not numbered from 1.");
            return zone;
        }

        private static string GetString(Dictionary<string, object> configuration, string key)
        {
            if (!configuration.TryGetValue(key, out object value) || value == null)
                throw new ArgumentException($"Matrix reference entry has no \"{key}\".");
            return value.ToString();
        }

        private static double? GetHours(Dictionary<string, object> configuration, string key)
        {
            return configuration.TryGetValue(key, out object value) && value != null
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
                : null;
        }
    }
}
