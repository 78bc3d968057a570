/*
 * Each test writes DBF inputs into a fresh temporary directory, builds the job through
 * JobTestSupport.Build, checks the exact component type the factory returned and that Run returns
 * 0, and then reads the output DBFs back and compares single columns by position. Expected values
 * are worked out by hand from the small inputs. The last test reaches the protected zone-merge
 * helpers through a subclass and drives them with synthetic record streams. The tests share no
 * state; each uses its own directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelComponent;
using Xunit;

/// <summary>
/// Pass ownership (PassModels with PassSubmodel_MnPass and PassSubmodel) and the data assembly
/// after car ownership (PostAADataAssembly) and before the daily pattern (PreDAPDataAssembly).
/// </summary>
public class PassAndAssemblyTests
{
    /// <summary>
    /// Twelve columns at positions 0 to 11, so the first column a job appends after them is
    /// position 12; the DBF writer types each as an integer.
    /// </summary>
    private static readonly string[] PersonColumns = { "personId", "hhid", "hhzon", "pTypeDAP", "ptype", "hhinc5s", "age", "hadults", "hchildren", "ctype", "gender", "female" };

    /// <summary>
    /// Persons of four households in two zones (file sorted by zone only), their household's cars
    /// (hhid 3 has none) and the config of a data assembly job writing dir/out*.dbf.
    /// </summary>
    private static string WriteAssemblyInput(out object[][] persons)
    {
        // Rows are listed out of order within zone 1, so the sort orders the assertions expect
        // show up only if the job sorts them itself.
        string dir = JobTestSupport.NewDirectory();
        // personId, hhid, hhzon, pTypeDAP, ptype, hhinc5s, age, hadults, hchildren, ctype, gender, female
        persons = new[]
        {
            new object[] { 22, 2, 1, 2, 2, 1, 9, 1, 1, 1, 1, 0 },
            new object[] { 12, 1, 1, 5, 5, 3, 38, 2, 1, 0, 2, 1 },
            new object[] { 21, 2, 1, 4, 4, 1, 41, 1, 1, 0, 2, 1 },
            new object[] { 13, 1, 1, 3, 3, 3, 4, 2, 1, 5, 1, 0 },
            new object[] { 11, 1, 1, 4, 4, 3, 40, 2, 1, 0, 1, 0 },
            new object[] { 41, 4, 2, 6, 6, 0, 70, 1, 0, 0, 1, 0 },
            new object[] { 31, 3, 2, 4, 4, 2, 30, 1, 0, 0, 2, 1 },
        };
        // Person rows follow PersonColumns position by position; for example person 12 has
        // pTypeDAP 5, hhinc5s 3, age 38 and female 1.
        JobTestSupport.WriteDbf(Path.Combine(dir, "persons.dbf"), PersonColumns, persons);
        // hhid 3 is left out on purpose, and hhid 2 has no cars, with noCarsInHH set to 1.
        JobTestSupport.WriteDbf(Path.Combine(dir, "cars.dbf"), new[] { "hhid", "hhzon", "nCars", "noCarsInHH", "WkGtCarGt0" },
            new object[] { 1, 1, 2, 0, 0 }, new object[] { 2, 1, 0, 1, 0 }, new object[] { 4, 2, 1, 0, 0 });
        return dir;
    }

    /// <summary>
    /// Reads every record of an output file as an IList, so a value is addressed by its column
    /// position.
    /// </summary>
    private static List<IList> Rows(string dir, string file)
    {
        return JobTestSupport.ReadDbf(Path.Combine(dir, file)).AllData.Cast<IList>().ToList();
    }

    /// <summary>
    /// Convert.ToInt32 accepts both the integer and the decimal values that a DBF column may
    /// return.
    /// </summary>
    private static int[] Column(List<IList> rows, int column)
    {
        return rows.Select(r => Convert.ToInt32(r[column])).ToArray();
    }

    [Fact]
    public void PostAADataAssembly_SplitsAdultsAndChildrenWithTheirCarsSortedWithinEachZone()
    {
        // The cars file written here is replaced below; the person rows are not needed, hence the
        // discarded out value.
        string dir = WriteAssemblyInput(out _);
        // every household needs a car row here
        JobTestSupport.WriteDbf(Path.Combine(dir, "cars.dbf"), new[] { "hhid", "nCars", "noCarsInHH", "WkGtCarGt0" },
            new object[] { 1, 2, 0, 0 }, new object[] { 2, 0, 1, 0 }, new object[] { 3, 1, 0, 1 }, new object[] { 4, 1, 0, 0 });
        // Fifteen columns, so nCars, noCarsInHH and WkGtCarGt0 land at positions 12, 13 and 14,
        // which the assertions below read.
        string[] adultColumns = PersonColumns.Concat(new[] { "nCars", "noCarsInHH", "WkGtCarGt0" }).ToArray();
        var config = new
        {
            instantiationType = "DataAssemblyComponent",
            modelComponentName = "PostAADataAssembly",
            dataReferences = new[]
            {
                JobTestSupport.DbfReference("Persons", Path.Combine(dir, "persons.dbf")),
                JobTestSupport.DbfReference("NCarsFromAA", Path.Combine(dir, "cars.dbf")),
                JobTestSupport.DbfReference("OutputAdults", Path.Combine(dir, "outAdults.dbf"), adultColumns),
                // without columns: the job defines them (and sorts by them) as it writes
                JobTestSupport.DbfReference("OutputChildren", Path.Combine(dir, "outChildren.dbf")),
            },
        };

        // Build writes postaa.py, and the factory runs it to get the configuration and the job.
        IRunnableComponent job = JobTestSupport.Build(dir, "postaa", config);
        Assert.IsType<PostAADataAssembly>(job);
        Assert.Equal(0, job.Run());

        // adults (pTypeDAP > 3): by hhinc5s, ptype, age, female, hhid within each zone
        var adults = Rows(dir, "outAdults.dbf");
        // Adults are persons 12, 21, 11, 41 and 31; in zone 1, person 21 (hhinc5s 1) comes first,
        // and persons 11 and 12 (both hhinc5s 3) are ordered by ptype, 4 before 5; in zone 2,
        // person 41 (hhinc5s 0) precedes 31 (hhinc5s 2).
        Assert.Equal(new[] { 21, 11, 12, 41, 31 }, Column(adults, 0));
        // Each adult carries its household's car row: hhid 2 has 0 cars, hhid 1 has 2, and hhids 4
        // and 3 have 1 each.
        Assert.Equal(new[] { 0, 2, 2, 1, 1 }, Column(adults, 12));   // nCars
        Assert.Equal(new[] { 1, 0, 0, 0, 0 }, Column(adults, 13));   // noCarsInHH
        Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Column(adults, 14));   // WkGtCarGt0
        // children: by hhid, hhinc5s, age; pchild5 = ctype 5, pchild1 = ctype 1
        var children = Rows(dir, "outChildren.dbf");
        // Person 13 belongs to hhid 1 and person 22 to hhid 2, so the hhid order puts 13 first
        // even though 22 comes first in the file.
        Assert.Equal(new[] { 13, 22 }, Column(children, 0));
        // Position 12 holds 2 for hhid 1 and 0 for hhid 2, the nCars values of these households.
        Assert.Equal(new[] { 2, 0 }, Column(children, 12));
        // Person 13 has ctype 5 and person 22 has ctype 1, so each flag is set for exactly one
        // child.
        Assert.Equal(new[] { 1, 0 }, Column(children, 15));
        Assert.Equal(new[] { 0, 1 }, Column(children, 16));
    }

    [Fact]
    public void PreDAPDataAssembly_JoinsCarsWorkplaceAndSchoolKeepingColumnsInPlaceWhenAHouseholdHasNoCarRow()
    {
        string dir = WriteAssemblyInput(out var persons);
        // 24 person columns, then cars, workplace, school zone and the single-parent flag (34)
        string[] fillers = Enumerable.Range(PersonColumns.Length, 24 - PersonColumns.Length).Select(i => "c" + i).ToArray();
        // Every person row is padded with zeros in c12 to c23, so the row widths match the widened
        // column list.
        JobTestSupport.WriteDbf(Path.Combine(dir, "persons.dbf"), PersonColumns.Concat(fillers).ToArray(),
            persons.Select(p => p.Concat(fillers.Select(f => (object)0)).ToArray()).ToArray());
        // Persons 11, 21 and 31 have a workplace row; the rest get the no-workplace values
        // asserted below.
        JobTestSupport.WriteDbf(Path.Combine(dir, "workplace.dbf"), new[] { "personId", "hhzon", "workZoneId", "noRegWkPlc", "logsum:F", "logRtToWk:F", "wlkTraccWk" },
            new object[] { 11, 1, 2, 0, 1.5, 0.25, 1 }, new object[] { 21, 1, 1, 0, 0.75, 0.5, 0 }, new object[] { 31, 2, 1, 0, 2.0, 0.125, 1 });
        // Only the two children, 13 and 22, have a school zone.
        JobTestSupport.WriteDbf(Path.Combine(dir, "school.dbf"), new[] { "personId", "homeZoneId", "schZoneId" },
            new object[] { 13, 1, 2 }, new object[] { 22, 1, 1 });
        // Twenty-four person columns plus ten joined ones make 34; nCars is at 24, workZoneId at
        // 27, logsum at 29 and schZoneId at 32.
        string[] outputColumns = PersonColumns.Concat(fillers).Concat(new[] { "nCars", "noCarsInHh", "wkGtCarGt0", "workZoneId", "noRegWkPlc", "logsum", "logRtToWk", "wlkTraccWk", "schZoneId", "adult1Kids" }).ToArray();
        var config = new
        {
            instantiationType = "DataAssemblyComponent",
            modelComponentName = "PreDAPDataAssembly",
            dataReferences = new[]
            {
                JobTestSupport.DbfReference("Persons", Path.Combine(dir, "persons.dbf")),
                JobTestSupport.DbfReference("NCarsFromAA", Path.Combine(dir, "cars.dbf")),
                JobTestSupport.DbfReference("UsualWorkplaceLocation", Path.Combine(dir, "workplace.dbf")),
                JobTestSupport.DbfReference("UsualSchoolLocation", Path.Combine(dir, "school.dbf")),
                JobTestSupport.DbfReference("OutputPersons", Path.Combine(dir, "outPersons.dbf"), outputColumns),
            },
        };

        IRunnableComponent job = JobTestSupport.Build(dir, "predap", config);
        Assert.IsType<PreDAPDataAssembly>(job);
        Assert.Equal(0, job.Run());

        // by hhinc5s, hhid, pTypeDAP, age, personId within each zone, zones in file order
        var rows = Rows(dir, "outPersons.dbf");
        // Person 31, whose hhid 3 has no car row, still has 34 values, so the workplace and school
        // columns keep their positions.
        Assert.Equal(34, rows[0].Count);
        // Zone 1: hhid 2 (hhinc5s 1) gives 22 then 21 by pTypeDAP 2 and 4; hhid 1 (hhinc5s 3)
        // gives 13, 11 and 12 by pTypeDAP 3, 4 and 5. Zone 2: 41 (hhinc5s 0) precedes 31 (hhinc5s
        // 2).
        Assert.Equal(new[] { 22, 21, 13, 11, 12, 41, 31 }, Column(rows, 0));
        // Person 31 reads 0 even though hhid 3 has no row in cars.dbf.
        Assert.Equal(new[] { 0, 0, 2, 2, 2, 1, 0 }, Column(rows, 24));       // nCars (hhid 3: none, blank)
        // Without a workplace row, a person gets -1 here, 1 in noRegWkPlc and 0 for both logsums.
        Assert.Equal(new[] { -1, 1, -1, 2, -1, -1, 1 }, Column(rows, 27));   // workZoneId
        Assert.Equal(new[] { 1, 0, 1, 0, 1, 1, 0 }, Column(rows, 28));       // noRegWkPlc
        Assert.Equal(new[] { 0, 0.75, 0, 1.5, 0, 0, 2.0 }, rows.Select(r => Convert.ToDouble(r[29])));
        Assert.Equal(new[] { 0, 0.5, 0, 0.25, 0, 0, 0.125 }, rows.Select(r => Convert.ToDouble(r[30])));
        Assert.Equal(new[] { 1, -1, 2, -1, -1, -1, -1 }, Column(rows, 32));  // schZoneId
        // Only hhid 2 has hadults 1 and hchildren 1, so only its two persons, 22 and 21, are
        // flagged.
        Assert.Equal(new[] { 1, 1, 0, 0, 0, 0, 0 }, Column(rows, 33));       // one adult with children
    }

    [Fact]
    public void PassModels_ChoosesBothPassesPerHouseholdWithItsIncomeSegmentAndCars()
    {
        string dir = JobTestSupport.NewDirectory();
        // households 1 and 2 share zone 1 and so the parking cost, the only durable value of
        // MnPass: only the income segment tells them apart.
        JobTestSupport.WriteDbf(Path.Combine(dir, "hhbase.dbf"), new[] { "hhid", "hhZon", "hhInc5s", "hchild1", "hchild2", "hchild3", "hStud", "hFtw", "hPtw", "hWorkers" },
            new object[] { 1, 1, 2, 0, 0, 0, 0, 1, 0, 1 }, new object[] { 2, 1, 4, 0, 0, 0, 0, 1, 0, 1 }, new object[] { 3, 2, 4, 0, 0, 0, 0, 2, 0, 2 });
        // The car counts 2, 0 and 1 decide the TransitPass choices.
        JobTestSupport.WriteDbf(Path.Combine(dir, "hhmodeled.dbf"), new[] { "hhId", "hhzon", "nCars" },
            new object[] { 1, 1, 2 }, new object[] { 2, 1, 0 }, new object[] { 3, 2, 1 });
        JobTestSupport.WriteDbf(Path.Combine(dir, "workplace.dbf"), new[] { "personId", "hhId", "hhzon", "noRegWkPlc", "workZoneId", "wkPlcInCbd", "wkPlcInSub" },
            new object[] { 11, 1, 1, 0, 2, 1, 0 }, new object[] { 21, 2, 1, 0, 2, 1, 0 }, new object[] { 31, 3, 2, 0, 1, 0, 1 });
        // Zone 2's parking cost is negative, so the coefficient of +100 for hhid 3's income
        // segment still yields a utility of -100.
        JobTestSupport.WriteDbf(Path.Combine(dir, "zones.dbf"), new[] { "zoneId", "parkCost:F" }, new object[] { 1, 5.0 }, new object[] { 2, -1.0 });
        // In-memory references that both submodel scripts share by name; each lists the columns a
        // submodel reads, in int or double form.
        var refs = new object[]
        {
            new { name = "HouseholdBaseData", type = "memory", dataType = "int", columns = new[] { "hhInc5s", "hWorkers" } },
            new { name = "HouseholdModeledData", type = "memory", dataType = "int", columns = new[] { "nCars" } },
            new { name = "PersonWorkplaceData", type = "memory", dataType = "int", columns = new[] { "wkPlcInCbd" } },
            new { name = "Zones", type = "memory", dataType = "double", columns = new[] { "parkCost" } },
            new { name = "DerivedValues", type = "memory", dataType = "int", columns = new[] { "nwkPlcInCbd", "xwkPlcInSub" } },
            new { name = "ComputedValues", type = "memory", dataType = "int", columns = new[] { "carsLtWkrs" } },
        };
        // Alternative 1's durable coefficient per income segment, applied through the Zones map of
        // MnPass.
        var low = new { durableCoeffs = new[] { new[] { 0.0 }, new[] { -100.0 } } };
        var high = new { durableCoeffs = new[] { new[] { 0.0 }, new[] { 100.0 } } };
        // pass utility: parkCost times -100 (income 0-2) or +100 (income 3-4)
        JobTestSupport.WriteConfigScript(dir, "mnpass", new
        {
            modelComponentName = "PassSubmodel_MnPass",
            altIntrinsicValues = new[] { 0, 1 },
            altSpecificConsts = new[] { 0.0, 0.0 },
            durableCoeffs = new[] { new[] { 0.0 }, new[] { 0.0 } },
            durableCoeffMap = new { Zones = new[] { new[] { 0, 0, 1 } } },
            transientCoeffs = new[] { new[] { 0.0 }, new[] { 0.1 } },
            transientCoeffMap = new { DerivedValues = new[] { new[] { 0, 0, 1 } } },
            segmentDefinitions = new[] { new { name = "income", dataRef = "HouseholdBaseData", column = "hhInc5s", segments = new Dictionary<string, object> { { "0", low }, { "1", low }, { "2", low }, { "3", high }, { "4", high } } } },
            segmentCoeffMap = new[] { new { name = "income", durableMap = new[] { 0 }, transientMap = new int[0] } },
            dataReferences = refs,
        });
        // pass utility: 25 - 50 nCars
        JobTestSupport.WriteConfigScript(dir, "transitpass", new
        {
            modelComponentName = "PassSubmodel",
            altIntrinsicValues = new[] { 0, 1 },
            altSpecificConsts = new[] { 0.0, 25.0 },
            durableCoeffs = new[] { new[] { 0.0 }, new[] { -50.0 } },
            durableCoeffMap = new { HouseholdModeledData = new[] { new[] { 0, 0, 1 } } },
            transientCoeffs = new[] { new[] { 0.0 }, new[] { 0.1 } },
            transientCoeffMap = new { ComputedValues = new[] { new[] { 0, 0, 1 } } },
            dataReferences = refs,
        });
        // The parent job points to both submodel scripts by file name, and they run from the same
        // directory.
        var config = new
        {
            instantiationType = "MultiModelComponent",
            modelComponentName = "PassModels",
            randomSeed = 3,
            subModels = new { MnPass = "mnpass.py", TransitPass = "transitpass.py" },
            dataReferences = new object[]
            {
                JobTestSupport.DbfReference("HouseholdBaseData", Path.Combine(dir, "hhbase.dbf")),
                JobTestSupport.DbfReference("HouseholdModeledData", Path.Combine(dir, "hhmodeled.dbf")),
                JobTestSupport.DbfReference("PersonWorkplaceData", Path.Combine(dir, "workplace.dbf")),
                JobTestSupport.DbfReference("Zones", Path.Combine(dir, "zones.dbf")),
                new { name = "computedValues", type = "computed", columns = new[] { new[] { "carsLtWkrs", "IIF(nCars < hWorkers, 1, 0)" } } },
                JobTestSupport.DbfReference("OutputHouseholdPass", Path.Combine(dir, "hhpass.dbf"), "hhid", "hhzon", "mnPass", "transPass"),
                JobTestSupport.DbfReference("OutputPassStats", Path.Combine(dir, "passstats.dbf"), "hhinc5s", "mnNo", "mnYes", "trNo", "trYes"),
            },
        };

        IRunnableComponent job = JobTestSupport.Build(dir, "passmodels", config);
        Assert.IsType<PassModels>(job);
        // Expected passes: MnPass gives -500 for hhid 1 (income 2, parkCost 5), +500 for hhid 2
        // (income 4) and -100 for hhid 3. TransitPass gives 25 - 100 = -75, 25 and 25 - 50 = -25.
        Assert.Equal(0, job.Run());

        var passes = Rows(dir, "hhpass.dbf");
        Assert.Equal(new[] { 1, 2, 3 }, Column(passes, 0));
        Assert.Equal(new[] { 1, 1, 2 }, Column(passes, 1));
        Assert.Equal(new[] { 0, 1, 0 }, Column(passes, 2));   // mnPass
        Assert.Equal(new[] { 0, 1, 0 }, Column(passes, 3));   // transPass
        // one row per income segment: segment, mn no/yes, transit no/yes
        var stats = Rows(dir, "passstats.dbf");
        // Segments 0, 1 and 3 have no households but still get a row.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Column(stats, 0));
        // Segment 2 holds only hhid 1, which took neither pass.
        Assert.Equal(new[] { 2, 1, 0, 1, 0 }, stats[2].Cast<object>().Select(Convert.ToInt32));
        // Segment 4 holds hhid 2 (both passes) and hhid 3 (neither), so each count is 1.
        Assert.Equal(new[] { 4, 1, 1, 1, 1 }, stats[4].Cast<object>().Select(Convert.ToInt32));
    }

    /// <summary>Opens the zone-by-zone stream merge of DataAssemblyComponent.</summary>
    private class ZoneMerge : DataAssemblyComponent
    {
        /// <summary>
        /// Passing null to the base constructor is enough here, because the tests call only the
        /// merge helpers.
        /// </summary>
        public ZoneMerge() : base(null) { }
        /// <summary>
        /// Both wrappers fix the zone column at position 0; the carried record returned by one call
        /// is passed into the next.
        /// </summary>
        public List<IList> Next(IList carried, IEnumerator rows, out IList carriedOut, out int? zone) => GetDataForNextZone(carried, rows, 0, out carriedOut, out zone);
        public List<IList> Matching(IList carried, IEnumerator rows, int zone, out IList carriedOut) => GetDataForMatchingZone(carried, rows, 0, out carriedOut, zone);
    }

    /// <summary>
    /// Each record is [zone, position in stream], so the assertions can tell which records a call
    /// returned.
    /// </summary>
    private static IEnumerator Stream(params int[] zones)
    {
        return zones.Select((z, i) => (IList)new object[] { z, i }).ToList().GetEnumerator();
    }

    private static int[] Positions(List<IList> rows) => rows.Select(r => (int)r[1]).ToArray();

    [Fact]
    public void ZoneMerge_TakesOneZoneRunAtATimeSkippingLowerZonesAndCarryingTheFirstRecordOfTheNext()
    {
        var merge = new ZoneMerge();
        var persons = Stream(1, 1, 3);
        // The first read takes the run of zone 1 and stops on the zone-3 record, which is carried
        // out rather than lost.
        Assert.Equal(new[] { 0, 1 }, Positions(merge.Next(null, persons, out IList carried, out int? zone)));
        Assert.Equal(1, zone);
        // The carried record starts the run; the stream then ends, so nothing is carried out.
        Assert.Equal(new[] { 2 }, Positions(merge.Next(carried, persons, out carried, out zone)));
        Assert.Equal(3, zone);
        Assert.Null(carried);
        // On an exhausted stream with no carried record, the result is empty and no zone is
        // reported.
        Assert.Empty(merge.Next(null, persons, out carried, out zone));
        Assert.Null(zone);

        // Positions 0 to 5 carry zones 1, 1, 2, 4, 5 and 5.
        var side = Stream(1, 1, 2, 4, 5, 5);
        Assert.Equal(new[] { 0, 1 }, Positions(merge.Matching(null, side, 1, out carried)));
        Assert.Equal(2, (int)carried[1]);
        // zone 3: the carried zone-2 record is dropped, the zone-4 record carried
        Assert.Empty(merge.Matching(carried, side, 3, out carried));
        Assert.Equal(3, (int)carried[1]);
        // a carried record above the wanted zone is handed back without reading on
        IList zone4 = carried;
        Assert.Empty(merge.Matching(carried, side, 3, out carried));
        Assert.Same(zone4, carried);
        // Asking for zone 4 returns the carried record alone and carries out position 4 (zone 5).
        Assert.Equal(new[] { 3 }, Positions(merge.Matching(carried, side, 4, out carried)));
        // the carried record starts the run of zone 5, which ends with the stream
        Assert.Equal(new[] { 4, 5 }, Positions(merge.Matching(carried, side, 5, out carried)));
        Assert.Null(carried);

        // a carried lower record, then the wanted zone found further on
        side = Stream(1, 2, 2, 4, 4, 6);
        // This call carries out position 1 (zone 2) for the next call.
        merge.Matching(null, side, 1, out carried);
        // The carried zone-2 record and position 2 are skipped, positions 3 and 4 (zone 4) are
        // returned, and position 5 (zone 6) is carried out.
        Assert.Equal(new[] { 3, 4 }, Positions(merge.Matching(carried, side, 4, out carried)));
        Assert.Equal(5, (int)carried[1]);

        // no carried record, and the stream starts below the wanted zone
        Assert.Equal(new[] { 1, 2 }, Positions(merge.Matching(null, Stream(1, 2, 2, 3), 2, out carried)));
        Assert.Equal(3, (int)carried[1]);
    }
}
