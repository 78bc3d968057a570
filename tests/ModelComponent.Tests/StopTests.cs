using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelComponent;
using Xunit;

/// <summary>
/// Intermediate stops: generation (home-based and work-based tours), destination and time of day
/// with the trip list, each built from a Python configuration through RunnableComponentFactory.
/// The stops table handed from one job to the next keeps StopGeneration's columns up to time;
/// StopDestination adds distance after time, the layout StopTimeOfDay and the school-escort stops
/// share.
/// </summary>
public class StopTests
{
    private const int Shop = 0x10, PersonalBusiness = 0x20, Meal = 0x8, Escort = 0x80, SchoolEscort = 0x81, TourReturn = 0x800;
    private const int Work = 2, School = 1, WorkBasedMeal = 0x208, IndNonMndShop = 0x410, IndNonMndEscort = 0x480;
    /// <summary>Size columns of zones.dbf: retail employment, and 1 in zone 2 only.</summary>
    private const int RetailEmployment = 8, OnlyZone2 = 9;

    private static readonly string[] TourColumns = { "personId", "hhId", "persTourId", "tourPurp", "arrival:F", "departure:F",
        "homeZoneId", "destZoneId", "noStopTour", "esPrsOutId", "esTrOutId", "esPrsInId", "esTrInId", "nEscOut", "nEscIn" };
    private static readonly string[] GeneratedStopColumns = { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId",
        "tourPurpose", "stopId", "halfTour", "purpose", "destZone", "time:F", "numEscort", "arrLt900", "availPrHt1", "choiceId" };
    private static readonly string[] ModeColumns = { "personId", "persTourId", "homeZoneId", "tourMode" };

