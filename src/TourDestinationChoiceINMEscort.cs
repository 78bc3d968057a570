/*
 * Picks a destination zone for each individual non-mandatory escort tour and writes one output
 * record per chosen tour. Run first reads its parameters and resolves column offsets. It loads the
 * time-of-day and stop distributions, then walks the tours zone by zone, fetching the matching
 * household and person chunks. For each tour it copies person, household and tour data into the
 * tour mode choice logsum component and simulates arrival, departure and stops per half tour
 * there. It then fills the shared locationValues matrix with one row per destination zone and lets
 * a segmented location alternative set draw the zone. Cached household, segment and origin values
 * skip repeated work when consecutive tours share them.
 */
using System;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModelComponent.Extensions;
using log4net;

namespace ModelComponent
{
    /// <summary>
    /// Run reads TourModeChoiceLogsum, SizeFunction and SegmentDefinitions without checking them,
    /// so all three must be assigned before Run is called.
    /// </summary>
    public class TourDestinationChoiceINMEscort : ModelComponent, ISizeFunctionConsumer, ISegmented, ILogsumUser
    {
        //Fields
        //Number of planning zones.
        private readonly int NZONES = Int32.MaxValue;

        //Number of time periods that are simulated in the main loop, corresponds to the number of rows and column
        //in the distribution(Simulated) arrays.
        private readonly int N_SIMULATED_TIME_PERIODS = 4;

        //Number of options for stops on half tours.
        private readonly int N_HALFTOUR_STOP_OPTIONS = 4;

        //Distributions array for arrival and departure times that is read in from the input data.
        private double[] timeOfDayProbabilities;

        //Distributions array for stop levels on each half tour that is read in from the input data.
        private double[] stopsOnHalfTourProbabilities;

        //Distribution of stop tour purpose to drive the extraction from the second dimension of the following input distribution
        //It describes the network logsum needed for the destination choice and thus has to be deduced
        //based on the given stop.
        private double[][] StopPurposeDistributionArray;

        //Map from the columns of the stop purpose distribution to the logsum half tour columns.
        private Dictionary<int, int> mapStopPurposeDistributionToLogsumHalfTourColumns;
     
        private Utils.Utils utils = new Utils.Utils();
        private string tourPurposeDescription;
        /// <summary>
        /// Added to the tour's random index only for the final destination draw. The stop
        /// simulation uses seeds from the index up to the index plus 6 (at most 3 stops on each
        /// half tour), so an offset of 11 keeps the destination draw off every seed already used
        /// for that tour.
        /// </summary>
        int RandomSeedDecouplerOffset = 11;

        //Data column offsets
        int col_personBase_personId = -1;
        /// <summary>
        /// Each col_ offset below stays -1 until GetColumnOffsets runs near the start of Run.
        /// Nothing may read these offsets before that call.
        /// </summary>
        int col_personBase_hhid = -1;
        int col_personBase_zone = -1;
        int col_personBase_age = -1;
        int col_personBase_gender = -1;

        int col_personMod_personId = -1;
        int col_personMod_hhId = -1;
        int col_personMod_DAPId = -1;
        int col_personMod_zone = -1;

        int col_hhBase_hhId = -1;
        int col_hhBase_hhzon = -1;
        int col_hhBase_hhInc5s = -1;
        int col_hhBase_hhsize = -1;
        int col_hhBase_hftw = -1;
        int col_hhBase_hptw = -1;
        int col_hhBase_hworkers = -1;

        int col_hhModeled_hhId = -1;
        int col_hhModeled_homeZoneId = -1;
        int col_hhModeled_nCars = -1;

        int col_hhPass_hhzon = -1;
        int col_hhPass_hhId = -1;

        int col_seTour_personId = -1;
        int col_seTour_Id = -1;
        int col_setour_homeZoneId = -1;

        int col_fjTour_personId = -1;
        int col_fjTour_Id = -1;
        int col_fjTour_homeZoneId = -1;

        int col_inmTour_personId = -1;
        int col_inmTour_Id = -1;
        int col_inmTour_tourPurp = -1;
        int col_inmTour_homeZoneId = -1;
        int col_inmTour_nINMTours = -1;
        int col_inmTour_adult1Kids = -1;
        int col_inmTour_nTours = -1;

        int col_zone_tot_emp = -1;
        int col_zone_med1_emp = -1;
        int col_zone_med2_emp = -1;
        int col_zone_rst_emp = -1;
        int col_zone_k12_emp = -1;
        int col_zone_ent_emp = -1;
        int col_zone_households = -1;
        int col_zone_mix_dens = -1;
        int col_zone_area = -1;
        int col_zone_cbd = -1;

        int col_derivedValuesForSizeFn_incomeSegment = -1;
        int col_derivedValuesForSizeFn_hhSizeSegment = -1;
        int col_derivedValuesForSizeFn_workerVehicleSegment = -1;

        int col_logsumTour_arrival = -1;
        int col_logsumTour_departure = -1;
        int col_logsumHalfTour_nMeal = -1;
        int col_logsumHalfTour_nPerBus = -1;
        int col_logsumHalfTour_nSocial = -1;
        int col_logsumHalfTour_nEscort = -1;
        int col_logsumHalfTour_nSchEsc = -1;
        int col_logsumHalfTour_nWork = -1;
        int col_logsumHalfTour_nShop = -1;
        int col_logsumHalfTour_nSchool = -1;
        int col_logsumHalfTour_nUniver = -1;

        //Number of location columns in the location value matrix

        int col_LOCATIONSET_modeLogsum = -1;
        /// <summary>
        /// These are not data reference offsets but column positions in the locationValues matrix.
        /// GetColumnOffsets numbers them 0 to 8 with a counter.
        /// </summary>
        int col_LOCATIONSET_distSquared = -1;
        int col_LOCATIONSET_distCubed = -1;
        int col_LOCATIONSET_logRTdist_segmented_hhSize = -1;
        int col_LOCATIONSET_logRTdist_ageLt18 = -1;
        int col_LOCATIONSET_intrazonal = -1;
        int col_LOCATIONSET_cbd = -1;
        int col_LOCATIONSET_hhdensity = -1;
        int col_LOCATIONSET_trAcc_segmented_workersGtCars = -1;

        /// <summary>
        /// Offsets into the output record array that Run builds per tour; they are resolved by name
        /// from the output DBF reference.
        /// </summary>
        int col_output_person1Id = -1;
        int col_output_tourId = -1;
        int col_output_hhId = -1;
        int col_output_destZoneId = -1;
        int col_output_homeZoneId = -1;
        int col_output_nINMTours = -1;
        int col_output_tourPurpose = -1;
        int col_output_nTours = -1;
        int col_output_adult1Kids = -1;

