namespace ModelComponent
{
    using log4net;
    using ModelFramework;
    using ModelFramework.Extensions;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Shared time-of-day logic: travel time and cost from each origin and destination, and AM/PM
    /// delay factors, are computed once per zone pair and handed to the submodel for the tour
    /// purpose.
    /// </summary>
    public abstract class TourTimeOfDay : MultiModelComponent 
    {
        #region Constants

        /// <summary>  The index of the in-vehicle time in the arrays precomputed and stored in the <see cref="TourTimeOfDaySubmodel.GenTimePrecomputes"/>. </summary>
        public const int InVehicleTimeIdx = 0;
        
        /// <summary>  The index of the cost  in the arrays precomputed and stored in the <see cref="TourTimeOfDaySubmodel.GenTimePrecomputes"/>. </summary>
        public const int CostIdx = 1;

        /// <summary>  The index of the reverse (inbound) impedance in the arrays precomputed and stored in the <see cref="TourTimeOfDaySubmodel.GenTimePrecomputes"/>. </summary>
        public const int DestToOrigOffset = 2;

        /// <summary> The count of terms for general travel time precomputes </summary>
        protected const int genTimeTermCount = 4;
        #endregion

        /// <summary>
        /// Two-dimensional array that stores pre-computed values of 
        /// the general tavel time (general cost).
        /// </summary>
        protected double[,] genTimePrecomputes;

        /// <summary>
        /// The submodel whose zone pair was last written into the shared precompute buffers.
        /// </summary>
        private TourTimeOfDaySubmodel lastPrecomputedSubmodel;
        /// <summary>
        /// Holds only the matrices flagged IsHighwayTimeSpanMatrix; the second index of
        /// genTimePrecomputes follows this order.
        /// </summary>
        protected MatrixReaderDataReference[] MatrixesInGenTimePrecomputeOrder;  // all highway TIME SPAN matrices

        /// <summary>
        /// Sized to congestionPattern.Length and refilled in place for each new zone pair, so every
        /// submodel shares these same arrays.
        /// </summary>
        protected readonly double[] amPeakPrecompute;
        protected readonly double[] pmPeakPrecompute;

        #region Input row indexes for data references:
        protected int purposeIdx;
        protected int homezoneIdx;
        protected int tourIdIdx;
        protected int tourPersonIdIdx;
        protected int hhIdIdx;
        protected int arrivalIdx;
        protected int departureIdx;
        protected int durationIdx;
        /// <summary>
        /// Allocated as 5 x 96 in CommonCodeInRunPrepare.
        /// </summary>
        protected bool[,] hhChildTOD;

        #endregion

        protected Utils.Utils utils;

        

        public IDataReference Tours{ get; set; }
        public IDataReference OutputTours { get; set; }
        public IDataReference Zones { get; set; }

        /// <summary>
        ///  A MatrixReaderDataReference referring to the low-bike matrix with highway skims for the AM peak period, loaded for current origin zone
        /// </summary>
        protected MatrixReaderDataReference AMPeak { get; set; }
        /// <summary>
        /// A MatrixReaderDataReference referring to the low-bike matrix with highway skims for the PM peak period, loaded for current destination zone
        /// </summary>
        protected MatrixReaderDataReference PMPeak { get; set; }

        /// <summary>
        ///  A MatrixReaderDataReference referring to the low-bike matrix with highway skims for the overnight period, loaded for current origin and dest zones
        /// </summary>
        protected MatrixReaderDataReference Overnight { get; set; }

        // If necessary these can be changed to a Dictionary used for multiple output columns.
        protected int TermTimeIdx { get; set; }
        protected int ParkCostIdx { get; set; }

        /// <summary>
        /// Default operating cost, replaced when the 'parameters' section sets
        /// OperatingCostCentsPerMile.
        /// </summary>
        protected double OperatingCostCentsPerMile = 15.0;
    
        /// <summary>
        /// Weights per time slice that scale the AM and PM delay factors; the peak precompute
        /// arrays have the same length as this pattern.
        /// </summary>
        protected readonly double[] congestionPattern = new double[6] { 0.5, 1.0, 1.5, 1.5, 1.0, 0.5 };

