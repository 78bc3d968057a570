using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModelComponent;
using ModelFramework;
using Xunit;

namespace ModelComponent.Tests
{
    /// <summary>
    /// Individual non-mandatory tours: the data assembly before them (PreINMDataAssembly), their
    /// generation (IndNonMND) and their destination (TourDestinationChoiceINMEscort with the
    /// TourModeChoiceLogsumINMEscort logsum). Household 1 in zone 1: a full-time worker (11), a
    /// non-working woman (12) and a child (13); household 2 in zone 2: a senior who stays at home
    /// (21) and a part-time worker (22).
    /// </summary>
    public class IndividualNonMandatoryTests
    {
        private const int Meal = 1032, Shop = 1040, SocRec = 1088, Escort = 1152;

        [Fact]
        public void PreINMAssemblyWritesOneRowPerActivePerson()
        {
            string dir = WriteInputs();
            var refs = new[] { ("Zones", "zones"), ("Persons", "persons"), ("PersonsModeledData", "pmod"), ("Households", "households"),
                ("HouseholdsModeledData", "hhmod"), ("SchoolEscortTours", "setours"), ("PersonTourLinkTable", "ptlink"),
                ("FullyJointDaySchedules", "fjsched"), ("INM_PersonsModeledData", "inmpersons") };
            var assembly = JobTestSupport.Build(dir, "preinm", new
            {
                instantiationType = "DataAssemblyComponent",
                modelComponentName = "PreINMDataAssembly",
                dataReferences = refs.Select(r => JobTestSupport.DbfReference(r.Item1, Path.Combine(dir, r.Item2 + ".dbf"))).ToArray(),
            });
            Assert.IsType<PreINMDataAssembly>(assembly);
            Assert.Equal(0, assembly.Run());

            var rows = Read(Path.Combine(dir, "inmpersons.dbf"));
            // the senior who stays at home (21) gets no row
            Assert.Equal(new[]
            {
                new[] { 11, 2, 0, 0, 1, 0, 0, 7 },
                new[] { 12, 14, 0, 1, 0, 1, 0, 4 },
                new[] { 13, 12, 0, 0, 0, 0, 1, 2 },
                new[] { 22, 14, 1, 0, 0, 0, 0, 6 },
            }, rows.Select("personId", "DAPId", "hnocars", "schEsc", "ge1FJTour", "adultFemale", "xC123_MND", "ptypeDAP"));
            // 22's joint tour uses slots 8..28: longest free block 19, 27 free slots; the others have the whole day
            Assert.Equal(new[] { Math.Log(49), Math.Log(49), Math.Log(49), Math.Log(20) }, rows.Doubles("logMaxT"), new Tolerance());
            Assert.Equal(new[] { Math.Log(49), Math.Log(49), Math.Log(49), Math.Log(28) }, rows.Doubles("logRemTDay"), new Tolerance());
        }

        /// <summary>
        /// Each person's flag gives one alternative a utility of 10, so the choices are sure; the
        /// tours of an alternative come out by purpose (meal, shop, personal business, social,
        /// escort), numbered from firstIndNonManTourId for every person.
        /// </summary>
        [Fact]
        public void IndNonMNDWritesTheChosenToursByPurposeNumberedFromTheFirstId()
        {
            // alternatives None, OneMeal, OneEscort, OneMealOneShopping, TwoMealOneShopping; durable values
            // ftw, ptw, nwa, child2 (INMAssembledData) and the constant (Constants)
            var coefficients = new
            {
                durableCoeffs = new[] { new[] { 10.0, 0, 0, 0, 0 }, new double[5], new[] { 0, 0, 10.0, 0, 0 }, new[] { 0, 0, 0, 10.0, 0 }, new[] { 0, 10.0, 0, 0, -0.5 } },
                durableCoeffMap = new Dictionary<string, int[][]> { { "INMAssembledData", new[] { new[] { 5, 0, 4 } } }, { "Constants", new[] { new[] { 0, 4, 1 } } } },
                segmentDefinitions = new object[0],
            };
            AssertGeneratedTours(RunIndNonMND(coefficients));
        }

