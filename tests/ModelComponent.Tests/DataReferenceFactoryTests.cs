/*
 * Tests DataReferenceFactory and the data references it builds. It covers memory, constant,
 * constants-grid, DBF and computed references created from a JSON dataReferences list,
 * case-insensitive column lookup, copying columns between references by name or alias, and
 * evaluating computed expressions over rows from several source references.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ModelFramework;
using Xunit;

namespace ModelComponent.Tests
{
    public class DataReferenceFactoryTests
    {
        /// <summary>
        /// Mirrors only the dataReferences list of a component configuration; the tests need no
        /// other JSON keys.
        /// </summary>
        private class ComponentConfiguration
        {
            public List<Dictionary<string, object>> dataReferences { get; set; }
        }

        private static Dictionary<string, IDataReference> CreateFromJson(string json)
        {
            // A random temp folder holds the JSON, so the serializer reads it from a file as it
            // would in a real run.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "component.json");
            File.WriteAllText(file, json);
            var configuration = new JsonSerializer().DeserializeFile<ComponentConfiguration>(file);
            var factory = new DataReferenceFactory(new Data.DBMapper(), new Utils.Utils(), new JsonSerializer());
            var references = new Dictionary<string, IDataReference>();
            foreach (var entry in configuration.dataReferences)
            {
                IDataReference reference = factory.CreateDataReference(entry);
                // Dictionary.Add throws on a repeated name, so each reference name in the JSON
                // must be unique.
                references.Add(reference.Name, reference);
            }
            // Initialization runs once, after every reference exists, and receives the whole named
            // set.
            factory.InitializeDataReferences(references);
            return references;
        }

        [Fact]
        public void FactoryBuildsConfiguredReferences()
        {
            var references = CreateFromJson(@"{ ""dataReferences"": [
                { ""name"": ""DerivedValues"", ""type"": ""memory"", ""dataType"": ""int"", ""columns"": [""nKids"", ""nCars""] },
                { ""name"": ""ValueOfTime"", ""type"": ""constant"", ""dataType"": ""double"", ""columns"": [""low"", ""high""], ""values"": [7.5, 12] },
                { ""name"": ""Grid"", ""type"": ""constantsGrid"", ""dataType"": ""double"", ""values"": [[0.1, 0.2], [0.3, 0.4]] },
                { ""name"": ""OutputStats"", ""type"": ""dbf"", ""file"": ""stats.dbf"", ""columns"": [[""hhId"", ""N"", 10, 0], [""share"", ""F"", 8, 4]] }
            ] }");

            var memory = Assert.IsType<MemoryDataReference<int>>(references["DerivedValues"]);
            Assert.Equal(new[] { "nKids", "nCars" }, memory.DataNames);
            // A new memory reference starts with one row of zeros, one value per column.
            Assert.Equal(new int[] { 0, 0 }, memory.FirstRow());
            var constant = Assert.IsType<ConstantDataReference<double>>(references["ValueOfTime"]);
            Assert.Equal(new[] { "low", "high" }, constant.DataNames);
            Assert.Equal(new[] { 7.5, 12.0 }, constant.FirstRow());
            var grid = Assert.IsType<ConstantsGridDataReference<double>>(references["Grid"]);
            // Grid values are indexed row then column, so row 1, column 0 is 0.3.
            Assert.Equal(0.3, grid.Data[1][0]);
            var dbf = Assert.IsType<DbfDataReference>(references["OutputStats"]);
            Assert.Equal(new[] { "hhId", "share" }, dbf.DataNames);
            // The column spec [name, type, width, decimals] gives the share column 4 decimals.
            Assert.Equal(4, dbf.ColumnSpecs[1].NDecimals);
        }

        [Fact]
        public void GetDataOffsetIgnoresCase()
        {
            var reference = new MemoryDataReference<int>("Households", new List<string> { "hhid", "hhZon" });
            Assert.Equal(1, reference.GetDataOffset("HHZON"));
            Assert.Equal(1, reference.GetDataOffset("hhzon"));
            // A name absent from the columns throws rather than returning a marker offset.
            Assert.Throws<ModelFrameworkException>(() => reference.GetDataOffset("income"));
        }

        [Fact]
        public void CopyMappedDataFromSourceCopiesByColumnNameWithAlias()
        {
            var source = new MemoryDataReference<double>("Tours", new List<string> { "tourType", "PERSONID", "other" },
                new[] { new[] { 3.0, 42.0, 9.0 } });
            var destination = new MemoryDataReference<int>("LogsumTours", new List<string> { "personId", "tourPurp", "missing" });
            destination.FirstRow()[2] = 5;

            // personId matches PERSONID at offset 1 ignoring case, tourPurp follows the alias to
            // tourType at offset 0, and missing has no source, so its map entry is null.
            int?[] map = destination.MapDestinationColumnsFromSource(source, new Dictionary<string, string> { { "tourPurp", "tourType" } });
            destination.CopyMappedDataFromSource(0, map, source.FirstRow());

            Assert.Equal(new int?[] { 1, 0, null }, map);
            // The null entry leaves missing at 5, and the source doubles 42.0 and 3.0 land in the
            // destination as ints.
            Assert.Equal(new[] { 42, 3, 5 }, destination.FirstRow());
        }

        [Fact]
        public void ComputedReferenceEvaluatesExpressionsOverSourceRows()
        {
            var computed = (ComputedDataReference)CreateFromJson(@"{ ""dataReferences"": [
                { ""name"": ""computedValues"", ""type"": ""computed"",
                  ""columns"": [[""hasKids"", ""nKids > 0""], [""carsLtWorkers"", ""IIF(NCARS < nWorkers, 1, 0)""]] }
            ] }")["computedValues"];
            var persons = new MemoryDataReference<int>("Persons", new List<string> { "nKids", "nWorkers" });
            var households = new MemoryDataReference<int>("Households", new List<string> { "nCars" });

            // Each source row fills the inputs named after its columns; NCARS in the expression
            // matches nCars, ignoring case.
            computed.UpdateFromDataReference(persons, new[] { 2, 3 });
            computed.UpdateFromDataReference(households, new[] { 1 });
            computed.ComputeColumns();
            // nKids 2 > 0 gives 1, and nCars 1 < nWorkers 3 gives 1.
            Assert.Equal(new[] { 1.0, 1.0 }, computed.Data[0]);

            computed.UpdateFromDataReference(persons, new[] { 0, 1 });
            computed.UpdateFromDataReference(households, (IList)null);   // no row: its inputs are 0
            computed.ComputeColumns();
            // nKids 0 gives 0, and nCars taken as 0 is below nWorkers 1, giving 1.
            Assert.Equal(new[] { 0.0, 1.0 }, computed.Data[0]);
        }
    }
}
