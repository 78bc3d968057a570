/*
 * Evaluates tour mode choice with a nested logit: it either draws one mode for a single
 * destination or returns a logsum for each destination in a contiguous zone range. Subclasses
 * supply the origin zone, the arrival and departure times, pass ownership, the data copy and the
 * value of each named derived variable. This base class assembles alternatives, applies
 * eligibility rules and fills each alternative's derived values before the nest is evaluated.
 * SetSharedMatrixReferences must run before Initialize, and Initialize before ComputeLogsums. The
 * shared matrices, DurableValues, TransientValues and one recalculation flag are shared by every
 * alternative built here, and logsums cache derived values per destination and evaluate
 * destinations in parallel on per-thread copies.
 */
namespace ModelComponent {
    #region usings

    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using ModelFramework;
    using ModelFramework.ModelComponents;
    using ModelFramework.Extensions;
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using System.Linq;

    #endregion

    /// <summary>
    /// Abstract base for tour mode-choice models; a subclass provides the six abstract members and
    /// may override the eligibility and durable-value hooks.
    /// </summary>
    public abstract class TourModeChoiceLogit : NestedModelComponent, ILogsum {

        /// <summary>
        /// Mode-choice logits are used through ChooseMode and the logsum methods; they are not run on their own.
        /// </summary>
        public override int Run() => throw new NotSupportedException();

        #region Fields / Properties

        protected const double DApersonFactor = 1.0;
        protected const double S2personFactor = 2.0;
        /// <summary>
        /// S3personFactor is the rider count that divides SharedRide3 round-trip cost in
        /// DeriveRTCost, so a 3.5 value spreads the cost over 3.5 riders rather than three.
        /// </summary>
        protected const double S3personFactor = 3.5;
        /// <summary>
        /// Default that the constructor replaces when the parameters section has this key;
        /// DeriveRTCost multiplies it by the round-trip distance and then divides the whole auto
        /// cost, tolls and parking included, by 100.
        /// </summary>
        protected double OperatingCostCentsPerMile = 15.0;

        protected readonly int AM_PEAK_PERIOD_FIRST = 8;
        protected readonly int AM_PEAK_PERIOD_LAST  = 11;
        protected readonly int PM_PEAK_PERIOD_FIRST = 26;
        protected readonly int PM_PEAK_PERIOD_LAST  = 29;

        /// <summary>
        /// Walk is eligible only when its round-trip distance is strictly below this limit; a 10.0
        /// round trip is already ineligible.
        /// </summary>
        protected readonly double MAX_WALK_RT_DISTANCE = 10.0; //10 miles
        /// <summary>
        /// Bike eligibility uses the same strict test against this limit, applied to the
        /// walk-distance round trip that the eligibility methods compute.
        /// </summary>
        protected readonly double MAX_BIKE_RT_DISTANCE = 30.0; //30 miles

        /// <summary>
        /// Caps applied with Math.Min in the destination density derivations, so any larger zone
        /// density is reported as 10000.
        /// </summary>
        protected readonly int MAX_MXD_DENS = 10000;
        protected readonly int MAX_POP_DENS = 10000;
        protected readonly int MAX_TOTEMP_DENS = 10000;
        protected readonly int MAX_RETEMP_DENS = 10000;

        /// <summary>
        /// Four slices, one for each combination of arrival in the AM peak (yes or no) and
        /// departure in the PM peak (yes or no).
        /// </summary>
        protected readonly int N_COMBINATIONS_ARRAMPEAK_DEPPMPEAK = 4;
        /// <summary>
        /// Size of the tour-mode dimension of the cache; the index used is IntrinsicValue minus
        /// one, so intrinsic values must lie between 1 and 8.
        /// </summary>
        protected readonly int N_TOUR_MODES = 8;        
        /// <summary>
        /// Four pass slices, one for each combination of owning a transponder and owning a transit
        /// pass.
        /// </summary>
        protected readonly int N_COMBINATIONS_PASS_INFORMATION = 4;

        /// <summary>
        /// Fixed slots passed to DeriveValue when the cache is filled, one standing for each peak
        /// or off-peak arrival and departure case; the single-pair cache uses
        /// PmPeakDepartureSlotSinglePair for a PM-peak departure instead of PmPeakDepartureSlot.
        /// </summary>
        private static readonly TimeSlot AmPeakArrivalSlot              = (TimeSlot)9;
        private static readonly TimeSlot AmOffPeakArrivalSlot           = (TimeSlot)13;
        private static readonly TimeSlot PmPeakDepartureSlot            = (TimeSlot)28;
        private static readonly TimeSlot PmPeakDepartureSlotSinglePair  = (TimeSlot)29;
        private static readonly TimeSlot PmOffPeakDepartureSlot         = (TimeSlot)32;

        /// <summary>
        /// Weight on out-of-vehicle time in DeriveGenTime; transit waits and walks and auto
        /// terminal times are multiplied by it. The constructor can replace the default.
        /// </summary>
        protected double OutOfVehicleFactor = 2.0;
        /// <summary>
        /// One flag object handed to every Alternative built here, including the per-thread copies,
        /// so setting NeedsRecalculation once reaches all of them.
        /// </summary>
        private RecalculationFlag sharedRecalcFlagForDurables = new RecalculationFlag();

        /// <summary>
        /// Zone attribute table; row k-1 holds zone k, since zone ids here are one-based.
        /// </summary>
        public IDataReference Zones { get; set; }
        public MatrixReaderDataReference PeakWalkToTransit { get; set; }
        public MatrixReaderDataReference PeakDriveToTransit { get; set; }
        public MatrixReaderDataReference OffPeakWalkToTransit { get; set; }
        public MatrixReaderDataReference OffPeakDriveToTransit { get; set; }
        public MatrixReaderDataReference NonMotorized { get; set; }

        /// <summary>
        /// Offset of "RT Distance" among DerivedValues.DataNames; it indexes the cached
        /// per-variable arrays, which are filled in DataNames order.
        /// </summary>
        protected int col_derivedValues_rtDistance = -1;

        protected readonly Utils.Utils utils = new Utils.Utils();
        protected Dictionary<string, string[]> ExpectedDataNames = new Dictionary<string, string[]>();

        /// <summary>
        /// Built by PrepareValueMaps and keyed by data-reference name; each list maps columns of
        /// that reference into the durable or transient value vectors.
        /// </summary>
        public Dictionary<string, List<Utils.ArrayToArrayMap>> DurableValueMaps { get; set; }
        public Dictionary<string, List<Utils.ArrayToArrayMap>> TransientValueMaps { get; set; }
        /// <summary>
        /// Maps columns of a zone row into DurableValues; applied only when the origin zone
        /// changes.
        /// </summary>
        protected List<Utils.ArrayToArrayMap> ZonesMap { get; set; }

        /// <summary>
        /// Working alternatives built once during Initialize and bound to DurableValues and
        /// TransientValues; ChooseMode evaluates these, while ComputeLogsums builds its own copies.
        /// </summary>
        protected IAlternative[] alternatives;

        /// <summary>
        /// AM and PM map to the peak transit matrices and EA and EP to the off-peak ones;
        /// DeriveRTCost reads fares through these, so any other travel period would throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<TravelPeriod, MatrixReaderDataReference> walkToTransitMatricesByTravelPeriod;
        private Dictionary<TravelPeriod, MatrixReaderDataReference> driveToTransitMatricesByTravelPeriod;

        protected bool IsInitialized { get; set; }

        /// <summary>
        /// Cache keys for AltSpecificDerivedValues and the zone copy; starting at -1 makes the
        /// first call recompute everything.
        /// </summary>
        protected int LastStartLocation { get; set; }
        protected int LastEndLocation { get; set; }
        protected int CurrentZone { get; set; }
        /// <summary>
        /// When true the cache holds only the actual arrival/departure pair and is rebuilt on every
        /// ComputeLogsums call; the constructor sets it false.
        /// </summary>
        protected bool IsWorkBased { get; set; }
        /// <summary>
        /// Positions in altNames found by name lookup during preparation; -1 when none of the
        /// accepted names is present.
        /// </summary>
        protected int DAIndex { get; set; }
        protected int DTIndex { get; set; }
        protected int SR2Index { get; set; }
        protected int SR3Index { get; set; }

        /// <summary>
        /// Column offsets in the Persons and household data; they stay -1 when that data reference
        /// is absent.
        /// </summary>
        protected int col_persons_age = -1;
        protected int col_households_hhzon = -1;

        public IDataReference DerivedValues { get; set; }
        /// <summary>
        /// Accumulated with |= from the copy and segment steps, then copied into the shared
        /// recalculation flag.
        /// </summary>
        public bool DurablesChanged { get; set; }

        protected double[] TransientValues { get; set; }
        protected double[] DurableValues { get; set; }
        /// <summary>
        /// Zone column offsets looked up in Initialize; the derive methods read zone rows through
        /// them.
        /// </summary>
        private int col_zones_mixeduseDensity = -1;
        private int col_zones_term_time = -1;
        private int col_zones_park_cost = -1;
        private int col_zones_ret_emp = -1;
        private int col_zones_population = -1;
        private int col_zones_tot_emp = -1;
        private int col_zones_area = -1;
        private int col_zones_district = -1;

