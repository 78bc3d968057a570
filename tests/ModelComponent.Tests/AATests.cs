/*
 * Checks that the AA component, built from a configuration with three car-count alternatives (0,
 * 1, 2), reads households and zone attributes from DBF files and writes one car-count row per
 * household to ncars.dbf. Utilities use income and zone density as durable terms and work_tr_pk as
 * the transient term.
 */
using System.Collections;
using System.IO;
using System.Linq;
using ModelComponent;
using Xunit;

public class AATests
{
    [Fact]
    public void CarOwnershipWritesOneChoicePerHousehold()
    {
        string dir = JobTestSupport.NewDirectory();
        JobTestSupport.WriteDbf(Path.Combine(dir, "households.dbf"),
            new[] { "householdId", "zoneId", "work_tr_pk:F", "work_walk:F", "areatype", "income", "adults", "workers_f", "workers_p", "schooldriv", "preschool", "schoolpred" },
            new object[] { 101, 1, 0.8, 0.5, 1, 1, 1, 0, 0, 0, 0, 0 },
            new object[] { 102, 2, 0.2, 0.1, 2, 4, 2, 1, 1, 0, 1, 0 },
            new object[] { 103, 2, 0.0, 0.0, 3, 5, 3, 2, 1, 1, 0, 1 });
        JobTestSupport.WriteDbf(Path.Combine(dir, "zones.dbf"), new[] { "zoneId", "density:F" },
            new object[] { 1, 12.0 }, new object[] { 2, 0.5 });
        // Each map entry reads as column offset, first coefficient index and count, matching the
        // income and density named below: Households [5,0,1] takes income, ZoneAttributes [1,1,1]
        // takes density, and the transient Households [2,0,1] takes work_tr_pk.
        var config = new
        {
            modelComponentName = "AA",
            randomSeed = 7,
            altNames = new[] { "0", "1", "2" },
            altIntrinsicValues = new[] { 0, 1, 2 },
            altSpecificConsts = new[] { 0.0, 0.5, -0.5 },
            // income (Households) and density (ZoneAttributes); a large density coefficient makes
            // the household of the dense zone 1 choose no car.
            durableCoeffs = new[] { new[] { 0.0, 0.0 }, new[] { 0.4, -5.0 }, new[] { 0.8, -10.0 } },
            durableCoeffMap = new { Households = new[] { new[] { 5, 0, 1 } }, ZoneAttributes = new[] { new[] { 1, 1, 1 } } },
            transientCoeffs = new[] { new[] { 0.0 }, new[] { -0.5 }, new[] { -1.0 } },
            transientCoeffMap = new { Households = new[] { new[] { 2, 0, 1 } } },
            dataReferences = new[]
            {
                JobTestSupport.DbfReference("Households", Path.Combine(dir, "households.dbf")),
                JobTestSupport.DbfReference("ZoneAttributes", Path.Combine(dir, "zones.dbf")),
                JobTestSupport.DbfReference("OutputNCars", Path.Combine(dir, "ncars.dbf"), "hhid", "nCars"),
            },
        };

        IRunnableComponent aa = JobTestSupport.Build(dir, "aa", config);
        Assert.IsType<AA>(aa);
        Assert.Equal(0, aa.Run());

        IList rows = JobTestSupport.ReadDbf(Path.Combine(dir, "ncars.dbf")).AllData;
        Assert.Equal(new[] { 101, 102, 103 }, rows.Cast<IList>().Select(r => (int)r[0]));
        // Household 101 lives in zone 1, with density 12. Alternative 1 scores 0.5 + 0.4·1 − 5·12
        // − 0.5·0.8 = −59.5, alternative 2 scores lower still, and no car scores 0, so the
        // household must choose 0.
        Assert.Equal(0, ((IList)rows[0])[1]);
        Assert.All(rows.Cast<IList>(), r => Assert.InRange((int)r[1], 0, 2));
    }
}
