/*
 * Generates intermediate stops for every tour of every person, zone by zone, and writes both the
 * tours and the chosen stops to two DBF outputs. Run walks home zones through HouseholdDataUtility
 * and several DbfDataChunkers, then households, then persons, then each person's tours sorted by
 * arrival. For each tour, one-row memory tables (household, person, day, tour, level of service,
 * fully joint group, first-half-tour stops) are filled through the column-index fields and Set-Up
 * helpers and lent to the submodel picked by purpose and half tour. The first half tour's choice
 * fills the table that the second half tour's submodel reads, so those runs must stay in that
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// This class implements the StopGenerationMove model
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", 
        Justification = "Lower case to match the original model name.")]
    public class StopGeneration : MultiModelComponent
    {
        /// <summary>
        /// Hour on the same decimal 24-hour scale as tour times. It stands in for the previous
        /// tour's departure before a person's first tour, and for the next tour's arrival after the
        /// last one. With a first arrival of 8.0, half tour 1 gets (8.0 - 3.0) * 2 = 10 half-hour
        /// periods.
        /// </summary>
        private const double DayStartTimeOffset = 3d;

        private Utils.Utils utils;

        /// <summary>
        /// This variable is marked as protected so that it can be accessed subclasses of stop generation. 
        /// In this case the resident worker subclass.
        /// </summary>
        protected int hhIdIdx;
        /// <summary>
        /// Column positions in the household and person base tables, filled by
        /// InitializeCommonColumnIndexes before any row is read. Every row access in this class
        /// goes through these offsets rather than through column names.
        /// </summary>
        protected int hhinc5sIdx;
        protected int hhSizeIdx;
        protected int hhChild1Idx;
        protected int hhChild2Idx;
        protected int hhChild3Idx;
        protected int hhChildrenIdx;
        protected int personIdIdx;
        protected int personHhIdIdx;
        protected int personHhinc5sIdx;
        protected int personTypeIdx;
        protected int personDapIdIdx;
        protected int personFemaleIdx;
        protected int personAgeIdx;
        /// <summary>
        /// Positions in the car-ownership table. SetUpHouseholdVariables finds the household's row
        /// with carsHhIdIdx and reads the other three from it.
        /// </summary>
        protected int carsHhIdIdx;
        protected int carsNcarsIdx;
        protected int cars0carsIdx;
        protected int carsWkGtCarsGt0Idx;
        /// <summary>
        /// Tour column positions are read from MandatoryAndSchoolEscortTours only. They are applied
        /// to rows from all four tour tables, so those tables need the same columns at the same
        /// positions.
        /// </summary>
        protected int tourZoneIdx;
        protected int tourHhIdIdx;
        protected int tourPersonIdIdx;
        protected int tourPurpIdx;
        protected int tourTourIdIdx;
        protected int tourArrivalIdx;
        protected int tourDestZoneIdx;
        protected int tourDepartureIdx;
        /// <summary>
        /// Escort fields of a tour row: the noStopTour flag, the escorted person on each half tour
        /// and the escort count on each half tour. They are read from any combined tour row whose
        /// purpose reaches the code that uses them.
        /// </summary>
        private int mandEscortNoStopIdx;
        private int mandEscortHt1PersonIdx;
        private int mandEscortHt2PersonIdx;
        private int mandEscortHt1nEscortIdx;
        private int mandEscortHt2nEscortIdx;
        /// <summary>
        /// Positions in FullyJointPersonTourLinkTable. fullyJointFirstPersonIdx holds the offset of
        /// the persTourId column, and SetUpFullyJointTour compares that column with a person id.
        /// </summary>
        private int fullyJointPersonIdIdx;
        private int fullyJointPersonZoneIdx;
        private int fullyJointFirstPersonIdx;
        private int fullyJointTourIdIdx;

        /// <summary>
        /// Positions in the zone table used for density variables and terminal times. Zone rows are
        /// addressed by zone id minus one.
        /// </summary>
        private int zoneAreaIdx;
        private int zoneTerminalTimeIdx;
        private int zoneMixedUseDensityIdx;
        private int zoneEmploymentIdx;
        private int zoneHouseholdsIdx;

        /// <summary>
        /// Positions in the stops output row. OutputStop writes only these columns, and any other
        /// output column stays null in the rows it adds.
        /// </summary>
        private int stopHhZoneIdx;
        private int stopHhInc5sIdx;
        private int stopHhIdIdx;
        private int stopPersonIdx;
        private int stopPersonTypeIdx;
        private int stopTourIdx;
        private int stopTourPurpIdx;
        private int stopStopIdx;
        private int stopHalfTourIdx;
        private int stopPurposeIdx;
        private int stopNumEscortIdx;
        private int stopArrLt900Idx;
        private int stopLn1PlusPerHt1;
        private int stopChoiceId;

        /// <summary>
        /// Peak window bounds in hours, read once in the constructor. GetTransitMatrixForTime
        /// treats both ends of each window as inside the window.
        /// </summary>
        private readonly double amPeakStart;
        private readonly double amPeakEnd;
        private readonly double pmPeakStart;
        private readonly double pmPeakEnd;

        #region Data References

        /// <summary>
        /// Input and output tables. Run and SetUpCommonReferences cast the tour, household, person
        /// and car tables to DbfDataReference and use the results without null checks.
        /// </summary>
        public IDataReference Zones { get; set; }
        public IDataReference HouseholdBaseData { get; set; }
        public IDataReference PersonBaseData { get; set; }
        public IDataReference NCarsFromAA { get; set; }
        public IDataReference MandatoryAndSchoolEscortTours { get; set; }
        public IDataReference FullyJointTours { get; set; }
        public IDataReference FullyJointPersonTourLinkTable { get; set; }
        public IDataReference IndividualNonMandatoryTours { get; set; }
        public IDataReference IndividualNonMandatoryEscortTours { get; set; }
        public IDataReference OutputStops { get; set; }
        public IOutputDataReference StopsForOutput { get; set; }
        public IDataReference OutputTours { get; set; }
        public IOutputDataReference ToursForOutput { get; set; }

        #region Matrix References
        /// <summary>
        /// Looked up by name in MatrixReferences. Run points every matrix reference at the current
        /// household zone, so CurrentRows returns that zone's row.
        /// </summary>
        public MatrixReaderDataReference PeakWalkToTransit
        {
            get { return MatrixReferences["PeakWalkToTransit"]; }
        }
        public MatrixReaderDataReference OffPeakWalkToTransit
        {
            get { return MatrixReferences["OffPeakWalkToTransit"]; }
        }
        #endregion
        #endregion

        #region DbfDataReferences
        /// <summary>
        /// Set by SetUpCommonReferences from the matching IDataReference properties and read by
        /// Run's using block.
        /// </summary>
        protected DbfDataReference HouseholdBaseRef { get; set; }
        protected DbfDataReference PersonBaseRef { get; set; }
        protected DbfDataReference CarsRef { get; set; }
        #endregion

        #region Specific ModelDataReferences
        /// <summary>
        /// One-row scratch tables taken from the first submodel in SetUpMemReferences. Row 0 is
        /// overwritten for each household, person or tour, and the same Data is lent to whichever
        /// submodel runs next. A value therefore holds only until the next Set-Up call overwrites
        /// it.
        /// </summary>
        protected MemoryDataReference<int> householdMemRef { get; set; }
        /// <summary>
        /// Maps from each scratch table's DataNames to column positions in Data[0]. Built once by
        /// MapDataOffsets and used by every Set-Up helper that writes values by name.
        /// </summary>
        protected Dictionary<string, int> householdOffsetsMap { get; set; }
        protected MemoryDataReference<int> personMemRef { get; set; }
        protected Dictionary<string, int> personOffsetsMap { get; set; }
        protected MemoryDataReference<int> dayMemRef { get; set; }
        protected Dictionary<string, int> dayOffsetmap { get; set; }
        protected MemoryDataReference<double> tourMemRef { get; set; }
        protected Dictionary<string, int> tourOffsetmap { get; set; }
        protected MemoryDataReference<double> tourLevelOfServiceMemRef { get; set; }
        protected Dictionary<string, int> tourLevelOfServiceOffsetmap { get; set; }
        protected MemoryDataReference<int> stopsHalfTour1MemRef { get; set; }
        protected Dictionary<string, int> stopsHalfTour1Offsetmap { get; set; }
        #endregion

        #region Simple properties
        /// <summary>
        /// Added to the tour's random index to form the seed. Both half-tour submodels and the
        /// escort submodel get that same seed for a given tour.
        /// </summary>
        public int RandomSeedDecouplerOffset = 34;
        #endregion

        /// <summary>
        /// normal constructor
        /// </summary>
        /// <param name="monteCarlo">The monte carlo object to use</param>
        /// <param name="mmcBase">The mmc obeject to use</param>
        public StopGeneration(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase)
        {
            this.utils = new Utils.Utils();

            amPeakStart = Convert.ToDouble(Parameters["amPeakStart"]);
            amPeakEnd = Convert.ToDouble(Parameters["amPeakEnd"]);
            pmPeakStart = Convert.ToDouble(Parameters["pmPeakStart"]);
            pmPeakEnd = Convert.ToDouble(Parameters["pmPeakEnd"]);
        }

        /// <summary>
        /// perform a model run
        /// </summary>
        /// <returns>the return code</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", 
            Justification = "This will be worked on by the eET.")]
        public override int Run()
        {
            // Must run first: the using block below reads HouseholdBaseRef, PersonBaseRef and
            // CarsRef, and the end of Run saves through ToursForOutput and StopsForOutput.
            SetUpCommonReferences();

            // Each `as` cast gives null when the reference is not DBF-backed. The chunkers below
            // receive these values directly.
            DbfDataReference MandatoryAndSchoolEscortToursRef = MandatoryAndSchoolEscortTours as DbfDataReference;
            DbfDataReference FullyJointToursRef = FullyJointTours as DbfDataReference;
            DbfDataReference FullyJointPersonTourLinkTableRef = FullyJointPersonTourLinkTable as DbfDataReference;
            DbfDataReference IndividualNonMandatoryToursRed = IndividualNonMandatoryTours as DbfDataReference;
            DbfDataReference IndividualNonMandatoryEscortToursRef = IndividualNonMandatoryEscortTours as DbfDataReference;

            // Offsets must be known before the chunkers are built, because they are keyed on
            // tourZoneIdx and fullyJointPersonZoneIdx, and before any row is read.
            InitializeColumnIndexes();

            // The first component's memory references become the shared scratch tables. Every
            // other submodel, including the escort one, is given the same Data through AllData
            // just before it runs.
            StopGenerationSubmodel firstSubmodel =
                ModelComponents.Values.First() as StopGenerationSubmodel;
            SetUpMemReferences(firstSubmodel);

            // Scratch row describing the traveling group of a fully joint tour.
            // SetUpFullyJointTour rewrites it before each FullyJointNMT choice.
            MemoryDataReference<int> fullyJointTourInputMemRef = firstSubmodel.FullyJointTour as MemoryDataReference<int>;

            Dictionary<string, int> fullyJointTourOffsetmap = fullyJointTourInputMemRef.MapDataOffsets();
            fullyJointTourInputMemRef.AllocateDataRows(1);


            // Available half-hour periods before and after each tour, keyed by the tour row object
            // itself. Both are cleared and refilled for each person, and Run looks them up with
            // the same row objects that CombineAndSortAllTours returned.
            var availablePeriodsHT1 = new Dictionary<IList, int>();
            var availablePeriodsHT2 = new Dictionary<IList, int>();
            // Filled by MapSubmodelsAndWeights with one out-of-vehicle weight for each purpose
            // that has half-tour submodels.
            var outOfVehicleWeights = new Dictionary<OutingPurposes, double>(7);

            StopGenerationEscortSubmodel escortSubmodel;
            // Components whose key reads like Purpose:HalfTour are grouped into a two-slot array
            // for that purpose. The component keyed Escort comes back separately through the out
            // parameter.
            Dictionary<OutingPurposes, StopGenerationSubmodel[]> weightedSubmodels =
                MapSubmodelsAndWeights(this.ModelComponents, this.Parameters["OutOfVehicleWeights"] as IEnumerable, outOfVehicleWeights, out escortSubmodel); 
            // A purpose configured with only one half-tour component leaves a null slot in its
            // pair, and PrepareModel on that slot fails here.
            foreach (StopGenerationSubmodel[] submodelPair in weightedSubmodels.Values)
            {
                submodelPair[0].PrepareModel();
                submodelPair[1].PrepareModel();
            }
            // Needs a component keyed Escort; without one escortSubmodel is null at this call.
            escortSubmodel.PrepareModel();

            // Calculation Process:
            // Go through each person and household
            // Sort their tours in to chronological order
            // for each tour:
            //     for peak and non-peak:
            //        create stop lists by calling stop generation (thou shalt wrap this all)
            using (var hhBaseUtility = new HouseholdDataUtility(HouseholdBaseRef, PersonBaseRef,
                HouseholdBaseRef.GetDataOffset("hhid"), PersonBaseRef.GetDataOffset("hhid"),
                HouseholdBaseRef.GetDataOffset("hhzon"), PersonBaseRef.GetDataOffset("homeZoneId")))
            using (var mandEscChunker = new DbfDataChunker(MandatoryAndSchoolEscortToursRef, tourZoneIdx))
            using (var carsChunker = new DbfDataChunker(CarsRef, CarsRef.GetDataOffset("hhzon")))
            using (var fji5hPChunk = new DbfDataChunker(FullyJointToursRef, tourZoneIdx))
            using (var fjpChunker = new DbfDataChunker(FullyJointPersonTourLinkTableRef, fullyJointPersonZoneIdx))
            using (var indNMChunker = new DbfDataChunker(IndividualNonMandatoryToursRed, tourZoneIdx))
            using (var indNMEscChunk = new DbfDataChunker(IndividualNonMandatoryEscortToursRef, tourZoneIdx))
            {
                // GetHouseholdDataForNextZone fills householdData and hhZone by reference on each
                // call. The loop ends when it returns false.
                List<IList> householdData = null;
                int? hhZone = null;
                // Counts the person's tours by purpose. CollectVariableValuesForPersonFromTours
                // resets and fills it, and after a first-half-tour choice it is overwritten with
                // that half tour's stop counts. Its Escort entry is what every later stop row
                // reports as numEscort.
                var purposeCounts = new Dictionary<OutingPurposes, int>(10)
                {
                    { OutingPurposes.School, 0 },
                    { OutingPurposes.Work, 0 },
                    { OutingPurposes.University, 0 },
                    { OutingPurposes.Meal, 0 },
                    { OutingPurposes.Shop, 0 },
                    { OutingPurposes.PersonalBusiness, 0 },
                    { OutingPurposes.SocialRecreation, 0 },
                    { OutingPurposes.Escort, 0 },
                    { OutingPurposes.FullyJointNMT, 0 },
                    { OutingPurposes.IndNonMnd, 0 },
                    { OutingPurposes.Mandatory, 0 }
                };

                // The comparer works on the person table's income category and household id
                // columns, the same pair GetPersonsForHousehold is called with below.
                hhBaseUtility.InitializeComparer(personHhinc5sIdx, personHhIdIdx);
                while (hhBaseUtility.GetHouseholdDataForNextZone(ref householdData, ref hhZone))
                {
                    // Each chunker returns its table's rows for the current home zone. Tour rows
                    // are then narrowed to one household here and to one person in
                    // CombineAndSortAllTours.
                    List<IList> travelDataForZone = mandEscChunker.GetMatchingChunk(hhZone.Value);
                    List<IList> oneHalfTourChoices = fji5hPChunk.GetMatchingChunk(hhZone.Value);
                    List<IList> twoHalfTourChoices = fjpChunker.GetMatchingChunk(hhZone.Value);
                    List<IList> carsDataForZone = carsChunker.GetMatchingChunk(hhZone.Value);
                    List<IList> indNMDataForZone = indNMChunker.GetMatchingChunk(hhZone.Value);
                    List<IList> indNMEscDataForZone = indNMEscChunk.GetMatchingChunk(hhZone.Value);

                    // Pointing every matrix at the home zone makes CurrentRows in the distance and
                    // time-ratio helpers return this zone's row, indexed there by destination zone
                    // minus one.
                    foreach (MatrixReaderDataReference matrixRef in this.MatrixReferences.Values)
                    {
                        matrixRef.CurrentZone = hhZone.Value;
                    }

                    // Zone ids start at 1 while Zones.AllData starts at 0, so zone 1 is row 0.
                    IList zoneData = this.Zones.AllData[hhZone.Value - 1] as IList;

                    foreach (IList hhData in householdData)
                    {
                        int hhId = hhData.GetInt(hhIdIdx);
                        int hhinc5s = hhData.GetInt(hhinc5sIdx);

                        // Persons are fetched by income category and household id, matching the
                        // comparer set up before the loop.
                        List<IList> personsInCurrentHh = hhBaseUtility.GetPersonsForHousehold(hhinc5s, hhId);

                        // These filters keep only the current household's tours from each zone
                        // chunk. The fully joint link rows stay at zone level and are filtered per
                        // tour in SetUpFullyJointTour.
                        List<IList> mandEscortToursPersStop = travelDataForZone.FindAll(x => x.GetInt(tourHhIdIdx) == hhId);
                        List<IList> fullyJointToursHt = oneHalfTourChoices.FindAll(x => x.GetInt(tourHhIdIdx) == hhId);
                        List<IList> indNonMandToursHt = indNMDataForZone.FindAll(x => x.GetInt(tourHhIdIdx) == hhId);
                        List<IList> indNonMandEscToursHt = indNMEscDataForZone.FindAll(x => x.GetInt(tourHhIdIdx) == hhId);

                        // Household variables are written once per household, before its persons,
                        // and stay in the scratch row for all of them.
                        SetUpHouseholdVariables(householdMemRef, householdOffsetsMap, carsDataForZone, hhData, hhId, hhinc5s);

                        foreach (IList person in personsInCurrentHh)
                        {
                            int personId = person.GetInt(personIdIdx);
                            var personType = (PersonType)person[personTypeIdx];

                            // All four tour sources for this person, in one list sorted by
                            // arrival, so previous and next tours can be found by position.
                            List<IList> tours = CombineAndSortAllTours(mandEscortToursPersStop, fullyJointToursHt, indNonMandToursHt, indNonMandEscToursHt, person);
                            // Cleared so lookups for this person never see rows from an earlier
                            // person.
                            availablePeriodsHT1.Clear();
                            availablePeriodsHT2.Clear();
                            
                            // Escort counts on outbound and inbound half tours, summed over the
                            // person's SchoolEscort tours by the collector through ref.
                            int schoolEscortHt1 = 0;
                            int schoolEscortHt2 = 0;

                            CollectVariableValuesForPersonFromTours(availablePeriodsHT1, availablePeriodsHT2, purposeCounts, tours, ref schoolEscortHt1, ref schoolEscortHt2);

                            // Person and day variables are set once per person, from tour counts,
                            // before any submodel run overwrites purposeCounts.
                            SetUpPersonAndDayVariables(personMemRef, personOffsetsMap, dayMemRef, dayOffsetmap, purposeCounts, person, schoolEscortHt1, schoolEscortHt2);

                            foreach (IList tour in tours)
                            {
                                var activity = (OutingPurposes)tour.GetInt(tourPurpIdx);

                                OutingPurposes choicePurpose = activity;
                                OutingPurposes remainingPurpose = activity;

                                // Every tour is written out here, before any test. Tours skipped
                                // below, because they have no available periods or carry the
                                // noStopTour flag, still appear in the tours output.
                                OutputTour(tour);

                                var hHalfTours = availablePeriodsHT1[tour];
                                var wHalfTours = availablePeriodsHT2[tour];

                                // A tour with zero periods on both sides gets no submodel run and
                                // no stop rows.
                                if (hHalfTours >= 1 || wHalfTours >= 1)
                                {
                                    // Splits a compound purpose into choicePurpose, which picks
                                    // the submodel, and remainingPurpose, which becomes the tour's
                                    // purpose variable.
                                    if (activity.IsCompoundPurpose())
                                    {
                                        // SchoolEscort is chosen with the IndNonMnd submodels
                                        // while its tour variables keep SchoolEscort. The checks
                                        // below also run for it and replace this pair if they
                                        // match.
                                        if (activity == OutingPurposes.SchoolEscort)
                                        {
                                            choicePurpose = OutingPurposes.IndNonMnd;
                                            remainingPurpose = OutingPurposes.SchoolEscort;
                                        }

                                        // Fully joint purposes use the FullyJointNMT submodels,
                                        // and the tour's purpose variable gets what is left after
                                        // FullyJointNMT is removed.
                                        if (activity.IsFullyJointPurpose())
                                        {
                                            choicePurpose = OutingPurposes.FullyJointNMT;
                                            remainingPurpose = activity.RemovePurpose(OutingPurposes.FullyJointNMT);
                                        }
                                        else if (activity.IsIndNonMndPurpose())
                                        {
                                            // An individual non-mandatory tour whose remaining
                                            // purpose is Escort goes to the escort submodel below.
                                            // Any other remaining purpose uses the IndNonMnd
                                            // submodels.
                                            choicePurpose = OutingPurposes.IndNonMnd;
                                            remainingPurpose = activity.RemovePurpose(OutingPurposes.IndNonMnd);
                                            if (remainingPurpose == OutingPurposes.Escort)
                                            {
                                                choicePurpose = remainingPurpose;
                                            }
                                        }
                                    }

                                    // Defaults for tours that don't reach a case below.
                                    // isPotentialChild picks alternative set B, and each escort
                                    // flag suppresses that half tour's choice.
                                    bool isPotentialChild = false;
                                    bool isOneHt1Escort = false;
                                    bool isOneHt2Escort = false;

                                    //// This deviates because of how roundtrip distance gets calculated and report weights.
                                    switch (choicePurpose)
                                    {
                                        // A half tour that already has an escorted person
                                        // (esPrsOutId or esPrsInId not empty) is skipped further
                                        // down, so only the other half tour gets a stop choice.
                                        case OutingPurposes.School:
                                            isOneHt1Escort = !tour.IsEmpty(mandEscortHt1PersonIdx);
                                            isOneHt2Escort = !tour.IsEmpty(mandEscortHt2PersonIdx);
                                            break;
                                        case OutingPurposes.Work:
                                            // This continue leaves the switch and moves on to the
                                            // next tour, so a work tour flagged noStopTour gets no
                                            // stop rows at all.
                                            if (tour.GetBool(mandEscortNoStopIdx))
                                            {
                                                continue;
                                            }

                                            // Children on work-purpose choices use alternative set
                                            // B on both half tours.
                                            isPotentialChild = personType.IsChild();
                                            break;
                                        case OutingPurposes.FullyJointNMT:
                                            // The fully joint group table must be filled before
                                            // either half-tour submodel reads it.
                                            SetUpFullyJointTour(fullyJointTourInputMemRef, fullyJointTourOffsetmap, 
                                                twoHalfTourChoices, personsInCurrentHh, personId, tour);
                                            break;
                                        case OutingPurposes.WorkBased:
                                            break;
                                    }

                                    // Tour variables are built from remainingPurpose, not
                                    // choicePurpose. For example, a SchoolEscort tour runs the
                                    // IndNonMnd submodels with purpose SchoolEscort.
                                    SetUpTourVariables(tourMemRef, tourOffsetmap, availablePeriodsHT1, availablePeriodsHT2, tour, remainingPurpose);

                                    // this will get varibalesbyname
                                    foreach (string variableName in tourLevelOfServiceMemRef.DataNames)
                                    {
                                        // Any variable name not handled below keeps -1.
                                        // driveAloneWalkTranGenTimeRatio also stays -1 when no
                                        // out-of-vehicle weight is configured for the choice
                                        // purpose.
                                        double result = -1.0;

                                        switch (variableName)
                                        {
                                            // This wasn't in the script for some reason
                                            case "roundTripDistance":
                                                result = ComputeRoundTripDistance(tour);
                                                break;
                                            case "driveAloneWalkTranGenTimeRatio":
                                                if (outOfVehicleWeights.ContainsKey(choicePurpose))
                                                {
                                                    result = ComputeDriveAloneWalkTranGenTimeRatio(tour, outOfVehicleWeights[choicePurpose]);
                                                }

                                                break;
                                            case "mixedUseDensity":
                                                // Read from the home zone's row of the zone table,
                                                // not from the tour's destination zone.
                                                result = zoneData.GetDouble(this.zoneMixedUseDensityIdx);
                                                break;
                                            case "employmentDensity":
                                                // Densities are per unit of the zone's area column,
                                                // and an area of 0 or less gives 0 instead of a
                                                // division. For example, 1,200 jobs over an area of
                                                // 300 gives 4.0.
                                                double area = zoneData.GetDouble(this.zoneAreaIdx);
                                                if(area > 0)
                                                {
                                                    result = zoneData.GetDouble(this.zoneEmploymentIdx) / area;
                                                } 
                                                else
                                                {
                                                    result = 0.0;
                                                }
                                                break;
                                            case "householdDensity":
                                                // Same rule as employment density, using the
                                                // households column.
                                                double area2 = zoneData.GetDouble(this.zoneAreaIdx);
                                                if (area2 > 0)
                                                {
                                                    result = zoneData.GetDouble(this.zoneHouseholdsIdx) / area2;
                                                }
                                                else
                                                {
                                                    result = 0.0;
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        // Each level-of-service value goes to its own column of
                                        // the single scratch row, which the submodels read through
                                        // TourLevelOfService.
                                        tourLevelOfServiceMemRef.Data[0][tourLevelOfServiceOffsetmap[variableName]] = result;
                                    }

                                    // GetRandomIndex works from the tour's person id and tour id
                                    // columns. With the default offset of 34, an index of 10 gives
                                    // seed 44.
                                    int getRandomIdx = tour.GetRandomIndex(tourPersonIdIdx, tourTourIdIdx);
                                    int seed = getRandomIdx + RandomSeedDecouplerOffset;

                                    if (choicePurpose == OutingPurposes.Escort)
                                    {
                                        // Only the tables the escort submodel reads are lent here.
                                        // FullyJointTour and StopsHalfTour1 are not set for it.
                                        escortSubmodel.Person.AllData = personMemRef.Data as IList;
                                        escortSubmodel.Day.AllData = dayMemRef.Data as IList;
                                        escortSubmodel.Tour.AllData = tourMemRef.Data as IList;
                                        escortSubmodel.TourLevelOfService.AllData = tourLevelOfServiceMemRef.Data as IList;
                                        escortSubmodel.Household.AllData = householdMemRef.Data as IList;

                                        int choice = escortSubmodel.Run(seed);

                                        int tourNum = tour.GetInt(tourTourIdIdx);
                                        // The same code, 128, is written as both tour purpose and
                                        // stop purpose on every escort stop row.
                                        int tourPurpCode = 128;

                                        // Choice codes map to (half tour, stop id) rows: 0 none, 1
                                        // (1,1), 2 (2,1), 3 (1,1) and (1,2), 4 (1,1) and (2,1), 5
                                        // (2,1) and (2,2). Any other code writes nothing. These
                                        // rows use the overload without choiceId, so choiceId is
                                        // -1.
                                        switch (choice)
                                        {
                                            case 0:
                                                // No stops on either half tour. This continue skips
                                                // to the next tour just as the one after the switch
                                                // does.
                                                continue;
                                            case 1:
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 1, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                break;
                                            case 2:
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 2, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort],
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                break;
                                            case 3:
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 1, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 1, 2, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                break;
                                            case 4:
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 1, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 2, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                break;
                                            case 5:
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 2, 1, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                OutputStop(hhZone.Value, hhinc5s, hhId, personId, (int)personType, tourNum, tourPurpCode, 2, 2, tourPurpCode, 
                                                    purposeCounts[OutingPurposes.Escort], 
                                                    (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                    tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                                break;
                                            default:
                                                break;
                                        }

                                        // The escort path ends the tour here, so the half-tour
                                        // submodels never run for an Escort choice purpose.
                                        continue;
                                    }

                                    // Slot 0 holds the first-half-tour submodel. A choice purpose
                                    // with no configured pair throws KeyNotFoundException here.
                                    StopGenerationSubmodel submodel = weightedSubmodels[choicePurpose][0];
                                    int period1 = availablePeriodsHT1[tour]; 
                                    // Decides whether the second half tour of a Work choice may
                                    // choose no stops. It stays false when the first half tour is
                                    // skipped.
                                    bool hasStops = false;

                                    // The first half tour runs only when it has available periods
                                    // and, for School tours, no escorted person on the outbound
                                    // leg.
                                    if (period1 > 0 && !isOneHt1Escort)
                                    {
                                        // These properties are set before UpdateAvailability is
                                        // called. AllowNoStops is always true on the first half
                                        // tour.
                                        submodel.AvailablePeriods = period1;
                                        submodel.UseAlternativesB = isPotentialChild;
                                        submodel.AllowNoStops = true;
                                        submodel.UpdateAvailability();

                                        // We should have everything set up now
                                        submodel.Household.AllData = householdMemRef.Data as IList;
                                        submodel.Person.AllData = personMemRef.Data as IList;
                                        submodel.Day.AllData = dayMemRef.Data as IList;
                                        submodel.Tour.AllData = tourMemRef.Data as IList;
                                        submodel.FullyJointTour.AllData = fullyJointTourInputMemRef.Data as IList;
                                        submodel.TourLevelOfService.AllData = tourLevelOfServiceMemRef.Data as IList;

                                        // Both half-tour submodels of a tour receive the same
                                        // seed.
                                        submodel.Run(seed);

                                        // StopPurposeIds and StopCounts are parallel lists: entry
                                        // i gives StopCounts[i] stops of purpose
                                        // StopPurposeIds[i].
                                        var halfTourChoice = submodel.Choice as StopAlternative;

                                        // numEscort here is still the person's Escort tour count,
                                        // because purposeCounts is replaced only after this call.
                                        OutputStopsForChoice(hhZone.Value, hhinc5s, hhId, personId, tour.GetInt(tourTourIdIdx), 1, 
                                                             halfTourChoice, personType, choicePurpose, 
                                                             purposeCounts[OutingPurposes.Escort], (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                             tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                        
                                        // Reset incase something got changed by submodel
                                        foreach (OutingPurposes key in purposeCounts.Keys.ToArray())
                                        {
                                            // From here until the next person's reset,
                                            // purposeCounts holds stop counts rather than tour
                                            // counts. The numEscort of every later stop row for
                                            // this person comes from the latest first-half-tour
                                            // choice.
                                            purposeCounts[key] = 0;
                                        }
                                        
                                        // Example: StopPurposeIds [Shop, Meal] with StopCounts [2,
                                        // 1] gives numStops 3, purposeCounts[Shop] 2,
                                        // purposeCounts[Meal] 1 and 0 for every other key. If a
                                        // purpose id repeats, the count set last wins.
                                        int numStops = 0;

                                        for(int i = 0; i < halfTourChoice.StopPurposeIds.Count; i++)
                                        {
                                            var purposeId = (OutingPurposes) halfTourChoice.StopPurposeIds[i];
                                            int stops = halfTourChoice.StopCounts[i];

                                            numStops += stops;

                                            purposeCounts[purposeId] = stops;
                                        }

                                        hasStops = numStops > 0;

                                        //// This was redifined by the script and sent through the function parameters, this mimics that.
                                        foreach (string purposeTerm in stopsHalfTour1MemRef.DataNames)
                                        {
                                            // Names are read by prefix. totalStops is the total;
                                            // numX is the stop count for purpose X; 1+X is 1 when
                                            // X has any stop; any other name is written as -1. X
                                            // must parse as an OutingPurposes name.
                                            int value = -1;

                                            if(purposeTerm == "totalStops")
                                            {
                                                value = numStops;
                                            } 
                                            else if (purposeTerm.StartsWith("num"))
                                            {
                                                // A name such as numShop becomes purpose Shop. A
                                                // purpose with no key in purposeCounts throws
                                                // KeyNotFoundException.
                                                var currPurpose = (OutingPurposes)Enum.Parse(typeof(OutingPurposes), purposeTerm.Replace("num", ""));
                                                value = purposeCounts[currPurpose];
                                            }
                                            else if (purposeTerm.StartsWith("1+"))
                                            {
                                                var currPurpose = (OutingPurposes)Enum.Parse(typeof(OutingPurposes), purposeTerm.Replace("1+", ""));
                                                value = purposeCounts[currPurpose] > 0 ? 1 : 0;
                                            }

                                            stopsHalfTour1MemRef.Data[0][stopsHalfTour1Offsetmap[purposeTerm]] = value;
                                        }
                                    } 
                                    else
                                    {
                                        //// This is kind of hacky, but because the script behavior assumes that the stopsHalfTour1 values match 
                                        ////  that of stopsHalfTour2 values if they are not explicitly set by a choice model, we need to set all the user 
                                        ////  defined values to 0 which is basically the same thing the choice model would output.
                                        //// This allows subclasses to update a value explictly, for example Residents only modifies Escort outputs of this set.
                                        foreach (string purposeTerm in stopsHalfTour1MemRef.DataNames)
                                        {
                                            // Zeros stand for a first half tour with no stops, so
                                            // the second half tour reads a consistent table.
                                            stopsHalfTour1MemRef.Data[0][stopsHalfTour1Offsetmap[purposeTerm]] = 0;
                                        }
                                    }

                                    // The second half tour runs only when it has available periods
                                    // and, for School tours, no escorted person on the inbound
                                    // leg.
                                    int period2 = availablePeriodsHT2[tour];

                                    if (period2 > 0 && !isOneHt2Escort)
                                    {
                                        // Slot 1 holds the second-half-tour submodel of the same
                                        // choice purpose.
                                        submodel = weightedSubmodels[choicePurpose][1];

                                        submodel.AvailablePeriods = period2;
                                        submodel.UseAlternativesB = isPotentialChild;

                                        //// Work tours without stops on the first half tour assume at least one stop on the second half tour.
                                        if(hasStops || choicePurpose != OutingPurposes.Work)
                                        {
                                            submodel.AllowNoStops = true;
                                        } 
                                        else
                                        {
                                            submodel.AllowNoStops = false;
                                        }
                                        
                                        // Called after AvailablePeriods, UseAlternativesB and
                                        // AllowNoStops are set, as on the first half tour.
                                        submodel.UpdateAvailability();

                                        // We should have everything set up now
                                        submodel.Household.AllData = householdMemRef.Data as IList;
                                        submodel.Person.AllData = personMemRef.Data as IList;
                                        submodel.Day.AllData = dayMemRef.Data as IList;
                                        submodel.Tour.AllData = tourMemRef.Data as IList;
                                        submodel.FullyJointTour.AllData = fullyJointTourInputMemRef.Data as IList;
                                        submodel.TourLevelOfService.AllData = tourLevelOfServiceMemRef.Data as IList;
                                        // Only the second half tour receives StopsHalfTour1. It
                                        // holds either the first half tour's choice or the zeros
                                        // written above.
                                        submodel.StopsHalfTour1.AllData = stopsHalfTour1MemRef.Data as IList;

                                        submodel.Run(seed);

                                        var halfTourChoice = submodel.Choice as StopAlternative;

                                        // numEscort here comes from purposeCounts as left by the
                                        // first half tour's choice, or from the tour counts if
                                        // that half tour did not run.
                                        OutputStopsForChoice(hhZone.Value, hhinc5s, hhId, personId, tour.GetInt(tourTourIdIdx), 2, 
                                                             halfTourChoice, personType, choicePurpose, 
                                                             purposeCounts[OutingPurposes.Escort], (int)tourMemRef.Data[0][tourOffsetmap["arrivalBefore9:00am"]], 
                                                             tourMemRef.Data[0][tourOffsetmap["ln1+availablePeriodsHt1"]]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Both outputs are held in memory as rows added by OutputTour and OutputStop. They are
            // written only here, after every zone is done, with the column definitions below.
            var toursOutput = ToursForOutput as DbfDataReference;
            var stopsOutput = StopsForOutput as DbfDataReference;

            toursOutput.SaveData(GetToursOutputColDefs());
            stopsOutput.SaveData(GetStopsOutputColDefs());
            return 0;
        }

        /// <summary>
        /// Takes the scratch tables from a submodel, builds name-to-column maps from their
        /// DataNames and allocates the single row that Run and the Set-Up helpers write at Data[0].
        /// The casts expect int tables for household, person, day and first-half-tour stops, and
        /// double tables for tour and level of service.
        /// </summary>
        protected void SetUpMemReferences(StopGenerationSubmodel firstSubmodel)
        {
            this.householdMemRef = firstSubmodel.Household as MemoryDataReference<int>;
            this.householdOffsetsMap = this.householdMemRef.MapDataOffsets();

            this.personMemRef = firstSubmodel.Person as MemoryDataReference<int>;
            this.personOffsetsMap = this.personMemRef.MapDataOffsets();
            this.dayMemRef = firstSubmodel.Day as MemoryDataReference<int>;
            this.dayOffsetmap = this.dayMemRef.MapDataOffsets();
            this.tourMemRef = firstSubmodel.Tour as MemoryDataReference<double>;
            this.tourOffsetmap = this.tourMemRef.MapDataOffsets();
            this.tourLevelOfServiceMemRef = firstSubmodel.TourLevelOfService as MemoryDataReference<double>;
            this.tourLevelOfServiceOffsetmap = this.tourLevelOfServiceMemRef.MapDataOffsets();
            this.stopsHalfTour1MemRef = firstSubmodel.StopsHalfTour1 as MemoryDataReference<int>;
            this.stopsHalfTour1Offsetmap = this.stopsHalfTour1MemRef.MapDataOffsets();

            // Allocation must come before any Set-Up helper writes Data[0].
            this.householdMemRef.AllocateDataRows(1);
            this.personMemRef.AllocateDataRows(1);
            this.dayMemRef.AllocateDataRows(1);
            this.tourMemRef.AllocateDataRows(1);
            this.tourLevelOfServiceMemRef.AllocateDataRows(1);
            this.stopsHalfTour1MemRef.AllocateDataRows(1);
        }

        /// <summary>
        /// Casts the base input tables and output tables to the concrete types that Run's using
        /// block and its final SaveData calls need.
        /// </summary>
        protected void SetUpCommonReferences()
        {
            HouseholdBaseRef = HouseholdBaseData as DbfDataReference;
            PersonBaseRef = PersonBaseData as DbfDataReference;
            CarsRef = NCarsFromAA as DbfDataReference;
            // ToursForOutput and StopsForOutput are the same objects as OutputTours and
            // OutputStops, which OutputTour, OutputStop and the index lookup use directly.
            this.ToursForOutput = OutputTours as IOutputDataReference;
            this.StopsForOutput = OutputStops as IOutputDataReference;
        }

        /// <summary>
        /// Describes the traveling group of one fully joint tour. It collects the link rows for the
        /// person and tour, looks up each linked person in the household, counts group traits, and
        /// writes them by name into the fully joint scratch row.
        /// </summary>
        private void SetUpFullyJointTour(MemoryDataReference<int> fullyJointTourMemRef, Dictionary<string, int> fullyJointTourOffsetmap,
            List<IList> fullyJointPersonsForZone, List<IList> personsInHh, int personId, IList tour)
        {
            int tourId = tour.GetInt(tourTourIdIdx);
            int adults = 0;
            int child1s = 0;
            int females = 0;
            int seniors = 0;
            bool anyWorkers = false;
            bool anyAdultMandDaps = false;
            bool anyMandDaps = false;

            // Keeps link rows whose persTourId-offset column equals personId and whose tourId
            // column equals the tour's persTourId. Each kept row is one group member.
            List<IList> tourPersonLinks = fullyJointPersonsForZone.FindAll(x => x.GetInt(fullyJointFirstPersonIdx) == personId && x.GetInt(fullyJointTourIdIdx) == tourId);

            // Group size is the number of matching link rows, so an empty match gives a size of 0
            // and counts of 0.
            int groupSize = tourPersonLinks.Count;

            foreach (IList link in tourPersonLinks)
            {
                int jointPersonId = link.GetInt(fullyJointPersonIdIdx);

                // Find returns null when the linked person is not among the household's persons,
                // so every linked person must belong to this household.
                IList person = personsInHh.Find(x => x.GetInt(personIdIdx) == jointPersonId);
                females = females + person.GetInt(personFemaleIdx);

                var personType = (PersonType)person[personTypeIdx];
                // The DAPId value is parsed from its string form; Enum.Parse accepts either a
                // member name or a numeric string.
                var activityPattern = (DailyActivityPatternEnum)Enum.Parse(typeof(DailyActivityPatternEnum), person[personDapIdIdx].ToString());

                // anyMandDaps looks at every member, while anyAdultMandDaps below looks at adults
                // only.
                if (activityPattern.IsMandatoryPattern())
                {
                    anyMandDaps = true;
                }

                if (personType.IsAdult())
                {
                    adults++;

                    if (activityPattern.IsMandatoryPattern())
                    {
                        anyAdultMandDaps = true;
                    }
                }

                if (personType == PersonType.Child1)
                {
                    child1s++;
                }

                if (personType == PersonType.Senior)
                {
                    seniors++;
                }

                if(personType.IsWorker())
                {
                    anyWorkers = true;
                }
            }

            // Example: one adult and two Child1 members, one of them female, give groupSize 3,
            // groupSizeEq2 0, onlyChildren 0, onlyAdults 0, 1+adults 1, onlyMales 0, onlyFemales
            // 0, 1+females 1 and 1+child1 1. Unknown names are written as -1.
            foreach (string def in fullyJointTourMemRef.DataNames)
            {
                int value = -1;

                switch (def)
                {
                    case "groupSize":
                        value = groupSize;
                        break;
                    case "groupSizeEq2":
                        value = groupSize == 2 ? 1 : 0;
                        break;
                    case "onlyChildren":
                        value = adults == 0 ? 1 : 0;
                        break;
                    case "onlyAdults":
                        value = adults == groupSize ? 1 : 0;
                        break;
                    case "1+adults":
                        value = adults > 0 ? 1 : 0;
                        break;
                    case "onlyMales":
                        value = females == 0 ? 1 : 0;
                        break;
                    case "onlyFemales":
                        value = females == groupSize ? 1 : 0;
                        break;
                    case "1+females":
                        value = females > 0 ? 1 : 0;
                        break;
                    case "1+child1":
                        value = child1s > 0 ? 1 : 0;
                        break;
                    case "1+senior":
                        value = seniors > 0 ? 1 : 0;
                        break;
                    case "1+worker":
                        value = anyWorkers ? 1 : 0;
                        break;
                    case "1+adultMandDap":
                        value = anyAdultMandDaps ? 1 : 0;
                        break;
                    case "1+mandDap":
                        value = anyMandDaps ? 1 : 0;
                        break;
                    default:
                        break;
                }

                fullyJointTourMemRef.Data[0][fullyJointTourOffsetmap[def]] = value;
            }
        }

        /// <summary>
        /// outputs a the results of choice submodel as a sequence of stop alternatives.
        /// </summary>
        /// <param name="hhZone">Home Zone</param>
        /// <param name="hhinc5s">Household Income</param>
        /// <param name="hhId">Household Id</param>
        /// <param name="personId">Person Id</param>
        /// <param name="tourId">Tour Id</param>
        /// <param name="halfTourNum">The half tour number</param>
        protected void OutputStopsForChoice(int hhZone, int hhinc5s, int hhId, int personId, int tourId, int halfTourNum, 
            StopAlternative halfTourChoice, PersonType personType, OutingPurposes tourPurpose, int numEscort, int arrBefore9am, double ln1PlusPerHt1)
        {
            // Stop ids run from 1 across all purposes within the half tour, so they give each
            // stop's position in the half tour.
            int stopCounter = 1;

            // Example: StopPurposeIds [Shop, Meal] with StopCounts [2, 1] writes stops 1 and 2 as
            // Shop and stop 3 as Meal.
            for (int currAlt = 0; currAlt < halfTourChoice.StopCounts.Count; currAlt++)
            {
                int purposeId = (int)halfTourChoice.StopPurposeIds[currAlt];
                for (int i = 0; i < halfTourChoice.StopCounts[currAlt]; i++)
                {
                    // On Work tours, PersonalBusiness stops are written as Work for adults and as
                    // School for everyone else. The change to purposeId holds for the rest of that
                    // alternative's stops.
                    if (tourPurpose == OutingPurposes.Work && purposeId == (int)OutingPurposes.PersonalBusiness)
                    {
                        if (personType.IsAdult())
                        {
                            // Workers
                            purposeId = (int)OutingPurposes.Work;
                        }
                        else
                        {
                            // NonWorking
                            purposeId = (int)OutingPurposes.School;
                        }
                    }

                    // choiceId records the chosen alternative's IntrinsicValue, truncated to int,
                    // on each stop row.
                    OutputStop(hhZone, hhinc5s, hhId, personId, (int)personType, tourId, (int)tourPurpose, 
                        halfTourNum, stopCounter, purposeId, numEscort, arrBefore9am, ln1PlusPerHt1, (int)halfTourChoice.IntrinsicValue);
                    stopCounter++;
                }
            }
        }

        /// <summary>
        /// Overload for rows not tied to a StopAlternative, such as escort stops; they get choiceId
        /// -1.
        /// </summary>
        private void OutputStop(int hhZone, int hhinc5s, int hhId, int personId, int personType, int tourId, int tourPurposeId, 
            int halfTourNum, int stopId, int purposeId, int numEscort, int arrBefore9am, double ln1PlusPerHt1)
        {
            OutputStop(hhZone, hhinc5s, hhId, personId, personType, tourId, tourPurposeId, 
                       halfTourNum, stopId, purposeId, numEscort, arrBefore9am, ln1PlusPerHt1, -1);
        }

        /// <summary>
        /// Builds one stops output row by column offset and appends it to OutputStops for saving at
        /// the end of Run.
        /// </summary>
        private void OutputStop(int hhZone, int hhinc5s, int hhId, int personId, int personType, int tourId, int tourPurposeId, 
            int halfTourNum, int stopId, int purposeId, int numEscort, int arrBefore9am, double ln1PlusPerHt1, int choiceId)
        {
            // Sized to all output columns, so any column without an offset field here stays null.
            object[] values = new object[OutputStops.DataNames.Count];

            values[stopHhZoneIdx] = hhZone;                     // hhzon
            values[stopHhInc5sIdx] = hhinc5s;                   // hhinc5s
            values[stopHhIdIdx] = hhId;                         // hhid
            values[stopPersonIdx] = personId;                   // personId
            values[stopPersonTypeIdx] = personType;             // personType
            values[stopTourIdx] = tourId;                       // tourId
            values[stopTourPurpIdx] = tourPurposeId;            // tourPurpose
            values[stopStopIdx] = stopId;                       // stopId
            values[stopHalfTourIdx] = halfTourNum;              // halfTour
            values[stopPurposeIdx] = purposeId;                 // purpose
            values[stopNumEscortIdx] = numEscort;               // numEscort
            values[stopArrLt900Idx] = arrBefore9am;             // arrLt900
            // The stored tour variable is ln(periods + 1), so this recovers the period count. For
            // example, 4 periods are stored as ln 5 and written back as 4.
            values[stopLn1PlusPerHt1] = Math.Exp(ln1PlusPerHt1) - 1; // availPrHt1. the script gives us the ln of this value, but we want the actual number.
            values[stopChoiceId] = choiceId;                    // choiceId

            OutputStops.AllData.Add(values);
        }

        /// <summary>
        /// DBF numeric column definitions (name, width, decimals) for the tours output, passed to
        /// SaveData. Arrival and departure keep one decimal, and the rest are integers.
        /// </summary>
        private IList<DbfDataReference.ColumnDefinition> GetToursOutputColDefs()
        {
            IList<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();
            colDefs.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("persTourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourPurp", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("arrival", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1));
            colDefs.Add(new DbfDataReference.ColumnDefinition("departure", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1));
            colDefs.Add(new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("destZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("noStopTour", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("esPrsOutId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("esTrOutId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("esPrsInId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("esTrInId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nEscOut", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nEscIn", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));

            return colDefs;
        }

        /// <summary>
        /// Protected so subclasses can save stops with the same layout. availPrHt1 is declared as a
        /// two-digit integer column, while OutputStop stores exp(ln1PlusPerHt1) - 1 as a double.
        /// </summary>
        protected IList<DbfDataReference.ColumnDefinition> GetStopsOutputColDefs()
        {
            IList<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();

            colDefs.Add(new DbfDataReference.ColumnDefinition("hhzon", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhinc5s", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhid", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("personType", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourPurpose", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("stopId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("halfTour", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("purpose", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("destZone", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("time", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1));
            colDefs.Add(new DbfDataReference.ColumnDefinition("numEscort", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("arrLt900", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("availPrHt1", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("choiceId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));

            return colDefs;
        }

        /// <summary>
        /// Copies the input tour row unchanged, column by column, into a new output row.
        /// </summary>
        protected void OutputTour(IList tour)
        {
            // Creating a generalized version of this output so it will automatically pick up any other columns in the original files. 
            // That way we don't have to explicitly modify the output for each model, or forget to include something.
            
            // This means that it is a bit more sensative to changes of data from other models, but hopefully that won't be too frequent.
            
            // Yes, generalizing this is kind of a pain. This causes us to have to build a manual object[] using the datanames provided
            // in tour using ICollection.CopyTo
            object[] values = new object[OutputTours.DataNames.Count];

            // The row is copied in its own column order, so it must be no longer than
            // OutputTours.DataNames, or CopyTo throws.
            tour.CopyTo(values, 0);

            OutputTours.AllData.Add(values);
        }

        /// <summary>
        /// Ratio of highway generalized time to transit generalized time for the round trip, using
        /// the out-of-vehicle weight of the tour's choice purpose. Each leg uses the matrices of
        /// its own time of day.
        /// </summary>
        private double ComputeDriveAloneWalkTranGenTimeRatio(IList tour, double outOfVehicleWeight)
        {
            int homeZone = tour.GetInt(tourZoneIdx);
            int destZone = tour.GetInt(tourDestZoneIdx);

            // A tour to its own home zone gets 0, and no matrix is read.
            if(homeZone == destZone)
            {
                return 0.0;
            }
            
            double denominator, numerator, outOfVehicleRatio;
            double metersWalkingOOV = 0.0;
            double arrival = tour.GetDouble(tourArrivalIdx);
            double departure = tour.GetDouble(tourDepartureIdx);

            // Arrival and departure each pick the peak or off-peak transit matrix separately, so
            // one tour can mix both.
            MatrixReaderDataReference arrivalMatrix = this.GetTransitMatrixForTime(arrival);
            MatrixReaderDataReference departureMatrix = this.GetTransitMatrixForTime(departure);

            //// Essentially (IVTT + OUT_OF_VEHICLE_WEIGHT * (OUT_OF_VEHICLE_MODES_MINUS_RAIL))
            //// BEGIN COMPUTE TRANSIT GENERALIZED TIME
            denominator = arrivalMatrix.CurrentRows["TRNTIME"][destZone - 1] + departureMatrix.CurrentRows["TRNTIME"][destZone - 1];

            // A combined transit time of zero gives 0 rather than a division by zero.
            if (denominator == 0)
            {
                return 0.0;
            }

            // Walk access, transfer and egress plus initial and transfer wait, summed over both
            // legs, are the out-of-vehicle part weighted below.
            string[] walkColumns = new string[] { "WLKACC", "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
            foreach (string column in walkColumns)
            {
                metersWalkingOOV += arrivalMatrix.CurrentRows[column][destZone - 1] + departureMatrix.CurrentRows[column][destZone - 1];
            }

            // Transit generalized time is in-vehicle time plus the weight times the out-of-vehicle
            // sum. With TRNTIME 20 + 25 = 45, an out-of-vehicle sum of 10 and a weight of 2, it is
            // 65.
            numerator = denominator + outOfVehicleWeight * metersWalkingOOV;
            //// End COMPUTE TRANSIT GENERALIZED TIME

            arrivalMatrix = this.GetHighwayMatrixForTime(arrival);
            // The highway matrices are chosen by the time slot of each leg, like the transit
            // matrices above.
            departureMatrix = this.GetHighwayMatrixForTime(departure);

            // ends up as ((DISTANCE / BASE_SPEED) * 60) where DISTANCE is (((applicableTransitMatrix.dapdist) + (originTAZIdx.term_dist + destinationTAZIdx.term_dist)))
            // and BASE_SPEED is 25.0
            double highwayTime = arrivalMatrix.CurrentRows["daptime"][destZone - 1] + departureMatrix.CurrentRows["daptime"][destZone - 1];

            // The zone table is indexed by zone id minus one. The terminal time of both the origin
            // zone and the destination zone is added below.
            IList originTAZIdx = this.Zones.AllData[homeZone - 1] as IList;
            IList destinationTAZIdx = this.Zones.AllData[destZone - 1] as IList;

            //TERMINAL_TIME
            //TERMINAL_TIME is 'term_time'
            metersWalkingOOV = originTAZIdx.GetDouble(this.zoneTerminalTimeIdx) + destinationTAZIdx.GetDouble(this.zoneTerminalTimeIdx);
            
            // GENTIMTERM = GENTIM + TERMTIM
            outOfVehicleRatio = (highwayTime + outOfVehicleWeight * metersWalkingOOV) / numerator;
            // Continuing the example, daptime 15 + 15 = 30 and terminal times 2 + 3 = 5 give (30 +
            // 2 * 5) / 65, about 0.615.
            return outOfVehicleRatio;
        }

        /// <summary>
        /// With an AM window from 6 to 9, a time of 9.0 uses the peak matrix and 9.5 uses the
        /// off-peak matrix, unless it falls in the PM window.
        /// </summary>
        private MatrixReaderDataReference GetTransitMatrixForTime(double time)
        {
            if ((amPeakStart <= time && time <= amPeakEnd) || (pmPeakStart <= time && time <= pmPeakEnd))
            {
                return this.PeakWalkToTransit;
            }

            return this.OffPeakWalkToTransit;
        }

        /// <summary>
        /// Sums dapdist from the highway matrices of the arrival slot and the departure slot. Both
        /// are read from the home-zone row that Run set, at the destination zone's column.
        /// </summary>
        protected double ComputeRoundTripDistance(IList tour)
        {
            // Round-trip network-highway distance in miles
            double arrival = tour.GetDouble(tourArrivalIdx);
            double departure = tour.GetDouble(tourDepartureIdx);
            // HIGHWAY_PEAK_DAP_MULTIPLE has been replaced with a 2, it is the number of trips or half-tours
            // (HIGHWAY_DIST + HIGHWAY_DIST)
            int destZoneIndex = tour.GetInt(tourDestZoneIdx);

            MatrixReaderDataReference arrivalMatrix = this.GetHighwayMatrixForTime(arrival);
            MatrixReaderDataReference departureMatrix = this.GetHighwayMatrixForTime(departure);

            return arrivalMatrix.CurrentRows["dapdist"][destZoneIndex - 1] + departureMatrix.CurrentRows["dapdist"][destZoneIndex - 1];
        }

        /// <summary>
        /// HighwayMatricesByTimeSlot is indexed by the slot that ToTimeSlotFrom24HrTime gives for
        /// the decimal hour, cast to int.
        /// </summary>
        protected MatrixReaderDataReference GetHighwayMatrixForTime(double time)
        {
            return this.HighwayMatricesByTimeSlot[(int)time.ToTimeSlotFrom24HrTime()];
        }
        
        /// <summary>
        /// Writes every tour scratch variable by name from the tour row, its available periods and
        /// the purpose passed in. Names not handled explicitly must start with arrival or departure
        /// and name a time window, or a ModelFrameworkException is thrown.
        /// </summary>
        protected void SetUpTourVariables(MemoryDataReference<double> tourMemRef, Dictionary<string, int> tourOffsetmap, Dictionary<IList, int> availablePeriodsHT1,
            Dictionary<IList, int> availablePeriodsHT2, IList tour, OutingPurposes activity)
        {
            //// 'durationHT1' is time elapsed
            //// tour_purp is 'activity'
            //// ln(Awork+1)
            //// ln(Dwork+1)
            //// tart is arrival
            //// tdepartHT1 is depart
            double value, arrivalTime, departureTime;
            string partName;

            foreach (string variableName in tourMemRef.DataNames)
            {
                value = -1.0;

                switch (variableName)
                {
                    case "purpose":
                        value = (int)activity;
                        break;
                    // A departure earlier than arrival is taken as past midnight. Arrival 22.0 and
                    // departure 1.0 become 25.0 - 22.0 = 3 hours, or 6 half-hour periods.
                    case "duration":
                        departureTime = tour.GetDouble(tourDepartureIdx);
                        arrivalTime = tour.GetDouble(tourArrivalIdx);

                        // if it takes more than 24 hours, the arrival time will appear to be greater, so we un-mod it.
                        if (departureTime < arrivalTime)
                        {
                            departureTime = departureTime + 24;
                        }

                        value = Math.Round((departureTime - arrivalTime) * 2);
                        break;
                    // With 4 available periods the value is ln 5, about 1.609. Zero periods give
                    // ln 1 = 0.
                    case "ln1+availablePeriodsHt1":
                        value = Math.Log(availablePeriodsHT1[tour] + 1);
                        break;
                    case "ln1+availablePeriodsHt2":
                        value = Math.Log(availablePeriodsHT2[tour] + 1);
                        break;
                    default:
                        // The prefix picks the time to test and the rest of the name is the
                        // window. Despite its name, arrivalTime holds the departure time on the
                        // departure branch.
                        partName = null;

                        if (variableName.StartsWith("arrival"))
                        {
                            arrivalTime = tour.GetDouble(tourArrivalIdx);
                            partName = variableName.Replace("arrival", "");
                        }
                        else if (variableName.StartsWith("departure"))
                        {
                            arrivalTime = tour.GetDouble(tourDepartureIdx);
                            partName = variableName.Replace("departure", "");
                        }
                        else
                        {
                            // Names such as purpose or duration are handled above, so anything
                            // else without one of these prefixes is a configuration error.
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.FormatException, 
                                "Unexpected column name.");
                        }

                        if (partName.StartsWith("Before"))
                        {
                            // For arrivalBefore9:00am, the rest is 9:00am, which parses to 9.0
                            // hours, and the value is 1 when arrival is strictly earlier. After
                            // tests strictly later.
                            double before = DateTime.Parse(partName.Replace("Before", "")).TimeOfDay.TotalHours;
                            value = arrivalTime < before ? 1 : 0;
                        }
                        else if(partName.StartsWith("After"))
                        {
                            double after = DateTime.Parse(partName.Replace("After", "")).TimeOfDay.TotalHours;
                            value = arrivalTime > after ? 1 : 0;
                        }
                        else if(partName.Contains("To"))
                        {
                            // A name such as arrival7:00To9:30 splits into 7:00 and 9:30, giving a
                            // window from 7.0 to 9.5 that includes both ends. DateTime.Parse reads
                            // these in the current culture.
                            string[] period = partName.Split(TimesSeparator, StringSplitOptions.RemoveEmptyEntries);
                            double start = DateTime.Parse(period[0]).TimeOfDay.TotalHours;
                            double end = DateTime.Parse(period[1]).TimeOfDay.TotalHours;
                            value = start <= arrivalTime && arrivalTime <= end ? 1 : 0;
                        }
                        else
                        {
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.FormatException, 
                                "Unexpected column name.");
                        }

                        break;
                }

                // Every tour variable, including the purpose code, is stored as a double in the
                // single scratch row.
                tourMemRef.Data[0][tourOffsetmap[variableName]] = value;
            }
        }

        /// <summary>
        /// Sets up the person and day variables for the current person.
        /// </summary>
        /// <param name="personMemRef">The person mem ref.</param>
        /// <param name="personOffsetsMap">The person offsets map.</param>
        /// <param name="dayMemRef">The day mem ref.</param>
        /// <param name="dayOffsetmap">The day offsetmap.</param>
        /// <param name="purposeCounts">The tour counts by purpose.</param>
        /// <param name="person">The person.</param>
        /// <param name="schoolEscortHt1">The school escort HT1.</param>
        /// <param name="schoolEscortHt2">The school escort HT2.</param>
        private void SetUpPersonAndDayVariables(MemoryDataReference<int> personMemRef, Dictionary<string, int> personOffsetsMap, 
            MemoryDataReference<int> dayMemRef, Dictionary<string, int> dayOffsetmap, Dictionary<OutingPurposes, int> purposeCounts, 
            IList person, int schoolEscortHt1, int schoolEscortHt2)
        {
            // Writes each person variable as a 0/1 flag from the person row, then each day
            // variable from the tour counts and school escort sums gathered for this person.
            var personType = (PersonType)person[personTypeIdx];

            int value;

            foreach (string def in personMemRef.DataNames)
            {
                value = -1;

                switch (def)
                {
                    case "male":
                        // The male flag is 1 exactly when the female column is 0.
                        value = person.GetInt(personFemaleIdx) == 0 ? 1 : 0;
                        break;
                    case "isChild":
                        value = personType.IsChild() ? 1 : 0;
                        break;
                    case "ageGt35":
                        value = person.GetInt(personAgeIdx) > 6 ? 1 : 0;
                        break;
                    default:
                        // Other names must start with is followed by a PersonType name, so
                        // isSenior becomes 1 only for PersonType.Senior. Anything else throws.
                        if (!def.StartsWith("is"))
                        {
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.FormatException, 
                                "Unexpected DataName.");
                        }

                        value = personType == (PersonType)Enum.Parse(typeof(PersonType), def.Replace("is", "")) ? 1 : 0;
                        break;
                }

                personMemRef.Data[0][personOffsetsMap[def]] = value;
            }

            // Day variables read purposeCounts as just filled from tours, before any half-tour
            // choice overwrites them.
            foreach (string def in dayMemRef.DataNames)
            {
                value = -1;

                switch (def)
                {
                    case "1+INMT":
                        value = purposeCounts[OutingPurposes.IndNonMnd] >= 1 ? 1 : 0;
                        break;
                    case "2+INMT":
                        value = purposeCounts[OutingPurposes.IndNonMnd] >= 2 ? 1 : 0;
                        break;
                    case "1+Work":
                        value = purposeCounts[OutingPurposes.Work] >= 1 ? 1 : 0;
                        break;
                    case "2+Work":
                        value = purposeCounts[OutingPurposes.Work] >= 2 ? 1 : 0;
                        break;
                    // Set only when the count is exactly 2, not 2 or more.
                    case "2University":
                        value = purposeCounts[OutingPurposes.University] == 2 ? 1 : 0;
                        break;
                    case "schoolEscortHT1":
                        value = schoolEscortHt1 > 0 ? 1 : 0;
                        break;
                    case "schoolEscortHT2":
                        value = schoolEscortHt2 > 0 ? 1 : 0;
                        break;
                    // Uses escort counts summed over both half tours. For example, nEscOut 1 and
                    // nEscIn 1 give 2, which sets the flag.
                    case "2+schoolEscort":
                        value = schoolEscortHt1 + schoolEscortHt2 > 1 ? 1 : 0;
                        break;
                    case "1+Mandatory":
                        value = purposeCounts[OutingPurposes.Mandatory] > 0 ? 1 : 0;
                        break;
                    case "1+FJT":
                        value = purposeCounts[OutingPurposes.FullyJointNMT] > 0 ? 1 : 0;
                        break;
                    default:
                        // A name such as numWork gives the Work tour count, and a purpose with no
                        // key throws KeyNotFoundException.
                        if (def.StartsWith("num"))
                        {
                            var purpose = (OutingPurposes)Enum.Parse(typeof(OutingPurposes), def.Replace("num", ""));
                            value = purposeCounts[purpose];
                        }
                        else
                        {
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.FormatException, "Unexpected column name.");
                        }

                        break;
                }

                dayMemRef.Data[0][dayOffsetmap[def]] = value;
            }
        }

        /// <summary>
        /// Walks the person's arrival-sorted tours once. It records the half-hour periods free
        /// before and after each tour, counts tours by purpose category, and sums school escort
        /// counts into the two ref totals.
        /// </summary>
        private void CollectVariableValuesForPersonFromTours(Dictionary<IList, int> availablePeriodsHT1, Dictionary<IList, int> availablePeriodsHT2, Dictionary<OutingPurposes, int> purposeCounts,
            List<IList> allTours, ref int schoolEscortHt1, ref int schoolEscortHt2)
        {
            // Every key is zeroed first, including any that an earlier half-tour choice added, so
            // the counts cover only this person's tours.
            foreach (OutingPurposes key in purposeCounts.Keys.ToArray())
            {
                purposeCounts[key] = 0;
            }

            IList previousTour, currentTour, nextTour;

            double halfTourDepart1, halfTourDepart2, arrival, departure;
            OutingPurposes activity, moveToPurpose;

            for (int currIdx = 0; currIdx < allTours.Count; currIdx++)
            {
                // Neighbors come from the sorted order, so the periods before a tour run from the
                // previous tour's departure and those after it run to the next tour's arrival.
                previousTour = (currIdx < 1) ? null : allTours[currIdx - 1];
                currentTour = allTours[currIdx];
                nextTour = (currIdx + 1 < allTours.Count) ? allTours[currIdx + 1] : null;

                // If no trip this is the beginning of the home based tour
                halfTourDepart1 = previousTour == null ? DayStartTimeOffset : previousTour.GetDouble(tourDepartureIdx);
                // The last tour uses DayStartTimeOffset as the next arrival, which the check below
                // moves to the next day.
                halfTourDepart2 = nextTour == null ? DayStartTimeOffset : nextTour.GetDouble(tourArrivalIdx);

                arrival = currentTour.GetDouble(tourArrivalIdx);

                // if the time is back at midnight we need to add 24 hours to arrival so we get (24, 25) to calculate available periods
                if (arrival < halfTourDepart1)
                {
                    // A previous departure of 23.0 and an arrival of 1.0 give 25.0, so there are
                    // (25 - 23) * 2 = 4 periods before the tour.
                    arrival = arrival + 24;
                }

                // The script calls this a 'durationHT1' and counts the half hour periods between the end of the previous
                // tour and the arrival, accounting for a previous tour that ended on the day before.
                availablePeriodsHT1[currentTour] = (int)Math.Round((arrival - halfTourDepart1) * 2);

                departure = currentTour.GetDouble(tourDepartureIdx);

                // if the next start is back at midnight we need to add 24 hours to it so we can calculate available periods
                if (halfTourDepart2 < departure)
                {
                    // For the last tour, departure 17.0 makes the next start 3.0 + 24 = 27.0,
                    // which gives (27 - 17) * 2 = 20 periods after it.
                    halfTourDepart2 = halfTourDepart2 + 24;
                }

                // Times off the half-hour grid are rounded to the nearest whole period.
                availablePeriodsHT2[currentTour] = (int)Math.Round((halfTourDepart2 - departure) * 2);

                activity = (OutingPurposes)currentTour.GetInt(tourPurpIdx);

                // Any stops for these activities are assumed to be PersonalBusiness stops
                // in the Model, Work and School stops are not separated into fixed and
                // flexible numbers.  Instead there is an independent choice process for
                // those stops.  Fixed Work and School stops are identified at the time
                // Tours are generated and output tables are prepared for their respective
                // choice processes.
                if (activity == OutingPurposes.SchoolEscort)
                {
                    // Each SchoolEscort tour counts as one Escort tour. Escort counts for a half
                    // tour are added only when that half tour names an escorted person.
                    purposeCounts[OutingPurposes.Escort]++;

                    if (!currentTour.IsEmpty(mandEscortHt1PersonIdx))
                    {
                        schoolEscortHt1 = schoolEscortHt1 + currentTour.GetInt(mandEscortHt1nEscortIdx);
                    }

                    if (!currentTour.IsEmpty(mandEscortHt2PersonIdx))
                    {
                        schoolEscortHt2 = schoolEscortHt2 + currentTour.GetInt(mandEscortHt2nEscortIdx);
                    }
                }
                else if (activity.IsFullyJointPurpose())
                {
                    // Fully joint tours count only under FullyJointNMT, whatever purpose they
                    // carry besides.
                    purposeCounts[OutingPurposes.FullyJointNMT]++;
                }
                else if (activity.IsIndNonMndPurpose())
                {
                    purposeCounts[OutingPurposes.IndNonMnd]++;
                    // Counts once under IndNonMnd, and once more under the purpose left after
                    // IndNonMnd is removed when that purpose has a key.
                    moveToPurpose = activity.RemovePurpose(OutingPurposes.IndNonMnd);
                    if (purposeCounts.ContainsKey(moveToPurpose))
                    {
                        purposeCounts[moveToPurpose]++;
                    }
                }
                else if (activity.ContainsPurpose(OutingPurposes.Mandatory))
                {
                    // A purpose that contains Mandatory increments only the Mandatory count, not
                    // its own key.
                    purposeCounts[OutingPurposes.Mandatory]++;
                }
                else if (purposeCounts.ContainsKey(activity))
                {
                    // Plain purposes with a key are counted directly, and those without one are
                    // ignored.
                    purposeCounts[activity]++;
                }
            }
        }

        /// <summary>
        /// Picks the person's rows from each household tour list, joins them and sorts them by
        /// arrival. The returned rows are the same objects used as keys for the available-period
        /// maps.
        /// </summary>
        private List<IList> CombineAndSortAllTours(List<IList> mandEscortToursForHh, List<IList> fullyJointToursForHh, List<IList> indNonMandToursForHh,
            List<IList> indNonMandEscToursForHh, IList person)
        {
            int personId = person.GetInt(personIdIdx);
            List<IList> mandEscortToursPers = mandEscortToursForHh.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);
            List<IList> fullyJointToursPers = fullyJointToursForHh.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);
            List<IList> indNonMandToursPers = indNonMandToursForHh.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);
            List<IList> indNonMandEscToursPers = indNonMandEscToursForHh.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);

            List<IList> tours = new List<IList>(mandEscortToursPers);
            tours.AddRange(fullyJointToursPers);
            tours.AddRange(indNonMandToursPers);
            tours.AddRange(indNonMandEscToursPers);
            // List.Sort does not keep the order of equal elements, so tours with the same arrival
            // may come out in either order.
            tours.Sort((x,y) => x.GetDouble(tourArrivalIdx).CompareTo(y.GetDouble(tourArrivalIdx)));
            return tours;
        }

        /// <summary>
        /// Fills the household scratch row once per household from the base row and the household's
        /// car row. Names not handled below are written as -1.
        /// </summary>
        protected void SetUpHouseholdVariables(MemoryDataReference<int> householdMemRef, Dictionary<string, int> householdOffsetsMap,
            List<IList> carsDataForZone, IList hhData, int hhId, int hhinc5s)
        {
            // We need to boostrap in these variables because we don't explictly go through and put all this data in memory before the run begins.
            // takes the place of gradually filling in the second dimension of the arrays
            // Set up one household at a time and run through each person in the household for speed
            // Variables that vary by person are set below in the Person table.
            IList carsDataForHh = carsDataForZone.Find(x => x.GetInt(carsHhIdIdx) == hhId);

            // Find returns null when the zone's car table has no row for this household, so a car
            // row must exist for each household.
            int numCars = carsDataForHh.GetInt(carsNcarsIdx);
            // Adults are household size minus the three child counts. For example, size 4 with one
            // child gives 3 adults.
            int adults = hhData.GetInt(hhSizeIdx) - (hhData.GetInt(hhChild1Idx) + hhData.GetInt(hhChild2Idx) + hhData.GetInt(hhChild3Idx));

            int value;

            foreach (string def in householdMemRef.DataNames)
            {
                value = -1;

                switch (def)
                {
                    case "hhinc5s":
                        value = hhinc5s;
                        break;
                    case "numCarsInHh":
                        value = carsDataForHh.GetInt(carsNcarsIdx);
                        break;
                    case "noCarsInHh":
                        value = carsDataForHh.GetInt(cars0carsIdx);
                        break;
                    case "wkGtCarGt0":
                        value = carsDataForHh.GetInt(carsWkGtCarsGt0Idx);
                        break;
                    case "adGtCarGt0":
                        // With 3 adults and 2 cars the flag is 1, while 0 cars always gives 0.
                        value = (numCars > 0 && adults > numCars) ? 1 : 0;
                        break;
                    case "hhIncLt20k":
                        // These flags compare the hhinc5s category code. hhIncLt40k and hhIncLt50k
                        // share one test, and code 3 sets both hhIncGt70k and hhInc70to100k.
                        value = hhinc5s == 0 ? 1 : 0;
                        break;
                    case "hhIncLt40k":
                    case "hhIncLt50k":
                        value = hhinc5s < 2 ? 1 : 0;
                        break;
                    case "hhInc20to40k":
                        value = hhinc5s == 1 ? 1 : 0;
                        break;
                    case "hhIncGt70k":
                        value = hhinc5s > 2 ? 1 : 0;
                        break;
                    case "hhInc70to100k":
                        value = hhinc5s == 3 ? 1 : 0;
                        break;
                    case "hhIncGt100k":
                        value = hhinc5s > 3 ? 1 : 0;
                        break;
                    case "hChildren":
                        value = hhData.GetInt(hhChildrenIdx);
                        break;
                    default:
                        break;
                }

                householdMemRef.Data[0][householdOffsetsMap[def]] = value;
            }
        }

        /// <summary>
        /// Looks up by name the column positions in the household, person, car, zone and
        /// stops-output tables. It is protected so subclasses can share it, and it must run before
        /// any row is read.
        /// </summary>
        protected void InitializeCommonColumnIndexes()
        {
            //////// HH indexes
            this.hhIdIdx = HouseholdBaseData.GetDataOffset("hhid");
            this.hhinc5sIdx = HouseholdBaseData.GetDataOffset("hhinc5s");
            this.hhSizeIdx = HouseholdBaseData.GetDataOffset("hhsize");
            this.hhChild1Idx = HouseholdBaseData.GetDataOffset("hchild1");
            this.hhChild2Idx = HouseholdBaseData.GetDataOffset("hchild2");
            this.hhChild3Idx = HouseholdBaseData.GetDataOffset("hchild3");
            this.hhChildrenIdx = HouseholdBaseData.GetDataOffset("hchildren");

            //////// Person Indexes

            this.personIdIdx = PersonBaseData.GetDataOffset("personId");
            this.personHhinc5sIdx = PersonBaseData.GetDataOffset("hhinc5s");
            this.personHhIdIdx = PersonBaseData.GetDataOffset("hhid");
            this.personTypeIdx = PersonBaseData.GetDataOffset("personType");
            this.personDapIdIdx = PersonBaseData.GetDataOffset("DAPId");
            this.personFemaleIdx = PersonBaseData.GetDataOffset("female");
            this.personAgeIdx = PersonBaseData.GetDataOffset("age");

            //////// Cars Indexes

            this.carsHhIdIdx = NCarsFromAA.GetDataOffset("hhid");
            this.carsNcarsIdx = NCarsFromAA.GetDataOffset("nCars");
            this.cars0carsIdx = NCarsFromAA.GetDataOffset("noCarsInHh");
            this.carsWkGtCarsGt0Idx = NCarsFromAA.GetDataOffset("wkGtCarGt0");

            //////// Zone Indexes

            this.zoneAreaIdx = Zones.GetDataOffset("area");
            this.zoneTerminalTimeIdx = Zones.GetDataOffset("term_time");
            this.zoneMixedUseDensityIdx = Zones.GetDataOffset("mix_dens");
            this.zoneEmploymentIdx = Zones.GetDataOffset("tot_emp");
            this.zoneHouseholdsIdx = Zones.GetDataOffset("households");

            // Positions in the stops output row that OutputStop writes to.
            this.stopHhZoneIdx = OutputStops.GetDataOffset("hhzon");
            this.stopHhInc5sIdx = OutputStops.GetDataOffset("hhinc5s");
            this.stopHhIdIdx = OutputStops.GetDataOffset("hhid");
            this.stopPersonIdx = OutputStops.GetDataOffset("personId");
            this.stopPersonTypeIdx = OutputStops.GetDataOffset("personType");
            this.stopTourIdx = OutputStops.GetDataOffset("tourId");
            this.stopTourPurpIdx = OutputStops.GetDataOffset("tourPurpose");
            this.stopStopIdx = OutputStops.GetDataOffset("stopId");
            this.stopHalfTourIdx = OutputStops.GetDataOffset("halfTour");
            this.stopPurposeIdx = OutputStops.GetDataOffset("purpose");
            this.stopNumEscortIdx = OutputStops.GetDataOffset("numEscort");
            this.stopArrLt900Idx = OutputStops.GetDataOffset("arrLt900");
            this.stopLn1PlusPerHt1 = OutputStops.GetDataOffset("availPrHt1");
            this.stopChoiceId = OutputStops.GetDataOffset("choiceId");
        }

        /// <summary>
        /// Adds the tour and fully joint link positions for this model on top of the common ones.
        /// </summary>
        private void InitializeColumnIndexes()
        {
            InitializeCommonColumnIndexes();
            this.tourZoneIdx = MandatoryAndSchoolEscortTours.GetDataOffset("homeZoneId");
            this.tourHhIdIdx = MandatoryAndSchoolEscortTours.GetDataOffset("hhid");
            this.tourPersonIdIdx = MandatoryAndSchoolEscortTours.GetDataOffset("personId");
            this.tourPurpIdx = MandatoryAndSchoolEscortTours.GetDataOffset("tourPurp");
            this.tourTourIdIdx = MandatoryAndSchoolEscortTours.GetDataOffset("persTourId");
            this.tourArrivalIdx = MandatoryAndSchoolEscortTours.GetDataOffset("arrival");
            this.tourDepartureIdx = MandatoryAndSchoolEscortTours.GetDataOffset("departure");
            this.tourDestZoneIdx = MandatoryAndSchoolEscortTours.GetDataOffset("destZoneId");
            this.mandEscortNoStopIdx = MandatoryAndSchoolEscortTours.GetDataOffset("noStopTour");
            this.mandEscortHt1PersonIdx = MandatoryAndSchoolEscortTours.GetDataOffset("esPrsOutId");
            this.mandEscortHt2PersonIdx = MandatoryAndSchoolEscortTours.GetDataOffset("esPrsInId");
            this.mandEscortHt1nEscortIdx = MandatoryAndSchoolEscortTours.GetDataOffset("nEscOut");
            this.mandEscortHt2nEscortIdx = MandatoryAndSchoolEscortTours.GetDataOffset("nEscIn");

            // The link table has its own layout, so its positions are looked up separately from
            // the tour tables.
            this.fullyJointPersonIdIdx = FullyJointPersonTourLinkTable.GetDataOffset("personId");
            this.fullyJointPersonZoneIdx = FullyJointPersonTourLinkTable.GetDataOffset("homeZoneId");
            this.fullyJointFirstPersonIdx = FullyJointPersonTourLinkTable.GetDataOffset("persTourId");
            this.fullyJointTourIdIdx = FullyJointPersonTourLinkTable.GetDataOffset("tourId");
        }

        /// <summary>
        /// Groups half-tour submodels by the purpose parsed from each component key. It assigns one
        /// configured out-of-vehicle weight to each purpose the first time that purpose is seen,
        /// and returns the Escort component separately.
        /// </summary>
        protected Dictionary<OutingPurposes, StopGenerationSubmodel[]> MapSubmodelsAndWeights(Dictionary<string, ModelComponent> ModelComponents, IEnumerable weightsFromConfig, 
            Dictionary<OutingPurposes, double> outOfVehicleWeightsMap, out StopGenerationEscortSubmodel escortSubmodel) 
        {
            // The weights list is required even when only the escort submodel is configured.
            if (weightsFromConfig == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.IndexOutOfRangeException, "OutOfVehicleWeights not specified.");
            }

            escortSubmodel = null;
            Dictionary<OutingPurposes, StopGenerationSubmodel[]> weightedSubmodels = new Dictionary<OutingPurposes, StopGenerationSubmodel[]>();

            IEnumerator weightEnumerator = weightsFromConfig.GetEnumerator();

            foreach (KeyValuePair<string, ModelComponent> element in ModelComponents)
            {
                // The Escort component takes no slot and consumes no weight.
                if (element.Key == "Escort")
                {
                    escortSubmodel = element.Value as StopGenerationEscortSubmodel;
                    continue;
                }

                // Keys other than Escort need a purpose name before a colon. A key without a colon
                // throws at descriptor[1], and a name that is not an OutingPurposes member makes
                // Enum.Parse throw.
                var descriptor = element.Key.Split(':');

                var purpose = (OutingPurposes)Enum.Parse(typeof(OutingPurposes), descriptor[0]);
                // The slot comes from whether the part after the colon contains the character 1.
                // For example, a suffix HT1 goes to slot 0 and HT2 to slot 1.
                int submodelIdx = descriptor[1].Contains('1') ? 0 : 1;

                if (!weightedSubmodels.ContainsKey(purpose))
                {
                    weightedSubmodels[purpose] = new StopGenerationSubmodel[2];
                    // Weights are consumed in the order the dictionary enumerates new purposes, so
                    // the configured list must follow that order.
                    weightEnumerator.MoveNext();
                    outOfVehicleWeightsMap[purpose] = Convert.ToDouble(weightEnumerator.Current.ToString());
                }

                weightedSubmodels[purpose][submodelIdx] = element.Value as StopGenerationSubmodel;
            }

            return weightedSubmodels;
        }

        /// <summary>
        /// Passed to string.Split to break a window such as 7:00To9:30 into its start and end
        /// times.
        /// </summary>
        private static readonly string[] TimesSeparator = new string[] { "To" };
    }
}
