/*
 * Runs the school escorting component end to end on a two-household example and checks the three
 * tables it writes. Run writes the person and tour dbf inputs, a distance CSV and a JSON
 * configuration into a fresh temporary folder. It builds the component through
 * SchoolEscortComponentFactory, validates and runs it, then reads each output dbf back into a
 * Table. The tests pass different alternative constants and worker arrival times and compare
 * selected columns of those tables as integer rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Data;
using ModelComponent;
using ModelFramework;
using Newtonsoft.Json;
using Xunit;

namespace ModelComponent.Tests
{
    public class SchoolEscortingTests
    {
        /// <summary>
        /// Person ids used both in the input rows and in the expected output rows.
        /// </summary>
        private const int Worker = 11, Carer = 13, Child = 12, OtherAdult = 21;

        /// <summary>
        /// Household 1 (zone 1): a full-time worker (work 9-17 in zone 2), a non-working adult and a
        /// child at school in zone 2 from 8 to 15. Household 2 (zone 2): a worker and no school tour.
        /// The constants make the worker take the child to school on the way to work and the
        /// non-working adult fetch the child on a new escort tour.
        /// </summary>
        [Fact]
        public void EscortsTheChildAndWritesTheTablesTheReadersRead()
        {
            // Every coefficient is zero, so only the constants separate the alternatives; here the
            // sixth of the nine pair constants alone is 20.
            var tables = Run(new double[] { 0, 0, 0, 0, 0, 20, 0, 0, 0 }, workerArrival: 9);

            var tours = tables["MandatoryAndSchoolEscortTours"];
            Assert.Equal(new[] { "personId", "hhId", "persTourId", "tourPurp", "arrival", "departure", "homeZoneId", "destZoneId",
                "noStopTour", "esPrsOutId", "esTrOutId", "esPrsInId", "esTrInId", "nEscOut", "nEscIn" }, tours.Names);
            // person, tour, purpose, arrival, departure, destination, esPrsOutId, esTrOutId, esPrsInId, esTrInId, nEscOut, nEscIn
            Assert.Equal(new[]
            {
                new[] { Worker, 1, 2, 9, 17, 2, Child, 1, 0, 0, 1, 0 },
                new[] { Child, 1, 1, 8, 15, 2, Worker, 1, Carer, 101, 0, 0 },
                new[] { Carer, 101, 129, 15, 15, 2, 0, 0, Child, 1, 0, 1 },
                new[] { OtherAdult, 1, 2, 9, 17, 1, 0, 0, 0, 0, 0, 0 },
            }, tours.Select("personId", "persTourId", "tourPurp", "arrival", "departure", "destZoneId",
                "esPrsOutId", "esTrOutId", "esPrsInId", "esTrInId", "nEscOut", "nEscIn"));

            var escortTours = tables["SchoolEscortTours"];
            Assert.Equal(new[] { "personId", "persTourId", "homeZoneId", "tourPurp", "arrival", "departure", "nEscOut", "nEscIn" }, escortTours.Names);
            // Only the new carer tour appears here; the worker's existing work tour carries its
            // escort in the combined table instead.
            Assert.Equal(new[] { new[] { Carer, 101, 1, 129, 15, 15, 0, 1 } }, escortTours.Select(escortTours.Names.ToArray()));

            var stops = tables["SchoolEscortStops"];
            Assert.Equal(new[] { "hhzon", "hhinc5s", "hhid", "personId", "personType", "tourId", "tourPurpose", "stopId",
                "halfTour", "purpose", "destZone", "time", "distance" }, stops.Names);
            // the worker's stop at school (zone 2) at 8 on the way out, 3 miles from home
            Assert.Equal(new[] { new[] { 1, 3, 1, Worker, 7, 1, 2, 1, 1, 129, 2, 8, 3 } }, stops.Select(stops.Names.ToArray()));
        }

        /// <summary>
        /// An adult who is at work when school starts and ends cannot escort, however strongly the
        /// constants favour the alternatives where he does.
        /// </summary>
        [Fact]
        public void AnAdultAtWorkDuringSchoolDoesNotEscort()
        {
            // The constants favour several alternatives. With arrival 7 the worker is already at
            // work when school starts at 8 and still there at 15.
            var tables = Run(new double[] { 0, 20, 0, 20, 20, 20, 0, 20, 0 }, workerArrival: 7);

            // Single also asserts that the child has exactly one tour in the output.
            int[] childTour = tables["MandatoryAndSchoolEscortTours"].Select("personId", "esPrsOutId", "esPrsInId").Single(t => t[0] == Child);
            // Skip(1) drops the personId column, so only the outbound and inbound escort ids are
            // checked.
            Assert.DoesNotContain(Worker, childTour.Skip(1));
        }

        /// <summary>
        /// Output rows read back from a dbf, with column names kept in file order.
        /// </summary>
        private class Table
        {
            public List<string> Names;
            public List<IList> Rows;

            public int[][] Select(params string[] columns)
            {
                // Each requested column is looked up by name and converted to int, so the numeric
                // dbf values can be compared with int arrays.
                return Rows.Select(r => columns.Select(c => Convert.ToInt32(r[Names.IndexOf(c)])).ToArray()).ToArray();
            }
        }

        /// <summary>
        /// Writes the inputs and a configuration with three escort alternatives each way (none,
        /// first adult, second adult) and the given constants for the nine pairs, builds the
        /// component through SchoolEscortComponentFactory, runs it and reads the three tables.
        /// </summary>
        private static Dictionary<string, Table> Run(double[] constants, double workerArrival)
        {
            // A new Guid folder per call keeps test runs from sharing input or output files.
            string dir = Path.Combine(Path.GetTempPath(), "SchoolEscortingTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var factory = new DataReferenceFactory(null, null, null);

            WriteDbf(factory, Path.Combine(dir, "persons.dbf"), new[] { "personId", "hhId", "hhzon", "ptypeDAP", "hhinc5s" },
                new object[] { Worker, 1, 1, (int)PersonType.FullTimeWorker, 3 },
                new object[] { Child, 1, 1, (int)PersonType.Child2, 3 },
                new object[] { Carer, 1, 1, (int)PersonType.NonWorkingAdult, 3 },
                new object[] { OtherAdult, 2, 2, (int)PersonType.FullTimeWorker, 2 });
            string[] tourColumns = { "personId", "hhId", "persTourId", "tourPurp", "homeZoneId", "destZoneId", "noStopTour", "arrival", "departure" };
            WriteDbf(factory, Path.Combine(dir, "firstTours.dbf"), tourColumns,
                new object[] { Worker, 1, 1, (int)OutingPurposes.Work, 1, 2, 1, workerArrival, 17.0 },
                new object[] { Child, 1, 1, (int)OutingPurposes.School, 1, 2, 1, 8.0, 15.0 },
                new object[] { OtherAdult, 2, 1, (int)OutingPurposes.Work, 2, 1, 1, 9.0, 17.0 });
            // The second tours file has the same columns but no rows, so only first tours take
            // part.
            WriteDbf(factory, Path.Combine(dir, "secondTours.dbf"), tourColumns);
            // Zones 1 and 2 are 3 apart each way and 0.5 within a zone; the worker's escort stop
            // distance of 3 comes from the row "1,2,3".
            File.WriteAllText(Path.Combine(dir, "distance.csv"), "origin,destination,dapdist\n1,1,0.5\n1,2,3\n2,1,3\n2,2,0.5\n");

            string[] outputs = { "SchoolEscortTours", "MandatoryAndSchoolEscortTours", "SchoolEscortStops" };
            var dataReferences = new List<object>
            {
                new { name = "Persons", type = "dbf", file = Path.Combine(dir, "persons.dbf") },
                new { name = "FirstTours", type = "dbf", file = Path.Combine(dir, "firstTours.dbf") },
                new { name = "SecondTours", type = "dbf", file = Path.Combine(dir, "secondTours.dbf") },
            };
            // The output references name the files the component writes, and Run reopens those
            // same paths at the end.
            dataReferences.AddRange(outputs.Select(o => new { name = o, type = "dbf", file = Path.Combine(dir, o + ".dbf") }));
            var personType = new Dictionary<string, int[][]> { ["Persons"] = new[] { new[] { 3, 0, 1 } } };
            var income = new Dictionary<string, int[][]> { ["Persons"] = new[] { new[] { 4, 0, 1 } } };
            var configuration = new
            {
                modelComponentName = "SchoolEscorting",
                instantiationType = "SchoolEscortComponent",
                randomSeed = 5,
                altSpecificConsts = constants,
                outboundCoeffs = new[] { new[] { 0.0 }, new[] { 0.0 }, new[] { 0.0 } },
                outboundCoeffMap = personType,
                inboundCoeffs = new[] { new[] { 0.0 }, new[] { 0.0 }, new[] { 0.0 } },
                inboundCoeffMap = personType,
                outInCoeffs = Enumerable.Repeat(new[] { 0.0 }, 9).ToArray(),
                outInCoeffMap = income,
                parameters = new { FirstAssignedTourId = 101 },
                dataReferences,
                matrixReferences = new[] { new { name = "DistanceMatrixOD", file = Path.Combine(dir, "distance.csv") } },
            };
            string json = Path.Combine(dir, "schoolEscorting.json");
            // The anonymous configuration is serialized to JSON because CreateComponent takes a
            // file path.
            File.WriteAllText(json, JsonConvert.SerializeObject(configuration));

            var componentFactory = new SchoolEscortComponentFactory(new DBMapper(), new ModelFramework.JsonSerializer(),
                new MonteCarlo(new ReproducibleRandom(1)), new Utils.Utils());
            var component = componentFactory.CreateComponent(json);
            Assert.IsType<SchoolEscorting>(component);
            Assert.Null(((SchoolEscorting)component).Validate());
            // Validate must return null and Run must return 0 before any output is read.
            Assert.Equal(0, component.Run());

            return outputs.ToDictionary(o => o, o =>
            {
                // Each output is opened through the same DataReferenceFactory that wrote the
                // inputs.
                var output = factory.CreateDataReference(new Dictionary<string, object> { ["name"] = o, ["type"] = "dbf", ["file"] = Path.Combine(dir, o + ".dbf") });
                return new Table { Names = output.DataNames.ToList(), Rows = output.AllData.Cast<IList>().ToList() };
            });
        }

        private static void WriteDbf(DataReferenceFactory factory, string file, string[] columns, params object[][] rows)
        {
            // Every column gets the same numeric definition, so ids, purposes and times are all
            // stored as numbers.
            var specs = columns.Select(c => new DbfDataReference.ColumnDefinition(c, DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 1)).ToList();
            var dbf = (DbfDataReference)factory.CreateDataReference(new Dictionary<string, object> { ["name"] = "input", ["type"] = "dbf", ["file"] = file });
            // The file is opened with the column specs before records are written, and closed
            // after the last record so it can be reopened for reading.
            dbf.OpenFileForWriting(specs);
            foreach (object[] row in rows)
            {
                dbf.WriteRecord(row);
            }
            dbf.CloseFile();
        }
    }
}