        /// <summary>
        /// Cache indexed as [arrival/departure combination, pass combination, tour mode - 1,
        /// destination - startLocation], each cell holding one value per derived variable; the
        /// work-based path gives the first dimension length 1.
        /// </summary>
        private double[,,,][] AltSpecificDerivedValues { get; set; }
        #endregion

        #region Required Implementations

        /// <summary>
        /// Returns arrival and departure as 24-hour times, which ToTimeSlotFrom24HrTime turns into
        /// time slots.
        /// </summary>
        protected abstract void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod);
        protected abstract void GetPassInformation(out bool hasTransponder, out bool hasTransitPass);
        /// <summary>
        /// Returns one named derived variable for a mode, destination, origin, slot pair and pass
        /// ownership; it is called for every name in DerivedValues.DataNames, and that order fixes
        /// each value's position.
        /// </summary>
        protected abstract double DeriveValue(string name, TourMode tourMode, int location, int originZone, TimeSlot arrivalslot, TimeSlot departureSlot, bool hasTransponder, bool hasTransitPass);
        /// <summary>
        /// Must return a one-based zone id; callers subtract one to index Zones.AllData.
        /// </summary>
        protected abstract int GetCurrentOriginZone();
        /// <summary>
        /// Returns true when durable data changed, which feeds DurablesChanged.
        /// </summary>
        protected abstract bool CopyDataToValueArrays();
        /// <summary>
        /// Runs inside Initialize after the common preparation and before the zone column offsets
        /// are read.
        /// </summary>
        protected abstract void PrepareModel();

        /// <summary>
        /// Must run before Initialize, which builds the period-to-matrix maps from the transit
        /// references set here; each of the five keys must be present, or the dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public void SetSharedMatrixReferences(Dictionary<string, MatrixReaderDataReference> sharedMatrixReferences, MatrixReaderDataReference[] highwayMatricesByTimeSlot) {
            HighwayMatricesByTimeSlot               = highwayMatricesByTimeSlot;
            MatrixReferences                        = sharedMatrixReferences;
            
