/*
 * Runs the DailyActivityPattern multi-model component end to end from Python configuration
 * scripts. Each test writes Persons.dbf and scripts that dump JSON configurations, builds the
 * component from dap.py, runs it and reads the output DBF tables. The parent picks a submodel by
 * each person's ptypeDAP, each submodel chooses a pattern from its alternatives, and the chosen
 * patterns produce first and second tour rows. One-member alternative sets or dominant utilities
 * make the outcomes certain despite the random draws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Data;
using ModelComponent;
using ModelFramework;
using Xunit;

namespace ModelComponent.Tests
{
    public class DailyActivityPatternTests
    {
        /// <summary>
        /// Python: sub(script, component, alternatives, ascs, nDerived, {(alt, derived column): coefficient})
        /// writes a DAP submodel configuration; dap(subModels) the parent's.
        /// </summary>
        private const string ConfigPy = @"
import json, os
PERSONS = ['hhinc5s', 'female', 'hchild1', 'hchild2', 'hchild3', 'age', 'hnwa', 'hsen', 'hptw', 'hftw', 'hstud', 'hadults', 'workzoneid', 'hhzon', 'hchildren', 'logRtToWk', 'hhsize']
COUNTS = ['n%s_%s' % (t, g) for t in ['C1', 'C2', 'C3', 'NWA', 'Sen', 'PTW', 'FTW'] for g in ['SAH', 'NMT', 'Ext', 'OOA', 'Mandatory']] + ['nC2_Sch']
def sub(script, component, alts, ascs, n, coeffs={}):
    refs = [{'name': 'Persons', 'type': 'memory', 'dataType': 'double', 'columns': PERSONS},
            {'name': 'SubmodelResults', 'type': 'memory', 'dataType': 'int', 'columns': COUNTS},
            {'name': 'DerivedResults', 'type': 'memory', 'dataType': 'double', 'columns': ['d%d' % j for j in range(n)]}]
    cfg = {'modelComponentName': component, 'randomSeed': 1, 'dataReferences': refs, 'altIntrinsicValues': alts,
           'altSpecificConsts': ascs, 'durableCoeffs': [[coeffs.get((a, j), 0.0) for j in range(n)] for a in range(len(alts))],
           'durableCoeffMap': {'DerivedResults': [[0, 0, n]]}, 'transientCoeffs': [[0.0] for a in alts],
           'transientCoeffMap': {'Persons': [[5, 0, 1]]}, 'nestList': [{'Id': 1, 'NestCoefficient': 1.0, 'Alternatives': list(range(len(alts)))}]}
    json.dump(cfg, open(script + '.json', 'w'))
def dap(subModels):
    refs = [{'name': n, 'type': 'dbf', 'file': os.path.abspath(n + '.dbf')} for n in ['Persons', 'OutputDAP', 'OutputFirstTours', 'OutputSecondTours']]
    json.dump({'instantiationType': 'MultiModelComponent', 'modelComponentName': 'DailyActivityPattern',
               'dataReferences': refs, 'subModels': subModels}, open('dap.json', 'w'))
";

        /// <summary>
        /// These are the ptypeDAP codes written into the Persons rows; no test configures a
        /// submodel for Senior.
        /// </summary>
        private const int FTW = 7, Child2 = 2, Senior = 5, AdultStudent = 8;

        [Fact]
        public void BuiltFromPythonConfiguration_ChoosesThePatternOfEachPersonWithTheSubmodelOfItsType()
        {
            // Person 3 is a Senior with no configured submodel. FTW has two alternatives with
            // equal constants, so the test checks only that the choice is 1 or 15.
            string dir = Setup(new[] {
                "dap({'FullTimeWorker': 'ftw.py', 'Child2': 'c2.py'})",
                "sub('ftw', 'DAPFullTimeWorker', [1, 15], [0.0, 0.0], 21)",
                "sub('c2', 'DAPChild2', [12], [0.0], 4)" },
                // personId, hhid, hhzon, ptypeDAP, female, workZoneId, schZoneId
                new[] { 1, 10, 1, FTW, 1, 2, -1 }, new[] { 2, 10, 1, Child2, 0, -1, 3 }, new[] { 3, 10, 1, Senior, 1, -1, -1 });

            var component = Build(dir);
            Assert.IsType<DailyActivityPattern>(component);
            component.Run();

            // Maps column 0 (personId) of OutputDAP to column 3, the chosen pattern.
            var dap = Read(dir, "OutputDAP").ToDictionary(r => Convert.ToInt32(r[0]), r => Convert.ToInt32(r[3]));
            Assert.Contains(dap[1], new[] { 1, 15 });
            Assert.Equal(12, dap[2]);   // OneSchoolTour, the only alternative
            Assert.Equal(0, dap[3]);    // no Senior submodel: None
            var schoolTour = Read(dir, "OutputFirstTours").Single(r => Convert.ToInt32(r[0]) == 2);
            // Child 2's school tour is persTourId 1 from home zone 1, and its destination is its
            // schZoneId, 3.
            Assert.Equal(new[] { 2, 10, 1, 1, 3, (int)OutingPurposes.School }, schoolTour.Cast<object>().Take(6).Select(Convert.ToInt32));
        }

        [Fact]
        public void EarlierChoicesOfTheHouseholdAreCountedIntoSubmodelResults()
        {
            // The full-time worker stays at home (15) when a child of the household has a mandatory
            // pattern (derived value 9), else works (1); the worker is listed before the child.
            string dir = Setup(new[] {
                "dap({'FullTimeWorker': 'ftw.py', 'Child2': 'c2.py'})",
                "sub('ftw', 'DAPFullTimeWorker', [1, 15], [0.0, -25.0], 21, {(1, 9): 50.0})",
                "sub('c2', 'DAPChild2', [12], [0.0], 4)" },
                new[] { 1, 10, 1, FTW, 1, 2, -1 }, new[] { 2, 10, 1, Child2, 0, -1, 3 }, new[] { 3, 20, 1, FTW, 1, 2, -1 });

            Build(dir).Run();

            var dap = Read(dir, "OutputDAP").ToDictionary(r => Convert.ToInt32(r[0]), r => Convert.ToInt32(r[3]));
            // Person 1 can get 15 only if −25 + 50·d9 beats 0, which needs derived value 9 above
            // 0.5 at the time it is modelled, so the child's pattern has already been counted.
            // Person 3's household 20 has no child, giving −25 and pattern 1.
            Assert.Equal(15, dap[1]);
            Assert.Equal(1, dap[3]);
        }

        [Fact]
        public void TwoTourPatternWritesTheWorkTourFirstAndTheUniversityTourSecond()
        {
            // The single alternative 6 forces the two-tour pattern, and workZoneId 3 becomes the
            // work tour's destination.
            string dir = Setup(new[] {
                "dap({'AdultStudent': 'stud.py'})",
                "sub('stud', 'DAPAdultStudent', [6], [0.0], 8)" },   // OneUniOneWorkTourNoStops
                new[] { 1, 10, 1, AdultStudent, 0, 3, -1 });

            Build(dir).Run();

            // personId, hhId, persTourId, homeZoneId, destZoneId (usual work zone; university chosen later), tourPurp
            Assert.Equal(new[] { 1, 10, 1, 1, 3, (int)OutingPurposes.Work }, Read(dir, "OutputFirstTours").Single().Cast<object>().Take(6).Select(Convert.ToInt32));
            Assert.Equal(new[] { 1, 10, 2, 1, -1, (int)OutingPurposes.University }, Read(dir, "OutputSecondTours").Single().Cast<object>().Take(6).Select(Convert.ToInt32));
        }

        /// <summary>
        /// A fresh folder with Persons.dbf and the configuration scripts: dap.py for the parent's
        /// call, and one per submodel call, named by its first argument.
        /// </summary>
        private static string Setup(string[] calls, params int[][] persons)
        {
            // A unique folder per call keeps tests from sharing configuration or output files.
            string dir = Path.Combine(Path.GetTempPath(), "dap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.py"), ConfigPy);
            foreach (string call in calls)
            {
                // The parent's script is always dap.py, which ConfigPy's dap() turns into
                // dap.json. A submodel script is named by the first quoted argument, so
                // "sub('ftw', ...)" becomes ftw.py.
                string script = call.StartsWith("dap(") ? "dap" : call.Split('\'')[1];
                // Each script imports ConfigPy's helpers and then makes its one call.
                File.WriteAllText(Path.Combine(dir, script + ".py"), "from config import *\n" + call + "\n");
            }
            // Every Persons column is numeric, with width 10 and no decimals, matching the integer
            // rows.
            var columns = new[] { "personId", "hhid", "hhzon", "ptypeDAP", "female", "workZoneId", "schZoneId" }
                .Select(n => new DbfDataReference.ColumnDefinition(n, DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0)).ToList();
            // Disposing the reference at the end of the using block ends the write before the
            // component reads the file.
            using (var input = new DbfDataReference("Persons", Path.Combine(dir, "Persons.dbf"), null))
            {
                input.OpenFileForWriting(columns);
                foreach (int[] person in persons)
                {
                    input.WriteRecord(person.Cast<object>().ToArray());
                }
            }
            return dir;
        }

        private static IRunnableComponent Build(string dir)
        {
            // Builds the component from dap.py with a PythonManager and passes the test folder,
            // where the scripts write their JSON and which dap()'s absolute DBF paths resolve
            // against.
            return new RunnableComponentFactory(new PythonManager()).CreateRunnableComponent(Path.Combine(dir, "dap.py"), dir);
        }

        private static List<IList> Read(string dir, string name)
        {
            // Opens a new reference on the named DBF in the folder and returns all its rows as
            // lists.
            return new DbfDataReference(name, Path.Combine(dir, name + ".dbf"), null).AllData.Cast<IList>().ToList();
        }
    }
}