        //Variables for Destination Choice set and tour/stop logsum.
        private TourModeChoiceLogsumINMEscort tourModeChoiceLogsum;
        /// <summary>
        /// Exposed as the base TourModeChoiceLogit type, but stored as the escort-specific subtype.
        /// Run needs that subtype's HouseholdPassData, so the setter rejects any other
        /// implementation.
        /// </summary>
        public TourModeChoiceLogit TourModeChoiceLogsum
        {
            get
            {
                return tourModeChoiceLogsum;
            }
            set
            {
                // The type test runs before assignment, so a rejected value leaves the previously
                // stored component in place.
                if (!(value is TourModeChoiceLogsumINMEscort))
                {
                    throw new ArgumentException(String.Format("Individual Nonmandatory Destination Choice component uses a TourModeChoiceLogsumINMEscort, but a {0} was supplied to the TourModeChoiceLogsum property",
                        value.GetType()));
                }
                tourModeChoiceLogsum = value as TourModeChoiceLogsumINMEscort;
            }
        }

        /// <summary>
        /// Sixteen arrival/departure slot pairs, indexed by the draw from timeOfDayProbabilities.
        /// </summary>
        private int[][] arrivalDeparturePairsByPurposeAndSimulationDistribution;

        //Purposes to handle.
        private HashSet<int> tourPurposesToHandle;

        /// <summary>
        /// fullyJointModel and sizeFunctionIsSegmented are filled by ReadyToRun.
        /// sizeFunctionIsSegmented decides whether Run casts SizeFunction to
        /// SizeFunctionWithSegmentation to push segment values into it.
        /// </summary>
        private bool fullyJointModel;
        private bool locationSetIsSegmented;
        private bool sizeFunctionIsSegmented;
        private bool usesTransitAccessMatrix;

        /// <summary>
        /// Built in Run from the model's durable coefficient map for the Zones reference, then
        /// handed to SizeFunction.InitializeDurableLocationValues.
        /// </summary>
        private List<ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap { get; set; }

        //log4net object for logging error and status message information to file.  The main log file should be configured in the main model driver application.
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TourDestinationChoiceINMEscort(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            // Replaces the Int32.MaxValue initial value with the real zone count. That count sizes
            // locationValues and bounds every per-destination loop in Run.
            NZONES = modelComponentBase.numberOfZones;
            // The pairs are listed row-major: index = 4 * arrivalRow + departureColumn over the
            // slot values 9, 18, 28, 43. For example, index 6 = 4*1+2 gives {18, 28]. This matches
            // the row/column flattening of timeOfDayProbabilities in
            // LoadTimeOfDayDistributionsByTourPurpose.
            arrivalDeparturePairsByPurposeAndSimulationDistribution = new int[][] {
                new int[]{9, 9}, new int[]{9, 18}, new int[]{9,28}, new int[]{9, 43},
                new int[]{18,9}, new int[]{18,18}, new int[]{18,28}, new int[]{18,43},
                new int[]{28, 9}, new int[]{28, 18}, new int[]{28,28}, new int[]{28, 43},
                new int[]{43,9}, new int[]{43,18}, new int[]{43, 28}, new int[]{43, 43}
            };
        }

        /// <summary>
        /// Resolves every named column to its offset once per run. It reads
        /// TourModeChoiceLogsum.DataReferences and DataReferences["HouseholdPassModels"] directly,
        /// so the logsum component and that reference must already exist when it is called.
        /// </summary>
        private void GetColumnOffsets(ModelFramework.IDataReference personBaseRef,
                                      ModelFramework.IDataReference personModeledRef,
                                      ModelFramework.IDataReference householdBaseRef,
                                      ModelFramework.IDataReference householdModeledRef,
                                      ModelFramework.IDataReference seTours,
                                      ModelFramework.IDataReference fjTours,
                                      ModelFramework.IDataReference inmTours,
                                      ModelFramework.IDataReference zones,
                                      ModelFramework.IDataReference outputTours,
                                      ModelFramework.IDataReference derivedValuesForSizeFn)
        {
            col_personBase_personId = personBaseRef.GetDataOffset("personId");
            col_personBase_hhid = personBaseRef.GetDataOffset("hhid");
            col_personBase_zone = personBaseRef.GetDataOffset("HHZON");
            col_personBase_age = personBaseRef.GetDataOffset("age");
            col_personBase_gender = personBaseRef.GetDataOffset("gender");

            col_personMod_personId = personModeledRef.GetDataOffset("personId");
            col_personMod_hhId = personModeledRef.GetDataOffset("hhId");
            col_personMod_zone = personModeledRef.GetDataOffset("homeZoneId");
            col_personMod_DAPId = personModeledRef.GetDataOffset("DAPId");

            col_hhBase_hhId = householdBaseRef.GetDataOffset("hhId");
            col_hhBase_hhzon = householdBaseRef.GetDataOffset("hhzon");
            col_hhBase_hhInc5s = householdBaseRef.GetDataOffset("hhInc5s");
            col_hhBase_hhsize = householdBaseRef.GetDataOffset("hhsize");
            col_hhBase_hftw = householdBaseRef.GetDataOffset("hftw");
            col_hhBase_hptw = householdBaseRef.GetDataOffset("hptw");
            col_hhBase_hworkers = householdBaseRef.GetDataOffset("hworkers");

            col_hhModeled_hhId = householdModeledRef.GetDataOffset("hhId");
            col_hhModeled_homeZoneId = householdModeledRef.GetDataOffset("homeZoneId");
            col_hhModeled_nCars = householdModeledRef.GetDataOffset("nCars");

            col_hhPass_hhzon = DataReferences["HouseholdPassModels"].GetDataOffset("hhzon");
            col_hhPass_hhId = DataReferences["HouseholdPassModels"].GetDataOffset("hhId");

            col_seTour_personId = seTours.GetDataOffset("personId");
            col_seTour_Id = seTours.GetDataOffset("persTourId");
            col_setour_homeZoneId = seTours.GetDataOffset("homeZoneId");

            col_fjTour_personId = fjTours.GetDataOffset("person1Id");
            col_fjTour_Id = fjTours.GetDataOffset("tourId");
            col_fjTour_homeZoneId = fjTours.GetDataOffset("homeZoneId");

            col_inmTour_personId = inmTours.GetDataOffset("personId");
            col_inmTour_Id = inmTours.GetDataOffset("tourId");
            col_inmTour_tourPurp = inmTours.GetDataOffset("tourType");
            col_inmTour_homeZoneId = inmTours.GetDataOffset("homeZnId");
            col_inmTour_nINMTours = inmTours.GetDataOffset("nINMTours");
            col_inmTour_nTours = inmTours.GetDataOffset("nTours");
            col_inmTour_adult1Kids = inmTours.GetDataOffset("adult1Kids");

            col_zone_tot_emp = zones.GetDataOffset("tot_emp");
            col_zone_med1_emp = zones.GetDataOffset("med1_emp");
            col_zone_med2_emp = zones.GetDataOffset("med2_emp");
            col_zone_rst_emp = zones.GetDataOffset("rst_emp");
            col_zone_k12_emp = zones.GetDataOffset("k12_emp");
            col_zone_ent_emp = zones.GetDataOffset("ent_emp");
            col_zone_households = zones.GetDataOffset("households");
            col_zone_mix_dens = zones.GetDataOffset("mix_dens");
            col_zone_area = zones.GetDataOffset("area");
            col_zone_cbd = zones.GetDataOffset("cbd");

            col_derivedValuesForSizeFn_incomeSegment = derivedValuesForSizeFn.GetDataOffset("incomeSegment");
            col_derivedValuesForSizeFn_hhSizeSegment = derivedValuesForSizeFn.GetDataOffset("hhSizeSegment");
            col_derivedValuesForSizeFn_workerVehicleSegment = derivedValuesForSizeFn.GetDataOffset("workerVehicleSegment");

            // The half tour offsets are resolved only on HalfTour1.
            // SimulateTourAndHalfTourDataInLogsum uses the same offsets and row length for
            // HalfTour2, so both half tour references must share one column layout.
            col_logsumTour_arrival = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("arrival");
            col_logsumTour_departure = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("departure");
            col_logsumHalfTour_nMeal = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_logsumHalfTour_nPerBus = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_logsumHalfTour_nSocial = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_logsumHalfTour_nEscort = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_logsumHalfTour_nSchEsc = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_logsumHalfTour_nWork = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_logsumHalfTour_nShop = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_logsumHalfTour_nSchool = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_logsumHalfTour_nUniver = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nUniver");

            //Location columns.
            int i = 0;
            // The order of these increments fixes the column layout of locationValues. Inserting
            // or reordering a line shifts which value sits in which column for every later step.
            col_LOCATIONSET_modeLogsum = i++;
            col_LOCATIONSET_distSquared = i++;
            col_LOCATIONSET_distCubed = i++;
            col_LOCATIONSET_logRTdist_segmented_hhSize = i++;
            col_LOCATIONSET_logRTdist_ageLt18 = i++;
            col_LOCATIONSET_intrazonal = i++;
            col_LOCATIONSET_cbd = i++;
            col_LOCATIONSET_hhdensity = i++;
            col_LOCATIONSET_trAcc_segmented_workersGtCars = i++;

            col_output_person1Id = outputTours.GetDataOffset("personId");
            col_output_tourId = outputTours.GetDataOffset("tourId");
            col_output_hhId = outputTours.GetDataOffset("hhId");
            col_output_homeZoneId = outputTours.GetDataOffset("homeZoneId");
            col_output_destZoneId = outputTours.GetDataOffset("destZoneId");
            col_output_nINMTours = outputTours.GetDataOffset("nINMTours");
            col_output_nTours = outputTours.GetDataOffset("nTours");
            col_output_tourPurpose = outputTours.GetDataOffset("tourPurpose");
            col_output_adult1Kids = outputTours.GetDataOffset("adult1Kids");
            col_output_tourPurpose = outputTours.GetDataOffset("tourPurpose");
        }