    /// <summary>
    /// Household 1 (zone 1): a full-time worker (11), a non-working adult (12) and a child at
    /// school (13); household 2 (zone 2): a part-time worker (21). Three zones; the off-peak walk
    /// to transit skim has no access from zone 1 to zone 2.
    /// </summary>
    private static string Setup()
    {
        string dir = JobTestSupport.NewDirectory();
        JobTestSupport.WriteDbf(Path.Combine(dir, "zones.dbf"), new[] { "zoneId", "area:F", "term_time:F", "mix_dens:F", "tot_emp",
            "households", "rural", "cbd", "ret_emp", "only2" },
            new object[] { 1, 2.0, 1.0, 1.5, 100, 200, 0, 0, 20, 0 }, new object[] { 2, 4.0, 2.0, 0.5, 50, 300, 1, 0, 10, 1 },
            new object[] { 3, 1.0, 3.0, 3.0, 400, 50, 0, 1, 80, 0 });
        JobTestSupport.WriteDbf(Path.Combine(dir, "households.dbf"), new[] { "hhid", "hhzon", "hhinc5s", "hhsize", "hchild1", "hchild2", "hchild3", "hchildren" },
            new object[] { 1, 1, 2, 3, 0, 1, 0, 1 }, new object[] { 2, 2, 1, 1, 0, 0, 0, 0 });
        JobTestSupport.WriteDbf(Path.Combine(dir, "persons.dbf"), new[] { "personId", "hhid", "hhzon", "homeZoneId", "hhinc5s", "personType",
            "ptypeDAP", "DAPId", "female", "age" },
            new object[] { 11, 1, 1, 1, 2, 7, 7, 1, 0, 7 }, new object[] { 12, 1, 1, 1, 2, 4, 4, 1, 1, 5 },
            new object[] { 13, 1, 1, 1, 2, 2, 2, 1, 0, 1 }, new object[] { 21, 2, 2, 2, 1, 6, 6, 1, 1, 4 });
        JobTestSupport.WriteDbf(Path.Combine(dir, "ncars.dbf"), new[] { "hhzon", "hhid", "nCars", "noCarsInHh", "wkGtCarGt0" },
            new object[] { 1, 1, 1, 0, 0 }, new object[] { 2, 2, 0, 1, 0 });
        string[] transit = { "TRNTIME", "WLKACC", "DRACC", "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
        JobTestSupport.WriteMatrix(Path.Combine(dir, "peak.csv"), 3, transit, (o, d) => new[] { 10 * Distance(o, d), 4, 6, 1, 2, 3, 1 });
        JobTestSupport.WriteMatrix(Path.Combine(dir, "offpeak.csv"), 3, transit,
            (o, d) => new[] { 12 * Distance(o, d), o == 1 && d == 2 ? 0 : 5, 7, 1, 2, 5, 2 });
        JobTestSupport.WriteMatrix(Path.Combine(dir, "highway.csv"), 3, new[] { "daptime", "a2ptime", "a3ptime", "dapdist", "a3pdist" },
            (o, d) => new[] { 3 * Distance(o, d), 3.2 * Distance(o, d), 3.4 * Distance(o, d), Distance(o, d), Distance(o, d) });
        JobTestSupport.WriteMatrix(Path.Combine(dir, "nonmotorized.csv"), 3, new[] { "WALKDIST" }, (o, d) => new[] { Distance(o, d) });
        return dir;
    }

    private static double Distance(int o, int d) => o == d ? 0.5 : 2.0 * Math.Abs(o - d) + 1.0;

    /// <summary>
    /// Person 11: work 8-17 taking child 13 to school, and work 19-21 flagged as having no stops.
    /// Person 12: shopping from 3.5 (one free half hour before it), the escort tour fetching the
    /// child at 15 and an escort tour 17-17.5. Child 13: school 7.5-15, escorted both ways. Person
    /// 21: work arriving at 3.0, so no half hour is free before it.
    /// </summary>
    [Fact]
    public void StopGenerationWritesEveryTourAndStopsWhereTheTourHasRoom()
    {
        string dir = Setup();
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        JobTestSupport.WriteDbf(f("mandesc"), TourColumns,
            new object[] { 11, 1, 1, Work, 8.0, 17.0, 1, 3, 0, 13, 1, 0, 0, 1, 0 },
            new object[] { 11, 1, 2, Work, 19.0, 21.0, 1, 2, 1, 0, 0, 0, 0, 0, 0 },
            new object[] { 12, 1, 10, SchoolEscort, 15.0, 15.0, 1, 2, 0, 0, 0, 13, 1, 0, 1 },
            new object[] { 13, 1, 1, School, 7.5, 15.0, 1, 2, 0, 11, 1, 12, 10, 0, 0 },
            new object[] { 21, 2, 1, Work, 3.0, 16.0, 2, 3, 0, 0, 0, 0, 0, 0, 0 });
        JobTestSupport.WriteDbf(f("inm"), TourColumns, new object[] { 12, 1, 2, IndNonMndShop, 3.5, 11.5, 1, 3, 0, 0, 0, 0, 0, 0, 0 });
        JobTestSupport.WriteDbf(f("inmesc"), TourColumns, new object[] { 12, 1, 3, IndNonMndEscort, 17.0, 17.5, 1, 1, 0, 0, 0, 0, 0, 0, 0 });
        JobTestSupport.WriteDbf(f("fj"), TourColumns);
        JobTestSupport.WriteDbf(f("fjlink"), new[] { "personId", "homeZoneId", "persTourId", "tourId" });
        // outbound work stops are personal business; a work tour back home keeps to no stops unless made to stop
        double[] manyStops = { -10, 1, 1, 2, 2, 2 }, fewStops = { 5, 0, 0, 0, 0, 0 };
        var subModels = new Dictionary<string, string>
        {
            { "Work:1", Submodel(dir, "work1", new[] { PersonalBusiness, Shop }, new double[] { -10, 5, -5, 5, -5, -5 }, 1) },
            { "Work:2", Submodel(dir, "work2", new[] { PersonalBusiness, Shop }, fewStops, 2) },
            { "School:1", Submodel(dir, "school1", new[] { Shop, Escort }, manyStops, 1) },
            { "School:2", Submodel(dir, "school2", new[] { Shop, Escort }, manyStops, 2) },
            { "IndNonMnd:1", Submodel(dir, "inm1", new[] { Shop, Meal }, manyStops, 1) },
            { "IndNonMnd:2", Submodel(dir, "inm2", new[] { Shop, Meal }, manyStops, 2) },
            { "Escort", JobTestSupport.WriteConfigScript(dir, "escort", EscortSubmodel()) },
        };
        var references = new List<object>(Generation(dir))
        {
            JobTestSupport.DbfReference("MandatoryAndSchoolEscortTours", f("mandesc")), JobTestSupport.DbfReference("FullyJointTours", f("fj")),
            JobTestSupport.DbfReference("FullyJointPersonTourLinkTable", f("fjlink")), JobTestSupport.DbfReference("IndividualNonMandatoryTours", f("inm")),
            JobTestSupport.DbfReference("IndividualNonMandatoryEscortTours", f("inmesc")),
            JobTestSupport.DbfReference("OutputTours", f("tours"), TourColumns),
        };

        Assert.Equal(0, JobTestSupport.Build(dir, "stopgen", GenerationConfig(dir, "StopGeneration", subModels, references, 2.0, 2.0, 2.5)).Run());

        // every tour is copied, in the order of the persons and their arrivals
        Assert.Equal(new[] { 11001, 11002, 12002, 12010, 12003, 13001, 21001 }, Table.Read(f("tours")).Rows.Select(r => (int)(r[0] * 1000 + r[2])));
        var stops = Table.Read(f("stops"));
        Assert.Equal(GeneratedStopColumns.Select(c => c.Split(':')[0]), stops.Names);
        var perHalfTour = stops.Rows.GroupBy(r => (Person: (int)stops[r, "personId"], Tour: (int)stops[r, "tourId"], Half: (int)stops[r, "halfTour"]))
            .ToDictionary(g => g.Key, g => g.ToList());
        Assert.All(perHalfTour.Values, g => Assert.InRange(g.Count, 1, 2));                     // MaxStops
        Assert.All(perHalfTour.Values, g => Assert.Equal(Enumerable.Range(1, g.Count), g.Select(r => (int)stops[r, "stopId"])));
        Assert.DoesNotContain(perHalfTour.Keys, k => k.Tour == 2 && k.Person == 11);            // no-stop work tour
        Assert.DoesNotContain(perHalfTour.Keys, k => k.Person == 13);                            // escorted both ways
        // one free half hour before the shopping tour, none before person 21's work tour; a work
        // tour without stops on the way out gets at least one on the way back
        Assert.Single(perHalfTour[(12, 2, 1)]);
        Assert.DoesNotContain((21, 1, 1), perHalfTour.Keys);
        Assert.Contains((21, 1, 2), perHalfTour.Keys);
        Assert.Equal(1, stops[perHalfTour[(12, 2, 1)][0], "availPrHt1"]);
        // the adult's personal business stops on the way to work are written as work stops
        Assert.All(perHalfTour[(11, 1, 1)], r => Assert.Equal(Work, stops[r, "purpose"]));
        // the escort submodel's stops carry the escort purpose as tour and stop purpose
        var escortStops = stops.Rows.Where(r => stops[r, "personId"] == 12 && stops[r, "tourId"] == 3).ToList();
        Assert.NotEmpty(escortStops);
        Assert.All(escortStops, r => Assert.Equal(new double[] { Escort, Escort, -1 }, new[] { stops[r, "tourPurpose"], stops[r, "purpose"], stops[r, "choiceId"] }));
    }

    /// <summary>
    /// Two subtours from work: person 11's (12-13, parent tour 8-17) has room on both laps; person
    /// 21's arrives at 12.5, when its parent tour arrives, so its first lap has no room.
    /// </summary>
    [Fact]
    public void StopGenerationWorkBasedWritesStopsOnTheLapsWithRoom()
    {
        string dir = Setup();
        string wbTours = Path.Combine(dir, "wbtours.dbf");
        WriteWorkBasedTours(wbTours, false);
        double[] manyStops = { -10, 1, 1, 2, 2, 2 };
        var subModels = new Dictionary<string, string>
        {
            { "WorkBased:1", Submodel(dir, "wb1", new[] { Meal, Shop }, manyStops, 1) },
            { "WorkBased:2", Submodel(dir, "wb2", new[] { Meal, Shop }, manyStops, 2) },
        };
        var references = new List<object>(Generation(dir)) { JobTestSupport.DbfReference("WorkBasedTours", wbTours) };

        Assert.Equal(0, JobTestSupport.Build(dir, "stopgenwb", GenerationConfig(dir, "StopGenerationWorkBased", subModels, references, 2.0)).Run());

        var stops = Table.Read(Path.Combine(dir, "stops.dbf"));
        var laps = stops.Rows.GroupBy(r => (Person: (int)stops[r, "personId"], Lap: (int)stops[r, "halfTour"])).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(new[] { (11, 1), (11, 2), (21, 2) }, laps.Keys.OrderBy(k => k));
        Assert.All(laps.Values, n => Assert.InRange(n, 1, 2));
        Assert.All(stops.Rows, r => Assert.Equal(new double[] { 91, WorkBasedMeal, 0 }, new[] { stops[r, "tourId"], stops[r, "tourPurpose"], stops[r, "availPrHt1"] }));
    }

    /// <summary>
    /// Stops in StopGeneration's layout: on person 11's work tour (zone 1 to 3) a work and a school
    /// stop on the way out and a shopping stop back; on his second (19-21) a shopping stop out;
    /// on person 12's shopping tour by walk to
    /// transit one each way; on person 11's work-based subtour (from zone 3, in the column order
    /// WorkBasedSubTour writes) one meal stop.
    /// </summary>
    [Fact]
    public void StopDestinationChoosesAZoneForEveryStop()
    {
        string dir = Setup();
        Assert.Equal(0, RunStopDestination(dir, new double[17].Select((c, i) => i == 0 ? -0.5 : i == 8 ? 1.0 : 0).ToArray(), RetailEmployment));

        var stops = Table.Read(Path.Combine(dir, "destinations.dbf"));
        Assert.Equal(new[] { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose", "stopId", "halfTour", "purpose",
            "destZone", "time", "distance", "tourMode", "locUtil", "sizeFun" }, stops.Names);
        // person, tour, tour purpose, half tour, purpose, tour mode, one row per stop
        Assert.Equal(new[] { "11 1 2 1 1 1", "11 1 2 1 2 1", "11 1 2 2 16 1", "11 2 2 1 16 1", "11 91 520 1 8 6", "12 2 1040 1 16 4", "12 2 1040 2 16 4" },
            stops.Rows.Select(r => string.Join(" ", new[] { "personId", "tourId", "tourPurpose", "halfTour", "purpose", "tourMode" }
                .Select(c => stops[r, c]))).OrderBy(s => s, StringComparer.Ordinal));
        Assert.All(stops.Rows, r => Assert.InRange(stops[r, "destZone"], 1, 3));
        Assert.All(stops.Rows, r => Assert.True(stops[r, "distance"] >= 0));
        // a school stop is made at the tour's destination
        Assert.Equal(3, stops[stops.Rows.Single(r => stops[r, "purpose"] == School), "destZone"]);
    }

    /// <summary>
    /// Person 12's shopping tour by walk to transit arrives in the AM peak and leaves at midday.
    /// With only zone 2 of non-zero size and only the transit-access term in the utility, the stop
    /// on the way out reaches zone 2 by transit (peak skim), the stop on the way back does not:
    /// the midday skim has no walk access from home (zone 1) to zone 2.
    /// </summary>
    [Fact]
    public void StopDestinationTakesEachHalfToursTransitAccessFromItsOwnPeriod()
    {
        string dir = Setup();
        Assert.Equal(0, RunStopDestination(dir, new double[17].Select((c, i) => i == 8 ? 1.0 : 0).ToArray(), OnlyZone2));

        var stops = Table.Read(Path.Combine(dir, "destinations.dbf"));
        var transitStops = stops.Rows.Where(r => stops[r, "tourMode"] == 4).OrderBy(r => stops[r, "halfTour"]).ToList();
        Assert.Equal(new double[] { 2, 2 }, transitStops.Select(r => stops[r, "destZone"]));
        Assert.Equal(new double[] { 1, 0 }, transitStops.Select(r => stops[r, "locUtil"]));
    }

    /// <summary>
    /// Person 11's second work tour (19-21, zone 1 to 3, driving) follows the first (8-17) and has
    /// a stop on the way out. From 16.0 the highway skim takes 3 to or from zone 2 and 10 between
    /// other zones; with the detour time as the only term, that stop goes to zone 2.
    /// </summary>
    [Fact]
    public void StopDestinationTakesTheDetourTimesFromTheSkimOfEachToursHours()
    {
        string dir = Setup();
        Assert.Equal(0, RunStopDestination(dir, new double[17].Select((c, i) => i == 3 ? 50.0 : 0).ToArray(), RetailEmployment));

        var stops = Table.Read(Path.Combine(dir, "destinations.dbf"));
        Assert.Equal(2, stops[stops.Rows.Single(r => stops[r, "personId"] == 11 && stops[r, "tourId"] == 2), "destZone"]);
    }

    /// <summary>
    /// Person 11: work 8-17 (zone 1 to 3) with two stops out, one back and the school-escort stop
    /// at the child's school (zone 2) at 7.5; work 19-21 without stops; a work-based subtour 12-13
    /// from zone 3 with one stop each way. Child 13: school 7.5-15, taken by person 11 and coming
    /// home alone.
    /// </summary>
    [Fact]
    public void StopTimeOfDayTimesTheStopsWithinTheirHalfToursAndChainsTheTrips()
    {
        string dir = Setup();
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        JobTestSupport.WriteDbf(f("tours"), TourColumns,
            new object[] { 11, 1, 1, Work, 8.0, 17.0, 1, 3, 0, 13, 1, 0, 0, 1, 0 },
            new object[] { 11, 1, 2, Work, 19.0, 21.0, 1, 2, 1, 0, 0, 0, 0, 0, 0 },
            new object[] { 13, 1, 1, School, 7.5, 15.0, 1, 2, 0, 11, 1, 0, 0, 0, 0 });
        string[] stopColumns = { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose", "stopId", "halfTour", "purpose",
            "destZone", "time:F", "distance:F", "tourMode", "locUtil:F", "sizeFun:F" };
        JobTestSupport.WriteDbf(f("destinations"), stopColumns,
            new object[] { 1, 2, 1, 11, 7, 1, 2, 1, 1, 2, 1, 0.0, 0.5, 1, 0.0, 0.0 }, new object[] { 1, 2, 1, 11, 7, 1, 2, 2, 1, 16, 2, 0.0, 1.5, 1, 0.0, 0.0 },
            new object[] { 1, 2, 1, 11, 7, 1, 2, 1, 2, 16, 3, 0.0, 0.5, 1, 0.0, 0.0 },
            new object[] { 1, 2, 1, 11, 7, 91, WorkBasedMeal, 1, 1, 8, 3, 0.0, 0.5, 6, 0.0, 0.0 },
            new object[] { 1, 2, 1, 11, 7, 91, WorkBasedMeal, 1, 2, 16, 2, 0.0, 1.0, 6, 0.0, 0.0 });
        JobTestSupport.WriteDbf(f("escortstops"), stopColumns.Take(13).ToArray(), new object[] { 1, 2, 1, 11, 7, 1, 2, 1, 1, SchoolEscort, 2, 7.5, 2.5 });
        Assert.Equal(0, RunStopTimeOfDay(dir));

        var timed = Table.Read(f("timed"));
        Assert.Equal(new[] { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose", "stopId", "halfTour", "purpose",
            "destZone", "time", "distance", "trToDDiff" }, timed.Names);
        Assert.Equal(new double[] { 0.5, 1.5, 0.5, 0.5, 1.0 }, timed.Rows.OrderBy(r => timed[r, "tourId"]).ThenBy(r => timed[r, "halfTour"])
            .ThenBy(r => timed[r, "stopId"]).Select(r => timed[r, "distance"]));
        // half tour 1 between the day's start (3.0) or the parent's arrival and the arrival, the
        // first stop nearest to it; half tour 2 between the departure and the next arrival (or the
        // parent's departure)
        Func<int, int, int, double> time = (tour, half, stop) => timed[timed.Rows.Single(r => timed[r, "tourId"] == tour
            && timed[r, "halfTour"] == half && timed[r, "stopId"] == stop), "time"];
        Assert.InRange(time(1, 1, 2), 3.0, time(1, 1, 1));
        Assert.InRange(time(1, 1, 1), time(1, 1, 2), 8.0);
        Assert.InRange(time(1, 2, 1), 17.0, 19.0);
        // a stop that is followed by another on its half tour is held next to the tour's end (the
        // submodel's 1+additionalStops term); the last one to be timed is not
        Assert.InRange(time(91, 1, 1), 8.0, 11.5);
        Assert.InRange(time(91, 2, 1), 13.0, 17.0);

        // the trips of each half tour run from its origin through its stops to its destination,
        // each leaving where the last one ended; on the way to work the escort stop at school is
        // one of them, with its own time and distance, and the trips end at the tour's arrival
        var trips = Table.Read(f("trips"));
        Func<int, int, int, List<double[]>> legs = (person, tour, half) => trips.Rows.Where(r => trips[r, "personId"] == person
            && trips[r, "tourId"] == tour && trips[r, "halfTour"] == half).ToList();
        Func<List<double[]>, IEnumerable<double>> zones = l => l.Take(1).Select(r => trips[r, "origZone"]).Concat(l.Select(r => trips[r, "destZone"]));
        var outbound = legs(11, 1, 1);
        Assert.Equal(new double[] { 1, 2, 3, 4 }, outbound.Select(r => trips[r, "stopId"]));
        Assert.All(outbound.Zip(outbound.Skip(1)), p => Assert.Equal(trips[p.First, "destZone"], trips[p.Second, "origZone"]));
        Assert.All(outbound.Zip(outbound.Skip(1)), p => Assert.True(trips[p.First, "destTime"] <= trips[p.Second, "destTime"]));
        Assert.Equal(new double[] { 1, 1, 2, 2, 3 }, zones(outbound).OrderBy(z => z));
        Assert.Equal(new double[] { 3, 8.0 }, new[] { trips[outbound[3], "destZone"], trips[outbound[3], "destTime"] });
        var atSchool = outbound.Single(r => trips[r, "purpose"] == SchoolEscort);
        Assert.Equal(new double[] { 2, 7.5, 2.5 }, new[] { trips[atSchool, "destZone"], trips[atSchool, "destTime"], trips[atSchool, "distance"] });
        Assert.Equal(new double[] { 3, 3, 1 }, zones(legs(11, 1, 2)));
        Assert.Equal(new double[] { 3, 3, 2 }, zones(legs(11, 91, 1)));
        Assert.Equal(new double[] { 2, 2, 3 }, zones(legs(11, 91, 2)));
        // a tour without stops gets one trip each way; the child goes to school with the escort
        // (no trip of its own) and comes home alone at the end of school
        Assert.Equal(new double[] { 1, 2 }, zones(legs(11, 2, 1)));
        Assert.Equal(new double[] { 2, 1 }, zones(legs(11, 2, 2)));
        Assert.Empty(legs(13, 1, 1));
        Assert.Equal(new double[] { 2, 1, 15.0 }, legs(13, 1, 2).SelectMany(r => new[] { trips[r, "origZone"], trips[r, "destZone"], trips[r, "origTime"] }));
    }

    /// <summary>
    /// Person 11: work 8-15 in zone 3 with a shopping stop in zone 3 on the way home, fetching
    /// child 13 at school (zone 2) at 16.0; the next tour arrives at 16.0, so the stop comes first.
    /// </summary>
    [Fact]
    public void StopTimeOfDayWritesALaterPickUpAfterTheLastReturnStop()
    {
        string dir = Setup();
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        JobTestSupport.WriteDbf(f("tours"), TourColumns,
            new object[] { 11, 1, 1, Work, 8.0, 15.0, 1, 3, 0, 0, 0, 13, 1, 0, 1 },
            new object[] { 11, 1, 2, Work, 16.0, 21.0, 1, 2, 1, 0, 0, 0, 0, 0, 0 },
            new object[] { 13, 1, 1, School, 7.5, 16.0, 1, 2, 0, 0, 0, 11, 1, 0, 0 });
        string[] stopColumns = { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose", "stopId", "halfTour", "purpose",
            "destZone", "time:F", "distance:F" };
        JobTestSupport.WriteDbf(f("destinations"), stopColumns, new object[] { 1, 2, 1, 11, 7, 1, Work, 1, 2, Shop, 3, 0.0, 0.5 });
        JobTestSupport.WriteDbf(f("escortstops"), stopColumns, new object[] { 1, 2, 1, 11, 7, 1, Work, 1, 2, SchoolEscort, 2, 16.0, 2.5 });
        Assert.Equal(0, RunStopTimeOfDay(dir));

        var trips = Table.Read(f("trips"));
        var back = trips.Rows.Where(r => trips[r, "personId"] == 11 && trips[r, "tourId"] == 1 && trips[r, "halfTour"] == 2).ToList();
        Assert.Equal(new double[] { 3, 3, 3, 2, 2, 1 }, back.SelectMany(r => new[] { trips[r, "origZone"], trips[r, "destZone"] }));
        Assert.Equal(new double[] { Shop, SchoolEscort, TourReturn }, back.Select(r => trips[r, "purpose"]));
        Assert.Equal(new double[] { 16.0, 16.0 }, back.Skip(1).Select(r => trips[r, "destTime"]));
    }

    /// <summary>
    /// Runs StopTimeOfDay on the tours, stops and escort stops written to dir, with the work-based
    /// subtours and the modes of person 11's two work tours and child 13's school tour; trips go to trips.dbf.
    /// </summary>
    private static int RunStopTimeOfDay(string dir)
    {
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        WriteWorkBasedTours(f("wbtours"), false);
        JobTestSupport.WriteDbf(f("modes"), ModeColumns, new object[] { 11, 1, 1, 1 }, new object[] { 11, 2, 1, 1 }, new object[] { 13, 1, 1, 3 });
        JobTestSupport.WriteDbf(f("wbmodes"), ModeColumns, new object[] { 11, 91, 1, 6 }, new object[] { 21, 91, 2, 1 });
        var config = new
        {
            instantiationType = "MultiModelComponent",
            modelComponentName = "StopTimeOfDay",
            randomSeed = 9,
            subModels = new Dictionary<string, string> { { "HalfTour1", TimeOfDaySubmodel(dir, "ht1") }, { "HalfTour2", TimeOfDaySubmodel(dir, "ht2") } },
            dataReferences = new[]
            {
                JobTestSupport.DbfReference("Persons", f("persons")), JobTestSupport.DbfReference("Stops", f("destinations")),
                JobTestSupport.DbfReference("SchoolEscortStops", f("escortstops")), JobTestSupport.DbfReference("InputTours", f("tours")),
                JobTestSupport.DbfReference("InputTourModes", f("modes")), JobTestSupport.DbfReference("InputWorkBasedTours", f("wbtours")),
                JobTestSupport.DbfReference("InputWorkTourModes", f("wbmodes")),
                JobTestSupport.DbfReference("OutputStops", f("timed"), "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose",
                    "stopId", "halfTour", "purpose", "destZone", "time:F", "distance:F", "trToDDiff"),
                JobTestSupport.DbfReference("OutputTrips", f("trips")),
            },
            matrixReferences = new[] { new { name = "NonMotorized", file = Path.Combine(dir, "nonmotorized.csv") } },
        };

        return JobTestSupport.Build(dir, "stoptod", config).Run();
    }

    /// <summary>Runs StopDestination on the stops described at StopDestinationChoosesAZoneForEveryStop.</summary>
    private static int RunStopDestination(string dir, double[] locationCoefficients, int sizeColumn)
    {
        Func<string, string> f = name => Path.Combine(dir, name + ".dbf");
        JobTestSupport.WriteDbf(f("tours"), TourColumns,
            new object[] { 11, 1, 1, Work, 8.0, 17.0, 1, 3, 0, 0, 0, 0, 0, 0, 0 },
            new object[] { 11, 1, 2, Work, 19.0, 21.0, 1, 3, 0, 0, 0, 0, 0, 0, 0 },
            new object[] { 12, 1, 2, IndNonMndShop, 8.0, 11.5, 1, 3, 0, 0, 0, 0, 0, 0, 0 });
        WriteWorkBasedTours(f("wbtours"), true);
        JobTestSupport.WriteDbf(f("modes"), ModeColumns, new object[] { 11, 1, 1, 1 }, new object[] { 11, 2, 1, 1 }, new object[] { 12, 2, 1, 4 });
        JobTestSupport.WriteDbf(f("wbmodes"), ModeColumns, new object[] { 11, 91, 1, 6 }, new object[] { 21, 91, 2, 1 });
        Func<int, int, int, int, int, int, object[]> stop = (person, ptype, tour, purpose, half, stopPurpose) =>
            new object[] { 1, 2, 1, person, ptype, tour, purpose, 1, half, stopPurpose, 0, 0.0, 0, 1, 10, 3 };
        JobTestSupport.WriteDbf(f("stops"), GeneratedStopColumns, stop(11, 7, 1, Work, 1, Work), stop(11, 7, 1, Work, 1, School),
            stop(11, 7, 1, Work, 2, Shop), stop(11, 7, 2, Work, 1, Shop), stop(12, 4, 2, IndNonMnd(Shop), 1, Shop), stop(12, 4, 2, IndNonMnd(Shop), 2, Shop));
        JobTestSupport.WriteDbf(f("wbstops"), GeneratedStopColumns, stop(11, 7, 91, WorkBasedMeal, 1, Meal));
        string[] purposes = { "school", "work", "university", "escort", "fullyJoint", "workbased", "indNonMnd" };
        var config = new Dictionary<string, object>
        {
            { "modelComponentName", "StopDestination" }, { "randomSeed", 3 }, { "numberOfZones", 3 },
            { "altNames", new[] { "1", "2", "3" } }, { "altIntrinsicValues", new[] { 1, 2, 3 } },
            { "durableCoeffs", new[] { locationCoefficients } }, { "transientCoeffs", new[] { new[] { 0.0 } } },
            { "segmentDefinitions", new object[0] },
            { "sizeFunction", new { durableCoeffs = new[] { 1.0 } } },
            { "sizeFunctionDurableCoeffMap", new { Zones = new[] { new[] { sizeColumn, 0, 1 } } } },
            { "dataReferences", new object[]
                {
                    new { name = "OutOfVehicleFactorByTourPurpose", type = "constant", dataType = "double", columns = purposes, values = purposes.Select(p => 2.0) },
                    new { name = "GeneralizedTimeCoeffsByTourPurpose", type = "constant", dataType = "double", columns = purposes, values = purposes.Select(p => -0.02) },
                    JobTestSupport.DbfReference("Stops", f("stops")), JobTestSupport.DbfReference("StopsWorkBased", f("wbstops")),
                    JobTestSupport.DbfReference("Tours", f("tours")), JobTestSupport.DbfReference("ToursWorkBased", f("wbtours")),
                    JobTestSupport.DbfReference("TourModeChoice", f("modes")), JobTestSupport.DbfReference("TourModeChoiceWorkBased", f("wbmodes")),
                    JobTestSupport.DbfReference("Zones", f("zones")),
                    Memory("DerivedValues", "int", "stopPurpose", "tourModeByHalfTour"),
                    Memory("DerivedValuesForSizeFn", "int", "compoundSegment", "uniTourOrStop"),
                    JobTestSupport.DbfReference("OutputStops", f("destinations")),
                }
            },
            { "matrixReferences", new object[]
                {
                    new { name = "PeakWalkToTransit", file = Path.Combine(dir, "peak.csv") }, new { name = "OffPeakWalkToTransit", file = Path.Combine(dir, "offpeak.csv") },
                    new { name = "PeakDriveToTransit", file = Path.Combine(dir, "peak.csv") }, new { name = "OffPeakDriveToTransit", file = Path.Combine(dir, "offpeak.csv") },
                    new { name = "DistanceMatrixOD", file = Path.Combine(dir, "highway.csv") }, new { name = "NonMotorized", file = Path.Combine(dir, "nonmotorized.csv") },
                    new { name = "Highway", file = Path.Combine(dir, "highway.csv"), startTime = 0.0, endTime = 15.5 },
                    new { name = "HighwayLate", file = Path.Combine(dir, "late.csv"), startTime = 16.0, endTime = 23.5 },
                }
            },
        };
        JobTestSupport.WriteMatrix(Path.Combine(dir, "late.csv"), 3, new[] { "daptime", "a2ptime", "a3ptime", "dapdist", "a3pdist" },
            (o, d) => Enumerable.Repeat(o == 2 || d == 2 ? 3.0 : 10.0, 5).ToArray());
        return JobTestSupport.Build(dir, "stopdest", config).Run();
    }

    private static int IndNonMnd(int purpose) => 0x400 | purpose;

    /// <summary>
    /// Person 11's meal subtour (12-13, from zone 3 to 2, parent tour 8-17) and person 21's
    /// (12.5-13.5, from zone 3 to 1, parent tour 12.5-16): with the columns the home-based tours
    /// have at their positions (StopTimeOfDay reads them so), or in the order WorkBasedSubTour
    /// writes them.
    /// </summary>
    private static void WriteWorkBasedTours(string file, bool subTourOrder)
    {
        if (subTourOrder)
        {
            JobTestSupport.WriteDbf(file, new[] { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "parentMode", "parTourId",
                "destZoneId", "arrival:F", "departure:F", "parArrive:F", "parDepart:F" },
                new object[] { 11, 91, WorkBasedMeal, 1, 1, 3, 1, 1, 2, 12.0, 13.0, 8.0, 17.0 },
                new object[] { 21, 91, WorkBasedMeal, 2, 2, 3, 1, 1, 1, 12.5, 13.5, 12.5, 16.0 });
            return;
        }
        JobTestSupport.WriteDbf(file, new[] { "personId", "hhId", "persTourId", "tourPurp", "arrival:F", "departure:F", "homeZoneId", "destZoneId",
            "origZoneId", "parentMode", "parArrive:F", "parDepart:F" },
            new object[] { 11, 1, 91, WorkBasedMeal, 12.0, 13.0, 1, 2, 3, 1, 8.0, 17.0 },
            new object[] { 21, 2, 91, WorkBasedMeal, 12.5, 13.5, 2, 1, 3, 1, 12.5, 16.0 });
    }

    private static object Memory(string name, string dataType, params string[] columns)
    {
        return new { name, type = "memory", dataType, columns };
    }

    private static object Highway(string dir)
    {
        return new { name = "Highway", file = Path.Combine(dir, "highway.csv"), startTime = 0.0, endTime = 23.5 };
    }

    /// <summary>The data references both stop-generation jobs share (their stops go to stops.dbf).</summary>
    private static object[] Generation(string dir)
    {
        return new object[]
        {
            JobTestSupport.DbfReference("Zones", Path.Combine(dir, "zones.dbf")), JobTestSupport.DbfReference("HouseholdBaseData", Path.Combine(dir, "households.dbf")),
            JobTestSupport.DbfReference("PersonBaseData", Path.Combine(dir, "persons.dbf")), JobTestSupport.DbfReference("NCarsFromAA", Path.Combine(dir, "ncars.dbf")),
            JobTestSupport.DbfReference("OutputStops", Path.Combine(dir, "stops.dbf"), GeneratedStopColumns),
        };
    }

    private static object GenerationConfig(string dir, string component, Dictionary<string, string> subModels, List<object> references, params double[] outOfVehicleWeights)
    {
        return new
        {
            instantiationType = "MultiModelComponent",
            modelComponentName = component,
            randomSeed = 5,
            numberOfZones = 3,
            parameters = new { amPeakStart = 7.0, amPeakEnd = 9.0, pmPeakStart = 16.0, pmPeakEnd = 18.0, OutOfVehicleWeights = outOfVehicleWeights },
            subModels,
            dataReferences = references,
            matrixReferences = new object[]
            {
                new { name = "PeakWalkToTransit", file = Path.Combine(dir, "peak.csv") },
                new { name = "OffPeakWalkToTransit", file = Path.Combine(dir, "offpeak.csv") },
                Highway(dir),
            },
        };
    }

    private static readonly object[] GenerationInputs =
    {
        Memory("Household", "int", "hhinc5s", "numCarsInHh", "noCarsInHh", "hChildren", "adGtCarGt0"),
        Memory("Person", "int", "male", "isChild", "ageGt35", "isFullTimeWorker"),
        Memory("Day", "int", "1+INMT", "1+Work", "numShop", "numEscort", "schoolEscortHT1", "1+FJT"),
        Memory("Tour", "double", "purpose", "duration", "ln1+availablePeriodsHt1", "ln1+availablePeriodsHt2", "arrivalBefore9:00am",
            "departureAfter16:00", "arrival7:00To9:00"),
        Memory("FullyJointTour", "int", "groupSize", "onlyAdults", "1+child1"),
        Memory("TourLevelOfService", "double", "roundTripDistance", "driveAloneWalkTranGenTimeRatio", "mixedUseDensity", "employmentDensity", "householdDensity"),
        Memory("StopsHalfTour1", "int", "totalStops", "numShop", "1+PersonalBusiness"),
        Memory("WorkBasedSubtour", "int", "parentDriveAlone"),
    };

    /// <summary>
    /// A stop-generation submodel over two stop purposes and up to two stops (alternatives 00, 10,
    /// 01, 20, 11, 02); utility = constant + duration and ln(1 + free half hours) + round-trip distance.
    /// </summary>
    private static string Submodel(string dir, string name, int[] purposes, double[] constants, int halfTour)
    {
        return JobTestSupport.WriteConfigScript(dir, name, new
        {
            modelComponentName = "StopGenerationSubmodel",
            randomSeed = 21,
            parameters = new { MaxStops = 2, StopPurposeIds = purposes },
            altNames = new[] { "00", "10", "01", "20", "11", "02" },
            altIntrinsicValues = new[] { 0, 1, 2, 3, 4, 5 },
            altSpecificConsts = constants,
            durableCoeffs = Enumerable.Range(0, 6).Select(i => i == 0 ? new[] { 0.0, 0.0 } : new[] { 0.02, 0.3 }),
            durableCoeffMap = new { Tour = new[] { new[] { 1, 0, 1 }, new[] { halfTour == 1 ? 2 : 3, 1, 1 } } },
            transientCoeffs = Enumerable.Range(0, 6).Select(i => new[] { i == 0 ? 0.0 : -0.05 }),
            transientCoeffMap = new { TourLevelOfService = new[] { new[] { 0, 0, 1 } } },
            logitType = "NestedLogit",
            nestList = new[] { new { Id = 1, NestCoefficient = 1.0, Alternatives = new[] { 0, 1, 2, 3, 4, 5 }, ChildNests = new int[0] } },
            segmentDefinitions = new object[0],
            dataReferences = GenerationInputs,
        });
    }

    /// <summary>The escort-stop submodel: none, one out, one back, two out, one each way, two back.</summary>
    private static object EscortSubmodel()
    {
        return new
        {
            modelComponentName = "StopGenerationEscortSubmodel",
            randomSeed = 22,
            altNames = new[] { "none", "out", "back", "two out", "each way", "two back" },
            altIntrinsicValues = new[] { 0, 1, 2, 3, 4, 5 },
            altSpecificConsts = new[] { -10.0, 1.0, 1.0, 0.5, 2.0, 0.5 },
            durableCoeffs = new[] { new[] { 0.1 } },
            durableCoeffMap = new { Tour = new[] { new[] { 2, 0, 1 } } },
            transientCoeffs = Enumerable.Range(0, 6).Select(i => new[] { 0.0 }),
            transientCoeffMap = new { TourLevelOfService = new[] { new[] { 0, 0, 1 } } },
            logitType = "NestedLogit",
            nestList = new[] { new { Id = 1, NestCoefficient = 1.0, Alternatives = new[] { 0, 1, 2, 3, 4, 5 }, ChildNests = new int[0] } },
            dataReferences = GenerationInputs.Take(4).Append(GenerationInputs[5]),
        };
    }

    /// <summary>
    /// A stop time-of-day submodel: a constant per number of half hours to the far end of the
    /// window, person, day and tour terms, and four alternative-specific values.
    /// </summary>
    private static string TimeOfDaySubmodel(string dir, string name)
    {
        return JobTestSupport.WriteConfigScript(dir, name, new
        {
            instantiationType = "TimeOfDayComponent",
            modelComponentName = "StopTimeOfDaySubmodel",
            randomSeed = 31,
            durationConsts = Enumerable.Range(0, 48).Select(i => 0.5 - 0.1 * i),
            shiftCoeffs = new[] { new[] { -0.05, 0.02, -20.0 } },
            shiftCoeffMap = new { Person = new[] { new[] { 0, 0, 2 } }, Day = new[] { new[] { 2, 2, 1 } } },
            tourCoeffs = new[] { new[] { -0.1, 0.05 }, new[] { -0.2, 0.0 }, new[] { 0.1, -0.05 } },
            tourCoeffMap = new { Tour = new[] { new[] { 1, 0, 3 } } },
            derivedValueCoeffs = new[] { new[] { -0.3, 0.4, -0.2, 0.05 } },
            derivedValueCoeffMap = new { AlternativeSpecificValues = new[] { new[] { 0, 0, 4 } } },
            segmentDefinitions = new object[0],
            dataReferences = new[]
            {
                Memory("Person", "int", "isChild", "isFullTimeWorker"),
                Memory("Tour", "int", "tourPurpose", "tourDuration0to1", "tourDuration2to3", "tourDuration16+", "transitMode", "sharedRideMode",
                    "walkOrBikeMode", "escortStopPeriodHalfTour1", "escortStopPeriodHalfTour2", "isWorkTour", "arrivalBefore9:00"),
                Memory("Day", "int", "hasEarlierTour", "hasLaterTour", "1+additionalStops", "2additionalStops"),
                Memory("Stop", "int", "stopPurpose", "fullyJointEscortStop", "workTourShopStop", "nonManTourMealStop"),
                Memory("StopLevelOfService", "double", "distance", "detourDistance"),
                Memory("AlternativeSpecificValues", "double", "stopDuration", "periodPartiallyUsed", "noSchoolEscorted",
                    "numAvailablePeriodsIfOtherTour", "distIfStopDuration0or1", "detourDistStopDuration2+"),
            },
        });
    }

    /// <summary>The rows of a DBF file as numbers, with its column names.</summary>
    private class Table
    {
        public List<string> Names;
        public List<double[]> Rows;

        public double this[double[] row, string column] => row[Names.IndexOf(column)];

        public static Table Read(string file)
        {
            var dbf = JobTestSupport.ReadDbf(file);
            return new Table
            {
                Names = dbf.DataNames.ToList(),
                Rows = dbf.AllData.Cast<IList>().Select(r => r.Cast<object>().Select(Convert.ToDouble).ToArray()).ToList(),
            };
        }
    }
}