        protected int col_person_personId = -1;
        protected int col_person_slotsArriv = -1;
        protected int col_person_slotsDeprt = -1;
        protected int col_person_slotsUsed = -1;
        protected Dictionary<string,TimeSlot[]> windowCache = new Dictionary<string,TimeSlot[]>();

        #region Constructors and Destructors
        /// <summary>
        /// Initializes a new instance of the <see cref="TourTimeOfDay"/> class.
        /// </summary>
        /// <param name="monteCarlo">An IMonteCarlo instance to drive the realization of a stochastic model</param>
        /// <param name="modelComponentBase">The ModelComponentBase that defines the configuration for this instance</param>
        public TourTimeOfDay(IMonteCarlo monteCarlo, MultiModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            // Allocated before the parameters check so the arrays exist even when the early return
            // for missing parameters is taken.
            amPeakPrecompute = new double[congestionPattern.Length];
            pmPeakPrecompute = new double[congestionPattern.Length];
            utils = new Utils.Utils();

            bool hasOperatingCostCentsPerMile = false;        // true if 'OperatingCostCentsPerMile' is in the component configuration file's 'parameters' section

            // Without a parameters section the default of 15 cents per mile is kept.
            if (modelComponentBase.parameters == null)
            {
                Console.WriteLine("Missing 'parameters' section in configuration file: default values will be used");
                return;
            }
            
            hasOperatingCostCentsPerMile = modelComponentBase.parameters.ContainsKey("OperatingCostCentsPerMile");
            if (hasOperatingCostCentsPerMile)
            {
                OperatingCostCentsPerMile = Convert.ToDouble(modelComponentBase.parameters["OperatingCostCentsPerMile"]);
            }

            Console.WriteLine("Using {0} OperatingCostCentsPerMile of {1}", hasOperatingCostCentsPerMile ? "configured" : "default", OperatingCostCentsPerMile);
        }

        #endregion

        protected abstract void MapOtherOutputColumns(IDataReference outputTours);

        /// <summary>
        /// Always returns true.
        /// </summary>
        protected bool ReadyToRun()
        {
            bool ready = true;

            return ready;
        }