            PeakWalkToTransit                       = sharedMatrixReferences["PeakWalkToTransit"];
            PeakDriveToTransit                      = sharedMatrixReferences["PeakDriveToTransit"];
            OffPeakWalkToTransit                    = sharedMatrixReferences["OffPeakWalkToTransit"];
            OffPeakDriveToTransit                   = sharedMatrixReferences["OffPeakDriveToTransit"];
            NonMotorized                            = sharedMatrixReferences["NonMotorized"];
        }

        /// <summary>
        /// Rebuilds both map dictionaries from scratch on each call, leaving out any reference
        /// named in dataReferencesToSkip; a null coefficient map leaves its dictionary empty.
        /// </summary>
        public virtual void PrepareValueMaps(params string[] dataReferencesToSkip) {
            DurableValueMaps                        = new Dictionary<string, List<Utils.ArrayToArrayMap>>();
            TransientValueMaps                      = new Dictionary<string, List<Utils.ArrayToArrayMap>>();
            if (this.ModelComponentBase.durableCoeffMap != null) {
                foreach (string dataReferenceName in this.ModelComponentBase.durableCoeffMap.Keys) {
                    if (!dataReferencesToSkip.Contains(dataReferenceName)) {
                        DurableValueMaps.Add(dataReferenceName, utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, dataReferenceName));
                    }
                }
            }
            if (this.ModelComponentBase.transientCoeffMap != null) {
                foreach (string dataReferenceName in this.ModelComponentBase.transientCoeffMap.Keys) {
                    if (!dataReferencesToSkip.Contains(dataReferenceName)) {
                        TransientValueMaps.Add(dataReferenceName, utils.GetVectorMap(this.ModelComponentBase.transientCoeffMap, dataReferenceName));
                    }
                }
            }
        }

        #endregion

        #region Constructor

        public TourModeChoiceLogit(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase) {
            this.ModelComponentBase                 = modelComponentBase;
            this.MonteCarlo                         = monteCarlo;
            LastStartLocation                       = -1;
            LastEndLocation                         = -1;
            IsInitialized                           = false;
            CurrentZone                             = -1;
            IsWorkBased                             = false;
            bool isSetInConfiguration               = false;

            if (this.ModelComponentBase.parameters == null) {
                Console.WriteLine("Missing 'parameters' section in configuration file: default values will be used");
                return;
            }
            isSetInConfiguration                    = this.ModelComponentBase.parameters.ContainsKey("OperatingCostCentsPerMile");
            if (isSetInConfiguration) {
                OperatingCostCentsPerMile           = Convert.ToDouble(this.ModelComponentBase.parameters["OperatingCostCentsPerMile"]);
            }
            Console.WriteLine("Using {0} OperatingCostCentsPerMile of {1}", isSetInConfiguration ? "configured" : "default", OperatingCostCentsPerMile);

            isSetInConfiguration                    = this.ModelComponentBase.parameters.ContainsKey("OutOfVehicleFactor");
            if (isSetInConfiguration) {
                OutOfVehicleFactor                  = Convert.ToDouble(this.ModelComponentBase.parameters["OutOfVehicleFactor"]);
            }
            Console.WriteLine("Using {0} OutOfVehicleFactor of {1}", isSetInConfiguration ? "configured" : "default", OutOfVehicleFactor);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Runs at most once: the common preparation creates the alternatives, value maps, nests
        /// and name indices; PrepareModel follows; then the column offsets and period maps are
        /// built. Zones and DerivedValues must already be set.
        /// </summary>
        public void Initialize() {
            if (IsInitialized) return;

            DoPrepareTasksCommonToAllModels();
            PrepareModel();

            col_zones_mixeduseDensity = Zones.GetDataOffset("mix_dens");
            col_zones_term_time = Zones.GetDataOffset("term_time");
            col_zones_park_cost = Zones.GetDataOffset("park_cost");
            col_zones_ret_emp = Zones.GetDataOffset("ret_emp");
            col_zones_population = Zones.GetDataOffset("population");
            col_zones_tot_emp = Zones.GetDataOffset("tot_emp");
            col_zones_area = Zones.GetDataOffset("area");
            col_zones_district = Zones.GetDataOffset("district");
            col_derivedValues_rtDistance = DerivedValues.GetDataOffset("RT Distance");

            // Both peak periods share one matrix and both off-peak periods share the other, so the
            // fare lookup depends only on whether each leg is peak.
            walkToTransitMatricesByTravelPeriod = new Dictionary<TravelPeriod, MatrixReaderDataReference>();
            walkToTransitMatricesByTravelPeriod.Add(TravelPeriod.AM, this.PeakWalkToTransit);
            walkToTransitMatricesByTravelPeriod.Add(TravelPeriod.EA, this.OffPeakWalkToTransit);
            walkToTransitMatricesByTravelPeriod.Add(TravelPeriod.PM, this.PeakWalkToTransit);
            walkToTransitMatricesByTravelPeriod.Add(TravelPeriod.EP, this.OffPeakWalkToTransit);

            driveToTransitMatricesByTravelPeriod = new Dictionary<TravelPeriod, MatrixReaderDataReference>();
            driveToTransitMatricesByTravelPeriod.Add(TravelPeriod.AM, this.PeakDriveToTransit);
            driveToTransitMatricesByTravelPeriod.Add(TravelPeriod.EA, this.OffPeakDriveToTransit);
            driveToTransitMatricesByTravelPeriod.Add(TravelPeriod.PM, this.PeakDriveToTransit);
            driveToTransitMatricesByTravelPeriod.Add(TravelPeriod.EP, this.OffPeakDriveToTransit);
            IsInitialized = true;
        }
        /// <summary>
        /// Returns one logsum per destination from startLocation through endLocation, where
        /// result[k] belongs to destination startLocation+k. The first destination is evaluated on
        /// the calling thread and the rest in parallel ranges, each thread using its own
        /// alternatives and nest.
        /// </summary>
        public double[] ComputeLogsums(int startLocation, int endLocation) {
            if (!IsInitialized) throw new InvalidOperationException("Logsum is not initialized; must call Initialize() prior to calls to ComputeLogsums()");

            int currentOriginZoneOneBased                                   = GetCurrentOriginZone();
            // Zone ids are one-based while Zones.AllData rows are zero-based, so zone 1 is row 0.
            int currentOriginZoneZeroBased                                  = currentOriginZoneOneBased - 1;
            IList currentOriginZoneDataRow                                  = Zones.AllData[currentOriginZoneZeroBased] as IList;

            // The four-combination cache is rebuilt only when the range or origin zone differs
            // from the previous call; CurrentZone still holds the previous origin here, because it
            // is updated further down.
            if (startLocation != LastStartLocation || endLocation != LastEndLocation || currentOriginZoneOneBased != CurrentZone) {
                if (currentOriginZoneOneBased != CurrentZone) {
                    // Every shared matrix is moved to the new origin row before the cache is
                    // filled, since DeriveValue and the eligibility checks read CurrentRows.
                    foreach (MatrixReaderDataReference matrixReference in MatrixReferences.Values) {
                        matrixReference.CurrentZone                         = currentOriginZoneOneBased;
                    }
                }
                if (!IsWorkBased) {
                    AltSpecificDerivedValues                                = PrecalculateAlternativeSpecificDerivedValues(currentOriginZoneOneBased, startLocation, endLocation, alternatives, DerivedValues, AltSpecificDerivedValues);
                }

                LastStartLocation                                           = startLocation;
                LastEndLocation                                             = endLocation;
            }
            // Hook for subclasses; the base does nothing.
            DoDerivedDurableValueCalculations(currentOriginZoneOneBased);
            double arrivalPeriod                                            = double.NaN;
            double departurePeriod;
            bool hasTransponder;
            bool hasTransitPass;
            GetPassInformation(out hasTransponder, out hasTransitPass);
            GetCurrentArrivalAndDeparturePeriods(out arrivalPeriod, out departurePeriod);

            // The peak flags pick the cache slice; for example an AM-peak arrival with an off-peak
            // departure gives arrAMPeak true and depPmPeak false.
            TimeSlot arrivalslot                                            = arrivalPeriod.ToTimeSlotFrom24HrTime();
            TimeSlot departureSlot                                          = departurePeriod.ToTimeSlotFrom24HrTime();
            bool arrAMPeak                                                  = arrivalslot.IsAMPeakPeriod();
            bool depPmPeak                                                  = departureSlot.IsPMPeakPeriod();

            // Work-based tours use the actual slots and pass flags, so their cache is rebuilt on
            // every call instead of being keyed to the range.
            if (IsWorkBased) {
                AltSpecificDerivedValues                                    = PrecalculateAlternativeSpecificDerivedValuesForSingleArrDepPair(currentOriginZoneOneBased, startLocation, endLocation, alternatives, DerivedValues, arrivalslot, departureSlot, hasTransponder, hasTransitPass, AltSpecificDerivedValues);
            }

            DurablesChanged                                                 |= CopyDataToValueArrays();
            // Zone values are copied into DurableValues only when the origin changed, and
            // CurrentZone is updated only after this copy; moving the assignment earlier would
            // skip the copy.
            if (CurrentZone != currentOriginZoneOneBased) {                
                foreach (var currentZoneMap in ZonesMap) {                    
                    DurablesChanged                                         |= utils.CopyArrayRange(currentOriginZoneDataRow, DurableValues, currentZoneMap);
                }
                CurrentZone                                                 = currentOriginZoneOneBased;
            }
            // For segmented models, the segment value from the first row of each segment reference
            // selects coefficients; when they change, each alternative is updated and durable
            // utilities are marked for recalculation.
            if (this is ISegmented) {
                var mySegmentDefinitions                                    = (this as ISegmented).SegmentDefinitions;
                foreach (SegmentDefinition odSegmentDefinition in mySegmentDefinitions) {
                    var segmentData                                         = odSegmentDefinition.DataReference.AllData[0] as IList; // only 1 row per zone data here so no index needed
                    var offset                                              = odSegmentDefinition.Offset;
                    int segmentValueOffset                                  = Convert.ToInt32(segmentData[offset]);
                    bool recalcUtilities                                    = odSegmentDefinition.UpdateCurrentCoefficients(segmentValueOffset);
                    if (recalcUtilities) {
                        for (int i = 0; i < alternatives.Length; i++) {
                            DurablesChanged                                 |= odSegmentDefinition.UpdateCoefficientsForAlternative(alternatives[i], i);
                        }
                    }
                }
            }
            // Every alternative sharing this flag sees whether its durable utility part must be
            // recomputed.
            sharedRecalcFlagForDurables.NeedsRecalculation                  = DurablesChanged;

            // For example startLocation 5 and endLocation 9 give five entries for destinations 5
            // through 9.
            double[] result                                                 = new double[(endLocation - startLocation + 1)];
            // Fresh alternatives for this call, sharing DurableValues and TransientValues and the
            // shared flag with the working set.
            IAlternative[] tmpAlts                                          = PrepareAlternativeClasses(this.ModelComponentBase.altIntrinsicValues, this.ModelComponentBase.altNames, this.ModelComponentBase.altSpecificConsts, DurableValues, TransientValues, this.ModelComponentBase.durableCoeffs, this.ModelComponentBase.transientCoeffs, sharedRecalcFlagForDurables);
            ImposeLocationIndependentEligibilityConstraintsOnAlternatives(tmpAlts);
            // Snapshot of eligibility before any destination rule runs, so each destination starts
            // from the same state.
            bool[] locationIndependentAltEligibilities                      = GetEligibilityArrayFromAlternatives(tmpAlts);
            // A null nest makes ComputeLogsum build the nest from tmpAlts on this thread.
            result[0]                                                       = ComputeLogsum(startLocation, startLocation, CurrentZone, arrAMPeak, depPmPeak, hasTransponder, hasTransitPass, tmpAlts, null);
            // Cleared once the first destination is done; the per-thread copies below compute
            // their durable part explicitly when created.
            sharedRecalcFlagForDurables.NeedsRecalculation                  = false;

            // The upper bound is exclusive, so with start 5 and end 9 the ranges cover
            // destinations 6 through 9; destination 5 was handled above.
            var partitioner                                                 = Partitioner.Create(startLocation + 1, endLocation + 1);
            Parallel.ForEach(partitioner, (Tuple<int, int> range, ParallelLoopState loopState) => {
                int iBeg            = range.Item1;
                int iEnd            = range.Item2;
                // Each thread works on its own copy of the transient values, taken under a lock on
                // this instance.
                double[] threadTransientValues                              = new double[TransientValues.Length];
                lock (this) {
                    TransientValues.CopyTo(threadTransientValues, 0);
                }
                // ComputeLogsum writes AltSpecificValues and eligibility into the alternatives, so
                // each thread needs its own alternatives and nest.
                IAlternative[] newAlts                                      = this.CopyAlternativesForThreadingAndCalcDurablePart(tmpAlts, threadTransientValues, locationIndependentAltEligibilities);
                NestAlternative[] tmpNest                                   = ConstructNestStructureFromNestNodes(NestNodes, newAlts);
                for (var i = iBeg; i < iEnd; ++i) {
                    result[i - startLocation]                               = ComputeLogsum(i, startLocation, CurrentZone, arrAMPeak, depPmPeak, hasTransponder, hasTransitPass, newAlts, tmpNest);
                    // Location rules only clear eligibility with &=, so without this reset an
                    // alternative ruled out for one destination would stay ruled out for the next.
                    this.ResetEligibilityToLocationIndependentEligibility(newAlts, locationIndependentAltEligibilities);
                }
            });

            return result;
        }

        /// <summary>
        /// Builds one new Alternative per template with the same intrinsic value, constant and
        /// coefficients, bound to the shared DurableValues and the given transients, sets its
        /// location-independent eligibility and computes its durable utility part once.
        /// </summary>
        private IAlternative[] CopyAlternativesForThreadingAndCalcDurablePart(IAlternative[] tmpAlts, double[] transients, bool[] locationIndependentEligibilities) {
            IAlternative[] newAlts                                          = new IAlternative[tmpAlts.Length];
            for (int i = 0; i < tmpAlts.Length; i++) {
                newAlts[i]                                                  = new Alternative(tmpAlts[i].IntrinsicValue, tmpAlts[i].ASC, DurableValues, transients, tmpAlts[i].CoefficientsForDurableData, tmpAlts[i].CoefficientsForMutableData, sharedRecalcFlagForDurables);
                newAlts[i].IsEligible                                       = locationIndependentEligibilities[i];
                (newAlts[i] as Alternative).CalculateDurableUtilityPart();
            }
            return newAlts;
        }

        /// <summary>
        /// Restores each alternative's eligibility to the snapshot taken before any location rule
        /// ran.
        /// </summary>
        private void ResetEligibilityToLocationIndependentEligibility(IAlternative[] newAlts, bool[] locationIndependentEligibilities) {
            for (int i = 0; i < newAlts.Length; i++) {
                newAlts[i].IsEligible                                       = locationIndependentEligibilities[i];
            }
        }

        /// <summary>
        /// Copies IsEligible from each alternative, in array order.
        /// </summary>
        private bool[] GetEligibilityArrayFromAlternatives(IAlternative[] alts) {
            bool[] eligibility                                              = new bool[alts.Length];
            for (int i = 0; i < alts.Length; i++) {
                eligibility[i]                                              = alts[i].IsEligible;
            }
            return eligibility;
        }

        /// <summary>
        /// Fills the cache for every destination in the range, every alternative and every derived
        /// variable, calling DeriveValue sixteen times per variable: four pass combinations times
        /// four arrival/departure combinations. For example 3 destinations, 8 alternatives and 5
        /// variables make 1920 calls.
        /// </summary>
        private double[,,,][] PrecalculateAlternativeSpecificDerivedValues(	int originZone, 
                                                                            int startLocation, 
                                                                            int endLocation, 
                                                                            IAlternative[] alternatives, 
                                                                            IDataReference DerivedValues, 
                                                                            double[,,,][] altSpecificDerivedValues) {
            int rowsWanted                                                  = endLocation - startLocation + 1;
            // A non-null array from an earlier call is reused when its dimensions fit the
            // requested range, and its values are overwritten in place. Otherwise a new array and
            // its inner per-variable arrays are allocated.
            bool allocate                                                   = altSpecificDerivedValues == null || altSpecificDerivedValues.GetLength(0) != N_COMBINATIONS_ARRAMPEAK_DEPPMPEAK || altSpecificDerivedValues.GetLength(3) != rowsWanted;
            double[,,,][] retVal                                            = allocate ? new double[N_COMBINATIONS_ARRAMPEAK_DEPPMPEAK, N_COMBINATIONS_PASS_INFORMATION, N_TOUR_MODES, rowsWanted][] : altSpecificDerivedValues;

            for (int curLocOneBased = startLocation; curLocOneBased <= endLocation; curLocOneBased++) {
                int curLocZeroBased                                         = curLocOneBased - startLocation;
                foreach (IAlternative altInfo in alternatives) {
                    // Tour-mode slot is IntrinsicValue minus one; intrinsic value 1 goes to slot
                    // 0.
                    int tourMode                                            = (int) altInfo.IntrinsicValue - 1;
                    int varIdx                                              = 0;
                    int varCount                                            = DerivedValues.DataNames.Count;
                    if (allocate) {
                        // Each of the sixteen cells for this destination and mode gets its own
                        // array with one entry per derived variable.
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepPM, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepNotPM, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepPM, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepNotPM, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepPM, (int)PassInformation.NotTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepNotPM, (int)PassInformation.NotTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepPM, (int)PassInformation.NotTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepNotPM, (int)PassInformation.NotTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepPM, (int)PassInformation.HasTransponderNotHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepNotPM, (int)PassInformation.HasTransponderNotHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepPM, (int)PassInformation.HasTransponderNotHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepNotPM, (int)PassInformation.HasTransponderNotHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepPM, (int)PassInformation.HasTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepNotPM, (int)PassInformation.HasTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepPM, (int)PassInformation.HasTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                        retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepNotPM, (int)PassInformation.HasTransponderHasTransitPass, tourMode, curLocZeroBased] = new double[varCount];
                    }

                    foreach (string curDerivedDataName in DerivedValues.DataNames) {
                        // transponderIndex steps 0 then 2 and carries the transponder flag.
                        // transitPassIndex steps 0 then 1 and carries the transit-pass flag. Their
                        // sum is the pass index that ComputeLogsum rebuilds from hasTransitPass and
                        // hasTransponder.
                        for (int transponderIndex = 0; transponderIndex <= 2; transponderIndex += 2) {
                            bool transponder = transponderIndex == 2;  //helper var; need to know 1st two or last two
                            for (int transitPassIndex = 0; transitPassIndex <= 1; transitPassIndex++) {
                                bool transitPass = transitPassIndex == 1;  //helper var; need to know odd or even
                                // For example transponder true and transit pass false give 2 + 0 =
                                // 2, the slot ComputeLogsum reads for that ownership.
                                int combinedIndex = transponderIndex + transitPassIndex;

                                // The four arrival/departure cells use the fixed representative
                                // slots rather than the person's own times.
                                retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepPM, combinedIndex, tourMode, curLocZeroBased][varIdx]    = DeriveValue(curDerivedDataName, (TourMode)altInfo.IntrinsicValue, curLocOneBased, originZone, AmPeakArrivalSlot, PmPeakDepartureSlot, transponder, transitPass);
                                retVal[(int)ArrAmPeakDepPmPeak.ArrAM_DepNotPM, combinedIndex, tourMode, curLocZeroBased][varIdx] = DeriveValue(curDerivedDataName, (TourMode)altInfo.IntrinsicValue, curLocOneBased, originZone, AmPeakArrivalSlot, PmOffPeakDepartureSlot, transponder, transitPass);
                                retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepPM, combinedIndex, tourMode, curLocZeroBased][varIdx] = DeriveValue(curDerivedDataName, (TourMode)altInfo.IntrinsicValue, curLocOneBased, originZone, AmOffPeakArrivalSlot, PmPeakDepartureSlot, transponder, transitPass);
                                retVal[(int)ArrAmPeakDepPmPeak.ArrNotAM_DepNotPM, combinedIndex, tourMode, curLocZeroBased][varIdx] = DeriveValue(curDerivedDataName, (TourMode)altInfo.IntrinsicValue, curLocOneBased, originZone, AmOffPeakArrivalSlot, PmOffPeakDepartureSlot, transponder, transitPass);
                            }
                        }
                        // varIdx follows the DataNames order, matching the positions that
                        // ComputeLogsum and col_derivedValues_rtDistance assume.
                        varIdx++;                        
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds a cache for one known arrival/departure pair and pass ownership: one value set
        /// per destination and mode, stored under first index 0 and the NoTransponderNoTransitPass
        /// pass slot, with the actual pass flags passed to DeriveValue. The array is reused when
        /// its fourth dimension fits; the inner arrays are always reallocated.
        /// </summary>
        private double[,,,][] PrecalculateAlternativeSpecificDerivedValuesForSingleArrDepPair(int originZone, int startLocation, int endLocation, IAlternative[] alternatives, IDataReference DerivedValues, TimeSlot arrSlot, TimeSlot depSlot, bool hasTransponder, bool hasTransitPass, double[,,,][] altSpecificDerivedValues) {
            int rowsWanted                                                  = endLocation - startLocation + 1;
            int rowsUsed                                                    = 1;
            double[,,,][] retVal                                            = altSpecificDerivedValues == null || altSpecificDerivedValues.GetLength(3) != rowsWanted ? new double[rowsUsed, N_COMBINATIONS_PASS_INFORMATION, N_TOUR_MODES, rowsWanted][] : altSpecificDerivedValues;

            for (int curLocOneBased = startLocation; curLocOneBased <= endLocation; curLocOneBased++) {
                int curLocZeroBased                                         = curLocOneBased - startLocation;
                foreach (IAlternative altInfo in alternatives) {
                    int tourMode                                            = (int)altInfo.IntrinsicValue - 1;
                    int varIdx                                              = 0;
                    int varCount                                            = DerivedValues.DataNames.Count;
                    retVal[0, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased] = new double[varCount];

                    foreach (string curDerivedDataName in DerivedValues.DataNames) {
                        // The actual slots only decide peak or off-peak; the representative slot
                        // for that case is what DeriveValue receives.
                        retVal[0, (int)PassInformation.NoTransponderNoTransitPass, tourMode, curLocZeroBased][varIdx] = DeriveValue(curDerivedDataName, (TourMode)altInfo.IntrinsicValue, curLocOneBased, originZone, arrSlot.IsAMPeakPeriod() ? AmPeakArrivalSlot : AmOffPeakArrivalSlot, depSlot.IsPMPeakPeriod() ? PmPeakDepartureSlotSinglePair : PmOffPeakDepartureSlot, hasTransponder, hasTransitPass);                            
                        varIdx++;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Evaluates the logsum over the base-class NestAlternatives.
        /// </summary>
        public double GetLogsum() {
            return GetLogsum(NestAlternatives);
        }

        /// <summary>
        /// Natural log of the summed nest weights; each nest first sums its exponentiated
        /// utilities. An empty array gives Math.Log(0), which is negative infinity.
        /// </summary>
        public double GetLogsum(NestAlternative[] nestAlternatives) {
            double expUtilitySum                                                 = 0.0;
            foreach(NestAlternative nestAlt in nestAlternatives) {
                nestAlt.Calc_SumExponentiatedUtilities_ForLogsum();
                expUtilitySum                                                   += nestAlt.Calc_NestWeight();
            }
            return Math.Log(expUtilitySum);
        }

        /// <summary>
        /// Applies the destination rules, points each eligible alternative at its cached derived
        /// values for this destination and evaluates the nest. Ineligible alternatives keep
        /// whatever values they held before.
        /// </summary>
        private double ComputeLogsum(int location, int startLocation, int originZone, bool arrAMPeak, bool retPMPeak, bool hasTransponder, bool hasTransitPass, IAlternative[] tmpAlts, NestAlternative[] tmpNest) {
            int locIndex                                                    = location - startLocation;
            // Example: arrAMPeak true and retPMPeak false give 2 + 0 = 2, the ArrAM_DepNotPM slice
            // filled by the four-combination cache; work-based tours use their enum slice instead.
            int arrDepIndex                                                 = IsWorkBased ? (int)ArrAmPeakDepPmPeak.WorkBasedNTours : (arrAMPeak ? 2 : 0) + (retPMPeak ? 1 : 0);
            ImposeLocationRelatedEligibilityConstraintsOnAlternativesForLogsumMode(location, locIndex, arrAMPeak, retPMPeak, tmpAlts);
            // Example: a transit pass without a transponder gives 1 + 0 = 1, the same combined
            // index the cache built from transitPassIndex plus transponderIndex.
            int passIndex                                                   = IsWorkBased ? (int)PassInformation.WorkBasedOneTour : (hasTransitPass ? 1 : 0) + (hasTransponder ? 2 : 0);

            foreach (IAlternative tmpAlt in tmpAlts) {
                if (tmpAlt.IsEligible) {
                    tmpAlt.AltSpecificValues                                = AltSpecificDerivedValues[arrDepIndex, passIndex, (int)tmpAlt.IntrinsicValue - 1, locIndex];
                }
            }
            // Only the first destination arrives here without a nest; the parallel ranges pass one
            // built from their own alternatives.
            if (tmpNest == null) {
                tmpNest                                                     = ConstructNestStructureFromNestNodes(this.NestNodes, tmpAlts);
            }
            return GetLogsum(tmpNest);
        }

        /// <summary>
        /// Override point for subclass calculations on durable values for an origin; it runs before
        /// the durable data copy in both ComputeLogsums and ChooseMode.
        /// </summary>
        protected virtual void DoDerivedDurableValueCalculations(int originZoneId) {
            ;
        }

        /// <summary>
        /// Draws one mode for a destination: refreshes origin data and matrices, applies segment
        /// coefficients, sets location-independent and location eligibility, derives each eligible
        /// alternative's variables from the actual slots and lets the nested-logit engine pick
        /// using randomIndex.
        /// </summary>
        public TourMode ChooseMode(int destinationZone, int randomIndex) {
            // A fresh value array per alternative each call, sized to the DerivedValues row
            // length.
            foreach(IAlternative alt in alternatives) {
                alt.AltSpecificValues                                       = new double[this.DerivedValues.GetRowLength()];
            }

            NestedLogit nestedLogitEngine                                   = new NestedLogit(MonteCarlo);
            int currentOriginZoneOneBased                                   = GetCurrentOriginZone();
            int currentOriginZoneZeroBased                                  = currentOriginZoneOneBased - 1;
            IList currentOriginZoneDataRow                                  = Zones.AllData[currentOriginZoneZeroBased] as IList;

            // Unlike ComputeLogsums, this hook runs before the durable copy and the zone copy.
            DoDerivedDurableValueCalculations(currentOriginZoneOneBased);
            DurablesChanged                                                 |= CopyDataToValueArrays();

            if (CurrentZone != currentOriginZoneOneBased) {
                // Zone values are copied only on an origin change, and CurrentZone is updated
                // afterwards.
                foreach (var currentZoneMap in ZonesMap) {
                    DurablesChanged                                         |= utils.CopyArrayRange(currentOriginZoneDataRow, DurableValues, currentZoneMap);
                }                

                CurrentZone                                                 = currentOriginZoneOneBased;
            }
            // The matrices are shared with the other submodels, which may have moved them to
            // another origin, so they follow this origin on every call. This must happen before
            // eligibility checks and DeriveValue read CurrentRows.
            foreach (var matrixReferenceInSharedMatrixReferenceList in MatrixReferences.Values) {
                matrixReferenceInSharedMatrixReferenceList.CurrentZone      = CurrentZone;
            }

            if (this is ISegmented) {
                var mySegmentDefinitions                                    = (this as ISegmented).SegmentDefinitions;
                foreach (SegmentDefinition odSegmentDefinition in mySegmentDefinitions) {
                    var segmentData                                         = odSegmentDefinition.DataReference.AllData[0] as IList; // only 1 row per zone data here so no index needed                    
                    int segmentValueOffset                                  = Convert.ToInt32(segmentData[odSegmentDefinition.Offset]);
                    bool recalcUtilities                                    = odSegmentDefinition.UpdateCurrentCoefficients(segmentValueOffset);
                    
                    if (recalcUtilities) {
                        for (int i = 0; i < alternatives.Length; i++) {
                            DurablesChanged                                 |= odSegmentDefinition.UpdateCoefficientsForAlternative(alternatives[i], i);
                        }
                    }
                }
            }

            // Resets every alternative to eligible before the rules run; a mode other than None
            // returned by an override ends the choice at once, before the recalculation flag is
            // set.
            TourMode tourMode                                               = ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (tourMode != TourMode.None) { 
                return tourMode;
            }

            // Set only after the early return, so durable recalculation is signalled only when the
            // model is actually evaluated.
            sharedRecalcFlagForDurables.NeedsRecalculation                  = DurablesChanged;

            double arrivalPeriod                                            = double.NaN;
            double departurePeriod;
            bool hasTransponder;
            bool hasTransitPass;
            GetCurrentArrivalAndDeparturePeriods(out arrivalPeriod, out departurePeriod);
            GetPassInformation(out hasTransponder, out hasTransitPass);

            TimeSlot arrivalslot                                            = arrivalPeriod.ToTimeSlotFrom24HrTime();
            TimeSlot departureSlot                                          = departurePeriod.ToTimeSlotFrom24HrTime();
            bool arrAMPeak                                                  = arrivalslot.IsAMPeakPeriod();
            bool depPMPeak                                                  = departureSlot.IsPMPeakPeriod();

            // Must follow the location-independent step, since it only narrows eligibility with
            // &=.
            ImposeLocationRelatedEligibilityConstraintsForChoiceMode(destinationZone, arrAMPeak, depPMPeak, alternatives);

            // Ineligible alternatives are skipped, so their value arrays stay at the zeros of the
            // new array.
            for (int i = 0; i < alternatives.Length; i++) {
                if (alternatives[i].IsEligible) {
                    int indexWithinAltSpecificValues        = 0;
                    foreach (string derivedValue in DerivedValues.DataNames) {
                        alternatives[i].AltSpecificValues[indexWithinAltSpecificValues] =
                                             DeriveValue(derivedValue, 
                                                         (TourMode)alternatives[i].IntrinsicValue, 
                                                         destinationZone, 
                                                         currentOriginZoneOneBased,
                                                         arrivalslot, 
                                                         departureSlot,
                                                         hasTransponder,
                                                         hasTransitPass);
                        indexWithinAltSpecificValues++;
                    }
                }
            }
            // The engine works on the base-class NestAlternatives, which hold the working
            // alternatives filled above.
            IAlternative chosenAlternative                                  = nestedLogitEngine.Choose(NestAlternatives, sharedRecalcFlagForDurables, randomIndex);
            tourMode                                                        = (TourMode) chosenAlternative.IntrinsicValue;
            return tourMode;
        }

        /// <summary>
        /// Narrows eligibility for one destination. Walk needs a round-trip walk distance under 10;
        /// bike is tested on the same walk-distance round trip against 30. A transit mode needs
        /// positive TRNTIME in the peak matrix when both legs are peak, in the off-peak matrix when
        /// neither is, and in both when the legs differ.
        /// </summary>
        protected void ImposeLocationRelatedEligibilityConstraintsForChoiceMode(int destinationZone, bool arrAMPeak, bool retPMPeak, IAlternative[] alternatives) {
            IAlternative bikeAlt                            = null;
            IAlternative walkAlt                            = null;
            double walkAndBikeRTDistance                    = 0.0;

            foreach (IAlternative alt in alternatives) {
                bool peakBothWays                           = arrAMPeak && retPMPeak;
                bool offPeakBothWays                        = !arrAMPeak && !retPMPeak;
                TourMode tourMode                           = (TourMode)alt.IntrinsicValue;
                switch (tourMode) {
                    case TourMode.Bike:
                        bikeAlt                             = alt;
                        break;
                    case TourMode.Walk:
                        walkAlt                             = alt;
                        walkAndBikeRTDistance               = GetNonMotorizedModeRoundTripValue(destinationZone, "WALKDIST");
                        alt.IsEligible                      &= walkAndBikeRTDistance < this.MAX_WALK_RT_DISTANCE;                        
                        break;
                    case TourMode.DriveToTransit:
                        if (peakBothWays) {
                            alt.IsEligible                  &= (this.PeakDriveToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        } else if (offPeakBothWays) {
                            alt.IsEligible                  &= (this.OffPeakDriveToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        } else {
                            alt.IsEligible                  &= (this.PeakDriveToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0) && (this.OffPeakDriveToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        }
                        break;
                    case TourMode.WalkToTransit:
                        if (peakBothWays) {
                            alt.IsEligible                  &= (this.PeakWalkToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        } else if (offPeakBothWays) {
                            alt.IsEligible                  &= (this.OffPeakWalkToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        } else {
                            alt.IsEligible                  &= (this.PeakWalkToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0) && (this.OffPeakWalkToTransit.CurrentRows["TRNTIME"][destinationZone - 1] > 0.0);
                        }
                        break;
                }
            }

            // With no walk alternative the round-trip walk distance was never read in the loop, so
            // it is read here before the bike test.
            if (bikeAlt != null) {
                if (walkAlt == null) {
                    walkAndBikeRTDistance               = GetNonMotorizedModeRoundTripValue(destinationZone, "WALKDIST");
                }
                bikeAlt.IsEligible                      &= walkAndBikeRTDistance < this.MAX_BIKE_RT_DISTANCE;
            }
        }

        /// <summary>
        /// Applies the logsum-mode rules to the working alternatives.
        /// </summary>
        protected void ImposeLocationRelatedEligibilityConstraintsOnAlternativesForLogsumMode(int location, int locIndex, bool arrAMPeak, bool retPMPeak) {
            ImposeLocationRelatedEligibilityConstraintsOnAlternativesForLogsumMode(location, locIndex, arrAMPeak, retPMPeak, this.alternatives);
        }

        /// <summary>
        /// Logsum-mode version: walk distance comes from the cached RT Distance value for this
        /// destination instead of the matrices, and the transit checks read TRNTIME from the peak
        /// matrices for both transit modes. Rules only clear eligibility with &amp;=.
        /// </summary>
        protected void ImposeLocationRelatedEligibilityConstraintsOnAlternativesForLogsumMode(int location, int locIndex, bool arrAMPeak, bool retPMPeak, IAlternative[] tmpAlternatives) {
            int arrDepIndex                                 = IsWorkBased ? (int)ArrAmPeakDepPmPeak.WorkBasedNTours : (arrAMPeak ? 2 : 0) + (retPMPeak ? 1 : 0);

            IAlternative bikeAlt                            = null;
            IAlternative walkAlt                            = null;
            double walkAndBikeRTDistance                    = 0.0;

            for(int altIdx = 0; altIdx < tmpAlternatives.Length; altIdx++) {
                IAlternative alt                            = tmpAlternatives[altIdx];
                TourMode tourMode                           = (TourMode)alt.IntrinsicValue;
                switch (tourMode) {
                    case TourMode.Bike:
                        bikeAlt                             = alt;
                        break;
                    case TourMode.Walk:
                        int passIndex                       = (int) PassInformation.NoTransponderNoTransitPass;   //passes do not affect walk distances
                        walkAlt                             = alt;
                        // The cache cell must exist for this destination, so the cache has to be
                        // filled before this method is called.
                        walkAndBikeRTDistance               = this.AltSpecificDerivedValues[arrDepIndex, passIndex, (int)tourMode - 1, locIndex][this.col_derivedValues_rtDistance];
                        alt.IsEligible                      &= walkAndBikeRTDistance < this.MAX_WALK_RT_DISTANCE;                        
                        break;
                    case TourMode.DriveToTransit:
                        alt.IsEligible                      &= this.PeakDriveToTransit.CurrentRows["TRNTIME"][location - 1] > 0.0;
                        break;
                    case TourMode.WalkToTransit:
                        alt.IsEligible                      &= this.PeakWalkToTransit.CurrentRows["TRNTIME"][location - 1] > 0.0;
                        break;
                }
            }

            if (bikeAlt != null) {
                if (walkAlt == null) {
                    // Without a walk alternative there is no cached distance to share, so the walk
                    // distance is read from the non-motorized matrix.
                    walkAndBikeRTDistance                   = GetNonMotorizedModeRoundTripValue(location, "WALKDIST");
                }
                bikeAlt.IsEligible                          &= walkAndBikeRTDistance < this.MAX_BIKE_RT_DISTANCE;
            }
        }

        /// <summary>
        /// Marks every alternative eligible, then, when a drive-alone alternative exists and
        /// Persons data is present, makes drive alone and drive-to-transit eligible only for age 4
        /// or over; for example age 3 rules both out. The base version always returns None, so
        /// ChooseMode continues.
        /// </summary>
        protected virtual TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives) {
            foreach (IAlternative tmpAlternative in alternatives) {
                tmpAlternative.IsEligible                       = true;
            }

            if (-1 == this.DAIndex) {
                return TourMode.None;
            }
            IDataReference personReference                      = null;
            DataReferences.TryGetValue("Persons", out personReference);

            if (personReference != null) {
                // Person data has a single current row, so row 0 is the person being modelled.
                IList c_Persons                                 = personReference.AllData[0] as IList;
                int age                                         = c_Persons.GetInt(this.col_persons_age);
                bool ageAtLeastFour                             = age >= 4;

                alternatives[this.DAIndex].IsEligible           = ageAtLeastFour;    // Driving alone                
                if (-1 != this.DTIndex) {
                    alternatives[this.DTIndex].IsEligible       = ageAtLeastFour;    // Driving to transit alone
                }
            }
            return TourMode.None;
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Sizes the value vectors from the first alternative's coefficient rows, builds the
        /// alternatives on them, builds value maps without "Zones", builds the nests, then finds
        /// mode indices, the zone map and person and household columns.
        /// </summary>
        private void DoPrepareTasksCommonToAllModels() {
            this.DurableValues                                              = this.utils.PrepareInitialValueVector(this.ModelComponentBase.durableCoeffs[0].Length);
            this.TransientValues                                            = this.utils.PrepareInitialValueVector(this.ModelComponentBase.transientCoeffs[0].Length);

            this.alternatives                                               = PrepareAlternativeClasses(this.ModelComponentBase.altIntrinsicValues, this.ModelComponentBase.altNames, this.ModelComponentBase.altSpecificConsts, this.DurableValues, this.TransientValues, this.ModelComponentBase.durableCoeffs, this.ModelComponentBase.transientCoeffs, this.sharedRecalcFlagForDurables);

            string zonesDrName                                              = "Zones";
            // Zones is left out here because its values are copied into DurableValues through
            // ZonesMap when the origin changes.
            PrepareValueMaps(zonesDrName);
            PrepareNests(alternatives);
            

            // Each name is tried in turn and the first match wins; if none match the index stays
            // -1 and the rules that use it are skipped.
            DAIndex                                                         = Array.IndexOf(this.ModelComponentBase.altNames, "DA");
            if (DAIndex == -1)                                                  DAIndex = Array.IndexOf(this.ModelComponentBase.altNames, "Drive Alone");
            if (DAIndex == -1)                                                  DAIndex = Array.IndexOf(this.ModelComponentBase.altNames, "DriveAlone");

            DTIndex                                                         = Array.IndexOf(this.ModelComponentBase.altNames, "TD");
            if (DTIndex == -1)                                                  DTIndex = Array.IndexOf(this.ModelComponentBase.altNames, "Drive Transit");

            SR2Index                                                        = Array.IndexOf(this.ModelComponentBase.altNames, "SR2");
            if (SR2Index == -1)                                                 SR2Index = Array.IndexOf(this.ModelComponentBase.altNames, "S2");
            if (SR2Index == -1)                                                 SR2Index = Array.IndexOf(this.ModelComponentBase.altNames, "Shared Ride 2");
            if (SR2Index == -1)                                                 SR2Index = Array.IndexOf(this.ModelComponentBase.altNames, "SharedRide2");
            if (SR2Index == -1)                                                 SR2Index = Array.IndexOf(this.ModelComponentBase.altNames, "Shared Ride2");
            
            SR3Index                                                        = Array.IndexOf(this.ModelComponentBase.altNames, "SR3");
            if (SR3Index == -1)                                                 SR3Index = Array.IndexOf(this.ModelComponentBase.altNames, "S3");
            if (SR3Index == -1)                                                 SR3Index = Array.IndexOf(this.ModelComponentBase.altNames, "Shared Ride 3");
            if (SR3Index == -1)                                                 SR3Index = Array.IndexOf(this.ModelComponentBase.altNames, "SharedRide3");
            if (SR3Index == -1)                                                 SR3Index = Array.IndexOf(this.ModelComponentBase.altNames, "Shared Ride3");
            
            // Built from the durable coefficient map under the Zones reference's own name.
            this.ZonesMap                                                   = this.utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, this.Zones.Name);
            if (this.DataReferences.ContainsKey("Persons")) {
                this.col_persons_age                                        = this.DataReferences["Persons"].GetDataOffset("age");
            }
            // Households takes precedence; HouseholdBaseData is used only when Households is
            // absent.
            if (this.DataReferences.ContainsKey("Households")) {
                this.col_households_hhzon                                   = this.DataReferences["Households"].GetDataOffset("hhzon");
            } else if (this.DataReferences.ContainsKey("HouseholdBaseData")) {
                this.col_households_hhzon                                   = this.DataReferences["HouseholdBaseData"].GetDataOffset("hhzon");
            }
        }

        /// <summary>
        /// Creates one Alternative per intrinsic value, all sharing the given value vectors and
        /// flag; coefficient rows are taken by position, so the coefficient arrays need at least as
        /// many rows as alternatives. A null or empty constant array gives every alternative a
        /// constant of 0.
        /// </summary>
        private IAlternative[] PrepareAlternativeClasses(IList<object> alternativeIntrinsicValues, IList<String> alternativeNames, double[] altSpecificConsts, double[] durableValues, double[] transientValues, double[][] durableCoeffs, double[][] transientCoeffs, RecalculationFlag durablesRecalcFlag) {
            IAlternative[] alternatives                                     = new IAlternative[alternativeIntrinsicValues.Count];
            for (int i = 0; i < alternativeIntrinsicValues.Count; i++) {
                double altSpecificConst                                     = 0.0;
                if (altSpecificConsts != null && altSpecificConsts.Length > 0) {
                    altSpecificConst                                        = altSpecificConsts[i];
                }
                alternatives[i]                                             = new Alternative(Convert.ToInt32(alternativeIntrinsicValues[i]), altSpecificConst, durableValues, transientValues, durableCoeffs[i], transientCoeffs[i], durablesRecalcFlag);
            }
            return alternatives;
        }

        /// <summary>
        /// Generalized round-trip time. Walk and bike return 0. Transit weights each matrix by how
        /// many legs fall in its period and adds OutOfVehicleFactor times the weighted access,
        /// egress, transfer and wait pieces. Other modes add highway time for both slots to
        /// OutOfVehicleFactor times the origin and destination terminal times.
        /// </summary>
        protected double DeriveGenTime(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot departureSlot, bool hasTransponder, bool hasTransitPass) {
            double genTime                                                  = double.NaN;
            switch (tourMode) {
                case (TourMode.Walk):
                case (TourMode.Bike):
                    return 0.0;
                default:
                    break;
            }

            IList originRow                                                 = Zones.AllData[originZone - 1] as IList;
            IList destRow                                                   = Zones.AllData[location - 1] as IList;

            // amWeight counts the peak legs, from 0 to 2; for an AM-peak arrival and off-peak
            // departure it is 1 and otherWeight is 1, so each matrix contributes once.
            int amWeight                                                    = (arrivalSlot.IsAMPeakPeriod() ? 1 : 0) + (departureSlot.IsPMPeakPeriod() ? 1 : 0);
            int otherWeight                                                 = 2 - amWeight;

            if (tourMode == TourMode.DriveToTransit || tourMode == TourMode.WalkToTransit) {
                double peakGenTime;
                double offPeakGenTime;
                double defaultWaitTime;
                if (tourMode == TourMode.DriveToTransit) {
                    peakGenTime                                             = amWeight * (this.PeakDriveToTransit.CurrentRows["TRNTIME"][location - 1] + this.PeakDriveToTransit.CurrentRows["DRACC"][location - 1]);
                    peakGenTime                                             += otherWeight * (this.OffPeakDriveToTransit.CurrentRows["TRNTIME"][location - 1] + this.OffPeakDriveToTransit.CurrentRows["DRACC"][location - 1]);

                    defaultWaitTime                                         = 0.0;
                    string[] defaultWaitTimePieces                          = { "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
                    foreach (string defaultWaitTimePiece in defaultWaitTimePieces) {
                        defaultWaitTime                                     += amWeight * (this.PeakDriveToTransit.CurrentRows[defaultWaitTimePiece][location - 1]);
                        defaultWaitTime                                     += otherWeight * (this.OffPeakDriveToTransit.CurrentRows[defaultWaitTimePiece][location - 1]);
                    }
                } else { // WalkToTransit
                    peakGenTime                                             = amWeight * this.PeakWalkToTransit.CurrentRows["TRNTIME"][location - 1];
                    peakGenTime                                             += otherWeight * this.OffPeakWalkToTransit.CurrentRows["TRNTIME"][location - 1];

                    defaultWaitTime                                         = 0.0;
                    string[] defaultWaitTimePieces                          = { "WLKACC", "WLKXFER", "WLKEGR", "IWAIT", "XWAIT" };
                    foreach (string defaultWaitTimePiece in defaultWaitTimePieces) {
                        defaultWaitTime                                     += amWeight * (this.PeakWalkToTransit.CurrentRows[defaultWaitTimePiece][location - 1]);
                        defaultWaitTime                                     += otherWeight * (this.OffPeakWalkToTransit.CurrentRows[defaultWaitTimePiece][location - 1]);
                    }
                }
                genTime                                                     = peakGenTime + this.OutOfVehicleFactor * defaultWaitTime;
                return genTime;
            }

            double defaultNotInVehicleTime                                  = Convert.ToDouble(destRow[col_zones_term_time]) + Convert.ToDouble(originRow[col_zones_term_time]);
            switch (tourMode) {
                case TourMode.DriveAlone:
                // Any mode not listed, SchoolBus included, uses the drive-alone time; a
                // transponder selects the matrix variant with it.
                default:
                    genTime                                                 = GetDriveModeRoundTripValue(location, hasTransponder ? "daptime" : "dantime", arrivalSlot, departureSlot);
                    break;
                case TourMode.SharedRide2:
                    genTime                                                 = GetDriveModeRoundTripValue(location, hasTransponder ? "a2ptime" : "a2ntime", arrivalSlot, departureSlot);
                    break;
                case TourMode.SharedRide3:
                    genTime                                                 = GetDriveModeRoundTripValue(location, hasTransponder ? "a3ptime" : "a3ntime", arrivalSlot, departureSlot);
                    break;
            }
            // Example: round-trip time 30 and terminal times 2 and 3 with factor 2 give 30 + 2 * 5
            // = 40.
            genTime                                                         = genTime + this.OutOfVehicleFactor * defaultNotInVehicleTime;
            return genTime;
        }

        /// <summary>
        /// Round-trip cost. Walk, bike and school bus cost 0; transit adds the fare for each leg's
        /// period, using FAREP when a pass is held. Auto modes add tolls, distance times the
        /// per-mile rate and destination parking, then divide by the rider count and by 100. Any
        /// other mode throws ArgumentException.
        /// </summary>
        protected double DeriveRTCost(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot returnSlot, bool hasTransponder, bool hasTransitPass) {
            switch (tourMode) {
                case TourMode.Walk:
                case TourMode.Bike:
                case TourMode.SchoolBus:
                    return 0.0;
                default:
                    break;
            }

            // Each leg's period picks the fare matrix through the period dictionaries filled in
            // Initialize.
            TravelPeriod arrPeriod                                          = arrivalSlot.ToTravelPeriod();
            TravelPeriod retPeriod                                          = returnSlot.ToTravelPeriod();
            string transitFareVariable                                      = hasTransitPass ? "FAREP" : "FARE";
            
            IList originRow                                                 = Zones.AllData[originZone - 1] as IList;
            IList destRow                                                   = Zones.AllData[location - 1] as IList;

            double rtCost                                                   = 0.0;
            string tollDataName;
            string distDataName;
            double numberOfRiders;
            switch (tourMode) {
                case TourMode.DriveToTransit:
                    return this.driveToTransitMatricesByTravelPeriod[arrPeriod].CurrentRows[transitFareVariable][location - 1] + this.driveToTransitMatricesByTravelPeriod[retPeriod].CurrentRows[transitFareVariable][location - 1];
                case TourMode.WalkToTransit:
                    return this.walkToTransitMatricesByTravelPeriod[arrPeriod].CurrentRows[transitFareVariable][location - 1] + this.walkToTransitMatricesByTravelPeriod[retPeriod].CurrentRows[transitFareVariable][location - 1];
                case TourMode.DriveAlone:
                    tollDataName                                            = hasTransponder ? "daptoll" : "dantoll";
                    // All three auto modes use the drive-alone distance for operating cost.
                    distDataName                                            = "dapdist";
                    numberOfRiders                                          = 1.0;
                    break;
                case TourMode.SharedRide2:
                    tollDataName                                            = hasTransponder ? "a2ptoll" : "a2ntoll";
                    distDataName                                            = "dapdist";
                    numberOfRiders                                          = 2.0;
                    break;
                case TourMode.SharedRide3:
                    tollDataName                                            = hasTransponder ? "a3ptoll" : "a3ntoll";
                    distDataName                                            = "dapdist";
                    numberOfRiders                                          = S3personFactor;
                    break;
                default:
                    throw new ArgumentException(String.Format("Unrecognized TourMode with numeric value {0}", tourMode));
            }

            var parkingCost                                                 = Convert.ToDouble(destRow[col_zones_park_cost]);

            rtCost                                                          += GetDriveModeRoundTripValue(location, tollDataName, arrivalSlot, returnSlot);
            rtCost                                                          += GetDriveModeRoundTripValue(location, distDataName, arrivalSlot, returnSlot) * this.OperatingCostCentsPerMile;
            rtCost                                                          += parkingCost;
            // Example: tolls 100, round-trip distance 20 at 15 per mile (300) and parking 200 give
            // 600; shared ride 2 gives 600 / 2 / 100 = 3.
            rtCost                                                          = rtCost / numberOfRiders / 100.0;
            return rtCost;
        }

        /// <summary>
        /// Reads the zone's mixed-use density directly, capped at MAX_MXD_DENS, with no division by
        /// area.
        /// </summary>
        protected double DeriveMixedUseDensityDest(int locationOneBased) {
            var result                                                      = 0.0;
            IList destRow                                                   = Zones.AllData[locationOneBased - 1] as IList;
            result                                                          = Math.Min(Convert.ToDouble(destRow[col_zones_mixeduseDensity]), this.MAX_MXD_DENS);
            return result;
        }

        /// <summary>
        /// Retail employment per unit area, capped; a zone with area 0 returns 0 instead of
        /// dividing.
        /// </summary>
        protected double DeriveRetailDensityDest(int locationOneBased) {
            var result                                                      = 0.0;
            IList destRow                                                   = Zones.AllData[locationOneBased - 1] as IList;
            var area                                                        = Convert.ToDouble(destRow[this.col_zones_area]);
            if (area != 0) {
                result                                                      = Math.Min(Convert.ToDouble(destRow[this.col_zones_ret_emp]) / area, this.MAX_RETEMP_DENS);
            }
            return result;
        }

        /// <summary>
        /// Population per unit area, capped; area 0 returns 0.
        /// </summary>
        protected double DerivePopulationDensityDest(int locationOneBased) {
            var result                                                      = 0.0;
            IList destRow                                                   = Zones.AllData[locationOneBased - 1] as IList;
            var area                                                        = Convert.ToDouble(destRow[this.col_zones_area]);
            if (area != 0) {
                result                                                      = Math.Min(Convert.ToDouble(destRow[this.col_zones_population]) / area, this.MAX_POP_DENS);
            }
            return result;
        }

        /// <summary>
        /// Total employment per unit area, capped; area 0 returns 0.
        /// </summary>
        protected double DeriveEmplomentDensityDest(int locationOneBased) {
            var result                                                      = 0.0;
            IList destRow                                                   = Zones.AllData[locationOneBased - 1] as IList;
            var area                                                        = Convert.ToDouble(destRow[col_zones_area]);
            if (area != 0) {
                result                                                      = Math.Min(Convert.ToDouble(destRow[col_zones_tot_emp]) / area, this.MAX_TOTEMP_DENS);
            }
            return result;
        }

        /// <summary>
        /// Returns 1 when the destination's district equals locationDistrictID and 0 otherwise.
        /// </summary>
        protected double DeriveDistrictDest(int locationOneBased, int locationDistrictID) {
            var result                                                      = 0.0;
            IList destRow                                                   = Zones.AllData[locationOneBased - 1] as IList;
            int district                                                    = destRow.GetInt(col_zones_district);
            result                                                          = district == locationDistrictID ? 1 : 0;
            return result;
        }

        /// <summary>
        /// Round-trip distance. The first switch sends walk and any mode not listed to the doubled
        /// walk distance and bike to the doubled bike distance; the remaining modes fall through to
        /// the second switch, which picks a highway distance for the two slots.
        /// </summary>
        protected double DeriveRTDistance(TourMode tourMode, int locationOneBased, int originZoneOneBased, TimeSlot arrivalSlot, TimeSlot returnSlot, bool hasTransponder, bool hasTransitPass) {
            string distanceTypeString                                       = "dapdist";
            
            switch (tourMode) {
                case TourMode.DriveAlone:
                case TourMode.SharedRide2:
                case TourMode.SharedRide3:
                case TourMode.WalkToTransit:
                case TourMode.DriveToTransit:
                case TourMode.SchoolBus:
                    break;
                case TourMode.Walk:
                default:
                    distanceTypeString                                      = "WALKDIST";
                    return GetNonMotorizedModeRoundTripValue(locationOneBased, distanceTypeString);
                case TourMode.Bike:
                    distanceTypeString                                      = "BIKEDIST";
                    return GetNonMotorizedModeRoundTripValue(locationOneBased, distanceTypeString);
            }
            switch (tourMode) {
                // Transit and school bus use the drive-alone highway distance; the shared-ride
                // modes use their own.
                case TourMode.DriveAlone:
                case TourMode.SchoolBus:
                case TourMode.WalkToTransit:
                case TourMode.DriveToTransit:
                    distanceTypeString                                      = "dapdist";
                    break;
                case TourMode.SharedRide2:
                    distanceTypeString                                      = "a2pdist";
                    break;
                case TourMode.SharedRide3:
                    distanceTypeString                                      = "a3pdist";
                    break;
            }
            return GetDriveModeRoundTripValue(locationOneBased, distanceTypeString, arrivalSlot, returnSlot);
        }

        /// <summary>
        /// Sums the value for the destination in the arrival-slot and return-slot highway matrices,
        /// each indexed by slot number; the matrices must already sit on the origin's row.
        /// </summary>
        protected double GetDriveModeRoundTripValue(int location, string matrixName, TimeSlot arrivalSlot, TimeSlot returnSlot) {
            return this.HighwayMatricesByTimeSlot[(int)arrivalSlot].CurrentRows[matrixName][location - 1] + this.HighwayMatricesByTimeSlot[(int)returnSlot].CurrentRows[matrixName][location - 1];
        }

        /// <summary>
        /// A one-way value read from the current origin row and doubled, giving a symmetric round
        /// trip.
        /// </summary>
        protected double GetNonMotorizedModeRoundTripValue(int location, string matrixName) {
            return this.NonMotorized.CurrentRows[matrixName][location - 1] * 2.0;
        }

        /// <summary>
        /// Copies the mapped columns of inputRow into row 0 of the tour data reference.
        /// </summary>
        public virtual void CopyTourData(int?[] columnMap, IDataReference toursDataRef, IList inputRow) {
            toursDataRef.CopyMappedDataFromSource(0, columnMap, inputRow);
        }

        /// <summary>
        /// Transfers weighted by how many legs fall in each period; for example two peak legs give
        /// 2 times the peak XFERS. Modes other than the two transit modes return 0.
        /// </summary>
        protected double DeriveTransfers(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot departureSlot) {
            double transfers = Double.NaN;
            int amweight = (arrivalSlot.IsAMPeakPeriod() ? 1 : 0) + (departureSlot.IsPMPeakPeriod() ? 1 : 0);
            int offpeakweight = 2 - amweight;

            transfers = 0.0;
            if (tourMode == TourMode.DriveToTransit) {
                transfers += amweight * (PeakDriveToTransit.CurrentRows["XFERS"][location - 1]);
                transfers += offpeakweight * (OffPeakDriveToTransit.CurrentRows["XFERS"][location - 1]);
            } else if (tourMode == TourMode.WalkToTransit) {
                transfers += amweight * (PeakWalkToTransit.CurrentRows["XFERS"][location - 1]);
                transfers += offpeakweight * (OffPeakWalkToTransit.CurrentRows["XFERS"][location - 1]);
            }

            return transfers;
        }

        /// <summary>
        /// Returns 1 when the combined two-leg wait is above 0 and below 10; for example peak IWAIT
        /// 3 and XWAIT 1 on two peak legs sum to 8 and give 1.
        /// </summary>
        protected double DeriveXitWaitLT10(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot departureSlot) {
            if (tourMode != TourMode.DriveToTransit && tourMode != TourMode.WalkToTransit) return 0.0;

            double val                                                      = double.NaN;
            double waittime                                                 = DeriveXitWaitTime(tourMode, location, originZone, arrivalSlot, departureSlot);
            val                                                             = waittime > 0 && waittime < 10 ? 1 : 0;
            return val;
        }

        /// <summary>
        /// Same indicator with a limit of 20; a wait of 0 still returns 0.
        /// </summary>
        protected double DeriveXitWaitLT20(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot departureSlot) {
            if (tourMode != TourMode.DriveToTransit && tourMode != TourMode.WalkToTransit) return 0.0;

            double val                                                      = double.NaN;
            double waittime                                                 = DeriveXitWaitTime(tourMode, location, originZone, arrivalSlot, departureSlot);
            val                                                             = waittime > 0 && waittime < 20 ? 1 : 0;
            return val;
        }

        /// <summary>
        /// Initial plus transfer wait, each weighted by the number of legs in its period; any other
        /// mode leaves the sum at 0.
        /// </summary>
        protected double DeriveXitWaitTime(TourMode tourMode, int location, int originZone, TimeSlot arrivalSlot, TimeSlot departureSlot) {
            double xitwait = Double.NaN;
            IList originRow = Zones.AllData[originZone - 1] as IList;
            IList destRow = Zones.AllData[location - 1] as IList;
            int amWeight = (arrivalSlot.IsAMPeakPeriod() ? 1 : 0) + (departureSlot.IsPMPeakPeriod() ? 1 : 0);
            int offPeakWeight = 2 - amWeight;

            xitwait = 0.0;

            string[] waittimes = { "IWAIT", "XWAIT" }; //transit wait times
            foreach (string waittime in waittimes) {
                if (tourMode == TourMode.DriveToTransit) {
                    xitwait += amWeight * (PeakDriveToTransit.CurrentRows[waittime][location - 1]);
                    xitwait += offPeakWeight * (OffPeakDriveToTransit.CurrentRows[waittime][location - 1]);
                } else if (tourMode == TourMode.WalkToTransit) {
                    xitwait += amWeight * (PeakWalkToTransit.CurrentRows[waittime][location - 1]);
                    xitwait += offPeakWeight * (OffPeakWalkToTransit.CurrentRows[waittime][location - 1]);
                }
            }
            return xitwait;
        }
        #endregion
    }
}
