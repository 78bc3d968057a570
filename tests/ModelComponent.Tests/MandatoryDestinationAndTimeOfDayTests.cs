/*
 * Runs pre-time-of-day assembly, university destination choice and home-based, work-based and
 * joint tour time of day end to end. Each test calls Setup, which writes the ConfigPy helper
 * library, one Python script per call and shared four-zone zone and skim files into a fresh
 * directory. The test then writes its own DBF inputs with Dbf, builds a component from a script
 * through RunnableComponentFactory and checks the DBF output with Read and Value. Times are
 * compared as half-hour slots through Slot, and person schedules as 48-bit slot masks built with
 * Range.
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
    /// <summary>
    /// PreTODDataAssembly, TourDestinationChoiceUniversity (with SchoolLocationTourModeChoiceLogsum)
    /// and the home-based and work-based tour time of day, built from Python configurations.
    /// </summary>
    public class MandatoryDestinationAndTimeOfDayTests
    {
        /// <summary>
        /// Python helpers imported by each configuration script; save(name, cfg) writes name.json.
        /// Zones: zoneId, term_time, park_cost, mix_dens, ret_emp, population, tot_emp, area, district, univ_enr, zonetype.
        /// </summary>
        private const string ConfigPy = @"
import json, os
def save(name, cfg): json.dump(cfg, open(name + '.json', 'w'))
def dbf(name, file, cols=None):
    r = {'name': name, 'type': 'dbf', 'file': os.path.abspath(file + '.dbf')}
    if cols: r['columns'] = [[c, 'N', 10, 0] for c in cols]
    return r
def mem(name, cols, t='int', values=None):
    r = {'name': name, 'type': 'memory', 'dataType': t, 'columns': cols}
    if values: r['values'] = values
    return r
def highway(ntEnd=5.5):
    spans = [('am', 6.0, 9.5), ('md', 10.0, 15.0), ('pm', 15.5, 18.5), ('nt', 19.0, ntEnd)]
    return [{'name': 'Hw' + n, 'file': os.path.abspath('hw_' + n + '.csv'), 'startTime': s, 'endTime': e} for n, s, e in spans]
HALF = ['nMeal', 'nPerBus', 'nSocial', 'nEscort', 'nSchEsc', 'nWork', 'nShop', 'nSchool', 'nUniver']
def logsum():
    refs = [dbf('Zones', 'zones'), mem('DerivedDurableValues', ['incLt50k', 'agecat5', 'male', 'ageLT16', 'nMealht12', 'stopsExist', 'universityTour']),
            mem('HalfTour1', HALF), mem('HalfTour2', HALF), mem('HouseholdBaseData', ['hhzon', 'hhinc5s', 'hChild1', 'hChild2']),
            mem('HouseholdModeledData', ['nCars', 'noCarsInHh']), mem('HouseholdPassData', ['mnPass', 'transPass']),
            mem('Persons', ['gender', 'ptype2', 'age']), mem('Tours', ['tourPurp', 'arrival', 'departure', 'nEscOut', 'nEscIn'], 'double'),
            mem('DerivedValues', ['RT Cost', 'Gen Time', 'RT Distance'], 'double')]
    mats = [{'name': n, 'file': os.path.abspath('transit.csv')} for n in ['PeakWalkToTransit', 'PeakDriveToTransit', 'OffPeakWalkToTransit', 'OffPeakDriveToTransit']]
    save('logsum', {'modelComponentName': 'SchoolLocationTourModeChoiceLogsum', 'randomSeed': 3, 'numberOfZones': 4,
        'altNames': ['DA', 'SR2', 'SR3', 'TW', 'TD', 'WK', 'BK', 'SB'], 'altIntrinsicValues': list(range(1, 9)),
        'altSpecificConsts': [0.0, -1.0, -1.5, -1.0, -2.0, -0.5, -1.5, -3.0], 'durableCoeffs': [[0.1] * 7] * 8,
        'durableCoeffMap': {'DerivedDurableValues': [[0, 0, 7]]}, 'transientCoeffs': [[-0.05, -0.03, -0.01]] * 8,
        'logitType': 'NestedLogit', 'nestList': [{'Id': 1, 'NestCoefficient': 1.0, 'Alternatives': list(range(8))}],
        'segmentDefinitions': [], 'dataReferences': refs,
        'matrixReferences': mats + [{'name': 'NonMotorized', 'file': os.path.abspath('nonmot.csv')}] + highway()})
def tdc():
    # The home zone's zonetype picks the size terms: 0 university enrolment, 1 employment.
    refs = [dbf('FirstTours', 'firstTours'), dbf('SecondTours', 'secondTours'),
            dbf('OutputFirstTours', 'univFirst', ['personId', 'persTourId', 'destZoneId', 'homeZoneId']),
            dbf('OutputSecondTours', 'univSecond', ['personId', 'persTourId', 'destZoneId', 'homeZoneId']),
            mem('SimulatedTourArrDep', ['arrival', 'departure'], 'double'), mem('DerivedValueForHhSizeSegmentation', ['hhSizeLt3']),
            dbf('Zones', 'zones'), dbf('Households', 'households'), dbf('HouseholdPassModels', 'hhpass'), mem('HalfTour', HALF, 'double'),
            mem('TimeOfDayArriveReturnDistribution', list('abcd'), 'double', [[0, .2, .2, 0], [0, .2, .4, 0], [0] * 4, [0] * 4]),
            mem('ArrivalTimes', list('abcd'), 'double', [[7.5] * 4, [8.5] * 4, [11.0] * 4, [14.0] * 4]),
            mem('DepartureTimes', list('abcd'), 'double', [[12.0, 14.0, 17.0, 20.0]] * 4), dbf('OutputDestinationChoiceStats', 'univStats')]
    save('tdc', {'modelComponentName': 'TourDestinationChoiceUniversity', 'randomSeed': 11, 'numberOfZones': 4,
        'altNames': ['1', '2', '3', '4'], 'altIntrinsicValues': [1, 2, 3, 4],
        'durableCoeffs': [[0.5, -0.8, 8.0]], 'transientCoeffs': [[]], 'segmentDefinitions': [],
        'sizeFunction': {'durableCoeffs': [1.0, 0.0]}, 'sizeFunctionDurableCoeffMap': {'Zones': [[9, 0, 1], [6, 1, 1]]},
        'sizeFunctionSegmentDefinitions': [{'name': 'home', 'dataRef': 'Zones', 'column': 10,
            'segments': {'0': {'durableCoeffs': [[1.0, 0.0]]}, '1': {'durableCoeffs': [[0.0, 1.0]]}}}],
        'sizeFunctionSegmentCoeffMap': [{'name': 'home', 'durableMap': [0, 1]}],
        'parameters': {'tourPurposeIds': [4], 'fullyJoint': False, 'usesTransitAccessMatrix': False, 'locationSetIsSegmented': False,
                       'sizeFunctionIsSegmented': True, 'tourPurposeDescription': 'University'},
        'dataReferences': refs, 'matrixReferences': [{'name': 'DistanceMatrixOD', 'file': os.path.abspath('distance.csv')}]})
def pretod():
    cols = ['personId', 'hhId', 'persTourId', 'tourPurp', 'homeZoneId', 'destZoneId']
    dests = [dbf(p + n + 'TourDestinations', p + n) for p in ['University', 'Work'] for n in ['First', 'Second']] + [dbf('SchoolFirstTourDestinations', 'SchoolFirst')]
    save('pretod', {'instantiationType': 'DataAssemblyComponent', 'modelComponentName': 'PreTODDataAssembly',
        'dataReferences': [dbf('FirstTours', 'firstTours'), dbf('SecondTours', 'secondTours')] + dests
            + [dbf('OutputFirstTours', 'todFirst', cols + ['distH2Work']), dbf('OutputSecondTours', 'todSecond', cols + ['distH2Work'])]})
def profile(center, width): return [-((i - center) / width) ** 2 for i in range(48)]
def sub(name, component, tour, derived, asv, nDep, refs=[]):
    cfg = {'instantiationType': 'TimeOfDayComponent', 'modelComponentName': component, 'randomSeed': 5,
        'arrivalConsts': profile(10, 4), 'departureConsts': profile(28, 4), 'durationConsts': profile(18, 8),
        'arrivalPivot': 8.0, 'durationPivot': 9.0, 'congestionShifts': [-0.1] * 4, 'autoTotGenTimeCoeff': -0.02,
        'valueOfTime': [6.0, 8.0, 10.0, 12.0, 15.0], 'outOfVehicleWeight': 2.0,
        'shiftCoeffs': [[0.05, -0.1, 0.02]] * len(derived), 'shiftCoeffMap': {'DerivedTour': [[0, 0, len(derived)]]},
        'tourCoeffs': [[0.01] * (6 + nDep)] * len(derived), 'tourCoeffMap': {'DerivedTour': [[0, 0, len(derived)]]},
        'dataReferences': [mem('Tour', tour), mem('DerivedTour', derived, 'double'), mem('TourTypeFlags', ['f0', 'f1'])] + refs}
    if asv:
        cfg['dataReferences'].append(mem('AlternativeSpecificValues', asv, 'double'))
        cfg['derivedValueCoeffs'] = [[0.3] * len(asv)]
    save(name, cfg)
CHILD = ['childArrPeriod%d' % i for i in range(1, 6)] + ['childDepPeriod%d' % i for i in range(1, 6)]
CTYPES = ['cType%d' % i for i in range(1, 6)]
def work(): sub('work', 'TourTimeOfDaySubmodelWork', ['personId', 'tourPurp', 'personType', 'tourCount', 'age', 'male', 'destZoneId', 'hhinc5s', 'homeZoneId',
    'noStopTour', 'hhC1tour', 'hhC2tour', 'hhC3tour', 'hhC4tour', 'hhChildSah', 'adult1Kids'] + CTYPES,
    ['ftw', 'ptw', 'stud', 'sen', 'hiInc', 'loInc', 'isWrkwStop', 'xChild_SAH', 'adult1Kids', 'male', 'agelt35', 'multiTour'], ['highIncome', 'ftwInPeak', 'ftw9HrDay'] + CHILD, 4)
def school(): sub('school', 'TourTimeOfDaySubmodelSchoolUniversity', ['personId', 'tourPurp', 'personType', 'destZoneId', 'homeZoneId', 'tourCount', 'age', 'male',
    'hhinc5s', 'hhC1tour', 'hhC2tour', 'hhC3tour', 'hhC4tour', 'hhC5tour', 'hhChildSah', 'hchild2', 'hchild3'] + CTYPES,
    ['unipurpose', 'schoolpurpose', 'isftw', 'isptw', 'isas', 'xC123_SAH', 'male', 'agelt35', 'multiTour', 'child2'],
    ['arrPartUse', 'depPartUse'] + ['siblingArrPeriod%d+%d' % (i, i) for i in range(1, 6)] + ['siblingDepPeriod%d+%d' % (i, i) for i in range(1, 6)] + CHILD, 7)
def fj(): sub('fj', 'TourTimeOfDaySubmodelFullyJoint', ['person1Id', 'tourId', 'tourPurp', 'hhId', 'homeZoneId', 'hhinc5s', 'destZoneId'],
    ['xFtwOnTour', 'xPtwOnTour', 'xStudOnTour', 'xSenOnTour', 'xNwaOnTour', 'xFemaleOnTour', 'xC1OnTour', 'xC2OnTour', 'xC123SAH', 'noChildrenOnTour',
     'noAdultsOnTour', 'groupSize3', 'groupSizeGt4', 'mealTour', 'shopTour', 'perBusTour', 'socRecTour', 'onlyFemaleOnTour', 'onlyMaleOnTour'],
    ['sRecDuration3HrPlus', 'sRecLeaveAfter5', 'arrPartUse', 'depPartUse', 'mealDur30', 'mealDur1h', 'mealDur90', 'mealDur2h', 'shopDur30', 'shopDur1h',
     'shopDur90', 'shopDur2h', 'shopDuration3HrPlus', 'mealLeaveAfter5', 'pBusDur30', 'pBusDur1h', 'pBusDur90', 'pBusDur2h'], 4, [dbf('FullyJointTourLinkTable', 'fjLink')])
def wb(): sub('wb', 'TourTimeOfDaySubmodelWorkBased', ['personId', 'persTourId', 'tourPurp', 'hhId', 'homeZoneId', 'origZoneId', 'hhinc5s', 'destZoneId', 'parTourId'],
    ['isFtw', 'hiInc', 'loInc', 'agegt35', 'male', 'mealPurp', 'shopPurp', 'perBusPurp', 'socRecPurp', 'workPurp'], None, 4,
    [dbf('PersonBaseData', 'personBase'), dbf('HouseholdBaseData', 'hhBase'), dbf('HouseholdModeledData', 'hhModeled'),
     dbf('TODToursDAPFirst', 'parentFirst'), dbf('TODToursDAPSecond', 'parentSecond')])
def tod(component, subs, out, refs=[], ntEnd=5.5):
    save('tod', {'instantiationType': 'MultiModelComponent', 'modelComponentName': component, 'subModels': subs,
        'dataReferences': [dbf('Tours', 'tours'), dbf('OutputTours', 'todOut', out), dbf('Zones', 'zones')] + refs, 'matrixReferences': highway(ntEnd)})
def hb(subs, persons='InputPersons', ntEnd=5.5, ids=['personId', 'persTourId']):
    tod('TourTimeOfDayHomeBased', subs, ids + ['tourPurp', 'arrival', 'departure', 'duration'],
        [dbf(persons, 'persons'), dbf('OutputPersonDaySchedules', 'schedules', ['personId', 'homeZoneId', 'slotsArriv', 'slotsDeprt', 'slotsUsed'])], ntEnd)
";

        /// <summary>
        /// Tour purpose codes written into the tourPurp columns below; the destination
        /// configuration's tourPurposeIds [4] selects University.
        /// </summary>
        private const int Work = 2, University = 4, School = 1;
        /// <summary>
        /// Column layout of the destination files that PreTOD reads; it matches the output columns
        /// of the university destination configuration.
        /// </summary>
        private static readonly string[] DestinationColumns = { "personId", "persTourId", "destZoneId", "homeZoneId" };

        [Fact]
        public void PreTOD_FillsEachMissingDestinationFromTheDestinationFilesAndAddsTheWorkDistance()
        {
            // Only pretod.py is written; it refers to the two tour files and the five destination
            // files written below.
            string dir = Setup("pretod()");
            var tourColumns = new[] { "personId", "hhId", "persTourId", "tourPurp", "homeZoneId", "destZoneId" };
            // Three first tours have no destination (-1); 4011 already has zone 1 but also appears
            // in WorkFirst with a distance.
            Dbf(dir, "firstTours", tourColumns, new double[] { 1011, 101, 1, Work, 1, -1 }, new double[] { 1012, 101, 1, University, 1, -1 },
                new double[] { 1013, 101, 1, School, 1, -1 }, new double[] { 4011, 401, 1, Work, 4, 1 });
            Dbf(dir, "secondTours", tourColumns, new double[] { 2011, 201, 2, University, 2, -1 });
            // Each destination row carries the personId of one tour above, then persTourId,
            // destZoneId and homeZoneId.
            Dbf(dir, "UniversityFirst", DestinationColumns, new double[] { 1012, 1, 3, 1 });
            Dbf(dir, "UniversitySecond", DestinationColumns, new double[] { 2011, 2, 2, 2 });
            var workColumns = DestinationColumns.Concat(new[] { "distH2Work:F" }).ToArray();
            Dbf(dir, "WorkFirst", workColumns, new double[] { 1011, 1, 2, 1, 3.5 }, new double[] { 4011, 1, 1, 4, 9.25 });
            // Written with a header and no records, so no second tour can take a destination from
            // it.
            Dbf(dir, "WorkSecond", workColumns);
            Dbf(dir, "SchoolFirst", DestinationColumns, new double[] { 1013, 1, 1, 1 });

            var component = Build(dir, "pretod");
            Assert.IsType<PreTODDataAssembly>(component);
            Assert.Equal(0, component.Run());

            // destZoneId (column 5) and distH2Work (column 6)
            Assert.Equal(new[] { 2.0, 3.0, 1.0, 1.0 }, Read(dir, "todFirst").Select(r => Value(r, 5)));
            // Only work tours get a distance: 1011 takes 3.5 from WorkFirst, 4011 keeps its zone 1
            // and gets 9.25, and the university and school tours get 0.
            Assert.Equal(new[] { 3.5, 0.0, 0.0, 9.25 }, Read(dir, "todFirst").Select(r => Value(r, 6)));
            // The one second tour, 2011, takes zone 2 from UniversitySecond and, not being a work
            // tour, distance 0.
            Assert.Equal(new[] { 2011.0, 2.0, 0.0 }, Read(dir, "todSecond").Select(r => new[] { Value(r, 0), Value(r, 5), Value(r, 6) }).Single());
        }

        [Fact]
        public void UniversityDestinations_AreSizedByTheTourHomeZoneAndFavourOnlyTheTourOwnWorkZone()
        {
            // By the size function map, univ_enr (zone column 9) and tot_emp (column 6) are the
            // two size terms. Zone 3 has the only enrolment, 5000, so home zones 1 and 3 can only
            // size zone 3; zones 2 and 4, of zonetype 1, hold 2000 and 100 employees.
            string dir = Setup("logsum()", "tdc()");
            // Both files hold the four households 101 to 401 that the tour rows point to by hhId.
            Dbf(dir, "households", new[] { "hhId", "hhsize", "hhzon", "hhinc5s", "hChild1", "hChild2" },
                new double[] { 101, 3, 1, 2, 0, 1 }, new double[] { 201, 2, 2, 4, 0, 0 }, new double[] { 301, 1, 3, 1, 0, 0 }, new double[] { 401, 2, 4, 3, 0, 0 });
            Dbf(dir, "hhpass", new[] { "hhId", "hhzon", "mnPass", "transPass" },
                new double[] { 101, 1, 0, 1 }, new double[] { 201, 2, 1, 0 }, new double[] { 301, 3, 0, 0 }, new double[] { 401, 4, 0, 1 });
            var tourColumns = new[] { "personId", "hhId", "persTourId", "tourPurp", "personType", "cType1", "cType5", "age", "male", "workZoneId", "homeZoneId", "nCars", "noCarsInHh" };
            // Home zones 1 and 3 are of type 0, where only zone 3 has university enrolment; the last
            // student of the first file works in zone 1; the second-file students have no work zone.
            Dbf(dir, "firstTours", tourColumns, new double[] { 1012, 101, 1, University, 8, 0, 0, 5, 0, -1, 1, 1, 0 },
                new double[] { 1013, 101, 1, School, 2, 0, 0, 2, 1, -1, 1, 1, 0 }, new double[] { 3011, 301, 1, University, 8, 0, 0, 5, 0, -1, 3, 0, 1 },
                new double[] { 4012, 401, 1, University, 8, 0, 0, 5, 1, 1, 4, 1, 0 });
            // Both second tours start in home zone 2, of zonetype 1, where zone 1 has 200
            // employees against 2000 in zone 2 and 800 in zone 3.
            Dbf(dir, "secondTours", tourColumns, new double[] { 2011, 201, 2, University, 6, 0, 0, 7, 0, -1, 2, 2, 0 },
                new double[] { 2012, 201, 2, University, 8, 0, 0, 5, 1, -1, 2, 2, 0 });

            // One factory builds both components; the mode choice logsum model is attached through
            // ILogsumUser before Run.
            var factory = new RunnableComponentFactory(new PythonManager());
            var component = factory.CreateRunnableComponent(Path.Combine(dir, "tdc.py"), dir);
            Assert.IsType<TourDestinationChoiceUniversity>(component);
            ((ILogsumUser)component).TourModeChoiceLogsum = (TourModeChoiceLogit)factory.CreateRunnableComponent(Path.Combine(dir, "logsum.py"), dir);
            // The school tour 1013 has purpose 1, outside tourPurposeIds, so the assertion below
            // expects no output row for it.
            Assert.Equal(0, component.Run());

            // personId, destZoneId of the university tours only
            Assert.Equal(new[] { (1012, 3), (3011, 3), (4012, 1) }, Read(dir, "univFirst").Select(r => ((int)Value(r, 0), (int)Value(r, 2))));
            // Both second-file students get a row, and neither may land in zone 1, the work zone
            // of 4012 alone.
            var second = Read(dir, "univSecond");
            Assert.Equal(new[] { 2011.0, 2012.0 }, second.Select(r => Value(r, 0)));
            Assert.DoesNotContain(1.0, second.Select(r => Value(r, 2)));
        }

        [Fact]
        public void HomeBasedTimeOfDay_GivesEachTourASlotPairAndRecordsItInThePersonSchedule()
        {
            // Two submodels share the four tours below by purpose; persons.dbf is read as
            // InputPersons and schedules.dbf is written as the person day schedules.
            string dir = Setup("work()", "school()", "hb({'work': 'work.py', 'school': 'school.py'})");
            // Person 2011 has two tours that must not overlap; person 2012 has none but is in the
            // persons file.
            Dbf(dir, "tours", new[] { "personId", "hhId", "persTourId", "tourPurp", "personType", "cType2", "homeZoneId", "destZoneId", "hhinc5s", "tourCount" },
                new double[] { 1011, 101, 1, Work, 7, 0, 1, 2, 2, 1 }, new double[] { 1013, 101, 1, School, 2, 1, 1, 1, 2, 1 },
                new double[] { 2011, 201, 1, Work, 6, 0, 2, 3, 4, 2 }, new double[] { 2011, 201, 2, University, 6, 0, 2, 2, 4, 2 });
            Dbf(dir, "persons", new[] { "personId", "hhzon" }, new double[] { 1011, 1 }, new double[] { 1013, 1 }, new double[] { 2011, 2 }, new double[] { 2012, 2 });

            var component = Build(dir, "tod");
            Assert.IsType<TourTimeOfDayHomeBased>(component);
            Assert.Equal(0, component.Run());

            var tours = Read(dir, "todOut");
            // Output rows keep the input tour order: personId, persTourId, tourPurp, arrival,
            // departure, duration.
            Assert.Equal(new[] { 1011.0, 1013.0, 2011.0, 2011.0 }, tours.Select(r => Value(r, 0)));
            // Slot counts half-hours from 03:00: 8.5 gives (5.5·2 + 48) % 48 = 11 and 1.0 gives
            // 44, so a tour from 22.0 (slot 38) to 1.0 still has arr ≤ dep.
            var slots = tours.Select(r => (person: (int)Value(r, 0), arr: Slot(Value(r, 3)), dep: Slot(Value(r, 4)))).ToList();
            // Duration wraps midnight: arrival 22 and departure 1 give (1 − 22 + 24) % 24 = 3
            // hours.
            Assert.All(tours, r => Assert.Equal((Value(r, 4) - Value(r, 3) + 24) % 24, Value(r, 5)));
            Assert.All(slots, s => Assert.True(s.arr <= s.dep));
            // The second tour of 2011 shares at most one end slot with the first.
            Assert.True(slots[3].arr >= slots[2].dep || slots[3].dep <= slots[2].arr);

            // Schedule columns are personId, homeZoneId, then the arrival, departure and used slot
            // masks; there is one row per person of persons.dbf, 2012 included.
            var schedules = Read(dir, "schedules").ToDictionary(r => (int)Value(r, 0));
            Assert.Equal(new[] { 1011, 1013, 2011, 2012 }, schedules.Keys);
            foreach (var person in schedules.Keys)
            {
                var own = slots.Where(s => s.person == person).ToList();
                // Arrival and departure masks set one bit per tour; for 2012, with no tours, the
                // empty aggregate expects 0.
                Assert.Equal(own.Aggregate(0UL, (m, s) => m | 1UL << s.arr), (ulong)Value(schedules[person], 2));
                Assert.Equal(own.Aggregate(0UL, (m, s) => m | 1UL << s.dep), (ulong)Value(schedules[person], 3));
                // The used mask covers every slot from arrival to departure, both ends included,
                // OR-ed over the person's tours.
                Assert.Equal(own.Aggregate(0UL, (m, s) => m | Range(s.arr, s.dep)), (ulong)Value(schedules[person], 4));
            }
        }

        [Fact]
        public void HomeBasedTimeOfDay_ReadsPlainPersonsWithMoreColumnsAndTimesEachTourOnItsOwnZonePair()
        {
            // Persons 1 to 8 go to work from zone 1 to 4; after the first, the school submodel
            // times a tour inside zone 1. Without that tour, the work tours must get the same
            // slots. The persons file has a column after hhzon.
            var tourColumns = new[] { "personId", "hhId", "persTourId", "tourPurp", "personType", "cType2", "homeZoneId", "destZoneId", "hhinc5s", "tourCount" };
            var work = Enumerable.Range(1, 8).Select(p => new double[] { p, p, 1, Work, 7, 0, 1, 4, 2, 1 }).ToArray();
            var school = new double[] { 9, 9, 1, School, 2, 1, 1, 1, 2, 1 };
            // Run 0 puts person 9's school tour right after the first work tour, and run 1 has the
            // work tours alone; each run gets its own directory.
            var runs = new[] { work.Take(1).Append(school).Concat(work.Skip(1)), work }.Select(tours =>
            {
                string dir = Setup("work()", "school()", "hb({'work': 'work.py', 'school': 'school.py'})");
                Dbf(dir, "tours", tourColumns, tours.ToArray());
                // Nine persons, all living in zone 1; the age column follows hhzon.
                Dbf(dir, "persons", new[] { "personId", "hhzon", "age" }, Enumerable.Range(1, 9).Select(p => new double[] { p, 1, 6 }).ToArray());
                Assert.Equal(0, Build(dir, "tod").Run());
                var slots = Read(dir, "todOut").ToDictionary(r => (int)Value(r, 0), r => (arr: Slot(Value(r, 3)), dep: Slot(Value(r, 4))));
                var schedules = Read(dir, "schedules").ToDictionary(r => (int)Value(r, 0));
                // With one tour per person, the schedule row must hold homeZoneId 1, single
                // arrival and departure bits and the slot range between them.
                Assert.All(slots, s => Assert.Equal(new[] { 1.0, 1UL << s.Value.arr, 1UL << s.Value.dep, Range(s.Value.arr, s.Value.dep) },
                    Enumerable.Range(1, 4).Select(c => Value(schedules[s.Key], c))));
                // Person 9 exists only in run 0, so only persons 1 to 8 are compared.
                return Enumerable.Range(1, 8).Select(p => slots[p]).ToList();
            }).ToList();
            // Equal lists mean the inserted school tour changed none of the work tours' slots.
            Assert.Equal(runs[1], runs[0]);
        }

        [Fact]
        public void WorkBasedTimeOfDay_PlacesSubtoursInsideTheParentWorkTourWithoutOverlap()
        {
            // The work-based component has one submodel and writes each subtour with its parent's
            // arrival and departure beside its own times.
            string dir = Setup("wb()", "tod('TourTimeOfDayWorkBased', {'wb': 'wb.py'}, ['personId', 'persTourId', 'parArrive', 'parDepart', 'arrival', 'departure', 'duration'])");
            // parTourId names the parent by its persTourId: 1 is found in parentFirst and 2 in
            // parentSecond.
            Dbf(dir, "tours", new[] { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "hhinc5s", "destZoneId", "parTourId" },
                new double[] { 1011, 11, 520, 101, 1, 2, 2, 2, 1 }, new double[] { 1011, 12, 528, 101, 1, 2, 2, 3, 1 },
                new double[] { 2011, 11, 514, 201, 2, 3, 4, 4, 2 },
                new double[] { 3011, 11, 520, 301, 2, 2, 2, 2, 1 }, new double[] { 3011, 12, 528, 301, 2, 2, 2, 3, 1 });
            var parentColumns = new[] { "personId", "hhId", "persTourId", "homeZoneId", "tourPurp", "arrival:F", "departure:F" };
            // The parent of 2011's subtour is its second tour.
            // 3011's work tour leaves room for one subtour only; the second, with no time, is not written.
            Dbf(dir, "parentFirst", parentColumns, new double[] { 1011, 101, 1, 1, Work, 6.0, 16.5 }, new double[] { 2011, 201, 1, 2, University, 8.0, 11.5 },
                new double[] { 3011, 301, 1, 2, Work, 8.0, 8.0 });
            // 2011's second tour runs from 12.0 to 18.0, so its subtour must fall inside that
            // window and not the 8.0 to 11.5 of its first tour.
            Dbf(dir, "parentSecond", parentColumns, new double[] { 2011, 201, 2, 2, Work, 12.0, 18.0 });
            // Person, household and modeled household rows give each of the three persons an hhId
            // and a home zone.
            Dbf(dir, "personBase", new[] { "personId", "hhId", "hhzon", "hhinc5s", "ptypeDAP", "gender", "age" },
                new double[] { 1011, 101, 1, 2, 7, 1, 6 }, new double[] { 2011, 201, 2, 4, 6, 2, 7 }, new double[] { 3011, 301, 2, 2, 7, 1, 6 });
            Dbf(dir, "hhBase", new[] { "hhId", "hhinc5s", "hhzon" }, new double[] { 101, 2, 1 }, new double[] { 201, 4, 2 }, new double[] { 301, 2, 2 });
            Dbf(dir, "hhModeled", new[] { "hhId", "homeZoneId", "nC_SAH" }, new double[] { 101, 1, 0 }, new double[] { 201, 2, 0 }, new double[] { 301, 2, 0 });

            var component = Build(dir, "tod");
            Assert.IsType<TourTimeOfDayWorkBased>(component);
            Assert.Equal(0, component.Run());

            var tours = Read(dir, "todOut");
            // Four rows for five subtours: 3011's parent runs from 8.0 to 8.0 and holds one
            // subtour, so the second is dropped. Columns 2 and 3 are the parent's arrival and
            // departure.
            Assert.Equal(new[] { (6.0, 16.5), (6.0, 16.5), (12.0, 18.0), (8.0, 8.0) }, tours.Select(r => (Value(r, 2), Value(r, 3))));
            Assert.All(tours, r => Assert.True(Value(r, 2) <= Value(r, 4) && Value(r, 4) <= Value(r, 5) && Value(r, 5) <= Value(r, 3)));
            // 1011's two subtours may touch at one time but must not overlap.
            Assert.True(Value(tours[1], 4) >= Value(tours[0], 5) || Value(tours[1], 5) <= Value(tours[0], 4));
        }

        [Fact]
        public void WorkBasedTimeOfDay_FindsThePersonWhereverItsIdColumnStands()
        {
            string dir = Setup("wb()", "tod('TourTimeOfDayWorkBased', {'wb': 'wb.py'}, ['personId', 'persTourId', 'parArrive', 'parDepart', 'arrival', 'departure', 'duration'])");
            Dbf(dir, "tours", new[] { "personId", "persTourId", "tourPurp", "hhId", "homeZoneId", "origZoneId", "hhinc5s", "destZoneId", "parTourId" },
                new double[] { 1011, 11, 520, 101, 1, 2, 2, 2, 1 });
            Dbf(dir, "parentFirst", new[] { "personId", "hhId", "persTourId", "homeZoneId", "tourPurp", "arrival:F", "departure:F" }, new double[] { 1011, 101, 1, 1, Work, 6.0, 16.5 });
            Dbf(dir, "parentSecond", new[] { "personId", "hhId", "persTourId", "homeZoneId", "tourPurp", "arrival:F", "departure:F" });
            // personId is the third column here, unlike in the other tests, and the run must still
            // match person 1011.
            Dbf(dir, "personBase", new[] { "hhId", "hhzon", "personId", "hhinc5s", "ptypeDAP", "gender", "age" }, new double[] { 101, 1, 1011, 2, 7, 1, 6 });
            Dbf(dir, "hhBase", new[] { "hhId", "hhinc5s", "hhzon" }, new double[] { 101, 2, 1 });
            Dbf(dir, "hhModeled", new[] { "hhId", "homeZoneId", "nC_SAH" }, new double[] { 101, 1, 0 });

            Assert.Equal(0, Build(dir, "tod").Run());

            var tour = Read(dir, "todOut").Single();
            Assert.Equal(1011.0, Value(tour, 0));
            Assert.True(6.0 <= Value(tour, 4) && Value(tour, 4) <= Value(tour, 5) && Value(tour, 5) <= 16.5);
        }

        [Fact]
        public void JointTour_FitsTheFreeSlotsOfEveryPersonOnIt()
        {
            // 2011 is on a tour from slot 0 to 47, 2012 on one from 10 to 20: a tour of both can only
            // take slot 0 or slot 47, where 2011's tour ends; 10 and 20 are inside 2011's tour.
            string dir = Setup("fj()", "hb({'fj': 'fj.py'}, 'InputPersonDaySchedules', ids=['person1Id', 'tourId'])");
            // A single joint tour of household 201, led by person 2011; fjLink lists its two
            // members, 2011 and 2012.
            Dbf(dir, "tours", new[] { "person1Id", "hhId", "tourId", "tourPurp", "homeZoneId", "hhinc5s", "destZoneId" },
                new double[] { 2011, 201, 1, 0x110, 2, 4, 3 });
            Dbf(dir, "fjLink", new[] { "persTourId", "tourId", "personId", "homeZoneId", "ptypeDAP", "female", "xC123_SAH" },
                new double[] { 2011, 1, 2011, 2, 6, 1, 0 }, new double[] { 2011, 1, 2012, 2, 8, 0, 0 });
            // The persons file is read as input day schedules: 2011 arrives at slot 0 (mask 1),
            // departs at 47 and uses 0 to 47; 2012 uses Range(10, 20) = 0x1FFC00.
            Dbf(dir, "persons", new[] { "personId", "homeZoneId", "slotsArriv", "slotsDeprt", "slotsUsed" },
                new double[] { 2011, 2, 1, 1UL << 47, Range(0, 47) }, new double[] { 2012, 2, 1 << 10, 1 << 20, Range(10, 20) });

            Assert.Equal(0, Build(dir, "tod").Run());

            var tour = Read(dir, "todOut").Single();
            // Arrival and departure fall in the same slot, a zero-length tour on an end slot of
            // 2011's tour.
            Assert.Contains((Slot(Value(tour, 3)), Slot(Value(tour, 4))), new[] { (0, 0), (47, 47) });
        }

        [Fact]
        public void APurposeHandledByTwoSubmodelsIsRefused()
        {
            // Both names point at work.py, so two submodels claim the same purposes; the exception
            // is expected from Run, not from Build.
            string dir = Setup("work()", "hb({'a': 'work.py', 'b': 'work.py'})");
            Dbf(dir, "tours", new[] { "personId", "hhId", "persTourId", "tourPurp", "homeZoneId", "destZoneId" }, new double[] { 1011, 101, 1, Work, 1, 2 });
            Dbf(dir, "persons", new[] { "personId", "hhzon" }, new double[] { 1011, 1 });

            var component = Build(dir, "tod");
            Assert.Throws<ArgumentException>(() => component.Run());
        }

        [Fact]
        public void HighwayMatricesMustCoverEachHalfHourOfTheDayOnce()
        {
            // The spans are am 6.0–9.5, md 10.0–15.0, pm 15.5–18.5 and nt 19.0 to ntEnd, each end
            // naming the last half-hour included; ending nt at 5.0 leaves the 5.5 half-hour
            // uncovered.
            string gap = Setup("work()", "hb({'work': 'work.py'}, ntEnd=5.0)");
            Assert.Contains("Uncovered time periods:5.5 ", Assert.Throws<ModelFrameworkException>(() => Build(gap, "tod")).Message);
            // Ending nt at 6.0 makes it claim the 6:00 half-hour that am starts with. Both checks
            // fail while building, before any run.
            string overlap = Setup("work()", "hb({'work': 'work.py'}, ntEnd=6.0)");
            Assert.Contains("Overlapping time periods:6 ", Assert.Throws<ModelFrameworkException>(() => Build(overlap, "tod")).Message);
        }

        /// <summary>
        /// A fresh folder with config.py, one script per call (named by the call, or by the first
        /// argument of sub-style calls), the zones and the skims of four zones.
        /// </summary>
        private static string Setup(params string[] calls)
        {
            // config.py sits beside the scripts, which import it with from config import *.
            string dir = JobTestSupport.NewDirectory();
            File.WriteAllText(Path.Combine(dir, "config.py"), ConfigPy);
            foreach (string call in calls)
            {
                // hb(...) and tod(...) both save tod.json, so they go to tod.py; any other call is
                // named by its function, e.g. work() gives work.py.
                string name = call.StartsWith("hb(") || call.StartsWith("tod(") ? "tod" : call.Substring(0, call.IndexOf('('));
                File.WriteAllText(Path.Combine(dir, name + ".py"), "from config import *\n" + call + "\n");
            }
            // Four zones: only zone 3 has university enrolment (5000), and zonetype alternates 0,
            // 1, 0, 1.
            Dbf(dir, "zones", new[] { "zoneId", "term_time", "park_cost", "mix_dens", "ret_emp", "population", "tot_emp", "area", "district", "univ_enr", "zonetype" },
                new double[] { 1, 2, 0, 100, 50, 1000, 200, 1, 1, 0, 0 }, new double[] { 2, 3, 100, 300, 200, 500, 2000, 1, 1, 0, 1 },
                new double[] { 3, 4, 200, 500, 300, 300, 800, 1, 2, 5000, 0 }, new double[] { 4, 2, 0, 50, 10, 800, 100, 2, 2, 0, 1 });
            // Distance in miles: 0.5 within a zone, otherwise 3 per step of zone number, e.g. 1 to
            // 4 is 9.
            Func<int, int, double> miles = (o, d) => o == d ? 0.5 : Math.Abs(o - d) * 3.0;
            // Per period the six time cores are 2·miles·factor (am, 1 to 4: 2·9·1.6 = 28.8), the
            // six toll cores 25·factor and the three distance cores plain miles.
            foreach (var (period, factor) in new[] { ("am", 1.6), ("md", 1.1), ("pm", 1.8), ("nt", 1.0) })
            {
                JobTestSupport.WriteMatrix(Path.Combine(dir, "hw_" + period + ".csv"), 4,
                    new[] { "daptime", "dantime", "a2ptime", "a2ntime", "a3ptime", "a3ntime", "daptoll", "dantoll", "a2ptoll", "a2ntoll", "a3ptoll", "a3ntoll", "dapdist", "a2pdist", "a3pdist" },
                    (o, d) => Enumerable.Repeat(miles(o, d) * 2 * factor, 6).Concat(Enumerable.Repeat(25 * factor, 6)).Concat(Enumerable.Repeat(miles(o, d), 3)).ToArray());
            }
            // Transit time grows with distance (1 to 4: 9·4 + 5 = 41); the other cores are the
            // same for every zone pair.
            JobTestSupport.WriteMatrix(Path.Combine(dir, "transit.csv"), 4, new[] { "TRNTIME", "DRACC", "WLKACC", "WLKXFER", "WLKEGR", "IWAIT", "XWAIT", "FARE", "FAREP", "XFERS" },
                (o, d) => new[] { miles(o, d) * 4 + 5, 5, 4, 2, 3, 6, 2, 150, 100, 1 });
            JobTestSupport.WriteMatrix(Path.Combine(dir, "nonmot.csv"), 4, new[] { "WALKDIST", "BIKEDIST" }, (o, d) => new[] { miles(o, d), miles(o, d) });
            // lnrtdist is ln(1 + 2·miles), e.g. ln 19 ≈ 2.944 for 1 to 4.
            JobTestSupport.WriteMatrix(Path.Combine(dir, "distance.csv"), 4, new[] { "dapdist", "lnrtdist" }, (o, d) => new[] { miles(o, d), Math.Log(1 + 2 * miles(o, d)) });
            return dir;
        }

        /// <summary>
        /// Same call as JobTestSupport.Build, but for a script already written by Setup.
        /// </summary>
        private static IRunnableComponent Build(string dir, string script)
        {
            return new RunnableComponentFactory(new PythonManager()).CreateRunnableComponent(Path.Combine(dir, script + ".py"), dir);
        }

        /// <summary>Writes dir/name.dbf: "column" numeric without decimals (18 wide, for slot masks), "column:F" with two.</summary>
        private static void Dbf(string dir, string name, string[] columns, params double[][] rows)
        {
            // Every column is numeric and 18 wide, enough for a 48-bit slot mask (at most
            // 281474976710655, 15 digits); a ":F" suffix gives two decimals.
            var specs = columns.Select(c => c.Split(':')).Select(c => new DbfDataReference.ColumnDefinition(c[0],
                DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 18, c.Length > 1 ? 2 : 0)).ToList();
            using (var dbf = new DbfDataReference(name, Path.Combine(dir, name + ".dbf"), null))
            {
                // The reference is disposed at the end of the using block, after all rows are
                // written.
                dbf.OpenFileForWriting(specs);
                foreach (var row in rows)
                {
                    // Each double is boxed, since WriteRecord takes an object array.
                    dbf.WriteRecord(row.Cast<object>().ToArray());
                }
            }
        }

        private static List<IList> Read(string dir, string name)
        {
            // Each record of AllData is used as an IList of column values in file column order.
            return new DbfDataReference(name, Path.Combine(dir, name + ".dbf"), null).AllData.Cast<IList>().ToList();
        }

        private static double Value(IList row, int column) => Convert.ToDouble(row[column]);

        /// <summary>Slot of a clock time (slot 0 starts at 03:00).</summary>
        private static int Slot(double hours) => (int)(((hours - 3) * 2 + 48) % 48);

        /// <summary>
        /// Sets bits first to last, both included: Range(10, 20) = (2^11 − 1) &lt;&lt; 10 =
        /// 0x1FFC00. Slots stay within 0 to 47, so the shift stays below 64.
        /// </summary>
        private static ulong Range(int first, int last) => ((1UL << (last - first + 1)) - 1) << first;
    }
}