        /// <summary>
        /// Must run before any submodel: it builds the precompute buffer and slot map, fixes the
        /// peak and overnight skims, prepares each submodel and resolves the column offsets used
        /// later.
        /// </summary>
        protected Dictionary<OutingPurposes, TourTimeOfDaySubmodel> CommonCodeInRunPrepare()
        {
            // Pre-compute some helper stuff:
            //
            // Set up a mapping for origin and destination zones to matrices that tells us
            // which generic time precomputes go with each origin and destination...

            MatrixesInGenTimePrecomputeOrder = GetHighwayMatricesInGenTimePrecomputeOrder();
            // Rows are the genTimeTermCount terms (time, cost, reverse time, reverse cost);
            // columns are one per highway time-span matrix.
            genTimePrecomputes = new double[genTimeTermCount, MatrixesInGenTimePrecomputeOrder.Length];

            // Set up a mapping from time interval the appropriate genTimePrecomputes second index...
            int[] mapTimeSlotToGenTimePrecompute2ndIndex
                =
                GetMapTimeSlotToGenTimePrecompute2ndIndex(
                    this.HighwayMatricesByTimeSlot,
                    this.MatrixesInGenTimePrecomputeOrder);

            // Fixed time slots 9, 28 and 44 select the skims used as AM peak, PM peak and
            // overnight in ComputeDelayFactors.
            AMPeak = HighwayMatricesByTimeSlot[9];
            PMPeak = HighwayMatricesByTimeSlot[28];
            Overnight = HighwayMatricesByTimeSlot[44];

            Dictionary<OutingPurposes, TourTimeOfDaySubmodel> submodelsByTourPurpose =
                this.MapSubmodelsByTourPurpose();

            foreach (TourTimeOfDaySubmodel subModel in this.ModelComponents.Values)
            {

                subModel.PrepareModel(DataReferences);
                // Every submodel gets the same slot-to-column array.
                subModel.IntervalToPeriodMap = mapTimeSlotToGenTimePrecompute2ndIndex;
            }

            {
                Dictionary<int,int[,]> popSize = new Dictionary<int,int[,]>();
                // Each purpose gets a 48 x 48 array, one cell per pair of time slots.
                foreach(OutingPurposes p in submodelsByTourPurpose.Keys)popSize.Add((int)p,new int[48,48]);

                // Accepts either naming of each column in the input tours; the first-named column
                // is used when it is present.
                if (this.Tours.DataNames.Contains("tourPurpose")) {
                    purposeIdx = Tours.GetDataOffset("tourPurpose");
                } else {
                    purposeIdx = Tours.GetDataOffset("tourPurp");
                }

                homezoneIdx = Tours.GetDataOffset("homeZoneId");
                tourIdIdx = (Tours.DataNames.Contains("tourId")) ? Tours.GetDataOffset("tourId") : Tours.GetDataOffset("persTourId");
                tourPersonIdIdx = (Tours.DataNames.Contains("personId")) ? Tours.GetDataOffset("personId") : Tours.GetDataOffset("person1Id");
                hhIdIdx = Tours.GetDataOffset("hhId");

                arrivalIdx = OutputTours.GetDataOffset("arrival");
                departureIdx = OutputTours.GetDataOffset("departure");
                durationIdx =OutputTours.GetDataOffset("duration");
                this.MapOtherOutputColumns(OutputTours);

                TermTimeIdx = Zones.GetDataOffset("term_time");
                ParkCostIdx = Zones.GetDataOffset("park_cost");
                // Recreated on every prepare call.
                hhChildTOD = new bool[5,96];
                return submodelsByTourPurpose;
            }
        }

        /// <summary>
        /// Keeps the enumeration order of MatrixReferences.Values, which fixes the column order of
        /// genTimePrecomputes.
        /// </summary>
        protected  MatrixReaderDataReference[] GetHighwayMatricesInGenTimePrecomputeOrder()
        {
            List<MatrixReaderDataReference> matrixes = new List<MatrixReaderDataReference>();
            
            foreach (MatrixReaderDataReference mrDataRef in MatrixReferences.Values)
            {
                if (mrDataRef.IsHighwayTimeSpanMatrix)
                {
                    matrixes.Add(mrDataRef);
                }
            }
            
            return matrixes.ToArray();
        }

        // This maps a given time interval to the index for the highway time span matrix thats appropriate for that time interval.
        // That index is then used as the 2nd index of the 2-dimensional GenTimePrecomputes[ original zone, highway matrix index, or skim index ]
        // The optimization being achieved by this slight hack is that we only have to deal with the number of matrices containing
        // different highway MOES that are actually used rather than create an array of every generic time precompute for 48 time intervals, even though we only use
        // a few of these for the models we build.
        protected int[] GetMapTimeSlotToGenTimePrecompute2ndIndex(MatrixReaderDataReference[] highwayMatricesByTimeSlot, MatrixReaderDataReference[] matrixesInGenTimePrecomputeOrder)
        {
            // One entry for each of the 48 time slots; a slot whose matrix is not a highway
            // time-span matrix maps to -1 from Array.IndexOf.
            int[] result = new int[48];
            for (int interval = 0; interval <= 47; interval++)
            {
                TimeSlot slot = (TimeSlot)interval;
                MatrixReaderDataReference matrixForThisInterval = highwayMatricesByTimeSlot[(int)slot];
                int matrixIndex = Array.IndexOf(matrixesInGenTimePrecomputeOrder, matrixForThisInterval);
                result[interval] = matrixIndex;
            }
            return result;
        }

