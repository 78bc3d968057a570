using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelComponent;
using Xunit;

/// <summary>
/// Work-based subtours: the data assembly (one row per work tour), the generation of subtours and
/// their destination choice, each built from a Python configuration through RunnableComponentFactory.
/// </summary>
public class WorkBasedSubTourTests
{
    /// <summary>
    /// Household 7 (zone 1): a full-time worker at work 8-17.5 and a part-time worker who leaves
    /// work at 11.5. Household 4 (zone 2): a full-time worker with two work tours (7-11, 13-18), a
    /// part-time worker at work from 22 to 1 past midnight, and a non-working adult whose only tour
    /// is a university tour. Household ids differ from zone ids: every file is merged by home zone.
    /// </summary>
    [Fact]
    public void DataAssemblyWritesOneRowPerWorkTour()
    {
        string dir = JobTestSupport.NewDirectory();
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        string[] tourColumns = { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "destZoneId", "arrival:F", "departure:F" };
        string[] distanceColumns = { "homeZoneId", "personId", "persTourId", "distH2Work:F" };
        JobTestSupport.WriteDbf(f("persons"), new[] { "personID", "hhid", "hhinc5s", "hhzon", "ptype", "female" },
            new object[] { 11, 7, 3, 1, 7, 0 }, new object[] { 12, 7, 3, 1, 6, 1 },
            new object[] { 21, 4, 5, 2, 7, 1 }, new object[] { 22, 4, 5, 2, 6, 0 }, new object[] { 23, 4, 5, 2, 4, 1 });
        JobTestSupport.WriteDbf(f("modeled"), new[] { "personId", "hhId", "homeZoneId", "DAPId", "slotsUsed", "slotsArriv", "slotsDeprt" },
            new object[] { 11, 7, 1, 1, 0, 0, 0 }, new object[] { 12, 7, 1, 1, 0, 0, 0 },
            new object[] { 21, 4, 2, 3, 0, 0, 0 }, new object[] { 22, 4, 2, 1, 0, 0, 0 }, new object[] { 23, 4, 2, 10, 0, 0, 0 });
        JobTestSupport.WriteDbf(f("zones"), new[] { "zoneId", "area:F", "rehwyacc10:F", "nehwyacc10:F" },
            new object[] { 1, 2.0, 1.5, 0.5 }, new object[] { 2, 3.0, 2.5, 0.25 }, new object[] { 3, 1.0, 3.5, 0.75 });
        JobTestSupport.WriteDbf(f("first"), tourColumns,
            new object[] { 11, 1, 2, 7, 1, 3, 8.0, 17.5 }, new object[] { 12, 1, 2, 7, 1, 2, 8.0, 11.5 },
            new object[] { 21, 1, 2, 4, 2, 1, 7.0, 11.0 }, new object[] { 22, 1, 2, 4, 2, 3, 22.0, 1.0 },
            new object[] { 23, 1, 4, 4, 2, 1, 9.0, 12.0 });
        JobTestSupport.WriteDbf(f("second"), tourColumns, new object[] { 21, 2, 2, 4, 2, 3, 13.0, 18.0 });
        JobTestSupport.WriteDbf(f("fj"), new[] { "homeZoneId", "person1Id", "TourGenEnum" });
        JobTestSupport.WriteDbf(f("inm"), new[] { "homeZnId", "personId", "TourGenEnum" });
        JobTestSupport.WriteDbf(f("modes"), new[] { "homeZoneId", "personId", "persTourId", "tourMode" },
            new object[] { 1, 11, 1, 1 }, new object[] { 1, 12, 1, 2 }, new object[] { 2, 21, 1, 1 }, new object[] { 2, 21, 2, 5 }, new object[] { 2, 22, 1, 7 });
        JobTestSupport.WriteDbf(f("stops"), new[] { "hhzon", "personId", "purpose", "tourId", "halfTour" });
        JobTestSupport.WriteDbf(f("dist1"), distanceColumns,
            new object[] { 1, 11, 1, 9.0 }, new object[] { 1, 12, 1, 4.0 }, new object[] { 2, 21, 1, 2.0 }, new object[] { 2, 22, 1, 1.0 });
        JobTestSupport.WriteDbf(f("dist2"), distanceColumns, new object[] { 2, 21, 2, 5.0 });
        // the first worker has one escort tour with an escortee and one without; the second one escort tour
        JobTestSupport.WriteDbf(f("escort"), new[] { "homeZoneId", "personId", "persTourId", "nEscOut", "nEscIn" },
            new object[] { 1, 11, 3, 1, 0 }, new object[] { 1, 11, 4, 0, 0 }, new object[] { 2, 21, 3, 2, 1 });
        string[] output = { "persId", "persTourId", "hhId", "homeZoneId", "tourPurp", "destZoneId", "hhinc5s", "PTMode", "ptype", "male",
            "2MndTours", "numWKTours", "numScEscTrs", "logdistHmWk", "rehwyacc10", "nehwyacc10", "durationPT", "30minLT12", "30minGT12", "tourArr", "tourDep" };
        var config = new
        {
            instantiationType = "DataAssemblyComponent",
            modelComponentName = "PreWorkBasedSubTourDataAssembly",
            dataReferences = new[]
            {
                Dbf("PersonsBase", f("persons")), Dbf("PersonModeledDataOutput", f("modeled")), Dbf("Zones", f("zones")),
                Dbf("DAPFirstTours", f("first")), Dbf("DAPSecondTours", f("second")), Dbf("FJTours", f("fj")), Dbf("inmTours", f("inm")),
                Dbf("TourMode", f("modes")), Dbf("Stops", f("stops")), Dbf("Distances1", f("dist1")), Dbf("Distances2", f("dist2")),
                Dbf("SchoolEscortTours", f("escort")), Dbf("OutputTours", f("wbtours"), output),
            },
        };

        Assert.Equal(0, JobTestSupport.Build(dir, "pre", config).Run());

        var rows = Read(f("wbtours"), "persId", "persTourId", "hhId", "homeZoneId", "destZoneId", "PTMode", "male", "2MndTours", "numWKTours", "numScEscTrs");
        Assert.Equal(new[]
        {
            new double[] { 11, 1, 7, 1, 3, 1, 1, 0, 1, 1 },
            new double[] { 12, 1, 7, 1, 2, 2, 0, 0, 1, 0 },
            new double[] { 21, 1, 4, 2, 1, 1, 0, 1, 2, 1 },
            new double[] { 21, 2, 4, 2, 3, 5, 0, 1, 2, 1 },
            new double[] { 22, 1, 4, 2, 3, 7, 1, 0, 1, 0 },
        }, rows);
        // ln(1 + distance), ln(1 + half hours at work), half hours that the stay at work leaves
        // before noon (departing work early) and after noon (arriving at work late)
        var measures = Read(f("wbtours"), "logdistHmWk", "durationPT", "30minLT12", "30minGT12", "rehwyacc10");
        Assert.Equal(new[]
        {
            new[] { Math.Log(10), Math.Log(20), 0, 0, 3.5 },
            new[] { Math.Log(5), Math.Log(8), 1, 0, 2.5 },
            new[] { Math.Log(3), Math.Log(9), 2, 0, 1.5 },
            new[] { Math.Log(6), Math.Log(11), 0, 2, 3.5 },
            new[] { Math.Log(2), Math.Log(7), 0, 20, 3.5 },
        }.Select(r => r.Select(v => Math.Round(v, 4)).ToArray()).ToArray(), measures);
    }

