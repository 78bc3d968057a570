/*
 * Writes Python configuration scripts and DBF or CSV inputs into a fresh directory, builds
 * components from those scripts through RunnableComponentFactory, runs them, and reads the output
 * DBF files back as row lists. Setup puts ConfigPy into config.py and writes one script per
 * configuration name, each making the same call. SetupHouseholds layers the household, person,
 * zone and skim data on top. The destination tests attach a separately built logsum component to
 * TourDestinationChoiceFullyJoint before running it, then inspect the logsum's data references to
 * see what the last tour fed it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Data;
using ModelComponent;
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;
using Xunit;

namespace ModelComponent.Tests
{
    /// <summary>
    /// PreFJTDataAssembly, FullyJointTour (generation and participation submodels) and
    /// TourDestinationChoiceFullyJoint with its logsum, built from Python configurations.
    /// Households: 10 = FTW + stay-at-home Child2 (one active); 20 = FTW, NWA, Child2 active +
    /// stay-at-home Child1; 30 = FTW + PTW; 50 = NWA, Senior, Child3; 40 = two inactive seniors.
    /// </summary>
    public class FullyJointTourTests
    {
        /// <summary>
        /// dbf gives columns as numeric fields with no decimals, width 16 for names starting with
        /// 'slots' and 10 for the rest, so the slot bit masks get the wider field. In generation
        /// the coefficient map copies the 14 GI columns into slots 0 to 13 and the 6 GD columns
        /// into slots 14 to 19, filling all 20 coefficients. In participation every durable
        /// coefficient is zero, so only the constant on alternative 1 decides: 30 makes joining
        /// near certain and -30 near impossible. In tdc, cell(i) puts 1.0 at row i // 4, column i %
        /// 4, so cell 10 is row 2, column 2.
        /// </summary>
        private const string ConfigPy = @"
import json, os
def dbf(name, file, cols=None):
    e = {'name': name, 'type': 'dbf', 'file': os.path.abspath(file)}
    if cols: e['columns'] = [[c, 'N', 16 if c.startswith('slots') else 10, 0] for c in cols]
    return e
def mem(name, t, cols, values=None):
    e = {'name': name, 'type': 'memory', 'dataType': t, 'columns': cols}
    if values is not None: e['values'] = values
    return e
def save(name, cfg): json.dump(cfg, open(name + '.json', 'w'))
def prefjt():
    save('prefjt', {'instantiationType': 'DataAssemblyComponent', 'modelComponentName': 'PreFJTDataAssembly', 'dataReferences': [
        dbf('TodToursDAPFirst', 'tours1.dbf'), dbf('TodToursDAPSecond', 'tours2.dbf'), dbf('SchoolEscortTours', 'escort.dbf'), dbf('DAP', 'dap.dbf'),
        dbf('PersonModeledData', 'personmodeled.dbf')]})
GI = ['noCarsInHh', 'workersGTcars', 'hhSizeEqualsTwo', 'nochildreninHh', 'oneAdultinHh', 'gt2AdultsinHH', 'All_Adults_MND', 'gt1Child_NoPrevTour',
      'gt1Adult_NoPrevTour', 'gt1HhMember_NoPrevTour', 'xchildrenInHH', 'xchildren_MND', 'total_DAP', 'noPrevTour']
GD = ['maxWinChildren', 'maxWinAdults', 'maxWinHH', 'maxWinHHInc', 'maxWinHHInc4', 'maxWinMixAdltChld']
def generation():  # always one meal tour
    save('gen', {'modelComponentName': 'FullyJointTourSubmodelGeneration', 'randomSeed': 3, 'segmentDefinitions': [], 'dataReferences': [
        mem('HouseholdBaseData', 'int', ['hhid', 'hhinc5s', 'hhsize', 'hftw', 'hptw', 'hsen', 'hstud', 'hnwa']), mem('PersonBaseData', 'int', ['personId', 'ptypeDAP']),
        mem('HouseholdModeledData', 'int', ['nCars']), mem('PersonModeledData', 'double', ['dapid', 'tourCount', 'slotsArriv', 'slotsDeprt', 'slotsUsed']),
        mem('Zones', 'double', ['mix_dens']), mem('DerivedValues', 'int', GI), mem('DerivedDoubleValues', 'double', GD)],
        'altIntrinsicValues': [1], 'altSpecificConsts': [0.0], 'durableCoeffs': [[0.1] * 20],
        'durableCoeffMap': {'DerivedValues': [[0, 0, 14]], 'DerivedDoubleValues': [[0, 14, 6]]}, 'transientCoeffs': [[0.0]]})
RES = ['nOtherChild1Candidates', 'nChild1_onTour', 'xChild1_onTour', 'nNWA_onTour', 'nSen_onTour', 'nChild2_onTour', 'nChild3_onTour', 'nPTW_onTour',
       'nFTW_onTour', 'nStud_onTour', 'xChild1_NoAdultsOnTour', 'nAdultsLeft_xChild1_NoAdultsOnTour', 'OnlyNonMandOnTour', 'OnlyMandOnTour', 'jointTourSizeRatio',
       'logMaxTimeAssumingParticipating', 'logTimeWindowReductionAssumingParticipating', 'xChild23_NoAdultsOnTour', 'nAdultsLeft_xChild23_NoAdultsOnTour', 'xAdults_NoChildOnTour']
PARTS = [('FullTimeWorker', 'Mandatory'), ('NonWorkingAdult', 'Nonmandatory'), ('Child1', 'Nonmandatory'), ('Child2', 'Mandatory'), ('Senior', 'Nonmandatory'), ('Child3', 'Mandatory')]
def participation(i, join):  # join: constant of joining
    save('part%d' % i, {'modelComponentName': 'FullyJointTourSubmodelParticipation', 'randomSeed': 5, 'segmentDefinitions': [],
        'parameters': {'PersonType': PARTS[i][0], 'DAPType': PARTS[i][1]}, 'dataReferences': [
        mem('HouseholdBaseData', 'int', ['hhid', 'hhinc5s', 'hworkers']), mem('PersonBaseData', 'int', ['personId', 'ptypeDAP', 'gender']),
        mem('HouseholdModeledData', 'int', ['nCars']), mem('PersonModeledData', 'double', ['dapId', 'tourCount']),
        mem('DerivedValues', 'int', ['noCarsInHh', 'twoMand', 'workWStops', 'female', 'wkGTcarGt0', 'male']), mem('ModelResults', 'double', RES)],
        'altIntrinsicValues': [0, 1], 'altSpecificConsts': [0.0, join], 'durableCoeffs': [[0.0] * 20] * 2,
        'durableCoeffMap': {'ModelResults': [[0, 0, 20]]}, 'transientCoeffs': [[0.0], [0.0]]})
def fjt(join):
    generation()
    for i in range(len(PARTS)): participation(i, join)
    save('fjt', {'instantiationType': 'MultiModelComponent', 'modelComponentName': 'FullyJointTour', 'parameters': {'FirstAssignedTourId': 20},
        'subModels': dict([('FullyJointTourGeneration', 'gen.py')] + [('P%d' % i, 'part%d.py' % i) for i in range(len(PARTS))]), 'dataReferences': [
        dbf('HouseholdBaseData', 'households.dbf'), dbf('PersonBaseData', 'persons.dbf'), dbf('HouseholdModeledData', 'hhmodeled.dbf'),
        dbf('PersonModeledData', 'personmodeled.dbf'), dbf('Zones', 'zones.dbf'), dbf('OutputTours', 'fjtours.dbf'),
        dbf('OutputPersonTourLinkTable', 'fjlinks.dbf', ['persTourId', 'tourId', 'personId', 'homeZoneId', 'ptypeDAP', 'female', 'xC123_SAH']),
        dbf('OutputFJToursByHh', 'fjbyhh.dbf', ['hhId', 'hhinc5s', 'nFjToursHh', 'nMndHh', 'nNmdHh', 'nInactHh', 'nFjHhMixed', 'nFjHhMnd', 'nFjHhNmd', 'isEligible'])]})
HALF = ['nMeal', 'nPerBus', 'nSocial', 'nEscort', 'nSchEsc', 'nWork', 'nShop', 'nSchool', 'nUniver']
def logsum():  # drive alone, shared ride 2 and 3, walk
    hwy = [{'name': n, 'file': os.path.abspath('hwy.csv'), 'startTime': s, 'endTime': e} for n, s, e in [('AM', 7.0, 15.5), ('PM', 16.0, 6.5)]]
    save('logsum', {'modelComponentName': 'TourModeChoiceLogsumFullyJoint', 'logitType': 'NestedLogit', 'segmentDefinitions': [],
        'altNames': ['DA', 'SR2', 'SR3', 'Walk'], 'altIntrinsicValues': [1, 2, 3, 6], 'altSpecificConsts': [0.0, -0.5, -1.0, -1.0],
        'durableCoeffs': [[0.0] * 9] * 4, 'durableCoeffMap': {'DerivedDurableValues': [[0, 0, 9]]},
        'transientCoeffs': [[-0.3, -0.1, 0.0, 0.0]] * 3 + [[0.0, 0.0, -1.0, 0.0]],
        'nestList': [{'Id': 1, 'NestCoefficient': 1.0, 'Alternatives': [0, 1, 2, 3]}],
        'matrixReferences': hwy + [{'name': 'NonMotorized', 'file': os.path.abspath('nonmotorized.csv')}],
        'dataReferences': [dbf('Zones', 'zones.dbf'), mem('DerivedValues', 'double', ['RT Cost', 'Gen Time', 'RT Distance', 'mix_dens destination']),
            mem('DerivedDurableValues', 'double', ['mix_dens', 'stops', 'shopTour', 'mealTour', 'incLt50k', 'nCars', 'partySize3Plus', 'childrenOnly', 'adultsOnly']),
            mem('HouseholdBaseData', 'int', ['hhzon', 'hhinc5s']), mem('HouseholdModeledData', 'int', ['nCars']), mem('HouseholdPassData', 'int', ['mnPass', 'transPass']),
            mem('Tours', 'double', ['tourPurp', 'nAdults', 'nChildren', 'xFtwInTour', 'arrival', 'departure']), mem('HalfTour1', 'int', HALF), mem('HalfTour2', 'int', HALF)]})
def tdc():  # every tour a medium one in cell 10 (slots 26..29), three stops on each half, Meal/Shop/PerBus alike
    cell = lambda i: [[1.0 if 4 * r + c == i else 0.0 for c in range(4)] for r in range(4)]
    grid = lambda name, i: {'name': name, 'type': 'constantsGrid', 'dataType': 'double', 'values': cell(i)}
    loc = [1.0, -0.2] + [0.0] * 18
    save('tdc', {'modelComponentName': 'TourDestinationChoiceFullyJoint', 'randomSeed': 13, 'numberOfZones': 3,
        'parameters': {'tourPurposeIds': [264, 272, 288, 320], 'fullyJoint': True, 'sizeFunctionIsSegmented': False},
        'altIntrinsicValues': [1, 2, 3], 'altSpecificConsts': [0.0], 'durableCoeffs': [loc], 'transientCoeffs': [[0.0]],
        'sizeFunction': {'durableCoeffs': [1.0]}, 'sizeFunctionDurableCoeffMap': {'Zones': [[2, 0, 1]]},
        'matrixReferences': [{'name': 'TransitAccessMatrix', 'file': os.path.abspath('distance.csv')}, {'name': 'DistanceMatrixOD', 'file': os.path.abspath('distance.csv')}],
        'dataReferences': [dbf('HouseholdBaseData', 'households.dbf'), dbf('HouseholdModeledData', 'hhmodeled.dbf'), dbf('FullyJointTours', 'fjtours.dbf'),
            dbf('HouseholdPassModels', 'hhpass.dbf'), dbf('Zones', 'zones.dbf'), mem('DerivedValuesForSizeFn', 'int', ['compoundSegment']),
            {'name': 'DistributionByTourDuration', 'type': 'constant', 'dataType': 'double', 'columns': ['s', 'm', 'l'], 'values': [0.0, 1.0, 0.0]},
            grid('TimeOfDayArriveReturnDistributionShortTours', 0), grid('TimeOfDayArriveReturnDistributionMediumTours', 10), grid('TimeOfDayArriveReturnDistributionLongTours', 1),
            mem('StopsOnHalfTourDistribution', 'double', ['s0', 's1', 's2', 's3'], cell(15)),
            mem('StopPurposeDistribution', 'double', ['Work', 'Univer', 'School', 'Meal', 'Shop', 'PerBus', 'Social', 'Escort'], [[0, 0, 0, 1 / 3.0, 1 / 3.0, 1 / 3.0, 0, 0]] * 2),
            dbf('OutputFullyJointTourDestinations', 'fjdest.dbf', ['person1Id', 'tourId', 'tourPurp', 'hhId', 'homeZoneId', 'hhinc5s', 'destZoneId'])]})
";

        /// <summary>
        /// Codes written into the ptypeDAP and DAPId columns of the test rows; the tests match them
        /// only by value.
        /// </summary>
        private const int FTW = 7, PTW = 6, NWA = 4, Senior = 5, Child1 = 1, Child2 = 2, Child3 = 3;
        private const int WorkNoStops = 1, TwoWork = 3, School = 12, NonMandatory = 14, StayAtHome = 15, OutOfArea = 16;

        [Fact]
        public void PreFJTDataAssembly_WritesEachPersonsTourCountAndTheSlotsItsToursUse()
        {
            // Person 204 has no tour in any input file, which gives the all-zero row checked
            // below.
            string dir = Setup("prefjt()");
            var tour = new[] { "personId", "hhId", "homeZoneId", "tourPurp", "arrival:F", "departure:F" };
            JobTestSupport.WriteDbf(Path.Combine(dir, "dap.dbf"), new[] { "personId", "hhId", "homeZoneId", "DAPId" },
                new object[] { 201, 20, 1, WorkNoStops }, new object[] { 202, 20, 1, NonMandatory }, new object[] { 204, 20, 1, StayAtHome },
                new object[] { 301, 30, 2, TwoWork });
            JobTestSupport.WriteDbf(Path.Combine(dir, "tours1.dbf"), tour, new object[] { 201, 20, 1, 2, 8.0, 17.5 }, new object[] { 301, 30, 2, 2, 9.0, 13.0 });
            JobTestSupport.WriteDbf(Path.Combine(dir, "tours2.dbf"), tour, new object[] { 301, 30, 2, 2, 14.0, 18.0 });
            // 202's school escort fits; 201's collides with its work tour; 202's plain escort is no school escort
            JobTestSupport.WriteDbf(Path.Combine(dir, "escort.dbf"), tour, new object[] { 202, 20, 1, 129, 7.5, 8.5 },
                new object[] { 201, 20, 1, 129, 16.5, 17.0 }, new object[] { 202, 20, 1, 128, 15.0, 15.5 });

            // The run updates personmodeled.dbf in place, adding tour counts and slot masks to the
            // rows written above.
            Build(dir, "prefjt").Run();

            // personId, tourCount, slotsUsed, slotsArriv, slotsDeprt (slot 0 = 03:00, so 08:00 = slot 10)
            var rows = Read(dir, "personmodeled").Select(r => new[] { 0, 4, 5, 6, 7 }.Select(c => Convert.ToInt64(r[c])).ToArray()).ToList();
            // Tour 8.0 to 17.5 maps to slots 10 and 29, so every bit from 10 to 29 is used. The
            // escort at 16.5 to 17.0 falls inside that span, so the count stays 1.
            Assert.Equal(new long[] { 201, 1, Slots(10, 29), 1L << 10, 1L << 29 }, rows[0]);
            // Only the school escort (129) counts for 202: 7.5 maps to slot 9 and 8.5 to slot 11.
            // The plain escort (128) adds nothing.
            Assert.Equal(new long[] { 202, 1, Slots(9, 11), 1L << 9, 1L << 11 }, rows[1]);
            Assert.Equal(new long[] { 204, 0, 0, 0, 0 }, rows[2]);
            // The two tours give slots 12 to 20 and 22 to 30. The masks are OR-ed together, and
            // the arrival and departure masks each carry two bits.
            Assert.Equal(new long[] { 301, 2, Slots(12, 20) | Slots(22, 30), 1L << 12 | 1L << 22, 1L << 20 | 1L << 30 }, rows[3]);
        }

        [Fact]
        public void FullyJointTour_WritesToursWithTheirPartiesAndASummaryRowPerHousehold()
        {
            // A join constant of 30 lets the party test show the order in which members are asked.
            string dir = SetupHouseholds("fjt(30.0)");   // everyone asked joins

            Build(dir, "fjt").Run();

            var tours = Read(dir, "fjtours");
            var links = Read(dir, "fjlinks");
            // households 10 and 40 have fewer than two active members; the party is asked in the
            // participation order (Child1, NWA, Senior, Child2, Child3, PTW, FTW)
            Assert.Equal(new[] { 20, 30, 50 }, tours.Select(t => Convert.ToInt32(t[3])));
            // Column 2 holds the purpose code, and every generated tour carries the meal purpose
            // combined with the fully joint flag.
            Assert.All(tours, t => Assert.Equal((int)(OutingPurposes.Meal | OutingPurposes.FullyJointNMT), Convert.ToInt32(t[2])));
            // The party lists follow link-row order, which mirrors the participation order rather
            // than person ids; 201, the FTW, comes last in household 20.
            Assert.Equal(new[] { "202 203 201", "302 301", "501 502 503" }, tours.Select(t => string.Join(" ", Party(links, t).Select(l => Convert.ToInt32(l[2])))));
            AssertPartiesMatchTheirLinkRows(tours, links);
            // Only household 20's three link rows are flagged, because its Child1 member, 204,
            // stays at home.
            Assert.Equal(new[] { 1, 1, 1, 0, 0, 0, 0, 0 }, links.Select(l => Convert.ToInt32(l[6])));   // xC123_SAH: household 20 has a child at home
            // Keyed by hhId; Skip(2) drops hhId and hhinc5s so each array lines up with the column
            // list below.
            var summary = Read(dir, "fjbyhh").ToDictionary(r => Convert.ToInt32(r[0]), r => r.Cast<object>().Skip(2).Select(Convert.ToInt32).ToArray());
            // nFjToursHh, nMndHh, nNmdHh, nInactHh, nFjHhMixed, nFjHhMnd, nFjHhNmd, isEligible
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 0, 0, 0 }, summary[10]);
            // Household 20 has two mandatory members (201, 203), one nonmandatory (202) and one
            // inactive (204). Its single tour mixes those kinds.
            Assert.Equal(new[] { 1, 2, 1, 1, 1, 0, 0, 1 }, summary[20]);
            Assert.Equal(new[] { 0, 0, 0, 2, 0, 0, 0, 0 }, summary[40]);
        }

        [Fact]
        public void FullyJointTour_ATourNeedsTwoMembers_SoWhenNobodyJoinsOnlyTheHouseholdOfTwoActiveGoes()
        {
            string dir = SetupHouseholds("fjt(-30.0)");   // nobody asked joins

            Build(dir, "fjt").Run();

            // household 30's two active members go together without being asked; 20 and 50 find
            // no party of two in any retry, so they get neither a tour nor a summary row
            var tours = Read(dir, "fjtours");
            // Household 30 has exactly two active members, so its party forms even though the join
            // constant is -30.
            Assert.Equal(new[] { "302 301" }, tours.Select(t => string.Join(" ", Party(Read(dir, "fjlinks"), t).Select(l => Convert.ToInt32(l[2])))));
            // Summary rows appear in the order 10, 30, 40; households 20 and 50 have none.
            Assert.Equal(new[] { 10, 30, 40 }, Read(dir, "fjbyhh").Select(r => Convert.ToInt32(r[0])));
        }

        [Fact]
        public void TourDestinationChoiceFullyJoint_ChoosesAZoneForEachFullyJointTourWithTheLogsumOfItsSimulatedDay()
        {
            string dir = SetupHouseholds("logsum(); tdc()");
            // Fields follow RunDestinations: person1Id, tourId, tourPurp, hhId, homeZoneId,
            // nAdults, nChildren, xFtwInTour.
            var tdc = RunDestinations(dir, new object[] { 202, 20, 264, 20, 1, 2, 1, 1 },
                new object[] { 101, 30, 2, 10, 1, 1, 0, 1 },   // a work tour: not fully joint
                new object[] { 302, 20, 320, 30, 2, 2, 0, 1 });

            var destinations = Read(dir, "fjdest");
            // The sixth value is hhinc5s from households.dbf: 3 for household 20 and 4 for
            // household 30. The work tour of household 30 is absent.
            Assert.Equal(new[] { "202 20 264 20 1 3", "302 20 320 30 2 4" }, destinations.Select(r => string.Join(" ", r.Cast<object>().Take(6))));
            // Three zones are configured, so every chosen zone id must fall between 1 and 3.
            Assert.All(destinations, r => Assert.InRange(Convert.ToInt32(r[6]), 1, 3));
            // The logsum got the last tour's simulated day: arrival and departure as clock hours
            // (slots 26 and 29), and three stops on each half tour, each with its own purpose.
            var logsum = tdc.TourModeChoiceLogsum.DataReferences;
            // Columns 4 and 5 of the logsum's Tours row are arrival and departure. Slots 26 and 29
            // come back as 16.0 and 17.5, half an hour per slot counted from 03:00.
            Assert.Equal(new[] { 16.0, 17.5 }, ((double[])logsum["Tours"].AllData[0]).Skip(4));
            var halves = new[] { "HalfTour1", "HalfTour2" }.Select(h => (int[])logsum[h].AllData[0]).ToList();
            // Cell 15 of the stops distribution is row 3, column 3, which forces three stops on
            // each half.
            Assert.All(halves, h => Assert.Equal(3, h.Sum()));
            // Meal, Shop and PerBus are drawn with equal weight, so at least one half must spread
            // its stops over two or more purposes.
            Assert.Contains(halves, h => h.Count(n => n > 0) > 1);
        }

        /// <summary>
        /// Short and medium tours half each, each with two cells of its grid half each: every
        /// pair of arrival and departure slots comes out.
        /// </summary>
        [Fact]
        public void TourDestinationChoiceFullyJoint_DrawsTheTimeOfDayCellApartFromTheDurationType()
        {
            // The patch splits the duration draw evenly between short and medium tours. It then
            // splits the short grid over row 0, columns 0 and 1, and the medium grid over row 2,
            // columns 2 and 3. That leaves four equally likely arrival and departure cells.
            string dir = SetupHouseholds(@"logsum(); tdc()
c = json.load(open('tdc.json'))
for r in c['dataReferences']:
    if r['name'] == 'DistributionByTourDuration': r['values'] = [0.5, 0.5, 0.0]
    if r['name'].endswith('ShortTours'): r['values'][0][:2] = [0.5, 0.5]
    if r['name'].endswith('MediumTours'): r['values'][2][2:] = [0.5, 0.5]
save('tdc', c)");
            // One fully joint tour is enough, because the draws below call the simulation
            // directly.
            var tdc = RunDestinations(dir, new object[] { 202, 20, 264, 20, 1, 2, 1, 1 });

            // Each of the four pairs has a chance of one in four per draw, so 200 draws leave
            // almost no chance that one of them is missing.
            var pairs = Enumerable.Range(0, 200).Select(i =>
            {
                // Each draw passes its loop index i as the third argument, so the 200 calls get
                // different values.
                tdc.SimulateArrivalAndDepatureTourPeriods(out double arrival, out double departure, i);
                return arrival + "-" + departure;
            });
            // The short cells give 8-8 and 10-11, and the medium cells give 26-29 and 28-32. The
            // string sort places 8-8 last.
            Assert.Equal(new[] { "10-11", "26-29", "28-32", "8-8" }, pairs.Distinct().OrderBy(p => p));
        }

        /// <summary>Runs TourDestinationChoiceFullyJoint, with its logsum, on these tours.</summary>
        private static TourDestinationChoiceFullyJoint RunDestinations(string dir, params object[][] tours)
        {
            // Overwrites the fjtours.dbf written by SetupHouseholds, so only the given tours are
            // scored.
            JobTestSupport.WriteDbf(Path.Combine(dir, "fjtours.dbf"), new[] { "person1Id", "tourId", "tourPurp", "hhId", "homeZoneId", "nAdults", "nChildren", "xFtwInTour" }, tours);
            var factory = new RunnableComponentFactory(new PythonManager());
            var tdc = (TourDestinationChoiceFullyJoint)factory.CreateRunnableComponent(Path.Combine(dir, "tdc.py"), dir);
            // The logsum component is built from its own script and must be attached before Run,
            // since destination choice needs it.
            tdc.TourModeChoiceLogsum = (TourModeChoiceLogit)factory.CreateRunnableComponent(Path.Combine(dir, "logsum.py"), dir);
            tdc.Run();
            return tdc;
        }

        /// <summary>
        /// Sets bits first through last inclusive. For example, Slots(12, 20) shifts (1 &lt;&lt; 9)
        /// - 1 = 511 left by 12.
        /// </summary>
        private static long Slots(int first, int last) => ((1L << (last - first + 1)) - 1) << first;

        /// <summary>The link rows of a tour (persTourId is the tour's person1Id).</summary>
        private static List<IList> Party(List<IList> links, IList tour)
        {
            // A link row belongs to a tour only when both persTourId and tourId match the tour's
            // first two columns.
            return links.Where(l => Convert.ToInt32(l[0]) == Convert.ToInt32(tour[0]) && Convert.ToInt32(l[1]) == Convert.ToInt32(tour[1])).ToList();
        }

        /// <summary>Each party has two members or more; partySize, nAdults and nChildren count its link rows.</summary>
        private static void AssertPartiesMatchTheirLinkRows(List<IList> tours, List<IList> links)
        {
            foreach (IList tour in tours)
            {
                var types = Party(links, tour).Select(l => (PersonType)Convert.ToInt32(l[4])).ToList();
                Assert.True(types.Count >= 2);
                // Tour columns 10, 5 and 6 are compared with the party's size and its adult and
                // child counts.
                Assert.Equal(new[] { types.Count, types.Count(t => t.IsAdult()), types.Count(t => t.IsChild()) }, new[] { 10, 5, 6 }.Select(c => Convert.ToInt32(tour[c])));
            }
            // The party sizes add up to the link count, so no link row is left outside every tour.
            Assert.Equal(links.Count, tours.Sum(t => Party(links, t).Count));
        }

        /// <summary>
        /// A fresh folder with config.py and one script per configuration name; every script makes
        /// the given call, which writes the configurations the run needs.
        /// </summary>
        private static string Setup(string call)
        {
            string dir = JobTestSupport.NewDirectory();
            File.WriteAllText(Path.Combine(dir, "config.py"), ConfigPy);
            // Every script makes the same call, so whichever script a component loads, all
            // configurations from that call are written.
            foreach (string name in new[] { "prefjt", "fjt", "gen", "part0", "part1", "part2", "part3", "part4", "part5", "logsum", "tdc" })
            {
                // The import gives the script the dbf, mem and save helpers and the configuration
                // functions from config.py.
                File.WriteAllText(Path.Combine(dir, name + ".py"), "from config import *\n" + call + "\n");
            }
            return dir;
        }

        /// <summary>Setup plus the five households (see the class summary), their zones and skims.</summary>
        private static string SetupHouseholds(string call)
        {
            string dir = Setup(call);
            Func<string, string> file = name => Path.Combine(dir, name);
            // The columns after hhsize count each person kind in the household; they match the
            // persons rows below.
            JobTestSupport.WriteDbf(file("households.dbf"), new[] { "hhid", "hhzon", "hhinc5s", "hchild1", "hchild3", "hworkers", "hhsize", "hftw", "hptw", "hsen", "hstud", "hnwa" },
                new object[] { 10, 1, 2, 0, 0, 1, 2, 1, 0, 0, 0, 0 }, new object[] { 20, 1, 3, 1, 0, 1, 4, 1, 0, 0, 0, 1 },
                new object[] { 30, 2, 4, 0, 0, 2, 2, 1, 1, 0, 0, 0 }, new object[] { 50, 2, 1, 0, 1, 0, 3, 0, 0, 1, 0, 1 },
                new object[] { 40, 3, 1, 0, 0, 0, 2, 0, 0, 2, 0, 0 });
            // Each row is personId, hhid, hhzon, person type and DAP code. hhid / 10 indexes the
            // income table.
            var persons = new[] { new[] { 101, 10, 1, FTW, WorkNoStops }, new[] { 102, 10, 1, Child2, StayAtHome },
                new[] { 201, 20, 1, FTW, WorkNoStops }, new[] { 202, 20, 1, NWA, NonMandatory }, new[] { 203, 20, 1, Child2, School }, new[] { 204, 20, 1, Child1, StayAtHome },
                new[] { 301, 30, 2, FTW, TwoWork }, new[] { 302, 30, 2, PTW, NonMandatory },
                new[] { 501, 50, 2, NWA, NonMandatory }, new[] { 502, 50, 2, Senior, NonMandatory }, new[] { 503, 50, 2, Child3, School },
                new[] { 401, 40, 3, Senior, StayAtHome }, new[] { 402, 40, 3, Senior, OutOfArea } };
            // Indexed by hhid / 10: household 10 gets 2, 20 gets 3, 30 gets 4, and 40 and 50 get
            // 1. Index 0 is never read.
            int[] income = { 0, 2, 3, 4, 1, 1 };
            JobTestSupport.WriteDbf(file("persons.dbf"), new[] { "personId", "hhid", "hhzon", "hhinc5s", "ptypeDAP", "gender" },
                persons.Select(p => new object[] { p[0], p[1], p[2], income[p[1] / 10], p[3], 1 + p[0] % 2 }).ToArray());
            // Tour counts and slot masks start at zero, as if no tours were assigned yet.
            JobTestSupport.WriteDbf(file("personmodeled.dbf"), new[] { "personId", "hhId", "homeZoneId", "DAPId", "tourCount", "slotsUsed", "slotsArriv", "slotsDeprt" },
                persons.Select(p => new object[] { p[0], p[1], p[2], p[4], 0, 0, 0, 0 }).ToArray());
            JobTestSupport.WriteDbf(file("hhmodeled.dbf"), new[] { "hhid", "homeZoneId", "nCars" },
                new object[] { 10, 1, 1 }, new object[] { 20, 1, 1 }, new object[] { 30, 2, 2 }, new object[] { 50, 2, 0 }, new object[] { 40, 3, 1 });
            JobTestSupport.WriteDbf(file("hhpass.dbf"), new[] { "hhzon", "hhId", "mnPass", "transPass" },
                new object[] { 1, 10, 0, 0 }, new object[] { 1, 20, 1, 0 }, new object[] { 2, 30, 0, 1 }, new object[] { 2, 50, 0, 0 }, new object[] { 3, 40, 0, 0 });
            JobTestSupport.WriteDbf(file("zones.dbf"), new[] { "zoneId", "mix_dens:F", "ret_emp", "tw_acc", "term_time:F", "park_cost:F", "population", "tot_emp", "area:F", "district" },
                new object[] { 1, 5.0, 100, 1, 1.0, 0.0, 500, 300, 1.0, 1 }, new object[] { 2, 2.0, 300, 0, 1.0, 50.0, 200, 600, 2.0, 1 },
                new object[] { 3, 1.0, 200, 1, 2.0, 0.0, 100, 100, 3.0, 2 });
            // Within a zone the distance is 0.5; otherwise it is 3 per step in zone number, so
            // zone 1 to zone 3 is 6.0.
            Func<int, int, double> distance = (o, d) => o == d ? 0.5 : 3.0 * Math.Abs(o - d);
            // lnrtdist is log(2 × distance), which is 0 within a zone because 2 × 0.5 = 1.
            JobTestSupport.WriteMatrix(file("distance.csv"), 3, new[] { "dapdist", "lnrtdist" }, (o, d) => new[] { distance(o, d), Math.Log(2 * distance(o, d)) });
            JobTestSupport.WriteMatrix(file("nonmotorized.csv"), 3, new[] { "WALKDIST", "BIKEDIST" }, (o, d) => new[] { distance(o, d), distance(o, d) });
            var highway = new[] { "daptime", "dantime", "a2ptime", "a2ntime", "a3ptime", "a3ntime", "dapdist", "a2pdist", "a3pdist", "daptoll", "dantoll", "a2ptoll", "a2ntoll", "a3ptoll", "a3ntoll" };
            // Time cores are 2 + 2 × distance, distance cores equal the distance, and all tolls
            // are 0. For zone 1 to zone 2 that gives time 8 and distance 3.
            JobTestSupport.WriteMatrix(file("hwy.csv"), 3, highway, (o, d) => highway.Select(core => core.Contains("time") ? 2 + 2 * distance(o, d) : core.Contains("dist") ? distance(o, d) : 0.0).ToArray());
            return dir;
        }

        private static IRunnableComponent Build(string dir, string name)
        {
            // Each call uses a new factory and PythonManager, so components built for different
            // tests share no factory state.
            return new RunnableComponentFactory(new PythonManager()).CreateRunnableComponent(Path.Combine(dir, name + ".py"), dir);
        }

        private static List<IList> Read(string dir, string name)
        {
            // Each output row comes back as an IList, and the tests read its fields by column
            // position.
            return JobTestSupport.ReadDbf(Path.Combine(dir, name + ".dbf")).AllData.Cast<IList>().ToList();
        }
    }
}
