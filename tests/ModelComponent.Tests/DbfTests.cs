/*
 * Tests DbfDataReference and the readers built on it against DBF files in a per-test temporary
 * folder. It covers writing typed columns and reading them back, replacing a file with added rows,
 * reading zone by zone with DbfDataChunker, and fetching households and their persons zone by zone
 * with HouseholdDataUtility. WriteIntegers creates the zone-sorted input files that these readers
 * step through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelFramework;
using Xunit;
using Col = ModelFramework.DbfDataReference.ColumnDefinition;
using T = ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType;

public class DbfTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, created in the
    /// constructor and deleted with its contents in Dispose.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DbfTests-" + Guid.NewGuid().ToString("N"));

    public DbfTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A file of integer columns written through a DbfDataReference.
    /// </summary>
    private DbfDataReference WriteIntegers(string name, string[] columns, params object[][] rows)
    {
        // The column list is null here; the columns are supplied to OpenFileForWriting instead.
        var reference = new DbfDataReference(name, Path.Combine(folder, name + ".dbf"), null);
        // Disposing what OpenFileForWriting returns ends the write, so the file is complete when
        // the method returns.
        using (reference.OpenFileForWriting(columns.Select(c => new Col(c, T.Numeric, 10, 0)).ToList()))
        {
            foreach (object[] row in rows)
            {
                reference.WriteRecord(row);
            }
        }
        return reference;
    }

    [Fact]
    public void WrittenFileReadsBackWithSameNamesTypesAndValues()
    {
        string file = Path.Combine(folder, "out.dbf");
        var columns = new List<Col> { new Col("personId", T.Numeric, 10, 0), new Col("dist", T.Double, 7, 3), new Col("tourPurp", T.Integer, 4, 0), new Col("label", T.Character, 8, 0) };
        var output = new DbfDataReference("Out", file, columns);
        // Columns passed to the constructor give offsets before any file exists, and the lookup
        // ignores case.
        Assert.Equal(1, output.GetDataOffset("DIST"));
        using (output.OpenFileForWriting(columns))
        {
            output.WriteRecord(7, 1.25, 3, "a b ");
            // A long, a float and a short go into the numeric, double and integer columns, and
            // null goes into the character column.
            output.WriteRecord(12345L, 2.5f, (short)1, null);
        }

        var input = new DbfDataReference("In", file, null);
        Assert.Equal(new[] { "personId", "dist", "tourPurp", "label" }, input.DataNames);
        Assert.Equal(2, input.GetDataOffset("TOURPURP"));
        Assert.Equal(2, input.AllData.Count);
        Assert.Equal(new object[] { 7, 1.25, 3, "a b" }, (object[])input.AllData[0]);
        // Reading back gives int for the integer columns and double for the double column, trims
        // the trailing space of "a b ", and turns null into an empty string.
        Assert.Equal(new object[] { 12345, 2.5, 1, "" }, (object[])input.AllData[1]);
        // The writing reference reads what it wrote.
        Assert.Equal(new object[] { 12345, 2.5, 1, "" }, (object[])output.AllData[1]);
    }

    [Fact]
    public void SaveDataReplacesAnEarlierFileWithTheAddedRows()
    {
        WriteIntegers("stats", new[] { "segment", "count" }, new object[] { 0, 5 }, new object[] { 1, 6 });
        var stats = new DbfDataReference("stats", Path.Combine(folder, "stats.dbf"), null);
        stats.AddData(new object[] { 0, 9 });
        stats.SaveData();

        var rows = new DbfDataReference("again", Path.Combine(folder, "stats.dbf"), null).AllData;
        // Only the added row survives, because SaveData rewrites the file with the reference's
        // added data instead of appending to the earlier rows.
        Assert.Equal(new object[] { 0, 9 }, (object[])rows.Cast<object>().Single());
    }

    [Fact]
    public void ChunkerHandsOverOneZoneAtATimeAndSkipsZonesWithoutRows()
    {
        var tours = WriteIntegers("tours", new[] { "tourId", "hhzon" },
            new object[] { 1, 1 }, new object[] { 2, 1 }, new object[] { 3, 2 }, new object[] { 4, 4 }, new object[] { 5, 4 }, new object[] { 6, 5 });
        // Column 1, hhzon, is the zone key, and the rows are written sorted by it.
        using (var chunker = new DbfDataChunker(tours, 1))
        {
            List<IList> chunk = null;
            int? zone = null;
            Assert.True(chunker.GetNextChunk(ref chunk, ref zone));
            Assert.Equal(1, zone.Value);
            Assert.Equal(new[] { 1, 2 }, chunk.Select(r => (int)r[0]));
            // Asking for zone 3 passes over zone 2's tour 3 and finds no row.
            Assert.Empty(chunker.GetMatchingChunk(3));
            Assert.Equal(new[] { 4, 5 }, chunker.GetMatchingChunk(4).Select(r => (int)r[0]));
            Assert.True(chunker.GetNextChunk(ref chunk, ref zone));
            // Zones 2 and 4 were consumed by the matching calls, so the next chunk is zone 5.
            Assert.Equal(5, zone.Value);
            Assert.Equal(new[] { 6 }, chunk.Select(r => (int)r[0]));
            Assert.False(chunker.GetNextChunk(ref chunk, ref zone));
        }
    }

    [Fact]
    public void HouseholdDataUtilityGivesThePersonsOfEachHouseholdZoneByZone()
    {
        var households = WriteIntegers("households", new[] { "hhzon", "hhid", "hhinc5s" },
            new object[] { 1, 10, 2 }, new object[] { 1, 11, 3 }, new object[] { 3, 30, 1 });
        var persons = WriteIntegers("persons", new[] { "personId", "hhid", "hhzon", "hhinc5s" },
            new object[] { 1, 10, 1, 2 }, new object[] { 2, 10, 1, 2 }, new object[] { 3, 11, 1, 3 }, new object[] { 4, 20, 2, 4 }, new object[] { 5, 30, 3, 1 });
        Func<List<IList>, int[]> ids = rows => rows.Select(r => (int)r[0]).ToArray();

        // Both files are sorted by zone; person 4 belongs to household 20, which has no household
        // row.
        using (var utility = new HouseholdDataUtility(households, persons, 1, 1, 0, 2))
        {
            utility.InitializeComparer(3, 1);
            List<IList> rows = null;
            int? zone = null;
            Assert.True(utility.GetHouseholdDataForNextZone(ref rows, ref zone));
            Assert.Equal((1, 2), (zone.Value, rows.Count));
            Assert.Equal(new[] { 1, 2 }, ids(utility.GetPersonsForHousehold(2, 10)));
            Assert.Equal(new[] { 3 }, ids(utility.GetRelatedItemsForHousehold(11)));
            Assert.True(utility.GetHouseholdDataForNextZone(ref rows, ref zone));
            Assert.Equal(3, zone.Value);
            // Zone 2 has no household, so the second call jumps to zone 3 and person 4 never
            // appears.
            Assert.Equal(new[] { 5 }, ids(utility.GetPersonsForHousehold(1, 30)));
            // Household 10 belongs to an earlier zone, so nothing is returned once zone 3 is
            // current.
            Assert.Empty(utility.GetPersonsForHousehold(10));
            Assert.False(utility.GetHouseholdDataForNextZone(ref rows, ref zone));
        }
        // A fresh utility fetches a household directly by zone and id, without stepping through
        // the zones first.
        using (var utility = new HouseholdDataUtility(households, persons, 1, 1, 0, 2))
        {
            Assert.Equal(30, (int)utility.GetHouseholdData(3, 30)[1]);
            Assert.Equal(new[] { 5 }, ids(utility.GetPersonsForHousehold(30)));
        }
    }
}