        /// <summary>
        /// Entry i of the result gets the input column definition named by map[i]; entries with no
        /// mapping stay null.
        /// </summary>
        protected DbfDataReference.ColumnDefinition[] GetOutputTourColdefsCorrespondingToCopiedInputTourColumns(DbfDataReference inputTours, DbfDataReference outputTours, int?[] inputTourToOutputTourMap)
        {
            List<DbfDataReference.ColumnDefinition> inColDefs = inputTours.ColumnSpecs;
            DbfDataReference.ColumnDefinition[] outColDefs = new DbfDataReference.ColumnDefinition[outputTours.GetRowLength()];
            // The loop runs over the map's length, so the map must be no longer than the output
            // row length.
            for (int inCol = 0; inCol < inputTourToOutputTourMap.Length; inCol++)
            {
                if(inputTourToOutputTourMap[inCol].HasValue)
                outColDefs[inCol] = inColDefs[inputTourToOutputTourMap[inCol].Value];
            }
            return outColDefs;
        }

        /// <summary>
        /// Recomputes when the submodel's origin or destination zone has changed since its last
        /// precompute, or when the shared buffers were last filled for another submodel; the ref
        /// arguments are always updated.
        /// </summary>
        protected void SetPrecomputesInSubmodel(TourTimeOfDaySubmodel modelToRun, ref int currentOriginZone, ref int currentDestZone)
        {

            int originZone;
            int destinationZone;
            modelToRun.GetOriginAndDestinationZones(out originZone, out destinationZone);

            if (originZone != modelToRun.OriginZoneUsedInPrecomputes || destinationZone != modelToRun.DestinationZoneUsedInPrecomputes
                || !ReferenceEquals(modelToRun, lastPrecomputedSubmodel))
            {
                lastPrecomputedSubmodel = modelToRun;
                double amDelayFactor, pmDelayFactor, outOfVehicle;
                // The buffers are shared, so a recompute for one submodel also overwrites the
                // values any other submodel is holding; that submodel recomputes on its next tour.
                PrecomputeGenTime(originZone, destinationZone, genTimePrecomputes, out outOfVehicle);
                ComputeDelayFactors(originZone, destinationZone, out amDelayFactor, out pmDelayFactor);
                
                for (int slice = 0; slice < congestionPattern.Length; slice++)
                {
                    // Example: a delay factor of 0.8 times the pattern gives 0.4, 0.8, 1.2, 1.2,
                    // 0.8, 0.4.
                    amPeakPrecompute[slice] = amDelayFactor * congestionPattern[slice];
                    pmPeakPrecompute[slice] = pmDelayFactor * congestionPattern[slice];
                }

                modelToRun.GenTimePrecomputes = genTimePrecomputes;
                modelToRun.OutOfVehicleTime = outOfVehicle;
                modelToRun.AmPeakPrecompute = amPeakPrecompute;
                modelToRun.PmPeakPrecompute = pmPeakPrecompute;
                modelToRun.OriginZoneUsedInPrecomputes = originZone;
                modelToRun.DestinationZoneUsedInPrecomputes = destinationZone;
                
            }
            currentOriginZone = originZone;
            currentDestZone = destinationZone;
        }

        /// <summary>
        /// Factor = max(0, 30 - max(0, peak time - overnight time)) / 30. Example: peak 40,
        /// overnight 25 gives (30 - 15) / 30 = 0.5; a 30-minute gap or more gives 0.
        /// </summary>
        private void ComputeDelayFactors(int ozone, int dzone, out double amDelayFactor, out double pmDelayFactor)
        {
            AMPeak.CurrentZone = ozone;  // AM period
            // CurrentZone loads the row for one zone, so each skim is set before its row is read;
            // the zones are 1-based and columns are indexed zone - 1.
            Overnight.CurrentZone = ozone;  // Overnight - should be the same ODs as AM peak - but just to be safe, we'll do it this way...

            amDelayFactor = Math.Max(0, 30 - Math.Max(0,AMPeak.CurrentRows["daptime"][dzone - 1] - Overnight.CurrentRows["daptime"][dzone - 1])) / 30;

            // The PM factor reads the return direction, from the destination row to the origin
            // column.
            PMPeak.CurrentZone = dzone;  // PM period
            Overnight.CurrentZone = dzone;   // Overnight - should be the same ODs as PM peak - but just to be safe, we'll do it this way...
            
            pmDelayFactor = Math.Max(0, 30 - Math.Max(0,PMPeak.CurrentRows["daptime"][ozone - 1] - Overnight.CurrentRows["daptime"][ozone - 1])) / 30;
        }