        /// <summary>
        /// Reads the tour purposes this component handles and its switches from 'parameters',
        /// as TourDestinationChoiceUniversity does; a missing one throws.
        /// </summary>
        private bool ReadyToRun()
        {
            // All three keys are checked before any is read, so a missing key fails fast with a
            // configuration exception. No half-filled state is left behind.
            foreach (var key in new[] { "tourPurposeIds", "fullyJoint", "sizeFunctionIsSegmented" })
            {
                if (this.ModelComponentBase.parameters == null || !this.ModelComponentBase.parameters.ContainsKey(key))
                {
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameter '" + key + "' in 'parameters' field of configuration file");
                }
            }
            this.tourPurposesToHandle = new HashSet<int>();
            // Each entry is converted through ToString and Int32.Parse, so a non-numeric entry
            // throws FormatException. Repeated ids collapse into one entry of the set.
            foreach (var id in this.ModelComponentBase.parameters["tourPurposeIds"] as IEnumerable)
            {
                this.tourPurposesToHandle.Add(Int32.Parse(id.ToString()));
            }
            // Direct casts: a value that is not a boolean in the parameters throws
            // InvalidCastException here.
            this.fullyJointModel = (bool)this.ModelComponentBase.parameters["fullyJoint"];
            this.sizeFunctionIsSegmented = (bool)this.ModelComponentBase.parameters["sizeFunctionIsSegmented"];
            return true;
        }