    /// <summary>
    /// A constant that makes every work tour take one meal and one shopping subtour: each subtour
    /// takes its parent's times, starts at the parent's destination, and a person's subtours are
    /// numbered from 90 across all his work tours. A tour without time at work gets none.
    /// </summary>
    [Fact]
    public void GenerationWritesSubtoursInsideTheirParentWorkTour()
    {
        var rows = RunGeneration(new[] { 0.0, 0.0, 30.0 }, new[] { 0.0, 0.0, 0.0 }, new[] { 0.0, 0.0, 0.0 },
            new object[] { 11, 1, 7, 1, 3, 1, 7, 2.99, 8.0, 17.5 },
            new object[] { 11, 2, 7, 1, 2, 5, 7, 1.6, 18.0, 20.0 },
            new object[] { 12, 1, 7, 1, 2, 2, 6, 0.0, 9.0, 9.0 });

        // personId, persTourId, tourPurp (512 + purpose), hhId, homeZoneId, origZoneId, parentMode, parTourId, ptArrive, ptDepart
        Assert.Equal(new[]
        {
            new double[] { 11, 90, 520, 7, 1, 3, 1, 1, 8.0, 17.5 },
            new double[] { 11, 91, 528, 7, 1, 3, 1, 1, 8.0, 17.5 },
            new double[] { 11, 92, 520, 7, 1, 2, 5, 2, 18.0, 20.0 },
            new double[] { 11, 93, 528, 7, 1, 2, 5, 2, 18.0, 20.0 },
        }, rows);
    }