        private void PrecomputeGenTime(int ozone, int dzone, double[,] genTimePrecomputes, out double outOfVehicle)
        {
            // For an intra-zonal tour every term and the out-of-vehicle time are zero, with no
            // skim or zone lookup.
            if (ozone == dzone)
            {
                // special case
                for (int i = 0; i < genTimePrecomputes.GetLength(0); i++)
                    for (int j = 0; j < genTimePrecomputes.GetLength(1); j++)
                        genTimePrecomputes[i, j] = 0;

                outOfVehicle = 0;
                return;
            }

            // NOTE 0 based TAZ index conversion happens here:

            int ozi = ozone - 1;
            int dzi = dzone - 1;

            IList origZone = Zones.AllData[ozi] as IList;
            IList destZone = Zones.AllData[dzi] as IList;

            // Out-of-vehicle time is the terminal time at both ends; the parking cost is taken
            // only at the destination.
            outOfVehicle = Convert.ToDouble(destZone[TermTimeIdx]) + Convert.ToDouble(origZone[TermTimeIdx]);
            double parkCost = Convert.ToDouble(destZone[ParkCostIdx]);

            for (int x = 0; x < MatrixesInGenTimePrecomputeOrder.Length; x++)
            {
                MatrixReaderDataReference mat = this.MatrixesInGenTimePrecomputeOrder[x];

                mat.CurrentZone = ozone;
                // Row 0 is origin-to-destination time and row 1 is its cost; rows 2 and 3 hold the
                // destination-to-origin time and cost, which leave out parking.
                genTimePrecomputes[InVehicleTimeIdx, x] = mat.CurrentRows["daptime"][dzi];
                // This 'parkCost' term is a Hack, 
                // it is actually included in the Travel Cost calculation.
                // This allows for an independent (in real world) param
                // for the coefficient on the Travel Cost ratio...
                genTimePrecomputes[CostIdx, x] = mat.CurrentRows["daptoll"][dzi] + OperatingCostCentsPerMile * mat.CurrentRows["dapdist"][dzi] + parkCost;

                // CurrentZone is switched to the destination so the same matrix gives the reverse
                // direction.
                mat.CurrentZone = dzone;
                genTimePrecomputes[DestToOrigOffset, x] = mat.CurrentRows["daptime"][ozi];
                genTimePrecomputes[DestToOrigOffset + 1, x] = mat.CurrentRows["daptoll"][ozi] + OperatingCostCentsPerMile * mat.CurrentRows["dapdist"][ozi];
            }
        }

        /// <summary>
        /// Each purpose must belong to exactly one submodel: Dictionary.Add throws on a duplicate,
        /// and a component that is not a TourTimeOfDaySubmodel gives a null reference.
        /// </summary>
        protected Dictionary<OutingPurposes, TourTimeOfDaySubmodel> MapSubmodelsByTourPurpose()
        {
            // Fill the submodel map.  Each submodel to be run should return a List of enum values from  list of outing purposes it handles
            Dictionary<OutingPurposes, TourTimeOfDaySubmodel> submodelsByPurpose = new Dictionary<OutingPurposes, TourTimeOfDaySubmodel>(ModelComponents.Values.Count);
            foreach (ModelComponent modelComponent in this.ModelComponents.Values)
            {
                TourTimeOfDaySubmodel submodel = modelComponent as TourTimeOfDaySubmodel;

                List<OutingPurposes> outingPurps =  submodel.GetListOfHandledOutingPurposes();
                foreach (OutingPurposes p in outingPurps)
                {
                    submodelsByPurpose.Add(p, submodel);
                }
            }
            return submodelsByPurpose;
        }
    }
}