        /// <summary>
        /// Order matters here. Parameters come first, then column offsets (which need the logsum
        /// component's references), then distributions and the stop purpose map. Only after that
        /// does the tour loop start, because the loop uses all of them.
        /// </summary>
        public override int Run()
        {
            DateTime timeStart = DateTime.Now;
            if (!ReadyToRun())
            {
                return -1;
            }

            // Initialized before any of its DataReferences are read for offsets or column maps
            // below.
            TourModeChoiceLogsum.Initialize();
            
            // Each purpose id has 1024 subtracted before its OutingPurposes name is looked up. An
            // id with no enum member yields null, which String.Join writes as an empty entry; this
            // only affects the console message.
            string purposes = String.Join(",", tourPurposesToHandle.Select((x) => Enum.GetName(typeof(OutingPurposes), x - 1024)).ToArray());

            Console.WriteLine("Tour Destination Choice Run method starting {0} for tour purposes {1} ", timeStart, purposes);

            LocationChoiceSummary summary = new LocationChoiceSummary();

            //Data that is input and output again.
            DbfDataReference personReference = DataReferences["Persons"] as DbfDataReference;
            DbfDataReference personModeledReference = DataReferences["PersonsModeledData"] as DbfDataReference;
            DbfDataReference householdBaseReference = DataReferences["HouseholdBaseData"] as DbfDataReference;
            DbfDataReference householdModeledReference = DataReferences["HouseholdModeledData"] as DbfDataReference;
            IDataReference householdPassReference = DataReferences["HouseholdPassModels"];
            DbfDataReference inmToursReference = DataReferences["IndNonMndTours"] as DbfDataReference;
            DbfDataReference seToursReference = DataReferences["SchoolEscortTours"] as DbfDataReference;
            DbfDataReference fjToursReference = DataReferences["FullyJointTours"] as DbfDataReference;
            IDataReference zonesReference = DataReferences["Zones"];
            IDataReference statisticsReference;
            // Statistics output is optional; when the key is absent, statisticsReference stays
            // null and the summary is not written at the end.
            DataReferences.TryGetValue("OutputDestinationChoiceStats", out statisticsReference);
            DbfDataReference outputReference = DataReferences["OutputINMEscortTourDestinations"] as DbfDataReference;
            // Validates the output reference's column count before any processing, so a mismatched
            // configuration throws before files are opened.
            List<DbfDataReference.ColumnDefinition> columnSet = GetOutputColumnSet(outputReference);
            MemoryDataReference<int> segmentAttributesReference = DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>;

            // Must run before the chunkers are built, since they are keyed on home-zone offsets
            // resolved here.
            GetColumnOffsets(personReference, personModeledReference, householdBaseReference, householdModeledReference, seToursReference, fjToursReference, inmToursReference, zonesReference, outputReference, segmentAttributesReference);

            MatrixReaderDataReference transitAccessMatrix = null;
            //The transit access matrix is used to compute the tour mode choice logsum and potentially also in the destination choice size function.
            transitAccessMatrix = MatrixReferences["TransitAccessMatrix"];
            // Rows of this matrix are read per origin zone: "dapdist" feeds the squared and cubed
            // distance terms and the summary, "lnrtdist" the log round-trip distance terms.
            MatrixReaderDataReference distancematrix = MatrixReferences["DistanceMatrixOD"];

            ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(ModelComponentBase.sizeFunctionDurableCoeffMap, zonesReference.Name);

            //Retrieve distributions from simulated data , source refers to the data reference they came from.
            LoadTimeOfDayDistributionsByTourPurpose();
            // Both loaders run before the tour loop because SimulateTourAndHalfTourDataInLogsum
            // and SimulateArrivalAndDepatureTourPeriods draw from the arrays they fill.
            LoadSimulatedDistributionArrays();

            //Chunking the data by home zone for chunk-by-chunk retrieval of associated data.
            DbfDataChunker tourChunker = new DbfDataChunker(inmToursReference, col_inmTour_homeZoneId);
            // Every chunker splits its data by home zone, so one zone id returned by the tour
            // chunker selects the matching household, person and other tour rows.
            DbfDataChunker seToursChunker = new DbfDataChunker(seToursReference, col_setour_homeZoneId);
            DbfDataChunker fjToursChunker = new DbfDataChunker(fjToursReference, col_fjTour_homeZoneId);
            DbfDataChunker householdBaseChunker = new DbfDataChunker(householdBaseReference, col_hhBase_hhzon);
            DbfDataChunker householdModeledChunker = new DbfDataChunker(householdModeledReference, col_hhModeled_homeZoneId);
            // The pass model reference is chunked as a DbfDataReference even though it was fetched
            // as the general interface.
            DbfDataChunker householdPassDataChunker = new DbfDataChunker(householdPassReference as DbfDataReference, col_hhPass_hhzon);
            //Person reference contains all persons and is filtered within the call to get person for which this household was created.
            DbfDataChunker personBaseChunker = new DbfDataChunker(personReference, col_personBase_zone);
            DbfDataChunker personModeledChunker = new DbfDataChunker(personModeledReference, col_personMod_zone);

            // Maps each column name of the stop purpose distribution to its column offset. These
            // offsets are the indices that a purpose draw returns.
            Dictionary<string, int> mapHalfTourToAssigment = DataReferences["StopPurposeDistributionEscort"].MapDataOffsets();

            mapStopPurposeDistributionToLogsumHalfTourColumns = new Dictionary<int, int>();

            // Only these eight purposes are mapped. A purpose draw landing on any other column of
            // the distribution raises KeyNotFoundException in the stop simulation. Two names
            // sharing one offset would make Add throw here.
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Work"], col_logsumHalfTour_nWork);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Univer"], col_logsumHalfTour_nUniver);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["School"], col_logsumHalfTour_nSchool);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Meal"], col_logsumHalfTour_nMeal);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Shop"], col_logsumHalfTour_nShop);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["PerBus"], col_logsumHalfTour_nPerBus);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Social"], col_logsumHalfTour_nSocial);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(mapHalfTourToAssigment["Escort"], col_logsumHalfTour_nEscort);

            // Durable size function values depend only on zone attributes, so they are set once
            // here before the location set that uses SizeFunction is built.
            SizeFunction.InitializeDurableLocationValues(zonesReference, ZonesSizeFunctionDurableCoeffMap);

            //Note: the location set object handles data access, randomized preferences and other sampling tasks over all zones.
            MonteCarloRandomGenerator gen = new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & Int32.MaxValue));
            // The generator is seeded from the clock. Draws are made repeatable only through the
            // ReproducibleRandom hand-off below and through the per-tour seed passed to Choose.
            LocationAlternativeSetWithSegmentation locationChoiceSetWithSegmentation = new LocationAlternativeSetWithSegmentation(
            Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[0]),
            Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[this.ModelComponentBase.altIntrinsicValues.Length - 1]),
            this.ModelComponentBase.durableCoeffs[0],
            this.ModelComponentBase.transientCoeffs[0],
            SizeFunction,
            gen,
            SegmentDefinitions);

            // if we're using a MonteCarlo object we need to pass along the ReproducibleRandom reference
            if (MonteCarlo is MonteCarlo)
            {
                // Only the concrete MonteCarlo type exposes reproRandom; other IMonteCarlo
                // implementations leave the location set's default in place.
                locationChoiceSetWithSegmentation.ReproducibleRandom = (MonteCarlo as MonteCarlo).reproRandom;
            }

            // One row per zone, reused for every tour. The cbd and density columns are filled
            // once, transit access and intrazonal when the origin changes, and distance and logsum
            // columns on every tour.
            double[,] locationValues = new double[NZONES, locationChoiceSetWithSegmentation.LocationCoefficientsLength];
            double[] dapDistance = null;
            double[] rtLnDistance = null;

            Dictionary<string, string> tourCopyMap = new Dictionary<string, string>();
            // The logsum's "tourPurp" column takes its value from the source's "tourType" column,
            // since the names differ between the two references.
            tourCopyMap.Add("tourPurp", "tourType");

            // Column maps are computed once so each per-tour copy is a plain index lookup. Every
            // map is from a source reference in this component to the matching reference of the
            // logsum component.
            int?[] tourVarsMap = TourModeChoiceLogsum.DataReferences["Tours"].MapDestinationColumnsFromSource(DataReferences["IndNonMndTours"], tourCopyMap);
            int?[] hhBaseMap = TourModeChoiceLogsum.DataReferences["HouseholdBaseData"].MapDestinationColumnsFromSource(DataReferences["HouseholdBaseData"]);
            int?[] hhModeledMap = TourModeChoiceLogsum.DataReferences["HouseholdModeledData"].MapDestinationColumnsFromSource(DataReferences["HouseholdModeledData"]);
            int?[] hhPassMap = tourModeChoiceLogsum.HouseholdPassData.MapDestinationColumnsFromSource(householdPassReference);
            int?[] personBaseMap = TourModeChoiceLogsum.DataReferences["Persons"].MapDestinationColumnsFromSource(DataReferences["Persons"]);
            int?[] personModeledMap = TourModeChoiceLogsum.DataReferences["PersonsModeledData"].MapDestinationColumnsFromSource(DataReferences["PersonsModeledData"]);

            // Passed to SimulateTourAndHalfTourDataInLogsum for each tour.
            Dictionary<string, int> derivedDurableLogsumColumnMap = TourModeChoiceLogsum.DataReferences["DerivedDurableValues"].MapDataOffsets();

            //Pre-load the static location set values (that don't change with tour destination or person loop).
            PrecalcZoneAttributeRelatedLocationData(locationValues, zonesReference);

            // PrecalcZoneAttributeRelatedLocationData has just filled the cbd and household
            // density columns for all zones; no later step changes them.
            IDataReference tourDataReference = TourModeChoiceLogsum.DataReferences["Tours"];

            //Initialize the size function segmentation variable array.
            segmentAttributesReference.AllocateDataRows(1);
            // This single row is written in place whenever the household changes. The same array
            // is then handed to both segmentation setters, so they always see the current
            // household's segments.
            int[] derivedSegementAttributes = segmentAttributesReference.Data[0];

            //Local variables for the main loop.
            int lastPersonId = Int32.MinValue;
            // Int32.MinValue differs from any real id or segment, so the first tour always
            // triggers a full load of household, origin and segmentation data.
            int lastHhId = Int32.MinValue;
            int lastOriginZone = Int32.MinValue;
            int lastIncomeCategory = Int32.MinValue;
            int lastHhsizeCategory = Int32.MinValue;
            int lastVehicleCategory = Int32.MinValue;
            try
            {
                // Opened inside the try so the finally block closes the file even if a tour fails
                // mid-run.
                outputReference.OpenFileForWriting(columnSet);

                List<IList> tourSet = null;
                IList personBaseData = null;
                IList personModeledData = null;
                IList householdBaseData = null;
                IList householdModeledData = null;
                int incomeSegment = -1;
                int hhSizeSegment = -1;
                int workerVehicleSegment = -1;
                int? zoneId = null;
                // Zone rows are assumed ordered so that zone id n sits at index n - 1, the same
                // indexing used for locationValues and the distance rows.
                IList zonesData = zonesReference.AllData;

                //Main loop over the tours, chunked by their home zone.
                while (tourChunker.GetNextChunk(ref tourSet, ref zoneId))
                {
                    // Each lookup returns the rows of the current home zone; persons and
                    // households are then searched only within these sets.
                    List<IList> householdBaseSet = householdBaseChunker.GetMatchingChunk(zoneId.Value);
                    List<IList> householdModeledSet = householdModeledChunker.GetMatchingChunk(zoneId.Value);
                    List<IList> householdPassSet = householdPassDataChunker.GetMatchingChunk(zoneId.Value);
                    List<IList> personBaseSet = personBaseChunker.GetMatchingChunk(zoneId.Value);
                    List<IList> personModeledSet = personModeledChunker.GetMatchingChunk(zoneId.Value);
                    //Advance the remaining chunkers to the current zone.
                    fjToursChunker.GetMatchingChunk(zoneId.Value);
                    seToursChunker.GetMatchingChunk(zoneId.Value);
                    tourChunker.GetMatchingChunk(zoneId.Value);

                    // tourSet holds all tours of one home zone, so the origin zone stays fixed for
                    // the whole inner loop.
                    foreach (IList tour in tourSet)
                    {
                        int tourPurp = Convert.ToInt32(tour[col_inmTour_tourPurp]);
                        // Tours whose purpose was not listed in tourPurposeIds produce no output
                        // record and leave all cached values untouched.
                        if (!tourPurposesToHandle.Contains(tourPurp))
                        {
                            continue;
                        }

                        //Get the person, person modeled and household data (base and modeled).
                        int tourPersonId = Convert.ToInt32(tour[col_inmTour_personId]);
                        // Consecutive tours of the same person reuse the already copied person
                        // rows, which avoids two linear searches per tour.
                        if (lastPersonId != tourPersonId)
                        {
                            //Start by fully retrieving the person record and mapping it to the choice function.
                            personBaseData = personBaseSet.Find(x => Convert.ToInt32(x[col_personBase_personId]) == tourPersonId);
                            personModeledData = personModeledSet.Find(x => Convert.ToInt32(x[col_personMod_personId]) == tourPersonId);
                            // Row 0 of each logsum reference is overwritten, so the logsum
                            // component only ever holds the current person and household.
                            TourModeChoiceLogsum.DataReferences["PersonsModeledData"].CopyMappedDataFromSource(0, personModeledMap, personModeledData);
                            TourModeChoiceLogsum.DataReferences["Persons"].CopyMappedDataFromSource(0, personBaseMap, personBaseData);
                        }

                        // The household id comes from the person record, so the person lookup
                        // above must have succeeded.
                        int hhId = Convert.ToInt32(personBaseData[col_personBase_hhid]);
                        // Household data, pass data and the three segment values are refreshed
                        // only when the household changes. Tours of the same household keep the
                        // previous values.
                        if (lastHhId != hhId)
                        {
                            householdBaseData = householdBaseSet.Find(x => Convert.ToInt32(x[col_hhBase_hhId]) == hhId);
                            householdModeledData = householdModeledSet.Find(x => Convert.ToInt32(x[col_hhModeled_hhId]) == hhId);
                            int incomeCategory = Convert.ToInt32(householdBaseData[col_hhBase_hhInc5s]);
                            IList householdPassData = householdPassSet.Find(x => x.GetInt(col_hhPass_hhId) == hhId);
                            tourModeChoiceLogsum.HouseholdPassData.CopyMappedDataFromSource(0, hhPassMap, householdPassData);
                            TourModeChoiceLogsum.DataReferences["HouseholdBaseData"].CopyMappedDataFromSource(0, hhBaseMap, householdBaseData);
                            TourModeChoiceLogsum.DataReferences["HouseholdModeledData"].CopyMappedDataFromSource(0, hhModeledMap, householdModeledData);

                            // Example: an hhInc5s of 1 gives income segment 0, and 2 or more gives
                            // 1. Household size 3 gives hhSizeSegment 1, while sizes 1 and 2 give
                            // 0.
                            incomeSegment = incomeCategory < 2 ? 0 : 1;
                            derivedSegementAttributes[col_derivedValuesForSizeFn_incomeSegment] = incomeSegment;
                            hhSizeSegment = (householdBaseData.GetInt(col_hhBase_hhsize) > 2) ? 1 : 0;
                            derivedSegementAttributes[col_derivedValuesForSizeFn_hhSizeSegment] = hhSizeSegment;
                            // The segment is 1 only when workers exceed cars. For example, 2
                            // workers and 1 car give 1, and 2 workers and 2 cars give 0.
                            workerVehicleSegment = (householdBaseData.GetInt(col_hhBase_hworkers) - householdModeledData.GetInt(col_hhModeled_nCars)) > 0 ? 1 : 0;
                            derivedSegementAttributes[col_derivedValuesForSizeFn_workerVehicleSegment] = workerVehicleSegment;
                        }

                        //If segmentation changes when household or person changes, we only need to do that once here.
                        bool segmentationChanged = false;
                        // The size function is re-segmented only when the income segment differs
                        // from the previous handled tour's. When the household size or vehicle
                        // segment changes, it keeps its old segmentation.
                        if (sizeFunctionIsSegmented &&
                            lastIncomeCategory != incomeSegment)
                        {
                            ((SizeFunctionWithSegmentation)SizeFunction).SetCurrentSegmentationValue("DerivedValuesForSizeFn", derivedSegementAttributes, false);
                        }
                        // The location set is re-segmented when the household size or
                        // worker-vehicle segment changes. Both setters read the shared
                        // derivedSegementAttributes row.
                        if (hhSizeSegment != lastHhsizeCategory ||
                            workerVehicleSegment != lastVehicleCategory)
                        {
                            segmentationChanged |= locationChoiceSetWithSegmentation.SetCurrentSegmentationValue("DerivedValuesForSizeFn", derivedSegementAttributes, false);
                        }

                        // The tour row is copied before the simulation, so the arrival and
                        // departure values written by SimulateArrivalAndDepatureTourPeriods are
                        // the ones left in those columns.
                        tourDataReference.CopyMappedDataFromSource(0, tourVarsMap, tour);

                        //Tour and half tour variables are set in the tour mode choice logsum component,
                        //As this assignment replaces an entire data row, locally stored arrays need to be reassigned below this dimension.
                        SimulateTourAndHalfTourDataInLogsum(tour, derivedDurableLogsumColumnMap, MonteCarlo);

                        //Destination array variables depend on the origin zone and stay constant for the destination zone loop.
                        int originZoneId = zoneId.Value;
                        // Zone ids start at 1, so zone 1 maps to row 0 of zonesData and
                        // locationValues.
                        int originZoneIndex = originZoneId - 1;
                        // All origin-dependent inputs (zone segmentation, transit access and the
                        // two distance rows) are reloaded only when the origin zone changes
                        // between handled tours.
                        if (lastOriginZone != originZoneId)
                        {
                            IList originZoneData = zonesData[originZoneIndex] as IList;
                            if (sizeFunctionIsSegmented)
                            {
                                //We need to update the zones for the segments that change by zone (used in size function to differentiate attraction factors).
                                ((SizeFunctionWithSegmentation)SizeFunction).SetCurrentSegmentationValue("Zones", originZoneData, false);
                            }
                            //Transit accessibility measures for all destinations from the origin zone are loaded here.
                            PreloadTransitAccessValuesFromOriginZone(locationValues, transitAccessMatrix, col_LOCATIONSET_trAcc_segmented_workersGtCars, originZoneId);

                            // Both arrays are indexed by destination zone index and kept across
                            // tours until the origin changes.
                            dapDistance = distancematrix["dapdist", originZoneId];
                            rtLnDistance = distancematrix["lnrtdist", originZoneId];
                        }

                        // Compares the person's age column with 5. The result gates the
                        // logRTdist_ageLt18 column, so it is re-evaluated for every tour.
                        bool ageLessThan18 = personBaseData.GetInt(col_personBase_age) < 5;

                        //Loop over the destination zones to assemble the distance specific values of the alternatives.
                        for (int i = 0; i < NZONES; ++i)
                        {
                            // Rewritten every tour because the age flag can differ between persons
                            // of the same origin. When the flag is false the age column is 0, and
                            // the hhSize column still gets the log distance.
                            double distance = dapDistance[i];
                            double logDistance = rtLnDistance[i];
                            locationValues[i, col_LOCATIONSET_distSquared] = distance * distance;
                            locationValues[i, col_LOCATIONSET_distCubed] = distance * distance * distance;
                            locationValues[i, col_LOCATIONSET_logRTdist_segmented_hhSize] = logDistance;
                            locationValues[i, col_LOCATIONSET_logRTdist_ageLt18] = ageLessThan18 ? logDistance : 0;
                        }
                        // Exactly one row carries intrazonal = 1. The previous origin's flag is
                        // cleared before the new origin's is set.
                        if (lastOriginZone != originZoneId)
                        {
                            // Skipped on the first tour, when no previous origin exists and
                            // MinValue - 1 would not be a valid row.
                            if(lastOriginZone != Int32.MinValue)
                            {
                                locationValues[lastOriginZone - 1, col_LOCATIONSET_intrazonal] = 0;
                            }
                            locationValues[originZoneIndex, col_LOCATIONSET_intrazonal] = 1;
                        }

                        //The mode choice logsums to all destinations are computed in one vectorized call.
                        double[] utilities = TourModeChoiceLogsum.ComputeLogsums(1, NZONES);
                        // ComputeLogsums returns one logsum per destination zone for row 0 of the
                        // logsum data. Index i maps to zone i + 1, matching the rows of
                        // locationValues.
                        for (int i = 0; i < NZONES; ++i)
                        {
                            locationValues[i, col_LOCATIONSET_modeLogsum] = utilities[i];
                        }
                        (SizeFunction as LocationFunction).TransientValues = null;

                        //Final local values are made available to loc set.
                        ((LocationFunction)locationChoiceSetWithSegmentation).LocationValues = locationValues;
                        ((LocationFunction)locationChoiceSetWithSegmentation).TransientValues = null;

                        //Make the prob choice/selection from the location set.

                        int choice = locationChoiceSetWithSegmentation.Choose(
                            tour.GetRandomIndex(col_inmTour_personId, col_inmTour_Id) +
                            RandomSeedDecouplerOffset);
                        // Choose is seeded with the tour's random index plus the offset and
                        // returns a 1-based zone id. For example, choice 12 gives zoneIndex 11 for
                        // the distance lookup.
                        int zoneIndex = choice - 1;

                        // Sized from the output header; columns without an assignment below stay
                        // null in the record.
                        object[] output = new object[outputReference.Header.Count];
                        output[col_output_person1Id] = tourPersonId;
                        output[col_output_tourId] = Convert.ToInt32(tour[col_inmTour_Id]);
                        output[col_output_hhId] = hhId;
                        output[col_output_destZoneId] = choice;
                        output[col_output_homeZoneId] = Convert.ToInt32(tour[col_inmTour_homeZoneId]);
                        output[col_output_nINMTours] = Convert.ToInt32(tour[col_inmTour_nINMTours]);
                        output[col_output_nTours] = Convert.ToInt32(tour[col_inmTour_nTours]);
                        output[col_output_adult1Kids] = Convert.ToInt32(tour[col_inmTour_adult1Kids]);
                        output[col_output_tourPurpose] = Convert.ToInt32(tour[col_inmTour_tourPurp]);

                        outputReference.WriteRecord(output);
                        // Records origin, chosen zone and the origin-to-destination distance from
                        // the dapdist row of the current origin.
                        summary.AddStat(originZoneId, choice, dapDistance[zoneIndex]);

                        // Updated only after a handled tour, so tours skipped by the purpose
                        // filter never change the cached comparison values.
                        lastHhId = hhId;
                        lastOriginZone = originZoneId;
                        lastIncomeCategory = incomeSegment;
                        lastHhsizeCategory = hhSizeSegment;
                        lastVehicleCategory = workerVehicleSegment;
                    }
                }
            }
            finally
            {
                // Runs on success and on any exception, so the output file is closed and these
                // chunkers and references are disposed either way.
                outputReference.CloseFile();
                tourChunker.Dispose();
                seToursChunker.Dispose();
                fjToursChunker.Dispose();
                householdBaseChunker.Dispose();
                householdModeledChunker.Dispose();
                personBaseChunker.Dispose();
                personModeledChunker.Dispose();
                personReference.Dispose();
                personModeledReference.Dispose();
                householdBaseReference.Dispose();
                householdModeledReference.Dispose();
                inmToursReference.Dispose();
                seToursReference.Dispose();
                fjToursReference.Dispose();
            }
            // WriteSummary receives the reference cast to IOutputDataReference; the reference is
            // optional and skipped when not configured.
            if (statisticsReference != null)
            {
                summary.WriteSummary(statisticsReference as IOutputDataReference);
            }

            // Elapsed wall-clock time of the whole run, from timeStart to now, reported in hours,
            // minutes and seconds.
            TimeSpan timeGross = DateTime.Now - timeStart;
            Console.WriteLine("Tour Destination Choice for {0} finished in {1} hr {2} min {3} sec",
                tourPurposeDescription, timeGross.Hours, timeGross.Minutes, timeGross.Seconds);
            Console.WriteLine("Saving data...");
            TimeSpan timeSave = DateTime.Now - timeStart;
            TimeSpan timeAssemble = timeSave - timeGross;
            Console.WriteLine("Tour Destination Choice for {0} wrote data in = {1} hr {2} min {3} sec",
                tourPurposeDescription, timeAssemble.Hours, timeAssemble.Minutes, timeAssemble.Seconds);
            return 0;
        }

        /// <summary>
        /// Fills the two locationValues columns that depend only on zone attributes, for every zone
        /// row. Row i reads zone record i, so it relies on the zone ordering used elsewhere.
        /// </summary>
        private void PrecalcZoneAttributeRelatedLocationData(double[,] locationValues, IDataReference Zones)
        {
            // Pre-load the zone attribute related column positions.
            for (int i = 0; i < locationValues.GetLength(0); i++)
            {
                IList originZoneData = Zones.AllData[i] as IList;
                locationValues[i, col_LOCATIONSET_cbd] = originZoneData.GetDouble(col_zone_cbd);
                // The integer household count is divided by a double area, so the division is
                // floating point. For example, 500 households over area 2.0 give 250.0.
                locationValues[i, col_LOCATIONSET_hhdensity] = originZoneData.GetInt(col_zone_households) / originZoneData.GetDouble(col_zone_area);
            }
        }

        /// <summary>
        /// Writes one transit access flag per destination for the given origin. The loop stops at
        /// the shorter of the matrix row and the zone count, so a longer matrix row is never
        /// written past the last zone.
        /// </summary>
        private void PreloadTransitAccessValuesFromOriginZone(double[,] locationValues, MatrixReaderDataReference transitAccessMatrix, int col_LOCATIONSET_trAcc_segmented_workersGtCars, int zoneId)
        {
            double[] transitAccessibilityFromZoneId = transitAccessMatrix[zoneId];
            // Transit access scores computed for entire origin row in one function call and loaded to memory to avoid repeated calls in destination zone loop as the origin zone stays constant.
            for (int j = 0; j < transitAccessibilityFromZoneId.Length && j < locationValues.GetLength(0); j++)
            {
                // Any nonzero accessibility becomes 1 and zero stays 0. For example, 0.37 gives 1.
                locationValues[j, col_LOCATIONSET_trAcc_segmented_workersGtCars] = transitAccessibilityFromZoneId[j] == 0 ? 0 : 1;
            }
        }

        /// <summary>
        /// Flattens the 4 x 4 arrival/departure grid row by row into 16 probabilities, in the same
        /// order as the arrival/departure pair table.
        /// </summary>
        private void LoadTimeOfDayDistributionsByTourPurpose()
        {
            ConstantsGridDataReference<double> reference = DataReferences["TimeOfDayArriveReturnDistributionEscortTours"] as ConstantsGridDataReference<double>;
            timeOfDayProbabilities = new double[N_SIMULATED_TIME_PERIODS*N_SIMULATED_TIME_PERIODS];
            for (int i = 0; i < N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS; i++)
            {
                // Index i reads row i / 4 and column i % 4. For example, i = 6 reads Data[1][2],
                // which pairs with slot pair {18, 28}.
                timeOfDayProbabilities[i] = reference.Data[i / N_SIMULATED_TIME_PERIODS][i % N_SIMULATED_TIME_PERIODS];
            }
        }

        /// <summary>
        /// Loads the stops-per-half-tour grid and the stop purpose rows used by the half tour
        /// simulation.
        /// </summary>
        private void LoadSimulatedDistributionArrays()
        {
            MemoryDataReference<double> halfTourReference = DataReferences["StopsOnHalfTourDistributionEscort"] as MemoryDataReference<double>;
            MemoryDataReference<double> stopPurposeReference = DataReferences["StopPurposeDistributionEscort"] as MemoryDataReference<double>;
            stopsOnHalfTourProbabilities = new double[N_HALFTOUR_STOP_OPTIONS * N_HALFTOUR_STOP_OPTIONS];
            for (int i = 0; i < N_HALFTOUR_STOP_OPTIONS; i++)
            {
                for (int j = 0; j < N_HALFTOUR_STOP_OPTIONS; j++)
                {
                    // The same row-major flattening: row i holds the first half tour's stop count
                    // and column j the second's. For example, i = 1 and j = 2 land at index 6.
                    stopsOnHalfTourProbabilities[i * N_HALFTOUR_STOP_OPTIONS + j] = halfTourReference.Data[i][j];
                }
            }
            // Row 0 is drawn from for stops on the first half tour and row 1 for the second; its
            // column positions are the keys of mapStopPurposeDistributionToLogsumHalfTourColumns.
            StopPurposeDistributionArray = stopPurposeReference.Data;
        }
        
        /// <summary>
        /// Builds a character column definition for each of the nine output columns, with widths
        /// taken by position from intExpectedLenghtColumns. The second array, all zeros, is passed
        /// as the last argument of each definition.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference output)
        {
            int[] intExpectedLenghtColumns = new int[] { 10, 2, 10, 4, 4, 2, 2, 2, 4};
            int[] expectedLenghtColumns = new int[9];
            List<DbfDataReference.ColumnDefinition> columnSet = new List<DbfDataReference.ColumnDefinition>();
            // Widths are matched to columns by position, so the reference must declare exactly
            // nine columns in the intended order.
            if (output.DataNames.Count != intExpectedLenghtColumns.Length)
            {
                string msgString = String.Format("Number of output columns in output data reference '{0}'  do not match expected number ({1}) in code", output.Name, intExpectedLenghtColumns.Length);
                log.Error(msgString);
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InconsistentDataRequestsError, msgString);
            }
            for (int i = 0; i < output.DataNames.Count; i++)
            {
                // Every column is declared as character type, whatever value type is later written
                // into it.
                columnSet.Add(new DbfDataReference.ColumnDefinition(output.DataNames[i], DbfDataReference.ColumnDefinition.DbfDataType.Character, intExpectedLenghtColumns[i], expectedLenghtColumns[i]));
            }
            return columnSet;
        }

        /// <summary>
        /// This method performs the simulation of a tour purpose, time periods, stops per half tour and stop purposes (depending on distribution)
        /// and passes in the result to the tour and half tour logsum.
        /// </summary>
        /// <param name="tour"></param>
        /// <param name="derivedDurableLogsumColumnMap"></param>
        /// <param name="monteCarlo"></param>
        private void SimulateTourAndHalfTourDataInLogsum(IList tour, Dictionary<string, int> derivedDurableLogsumColumnMap, IMonteCarlo monteCarlo)
        {
            // Writes straight into the first row of the logsum's Tours data, which ComputeLogsums
            // reads afterwards.
            double[] tourData = (TourModeChoiceLogsum.DataReferences["Tours"] as MemoryDataReference<double>).FirstRow();
            // The out arguments are array elements, so the simulated arrival and departure land
            // directly in the Tours row.
            SimulateArrivalAndDepatureTourPeriods(tour, out tourData[col_logsumTour_arrival], out tourData[col_logsumTour_departure]);
            int length = TourModeChoiceLogsum.DataReferences["HalfTour1"].DataNames.Count;
            // Fresh zeroed counters are built for each tour, so counts from the previous tour
            // never carry over.
            int[][] halfTourData = new int[][] { new int[length], new int[length] };
            // The seed depends only on the tour's person and tour ids, so rerunning the same tour
            // reproduces the same stop counts and purposes.
            int simulationRandomSeed = tour.GetRandomIndex(col_inmTour_personId, col_inmTour_Id);
            // A single draw picks both stop counts from the 16 flattened combinations.
            int numStopsIndex = monteCarlo.ChooseAmongWeightedAlternatives(stopsOnHalfTourProbabilities, 1, simulationRandomSeed);
            // Example: index 6 gives 6 / 4 = 1 stop on the first half tour and 6 % 4 = 2 on the
            // second.
            int numStopsFirst = numStopsIndex / N_HALFTOUR_STOP_OPTIONS;
            int numStopsSecond = numStopsIndex % N_HALFTOUR_STOP_OPTIONS;
            for (int i = 1; i <= numStopsFirst; ++i)
            {
                // First half tour stops use seeds s+1 to s+numStopsFirst. Each drawn purpose
                // column is mapped to its logsum column and that counter is incremented. For
                // example, two Shop draws leave nShop at 2.
                numStopsIndex = monteCarlo.ChooseAmongWeightedAlternatives(StopPurposeDistributionArray[0], 1, simulationRandomSeed + i);
                ++halfTourData[0][mapStopPurposeDistributionToLogsumHalfTourColumns[numStopsIndex]];
            }
            for (int i = 1; i <= numStopsSecond; ++i)
            {
                // Second half tour seeds continue after the first's. With 2 and 1 stops, the first
                // half uses s+1 and s+2 and the second uses s+3, so no two purpose draws share a
                // seed.
                numStopsIndex = monteCarlo.ChooseAmongWeightedAlternatives(StopPurposeDistributionArray[1], 1, simulationRandomSeed + numStopsFirst + i);
                ++halfTourData[1][mapStopPurposeDistributionToLogsumHalfTourColumns[numStopsIndex]];
            }
            // Row 0 of each half tour reference is replaced by the new arrays rather than updated
            // in place. Anything holding an older row array would not see these counts.
            TourModeChoiceLogsum.DataReferences["HalfTour1"].AllData[0] = halfTourData[0];
            TourModeChoiceLogsum.DataReferences["HalfTour2"].AllData[0] = halfTourData[1];
        }

        /// <summary>
        /// Draws one of the 16 time-of-day combinations for the tour and converts its two slots
        /// into clock times for the logsum's Tours row.
        /// </summary>
        public void SimulateArrivalAndDepatureTourPeriods(IList tour, out double arrival, out double departure)
        {
            int timeOfDayProbIndex;
            int simulationRandomSeed = tour.GetRandomIndex(col_inmTour_personId, col_inmTour_Id);
            // Uses the same per-tour seed s as the stop count draw, but over the time-of-day
            // distribution.
            timeOfDayProbIndex = MonteCarlo.ChooseAmongWeightedAlternatives(timeOfDayProbabilities, 1, simulationRandomSeed);
            // The drawn index selects the pair directly. For example, index 5 gives {18, 18}.
            int[] arrivalDeparturePair = arrivalDeparturePairsByPurposeAndSimulationDistribution[timeOfDayProbIndex];
            // The pair holds time slots; the logsum's Tours take clock times.
            arrival = ((TimeSlot)arrivalDeparturePair[0]).ToMidnightBased24HrTime();
            // Both values go through the same TimeSlot conversion, so arrival and departure use
            // the same clock-time scale.
            departure = ((TimeSlot)arrivalDeparturePair[1]).ToMidnightBased24HrTime();
        }

        //Properties

        public SizeFunction SizeFunction { get; set; }

        /// <summary>
        /// Passed to the location alternative set when Run builds it; must be assigned before Run.
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }

    }
}