    /// <summary>
    /// The person type selects the subtour coefficients row by row: a part-time worker whose
    /// coefficients rule subtours out gets none, also right after a full-time worker whose
    /// coefficients make them certain.
    /// </summary>
    [Fact]
    public void GenerationTakesEachRowsPersonTypeCoefficients()
    {
        var rows = RunGeneration(new[] { 0.0, -5.0, -5.0 }, new[] { 0.0, 40.0, 40.0 }, new[] { 0.0, -40.0, -40.0 },
            new object[] { 11, 1, 7, 1, 3, 1, 7, 2.99, 8.0, 17.5 },
            new object[] { 12, 1, 7, 1, 2, 2, 6, 2.99, 8.0, 17.5 },
            new object[] { 21, 1, 4, 2, 3, 1, 7, 2.99, 8.0, 17.5 });

        Assert.Equal(new double[] { 11, 11, 21, 21 }, rows.Select(r => r[0]));
    }

    /// <summary>
    /// Destinations of the work-based subtours, with the mode-choice logsum given as the runner does.
    /// The intrazonal constants of the compound segments (purpose: 1 work, 2 other; person: 10
    /// full-time, 20 part-time, 30 other) make a full-time worker's work subtour and a part-time
    /// worker's meal subtour stay in their origin zone, and a full-time worker's meal subtour and a
    /// non-worker's shopping subtour leave it. A tour that is not work based gets no row.
    /// </summary>
    [Fact]
    public void DestinationChoiceFollowsTheCompoundSegmentOfPurposeAndPersonType()
    {
        string dir = JobTestSupport.NewDirectory();
        Func<string, string> f = name => Path.Combine(dir, name);
        JobTestSupport.WriteDbf(f("zones.dbf"), new[] { "zoneId", "ret_emp:F", "households:F", "mix_dens:F", "area:F", "term_time:F", "park_cost:F", "population:F", "tot_emp:F", "district" },
            new object[] { 1, 100.0, 200.0, 1.5, 2.0, 1.0, 0.0, 500.0, 300.0, 1 },
            new object[] { 2, 300.0, 100.0, 3.0, 3.0, 2.0, 50.0, 300.0, 600.0, 1 },
            new object[] { 3, 50.0, 400.0, 0.5, 1.0, 1.0, 0.0, 900.0, 100.0, 2 });
        JobTestSupport.WriteDbf(f("hh.dbf"), new[] { "hhId", "hhzon", "hhInc5s" }, new object[] { 7, 1, 3 }, new object[] { 4, 2, 5 });
        JobTestSupport.WriteDbf(f("pass.dbf"), new[] { "hhzon", "hhId", "mnPass", "transPass" }, new object[] { 1, 7, 0, 1 }, new object[] { 2, 4, 1, 0 });
        JobTestSupport.WriteDbf(f("persons.dbf"), new[] { "personId", "hhid", "HHZON", "ptypeDAP", "age" },
            new object[] { 11, 7, 1, 7, 6 }, new object[] { 12, 7, 1, 6, 7 }, new object[] { 21, 4, 2, 7, 9 }, new object[] { 23, 4, 2, 4, 9 });
        JobTestSupport.WriteDbf(f("subtours.dbf"), new[] { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "parentMode", "parTourId" },
            new object[] { 11, 90, 514, 7, 1, 3, 1, 1 }, new object[] { 11, 91, 520, 7, 1, 3, 1, 1 }, new object[] { 12, 90, 520, 7, 1, 2, 2, 1 },
            new object[] { 21, 90, 8, 4, 2, 1, 1, 1 }, new object[] { 23, 90, 528, 4, 2, 1, 1, 1 });
        Func<int, int, double> d = (o, t) => o == t ? 0.5 : 2.0 * Math.Abs(o - t);
        JobTestSupport.WriteMatrix(f("dist.csv"), 3, new[] { "dapdist", "lnrtdist" }, (o, t) => new[] { d(o, t), Math.Log(1 + 2 * d(o, t)) });
        JobTestSupport.WriteMatrix(f("hwy.csv"), 3, new[] { "daptime", "dantime", "a2ptime", "a2ntime", "daptoll", "dantoll", "a2ptoll", "a2ntoll", "dapdist", "a2pdist" },
            (o, t) => new[] { 3 * d(o, t) + 2, 3 * d(o, t) + 2, 3 * d(o, t) + 2, 3 * d(o, t) + 2, 0, 0, 0, 0, d(o, t), d(o, t) });
        JobTestSupport.WriteMatrix(f("transit.csv"), 3, new[] { "TRNTIME", "DRACC", "WLKACC", "WLKXFER", "WLKEGR", "IWAIT", "XWAIT", "FARE", "FAREP", "XFERS" },
            (o, t) => new[] { o == t ? 0 : 10 + 5 * d(o, t), 3, 4, 0, 3, 5, 0, 150, 0, 0 });
        JobTestSupport.WriteMatrix(f("nm.csv"), 3, new[] { "WALKDIST", "BIKEDIST" }, (o, t) => new[] { d(o, t), d(o, t) });

        string[] halfTour = { "nMeal", "nPerBus", "nSocial", "nEscort", "nSchEsc", "nWork", "nShop", "nSchool", "nUniver" };
        var logsumConfig = new
        {
            modelComponentName = "TourModeChoiceLogsumWorkBased",
            numberOfZones = 3,
            logitType = "NestedLogit",
            altNames = new[] { "DA", "SR2", "WalkTransit", "Walk" },
            altIntrinsicValues = new[] { 1, 2, 4, 6 },
            altSpecificConsts = new[] { 0.0, -1.0, -1.5, -0.5 },
            // Constants.one, then ageGt35, isPerBusTour, isWorkTour, isMealTour, xStopsHt12
            durableCoeffs = new[] { new double[6], new[] { 0, 0, 0, 0, 0.2, -0.2 }, new[] { 0, -0.2, 0, 0, 0, 0 }, new[] { 0, -0.3, 0, 0, 0.5, 0 } },
            durableCoeffMap = new { Constants = new[] { new[] { 0, 0, 1 } }, DerivedDurableValues = new[] { new[] { 0, 1, 5 } } },
            // the derived values RT Cost, Gen Time, RT Distance
            transientCoeffs = new[] { new[] { -0.3, -0.05, 0.0 }, new[] { -0.3, -0.05, 0.0 }, new[] { -0.3, -0.05, 0.0 }, new[] { 0.0, 0.0, -0.8 } },
            nestList = new object[] { new { Id = 1, NestCoefficient = 0.8, Alternatives = new[] { 0, 1 } }, new { Id = 2, NestCoefficient = 1.0, Alternatives = new[] { 2, 3 } } },
            segmentDefinitions = new object[0],
            matrixReferences = new object[]
            {
                new { name = "PeakWalkToTransit", file = f("transit.csv") }, new { name = "PeakDriveToTransit", file = f("transit.csv") },
                new { name = "OffPeakWalkToTransit", file = f("transit.csv") }, new { name = "OffPeakDriveToTransit", file = f("transit.csv") },
                new { name = "NonMotorized", file = f("nm.csv") }, new { name = "Highway", file = f("hwy.csv"), startTime = 0.0, endTime = 23.5 },
            },
            dataReferences = new object[]
            {
                Dbf("Zones", f("zones.dbf")),
                Memory("Persons", "int", "personId", "hhid", "HHZON", "ptypeDAP", "age"),
                Memory("DerivedDurableValues", "int", "ageGt35", "isPerBusTour", "isWorkTour", "isMealTour", "xStopsHt12"),
                Memory("HouseholdBaseData", "int", "hhId", "hhzon", "hhInc5s"),
                Memory("HouseholdPassData", "int", "mnPass", "transPass"),
                Memory("Tours", "double", "tourPurp", "parentMode", "origZoneId", "arrival", "departure"),
                Memory("HalfTour1", "int", halfTour), Memory("HalfTour2", "int", halfTour),
                new { name = "Constants", type = "constant", dataType = "int", columns = new[] { "one" }, values = new[] { 1 } },
                new { name = "ValueOfTime", type = "constant", dataType = "double", columns = new[] { "low", "high" }, values = new[] { 7.5, 12.0 } },
                Memory("DerivedValues", "double", "RT Cost", "Gen Time", "RT Distance"),
            },
        };
        // intrazonal constants [full-time, part-time] by compound segment
        Func<double, double, object> intrazonal = (ft, pt) => new { durableCoeffs = new[] { new[] { ft, pt } } };
        string[] stopPurposes = { "Work", "Univer", "School", "Meal", "Shop", "PerBus", "Social", "Escort" };
        double[][] stopCounts = { new[] { 0.5, 0.1, 0, 0 }, new[] { 0.2, 0.1, 0, 0 }, new[] { 0.05, 0.05, 0, 0 }, new double[4] };
        double[][] stopPurposeShares = { new[] { 0.4, 0, 0, 0.3, 0.1, 0.1, 0.05, 0.05 }, new[] { 0.2, 0, 0, 0.2, 0.3, 0.2, 0.05, 0.05 } };
        var config = new
        {
            modelComponentName = "TourDestinationChoiceWorkBased",
            randomSeed = 5,
            numberOfZones = 3,
            parameters = new { tourPurposeIds = new[] { 514, 520, 528 }, fullyJoint = false, sizeFunctionIsSegmented = false, usesTransitAccessMatrix = false },
            altIntrinsicValues = new[] { 1, 2, 3 },
            // mode logsum, dist^2, dist^3, ln rt dist (purpose), ln rt dist (worker type), mix_dens, intrazonal FT, intrazonal PT
            durableCoeffs = new[] { new[] { 1.0, -0.05, 0.0, -0.5, -0.5, 0.1, 0.0, 0.0 } },
            transientCoeffs = new[] { new[] { 0.0 } },
            sizeFunction = new { durableCoeffs = new[] { 1.0, 0.2 } },
            sizeFunctionDurableCoeffMap = new { Zones = new[] { new[] { 1, 0, 2 } } },
            segmentDefinitions = new[]
            {
                new
                {
                    name = "compound", dataRef = "DerivedValuesForSizeFn", column = "compoundSegment",
                    segments = new Dictionary<string, object>
                    {
                        { "11", intrazonal(30, 0) }, { "12", intrazonal(-30, 0) }, { "21", intrazonal(0, -30) },
                        { "22", intrazonal(0, 30) }, { "31", intrazonal(0, 0) }, { "32", intrazonal(-30, -30) },
                    },
                },
            },
            segmentCoeffMap = new[] { new { name = "compound", durableMap = new[] { 6, 7 }, transientMap = new int[0] } },
            matrixReferences = new[] { new { name = "DistanceMatrixOD", file = f("dist.csv") } },
            dataReferences = new object[]
            {
                Dbf("OutputWorkBasedTourDestinations", f("dest.dbf"), "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "hhinc5s", "destZoneId", "parentMode", "parTourId"),
                Dbf("HouseholdBaseData", f("hh.dbf")), Dbf("HouseholdPassModels", f("pass.dbf")), Dbf("Persons", f("persons.dbf")),
                Dbf("WorkBasedTours", f("subtours.dbf")), Dbf("Zones", f("zones.dbf")),
                Memory("DerivedValuesForSizeFn", "int", "tourPurpose", "compoundSegment"),
                new { name = "StopsOnHalfTourDistributionForTourPurposeWork", type = "memory", dataType = "double", values = stopCounts },
                new { name = "StopsOnHalfTourDistributionForTourPurposeNonwork", type = "memory", dataType = "double", values = stopCounts },
                new { name = "StopPurposeDistributionForTourPurposeWork", type = "memory", dataType = "double", columns = stopPurposes, values = stopPurposeShares },
                new { name = "StopPurposeDistributionForTourPurposeNonwork", type = "memory", dataType = "double", columns = stopPurposes, values = stopPurposeShares },
            },
        };

        var destinationChoice = JobTestSupport.Build(dir, "tdc", config);
        ((ILogsumUser)destinationChoice).TourModeChoiceLogsum = (TourModeChoiceLogit)JobTestSupport.Build(dir, "logsum", logsumConfig);
        Assert.Equal(0, destinationChoice.Run());

        var rows = Read(f("dest.dbf"), "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "hhinc5s", "parentMode", "parTourId");
        Assert.Equal(new[]
        {
            new double[] { 11, 90, 514, 7, 1, 3, 3, 1, 1 },
            new double[] { 11, 91, 520, 7, 1, 3, 3, 1, 1 },
            new double[] { 12, 90, 520, 7, 1, 2, 3, 2, 1 },
            new double[] { 23, 90, 528, 4, 2, 1, 5, 1, 1 },
        }, rows);
        double[] destinations = Read(f("dest.dbf"), "destZoneId").Select(r => r[0]).ToArray();
        Assert.Equal(3, destinations[0]);
        Assert.NotEqual(3, destinations[1]);
        Assert.Equal(2, destinations[2]);
        Assert.NotEqual(1, destinations[3]);
        Assert.All(destinations, z => Assert.InRange(z, 1, 3));
    }

    /// <summary>
    /// Runs WorkBasedSubTour on work tours (persId, persTourId, hhId, homeZoneId, destZoneId, PTMode,
    /// ptype, durationPT, tourArr, tourDep) with three alternatives (none, one meal, one meal and one
    /// shopping), the given constants and, per alternative, the constant's coefficient for full-time
    /// (ptype 7) and part-time (ptype 6) workers; returns the subtours written.
    /// </summary>
    private static double[][] RunGeneration(double[] constants, double[] fullTime, double[] partTime, params object[][] workTours)
    {
        string dir = JobTestSupport.NewDirectory();
        JobTestSupport.WriteDbf(Path.Combine(dir, "wbtours.dbf"),
            new[] { "persId", "persTourId", "hhId", "homeZoneId", "destZoneId", "PTMode", "ptype", "durationPT:F", "tourArr:F", "tourDep:F" }, workTours);
        string[] output = { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "parentMode", "parTourId", "ptArrive", "ptDepart" };
        Func<double[], object> segment = c => new { durableCoeffs = c.Select(x => new[] { x }).ToArray(), transientCoeffs = c.Select(x => new[] { 0.0 }).ToArray() };
        var config = new
        {
            modelComponentName = "WorkBasedSubTour",
            randomSeed = 11,
            logitType = "NestedLogit",
            altNames = new[] { "None", "OneMeal", "OneMealOneShopping" },
            altIntrinsicValues = new[] { 0, 1, 7 },
            altSpecificConsts = constants,
            durableCoeffs = new[] { new[] { 0.0 }, new[] { 0.0 }, new[] { 0.0 } },
            durableCoeffMap = new { Constants = new[] { new[] { 0, 0, 1 } } },
            transientCoeffs = new[] { new[] { 0.0 }, new[] { 0.1 }, new[] { 0.1 } },
            transientCoeffMap = new { Data = new[] { new[] { 7, 0, 1 } } },
            nestList = new object[] { new { Id = 1, NestCoefficient = 1.0, Alternatives = new[] { 0 } }, new { Id = 2, NestCoefficient = 0.6, Alternatives = new[] { 1, 2 } } },
            segmentDefinitions = new[] { new { name = "ptype", dataRef = "Data", column = "ptype", segments = new Dictionary<string, object> { { "6", segment(partTime) }, { "7", segment(fullTime) } } } },
            segmentCoeffMap = new[] { new { name = "ptype", durableMap = new[] { 0 }, transientMap = new int[0] } },
            dataReferences = new object[]
            {
                Dbf("Data", Path.Combine(dir, "wbtours.dbf")),
                new { name = "Constants", type = "constant", dataType = "double", columns = new[] { "one" }, values = new[] { 1.0 } },
                Dbf("OutputTours", Path.Combine(dir, "subtours.dbf"), output),
            },
        };
        Assert.Equal(0, JobTestSupport.Build(dir, "wbst", config).Run());
        return Read(Path.Combine(dir, "subtours.dbf"), output);
    }

    private static object Dbf(string name, string file, params string[] outputColumns)
    {
        return JobTestSupport.DbfReference(name, file, outputColumns);
    }

    private static object Memory(string name, string dataType, params string[] columns)
    {
        return new { name, type = "memory", dataType, columns };
    }

    /// <summary>The named columns of every row of a DBF file, rounded to 4 decimals.</summary>
    private static double[][] Read(string path, params string[] columns)
    {
        var dbf = JobTestSupport.ReadDbf(path);
        return dbf.AllData.Cast<IList>().Select(r => columns.Select(c => Math.Round(Convert.ToDouble(r[dbf.GetDataOffset(c)]), 4)).ToArray()).ToArray();
    }
}