        /// <summary>
        /// Segments on ptypeDAP alone pick each person's coefficients. The durable values are the
        /// same for everyone, so only the change of segment can make the utilities be worked out
        /// again for the next person.
        /// </summary>
        [Fact]
        public void IndNonMNDSegmentsByPersonTypePickEachPersonsCoefficients()
        {
            Func<int, object> favouring = alternative => new { durableCoeffs = Enumerable.Range(0, 5).Select(a => new[] { a == alternative ? 10.0 : 0 }).ToArray() };
            var coefficients = new
            {
                durableCoeffs = Enumerable.Range(0, 5).Select(a => new double[1]).ToArray(),
                durableCoeffMap = new Dictionary<string, int[][]> { { "Constants", new[] { new[] { 0, 0, 1 } } } },
                segmentDefinitions = new[]
                {
                    new
                    {
                        name = "ptype", dataRef = "INMAssembledData", column = "ptypeDAP",
                        segments = new Dictionary<string, object> { { "2", favouring(3) }, { "4", favouring(2) }, { "6", favouring(4) }, { "7", favouring(0) } },
                    },
                },
                segmentCoeffMap = new[] { new { name = "ptype", durableMap = new[] { 0 } } },
            };
            AssertGeneratedTours(RunIndNonMND(coefficients));
        }

        /// <summary>
        /// Every simulated tour arrives in the AM peak (slot 9) and leaves in the PM peak (slot 28),
        /// when the drive to the other zone takes 200 minutes each way (10 off peak). The mode choice
        /// logsum then keeps every tour in its home zone, although zone 1 is 100 times larger.
        /// </summary>
        [Fact]
        public void DestinationChoiceUsesTheLogsumsOfTheSimulatedPeakTimes()
        {
            var rows = RunDestinationChoice(new[] { 1.0, 0, 0, 0, 0, 0, 0, 0, 0 });

            // the social tour of 11 is not among the purposes handled
            Assert.Equal(new[]
            {
                new[] { 12, 40, 1, 1, 1, Escort },
                new[] { 13, 40, 1, 1, 1, Meal },
                new[] { 13, 41, 1, 1, 1, Shop },
                new[] { 22, 40, 2, 2, 2, Meal },
                new[] { 22, 41, 2, 2, 2, Meal },
                new[] { 22, 42, 2, 2, 2, Shop },
            }, rows.Select("personId", "tourId", "hhId", "homeZoneId", "destZoneId", "tourPurpose"));
        }

        /// <summary>
        /// The log round-trip distance term for persons under 18 (age code below 5): a positive
        /// coefficient sends the child's tours to the far, small zone 2; the adult of the same
        /// household goes to the large zone 1.
        /// </summary>
        [Fact]
        public void DestinationChoiceLogDistanceTermForChildrenAppliesOnlyToChildren()
        {
            var rows = RunDestinationChoice(new[] { 0, 0, 0, 0, 10.0, 0, 0, 0, 0 });

            Assert.Equal(new[] { new[] { 12, 1 }, new[] { 13, 2 }, new[] { 13, 2 } },
                rows.Select("personId", "destZoneId").Where(r => r[0] != 22));
        }

        private static void AssertGeneratedTours(Table rows)
        {
            // person 11 (full-time worker) chooses no tour
            Assert.Equal(new[]
            {
                new[] { 12, 40, Escort, 1, 1, 1, 5 },
                new[] { 13, 40, Meal, 1, 2, 3, 7 },
                new[] { 13, 41, Shop, 1, 2, 3, 7 },
                new[] { 22, 40, Meal, 2, 3, 3, 22 },
                new[] { 22, 41, Meal, 2, 3, 3, 22 },
                new[] { 22, 42, Shop, 2, 3, 3, 22 },
            }, rows.Select("personId", "tourId", "tourType", "homeZnId", "nINMTours", "nTours", "TourGenEnum"));
        }

