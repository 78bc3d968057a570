/*
 * Simulates a destination zone for each work-based tour in the WorkBasedTours file and writes one
 * record per processed tour to OutputWorkBasedTourDestinations. Run reads the configuration
 * parameters and initializes the mode choice logsum component. It then loads the stop
 * distributions, resolves column offsets and precomputes zone attributes, and walks the tours in
 * home-zone chunks alongside the matching household, person and household-pass chunks. For each
 * tour it copies the person, household and tour rows into the logsum component's data references
 * and simulates stop counts and purposes for both half tours. It fills a zone-by-variable array
 * with distance terms, intrazonal flags and mode logsums, and lets a segmented location
 * alternative set draw the destination. Household data, segmentation values and origin-dependent
 * arrays are refreshed only when the household, purpose, compound segment or origin zone differs
 * from the previous processed tour, which the last* locals in Run track.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Utils;
using ModelFramework;
using ModelFramework.Extensions;
using log4net;
using ModelComponent.Extensions;
using OutingPurposesExtensions = ModelComponent.Extensions.OutingPurposesExtensions;
using Tour = System.Collections.IList;
using HouseholdRecord = System.Collections.Generic.IList<object>;
using PersonRecord = System.Collections.Generic.IList<object>;
using ZoneRecord = System.Collections.Generic.IList<object>;
using LocationType = ModelFramework.LocationAlternativeSetWithSegmentation;
using ValueType = System.Double;

namespace ModelComponent
{
    /// <summary>
    /// Work-based tour destination choice model.
    /// </summary>
    public class TourDestinationChoiceWorkBased : ModelComponent, ModelFramework.ISizeFunctionConsumer, ModelFramework.ISegmented, ILogsumUser
    {
        /// <summary>
        /// Only a TourModeChoiceLogsumWorkBased is accepted; any other type throws
        /// ArgumentException. Because of that check, the typed backing field can be used directly
        /// without further casts.
        /// </summary>
        public TourModeChoiceLogit TourModeChoiceLogsum
        {
            get
            {
                return tourModeChoiceLogsum;
            }
            set
            {
                if (!(value is TourModeChoiceLogsumWorkBased))
                    throw new ArgumentException(string.Format("Work-based TourDestination Choice component uses a TourModeChoiceLogsumWorkBased, but a {0} was supplied to the TourModeChoiceLogsum property", value.GetType()));
                else
                    tourModeChoiceLogsum = value as TourModeChoiceLogsumWorkBased;
            }
        }

        /// <summary>
        /// Typed backing field for TourModeChoiceLogsum. Run reads its HouseholdPassData directly,
        /// which the base TourModeChoiceLogit type is not relied on to provide.
        /// </summary>
        private TourModeChoiceLogsumWorkBased tourModeChoiceLogsum;

        /// <summary>
        /// Built in Run from the durable size-function coefficient map for the Zones reference,
        /// then handed to SizeFunction.InitializeDurableLocationValues.
        /// </summary>
        private List<Utils.ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap { get; set; }

        /// <summary>
        /// Replaced in the constructor by numberOfZones. It sizes the rows of locationValues and
        /// bounds the per-zone loops, so the dapdist and lnrtdist rows and the logsum array must
        /// each hold at least NZONES entries.
        /// </summary>
        private readonly int NZONES = int.MaxValue; //Now read in from ModelComponentBase.numberOfZones in constructor
        /// <summary>
        /// Each half tour can have 0 to 3 stops, so the joint outbound/return distribution has 4 x
        /// 4 = 16 cells.
        /// </summary>
        private readonly int N_HALFTOUR_STOP_OPTIONS = 4; //Number of possible stops on half tour for a given tour purpose

        private Utils.Utils utils = new Utils.Utils();
        
        /// <summary>
        /// Added to the tour's random index before locationSet.Choose. Changing it changes every
        /// simulated destination for the same input.
        /// </summary>
        private int RandomSeedDecouplerOffset = 21;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled by ReadyToRun. In Run it is used only to build the starting log message; tours
        /// are selected by IsWorkBasedPurpose instead.
        /// </summary>
        private HashSet<int> tourPurposesToHandle;

        #region Inputs via DataReferences        

        /// <summary>
        /// Every column offset in these regions stays -1 until GetColumnOffsets runs. Run calls
        /// that method before any row is read.
        /// </summary>
        private int col_hhBase_hhId = -1;
        private int col_hhBase_hhzon = -1;
        private int col_hhBase_hhInc5s = -1;

        private int col_hhPass_hhzon = -1;
        private int col_hhPass_hhId = -1;

        private int col_person_personId = -1;
        private int col_person_hhid = -1;
        private int col_person_HHZON = -1;
        private int col_person_ptypeDAP = -1;

        private int col_tour_personId = -1;
        private int col_tour_hhId = -1;
        private int col_tour_persTourId = -1;
        private int col_tour_tourPurp = -1;
        private int col_tour_homeZoneId = -1;
        private int col_tour_origZoneId = -1;
        private int col_tour_parentMode = -1;
        private int col_tour_parTourId = -1;

        private int col_zone_ret_emp = -1;
        private int col_zone_households = -1;
        private int col_zone_mix_dens = -1;
        private int col_zone_area = -1;

        private int col_derivedValuesForSizeFn_tourPurpose = -1;
        private int col_derivedValuesForSizeFn_compoundSegment = -1;

        #endregion
        
        #region Logsum Inputs via DataReferences

        /// <summary>
        /// Offsets into the logsum component's Tours and HalfTour1 references. The HalfTour1
        /// offsets are also used to fill the HalfTour2 row, so both half-tour references must share
        /// one column layout.
        /// </summary>
        private int col_logsumTour_arrival = -1;
        private int col_logsumTour_departure = -1;

        private int col_logsumHalfTour_nMeal = -1;
        private int col_logsumHalfTour_nPerBus = -1;
        private int col_logsumHalfTour_nSocial = -1;
        private int col_logsumHalfTour_nEscort = -1;
        private int col_logsumHalfTour_nSchEsc = -1;
        private int col_logsumHalfTour_nWork = -1;
        private int col_logsumHalfTour_nShop = -1;
        private int col_logsumHalfTour_nSchool = -1;
        private int col_logsumHalfTour_nUniver = -1;

        #endregion

        #region LocationSet Columns

        // Column set contribution in child (this) component
        private int col_LOCATIONSET_modeLogsum = -1;

        /// <summary>
        /// These are positions in the second dimension of locationValues, assigned 0 to 7 in order
        /// by GetColumnOffsets. The location set must therefore report at least eight location
        /// coefficients.
        /// </summary>
        private int col_LOCATIONSET_logDistSquared = -1; 
        private int col_LOCATIONSET_logDistCubed = -1; 
        private int col_LOCATIONSET_logRTdistForTourPurposeSegment = -1; 
        private int col_LOCATIONSET_logRTdistForTourType_workerTypeSegment = -1;
        private int col_LOCATIONSET_mix_densForTourPurposeSegment = -1;
        private int col_LOCATIONSET_intrazonalFt = -1;
        private int col_LOCATIONSET_intrazonalPt = -1;

        #endregion

        /// <summary>
        /// Stays -1 if the purpose-by-row table has no Work entry.
        /// </summary>
        private int workPurposeIndexIntoTourCountsByPurposeBySelectedDAPRow = -1; //Found to be = 1 but let's find at runtime just in case

        #region Outputs via DataReference

        /// <summary>
        /// Offsets into the output reference. Each one selects the slot in the object array that
        /// Run writes for a tour.
        /// </summary>
        private int col_output_personId = -1;
        private int col_output_persTourId = -1;
        private int col_output_tourPurp = -1;
        private int col_output_hhId = -1;
        private int col_output_homeZoneId = -1;
        private int col_output_origZoneId = -1;
        private int col_output_hhinc5s = -1;
        private int col_output_destZoneId = -1;
        private int col_output_parentMode = -1;
        private int col_output_parTourId = -1;

        #endregion


        /// <summary>
        /// Only the zone count is taken here. Column offsets, parameters and distributions are
        /// resolved later, inside Run.
        /// </summary>
        public TourDestinationChoiceWorkBased(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            NZONES = modelComponentBase.numberOfZones;
        }

        /// <summary>
        /// Resolves every named column once per run so the per-tour loop can index rows by integer.
        /// It reads offsets from TourModeChoiceLogsum's references, so the logsum component must be
        /// assigned beforehand. A name missing from a reference surfaces here, through whatever
        /// GetDataOffset does for unknown names.
        /// </summary>
        private void GetColumnOffsets(IDataReference hhBaseRef, IDataReference personRef, IDataReference tours, IDataReference zones, IDataReference outputTours)
        {
            col_hhBase_hhId = hhBaseRef.GetDataOffset("hhId");
            col_hhBase_hhzon = hhBaseRef.GetDataOffset("hhzon");
            col_hhBase_hhInc5s = hhBaseRef.GetDataOffset("hhInc5s");

            // The household-pass reference is looked up by name here rather than passed in. Run
            // uses the same name for its chunker.
            col_hhPass_hhzon = DataReferences["HouseholdPassModels"].GetDataOffset("hhzon");
            col_hhPass_hhId = DataReferences["HouseholdPassModels"].GetDataOffset("hhId");

            col_person_personId = personRef.GetDataOffset("personId");
            col_person_hhid = personRef.GetDataOffset("hhid");
            col_person_HHZON = personRef.GetDataOffset("HHZON");
            col_person_ptypeDAP = personRef.GetDataOffset("ptypeDAP");

            col_tour_personId = tours.GetDataOffset("personId");
            col_tour_persTourId = tours.GetDataOffset("persTourId");
            col_tour_tourPurp = tours.GetDataOffset("tourPurp");
            col_tour_hhId = tours.GetDataOffset("hhId");
            col_tour_homeZoneId = tours.GetDataOffset("homeZoneId");
            col_tour_origZoneId = tours.GetDataOffset("origZoneId");
            col_tour_parentMode = tours.GetDataOffset("parentMode");
            col_tour_parTourId = tours.GetDataOffset("parTourId");

            col_zone_ret_emp = zones.GetDataOffset("ret_emp");
            col_zone_households = zones.GetDataOffset("households");
            col_zone_mix_dens = zones.GetDataOffset("mix_dens");
            col_zone_area = zones.GetDataOffset("area");

            col_derivedValuesForSizeFn_tourPurpose = DataReferences["DerivedValuesForSizeFn"].GetDataOffset("tourPurpose");
            col_derivedValuesForSizeFn_compoundSegment = DataReferences["DerivedValuesForSizeFn"].GetDataOffset("compoundSegment");

            //Logsums outgoing
            col_logsumTour_arrival = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("arrival");
            col_logsumTour_departure = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("departure");
            // The going and returning stop counts per purpose are written at these offsets. The
            // same offsets serve both half-tour rows built in SimulateTourAndHalfTourDataInLogsum.
            col_logsumHalfTour_nMeal = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_logsumHalfTour_nPerBus = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_logsumHalfTour_nSocial = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_logsumHalfTour_nEscort = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_logsumHalfTour_nSchEsc = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_logsumHalfTour_nWork = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_logsumHalfTour_nShop = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_logsumHalfTour_nSchool = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_logsumHalfTour_nUniver = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nUniver");
            

            //Offsets into columns of location set used by logsum and for size fn values originating from Zones            
            int ix = 0;
            // ix increments in declaration order, giving modeLogsum 0, logDistSquared 1,
            // logDistCubed 2, the two log round-trip distance columns 3 and 4, mix_dens 5,
            // intrazonalFt 6 and intrazonalPt 7. Reordering these lines changes which column of
            // locationValues each variable lands in.
            col_LOCATIONSET_modeLogsum = ix++;

            col_LOCATIONSET_logDistSquared = ix++;
            col_LOCATIONSET_logDistCubed = ix++;
            col_LOCATIONSET_logRTdistForTourPurposeSegment = ix++;
            col_LOCATIONSET_logRTdistForTourType_workerTypeSegment = ix++;
            col_LOCATIONSET_mix_densForTourPurposeSegment = ix++;
            col_LOCATIONSET_intrazonalFt = ix++;
            col_LOCATIONSET_intrazonalPt = ix++;

            //Columns in incoming tour dataref that we need to populate        
            col_output_personId = outputTours.GetDataOffset("personId");
            col_output_persTourId = outputTours.GetDataOffset("persTourId");
            col_output_tourPurp = outputTours.GetDataOffset("tourPurp");
            col_output_hhId = outputTours.GetDataOffset("hhId");
            col_output_homeZoneId = outputTours.GetDataOffset("homeZoneId");
            col_output_origZoneId = outputTours.GetDataOffset("origZoneId");
            col_output_hhinc5s = outputTours.GetDataOffset("hhinc5s");
            col_output_parentMode = outputTours.GetDataOffset("parentMode");
            col_output_parTourId = outputTours.GetDataOffset("parTourId");            
            col_output_destZoneId = outputTours.GetDataOffset("destZoneId");

            // Linear search for the first row whose purpose equals Work. The index stays -1 if
            // none matches.
            int i = 0;
            for (; i < DailyActivityPattern.PurposeByRowOffsetInToursBySelectedDAP.Length; i++)
            {                
                if (DailyActivityPattern.PurposeByRowOffsetInToursBySelectedDAP[i] == OutingPurposes.Work)
                {
                    workPurposeIndexIntoTourCountsByPurposeBySelectedDAPRow = i;
                    break;
                }
            }

            // Maps a column offset in the stop purpose distribution to the matching count column
            // of the logsum half-tour row. SimulateTourAndHalfTourDataInLogsum looks up each drawn
            // purpose index here, for both work and non-work tours. An index outside these eight
            // keys would make that lookup throw.
            mapStopPurposeDistributionToLogsumHalfTourColumns = new Dictionary<int, int>();
            var spdColMap = DataReferences["StopPurposeDistributionForTourPurposeWork"].MapDataOffsets();
            // Dictionary.Add throws on a duplicate key, so two purpose names resolving to the same
            // offset would stop the run here.
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Work"], col_logsumHalfTour_nWork);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Univer"], col_logsumHalfTour_nUniver);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["School"], col_logsumHalfTour_nSchool);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Meal"], col_logsumHalfTour_nMeal);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Shop"], col_logsumHalfTour_nShop);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["PerBus"], col_logsumHalfTour_nPerBus);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Social"], col_logsumHalfTour_nSocial);
            mapStopPurposeDistributionToLogsumHalfTourColumns.Add(spdColMap["Escort"], col_logsumHalfTour_nEscort);

        }

        /// <summary>
        /// Assumptions:
        /// 
        /// Input work-based tours are grouped by HOME ZONE. If this invariant does NOT hold,
        ///   the code still runs, although it is somewhat slower
        /// 
        /// A work-based tour destination choice is required for each valid input record. Path
        ///   types come from the logsum.
        /// </summary>
        /// <returns></returns>
        /// <summary>
        /// Reads the tour purposes this component handles and its switches from 'parameters',
        /// as TourDestinationChoiceUniversity does; a missing one throws.
        /// </summary>
        private bool ReadyToRun()
        {
            // All four keys are checked before any value is read. A null parameters table fails on
            // the first key.
            foreach (var key in new[] { "tourPurposeIds", "fullyJoint", "sizeFunctionIsSegmented", "usesTransitAccessMatrix" })
            {
                if (this.ModelComponentBase.parameters == null || !this.ModelComponentBase.parameters.ContainsKey(key))
                {
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameter '" + key + "' in 'parameters' field of configuration file");
                }
            }
            // Each id is parsed from its string form, so numeric and string JSON values both work.
            // A HashSet drops repeated ids.
            this.tourPurposesToHandle = new HashSet<int>();
            foreach (var id in this.ModelComponentBase.parameters["tourPurposeIds"] as IEnumerable)
            {
                this.tourPurposesToHandle.Add(Int32.Parse(id.ToString()));
            }
            // Direct casts: a value that is not a boolean throws InvalidCastException rather than
            // defaulting to false.
            this.fullyJointModel = (bool)this.ModelComponentBase.parameters["fullyJoint"];
            this.sizeFunctionIsSegmented = (bool)this.ModelComponentBase.parameters["sizeFunctionIsSegmented"];
            this.usesTransitAccessMatrix = (bool)this.ModelComponentBase.parameters["usesTransitAccessMatrix"];
            return true;
        }

        /// <summary>
        /// Returns 0 on completion. Missing parameters raise an exception from ReadyToRun instead
        /// of producing the -1 path. The output file is closed in the finally block even when the
        /// tour loop throws.
        /// </summary>
        public override int Run()
        {            
            DateTime t0 = DateTime.Now;
            if (!ReadyToRun())
                return -1;

            // The logsum component is initialized before GetColumnOffsets reads offsets from its
            // data references.
            TourModeChoiceLogsum.Initialize();

            var tourPurposesStr = string.Join(",", tourPurposesToHandle.Select(x => Enum.GetName(typeof(OutingPurposes), (OutingPurposes)x)).ToArray());

            Console.WriteLine("Tour Destination Choice Run method starting {0} for tour purposes {1} ", t0, tourPurposesStr);

            LocationChoiceSummary choiceSummary = new LocationChoiceSummary();

            //For writing outputs
            DbfDataReference outputTours = DataReferences["OutputWorkBasedTourDestinations"] as DbfDataReference;

            //Shortcut naming to avoid longer names
            DbfDataReference hhBaseRef = DataReferences["HouseholdBaseData"] as DbfDataReference;
            IDataReference hhPassRef = DataReferences["HouseholdPassModels"];
            DbfDataReference personRef = DataReferences["Persons"] as DbfDataReference;
            DbfDataReference tours = DataReferences["WorkBasedTours"] as DbfDataReference;           
            IDataReference zonesRef = DataReferences["Zones"];            
            IDataReference choiceSummaryRef;
            DataReferences.TryGetValue("OutputDestinationChoiceStats", out choiceSummaryRef);            

            MatrixReaderDataReference accessibilityMatrixRef = null;
            if (usesTransitAccessMatrix)
                accessibilityMatrixRef = MatrixReferences["TransitAccessMatrix"];

            MatrixReaderDataReference distanceMatrixReader = MatrixReferences["DistanceMatrixOD"];

            // Order matters: the stop distributions and column offsets must be loaded before
            // PrecalcZoneAttributeRelatedLocationData and the tour loop use them.
            ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(ModelComponentBase.sizeFunctionDurableCoeffMap, zonesRef.Name);
            LoadSimulatedDistributionArrays();            
            GetColumnOffsets(hhBaseRef, personRef, tours, zonesRef, outputTours);

            SizeFunction.InitializeDurableLocationValues(zonesRef, ZonesSizeFunctionDurableCoeffMap);           
            
            // The choice range comes from the first and last entries of the alternative values.
            int minChoice = Convert.ToInt32(ModelComponentBase.altIntrinsicValues[0]);
            int maxChoice = Convert.ToInt32(ModelComponentBase.altIntrinsicValues[ModelComponentBase.altIntrinsicValues.Length - 1]);
                       
            double[] locationBeta = ModelComponentBase.durableCoeffs[0];
            double[] transientBeta = ModelComponentBase.transientCoeffs[0];
            SizeFunction sf = sizeFunction; //For some reason, using SizeFunction as an argument to LocationAlternativeSetWithSegmentation causes a stack overflow...            
            // The seed keeps the low 31 bits of the clock ticks, so Convert.ToInt32 never
            // overflows and the seed is never negative. When the framework's MonteCarlo is in use,
            // its reproRandom is additionally assigned as the set's ReproducibleRandom.
            var locationSet = new LocationType(minChoice, maxChoice, locationBeta, transientBeta, sf, new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & 0x7fffffffL)), SegmentDefinitions);
            if (MonteCarlo is ModelFramework.MonteCarlo)            
                ((LocationAlternativeSet)locationSet).ReproducibleRandom = (MonteCarlo as ModelFramework.MonteCarlo).reproRandom;
            
            // One row per zone, with row i holding zone i + 1. The mix_dens column is filled once
            // here; the distance, intrazonal and logsum columns are rewritten for each tour.
            var locationValues = new ValueType[NZONES, locationSet.LocationCoefficientsLength]; //Throw out any locationCoeffs at the end since we do NOT include nAlts variables
            int numTransientAlternatives = locationSet.TransientCoefficientsLength;  //Should be <= the number in locationSet since transientCoeffs may be columns 1..n of localCoeffs            
            ValueType[] dapDist = null, rtDist = null;

            //Columns of output(choice result) data
            IDataReference choiceDataDef = TourModeChoiceLogsum.DataReferences["Persons"];

            IDataReference origHhRef = TourModeChoiceLogsum.DataReferences["HouseholdBaseData"];
            IDataReference origTourRef = TourModeChoiceLogsum.DataReferences["Tours"];

            // Column maps from this component's source references into the logsum component's
            // references. They let each tour's rows be copied by position with
            // CopyMappedDataFromSource.
            var toHhBaseMap = tourModeChoiceLogsum.HouseholdPassData.MapDestinationColumnsFromSource(hhPassRef);
            var toPersonMap = choiceDataDef.MapDestinationColumnsFromSource(personRef);
            var toTourMap = origTourRef.MapDestinationColumnsFromSource(tours);
            var toHhMap = origHhRef.MapDestinationColumnsFromSource(hhBaseRef);            

            var derivedDurableColumns = TourModeChoiceLogsum.DataReferences["DerivedDurableValues"].MapDataOffsets();
            // Uses col_zone_mix_dens and the mix_dens location column, which only exist after
            // GetColumnOffsets has run.
            PrecalcZoneAttributeRelatedLocationData(locationValues, zonesRef);

            var outputColumns = GetOutputColumnSet(outputTours);            
            (this.DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>).AllocateDataRows(1);
            // A single reused row holding tour purpose and compound segment. It is overwritten for
            // each tour and then passed as the segmentation source for the size function and the
            // location set.
            var derivedDurableSizeFnReferenceData = (this.DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>).Data[0];

            // The sentinels guarantee that the first tour always loads household data, pushes
            // segmentation values and loads its origin zone's distances.
            int lastHhRead = int.MinValue;
            int lastZone = int.MinValue;
            int lastLastCompoundSegment = int.MinValue;
            OutingPurposes lastPurpose = OutingPurposes.None;
                        
            try
            {
                // Opens the output before the loop; records are then written one at a time with
                // WriteRecord.
                outputTours.OpenFileForWriting(outputColumns); //Writing to .dbf now occurs using WriteRecord method on the dbfDataReference                

                List<IList> matchingTourChunk = null;                
                // Despite its name, this holds the household's hhInc5s value, which is copied into
                // each output record's hhinc5s column.
                int passedGivenHomeZone = -1;
                int? nextHomeZone=null;
                IList homeZone = null;                                
                
                var localZones = zonesRef.AllData;

                // Each chunker groups its file by home zone. The tour chunker drives the loop, and
                // the other three are asked for the chunk matching the tour chunk's zone.
                using (var tourChunker = new DbfDataChunker(tours, col_tour_homeZoneId))                
                using (var origHhChunker = new DbfDataChunker(hhBaseRef, col_hhBase_hhzon))
                using (var personChunker = new DbfDataChunker(personRef, col_person_HHZON))                                
                using (var passModelsHhChunker = new DbfDataChunker(hhPassRef as DbfDataReference, col_hhPass_hhzon))
                {
                    while (tourChunker.GetNextChunk(ref matchingTourChunk, ref nextHomeZone))
                    {
                        // The household, person and household-pass rows for the current home zone
                        // are fetched once per tour chunk and searched for each tour.
                        var matchingOrigHhChunk = origHhChunker.GetMatchingChunk(nextHomeZone.Value);
                        var matchingPersonChunk = personChunker.GetMatchingChunk(nextHomeZone.Value);                        
                        var matchingPassedHhChunk = passModelsHhChunker.GetMatchingChunk(nextHomeZone.Value);

                        foreach (Tour tour_ in matchingTourChunk)
                        {
                            int tourPurposeInt = tour_.GetInt( col_tour_tourPurp);
                            OutingPurposes tourPurpose = (OutingPurposes)tourPurposeInt;
                            bool sizeFunctionWentStaleLastIteration = false;

                            int tourPersonId = tour_.GetInt( col_tour_personId);                            
                            int tourOrigZone = tour_.GetInt(col_tour_origZoneId);
                            // The person row is matched by personId and copied into the logsum's
                            // Persons row before the purpose filter below, so it is copied even
                            // for tours that are then skipped.
                            IList personRec = matchingPersonChunk.Find(x => Convert.ToInt32(x[col_person_personId]) == tourPersonId);
                            choiceDataDef.CopyMappedDataFromSource(0, toPersonMap, personRec);

                            // Only tours passing IsWorkBasedPurpose get a destination and an
                            // output record. Other tours in the chunk produce nothing and leave
                            // the last* state untouched.
                            if (tourPurpose.IsWorkBasedPurpose())
                            {
                                int hhId = Convert.ToInt32(tour_[col_tour_hhId]);
                                PersonType personType = (PersonType)personRec.GetInt(col_person_ptypeDAP);

                                // Household base and pass data are recopied only when the
                                // household id changes, so consecutive tours of one household
                                // reuse what was already loaded into the logsum component.
                                if (lastHhRead != hhId)
                                {
                                    homeZone = matchingOrigHhChunk.Find(x => Convert.ToInt32(x[col_hhBase_hhId]) == hhId);
                                    passedGivenHomeZone = Convert.ToInt32(homeZone[col_hhBase_hhInc5s]);
                                    IList recordsForRawHh = matchingPassedHhChunk.Find(x => x.GetInt( col_hhPass_hhId) == hhId);
                                    tourModeChoiceLogsum.HouseholdPassData.CopyMappedDataFromSource(0, toHhBaseMap, recordsForRawHh);
                                    origHhRef.CopyMappedDataFromSource(0, toHhMap, homeZone);
                                }

                                derivedDurableSizeFnReferenceData[col_derivedValuesForSizeFn_tourPurpose] = (int)tourPurpose;
                                // The compound segment combines purpose and worker type. The base
                                // is 1 for work purposes and 2 otherwise, plus 10 for full-time
                                // workers, 20 for part-time workers and 30 for everyone else. A
                                // full-time worker on a work purpose gives 11, and a part-time
                                // worker on a non-work tour gives 22.
                                int lastCompoundSegment = tourPurpose.IsWorkPurpose() ? 1 : 2;
                                //Options for secondary types:
                                if (personType.IsFTW())
                                {
                                    lastCompoundSegment += 10;
                                } 
                                else if (personType == PersonType.PartTimeWorker)
                                {
                                    lastCompoundSegment += 20;
                                }
                                else
                                {
                                    lastCompoundSegment += 30;                                    
                                }
                                //just need these two columns so don't need the whole set of derived records for size fn
                                derivedDurableSizeFnReferenceData[col_derivedValuesForSizeFn_compoundSegment] = lastCompoundSegment;

                                // Segmentation values are pushed only when the purpose or compound
                                // segment differs from the previous processed tour, so runs of
                                // similar tours reuse the current segment state. The size function
                                // is updated only when segmentation is enabled.
                                if (sizeFunctionIsSegmented && lastPurpose != tourPurpose) //Invalidate size fn and force it to recalculate 
                                    (sizeFunction as SizeFunctionWithSegmentation).SetCurrentSegmentationValue("DerivedValuesForSizeFn", derivedDurableSizeFnReferenceData, false);
                                if (lastLastCompoundSegment != lastCompoundSegment)  //Invalidate and ensure this doesn't lead to unneeded additional recalculations  
                                    sizeFunctionWentStaleLastIteration |= locationSet.SetCurrentSegmentationValue("DerivedValuesForSizeFn", derivedDurableSizeFnReferenceData, false);
                                if(lastPurpose != tourPurpose)
                                    sizeFunctionWentStaleLastIteration |= locationSet.SetCurrentSegmentationValue("WorkBasedTours", tour_, false);

                                // The tour row is copied before the simulation step, which then
                                // overwrites arrival and departure in the same logsum Tours row,
                                // so the simulated times take precedence.
                                origTourRef.CopyMappedDataFromSource(0, toTourMap, tour_);
                                SimulateTourAndHalfTourDataInLogsum(tour_, MonteCarlo);

                                // Zone ids are 1-based while arrays are 0-based. For example,
                                // origin zone 1 maps to row 0 and zone 250 to row 249.
                                int origZone = tourOrigZone - 1;

                                if (lastZone != tourOrigZone)  //Tours in file should be already sorted by OZON
                                {
                                    // From here homeZone holds the origin zone's record from the
                                    // Zones data, taken by 0-based index, rather than the
                                    // household record it held above.
                                    homeZone = localZones[origZone] as IList;
                                    
                                    if(sizeFunctionIsSegmented)
                                    {
                                        (sizeFunction as SizeFunctionWithSegmentation).SetCurrentSegmentationValue("Zones", homeZone, false);
                                    }

                                    SetDerivedDurableZoneValuesInLogsum(homeZone, derivedDurableColumns);

                                    //Arrays to use for this tour's origin (home) zone                                    
                                    dapDist = distanceMatrixReader["dapdist", tourOrigZone];
                                    // Both distance rows are fetched for the tour's origin and
                                    // kept until the origin changes. They supply every
                                    // destination's distance terms and the summary distance.
                                    rtDist = distanceMatrixReader["lnrtdist", tourOrigZone];
                                }

                                // Fills the distance columns for every zone from the origin's
                                // rows: the squared and cubed dapdist value, and lnrtdist copied
                                // into both round-trip columns.
                                for (int i = 0; i < NZONES; i++)
                                {
                                    var currentDapDist = dapDist[i]; //Get distance element into local variable (don't want to work with the entire (large) distance array quite so much)
                                    var currentRtDist = rtDist[i];
                                    locationValues[i,col_LOCATIONSET_logDistSquared] = currentDapDist * currentDapDist;
                                    locationValues[i,col_LOCATIONSET_logDistCubed] = currentDapDist * currentDapDist * currentDapDist;
                                    locationValues[i, col_LOCATIONSET_logRTdistForTourPurposeSegment] = currentRtDist;
                                    locationValues[i, col_LOCATIONSET_logRTdistForTourType_workerTypeSegment] = currentRtDist;
                                }
                                // At most one row carries the intrazonal flags. When the origin
                                // changes, the previous origin's row is reset to 0 before the new
                                // origin's row is set to 1.
                                if (lastZone != tourOrigZone)
                                {
                                    //Reset intrazonal variable from 
                                    if (lastZone != int.MinValue) //Unset
                                    {
                                        locationValues[lastZone - 1, col_LOCATIONSET_intrazonalFt] = 0;
                                        locationValues[lastZone - 1, col_LOCATIONSET_intrazonalPt] = 0;
                                    }

                                    locationValues[origZone, col_LOCATIONSET_intrazonalFt] = 1; //But if all bikes or all walk, then set to zero.
                                    locationValues[origZone, col_LOCATIONSET_intrazonalPt] = 1; //But if all bikes or all walk, then set to zero.
                                }

                                // Mode logsums come from the logsum component using the person,
                                // household, tour and half-tour rows loaded above. Entries 0 to
                                // NZONES-1 are copied into the logsum column.
                                var modeLogsums = TourModeChoiceLogsum.ComputeLogsums(1, NZONES);

                                for (int i = 0; i < NZONES; i++)
                                    locationValues[i, col_LOCATIONSET_modeLogsum] = modeLogsums[i];

                                //For output expectations (logsums) set transients off
                                sizeFunction.TransientValues = null;

                                // The same array object is reassigned for every tour. Its contents
                                // have just been refreshed for this tour's origin and logsums.
                                locationSet.LocationValues = locationValues;
                                locationSet.TransientValues = null; //Values have been precalculated for transient ll's                                    

                                // The draw is keyed by the tour's person id and person tour id
                                // plus the offset, not by tour order.
                                int chosenZone = locationSet.Choose(tour_.GetRandomIndex(col_tour_personId, col_tour_persTourId) + RandomSeedDecouplerOffset);
                                // 0-based index of the chosen zone, used only to read its distance
                                // from the origin's dapdist row.
                                int dest = chosenZone - 1;

                                // The record is sized to the output header; the fields are filled
                                // at the offsets resolved in GetColumnOffsets.
                                var outputRecord = new object[outputTours.Header.Count];
                                outputRecord[col_output_personId] = tourPersonId;

                                outputRecord[col_output_persTourId] = Convert.ToInt32(tour_[col_tour_persTourId]);
                                outputRecord[col_output_tourPurp] = tourPurposeInt;
                                outputRecord[col_output_hhId] = hhId;
                                outputRecord[col_output_homeZoneId] = Convert.ToInt32(tour_[col_tour_homeZoneId]);
                                outputRecord[col_output_origZoneId] = tourOrigZone;
                                outputRecord[col_output_hhinc5s] = passedGivenHomeZone;
                                outputRecord[col_output_parentMode] = tour_.GetInt(col_tour_parentMode);
                                outputRecord[col_output_parTourId] = tour_.GetInt(col_tour_parTourId);
                                outputRecord[col_output_destZoneId] = chosenZone;

                                outputTours.WriteRecord(outputRecord);
                                // Records origin, destination and the dapdist distance between
                                // them for the optional summary written after the loop.
                                choiceSummary.AddStat(tourOrigZone, chosenZone, dapDist[dest]);

                                // Updated only after a processed tour, so change detection always
                                // compares against the last tour that actually received a
                                // destination.
                                lastHhRead = hhId;
                                lastZone = tourOrigZone;
                                lastLastCompoundSegment = lastCompoundSegment;
                                lastPurpose = tourPurpose;
                            }  //IsWorkBasedPurpose                            
                        } //Foreach tour record
                    } //While Chunker                    
                } //using Chunkers
            }  
            finally 
            { 
                // Runs whether the loop completes or throws, so the output file is always closed.
                outputTours.CloseFile();
            }            

            // The summary is written only when an OutputDestinationChoiceStats reference is
            // configured, as TryGetValue leaves the local null otherwise.
            if(choiceSummaryRef != null)
                choiceSummary.WriteSummary((ModelFramework.IOutputDataReference)choiceSummaryRef);

            DateTime t1 = DateTime.Now;

            // t3 is the elapsed run time. t5 is the gap between t1 and t2, which are taken back to
            // back.
            var t3 = t1 - t0;

            Console.WriteLine("Tour Destination Choice for {0} finished in {1} hr {2} min {3} sec", tourPurposeDescription, t3.Hours, t3.Minutes, t3.Seconds);
            Console.WriteLine("Saving data...");

            DateTime t2 = DateTime.Now;

            var t4 = t2 - t0;
            var t5 = t4 - t3;

            Console.WriteLine(@"Tour Destination Choice for {0} wrote data in = {1} hr {2} min {3} sec", tourPurposeDescription, t5.Hours, t5.Minutes, t5.Seconds);

            return 0;
        }

        #region LOGSUM INTERFACE STUFF

        /// <summary>
        /// Zone attributes that do not depend on the origin are filled once per run. Row i takes
        /// the i-th Zones record, so that data must be ordered by zone id starting at 1.
        /// </summary>
        private void PrecalcZoneAttributeRelatedLocationData(double[,] locationValues, IDataReference Zones)
        {
            for (int i = 0; i < locationValues.GetLength(0); i++)
            {
                locationValues[i, col_LOCATIONSET_mix_densForTourPurposeSegment] = Convert.ToDouble((Zones.AllData[i] as IList)[col_zone_mix_dens]);
            }            
        }        

        double[] stopsOnHalfTourProbabilitiesForTourPurposeWork;
        double[] stopsOnHalfTourProbabilitiesForTourPurposeNonwork;
        double[][] stopPurposeDistributionArrayForTourPurposeWork;
        double[][] stopPurposeDistributionArrayForTourPurposeNonwork;

        /// <summary>
        /// Copies the four distribution references into fields once per run. The stop-count tables
        /// are flattened so a single weighted draw picks both half-tour counts.
        /// </summary>
        private void LoadSimulatedDistributionArrays()
        {
            var stopsOnHalfTourDistributionArrayForTourPurposeWork = DataReferences["StopsOnHalfTourDistributionForTourPurposeWork"] as MemoryDataReference<double>;
            var stopsOnHalfTourDistributionArrayForTourPurposeNonwork = DataReferences["StopsOnHalfTourDistributionForTourPurposeNonwork"] as MemoryDataReference<double>;
            var stopPurposeDistributionArrayForTourPurposeWork = DataReferences["StopPurposeDistributionForTourPurposeWork"] as MemoryDataReference<double>;
            var stopPurposeDistributionArrayForTourPurposeNonwork = DataReferences["StopPurposeDistributionForTourPurposeNonwork"] as MemoryDataReference<double>;

            // Cell (i, j) holds the probability of i going stops and j returning stops and lands
            // at index i*4 + j. For example, row 1, column 2 lands at index 6.
            stopsOnHalfTourProbabilitiesForTourPurposeWork = new double[N_HALFTOUR_STOP_OPTIONS*N_HALFTOUR_STOP_OPTIONS];
            for (int i = 0; i < N_HALFTOUR_STOP_OPTIONS; i++)
                for (int j = 0; j < N_HALFTOUR_STOP_OPTIONS; j++)
                    stopsOnHalfTourProbabilitiesForTourPurposeWork[i * N_HALFTOUR_STOP_OPTIONS + j] = stopsOnHalfTourDistributionArrayForTourPurposeWork.Data[i][j];

            stopsOnHalfTourProbabilitiesForTourPurposeNonwork = new double[N_HALFTOUR_STOP_OPTIONS*N_HALFTOUR_STOP_OPTIONS];
            for (int i = 0; i < N_HALFTOUR_STOP_OPTIONS; i++)
                for (int j = 0; j < N_HALFTOUR_STOP_OPTIONS; j++)
                    stopsOnHalfTourProbabilitiesForTourPurposeNonwork[i * N_HALFTOUR_STOP_OPTIONS + j] = stopsOnHalfTourDistributionArrayForTourPurposeNonwork.Data[i][j];

            // Row 0 holds the outbound stop purpose weights and row 1 the return weights, as read
            // by SimulateTourAndHalfTourDataInLogsum.
            this.stopPurposeDistributionArrayForTourPurposeWork = stopPurposeDistributionArrayForTourPurposeWork.Data;
            this.stopPurposeDistributionArrayForTourPurposeNonwork = stopPurposeDistributionArrayForTourPurposeNonwork.Data;
        }        

        /// <summary>
        /// Builds the column definitions for the output tour destination file. The number of columns in the
        /// output data reference must match the expected number.
        /// </summary>
        /// <returns></returns>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(ModelFramework.DbfDataReference output)
        {
            // Every column is written as Float. Widths are matched by position to the output's
            // DataNames, and all decimal counts stay at the array default of zero.
            const int NUMBER_OUTPUT_COLUMNS = 10;
            

            // Position i pairs with DataNames[i]. A reference with any count other than ten is
            // rejected below before any definition is built.
            int[] columnWidths = new int[] { 10, 3, 4, 10, 4, 4, 1, 4, 1, 10 };
            int[] columnDecimals = new int[NUMBER_OUTPUT_COLUMNS];
            List<DbfDataReference.ColumnDefinition> columnSet = new List<DbfDataReference.ColumnDefinition>();

            //Output is working memory but is nevertheless read in later so must match exactly the number of columns in Tour.txt
            if (output.DataNames.Count != columnWidths.Length)
            {
                string message = string.Format("Number of output columns in output data reference '{0}'  do not match expected number ({1}) in code", output.Name, columnWidths.Length);
                log.Error(message);
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.DataFormatIncompatible, message);
            }

            for (int i = 0; i < output.DataNames.Count; i++)
            {
                columnSet.Add(new DbfDataReference.ColumnDefinition(output.DataNames[i], DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    columnWidths[i], columnDecimals[i]));
            }

            return columnSet;
        }

        private void SetDerivedDurableZoneValuesInLogsum(IList currentZoneData, Dictionary<string, int> derivedDurableLogsumColumnMap)
        {
        }

        /// <summary>
        /// Fills the logsum component's Tours row and both half-tour rows with simulated values for
        /// one tour. Arrival and departure are fixed time slots, while stop counts and purposes are
        /// drawn from the loaded distributions.
        /// </summary>
        private void SimulateTourAndHalfTourDataInLogsum(Tour tour, IMonteCarlo monteCarlo)
        {
            // Slots 17 and 19 are converted to midnight-based 24-hour times and used for every
            // tour regardless of purpose.
            int minTime = 17;
            int maxTime = 19;
            double arrival = ((TimeSlot)minTime).ToMidnightBased24HrTime();
            double departure = ((TimeSlot)maxTime).ToMidnightBased24HrTime();

            var tourArray = (TourModeChoiceLogsum.DataReferences["Tours"] as MemoryDataReference<double>).FirstRow();            
            var purpose = (OutingPurposes)tour.GetInt(col_tour_tourPurp);            
            // Tests the Work bit of the purpose flags, which decides between the work and non-work
            // distributions.
            bool isWorkPurpose = (purpose & OutingPurposes.Work) != 0;
            
            tourArray[col_logsumTour_arrival] = arrival;
            tourArray[col_logsumTour_departure] = departure;            

            int nColumns = TourModeChoiceLogsum.DataReferences["HalfTour1"].DataNames.Count;

            // Fresh zeroed count arrays are built for each tour, so no counts carry over from the
            // previous tour.
            int[][] halfTourLogsumData = new int[2][];
            halfTourLogsumData[0] = new int[nColumns];
            halfTourLogsumData[1] = new int[nColumns];

            var stopsOnHalfTourProbabilities = (isWorkPurpose) ? this.stopsOnHalfTourProbabilitiesForTourPurposeWork : this.stopsOnHalfTourProbabilitiesForTourPurposeNonwork;
            var stopPurposeDistributionArray = (isWorkPurpose) ? this.stopPurposeDistributionArrayForTourPurposeWork : this.stopPurposeDistributionArrayForTourPurposeNonwork;

            // The stop draws are keyed by person id and parent tour id. They use rand, rand + 1,
            // rand + 2 and so on, so each draw gets a distinct index.
            var rand =  tour.GetRandomIndex(col_tour_personId, col_tour_parTourId);
            
            //How many stops does this tour have
            var decisionIndex = monteCarlo.ChooseAmongWeightedAlternatives(stopsOnHalfTourProbabilities, 1.0, rand);
            // Decodes the flattened cell index. For example, index 6 gives 6 / 4 = 1 going stop
            // and 6 % 4 = 2 returning stops.
            var numGoingStops = decisionIndex / N_HALFTOUR_STOP_OPTIONS;
            var numReturningStops = decisionIndex % N_HALFTOUR_STOP_OPTIONS;

            for (int i = 1; i <= numGoingStops; i++) //Tally them up going
            {
                // Each stop's purpose is drawn separately from the outbound row, and the count in
                // the mapped half-tour column is incremented. Two meal stops therefore give nMeal
                // = 2.
                var purposeIndex = monteCarlo.ChooseAmongWeightedAlternatives(stopPurposeDistributionArray[0], 1.0, rand + i);
                halfTourLogsumData[0][mapStopPurposeDistributionToLogsumHalfTourColumns[purposeIndex]]++;
            }
            for (int i = 1; i <= numReturningStops; i++) //tally them up returning
            {
                var purposeIndex = monteCarlo.ChooseAmongWeightedAlternatives(stopPurposeDistributionArray[1], 1.0, rand + numGoingStops + i);
                // Return stops start their indices after the going stops, at rand + numGoingStops
                // + 1, so no index is shared with an outbound draw.
                halfTourLogsumData[1][mapStopPurposeDistributionToLogsumHalfTourColumns[purposeIndex]]++;
            }

            // Replaces row 0 of each half-tour reference with the new arrays. HalfTour2 receives
            // the return counts.
            TourModeChoiceLogsum.DataReferences["HalfTour1"].AllData[0] = halfTourLogsumData[0];
            TourModeChoiceLogsum.DataReferences["HalfTour2"].AllData[0] = halfTourLogsumData[1];            
        }

        #endregion

        #region ISizeFunctionConsumer Members

        /// <summary>
        /// Assigned from outside this class. When sizeFunctionIsSegmented is true, Run casts it to
        /// SizeFunctionWithSegmentation with as and calls it directly, so the assigned object must
        /// be of that type.
        /// </summary>
        public SizeFunction SizeFunction
        {
            get
            {
                return sizeFunction;
            }
            set
            {
                sizeFunction = value;
            }
        }

        private SizeFunction sizeFunction;

        #endregion

        /// <summary>
        /// fullyJointModel, sizeFunctionIsSegmented and usesTransitAccessMatrix are set from the
        /// parameters by ReadyToRun. The last two choose whether size-function segmentation is
        /// pushed and whether the transit access matrix is fetched.
        /// </summary>
        private bool fullyJointModel;
        private bool locationSetIsSegmented;
        private bool sizeFunctionIsSegmented;
        private bool usesTransitAccessMatrix;



        /// <summary>
        /// ISegmented members
        /// </summary>
        #region ISegmented Members        

        public SegmentDefinition[] SegmentDefinitions { get; set; }

        #endregion

        /// <summary>
        /// Built in GetColumnOffsets, keyed by the column offset of each stop purpose in the work
        /// stop purpose distribution.
        /// </summary>
        private Dictionary<int, int> mapStopPurposeDistributionToLogsumHalfTourColumns;

        /// <summary>
        /// Read only by the two closing log lines of Run.
        /// </summary>
        private string tourPurposeDescription;
    }
}
