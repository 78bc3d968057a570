/*
 * Runs the TourModeChoice multi-model component end to end on tiny generated inputs and checks the
 * mode written for each tour. Run writes DBF tables and CSV skims into a new directory, writes one
 * config script per submodel under its purpose key, then builds and runs the parent and reads back
 * modes.dbf. Submodel builds each config from the per-class references in Layout, plus shared
 * constants and coefficients. Favour gives one mode a large constant, so each expected result
 * follows from mode availability rather than from the random draw. Written tourMode codes are
 * 1-based, while the mode constants here are 0-based.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelComponent;
using Xunit;

namespace ModelComponent.Tests
{
    /// <summary>
    /// TourModeChoice with its logsum submodels, on four zones 2.5 miles apart (intrazonal 0.6) with
    /// transit among zones 1-3 except from zone 3 to zone 2. A large constant on one mode of a
    /// submodel makes that mode the choice wherever it is available.
    /// </summary>
    public class TourModeChoiceTests
    {
        /// <summary>
        /// Purpose bit flags that the tours combine with '|'. For example, WorkBased | Meal is
        /// 0x208.
        /// </summary>
        private const int School = 0x1, Work = 0x2, Meal = 0x8, Shop = 0x10, Escort = 0x80, FullyJoint = 0x100, WorkBased = 0x200, IndNonMnd = 0x400;
        /// <summary>
        /// Zero-based positions in the eight alternatives. The output writes position + 1, because
        /// altIntrinsicValues run 1..8, so Favour(DA) shows up as mode 1.
        /// </summary>
        private const int DA = 0, SR2 = 1, SR3 = 2, WT = 3, Walk = 5, Bike = 6, SB = 7;

        /// <summary>
        /// Each purpose goes to the submodel of its key, which favours its own mode; the escorted
        /// child's school tour gets shared ride 3 without a draw.
        /// </summary>
        [Fact]
        public void WritesTheModeOfEachTourFromTheSubmodelOfItsPurpose()
        {
            // Households are hhId, zone, cars; persons are personId, hhId, zone, ptypeDAP, age
            // category. Expected codes trace as: DA→1, Bike→7, SB→8, SR3→3 for the escorted child
            // (esPrsOutId 11), SR3→3 for the joint shop tour, Walk→6, and SR2→2 for the escort
            // tour.
            var rows = Run(
                households: new[] { new[] { 1, 1, 2 }, new[] { 2, 2, 1 } },
                persons: new[] { new[] { 11, 1, 1, 7, 7 }, new[] { 12, 1, 1, 2, 2 }, new[] { 13, 1, 1, 2, 2 }, new[] { 21, 2, 2, 4, 8 }, new[] { 22, 2, 2, 5, 10 } },
                tours: new[]
                {
                    new[] { 11, 1, 1, 1, 2, Work, 0, 1 },
                    new[] { 11, 2, 1, 1, 2, WorkBased | Meal, 0, 2 },
                    new[] { 12, 1, 1, 1, 1, School, 0, 1 },
                    new[] { 13, 1, 1, 1, 1, School, 11, 1 },
                    new[] { 21, 1, 2, 2, 1, FullyJoint | Shop, 0, 2 },
                    new[] { 21, 2, 2, 2, 2, IndNonMnd | Shop, 0, 2 },
                    new[] { 22, 1, 2, 2, 1, IndNonMnd | Escort, 0, 2 },
                },
                stops: new int[0][],
                jointTourPersons: new[] { new[] { 21, 1, 21, 2, 4 }, new[] { 21, 1, 22, 2, 5 } },
                Submodel("Work", "WorkTourModeChoiceLogsum", Favour(DA)),
                Submodel("WorkBased;WorkBased|Work", "TourModeChoiceLogsumWorkBased", Favour(Bike)),
                Submodel("School;University", "SchoolLocationTourModeChoiceLogsum", Favour(SB)),
                Submodel("FullyJointNMT", "TourModeChoiceLogsumFullyJoint", Favour(SR3)),
                Submodel("IndNonMnd", "TourModeChoiceLogsumIndNonMnd", Favour(Walk)),
                Submodel("IndNonMnd|Escort;SchoolEscort", "TourModeChoiceLogsumINMEscort", Favour(SR2)));

            // personId, persTourId, homeZoneId, tourMode
            Assert.Equal(new[]
            {
                new[] { 11, 1, 1, 1 }, new[] { 11, 2, 1, 7 }, new[] { 12, 1, 1, 8 }, new[] { 13, 1, 1, 3 },
                new[] { 21, 1, 2, 3 }, new[] { 21, 2, 2, 6 }, new[] { 22, 1, 2, 2 },
            }, rows);
        }

        /// <summary>
        /// Work and school tours take no drive-alone from a household without a car, no drive-alone
        /// for a person of age category below 4, no transit without a transit path and no walk
        /// beyond 10 round-trip miles, however much the constants favour those modes.
        /// </summary>
        [Fact]
        public void ModesAreNotChosenWhereTheyAreUnavailable()
        {
            // drive alone before walk-transit before walk before bike before shared ride 2
            double[] ranked = { 60, 5, 0, 45, 0, 30, 20, 0 };
            // With the base constants added, the ranked values give DA 60, WT 44.5, Walk 30.5,
            // Bike 18.5, SR2 4. All tours start in zone 1. Household 2 has no cars, and person 12
            // is age category 2. Zone 4 lies 7.5 miles away (15 round trip) and has no transit.
            var rows = Run(
                households: new[] { new[] { 1, 1, 2 }, new[] { 2, 1, 0 } },
                persons: new[] { new[] { 11, 1, 1, 7, 7 }, new[] { 12, 1, 1, 2, 2 }, new[] { 21, 2, 1, 7, 7 }, new[] { 22, 2, 1, 3, 5 } },
                tours: new[]
                {
                    new[] { 11, 1, 1, 1, 2, Work, 0, 1 },
                    new[] { 12, 1, 1, 1, 2, School, 0, 1 },
                    new[] { 21, 1, 2, 1, 2, Work, 0, 1 },
                    new[] { 21, 2, 2, 1, 4, Work, 0, 1 },
                    new[] { 22, 1, 2, 1, 4, School, 0, 1 },
                },
                stops: new int[0][],
                jointTourPersons: new int[0][],
                Submodel("Work", "WorkTourModeChoiceLogsum", ranked),
                Submodel("School", "SchoolLocationTourModeChoiceLogsum", ranked));

            // Rows follow tour order. DA for the adult with cars (1), and WT to zone 2 for the
            // child and for the carless household (4). For the two zone-4 tours, DA, WT and Walk
            // are all out, leaving Bike (7).
            Assert.Equal(new[] { 1, 4, 4, 7, 7 }, rows.Select(r => r[3]));
        }

        /// <summary>
        /// nMndStopsHt12 counts the work, school and university stops of both half tours and
        /// nNMStopsHt12 the stops of all other purposes: an outbound shop stop makes the tour favour
        /// shared ride 2, an inbound work stop shared ride 3.
        /// </summary>
        [Fact]
        public void WorkTourStopsCountByPurposeOverBothHalfTours()
        {
            // Two durable coefficients start at nMndStopsHt12 (column 8 of the Work layout) and so
            // also cover nNMStopsHt12. SR2 gets 20 on the second and SR3 gets 20 on the first. The
            // asc is all zeros, so only the base constants apply otherwise.
            var work = Submodel("Work", "WorkTourModeChoiceLogsum", new double[8], "nMndStopsHt12", 2,
                new[] { new[] { 0.0, 0 }, new[] { 0.0, 20 }, new[] { 20.0, 0 }, new[] { 0.0, 0 }, new[] { 0.0, 0 }, new[] { 0.0, 0 }, new[] { 0.0, 0 }, new[] { 0.0, 0 } });
            var rows = Run(
                households: new[] { new[] { 1, 1, 2 } },
                persons: new[] { new[] { 11, 1, 1, 7, 7 }, new[] { 12, 1, 1, 7, 7 } },
                tours: new[] { new[] { 11, 1, 1, 1, 2, Work, 0, 1 }, new[] { 12, 1, 1, 1, 2, Work, 0, 1 } },
                // zone, hhId, personId, tourId, halfTour, purpose
                stops: new[] { new[] { 1, 1, 11, 1, 1, Shop }, new[] { 1, 1, 12, 1, 2, Work } },
                jointTourPersons: new int[0][],
                work);

            // Person 11's outbound shop stop lifts SR2 (2), and person 12's inbound work stop
            // lifts SR3 (3).
            Assert.Equal(new[] { 2, 3 }, rows.Select(r => r[3]));
        }

        /// <summary>
        /// A work-based tour from zone 3 moves the shared matrices to zone 3; the next work tour from
        /// zone 1 still reads zone 1's transit to zone 2 (there is none from zone 3).
        /// </summary>
        [Fact]
        public void EachSubmodelReadsTheSharedMatricesOfItsOwnOrigin()
        {
            // The work-based tour has origin 3 and destination 3. The work tours go from zone 1 to
            // zone 2, where walk-transit exists.
            var rows = Run(
                households: new[] { new[] { 1, 1, 2 } },
                persons: new[] { new[] { 11, 1, 1, 7, 7 }, new[] { 12, 1, 1, 7, 7 } },
                tours: new[]
                {
                    new[] { 11, 1, 1, 1, 2, Work, 0, 1 },
                    new[] { 11, 2, 1, 1, 3, WorkBased | Meal, 0, 3 },
                    new[] { 12, 1, 1, 1, 2, Work, 0, 1 },
                },
                stops: new int[0][],
                jointTourPersons: new int[0][],
                Submodel("Work", "WorkTourModeChoiceLogsum", Favour(WT)),
                Submodel("WorkBased", "TourModeChoiceLogsumWorkBased", Favour(SR2)));

            // The third row is WT again, which could not be chosen with zone 3's transit, since
            // zone 3 has no transit to zone 2.
            Assert.Equal(new[] { 4, 2, 4 }, rows.Select(r => r[3]));
        }

        // ------------------------------------------------------------------ setup

        private static readonly string[] HalfTour = { "nMeal", "nPerBus", "nSocial", "nEscort", "nSchEsc", "nWork", "nShop", "nSchool", "nUniver" };
        /// <summary>
        /// Base constants in mode order, with each submodel's asc added on top. Their largest gap
        /// is 3.5, so Favour's 20 still leaves the favoured mode at least 16.5 ahead on constants.
        /// </summary>
        private static readonly double[] Constants = { 0, -1, -1.5, -0.5, -1.5, 0.5, -1.5, -3 };

        /// <summary>
        /// Splits a space-separated column list.
        /// </summary>
        private static Dictionary<string, object> Memory(string name, string dataType, string columns)
        {
            return Memory(name, dataType, columns.Split(' '));
        }

        private static Dictionary<string, object> Memory(string name, string dataType, string[] columns)
        {
            // An in-memory data reference description, with the columns given by name only.
            return new Dictionary<string, object> { { "name", name }, { "type", "memory" }, { "dataType", dataType }, { "columns", columns } };
        }

        /// <summary>
        /// The references of each logsum class besides HalfTour1/2, DerivedValues and Zones; the
        /// name of its cost value; whether it is segmented.
        /// </summary>
        private static (Dictionary<string, object>[] refs, string cost, bool segmented) Layout(string cls)
        {
            // Both passes columns are always written as 0 in hhpass.dbf, and every class shares
            // this reference.
            var pass = Memory("HouseholdPassData", "int", "mnPass transPass");
            // Each case lists the in-memory inputs of one logsum class, the DerivedValues cost
            // column name ("RT Cost" or "RT Cost(I5)"), and whether segmentDefinitions is added.
            switch (cls)
            {
                case "WorkTourModeChoiceLogsum":
                    return (new[] { Memory("HouseholdBaseData", "int", "hhId hhzon hhinc5s hhsize hchildren hh1person hWorkers hChild1 hChild2"),
                        Memory("Persons", "int", "ptypeDAP age gender"), Memory("HouseholdModeledData", "int", "nCars noCarsInHh"), pass,
                        Memory("Tours", "double", "tourPurp arrival departure nTours nWorkTours nEscOut nEscIn"),
                        Memory("DerivedDurableValues", "double", "hworkers hchildren nCars incLt50k incGt75k ageGt35 ageGt65 male nMndStopsHt12 nNMStopsHt12 arrivalAM returnPM mixDensOrigin totEmpDensOrigin autoGeWorker autoGeDriver") },
                        "RT Cost(I5)", true);
                case "SchoolLocationTourModeChoiceLogsum":
                    return (new[] { Memory("HouseholdBaseData", "int", "hhzon hhinc5s hChild1 hChild2"), Memory("Persons", "int", "ptype2 age gender"),
                        Memory("HouseholdModeledData", "int", "nCars noCarsInHh"), pass, Memory("Tours", "double", "tourPurp arrival departure nEscOut nEscIn"),
                        Memory("DerivedDurableValues", "int", "incLt50k agecat5 male ageLT16 nMealht12 stopsExist universityTour") },
                        "RT Cost", true);
                case "TourModeChoiceLogsumIndNonMnd":
                    return (new[] { Memory("HouseholdBaseData", "int", "hhzon hh1Person hhsize hchildren hChild1 hChild2 hhinc5s hWorkers"),
                        Memory("Persons", "double", "ptypeDAP age gender"), Memory("PersonsModeledData", "int", "dapId"), Memory("HouseholdModeledData", "int", "nCars"), pass,
                        Memory("Tours", "double", "tourPurp arrival departure"),
                        Memory("DerivedDurableValues", "int", "noCarsInHh incLt50k incGt75k hh1Person hchild1 hhsize2 isftw isChild2 male ageGt35 ageGt55 isAdtStud isSen nFjTours isShop isPerBus isMeal isSocRec xMealHT12 xSRecHT12 arr6Pmto12Am xEscStopHT12 arr10AmTo4Pm xStopsHT12 autoGeWorker autoGeDriver") },
                        "RT Cost(I5)", true);
                case "TourModeChoiceLogsumINMEscort":
                    return (new[] { Memory("HouseholdBaseData", "int", "hhzon hh1Person hhsize hchildren"), Memory("Persons", "double", "age gender"),
                        Memory("PersonsModeledData", "int", "DAPId"), Memory("HouseholdModeledData", "int", "nCars"), pass,
                        Memory("Tours", "double", "tourPurp arrival departure nEscOut nEscIn"),
                        Memory("DerivedDurableValues", "int", "nCars hhsize2 nSchEsc ageLt35 schEscortTour xStopsHt12") },
                        "RT Cost(I5)", false);
                case "TourModeChoiceLogsumFullyJoint":
                    return (new[] { Memory("HouseholdBaseData", "int", "hhzon hhinc5s"), Memory("HouseholdModeledData", "int", "nCars"), pass,
                        Memory("Tours", "double", "tourPurp arrival departure nAdults nChildren xFtwInTour"),
                        Memory("DerivedDurableValues", "double", "mix_dens stops shopTour mealTour incLt50k nCars partySize3Plus childrenOnly adultsOnly") },
                        "RT Cost", true);
                // Any class name not matched above, including TourModeChoiceLogsumWorkBased, gets
                // this layout.
                default: // TourModeChoiceLogsumWorkBased
                    // Only this layout carries the constant reference "Constants" with the single
                    // value 1, which Submodel detects to add one more durable coefficient.
                    return (new[] { Memory("HouseholdBaseData", "int", "hhzon"), Memory("Persons", "int", "ptypeDAP age"), pass,
                        Memory("Tours", "double", "tourPurp arrival departure origZoneId parentMode"),
                        Memory("DerivedDurableValues", "int", "ageGt35 isPerBusTour isWorkTour isMealTour xStopsHt12"),
                        new Dictionary<string, object> { { "name", "Constants" }, { "type", "constant" }, { "dataType", "int" }, { "columns", new[] { "One" } }, { "values", new[] { 1 } } } },
                        "RT Cost", true);
            }
        }

        /// <summary>Constants that add 20 to one mode.</summary>
        private static double[] Favour(int mode)
        {
            // All other modes keep 0, so only the chosen one is raised by 20.
            var asc = new double[8];
            asc[mode] = 20;
            return asc;
        }

        /// <summary>
        /// A submodel over the eight modes: constants added to the usual ones, cost, time and
        /// distance of DerivedValues at transient coefficients 0-2, and durable coefficients on
        /// 'count' derived durable values from the named one (the first one, with zeros, if null).
        /// </summary>
        private static (string key, Dictionary<string, object> config) Submodel(string key, string cls, double[] asc, string firstDurable = null, int count = 1, double[][] durableCoeffs = null)
        {
            // The DerivedDurableValues reference always exists in every layout, so First cannot
            // come back empty.
            var (refs, cost, segmented) = Layout(cls);
            var ddv = refs.First(r => (string)r["name"] == "DerivedDurableValues");
            // Column index of firstDurable in the derived durable values. For example,
            // nMndStopsHt12 in the Work layout is 8.
            int first = firstDurable == null ? 0 : Array.IndexOf((string[])ddv["columns"], firstDurable);
            bool constants = refs.Any(r => (string)r["name"] == "Constants");
            // Coefficient width per mode. For the work-based layout with count 1, this is 1 + 1 =
            // 2.
            int durables = count + (constants ? 1 : 0);
            // Each triple is read together with the Constants triple {0, count, 1}. Derived values
            // fill coefficient slots 0..count-1, and the constant fills slot count, the extra slot
            // included in durables.
            var durableMap = new Dictionary<string, int[][]> { { "DerivedDurableValues", new[] { new[] { first, 0, count } } } };
            if (constants)
            {
                durableMap["Constants"] = new[] { new[] { 0, count, 1 } };
            }
            // altSpecificConsts pads a short asc with zeros. Durable rows are zeros when none are
            // given, otherwise right-padded to width durables. Walk and Bike are charged only by
            // round-trip distance (-0.8, -0.4 per mile), so a 5-mile walk costs -4. Other modes
            // are charged by cost and time. The single nest has coefficient 1.0 over all eight
            // alternatives, which makes the nested logit behave as a plain multinomial.
            var config = new Dictionary<string, object>
            {
                { "modelComponentName", cls }, { "randomSeed", 5 },
                { "altNames", new[] { "DA", "SR2", "SR3", "TW", "TD", "Walk", "Bike", "SB" } },
                { "altIntrinsicValues", Enumerable.Range(1, 8).ToArray() },
                { "altSpecificConsts", Constants.Select((c, i) => c + (i < asc.Length ? asc[i] : 0)).ToArray() },
                { "durableCoeffs", Enumerable.Range(0, 8).Select(i => durableCoeffs == null ? new double[durables] : durableCoeffs[i].Concat(new double[durables - count]).ToArray()).ToArray() },
                { "durableCoeffMap", durableMap },
                // cost, generalized time, round-trip distance
                { "transientCoeffs", Enumerable.Range(0, 8).Select(i => i == Walk ? new[] { 0, 0, -0.8 } : i == Bike ? new[] { 0, 0, -0.4 } : new[] { -0.3, -0.03, 0 }).ToArray() },
                { "transientCoeffMap", new Dictionary<string, int[][]> { { "DerivedValues", new[] { new[] { 0, 0, 3 } } } } },
                { "logitType", "NestedLogit" },
                { "nestList", new[] { new { Id = 1, NestCoefficient = 1.0, Alternatives = Enumerable.Range(0, 8).ToArray() } } },
                { "dataReferences", refs.Concat(new[] { Memory("HalfTour1", "int", HalfTour), Memory("HalfTour2", "int", HalfTour),
                    Memory("DerivedValues", "double", new[] { cost, "Gen Time", "RT Distance" }) }).ToArray() },
            };
            // Only segmented classes get segmentDefinitions, set to an empty list.
            if (segmented)
            {
                config["segmentDefinitions"] = new object[0];
            }
            return (key, config);
        }

        /// <summary>
        /// Writes the inputs and runs TourModeChoice; returns the rows it writes (personId,
        /// persTourId, homeZoneId, tourMode). households: hhId, zone, cars; persons: personId, hhId,
        /// zone, ptypeDAP, age category; tours: personId, persTourId, hhId, zone, destination,
        /// purpose, esPrsOutId, origin (arrival 8:00, departure 17:00); jointTourPersons: first
        /// person, tourId, personId, zone, ptypeDAP.
        /// </summary>
        private static List<int[]> Run(int[][] households, int[][] persons, int[][] tours, int[][] stops, int[][] jointTourPersons,
            params (string key, Dictionary<string, object> config)[] submodels)
        {
            // A new directory per run keeps the files of different tests apart.
            string dir = JobTestSupport.NewDirectory();
            // Full path of a file in this run's directory.
            string F(string name) => Path.Combine(dir, name);
            // Columns besides hhId and zone are fixed: size 2, income class 2, one worker and no
            // children.
            JobTestSupport.WriteDbf(F("hh.dbf"), "hhId hhzon hhsize hhinc5s hstud hh1Person hchildren nKidsGT2 hWorkers hChild1 hChild2".Split(' '),
                households.Select(h => new object[] { h[0], h[1], 2, 2, 0, 0, 0, 0, 1, 0, 0 }).ToArray());
            // noCarsInHh is 1 exactly when the household has 0 cars, which is what rules out
            // drive-alone in the availability test.
            JobTestSupport.WriteDbf(F("hhmod.dbf"), new[] { "hhId", "hhzon", "nCars", "noCarsInHh" },
                households.Select(h => new object[] { h[0], h[1], h[2], h[2] == 0 ? 1 : 0 }).ToArray());
            JobTestSupport.WriteDbf(F("hhpass.dbf"), new[] { "hhId", "hhzon", "mnPass", "transPass" },
                households.Select(h => new object[] { h[0], h[1], 0, 0 }).ToArray());
            // gender is always 1, and ptype2 copies ptypeDAP.
            JobTestSupport.WriteDbf(F("persons.dbf"), new[] { "personId", "hhId", "hhzon", "ptypeDAP", "age", "gender", "ptype2" },
                persons.Select(p => new object[] { p[0], p[1], p[2], p[3], p[4], 1, p[3] }).ToArray());
            JobTestSupport.WriteDbf(F("personsmod.dbf"), new[] { "personId", "hhId", "homeZoneId", "dapId" },
                persons.Select(p => new object[] { p[0], p[1], p[2], 1 }).ToArray());
            // Every tour arrives at 8.0 and departs at 17.0, with no inbound escort, zero escort
            // counts and parentMode 1. The tour's origin goes to origZoneId.
            JobTestSupport.WriteDbf(F("tours.dbf"), "personId persTourId hhId homeZoneId destZoneId tourPurp arrival:F departure:F esPrsOutId esPrsInId nEscOut nEscIn origZoneId parentMode".Split(' '),
                tours.Select(t => new object[] { t[0], t[1], t[2], t[3], t[4], t[5], 8.0, 17.0, t[6], 0, 0, 0, t[7], 1 }).ToArray());
            // Each stop is written as stopId 1 to zone 2 at 7.5, with income class 2, so only
            // halfTour and purpose vary between stops.
            JobTestSupport.WriteDbf(F("stops.dbf"), "hhzon hhinc5s hhId personId tourId stopId halfTour purpose destZone time:F".Split(' '),
                stops.Select(s => new object[] { s[0], 2, s[1], s[2], s[3], 1, s[4], s[5], 2, 7.5 }).ToArray());
            // The fifth column of each joint row is ptypeDAP, and female is always 0.
            JobTestSupport.WriteDbf(F("fjlink.dbf"), new[] { "persTourId", "tourId", "personId", "homeZoneId", "ptypeDAP", "female" },
                jointTourPersons.Select(j => new object[] { j[0], j[1], j[2], j[3], j[4], 0 }).ToArray());
            // All four zones get identical attributes, so zones differ only through the skims.
            JobTestSupport.WriteDbf(F("zones.dbf"), "zoneId mix_dens term_time park_cost ret_emp population tot_emp area district totEmpDen".Split(' '),
                Enumerable.Range(1, 4).Select(z => new object[] { z, 100, 2, 0, 50, 1000, 500, 2, 1, 250 }).ToArray());

            // For example, zone 1 to 4 is 2.5 × 3 = 7.5 miles, and a zone to itself is 0.6.
            double Distance(int o, int d) => o == d ? 0.6 : 2.5 * Math.Abs(o - d);
            // Each highway row has six times equal to 3 + 2 × distance, six zero tolls and three
            // distances. For 1→2 that gives time 8 and distance 2.5.
            JobTestSupport.WriteMatrix(F("highway.csv"), 4, "daptime dantime a2ptime a2ntime a3ptime a3ntime daptoll dantoll a2ptoll a2ntoll a3ptoll a3ntoll dapdist a2pdist a3pdist".Split(' '),
                (o, d) => Enumerable.Repeat(3 + 2 * Distance(o, d), 6).Concat(new double[6]).Concat(Enumerable.Repeat(Distance(o, d), 3)).ToArray());
            // Transit has values only between distinct zones 1-3 other than 3→2; all other pairs
            // are all zeros. For 1→2, TRNTIME is 10 + 7.5 = 17.5 with fare 1.5.
            JobTestSupport.WriteMatrix(F("transit.csv"), 4, "TRNTIME DRACC WLKACC WLKXFER WLKEGR IWAIT XWAIT XFERS FARE FAREP".Split(' '),
                (o, d) => o != d && o < 4 && d < 4 && !(o == 3 && d == 2) ? new[] { 10 + 3 * Distance(o, d), 5, 3, 0, 3, 5, 0, 0, 1.5, 1 } : new double[10]);
            // Walk and bike distances equal the highway distance, so the round trip is twice this
            // value.
            JobTestSupport.WriteMatrix(F("nonmotorized.csv"), 4, new[] { "WALKDIST", "BIKEDIST" }, (o, d) => new[] { Distance(o, d), Distance(o, d) });

            // One Zones reference is appended to every submodel's references.
            var zones = JobTestSupport.DbfReference("Zones", F("zones.dbf"));
            var subModels = new Dictionary<string, string>();
            foreach (var (key, config) in submodels)
            {
                config["dataReferences"] = ((Dictionary<string, object>[])config["dataReferences"]).Append(zones).ToArray();
                // Scripts are named tmc0, tmc1, … in argument order. A repeated key would keep
                // only the later script.
                string name = "tmc" + subModels.Count;
                subModels[key] = JobTestSupport.WriteConfigScript(dir, name, config);
            }
            // A matrix reference holding only a name and a file path.
            Dictionary<string, object> Matrix(string name, string file) => new Dictionary<string, object> { { "name", name }, { "file", F(file) } };
            // The four transit references share one file, so peak and off-peak, and walk and drive
            // access, all see the same paths. The highway matrix has startTime 0.0 and endTime
            // 23.5.
            var parent = new Dictionary<string, object>
            {
                { "instantiationType", "MultiModelComponent" }, { "modelComponentName", "TourModeChoice" },
                { "dataReferences", new object[]
                {
                    JobTestSupport.DbfReference("HouseholdBaseData", F("hh.dbf")), JobTestSupport.DbfReference("HouseholdModeledData", F("hhmod.dbf")),
                    JobTestSupport.DbfReference("HouseholdPassData", F("hhpass.dbf")), JobTestSupport.DbfReference("PersonBaseData", F("persons.dbf")),
                    JobTestSupport.DbfReference("PersonModeledData", F("personsmod.dbf")), JobTestSupport.DbfReference("Tours", F("tours.dbf")),
                    JobTestSupport.DbfReference("Stops", F("stops.dbf")), JobTestSupport.DbfReference("FullyJointPersonTourLinkTable", F("fjlink.dbf")),
                    Memory("DerivedTour", "int", "nAdults nChildren xFtwInTour nTours nWorkTours"),
                    Memory("HalfTour1", "int", HalfTour), Memory("HalfTour2", "int", HalfTour),
                    JobTestSupport.DbfReference("OutputModeChoice", F("modes.dbf")), JobTestSupport.DbfReference("OutputModeChoiceForStats", F("stats.dbf")),
                } },
                { "matrixReferences", new object[]
                {
                    Matrix("PeakWalkToTransit", "transit.csv"), Matrix("PeakDriveToTransit", "transit.csv"),
                    Matrix("OffPeakWalkToTransit", "transit.csv"), Matrix("OffPeakDriveToTransit", "transit.csv"),
                    Matrix("NonMotorized", "nonmotorized.csv"),
                    new Dictionary<string, object> { { "name", "Highway" }, { "file", F("highway.csv") }, { "startTime", 0.0 }, { "endTime", 23.5 } },
                } },
                { "subModels", subModels },
            };

            // The parent is written and built under the name "tmc", and must come back as a
            // TourModeChoice whose Run returns 0.
            var component = JobTestSupport.Build(dir, "tmc", parent);
            Assert.IsType<TourModeChoice>(component);
            Assert.Equal(0, component.Run());
            // modes.dbf holds the rows that Run returns.
            IList rows = JobTestSupport.ReadDbf(F("modes.dbf")).AllData;
            // The stats output must hold one row per tour, counting tours that submodels skip.
            Assert.Equal(tours.Length, JobTestSupport.ReadDbf(F("stats.dbf")).AllData.Count);
            // Each field is converted to int, giving personId, persTourId, homeZoneId, tourMode in
            // written order.
            return rows.Cast<IList>().Select(r => r.Cast<object>().Select(Convert.ToInt32).ToArray()).ToList();
        }
    }
}