        private static Table RunIndNonMND(object coefficients)
        {
            string dir = JobTestSupport.NewDirectory();
            // the rows of PreINMDataAssembly's output that the coefficients read
            JobTestSupport.WriteDbf(Path.Combine(dir, "inmpersons.dbf"),
                new[] { "personId", "homeZnId", "DAPId", "ptypeDAP", "adult1Kids", "ftw", "ptw", "nwa", "child2", "logRemTDay:F" },
                new object[] { 11, 1, 2, 7, 0, 1, 0, 0, 0, Math.Log(28) },
                new object[] { 12, 1, 14, 4, 0, 0, 0, 1, 0, Math.Log(49) },
                new object[] { 13, 1, 12, 2, 0, 0, 0, 0, 1, Math.Log(49) },
                new object[] { 22, 2, 14, 6, 0, 0, 1, 0, 0, Math.Log(49) });
            var config = Merge(coefficients, new
            {
                modelComponentName = "IndNonMND",
                randomSeed = 3,
                parameters = new { firstIndNonManTourId = 40 },
                altNames = new[] { "none", "me", "es", "meSh", "me2Sh" },
                altIntrinsicValues = new[] { 0, 1, 5, 7, 22 },
                altSpecificConsts = new double[5],
                transientCoeffs = new[] { new[] { 0.0 }, new[] { 0.1 }, new[] { 0.1 }, new[] { 0.1 }, new[] { 0.1 } },
                transientCoeffMap = new { INMAssembledData = new[] { new[] { 9, 0, 1 } } },
                dataReferences = new object[]
                {
                    JobTestSupport.DbfReference("INMAssembledData", Path.Combine(dir, "inmpersons.dbf")),
                    new { name = "Constants", type = "constant", dataType = "double", columns = new[] { "one" }, values = new[] { 1.0 } },
                    JobTestSupport.DbfReference("OutputINMTours", Path.Combine(dir, "inmtours.dbf")),
                },
            });
            var generation = JobTestSupport.Build(dir, "indnonmnd", config);
            Assert.IsType<IndNonMND>(generation);
            Assert.Equal(0, generation.Run());
            return Read(Path.Combine(dir, "inmtours.dbf"));
        }

