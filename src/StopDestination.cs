/*
 * Chooses a destination zone for each intermediate stop on home-based and work-based tours and
 * writes one output record per stop. Run reads tours, stops and tour modes chunk by chunk, with
 * the chunkers splitting on home-zone columns. It hands each chunk to a task and writes the task
 * results in the order the chunks were read. Inside a task, each tour's stops are split into the
 * two half tours, shuffled, and chosen one at a time; each chosen zone becomes the anchor that the
 * next stop's detour distance and generalized time are measured against. Per-zone location values
 * are built in parallel from distance, generalized-time and transit-access data, and helper
 * methods keep the size-function segmentation in step with stop purpose, person type and income.
 * GetColumnOffsets must run before any of this, because every column field starts at -1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Collections;
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;
using log4net;
using System.Collections.Concurrent;

namespace ModelComponent
{
    /// <summary>
    /// SizeFunction and SegmentDefinitions must be set before Run. Each task builds its own
    /// SizeFunctionWithSegmentation and SegmentDefinition objects from them and sets segmentation
    /// only on those, so the shared instances keep their initial segmentation state.
    /// </summary>
    public class StopDestination : ModelComponent, ISizeFunctionConsumer, ISegmented
    {
        /// <summary>
        /// Written into the distIneligibleMode location column for a zone that a walk or bike tour
        /// cannot reach within the distance limits below. Every other zone gets 0 in that column.
        /// </summary>
        private const int DISTANCE_INELIGIBLE_VALUE = -1000;
        /// <summary>
        /// Limit for bike tours, compared with the nonmotorized distances of both stop legs. A zone
        /// is marked ineligible when either leg exceeds it, for example a leg of 16 against this
        /// limit of 15.
        /// </summary>
        private const int MAX_BIKE_DISTANCE = 15;
        /// <summary>
        /// Limit for every nonmotorized mode other than Bike, used as soon as IsNonMotorizedMode is
        /// true. A walk leg of 6 against this limit of 5 marks the zone ineligible.
        /// </summary>
        private const int MAX_WALK_DISTANCE = 5;

        /// <summary>
        /// The constructor replaces this with the model's zone count. It sizes the locationValues
        /// rows, the generalized-time arrays and every Parallel.For over zones, so zone numbers run
        /// from 1 to NZONES and row i belongs to zone i+1.
        /// </summary>
        private readonly int NZONES = int.MaxValue;
        /// <summary>
        /// Maximum number of chunk tasks left pending before Run blocks on the oldest one. The
        /// constructor sets it to 1, so each chunk's result is awaited right after its task is
        /// queued.
        /// </summary>
        private readonly int TASK_BUFFER_SIZE = 8;

        /// <summary>
        /// The four periods that SafeUpdateAccessesForTravelPeriods loads. Each period needs an
        /// entry in both transit matrix dictionaries that Run builds.
        /// </summary>
        private readonly TravelPeriod[] travelPeriods = new TravelPeriod[] { TravelPeriod.AM_Peak, TravelPeriod.Midday, TravelPeriod.Evening, TravelPeriod.PM_Peak };

        /// <summary>
        /// Used only to build ZonesSizeFunctionDurableCoeffMap from the model's durable coefficient
        /// map and the zones table name.
        /// </summary>
        Utils.Utils utils = new Utils.Utils();

        /// <summary>
        /// Allows paired runs of mc code.  1=HOMEBASED!=WORKBASED; 1+32= HOMEBASED==WORKBASED
        /// </summary>
        public int RandomSeedDecouplerOffset = 32;

        #region Column Offsets

        /// <summary>
        /// The seven vehicle-factor offsets come from the OutOfVehicleFactorByTourPurpose header.
        /// They index both outOfVehicleFactors and detourGenTimeCoeffsByTourPurpose, so the two
        /// constant tables must share one column order.
        /// </summary>
        private int col_vehicleFactor_school = -1;
        private int col_vehicleFactor_work = -1;
        private int col_vehicleFactor_university = -1;
        private int col_vehicleFactor_escort = -1;
        private int col_vehicleFactor_fullyJoint = -1;
        private int col_vehicleFactor_workbased = -1;
        private int col_vehicleFactor_indNonMnd = -1;

        // stop
        private int col_stops_hhzon = -1;
        /// <summary>
        /// The stops offsets are read from the home-based Stops header but are also applied to
        /// StopsWorkBased rows. Both stop files therefore need the same column layout.
        /// </summary>
        private int col_stops_hhinc5s = -1;
        private int col_stops_hhid = -1;
        private int col_stops_personId = -1;
        private int col_stops_personType = -1;
        private int col_stops_tourId = -1;
        private int col_stops_tourPurpose = -1;
        private int col_stops_stopId = -1;
        private int col_stops_halfTour = -1;
        private int col_stops_purpose = -1;
        private int col_stops_destZone = -1;
        private int col_stops_time = -1;

        // home based tour
        private int col_tours_personId = -1;
        /// <summary>
        /// The home-based tour offsets are used for the Tours file only. Work-based tours use the
        /// col_toursWb_ set, which has an origin zone column of its own.
        /// </summary>
        private int col_tours_hhId = -1;
        private int col_tours_persTourId = -1;
        private int col_tours_tourPurp = -1;
        private int col_tours_arrival = -1;
        private int col_tours_departure = -1;
        private int col_tours_homeZoneId = -1;
        private int col_tours_destZoneId = -1;
        private int col_tours_noStopTour = -1;
        private int col_tours_esPrsOutId = -1;
        private int col_tours_esTrOutId = -1;
        private int col_tours_esPrsInId = -1;
        private int col_tours_esTrInId = -1;

        // work based tour
        private int col_toursWb_personId = -1;
        /// <summary>
        /// The work-based offsets are read from the ToursWorkBased header. origZoneId is what
        /// separates work-based tours, because their stops are measured from that zone rather than
        /// from home.
        /// </summary>
        private int col_toursWb_hhId = -1;
        private int col_toursWb_persTourId = -1;
        private int col_toursWb_tourPurp = -1;
        private int col_toursWb_arrival = -1;
        private int col_toursWb_departure = -1;
        private int col_toursWb_homeZoneId = -1;
        private int col_toursWb_origZoneId = -1;
        private int col_toursWb_destZoneId = -1;
        private int col_toursWb_parentMode = -1;
        private int col_toursWb_parArrive = -1;
        private int col_toursWb_parDepart = -1;

        // tour mode
        private int col_tourMode_personId = -1;
        /// <summary>
        /// The tour mode offsets come from the home-based TourModeChoice header, but the work-based
        /// mode chunker and lookups reuse them. The work-based mode file therefore needs the same
        /// layout.
        /// </summary>
        private int col_tourMode_persTourId = -1;
        private int col_tourMode_homeZoneId = -1;
        private int col_tourMode_tourMode = -1;

        // zones
        private int col_zones_term_time = -1;
        /// <summary>
        /// The zone offsets index rows of the Zones table: terminal time feeds generalized highway
        /// times, and rural and cbd are copied into locationValues once per task.
        /// </summary>
        private int col_zones_rural = -1;
        private int col_zones_cbd = -1;

        // locationSet
        private int col_locationSet_logDetDistByStopPurpose = -1;
        /// <summary>
        /// Unlike the other offsets, the locationSet columns are fixed positions 0 through 16
        /// assigned in GetColumnOffsets. They index the second dimension of locationValues, whose
        /// width is the model's LocationCoefficientsLength.
        /// </summary>
        private int col_locationSet_logDetDistByTourModeAndHalfTour = -1;
        private int col_locationSet_logDetDistByStopPurposeIfWorkTour = -1;
        private int col_locationSet_detAccIsMotorized = -1;
        private int col_locationSet_detAccMotorFJ = -1;
        private int col_locationSet_detAccMotorWork = -1;
        private int col_locationSet_rural = -1;
        private int col_locationSet_cbd = -1;
        private int col_locationSet_twacc_IsTransit = -1;
        private int col_locationSet_intrazonalWalkTourMode = -1;
        private int col_locationSet_intrazonalMandatoryTour = -1;
        private int col_locationSet_intrazonalShopStop = -1;
        private int col_locationSet_baseMandHt1 = -1;
        private int col_locationSet_baseMandHt2 = -1;
        private int col_locationSet_baseNonMandHt1 = -1;
        private int col_locationSet_baseNonMandHt2 = -1;
        private int col_locationSet_distIneligibleMode = -1;

        // DerivedValues
        private int col_derivedValues_stopPurpose = -1;
        /// <summary>
        /// tourModeByHalfTour holds the mode number, negated on the second half tour. A change in
        /// this value forces the model's segmentation to be set again.
        /// </summary>
        private int col_derivedValues_tourModeByHalfTour = -1;

        // DerivedValuesForSizeFn
        private int col_derivedValuesForSizeFn_compoundSegment = -1;
        /// <summary>
        /// compoundSegment and uniTourOrStop are the two keys written into the size function's
        /// segmentation row by UpdateSizeFunctionSegmentationAsNeeded.
        /// </summary>
        private int col_derivedValuesForSizeFn_uniTourOrStop = -1;
        #endregion

        /// <summary>
        /// Must be a SizeFunctionWithSegmentation, because each task casts it with "as" and passes
        /// the result to the SizeFunctionWithSegmentation copy constructor.
        /// </summary>
        public SizeFunction SizeFunction { get; set; }
        public SegmentDefinition[] SegmentDefinitions { get; set; }

        /// <summary>
        /// First row of the OutOfVehicleFactorByTourPurpose constant table, filled at the start of
        /// Run. It is read through GetVehicleFactors and scales out-of-vehicle and terminal time in
        /// the generalized-time methods.
        /// </summary>
        protected double[] outOfVehicleFactors;
        /// <summary>
        /// First row of the GeneralizedTimeCoeffsByTourPurpose constant table, filled at the start
        /// of Run. It is indexed with the same offsets as outOfVehicleFactors, and the chosen value
        /// multiplies each zone's detour time.
        /// </summary>
        protected double[] detourGenTimeCoeffsByTourPurpose;

        /// <summary>
        /// Built in Run before SizeFunction.InitializeDurableLocationValues, which receives it
        /// together with the Zones reference.
        /// </summary>
        private List<Utils.ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap { get; set; }

        /// <summary>
        /// Only stores the zone count and sets the task buffer to one. Data references, matrices
        /// and column offsets are resolved later, in Run.
        /// </summary>
        public StopDestination(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase) : base(monteCarlo, modelComponentBase)
        {
            // Overwrites the int.MaxValue initializer. Arrays must not be sized before this runs.
            this.NZONES = modelComponentBase.numberOfZones;
            TASK_BUFFER_SIZE = 1;
        }

        /// <summary>
        /// Returns true, so Run always goes past its early -1 return.
        /// </summary>
        private bool ReadyToRun()
        {
            return true;
        }

        /// <summary>
        /// Caches column positions so that rows can later be read by index instead of by name. Run
        /// calls it after the data references are resolved and before the first task starts. Any
        /// zone-level, tour or stop read that happens before this call would use the initial -1
        /// offsets.
        /// </summary>
        private void GetColumnOffsets(
                    IDataReference stopsRef,
                    IDataReference toursRef,
                    IDataReference toursWbRef,
                    IDataReference tourModeChoiceRef,
                    IDataReference zones,
                    IDataReference outputStopsRef,
                    IDataReference outOfVehicleFactorByTourPurposeRef
                    )
        {
            // Each GetDataOffset looks up a column name in the reference's header. The returned
            // positions are used on every row of that file and of files that share its layout.
            col_vehicleFactor_school = outOfVehicleFactorByTourPurposeRef.GetDataOffset("school");
            col_vehicleFactor_work = outOfVehicleFactorByTourPurposeRef.GetDataOffset("work");
            col_vehicleFactor_university = outOfVehicleFactorByTourPurposeRef.GetDataOffset("university");
            col_vehicleFactor_escort = outOfVehicleFactorByTourPurposeRef.GetDataOffset("escort");
            col_vehicleFactor_fullyJoint = outOfVehicleFactorByTourPurposeRef.GetDataOffset("fullyJoint");
            col_vehicleFactor_workbased = outOfVehicleFactorByTourPurposeRef.GetDataOffset("workbased");
            col_vehicleFactor_indNonMnd = outOfVehicleFactorByTourPurposeRef.GetDataOffset("indNonMnd");

            // stop
            col_stops_hhzon = stopsRef.GetDataOffset("hhzon");
            col_stops_hhinc5s = stopsRef.GetDataOffset("hhinc5s");
            col_stops_hhid = stopsRef.GetDataOffset("hhid");
            col_stops_personId = stopsRef.GetDataOffset("personId");
            col_stops_personType = stopsRef.GetDataOffset("personType");
            col_stops_tourId = stopsRef.GetDataOffset("tourId");
            col_stops_tourPurpose = stopsRef.GetDataOffset("tourPurpose");
            col_stops_stopId = stopsRef.GetDataOffset("stopId");
            col_stops_halfTour = stopsRef.GetDataOffset("halfTour");
            col_stops_purpose = stopsRef.GetDataOffset("purpose");
            col_stops_destZone = stopsRef.GetDataOffset("destZone");
            col_stops_time = stopsRef.GetDataOffset("time");

            // home based tour
            col_tours_personId = toursRef.GetDataOffset("personId");
            col_tours_hhId = toursRef.GetDataOffset("hhId");
            col_tours_persTourId = toursRef.GetDataOffset("persTourId");
            col_tours_tourPurp = toursRef.GetDataOffset("tourPurp");
            col_tours_arrival = toursRef.GetDataOffset("arrival");
            col_tours_departure = toursRef.GetDataOffset("departure");
            col_tours_homeZoneId = toursRef.GetDataOffset("homeZoneId");
            col_tours_destZoneId = toursRef.GetDataOffset("destZoneId");
            col_tours_noStopTour = toursRef.GetDataOffset("noStopTour");
            col_tours_esPrsOutId = toursRef.GetDataOffset("esPrsOutId");
            col_tours_esTrOutId = toursRef.GetDataOffset("esTrOutId");
            col_tours_esPrsInId = toursRef.GetDataOffset("esPrsInId");
            col_tours_esTrInId = toursRef.GetDataOffset("esTrInId");

            // work based tour
            col_toursWb_personId = toursWbRef.GetDataOffset("personId");
            col_toursWb_hhId = toursWbRef.GetDataOffset("hhId");
            col_toursWb_persTourId = toursWbRef.GetDataOffset("persTourId");
            col_toursWb_tourPurp = toursWbRef.GetDataOffset("tourPurp");
            col_toursWb_arrival = toursWbRef.GetDataOffset("arrival");
            col_toursWb_departure = toursWbRef.GetDataOffset("departure");
            col_toursWb_homeZoneId = toursWbRef.GetDataOffset("homeZoneId");
            col_toursWb_origZoneId = toursWbRef.GetDataOffset("origZoneId");
            col_toursWb_destZoneId = toursWbRef.GetDataOffset("destZoneId");
            col_toursWb_parentMode = toursWbRef.GetDataOffset("parentMode");
            col_toursWb_parArrive = toursWbRef.GetDataOffset("parArrive");
            col_toursWb_parDepart = toursWbRef.GetDataOffset("parDepart");

            // tour mode
            col_tourMode_personId = tourModeChoiceRef.GetDataOffset("personId");
            col_tourMode_persTourId = tourModeChoiceRef.GetDataOffset("persTourId");
            col_tourMode_homeZoneId = tourModeChoiceRef.GetDataOffset("homeZoneId");
            col_tourMode_tourMode = tourModeChoiceRef.GetDataOffset("tourMode");

            // zones
            col_zones_term_time = zones.GetDataOffset("term_time");
            col_zones_rural = zones.GetDataOffset("rural");
            col_zones_cbd = zones.GetDataOffset("cbd");

            // locationSet
            int ls = 0;
            // ls counts up from 0, so the seventeen locationSet columns take positions 0 to 16 in
            // exactly the order written here. Reordering these lines changes which location
            // coefficient each computed value is paired with.
            col_locationSet_logDetDistByStopPurpose = ls++;
            col_locationSet_logDetDistByTourModeAndHalfTour = ls++;
            col_locationSet_logDetDistByStopPurposeIfWorkTour = ls++;
            col_locationSet_detAccIsMotorized = ls++;
            col_locationSet_detAccMotorFJ = ls++;
            col_locationSet_detAccMotorWork = ls++;
            col_locationSet_rural = ls++;
            col_locationSet_cbd = ls++;
            col_locationSet_twacc_IsTransit = ls++;
            col_locationSet_intrazonalWalkTourMode = ls++;
            col_locationSet_intrazonalMandatoryTour = ls++;
            col_locationSet_intrazonalShopStop = ls++;
            col_locationSet_baseMandHt1 = ls++;
            col_locationSet_baseMandHt2 = ls++;
            col_locationSet_baseNonMandHt1 = ls++;
            col_locationSet_baseNonMandHt2 = ls++;
            col_locationSet_distIneligibleMode = ls++;

            // SegmentationValuesBySubsetOfStops (DerivedValues)
            col_derivedValues_stopPurpose = DataReferences["DerivedValues"].GetDataOffset("stopPurpose");
            col_derivedValues_tourModeByHalfTour = DataReferences["DerivedValues"].GetDataOffset("tourModeByHalfTour");

            // SegmentationValuesBySubsetOfStopsForSizeFn (DerivedValuesForSizeFn)
            col_derivedValuesForSizeFn_compoundSegment = DataReferences["DerivedValuesForSizeFn"].GetDataOffset("compoundSegment");
            col_derivedValuesForSizeFn_uniTourOrStop = DataReferences["DerivedValuesForSizeFn"].GetDataOffset("uniTourOrStop");
        }

        /// <summary>
        /// Picks the factor pair for a tour purpose. Work, School and University match only when
        /// the purpose is exactly that value, and escort-type purposes share the escort pair. Any
        /// other purpose is reduced to its IndNonMnd, FullyJointNMT and WorkBased bits, and one of
        /// those must remain alone. For example, a purpose carrying both IndNonMnd and WorkBased
        /// bits but no escort bit matches no inner case, and both outputs stay NaN.
        /// </summary>
        private void GetVehicleFactors(OutingPurposes tourPurpose, out double outOfVehicleFactor, out double inVehicleFactor)
        {
            // these are declared as out arguments, so init to a bogus value to make the compiler happy
            outOfVehicleFactor = double.NaN;
            inVehicleFactor = double.NaN;

            // The out-of-vehicle factor scales walk, wait and terminal minutes in the
            // generalized-time calculation. The second value comes from
            // detourGenTimeCoeffsByTourPurpose and later multiplies the detour time.
            switch (tourPurpose)
            {
                case OutingPurposes.Work:
                    outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_work];
                    inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_work];
                    break;
                case OutingPurposes.School:
                    outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_school];
                    inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_school];
                    break;
                case OutingPurposes.University:
                    outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_university];
                    inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_university];
                    break;
                case OutingPurposes.SchoolEscort:
                // Escort combined with WorkBased or IndNonMnd has to be matched here as an exact
                // combined value, because the default branch would otherwise send these purposes
                // to the workbased or indNonMnd factors.
                case (OutingPurposes.Escort | OutingPurposes.WorkBased):
                case (OutingPurposes.Escort | OutingPurposes.IndNonMnd):
                    outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_escort];
                    inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_escort];
                    break;
                default:
                    // Masking leaves only the three flags, so a purpose carrying other bits still
                    // maps by its tour type. If several of the three flags are set, or none of
                    // them, no inner case matches.
                    switch (tourPurpose & (OutingPurposes.IndNonMnd | OutingPurposes.FullyJointNMT | OutingPurposes.WorkBased))
                    {
                        case OutingPurposes.IndNonMnd:
                            outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_indNonMnd];
                            inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_indNonMnd];
                            break;
                        case OutingPurposes.FullyJointNMT:
                            outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_fullyJoint];
                            inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_fullyJoint];
                            break;
                        case OutingPurposes.WorkBased:
                            outOfVehicleFactor = outOfVehicleFactors[col_vehicleFactor_workbased];
                            inVehicleFactor = detourGenTimeCoeffsByTourPurpose[col_vehicleFactor_workbased];
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns 0 after writing every stop, or -1 only if ReadyToRun fails. Chunks are processed
        /// by tasks, but records reach outputStops in the order the chunks were read, because tasks
        /// are awaited first-in first-out.
        /// </summary>
        public override int Run()
        {
            DateTime startTime = DateTime.Now;
            if (!ReadyToRun())
                return -1;

            Console.WriteLine("StopDestination Run method starting {0}", DateTime.Now.ToLongDateString());

            // Collects one statistic per written stop, from the origin, tour destination, chosen
            // zone and detour distance. Its Count also serves as the stop total in the percentages
            // printed at the end.
            LocationChoiceSummary summary = new LocationChoiceSummary();

            var outOfVehicleFactorByTourPurposeConstantDR = DataReferences["OutOfVehicleFactorByTourPurpose"] as ConstantDataReference<double>;
            // Both constant tables supply only their first row, so each is a single vector indexed
            // by the vehicle-factor column offsets.
            outOfVehicleFactors = outOfVehicleFactorByTourPurposeConstantDR.FirstRow();

            var genTimeCoeffsByTourPurposeConstantDR = DataReferences["GeneralizedTimeCoeffsByTourPurpose"] as ConstantDataReference<double>;
            detourGenTimeCoeffsByTourPurpose = genTimeCoeffsByTourPurposeConstantDR.FirstRow();

            var stops = DataReferences["Stops"] as DbfDataReference;
            var stopsWorkBased = DataReferences["StopsWorkBased"] as DbfDataReference;
            var tours = DataReferences["Tours"] as DbfDataReference;
            var toursWorkBased = DataReferences["ToursWorkBased"] as DbfDataReference;
            var tourModeChoice = DataReferences["TourModeChoice"] as DbfDataReference;
            var tourModeWorkBased = DataReferences["TourModeChoiceWorkBased"] as DbfDataReference;
            var outputStops = DataReferences["OutputStops"] as DbfDataReference;
            // Derived from the input stop header before the file is opened. The record arrays
            // built in the tasks must follow this column order.
            List<DbfDataReference.ColumnDefinition> outputStopsCols = GetOutputColumnSet(stops, outputStops);

            IDataReference Zones = DataReferences["Zones"];
            // Optional. Without it the run still completes, but the summary is not written.
            DataReferences.TryGetValue("OutputDestinationChoiceStats", out IDataReference outputDestinationChoiceStats);

            // Both peak periods share the peak matrices and both off-peak periods share the
            // off-peak ones. The lookups by arrival and departure period below therefore resolve
            // to one of two matrices per access type.
            ConcurrentDictionary<TravelPeriod, MatrixReaderDataReference> walkToTransitMatricesByTravelPeriod =
                new ConcurrentDictionary<TravelPeriod, MatrixReaderDataReference>();
            walkToTransitMatricesByTravelPeriod[TravelPeriod.AM_Peak] = MatrixReferences["PeakWalkToTransit"];
            walkToTransitMatricesByTravelPeriod[TravelPeriod.Midday] = MatrixReferences["OffPeakWalkToTransit"];
            walkToTransitMatricesByTravelPeriod[TravelPeriod.PM_Peak] = MatrixReferences["PeakWalkToTransit"];
            walkToTransitMatricesByTravelPeriod[TravelPeriod.Evening] = MatrixReferences["OffPeakWalkToTransit"];
            ConcurrentDictionary<TravelPeriod, MatrixReaderDataReference> driveToTransitMatricesByTravelPeriod =
                new ConcurrentDictionary<TravelPeriod, MatrixReaderDataReference>();
            driveToTransitMatricesByTravelPeriod[TravelPeriod.AM_Peak] = MatrixReferences["PeakDriveToTransit"];
            driveToTransitMatricesByTravelPeriod[TravelPeriod.Midday] = MatrixReferences["OffPeakDriveToTransit"];
            driveToTransitMatricesByTravelPeriod[TravelPeriod.PM_Peak] = MatrixReferences["PeakDriveToTransit"];
            driveToTransitMatricesByTravelPeriod[TravelPeriod.Evening] = MatrixReferences["OffPeakDriveToTransit"];

            // Per-period access rows for the current origin zone. They start null and are filled
            // by SafeUpdateAccessesForTravelPeriods for home-based tours, or in place when a
            // work-based origin changes. Both dictionaries are shared by every chunk task.
            ConcurrentDictionary<TravelPeriod, double[]> walkToTransitAccessesForOriginZone = new ConcurrentDictionary<TravelPeriod, double[]>();
            walkToTransitAccessesForOriginZone[TravelPeriod.AM_Peak] = null;
            walkToTransitAccessesForOriginZone[TravelPeriod.Midday] = null;
            walkToTransitAccessesForOriginZone[TravelPeriod.PM_Peak] = null;
            walkToTransitAccessesForOriginZone[TravelPeriod.Evening] = null;
            ConcurrentDictionary<TravelPeriod, double[]> driveToTransitAccessesForOriginZone = new ConcurrentDictionary<TravelPeriod, double[]>();
            driveToTransitAccessesForOriginZone[TravelPeriod.AM_Peak] = null;
            driveToTransitAccessesForOriginZone[TravelPeriod.Midday] = null;
            driveToTransitAccessesForOriginZone[TravelPeriod.PM_Peak] = null;
            driveToTransitAccessesForOriginZone[TravelPeriod.Evening] = null;

            // SetDefaultCore selects the a3pdist core, so indexing this matrix by zone returns
            // motorized distances from that core.
            MatrixReaderDataReference MotorizedDistanceMatrix = MatrixReferences["DistanceMatrixOD"];
            MotorizedDistanceMatrix.SetDefaultCore("a3pdist");
            MatrixReaderDataReference NonMotorizedDistanceMatrix = MatrixReferences["NonMotorized"];

            // Must come before InitializeDurableLocationValues, which consumes the map.
            ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(ModelComponentBase.sizeFunctionDurableCoeffMap, Zones.Name);

            GetColumnOffsets(
                    stops,
                    tours, toursWorkBased,
                    tourModeChoice,
                    Zones,
                    outputStops,
                    outOfVehicleFactorByTourPurposeConstantDR
                    );

            // Durable size-function values are computed once here from the Zones table. Each task
            // then constructs its own size function from this initialized object.
            SizeFunction.InitializeDurableLocationValues(Zones, ZonesSizeFunctionDurableCoeffMap);

            // Stop purposes are ANDed with this mask before they enter segmentation. Bits outside
            // the seven listed purposes, such as the School or tour-type flags, therefore never
            // split segments.
            OutingPurposes stopPurposeSegmentationMask =
                    OutingPurposes.Work
                    | OutingPurposes.University
                    | OutingPurposes.Meal
                    | OutingPurposes.Shop
                    | OutingPurposes.PersonalBusiness
                    | OutingPurposes.SocialRecreation
                    | OutingPurposes.Escort
                    ;

            (DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>).AllocateDataRows(1);

            // Index constants for the two-element arrays that carry home-based and work-based data
            // side by side.
            int HOMEBASED = 0;
            int WORKBASED = 1;

            // Counters incremented from inside Parallel.For under Monitor locks on this. They are
            // reported at the end as shares of all zone evaluations.
            int statNDetourTimesLessThanZero = 0;
            int statNDetourDistancesLessThanZero = 0;

            // Filled by reference on each GetNextChunk call; whichChunk receives the key of the
            // chunk just read.
            List<IList>[] dataSplitByHomebasedWorkbased = new List<IList>[2];
            int? whichChunk = null;
            
            IList AllZonesData = Zones.AllData;

            // Origin column per tour type: home-based tours start at the home zone, work-based
            // tours at their own origin zone.
            int[] originZoneCol = new int[] { col_tours_homeZoneId, col_toursWb_origZoneId };
            // The finally block closes the output file even when a task or chunk read throws.
            try
            {
                outputStops.OpenFileForWriting(outputStopsCols);
                // All six chunkers split on home-zone columns, so stops and tour modes can be
                // fetched for the same key as the tours. The work-based chunkers reuse the
                // home-based column offsets. The using blocks dispose every chunker after the loop
                // and the final drain.
                using (var stopChunker = new DbfDataChunker(stops, col_stops_hhzon))
                using (var stopWbChunker = new DbfDataChunker(stopsWorkBased, col_stops_hhzon))
                using (var tourChunker = new DbfDataChunker(tours, col_tours_homeZoneId))
                using (var tourWbChunker = new DbfDataChunker(toursWorkBased, col_toursWb_homeZoneId))
                using (var tourModeChunker = new DbfDataChunker(tourModeChoice, col_tourMode_homeZoneId))
                using (var tourModeWBChunker = new DbfDataChunker(tourModeWorkBased, col_tourMode_homeZoneId))
                {
                    // Only the two tour files drive iteration. Stops and tour modes are pulled for
                    // the chunk key the coordinator reports, so a key that has stops but no tours
                    // is never processed.
                    DbfChunkCoordinator tourTourWbTourModeTourModeWbCoordinator = new DbfChunkCoordinator(tourChunker, tourWbChunker);
                    var asyncResults = new Queue<Task<List<object[]>>>(TASK_BUFFER_SIZE);
                    
                    // Each pass yields one chunk key and the home-based and work-based tour rows
                    // for that key.
                    while (tourTourWbTourModeTourModeWbCoordinator.GetNextChunk(ref dataSplitByHomebasedWorkbased[HOMEBASED], ref dataSplitByHomebasedWorkbased[WORKBASED], ref whichChunk))
                    {
                        // New lists are built so that the task holds its own list objects rather
                        // than the ones handed to GetNextChunk by reference on the next pass.
                        List<IList>[] dataSplitByHomebasedWorkbasedCopy = new List<IList>[2];
                        dataSplitByHomebasedWorkbasedCopy[HOMEBASED] = new List<IList>(dataSplitByHomebasedWorkbased[HOMEBASED]);
                        dataSplitByHomebasedWorkbasedCopy[WORKBASED] = new List<IList>(dataSplitByHomebasedWorkbased[WORKBASED]);

                        List<IList>[] stopSplitByHomebasedWorkbasedChunk = new List<IList>[2];
                        List<IList>[] tourModeSplitByHomebasedWorkbasedChunk = new List<IList>[2];

                        stopSplitByHomebasedWorkbasedChunk[HOMEBASED] = new List<IList>(stopChunker.GetMatchingChunk(whichChunk.Value));
                        stopSplitByHomebasedWorkbasedChunk[WORKBASED] = new List<IList>(stopWbChunker.GetMatchingChunk(whichChunk.Value));

                        tourModeSplitByHomebasedWorkbasedChunk[HOMEBASED] = new List<IList>(tourModeChunker.GetMatchingChunk(whichChunk.Value));
                        tourModeSplitByHomebasedWorkbasedChunk[WORKBASED] = new List<IList>(tourModeWBChunker.GetMatchingChunk(whichChunk.Value));

                        // Everything the task needs is passed as its state object, so later loop
                        // passes that change dataSplitByHomebasedWorkbased or whichChunk do not
                        // alter what a running task reads.
                        var state = Tuple.Create(dataSplitByHomebasedWorkbasedCopy, stopSplitByHomebasedWorkbasedChunk, tourModeSplitByHomebasedWorkbasedChunk, whichChunk.Value);
                        var asyncResult =
                            Task.Factory.StartNew(obj =>
                            {
                                var stateObj = obj as Tuple<List<IList>[], List<IList>[], List<IList>[], int>;

                                List<IList>[] toursSplitByHomebasedWorkbased = stateObj.Item1;
                                List<IList>[] stopsSplitByHomebasedWorkbased = stateObj.Item2;
                                List<IList>[] tourModesSplitByHomebasedWorkbased = stateObj.Item3;
                                int whichChunkSafe = stateObj.Item4;
                                // None as the starting value makes the first tour of the chunk
                                // recompute the origin generalized times, since no real mode
                                // matches it.
                                var lastWhichTour = TourMode.None;
                                var outputStopsToBeAdded = new List<object[]>();
                                
                                // Each task has its own one-row DerivedValues buffer, so
                                // segmentation values written during one chunk never reach another
                                // chunk's model.
                                MemoryDataReference<int> derivedValues = new MemoryDataReference<int>(DataReferences["DerivedValues"]);
                                derivedValues.AllocateDataRows(1);
                                int[] derivedValuesData = derivedValues.FirstRow();
                                // Set from the first stop of each half tour and written into every
                                // record of that half tour.
                                int incomeInDollars_5s = -1;
                                MatrixReaderDataReference[] transitMatricesByTourHalf = new MatrixReaderDataReference[2];
                                MatrixReaderDataReference[] highwayMatricesByTourHalf = new MatrixReaderDataReference[2];
                                
                                MemoryDataReference<int> derivedValuesForSizeFn = new MemoryDataReference<int>(DataReferences["DerivedValuesForSizeFn"]);
                                derivedValuesForSizeFn.AllocateDataRows(1);
                                int[] derivedValuesForSizeFnData = derivedValuesForSizeFn.FirstRow();
                                // int.MinValue never equals a compound segment, whose range is 1
                                // to 12, so the first non-school stop always pushes the
                                // size-function segmentation.
                                int lastCompoundSegmentForSizeFn = int.MinValue;
                                OutingPurposes lastStopPurpose = OutingPurposes.None;
                                OutingPurposes lastTourPurpose = OutingPurposes.None;
                                TimeSlot? lastArrTimeSlot = null, lastDepTimeSlot = null;

                                SizeFunctionWithSegmentation sizeFunctionCopy = new SizeFunctionWithSegmentation(SizeFunction as SizeFunctionWithSegmentation);
                                SegmentDefinition[] segDefsCopy = new SegmentDefinition[SegmentDefinitions.Length];
                                for (int idx = 0; idx < SegmentDefinitions.Length; idx++) 
                                    segDefsCopy[idx] = new SegmentDefinition(SegmentDefinitions[idx]);
                                
                                // The alternatives run from the first to the last
                                // altIntrinsicValues entry, converted to integers. Durable and
                                // transient coefficient sets come from index 0. The fallback
                                // generator is seeded from clock ticks masked to 31 bits, which
                                // keeps the seed a non-negative int that Convert.ToInt32 accepts.
                                LocationAlternativeSetWithSegmentation DCModel = new LocationAlternativeSetWithSegmentation(
                                                        Convert.ToInt32(ModelComponentBase.altIntrinsicValues[0]),
                                                        Convert.ToInt32(ModelComponentBase.altIntrinsicValues[ModelComponentBase.altIntrinsicValues.Length - 1]),
                                                        ModelComponentBase.durableCoeffs[0],
                                                        ModelComponentBase.transientCoeffs[0],
                                                        sizeFunctionCopy,
                                                        new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & 0x7FFFFFFF)),
                                                        segDefsCopy);

                                var RandomGenerator = MonteCarlo;
                                // With a reproducible source, the model and the shuffling
                                // generator both get new ReproducibleRandom objects with the same
                                // seed, so every task's draws depend only on the seed and the
                                // indexes passed in. Otherwise the model keeps its clock seed and
                                // shuffles use the shared MonteCarlo.
                                if (MonteCarlo is MonteCarlo && (MonteCarlo as MonteCarlo).reproRandom != null)
                                {
                                    DCModel.ReproducibleRandom = new ReproducibleRandom((MonteCarlo as MonteCarlo).reproRandom.Seed);
                                    RandomGenerator = new MonteCarlo(new ReproducibleRandom((MonteCarlo as MonteCarlo).reproRandom.Seed));
                                }

                                // One row per zone and one column per location coefficient. It is
                                // reused for every stop of the chunk, so per-zone flags set for
                                // one stop must be cleared before the next stop uses other zones.
                                double[,] locationValues = new double[NZONES, ((LocationFunction)DCModel).LocationCoefficientsLength];
                                // Rural and cbd flags depend only on the zone, so they are copied
                                // in once per task.
                                PrecalcZoneAttributeRelatedLocationData(locationValues, Zones);

                                double[] motorizedDistancesFromOriginZone = null;
                                double[] nonMotorizedDistancesFromOriginZone = null;

                                double[][] transitAccessesFromOriginZone = new double[2][];

                                // Index 0 holds times for the first half tour, taken from the
                                // arrival-period matrices, and index 1 holds times for the second
                                // half, taken from the departure-period matrices.
                                double[][] generalizedTimesFromOriginZone = new double[2][];
                                generalizedTimesFromOriginZone[0] = new double[NZONES];
                                generalizedTimesFromOriginZone[1] = new double[NZONES];
                                // -1 stands for no origin yet, so the first work-based tour always
                                // loads its origin rows and no reset is attempted for a zone that
                                // was never set.
                                int priorOriginZone = -1;
                                bool needToSetSizeFnSegment = true;

                                // Times from the current anchor zone, which starts at the tour
                                // destination and moves to each chosen stop. It is refilled
                                // whenever the anchor changes.
                                double[] generalizedTimesFromAnchorZone = new double[NZONES];
                                //Perform for each tour:
                                for (int htOrWb = HOMEBASED; htOrWb <= WORKBASED; htOrWb++)
                                {
                                    List<IList> stopDataSplitByHT = toursSplitByHomebasedWorkbased[htOrWb];
                                    List<IList> stopsChunkSplitByHT = stopsSplitByHomebasedWorkbased[htOrWb];
                                    List<IList> tourModeChunkSplitByHT = tourModesSplitByHomebasedWorkbased[htOrWb];

                                    bool isWorkBased = htOrWb == WORKBASED;
                                    // All home-based tours in a chunk start at the chunk key,
                                    // which is used as the one-based origin zone. Distance and
                                    // access rows are therefore loaded once for the whole chunk.
                                    // The shared access dictionaries are rewritten under a lock on
                                    // MotorizedDistanceMatrix.
                                    if (!isWorkBased)
                                    {
                                        motorizedDistancesFromOriginZone = MotorizedDistanceMatrix[whichChunkSafe];
                                        nonMotorizedDistancesFromOriginZone = NonMotorizedDistanceMatrix[whichChunkSafe];

                                        SafeUpdateAccessesForTravelPeriods(walkToTransitAccessesForOriginZone, walkToTransitMatricesByTravelPeriod, "WLKACC", whichChunkSafe, MotorizedDistanceMatrix);
                                        SafeUpdateAccessesForTravelPeriods(driveToTransitAccessesForOriginZone, driveToTransitMatricesByTravelPeriod, "DRACC", whichChunkSafe, MotorizedDistanceMatrix);
                                    }
                                    //For each tour InputDataStop in chunk (data for one HT or WB tour):
                                    foreach (IList tour in stopDataSplitByHT)
                                    {
                                        int personId = tour.GetInt(isWorkBased ? col_toursWb_personId : col_tours_personId);
                                        int persTourId = tour.GetInt(isWorkBased ? col_toursWb_persTourId : col_tours_persTourId);
                                        // The base of this tour's random indexes. Half tour 1
                                        // shuffles with base+0 and half tour 2 with base+1. The
                                        // choices use base+2, base+3 and so on, because
                                        // currentStopLocal starts at 1 and 1 is added.
                                        int monteCarloIndex = ReproducibleRandom.GetRandomIndex(personId, persTourId) + RandomSeedDecouplerOffset;

                                        // A linear scan of the chunk's stops that matches on
                                        // person and person-tour id. Each tour rescans the whole
                                        // list.
                                        List<IList> stopsOnThisTour = stopsChunkSplitByHT
                                                    .FindAll(x => x.GetInt(col_stops_personId) == personId && x.GetInt(col_stops_tourId) == persTourId);

                                        // Tours with no stops produce no records and leave the
                                        // last-seen mode, purpose, time slots and origin
                                        // unchanged.
                                        if (stopsOnThisTour.Count == 0)
                                        {
                                            //no stops on this tour
                                            continue; 
                                        }

                                        int hhId = tour.GetInt(isWorkBased ? col_toursWb_hhId : col_tours_hhId);
                                        OutingPurposes tourPurpose = (OutingPurposes)tour.GetInt(isWorkBased ? col_toursWb_tourPurp : col_tours_tourPurp);

                                        bool isWorkPurpose = tourPurpose.IsWorkPurpose();
                                        bool isSchoolPurpose = tourPurpose == OutingPurposes.School;
                                        bool isUniversityPurpose = tourPurpose == OutingPurposes.University;

                                        bool isWorkBasedPurpose = tourPurpose.IsWorkBasedPurpose();

                                        bool isFullyJointPurpose = tourPurpose.IsFullyJointPurpose();

                                        // One-based zone number. The zero-based copy indexes
                                        // distance, access and generalized-time arrays, while the
                                        // one-based form indexes matrices and the reset helper.
                                        int origZone = tour.GetInt(originZoneCol[htOrWb]);
                                        int originZoneZeroBased = origZone - 1;
                                        TimeSlot arrTimeSlot = tour.GetDouble(isWorkBased ? col_toursWb_arrival : col_tours_arrival).ToTimeSlotFrom24HrTime();
                                        TravelPeriod departArrTravelPeriod = arrTimeSlot.ToTravelPeriod();
                                        TimeSlot depTimeSlot = tour.GetDouble(isWorkBased ? col_toursWb_departure : col_tours_departure).ToTimeSlotFrom24HrTime();
                                        TravelPeriod departDepTravelPeriod = depTimeSlot.ToTravelPeriod();

                                        // List.Find returns null when no row matches, so every
                                        // tour with stops is expected to have a mode row for the
                                        // same person and tour in the matching mode chunk.
                                        IList tourModeRow =
                                                            tourModeChunkSplitByHT.Find(x => x.GetInt(col_tourMode_personId) == personId && x.GetInt(col_tourMode_persTourId) == persTourId);
                                        TourMode tourMode = (TourMode)tourModeRow.GetInt(col_tourMode_tourMode);

                                        bool isTransitMode = tourMode.IsTransitMode();
                                        bool isAutoModel = tourMode.IsAutoMode();
                                        bool isNonMotorizedMode = tourMode.IsNonMotorizedMode();
                                        // these are declared as out arguments, so init to a bogus value to make the compiler happy
                                        double outOfVehicleFactor = double.NaN;
                                        double genTimeCoefficientByTourPurpose = double.NaN;
                                        // Any NaN left by GetVehicleFactors flows into every
                                        // generalized time and detour for this tour.
                                        GetVehicleFactors(tourPurpose, out outOfVehicleFactor, out genTimeCoefficientByTourPurpose);

                                        int tourDestinationZone = tour.GetInt(isWorkBased ? col_toursWb_destZoneId : col_tours_destZoneId);

                                        // A work-based origin can differ between tours, so its
                                        // distance and access rows are reloaded whenever it
                                        // changes. The access rows are written straight into the
                                        // dictionaries that home-based processing also uses.
                                        if (isWorkBased && origZone != priorOriginZone)
                                        {
                                            motorizedDistancesFromOriginZone = MotorizedDistanceMatrix[origZone];
                                            nonMotorizedDistancesFromOriginZone = NonMotorizedDistanceMatrix[origZone];
                                            walkToTransitAccessesForOriginZone[TravelPeriod.AM_Peak] = walkToTransitMatricesByTravelPeriod[TravelPeriod.AM_Peak]["WLKACC", origZone];
                                            walkToTransitAccessesForOriginZone[TravelPeriod.Midday] = walkToTransitMatricesByTravelPeriod[TravelPeriod.Midday]["WLKACC", origZone];
                                            walkToTransitAccessesForOriginZone[TravelPeriod.PM_Peak] = walkToTransitMatricesByTravelPeriod[TravelPeriod.PM_Peak]["WLKACC", origZone];
                                            walkToTransitAccessesForOriginZone[TravelPeriod.Evening] = walkToTransitMatricesByTravelPeriod[TravelPeriod.Evening]["WLKACC", origZone];
                                            driveToTransitAccessesForOriginZone[TravelPeriod.AM_Peak] = driveToTransitMatricesByTravelPeriod[TravelPeriod.AM_Peak]["DRACC", origZone];
                                            driveToTransitAccessesForOriginZone[TravelPeriod.Midday] = driveToTransitMatricesByTravelPeriod[TravelPeriod.Midday]["DRACC", origZone];
                                            driveToTransitAccessesForOriginZone[TravelPeriod.PM_Peak] = driveToTransitMatricesByTravelPeriod[TravelPeriod.PM_Peak]["DRACC", origZone];
                                            driveToTransitAccessesForOriginZone[TravelPeriod.Evening] = driveToTransitMatricesByTravelPeriod[TravelPeriod.Evening]["DRACC", origZone];

                                            // Clears the base flags that
                                            // SetZoneSpecificLocationValues left on the previous
                                            // origin's row. The helper takes one-based zones, and
                                            // priorOriginZone is one-based.
                                            if (priorOriginZone != -1)
                                            {
                                                ResetOriginZoneRelatedLocationValues(locationValues, priorOriginZone);
                                            }
                                        }

                                        // Matrices are chosen by half tour: index 0 follows the
                                        // arrival time slot's period and index 1 the departure's.
                                        // For a non-transit tour the transit entries keep their
                                        // previous values and only the highway entries are
                                        // refreshed.
                                        if (isTransitMode)
                                        {
                                            if (tourMode == TourMode.DriveToTransit)
                                            {
                                                transitMatricesByTourHalf[0] = driveToTransitMatricesByTravelPeriod[arrTimeSlot.ToTravelPeriod()];
                                                transitMatricesByTourHalf[1] = driveToTransitMatricesByTravelPeriod[depTimeSlot.ToTravelPeriod()];
                                                transitAccessesFromOriginZone[0] = driveToTransitAccessesForOriginZone[arrTimeSlot.ToTravelPeriod()];
                                                transitAccessesFromOriginZone[1] = driveToTransitAccessesForOriginZone[depTimeSlot.ToTravelPeriod()];
                                            }
                                            else
                                            {
                                                transitMatricesByTourHalf[0] = walkToTransitMatricesByTravelPeriod[arrTimeSlot.ToTravelPeriod()];
                                                transitMatricesByTourHalf[1] = walkToTransitMatricesByTravelPeriod[depTimeSlot.ToTravelPeriod()];
                                                transitAccessesFromOriginZone[0] = walkToTransitAccessesForOriginZone[arrTimeSlot.ToTravelPeriod()];
                                                transitAccessesFromOriginZone[1] = walkToTransitAccessesForOriginZone[depTimeSlot.ToTravelPeriod()];
                                            }
                                        }
                                        else
                                        {
                                            // Highway matrices are per time slot rather than per
                                            // period. Walk and bike tours also pass through here,
                                            // although their generalized times come out as zero.
                                            highwayMatricesByTourHalf[0] = HighwayMatricesByTimeSlot[(int)arrTimeSlot];
                                            highwayMatricesByTourHalf[1] = HighwayMatricesByTimeSlot[(int)depTimeSlot];
                                        }

                                        // The origin generalized times are recomputed only when
                                        // origin, mode, tour purpose or the time slots of the
                                        // matrices change. This relies on tours with equal keys
                                        // following one another in the chunk.
                                        if (origZone != priorOriginZone || tourMode != lastWhichTour || tourPurpose != lastTourPurpose || arrTimeSlot != lastArrTimeSlot || depTimeSlot != lastDepTimeSlot)
                                        {
                                            DeriveGenTimesFromSingleZoneToAllZones(generalizedTimesFromOriginZone[0], tourMode, origZone, transitMatricesByTourHalf[0], highwayMatricesByTourHalf[0], outOfVehicleFactor, AllZonesData);
                                            DeriveGenTimesFromSingleZoneToAllZones(generalizedTimesFromOriginZone[1], tourMode, origZone, transitMatricesByTourHalf[1], highwayMatricesByTourHalf[1], outOfVehicleFactor, AllZonesData);
                                        }

                                        // Stops whose halfTour is neither 1 nor 2 fall into
                                        // neither list and are never written.
                                        List<IList> ht1Stops = stopsOnThisTour.FindAll(x => x.GetInt(col_stops_halfTour) == 1);
                                        List<IList> ht2Stops = stopsOnThisTour.FindAll(x => x.GetInt(col_stops_halfTour) == 2);
                                        List<IList>[] stopDataSplitHalftours = new List<IList>[] { ht1Stops, ht2Stops };

                                        double[] distancesFromAnchorZone = null;
                                        
                                        // Walk and bike tours measure every distance on the
                                        // nonmotorized matrix; all other modes use the motorized
                                        // core.
                                        double[] distancesFromOriginZone = tourMode.IsNonMotorizedMode() ? nonMotorizedDistancesFromOriginZone : motorizedDistancesFromOriginZone;

                                        int whichHalfTourOneBased = 1;
                                        int priorDestinationZone = -1;
                                        // Starts at 1 per tour and advances only after a zone is
                                        // chosen, so school stops do not consume random indexes.
                                        int currentStopLocal = 1;
                                        //Do this for each half tour:
                                        foreach (List<IList> stopsInHalfTour in stopDataSplitHalftours)
                                        {
                                            // An empty half tour still advances the counter, so a
                                            // tour with stops only on half 2 processes them as
                                            // half 2.
                                            if (stopsInHalfTour.Count == 0)
                                            {
                                                whichHalfTourOneBased++;
                                                continue;
                                            }

                                            int whichHalfTourZeroBased = whichHalfTourOneBased - 1;
                                            bool isHT1 = whichHalfTourOneBased == 1;
                                            
                                            bool isHT2 = whichHalfTourOneBased == 2;
                                            // The sign marks the half tour: mode 3 gives 3 on half
                                            // 1 and -3 on half 2. Half-tour-specific segments can
                                            // therefore share one column.
                                            int tourModeByHalfTour = isHT2 ? -(int)tourMode : (int)tourMode;
                                            if (derivedValuesData[col_derivedValues_tourModeByHalfTour] != tourModeByHalfTour)
                                            {
                                                derivedValuesData[col_derivedValues_tourModeByHalfTour] = tourModeByHalfTour;
                                                needToSetSizeFnSegment = true;
                                            }

                                            // The shuffled order is the order in which stops are
                                            // chained. Each chosen stop becomes the anchor for the
                                            // next one, so the shuffle decides which stop is
                                            // placed against the tour destination first.
                                            RandomGenerator.ShuffleList(stopsInHalfTour, monteCarloIndex + whichHalfTourZeroBased);

                                            //most of the attributes for the tour as a whole is shared by all stops, so that info is hoisted here.
                                            PersonType personType = (PersonType)stopsInHalfTour[0].GetInt(col_stops_personType);
                                            incomeInDollars_5s = stopsInHalfTour[0].GetInt(col_stops_hhinc5s);
                                            // The hhinc5s value from the first stop is compared
                                            // with 2: a value of 1 counts as low income, while 2
                                            // or more does not.
                                            bool isLowInc = incomeInDollars_5s < 2;

                                            int stopSequence = 1;
                                            // Each half tour starts its chain at the tour
                                            // destination, whatever zone the previous half tour
                                            // ended on.
                                            int anchorStopDestZone = tourDestinationZone;
                                            int anchorStopDestZoneZeroBased = anchorStopDestZone - 1;

                                            // Anchor-based distances and times are loaded here at
                                            // the start of each half tour. The per-stop check
                                            // below loads them again only when the anchor has
                                            // moved since the last stop.
                                            distancesFromAnchorZone = tourMode.IsNonMotorizedMode() ? NonMotorizedDistanceMatrix[anchorStopDestZone] : MotorizedDistanceMatrix[anchorStopDestZone];
                                            DeriveGenTimesFromSingleZoneToAllZones(generalizedTimesFromAnchorZone, tourMode, anchorStopDestZone, transitMatricesByTourHalf[whichHalfTourZeroBased], highwayMatricesByTourHalf[whichHalfTourZeroBased], outOfVehicleFactor, AllZonesData);
                                            double[] transitWalkAccessesFromAnchorZone = null;
                                            // Anchor access uses the half tour's transit matrix
                                            // and the access core that matches the mode. For
                                            // non-transit modes it stays null, and
                                            // TransitIsAccessibleOnBothLegsOfTrip is then never
                                            // called, because the IsTransitMode test
                                            // short-circuits first.
                                            if (isTransitMode)
                                            {
                                                if (tourMode == TourMode.WalkToTransit)
                                                {
                                                    transitWalkAccessesFromAnchorZone = transitMatricesByTourHalf[whichHalfTourZeroBased]["WLKACC", anchorStopDestZone];
                                                }
                                                else
                                                {
                                                    transitWalkAccessesFromAnchorZone = transitMatricesByTourHalf[whichHalfTourZeroBased]["DRACC", anchorStopDestZone];
                                                }
                                            }
                                            //For each stop on a half tour
                                            int stopCountAtStart = stopsInHalfTour.Count;
                                            foreach (IList stop in stopsInHalfTour)
                                            {
                                                stopCountAtStart--;

                                                // When the anchor has moved, the base flags are
                                                // cleared on the previous anchor's row. The helper
                                                // takes a one-based zone, which priorDestinationZone
                                                // is.
                                                if (priorDestinationZone != -1 && anchorStopDestZone != priorDestinationZone)
                                                {
                                                    ResetOriginZoneRelatedLocationValues(locationValues, priorDestinationZone);
                                                }
                                                if (anchorStopDestZone != priorDestinationZone)
                                                {
                                                    distancesFromAnchorZone = tourMode.IsNonMotorizedMode() ? NonMotorizedDistanceMatrix[anchorStopDestZone] : MotorizedDistanceMatrix[anchorStopDestZone];
                                                    DeriveGenTimesFromSingleZoneToAllZones(generalizedTimesFromAnchorZone, tourMode, anchorStopDestZone, transitMatricesByTourHalf[whichHalfTourZeroBased], highwayMatricesByTourHalf[whichHalfTourZeroBased], outOfVehicleFactor, AllZonesData);
                                                }

                                                //for each unique stop purpose in half tour - these are the segmentation variables.
                                                //Note these are cumulative; the new segmentation variable is combined with the existing segmentation vars.
                                                OutingPurposes stopPurpose = (OutingPurposes)stop.GetInt(col_stops_purpose);

                                                double logOfLocVal, logOfSizeFnVal, detourDistance;
                                                logOfLocVal = logOfSizeFnVal = detourDistance = 0;
                                                // School stops are not chosen. They keep zone,
                                                // distance and log values at their defaults in the
                                                // record, except that the anchor is set to the tour
                                                // destination, so the next stop's detour is measured
                                                // from there.
                                                if (stopPurpose == OutingPurposes.School)
                                                {
                                                    priorDestinationZone = anchorStopDestZone;
                                                    anchorStopDestZone = tourDestinationZone; //hard set to tourDestZone
                                                    anchorStopDestZoneZeroBased = anchorStopDestZone - 1;
                                                }
                                                else //regular business
                                                {
                                                    // Only the masked purpose bits are stored. A purpose
                                                    // change also forces the model's segmentation to be
                                                    // reset below.
                                                    if (lastStopPurpose != stopPurpose)
                                                    {
                                                        derivedValuesData[col_derivedValues_stopPurpose] = (int)stopPurpose & (int)stopPurposeSegmentationMask;
                                                        needToSetSizeFnSegment = true;
                                                    }

                                                    // Worked case: a full-time worker making a work stop
                                                    // in a low-income household gives 0+0+1=1. A
                                                    // non-worker making a shop stop in a higher-income
                                                    // household gives 6+3+3=12.
                                                    int compoundSegmentForSizeFn = CalcSizeFunctionCompoundSegmentation(stopPurpose & stopPurposeSegmentationMask, personType, isLowInc);
                                                    // OR-assignment keeps a pending reset alive even
                                                    // when this call reports no change.
                                                    needToSetSizeFnSegment |= UpdateSizeFunctionSegmentationAsNeeded(derivedValuesForSizeFnData, derivedValuesData, lastCompoundSegmentForSizeFn, compoundSegmentForSizeFn,
                                                                                                lastStopPurpose, stopPurpose,
                                                                                                lastTourPurpose, tourPurpose,
                                                                                                sizeFunctionCopy);

                                                    lastCompoundSegmentForSizeFn = compoundSegmentForSizeFn;

                                                    // Each iteration writes only its own zone's row of
                                                    // locationValues, so the parallel bodies never write
                                                    // the same cell. The only shared writes are the two
                                                    // counters, and those are guarded by a lock.
                                                    Parallel.For(0, NZONES, loopZoneZeroBased => {
                                                                                    // With accessible transit on both legs, the
                                                                                    // time-based detour below is skipped and stays 0.
                                                                                    bool IsTransit = tourMode.IsTransitMode() && TransitIsAccessibleOnBothLegsOfTrip(isHT1, transitAccessesFromOriginZone, transitWalkAccessesFromAnchorZone, originZoneZeroBased, loopZoneZeroBased, anchorStopDestZoneZeroBased);
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_twacc_IsTransit] = IsTransit ? 1 : 0;

                                                                                    //what we have here is five values for input to mc discrete.  
                                                                                    //Note that distance from orig to anchorstop is
                                                                                    //an "extra" value here - it's static for a half tour.  it should influence
                                                                                    //location choice, but does NOT go into the size fn; only direct house to stop distance goes in.
                                                                                    double resetOrigZone, onStop, resetStopDest;
                                                                                    resetOrigZone = onStop = resetStopDest = 0;

                                                                                    // Half 1 example: origin-to-anchor distance 5,
                                                                                    // origin-to-candidate 4 and anchor-to-candidate 3
                                                                                    // give a detour of 4+3-5=2. On half 2 the roles
                                                                                    // swap, with anchor-based distances to the origin
                                                                                    // and the candidate and the origin-based distance to
                                                                                    // the candidate.
                                                                                    if (isHT1)
                                                                                    {
                                                                                        resetOrigZone = distancesFromOriginZone[anchorStopDestZoneZeroBased];
                                                                                        onStop = distancesFromOriginZone[loopZoneZeroBased];
                                                                                        resetStopDest = distancesFromAnchorZone[loopZoneZeroBased];
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        resetOrigZone = distancesFromAnchorZone[originZoneZeroBased];
                                                                                        onStop = distancesFromAnchorZone[loopZoneZeroBased];
                                                                                        resetStopDest = distancesFromOriginZone[loopZoneZeroBased];
                                                                                    }

                                                                                    //Note: "resetOrigZone" always refers to the *production* end of the 
                                                                                    //half-tour being evaluated.  The output of the half-tour evaluation,
                                                                                    //when applicable, will have "anchorStopDestZone" as the destination for
                                                                                    //leg 1, "destZone" as the origin for leg 2 and "resetOrigZone" as the destination for leg 2.

                                                                                    //But the GeneralizedTime file has an origin on its rows and a destination on its columns.  So both the 
                                                                                    //code and math must vary depending on whether we're doing ht1 or ht2, and the "anchorStopDestZone" and
                                                                                    //the "resetOrigZone" variable roles get reversed for ht2.

                                                                                    double detourTimeViaAnchorStopToDest, detourTimeViaOrigToDest, detourTimeViaOrigToAnchorStop;
                                                                                    detourTimeViaAnchorStopToDest = detourTimeViaOrigToDest = detourTimeViaOrigToAnchorStop = 0;
                                                                                    int detourLocZone, stopDestLocZone, anchorStopDestLocZone;
                                                                                    detourLocZone = stopDestLocZone = anchorStopDestLocZone = 0;

                                                                                    // The three times stay 0 when transit is accessible,
                                                                                    // which makes the time detour 0 for that zone.
                                                                                    if (!IsTransit)
                                                                                    {
                                                                                        if (isHT1)
                                                                                        {
                                                                                            detourLocZone = anchorStopDestZoneZeroBased; stopDestLocZone = loopZoneZeroBased; anchorStopDestLocZone = originZoneZeroBased;
                                                                                            detourTimeViaAnchorStopToDest = generalizedTimesFromOriginZone[whichHalfTourZeroBased][detourLocZone];
                                                                                            detourTimeViaOrigToDest = generalizedTimesFromOriginZone[whichHalfTourZeroBased][stopDestLocZone];
                                                                                            detourTimeViaOrigToAnchorStop = generalizedTimesFromAnchorZone[stopDestLocZone];
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            detourLocZone = originZoneZeroBased; stopDestLocZone = loopZoneZeroBased; anchorStopDestLocZone = anchorStopDestZoneZeroBased;
                                                                                            detourTimeViaAnchorStopToDest = generalizedTimesFromAnchorZone[detourLocZone];
                                                                                            detourTimeViaOrigToDest = generalizedTimesFromAnchorZone[stopDestLocZone];
                                                                                            detourTimeViaOrigToAnchorStop = generalizedTimesFromOriginZone[whichHalfTourZeroBased][stopDestLocZone];
                                                                                        }
                                                                                    }
                                                                                    // Half 1 example: origin-to-candidate time 10,
                                                                                    // anchor-to-candidate time 8 and origin-to-anchor
                                                                                    // time 15 give 10+8-15=3 generalized minutes of
                                                                                    // detour.
                                                                                    double totalDetour = detourTimeViaOrigToDest + detourTimeViaOrigToAnchorStop - detourTimeViaAnchorStopToDest;
                                                                                    if (totalDetour < 0)
                                                                                    {
                                                                                        // Negative detours are always clamped to 0, but they
                                                                                        // are counted only when the ratio of the two-leg
                                                                                        // time to the direct time is below 0.93. With legs 4
                                                                                        // and 5 against a direct time of 15, 9/15=0.6 is
                                                                                        // counted.
                                                                                        if (Math.Abs((detourTimeViaOrigToDest + detourTimeViaOrigToAnchorStop) / detourTimeViaAnchorStopToDest) < 0.93)
                                                                                        {
                                                                                            bool lockTaken = false;
                                                                                            try
                                                                                            {
                                                                                                // The lockTaken form runs Monitor.Exit only if the
                                                                                                // lock was acquired, even when Enter throws.
                                                                                                Monitor.Enter(this, ref lockTaken);
                                                                                                statNDetourTimesLessThanZero++;
                                                                                            }
                                                                                            finally
                                                                                            {
                                                                                                if (lockTaken)
                                                                                                    Monitor.Exit(this);
                                                                                            }
                                                                                        }
                                                                                        totalDetour = 0;
                                                                                    }

                                                                                    // Scaled by the tour-purpose coefficient from
                                                                                    // detourGenTimeCoeffsByTourPurpose. A 3-minute
                                                                                    // detour with a coefficient of 0.5 becomes 1.5.
                                                                                    totalDetour = totalDetour * genTimeCoefficientByTourPurpose;
                                                                                    
                                                                                    // The same scaled detour feeds three columns: all
                                                                                    // motorized tours, work tours only and fully joint
                                                                                    // tours only. Walk and bike tours get 0 in all
                                                                                    // three.
                                                                                    double autoAccessibilityDetour = tourMode.IsNonMotorizedMode() ? 0 : totalDetour;
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_detAccIsMotorized] = autoAccessibilityDetour;
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_detAccMotorWork] = tourPurpose.IsWorkPurpose() ? autoAccessibilityDetour : 0;
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_detAccMotorFJ] = tourPurpose.IsFullyJointPurpose() ? autoAccessibilityDetour : 0;

                                                                                    // Negative distance detours are clamped to 0 the
                                                                                    // same way as times. The count uses the ratio of the
                                                                                    // two stop legs to the direct distance.
                                                                                    double totalDetourDistance = onStop + resetStopDest - resetOrigZone;
                                                                                    if (totalDetourDistance < 0)
                                                                                    {
                                                                                        if (Math.Abs((onStop + resetStopDest) / resetOrigZone) < 0.93)
                                                                                        {

                                                                                            bool lockTaken = false;
                                                                                            try
                                                                                            {
                                                                                                Monitor.Enter(this, ref lockTaken);
                                                                                                statNDetourDistancesLessThanZero++;
                                                                                            }
                                                                                            finally
                                                                                            {
                                                                                                if (lockTaken)
                                                                                                    Monitor.Exit(this);
                                                                                            }

                                                                                        }
                                                                                        totalDetourDistance = 0;
                                                                                    }
                                                                                    // Adding 1 keeps the log defined at a zero detour: a
                                                                                    // detour of 0 gives 0, and a detour of 2 gives log
                                                                                    // 3, about 1.10. The chosen zone's value is turned
                                                                                    // back into a distance after the choice.
                                                                                    double logDetourDistance = Math.Log(1 + totalDetourDistance);
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_logDetDistByStopPurpose] = logDetourDistance;
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_logDetDistByTourModeAndHalfTour] = logDetourDistance;
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_logDetDistByStopPurposeIfWorkTour] = tourPurpose.IsWorkPurpose() ? logDetourDistance : 0;

                                                                                    // Reset for every zone on every stop, because
                                                                                    // locationValues carries values over from the
                                                                                    // previous stop.
                                                                                    locationValues[loopZoneZeroBased, col_locationSet_distIneligibleMode] = 0;
                                                                                    if (tourMode.IsNonMotorizedMode())
                                                                                    {
                                                                                        int maxAllowableDistance = tourMode == TourMode.Bike ? MAX_BIKE_DISTANCE : MAX_WALK_DISTANCE;
                                                                                        // onStop and resetStopDest are the two legs through
                                                                                        // the candidate zone; the direct distance is not
                                                                                        // tested.
                                                                                        if (onStop > ((double)maxAllowableDistance) || resetStopDest > ((double)maxAllowableDistance))
                                                                                        {
                                                                                            locationValues[loopZoneZeroBased, col_locationSet_distIneligibleMode] = DISTANCE_INELIGIBLE_VALUE;
                                                                                        }
                                                                                    }
                                                    });

                                                    // Runs after the parallel loop because it writes the
                                                    // base flags on the origin row and the intrazonal
                                                    // flags on the anchor row, and the loop does not
                                                    // write those columns.
                                                    SetZoneSpecificLocationValues(locationValues, isHT1, tourPurpose, stop, tourMode, originZoneZeroBased, anchorStopDestZoneZeroBased, tourDestinationZone);

                                                    // Segmentation is pushed into the model only when
                                                    // mode, stop purpose or size-function keys have
                                                    // changed since the last push. Clearing the size
                                                    // function's transient values makes it recompute
                                                    // under the new segment.
                                                    if (needToSetSizeFnSegment)
                                                    {
                                                        foreach (SegmentDefinition segDef in SegmentDefinitions)
                                                        {
                                                            // Every segment definition must draw on
                                                            // DerivedValues, since only that row is kept up to
                                                            // date here. Any other data reference stops the run
                                                            // with an exception.
                                                            if (segDef.DataRef != "DerivedValues")
                                                            {
                                                                throw new ModelFramework.ModelFrameworkException(ModelFramework.ModelFrameworkException.Subtype.UnhandledException,
                                                                    "Expecting only DerivedValues here.");
                                                            }
                                                            DCModel.SetCurrentSegmentationValue(segDef.DataRef, derivedValuesData, false);
                                                        }
                                                        ((LocationFunction)sizeFunctionCopy).TransientValues = null;
                                                        needToSetSizeFnSegment = false;
                                                    }

                                                    // Transient values are cleared on every stop because
                                                    // the location values were rewritten for all zones.
                                                    DCModel.LocationValues = locationValues;
                                                    ((LocationFunction)DCModel).TransientValues = null;

                                                    // Returns a one-based zone number, which is why one
                                                    // is subtracted before it indexes locationValues and
                                                    // the model's arrays.
                                                    int chosenZone = DCModel.Choose(monteCarloIndex + currentStopLocal + 1);
                                                    if (isWorkBased)
                                                    {
                                                        // Work-based tours clear the base flags on their
                                                        // origin row after every choice, so the next tour's
                                                        // origin starts clean.
                                                        ResetOriginZoneRelatedLocationValues(locationValues, origZone);
                                                    }
                                                    // Clears the intrazonal flags on the anchor row that
                                                    // was just used. This helper takes a zero-based
                                                    // index, unlike the origin reset.
                                                    ResetAnchorZoneRelatedLocationValues(locationValues, anchorStopDestZoneZeroBased);
                                                    priorDestinationZone = anchorStopDestZone;
                                                    anchorStopDestZone = chosenZone;
                                                    anchorStopDestZoneZeroBased = anchorStopDestZone - 1;
                                                    // Reverses the log(1 + distance) transform for the
                                                    // chosen zone, so a stored log 3 becomes a detour
                                                    // distance of 2.
                                                    detourDistance = Math.Exp(locationValues[anchorStopDestZoneZeroBased, col_locationSet_logDetDistByTourModeAndHalfTour]) - 1;
                                                    currentStopLocal++;
                                                    // The location utility part and size function value
                                                    // of the chosen zone are logged for output, read
                                                    // from the same evaluation that made the choice.
                                                    logOfLocVal = Math.Log(((LocationFunction)DCModel).LocationValuePart[anchorStopDestZone - 1]);
                                                    logOfSizeFnVal = Math.Log(((LocationFunction)DCModel.SizeFunction).FunctionValues[anchorStopDestZone - 1]);
                                                }

                                                // Sixteen values in the order of GetOutputColumnSet.
                                                // The chunk key goes in the hhzon position and the
                                                // stop sequence in the stopId position. The time
                                                // column is always 0 and the last four fill
                                                // distance, tourMode, locUtil and sizeFun.
                                                outputStopsToBeAdded.Add(new object[] {
                                                    whichChunkSafe, incomeInDollars_5s, hhId, personId, (int)personType, persTourId, (int)tourPurpose,
                                                    stopSequence++, whichHalfTourOneBased, (int)stopPurpose, anchorStopDestZone, 0, detourDistance,
                                                    (int)tourMode, logOfLocVal, logOfSizeFnVal });
                                                summary.AddStat(origZone, tourDestinationZone, anchorStopDestZone, Math.Exp(locationValues[anchorStopDestZone - 1, col_locationSet_logDetDistByStopPurpose]) - 1);

                                                // Updated after school stops too, so a school stop
                                                // between two shop stops makes the second shop stop
                                                // re-set segmentation.
                                                lastStopPurpose = stopPurpose;
                                            }
                                            // After half 1 has been processed the next pass is
                                            // half 2. If half 1 was empty, the earlier increment
                                            // has already set it.
                                            whichHalfTourOneBased = 2;
                                        }
                                        // These last-seen values decide whether the next tour can
                                        // reuse the origin generalized times. They are updated
                                        // only for tours that had stops.
                                        lastWhichTour = tourMode;
                                        lastTourPurpose = tourPurpose;
                                        lastArrTimeSlot = arrTimeSlot;
                                        lastDepTimeSlot = depTimeSlot;
                                        priorOriginZone = origZone;
                                    }
                                }

                                return outputStopsToBeAdded;
                            }, state, TaskCreationOptions.PreferFairness);

                        asyncResults.Enqueue(asyncResult);

                        // With a buffer size of 1, each chunk's task is awaited as soon as it is
                        // queued, so chunks run one after another and only the zone loops run in
                        // parallel. Results are always written oldest task first.
                        if (asyncResults.Count >= TASK_BUFFER_SIZE)
                        {
                            List<object[]> taskResult = null;
                            asyncResult = asyncResults.Dequeue();
                            taskResult = asyncResult.Result;
                            foreach (object[] recordValues in taskResult)
                                outputStops.WriteRecord(recordValues);
                        }
                    }
                    // Writes whatever tasks are still queued once the tours run out, in the order
                    // they were queued.
                    foreach (var asyncResult in asyncResults)
                    {
                        var taskResult = asyncResult.Result;
                        foreach (object[] recordValues in taskResult)
                            outputStops.WriteRecord(recordValues);
                    }
                }
            }
            finally
            {
                // Closes the file on both normal and exceptional exit. The summary is written only
                // after a normal exit.
                outputStops.CloseFile();
            }

            if (outputDestinationChoiceStats != null)
            {
                summary.WriteSummary((IOutputDataReference)outputDestinationChoiceStats);
            }


            TimeSpan elapsedTime = DateTime.Now - startTime;

            // Each stop evaluates every zone, so the denominator is NZONES times the number of
            // stops. With 2 negative-distance cases over 100 zones and 10 stops the share is
            // 2/1000 = 0.2%. With no stops the division is 0/0 and prints NaN.
            Console.WriteLine("Number of stops where stop distance was less than direct distance = {0:N}, {1:P}", statNDetourDistancesLessThanZero, (double)statNDetourDistancesLessThanZero / (NZONES * summary.Count));
            Console.WriteLine("Number of stops where stop time was less than direct time = {0:N}, {1:P}", statNDetourTimesLessThanZero, (double)statNDetourTimesLessThanZero / (NZONES * summary.Count));
            Console.WriteLine("Stop Destination Choice finished in {0} hr {1} min {2} sec",
                                                    elapsedTime.Hours, elapsedTime.Minutes, elapsedTime.Seconds);

            return 0;
        }

        /// <summary>
        /// Many of the locationSet variables only need to be calculated once for a half-tour.
        /// These variables are set here.
        /// </summary>
        /// <param name="locationValues"></param>
        /// <param name="isHT1"></param>
        /// <param name="tourPurpose"></param>
        /// <param name="stop"></param>
        private void SetZoneSpecificLocationValues(double[,] locationValues, bool isHT1, OutingPurposes tourPurpose, IList stop,
            TourMode tourMode, int baseAKaOriginZoneZeroBased, int anchorAKaIntrazonalZoneZeroBased, int tourDestinationZone)
        {
            // The stop purpose is read again from the row. Only its simple purpose matters here,
            // through the shop test.
            OutingPurposes stopPurpose = (OutingPurposes)stop.GetInt(col_stops_purpose);

            // The four base flags form a one-hot set on the origin row. For example, a mandatory
            // tour on half 2 sets only baseMandHt2 to 1.
            bool isMandatory = tourPurpose.IsMandatoryPurpose();

            locationValues[baseAKaOriginZoneZeroBased, col_locationSet_baseMandHt1] = isMandatory && isHT1 ? 1 : 0;
            locationValues[baseAKaOriginZoneZeroBased, col_locationSet_baseMandHt2] = isMandatory && !isHT1 ? 1 : 0;

            locationValues[baseAKaOriginZoneZeroBased, col_locationSet_baseNonMandHt1] = !isMandatory && isHT1 ? 1 : 0;
            locationValues[baseAKaOriginZoneZeroBased, col_locationSet_baseNonMandHt2] = !isMandatory && !isHT1 ? 1 : 0;

            // Intrazonal flags mark the anchor row, meaning a stop placed in the anchor's own
            // zone. ResetAnchorZoneRelatedLocationValues must clear them before the anchor moves.
            locationValues[anchorAKaIntrazonalZoneZeroBased, col_locationSet_intrazonalMandatoryTour] = isMandatory ? 1 : 0;
            locationValues[anchorAKaIntrazonalZoneZeroBased, col_locationSet_intrazonalShopStop] = stopPurpose.GetSimplePurpose() == OutingPurposes.Shop ? 1 : 0;
            locationValues[anchorAKaIntrazonalZoneZeroBased, col_locationSet_intrazonalWalkTourMode] = tourMode == TourMode.Walk ? 1 : 0;
        }

        /// <summary>
        /// Takes a one-based zone and clears only the four base flags. Other columns on that row
        /// are overwritten on the next stop anyway.
        /// </summary>
        private void ResetOriginZoneRelatedLocationValues(double[,] locationValues, int previousOriginZone)
        {
            //Reset location values based on origin zone
            locationValues[previousOriginZone - 1, col_locationSet_baseMandHt1] = 0;
            locationValues[previousOriginZone - 1, col_locationSet_baseMandHt2] = 0;
            locationValues[previousOriginZone - 1, col_locationSet_baseNonMandHt1] = 0;
            locationValues[previousOriginZone - 1, col_locationSet_baseNonMandHt2] = 0;
        }

        /// <summary>
        /// Takes a zero-based row index, unlike the origin reset. It clears only the three
        /// intrazonal flags set by SetZoneSpecificLocationValues.
        /// </summary>
        private void ResetAnchorZoneRelatedLocationValues(double[,] locationValues, int previousAnchorStopDestZoneZeroBased)
        {
            //Reset location values based on prior destination zone
            locationValues[previousAnchorStopDestZoneZeroBased, col_locationSet_intrazonalWalkTourMode] = 0;
            locationValues[previousAnchorStopDestZoneZeroBased, col_locationSet_intrazonalMandatoryTour] = 0;
            locationValues[previousAnchorStopDestZoneZeroBased, col_locationSet_intrazonalShopStop] = 0;
        }

        /// <summary>
        /// Are transit accesses available from the tour origin to the loop zone and
        /// from the anchor stop to the loop zone?
        /// </summary>
        /// <param name="isHT1"></param>
        /// <param name="transitAccessesFromOriginZone">N2PAccess for both halves of tour</param>
        /// <param name="transitWalkAccessesFromAnchorZone">N2PAccess for loopZone to AnchorStop</param>
        /// <param name="originZoneZeroBased"></param>
        /// <param name="loopZoneZeroBased"></param>
        /// <param name="anchorZoneZeroBased"></param>
        /// <returns></returns>
        private bool TransitIsAccessibleOnBothLegsOfTrip(bool isHT1, double[][] transitAccessesFromOriginZone, double[] transitWalkAccessesFromAnchorZone, int originZoneZeroBased, int loopZoneZeroBased, int anchorZoneZeroBased)
        {
            // Starts true and is set false when a needed leg has zero access. A candidate that is
            // the origin or the anchor itself skips that leg's test, so the origin zone is judged
            // only on its anchor leg.
            bool transitIsNO_accessibleOnBothLegs = true;
            if (isHT1)
            {
                // Half 1 tests origin access from index 0, the arrival-period access row. Half 2
                // tests index 1, the departure-period row. Both halves test the anchor's access
                // row at the candidate zone.
                if ((originZoneZeroBased != loopZoneZeroBased && transitAccessesFromOriginZone[0][loopZoneZeroBased] == 0)
                    || (loopZoneZeroBased != anchorZoneZeroBased && transitWalkAccessesFromAnchorZone[loopZoneZeroBased] == 0))
                {
                    transitIsNO_accessibleOnBothLegs = false;
                }
            }
            else
            {
                if ((originZoneZeroBased != loopZoneZeroBased && transitAccessesFromOriginZone[1][loopZoneZeroBased] == 0)
                    || (loopZoneZeroBased != anchorZoneZeroBased && transitWalkAccessesFromAnchorZone[loopZoneZeroBased] == 0))
                {
                    transitIsNO_accessibleOnBothLegs = false;
                }
            }
            return transitIsNO_accessibleOnBothLegs;
        }


        /// <summary>
        /// Mostly analogous to DeriveGenTime except
        /// results in the genTime from a single zone to all zones (stored in resultGenTimes)
        /// 
        /// All transit generalized times must be un-cacheable due to the transit terminal time having to be (re)computed
        /// each iteration.
        /// </summary>
        /// <param name="originZone"></param>
        protected void DeriveGenTimesFromSingleZoneToAllZones(double[] resultGenTimes,
            TourMode tourMode, int originZone,
            MatrixReaderDataReference transitMatrix,
            MatrixReaderDataReference highwayMatrix,
            double outOfVehicleFactor,
            IList allZonesData)
        {
            // Callers reuse fixed NZONES arrays. A wrong length throws before anything is written,
            // so a partial result never remains.
            if (resultGenTimes.Length != NZONES)
            {
                throw new ArgumentException("resultGenTimes must be of Length NZONES.");
            }

            // Used for the highway branch's terminal-time lookup; transit times are read from row
            // data positioned by the one-based zone.
            int originZoneIndex = originZone - 1;
            if (tourMode.IsTransitMode())
            {
                // CurrentZone is set on a separate MatrixReaderDataReference constructed from the
                // given one, and CurrentRows is read from that object only.
                MatrixReaderDataReference transitMatrixCopy = new MatrixReaderDataReference(transitMatrix);
                transitMatrixCopy.CurrentZone = originZone;

                // Example: TRNTIME 20 and out-of-vehicle cores of 2, 3, 5 and 1 make 11. Adding
                // walk access 4 gives 15, and with a factor of 2 the result is 20+15×2=50. Drive
                // access is added to in-vehicle time instead, so it is not scaled.
                Parallel.For(0, NZONES, i =>
                {
                    double inVehicleTime = transitMatrixCopy.CurrentRows["TRNTIME"][i];
                    double outVehicleTime = 0;
                    // The array is rebuilt in every parallel iteration, so no iteration shares it
                    // with another.
                    string[] transitComponents = new string[] { "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
                    for (int idx = 0; idx < transitComponents.Length; idx++)
                    {
                        var c = transitComponents[idx];
                        outVehicleTime += transitMatrixCopy.CurrentRows[c][i];
                    }

                    if (tourMode == TourMode.DriveToTransit)
                    {
                        inVehicleTime += transitMatrixCopy.CurrentRows["DRACC"][i];
                    }
                    else
                    {
                        outVehicleTime += transitMatrixCopy.CurrentRows["WLKACC"][i];
                    }
                    resultGenTimes[i] = inVehicleTime + outVehicleTime * outOfVehicleFactor;
                });
            }
            else //i.e. auto mode
            {
                double[] highwayTimesFromOriginZone = null;

                MatrixReaderDataReference highwayMatrixCopy = new MatrixReaderDataReference(highwayMatrix);
                highwayMatrixCopy.CurrentZone = originZone;

                // DriveAlone and any mode without its own case read daptime. Walk and Bike leave
                // the row null, so every result is set to 0 just below.
                switch (tourMode)
                {
                    case TourMode.DriveAlone:
                    default:
                        { highwayTimesFromOriginZone = highwayMatrixCopy["daptime", originZone]; } break;
                    case TourMode.SharedRide2:
                        { highwayTimesFromOriginZone = highwayMatrixCopy["a2ptime", originZone]; } break;
                    case TourMode.SharedRide3:
                        { highwayTimesFromOriginZone = highwayMatrixCopy["a3ptime", originZone]; } break;
                    case TourMode.Walk:
                    case TourMode.Bike:
                        { break; }
                }

                if (highwayTimesFromOriginZone == null)
                {
                    for (int i = 0; i < NZONES; i++)
                    {
                        resultGenTimes[i] = 0;
                    }
                    return;
                }

                // Origin terminal time is read once. Each destination then adds its own: with
                // terminal times 2 and 3, a factor of 2 and a highway time of 12, the result is
                // 12+5×2=22.
                double originZoneTermTime = (allZonesData[originZoneIndex] as IList).GetDouble(col_zones_term_time);

                // Each iteration writes only resultGenTimes[i], and allZonesData row i must belong
                // to zone i+1.
                Parallel.For(0, NZONES, i =>
                {
                    var allZonesDataAtI = allZonesData[i] as IList;
                    double zoneDestTermTime = allZonesDataAtI.GetDouble(col_zones_term_time);
                    double terminalTime = zoneDestTermTime + originZoneTermTime;

                    resultGenTimes[i] = highwayTimesFromOriginZone[i]
                                    + terminalTime * outOfVehicleFactor;
                });
            }
        }

        /// <summary>
        /// Generalized time between a single origin zone and a single destination zone.
        /// </summary>
        /// <param name="tourMode"></param>
        /// <param name="originZone"></param>
        /// <param name="destZone"></param>
        /// <param name="transitMatrix"></param>
        /// <param name="highwayMatrix"></param>
        /// <param name="outOfVehicleFactor"></param>
        /// <param name="zones"></param>
        /// <returns></returns>
        protected double DeriveGenTime(TourMode tourMode, int originZone, int destZone,
            MatrixReaderDataReference transitMatrix,
            MatrixReaderDataReference highwayMatrix,
            double outOfVehicleFactor,
            IDataReference zones)
        {
            // Single-pair form of the all-zones method with the same arithmetic. It reads one
            // destination index from each matrix row rather than filling an array.
            double genTime = 0;

            // zero-based index as it will be used for comparison with zoneIndexes
            int destZoneIndex = destZone - 1;

            double totalInVehicleTime = 0;
            double totalOutOfVehicleTime = 0;
            string transitVariable;

            if (tourMode.IsTransitMode())
            {
                totalInVehicleTime = transitMatrix["TRNTIME", originZone][destZoneIndex];

                string[] transitComponents = new string[] { "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
                for (int idx = 0; idx < transitComponents.Length; idx++)
                {
                    transitVariable = transitComponents[idx];
                    totalOutOfVehicleTime += transitMatrix[transitVariable, originZone][destZoneIndex];
                }
                // As in the all-zones version, drive access counts as in-vehicle time and walk
                // access as out-of-vehicle time, scaled by outOfVehicleFactor.
                if (tourMode == TourMode.DriveToTransit)
                {
                    totalInVehicleTime += transitMatrix["DRACC", originZone][destZoneIndex];
                }
                else
                {
                    totalOutOfVehicleTime += transitMatrix["WLKACC", originZone][destZoneIndex];
                }

                genTime = totalInVehicleTime + totalOutOfVehicleTime * outOfVehicleFactor;
            }
            else
            {
                double[] timesFromOriginZone = null;
                switch (tourMode)
                {
                    case TourMode.DriveAlone:
                    default:
                        { timesFromOriginZone = highwayMatrix["daptime", originZone]; } break;
                    case TourMode.SharedRide2:
                        { timesFromOriginZone = highwayMatrix["a2ptime", originZone]; } break;
                    case TourMode.SharedRide3:
                        { timesFromOriginZone = highwayMatrix["a3ptime", originZone]; } break;
                    case TourMode.Walk:
                    // Walk and Bike return 0 before any terminal time is read, so nonmotorized
                    // pairs never depend on the zones table.
                    case TourMode.Bike:
                        { return 0; }
                }

                // Terminal times of both ends are summed and scaled by outOfVehicleFactor, and
                // then added to the in-vehicle highway time.
                double originZoneTermTime = (zones.AllData[originZone - 1] as IList).GetDouble(col_zones_term_time);
                double destZoneTermTime = (zones.AllData[destZoneIndex] as IList).GetDouble(col_zones_term_time);
                double terminalTime = destZoneTermTime + originZoneTermTime;

                totalInVehicleTime = timesFromOriginZone[destZoneIndex];
                genTime = totalInVehicleTime + terminalTime * outOfVehicleFactor;

            }
            return genTime;
        }

        /// <summary>
        /// Produces a size-function segment from 1 to 12: work stops take 1 to 6 and all other
        /// stops 7 to 12. Within each, low income takes the lower three values, and full-time,
        /// part-time and all other person types add 1, 2 and 3.
        /// </summary>
        private int CalcSizeFunctionCompoundSegmentation(OutingPurposes stopPurposeMasked, PersonType ptype2, bool isLowInc)
        {
            int compoundSegmentForSizeFn = 0;
            // Compared after masking, so only a stop purpose of exactly Work gets the 0 offset.
            compoundSegmentForSizeFn += stopPurposeMasked == OutingPurposes.Work ? 0 : 6;
            compoundSegmentForSizeFn += isLowInc ? 0 : 3;
            switch (ptype2)
            {
                case PersonType.FullTimeWorker: compoundSegmentForSizeFn += 1; break;
                case PersonType.PartTimeWorker: compoundSegmentForSizeFn += 2; break;
                default: compoundSegmentForSizeFn += 3; break;
            }

            return compoundSegmentForSizeFn;
        }


        /// <summary>
        /// The input columns up to and including time (hhzon ... destZone, time, in the order
        /// StopGeneration writes them), then distance, tourMode, locUtil and sizeFun. This order
        /// must match the records built in Run.
        /// </summary>
        private List<ModelFramework.DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference stopsInput, DbfDataReference output)
        {
            // Takes the input columns from position 0 through the time column inclusive. If time
            // is at position 11, that is twelve columns, and four more are appended to give the
            // sixteen values each record carries.
            List<ModelFramework.DbfDataReference.ColumnDefinition> stopTourChoiceOutputColumns = stopsInput.ColumnSpecs.GetRange(0, stopsInput.GetDataOffset("time") + 1);

            // Inserting at Count appends. distance, locUtil and sizeFun are floats of width 7 with
            // 2 decimals, while tourMode is a float of width 3 with none.
            stopTourChoiceOutputColumns.Insert(stopTourChoiceOutputColumns.Count,
                                                        new ModelFramework.DbfDataReference.ColumnDefinition("distance",
                                                                    ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Float, 7, 2));

            stopTourChoiceOutputColumns.Insert(stopTourChoiceOutputColumns.Count, new ModelFramework.DbfDataReference.ColumnDefinition("tourMode",
                                                        ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Float, 3, 0));

            stopTourChoiceOutputColumns.Insert(stopTourChoiceOutputColumns.Count, new ModelFramework.DbfDataReference.ColumnDefinition("locUtil",
                                                        ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Float, 7, 2));
            stopTourChoiceOutputColumns.Insert(stopTourChoiceOutputColumns.Count, new ModelFramework.DbfDataReference.ColumnDefinition("sizeFun",
                                                        ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Float, 7, 2));

            return stopTourChoiceOutputColumns;
        }

        /// <summary>
        /// Replaces the access row for each of the four travel periods with the given core's row
        /// for the zone. It holds a lock on lockObj throughout, so the four periods are written
        /// together.
        /// </summary>
        private void SafeUpdateAccessesForTravelPeriods(ConcurrentDictionary<TravelPeriod, double[]> accesses, ConcurrentDictionary<TravelPeriod, MatrixReaderDataReference> matrices, string matrixName, int zone, object lockObj)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                foreach (var tp in travelPeriods)
                {
                    accesses[tp] = matrices[tp][matrixName, zone];
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObj);
            }
        }
        /// <summary>
        /// Note: this is turning segmentation ON for the propensity, but the size function segment on DerivedValuesForSizeFn were turned on as needed by maintain context checks.
        /// </summary>
        /// <param name="derivedValuesForSizeFnData"></param>
        /// <param name="derivedValues"></param>
        /// <param name="previousCompoundSegmentForSizeFn"></param>
        /// <param name="compoundSegmentForSizeFn"></param>
        /// <param name="previousStopPurpose"></param>
        /// <param name="stopPurpose"></param>
        /// <param name="previousTourPurpose"></param>
        /// <param name="tourPurpose"></param>
        /// <param name="sizeFuncSeg"></param>
        /// <returns></returns>
        private bool UpdateSizeFunctionSegmentationAsNeeded(
                                    int[] derivedValuesForSizeFnData,
                                    int[] derivedValues,
                                    int previousCompoundSegmentForSizeFn, int compoundSegmentForSizeFn,
                                    OutingPurposes previousStopPurpose, OutingPurposes stopPurpose,
                                    OutingPurposes previousTourPurpose, OutingPurposes tourPurpose,
                                    SizeFunctionWithSegmentation sizeFuncSeg)
        {
            // Returns true when the propensity segmentation or either size-function key changed.
            // Both key values are always written into the buffer, even when no push is needed.
            bool recalcSizeFuncSeg = false;
            // A stop purpose change pushes the current DerivedValues row into the size function,
            // which also picks up the mode-by-half-tour value stored there.
            if (previousStopPurpose != stopPurpose)
            {
                sizeFuncSeg.SetCurrentSegmentationValue("DerivedValues", derivedValues, false);
                recalcSizeFuncSeg = true;
            }

            // these fullblown checks are for the keys that control the sizefn segmentation, i.e. only:
            //      compoundSegmentForSizeFn & uniTourOrStop in the DerivedValuesForSizeFn model input file
            // its not encoded anywhere, but these properties encode the primary keys for the size function segmentation:
            //      SizeFunctionWithSegmentation.CurrentPurposeSegmentationValue
            //      SizeFunctionWithSegmentation.CurrentUniversityTourOrStopValue
            bool tourOrStopIsUniversity = stopPurpose.IsUniversityPurpose() || tourPurpose.IsUniversityPurpose();
            bool previousTourOrStopIsUniversity = previousStopPurpose.IsUniversityPurpose() || previousTourPurpose.IsUniversityPurpose();
            derivedValuesForSizeFnData[col_derivedValuesForSizeFn_uniTourOrStop] = tourOrStopIsUniversity ? 1 : 0;
            derivedValuesForSizeFnData[col_derivedValuesForSizeFn_compoundSegment] = compoundSegmentForSizeFn;

            // Example: a shop stop followed by a university stop with the same compound segment
            // still pushes, because the university flag goes from 0 to 1.
            if (previousCompoundSegmentForSizeFn != compoundSegmentForSizeFn
                || previousTourOrStopIsUniversity != tourOrStopIsUniversity)
            {
                sizeFuncSeg.SetCurrentSegmentationValue("DerivedValuesForSizeFn", derivedValuesForSizeFnData, false);
                recalcSizeFuncSeg = true;
            }

            return recalcSizeFuncSeg;
        }

        /// <summary>
        /// Copies the rural and cbd integers for every row. Zones.AllData must hold at least NZONES
        /// rows, with row i describing zone i+1.
        /// </summary>
        private void PrecalcZoneAttributeRelatedLocationData(double[,] locationValues, IDataReference Zones)
        {
            for (int loopZone = 0; loopZone < locationValues.GetLength(0); loopZone++)
            {
                locationValues[loopZone, col_locationSet_rural] = (Zones.AllData[loopZone] as IList).GetInt(col_zones_rural);
                locationValues[loopZone, col_locationSet_cbd] = (Zones.AllData[loopZone] as IList).GetInt(col_zones_cbd);
            }
        }

        /// <summary>
        /// Logger for this type, created once per process through the declaring type of the static
        /// initializer.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