        /// <summary>
        /// Runs the destination choice with the given location coefficients (mode logsum, distance²,
        /// distance³, log distance, log distance under 18, intrazonal, cbd, household density, transit
        /// access) on the tours of IndNonMND's output; zone 1 has size 1000, zone 2 size 10.
        /// </summary>
        private static Table RunDestinationChoice(double[] locationCoefficients)
        {
            string dir = WriteInputs();
            string F(string name) => Path.Combine(dir, name);
            JobTestSupport.WriteDbf(F("inmtours.dbf"), new[] { "personId", "tourId", "tourType", "homeZnId", "nINMTours", "nTours", "adult1Kids" },
                new object[] { 11, 40, SocRec, 1, 1, 2, 0 },
                new object[] { 12, 40, Escort, 1, 1, 1, 0 },
                new object[] { 13, 40, Meal, 1, 2, 3, 0 },
                new object[] { 13, 41, Shop, 1, 2, 3, 0 },
                new object[] { 22, 40, Meal, 2, 3, 3, 0 },
                new object[] { 22, 41, Meal, 2, 3, 3, 0 },
                new object[] { 22, 42, Shop, 2, 3, 3, 0 });
            string[] highwayCores = { "daptime", "dantime", "a2ptime", "a2ntime", "daptoll", "dantoll", "a2ptoll", "a2ntoll", "dapdist", "a2pdist" };
            foreach (int peakTime in new[] { 200, 10 })
            {
                JobTestSupport.WriteMatrix(F("highway" + peakTime + ".csv"), 2, highwayCores,
                    (o, d) => new double[] { o == d ? 10 : peakTime, o == d ? 10 : peakTime, o == d ? 10 : peakTime, o == d ? 10 : peakTime, 0, 0, 0, 0, o == d ? 1 : 5, o == d ? 1 : 5 });
            }
            JobTestSupport.WriteMatrix(F("transitaccess.csv"), 2, new[] { "access" }, (o, d) => new double[] { o == d ? 1 : 0 });
            JobTestSupport.WriteMatrix(F("distance.csv"), 2, new[] { "dapdist", "lnrtdist" }, (o, d) => new[] { o == d ? 1 : 5, Math.Log(o == d ? 2 : 10) });

            Func<string, string, string[], object> memory = (name, type, columns) => new { name, type = "memory", dataType = type, columns };
            string[] halfTour = { "nMeal", "nPerBus", "nSocial", "nEscort", "nSchEsc", "nWork", "nShop", "nSchool", "nUniver" };
            var logsum = JobTestSupport.Build(dir, "logsum", new
            {
                modelComponentName = "TourModeChoiceLogsumINMEscort",
                randomSeed = 1,
                altNames = new[] { "DA", "SR2" },
                altIntrinsicValues = new[] { 1, 2 },
                altSpecificConsts = new[] { 0, -0.5 },
                logitType = "NestedLogit",
                nestList = new[] { new { Id = 0, NestCoefficient = 1.0, Alternatives = new[] { 0, 1 } } },
                durableCoeffs = new[] { new[] { 0.1 }, new[] { 0.0 } },
                durableCoeffMap = new { DerivedDurableValues = new[] { new[] { 0, 0, 1 } } },
                // derived values RT Cost(I5), Gen Time, RT Distance, mix dens OD
                transientCoeffs = new[] { new[] { -0.1, -0.1, 0, 0 }, new[] { -0.1, -0.1, 0, 0 } },
                dataReferences = new object[]
                {
                    JobTestSupport.DbfReference("Zones", F("zones.dbf")),
                    memory("Persons", "double", new[] { "age", "gender" }),
                    memory("PersonsModeledData", "int", new[] { "DAPId" }),
                    memory("HouseholdBaseData", "int", new[] { "hhzon", "hh1Person", "hhsize", "hchildren" }),
                    memory("HouseholdModeledData", "int", new[] { "nCars" }),
                    memory("HouseholdPassData", "int", new[] { "mnPass", "transPass" }),
                    memory("Tours", "double", new[] { "tourPurp", "arrival", "departure", "nEscIn", "nEscOut" }),
                    memory("HalfTour1", "int", halfTour),
                    memory("HalfTour2", "int", halfTour),
                    memory("DerivedValues", "double", new[] { "RT Cost(I5)", "Gen Time", "RT Distance", "mix dens OD" }),
                    memory("DerivedDurableValues", "int", new[] { "nCars", "hhsize2", "nSchEsc", "ageLt35", "schEscortTour", "xStopsHt12" }),
                },
                // AM peak 7:00-8:30 and PM peak 16:00-17:30 read the 200-minute matrix
                matrixReferences = new[]
                {
                    new { name = "HighwayAM", file = F("highway200.csv"), startTime = 7.0, endTime = 8.5 },
                    new { name = "HighwayMD", file = F("highway10.csv"), startTime = 9.0, endTime = 15.5 },
                    new { name = "HighwayPM", file = F("highway200.csv"), startTime = 16.0, endTime = 17.5 },
                    new { name = "HighwayNT", file = F("highway10.csv"), startTime = 18.0, endTime = 6.5 },
                },
            });

            var destination = JobTestSupport.Build(dir, "tdcinm", new
            {
                modelComponentName = "TourDestinationChoiceINMEscort",
                randomSeed = 5,
                numberOfZones = 2,
                parameters = new { tourPurposeIds = new[] { Meal, Shop, Escort }, fullyJoint = false, sizeFunctionIsSegmented = false },
                altNames = new[] { "1", "2" },
                altIntrinsicValues = new[] { 1, 2 },
                durableCoeffs = new[] { locationCoefficients },
                transientCoeffs = new[] { new[] { 0.0 } },
                sizeFunction = new { durableCoeffs = new[] { 1.0 } },
                sizeFunctionDurableCoeffMap = new { Zones = new[] { new[] { 1, 0, 1 } } },
                segmentDefinitions = new object[0],
                dataReferences = new object[]
                {
                    JobTestSupport.DbfReference("Persons", F("persons.dbf")),
                    JobTestSupport.DbfReference("PersonsModeledData", F("pmod.dbf")),
                    JobTestSupport.DbfReference("HouseholdBaseData", F("households.dbf")),
                    JobTestSupport.DbfReference("HouseholdModeledData", F("hhmod.dbf")),
                    JobTestSupport.DbfReference("HouseholdPassModels", F("hhpass.dbf")),
                    JobTestSupport.DbfReference("IndNonMndTours", F("inmtours.dbf")),
                    JobTestSupport.DbfReference("SchoolEscortTours", F("setours.dbf")),
                    JobTestSupport.DbfReference("FullyJointTours", F("fjtours.dbf")),
                    JobTestSupport.DbfReference("Zones", F("zones.dbf")),
                    memory("DerivedValuesForSizeFn", "int", new[] { "incomeSegment", "hhSizeSegment", "workerVehicleSegment" }),
                    // every tour arrives in slot 9 and leaves in slot 28 (row 0, column 2 of the 4x4 grid)
                    new { name = "TimeOfDayArriveReturnDistributionEscortTours", type = "constantsGrid", dataType = "double",
                        values = new[] { new[] { 0, 0, 1.0, 0 }, new double[4], new double[4], new double[4] } },
                    new { name = "StopsOnHalfTourDistributionEscort", type = "memory", dataType = "double",
                        values = new[] { new[] { 0.5, 0.1, 0, 0 }, new[] { 0.2, 0.2, 0, 0 }, new double[4], new double[4] } },
                    new { name = "StopPurposeDistributionEscort", type = "memory", dataType = "double",
                        columns = new[] { "Work", "Univer", "School", "Meal", "Shop", "PerBus", "Social", "Escort" },
                        values = new[] { new[] { 0.1, 0, 0, 0.3, 0.3, 0.1, 0.1, 0.1 }, new[] { 0, 0, 0.2, 0.2, 0.2, 0.2, 0.1, 0.1 } } },
                    // the column widths are fixed by position; the four-digit purpose code goes last
                    JobTestSupport.DbfReference("OutputINMEscortTourDestinations", F("inmdest.dbf"),
                        "personId", "tourId", "hhId", "homeZoneId", "destZoneId", "nINMTours", "nTours", "adult1Kids", "tourPurpose"),
                },
                matrixReferences = new[]
                {
                    new { name = "TransitAccessMatrix", file = F("transitaccess.csv") },
                    new { name = "DistanceMatrixOD", file = F("distance.csv") },
                },
            });
            Assert.IsType<TourDestinationChoiceINMEscort>(destination);
            ((ILogsumUser)destination).TourModeChoiceLogsum = (TourModeChoiceLogit)logsum;
            Assert.Equal(0, destination.Run());
            return Read(F("inmdest.dbf"));
        }

        /// <summary>
        /// The DBF inputs shared by the jobs, in a new directory; every table is sorted by home zone.
        /// </summary>
        private static string WriteInputs()
        {
            string dir = JobTestSupport.NewDirectory();
            string F(string name) => Path.Combine(dir, name + ".dbf");
            JobTestSupport.WriteDbf(F("zones"), new[] { "zoneId", "tot_emp", "med1_emp", "med2_emp", "rst_emp", "k12_emp", "ent_emp", "households",
                    "mix_dens:F", "area:F", "cbd", "term_time", "park_cost", "ret_emp", "population", "district", "rehwyacc10:F", "nehwyacc10:F" },
                new object[] { 1, 1000, 5, 5, 10, 3, 2, 50, 9.0, 2.0, 0, 1, 0, 10, 120, 1, 5.5, 6.5 },
                new object[] { 2, 10, 5, 5, 10, 3, 2, 50, 0.0, 2.0, 0, 1, 0, 10, 120, 1, 1.25, 2.0 });
            // person types 7 full-time worker, 4 non-working adult, 2 child, 5 senior, 6 part-time worker
            JobTestSupport.WriteDbf(F("persons"), new[] { "personId", "HHID", "HHZON", "HHINC5S", "ptypeDAP", "gender", "age" },
                new object[] { 11, 1, 1, 3, 7, 1, 6 },
                new object[] { 12, 1, 1, 3, 4, 2, 5 },
                new object[] { 13, 1, 1, 3, 2, 2, 2 },
                new object[] { 21, 2, 2, 1, 5, 2, 9 },
                new object[] { 22, 2, 2, 1, 6, 1, 7 });
            // patterns 2 work tour with stops, 14 non-mandatory, 12 school, 15 stay at home
            JobTestSupport.WriteDbf(F("pmod"), new[] { "personId", "hhId", "homeZoneId", "DAPId", "tourCount" },
                new object[] { 11, 1, 1, 2, 1 },
                new object[] { 12, 1, 1, 14, 0 },
                new object[] { 13, 1, 1, 12, 1 },
                new object[] { 21, 2, 2, 15, 0 },
                new object[] { 22, 2, 2, 14, 1 });
            JobTestSupport.WriteDbf(F("households"), new[] { "HHID", "HHZON", "HHINC5S", "HH1PERSON", "HSTUD", "HFTW", "HPTW", "HNWA", "HSEN",
                    "HCHILDREN", "HHSIZE", "ADULT1KIDS", "HWORKERS" },
                new object[] { 1, 1, 3, 11, 0, 1, 0, 1, 0, 1, 3, 0, 1 },
                new object[] { 2, 2, 1, 21, 0, 0, 1, 0, 1, 0, 2, 0, 1 });
            string[] counts = { "nC1_MND", "nC2_MND", "nC3_MND", "nNWA_NMT", "nSen_NMT", "nPTW_NMT", "nFTW_NMT", "nAdS_NMT",
                "nNWA_MND", "nSen_MND", "nPTW_MND", "nFTW_MND", "nAdS_MND" };
            JobTestSupport.WriteDbf(F("hhmod"), new[] { "HHID", "homeZoneId", "nCars" }.Concat(counts).ToArray(),
                new object[] { 1, 1, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0 },
                new object[] { 2, 2, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 });
            JobTestSupport.WriteDbf(F("hhpass"), new[] { "hhzon", "hhId", "mnPass", "transPass" }, new object[] { 1, 1, 0, 0 }, new object[] { 2, 2, 1, 0 });
            // 12 has a stand-alone school escort tour (purpose 129)
            JobTestSupport.WriteDbf(F("setours"), new[] { "personId", "persTourId", "homeZoneId", "tourPurp", "arrival", "departure" },
                new object[] { 12, 30, 1, 129, 9, 10 });
            JobTestSupport.WriteDbf(F("ptlink"), new[] { "homeZoneId", "personId", "tourId" }, new object[] { 1, 11, 30 });
            JobTestSupport.WriteDbf(F("fjtours"), new[] { "person1Id", "tourId", "homeZoneId" }, new object[] { 11, 30, 1 });
            // 22's day: one tour from slot 8 to slot 28
            JobTestSupport.WriteDbf(F("fjsched"), new[] { "homeZoneId", "personId", "slotsArriv", "slotsDeprt", "slotsUsed" },
                new object[] { 2, 22, 1 << 8, 1 << 28, ((1 << 21) - 1) << 8 });
            return dir;
        }

        private class Table
        {
            public IList<string> Names;
            public List<IList> Rows;

            public int[][] Select(params string[] columns)
            {
                return Rows.Select(r => columns.Select(c => Convert.ToInt32(r[Names.IndexOf(c)])).ToArray()).ToArray();
            }

            public double[] Doubles(string column)
            {
                return Rows.Select(r => Convert.ToDouble(r[Names.IndexOf(column)])).ToArray();
            }
        }

        private static Table Read(string path)
        {
            var dbf = JobTestSupport.ReadDbf(path);
            return new Table { Names = dbf.DataNames, Rows = dbf.AllData.Cast<IList>().ToList() };
        }

        /// <summary>
        /// The properties of two anonymous objects in one configuration.
        /// </summary>
        private static Dictionary<string, object> Merge(params object[] parts)
        {
            var result = new Dictionary<string, object>();
            foreach (var part in parts)
            {
                foreach (var property in part.GetType().GetProperties())
                {
                    result[property.Name] = property.GetValue(part);
                }
            }
            return result;
        }

        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-4;
            public int GetHashCode(double value) => 0;
        }
    }
}
