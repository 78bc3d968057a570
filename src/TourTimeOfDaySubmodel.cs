using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;
using Utils;
using System.Threading.Tasks;

namespace ModelComponent
{
    public abstract class TourTimeOfDaySubmodel : ModelComponent
    {
        #region "Properties"
        public TourTimeOfDayComponentBase ComponentBase { get; protected set; }

        // Data references
        protected IDataReference Tour { get; set; }
        protected IDataReference DerivedTour { get; set; }
        protected IDataReference TourTypeFlags { get; set; }

        // Coefficients
        public double[] ArrivalConsts { get; protected set; }
        public double[] DepartureConsts { get; protected set; }
        public double[] DurationConsts { get; protected set; }
        public double ArrivalPivot { get; set; }
        public double DurationPivot { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> ShiftValueMaps { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> TourValueMaps { get; set; }
        private double[] tourValues { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> DerivedValueMaps { get; set; }
        private double[] derivedValues { get; set; }
        public double[] CongestionShifts { get; protected set; }
        public double AutoTotGenTimeCoeff { get; protected set; } 
        public double[] ValuesOfTime { get; protected set; }
        public double OutOfVehicleWeight { get; protected set; }

        // Tour data
        protected int[] tourData;
        protected double[] derivedTourData;
        protected int[] tourTypeFlagsData;
        #region "Derived Tour Data indices"
        protected int tourArr1stInterval;
        protected int tourArrLastInterval;
        protected int tourDepOffset;
        protected int tourDep1stInterval;
        protected int tourDepLastInterval;
        #endregion
        private int?[] sourceTourToSubmodelTourMap;

        // Travel times
        public int OriginZoneUsedInPrecomputes { get; set; }
        public int DestinationZoneUsedInPrecomputes { get; set; }

        /// <summary>
        /// Generalized time and cost by period. Rows are arrival time, arrival cost, departure time and departure cost.
        /// </summary>
        public double[,] GenTimePrecomputes { get; set; }

        /// <summary>
        /// The amount of tour's destination time spent outside the vehicle.
        /// </summary>
        public double OutOfVehicleTime { get; set; }

        /// <summary>
        /// Zone-specific congestion shift curve for autos in the AM peak.
        /// </summary>
        public double[] AmPeakPrecompute { get; set; }
        /// <summary>
        /// Zone-specific congestion shift curve for autos in the PM peak.
        /// </summary>
        public double[] PmPeakPrecompute { get; set; }

        // UI- and Treatment-related
        // Set by model/treatment
        public int? RandomIndexForMonteCarlo { get; set; }

        /// <summary>
        /// Maps each of the 48 intervals to its period.
        /// </summary>
        public int[] IntervalToPeriodMap { get; set; }

        // Person date slots a person's day is divided into.
        public ModelFramework.PersonTourDaySlots PersonDaySlots { get; set; }

        /// <summary>
        /// Used for the Children Type1 only. 
        /// </summary>
        public bool[,] ChildTODPeriods { get; set; }

        /// <summary>
        /// The interval the tour arrives. Higher level of precision.
        /// </summary>
        public double ArrivalInterval
        {
            get
            {
                // NaN means no slot has been chosen yet, before Run or after PrepareModel reset
                // it.
                return ArrivalSlot == null ? Double.NaN : ArrivalSlot.Value.ToMidnightBased24HrTime();
            }
        }
        /// <summary>
        /// The interval the tour departs. Higher level of precision.
        /// </summary>
        public double DepartureInterval
        {
            get
            {
                return DepartureSlot == null ? Double.NaN : DepartureSlot.Value.ToMidnightBased24HrTime();
            }
        }
        /// <summary>
        /// Exact arrival interval. The spreadsheet design preferred more precise times, but we're choosing 30-min averages to make
        /// it more manageable for UI and future changes (May 2012).
        /// </summary>
        public TimeSlot? ArrivalSlot { get; protected set; }

        /// <summary>
        /// Exact departure interval. The spreadsheet design preferred more precise times, but we're choosing 30-min averages to make
        /// it more manageable for UI and future changes (May 2012).
        /// </summary>
        public TimeSlot? DepartureSlot { get; protected set; }

        #endregion

        #region "Static variables"
        /// <summary>
        /// Departure pivot in hours since midnight; 16.5 is 4:30 pm.
        /// </summary>
        private const double DeparturePivot = 16.5;

        // Consts rarely change
        private const int amPeakStartInterval = 7;
        private const int middayStartInterval = 11;
        private const int pmPeakStartInterval = 25;
        private const int overnightStartInterval = 31;

        private const int amCongShiftEarlyIdx = 0;
        private const int amCongShiftLateIdx = 1;
        private const int pmCongShiftEarlyIdx = 2;
        private const int pmCongShiftLateIdx = 3;
        /// <summary>
        /// Interval i starts at hour 3 + i/2, so the 48 half-hours run from 3:00 to 3:00 the next
        /// day.
        /// </summary>
        private const int numIntervals = 48;
        #endregion

        #region "Local Variables"
        private Utils.Utils utils;
        private double[] shiftValues;

        // Calculated values stored for each alternative (2304 total=48 departures x 48 arrivals)
        private readonly double[,] altSpecificConsts;   // constant + dep + arr + duration
        /// <summary>
        /// Only cells with departure &gt;= arrival are filled; the rest stay zero and add nothing
        /// to the draw.
        /// </summary>
        private readonly double[,] expUtilities; // eMDep+eMArr+eMDur+eMShift+U_tt+U_wt+U_it
        #endregion
        #region "Constructors and Initialization"
        public TourTimeOfDaySubmodel(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
        {
            utils = new Utils.Utils();
            
            MonteCarlo = monteCarlo;
            this.ComponentBase = cBase;
            ArrivalConsts = cBase.arrivalConsts;
            DepartureConsts = cBase.departureConsts;
            DurationConsts = cBase.durationConsts;

            // Setup shift value maps and prepare intitial value array
            this.ShiftValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            shiftValues = utils.PrepareInitialValueVector(ComponentBase.shiftCoeffs.Length);
            // Tour data maps and arrays
            TourValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            tourValues = utils.PrepareInitialValueVector(ComponentBase.tourCoeffs.Length);

            if (ComponentBase.derivedValueCoeffs != null)
            {
                DerivedValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
                derivedValues = utils.PrepareInitialValueVector(ComponentBase.derivedValueCoeffs.Length);
            }

            CongestionShifts = cBase.congestionShifts;
            AutoTotGenTimeCoeff = cBase.autoTotGenTimeCoeff;
            ValuesOfTime = cBase.valueOfTime;
            OutOfVehicleWeight = cBase.outOfVehicleWeight;
        
            // 2-D arrays avoid method calls when searching for alternative-specific constants (replaces previous dictionary)
            // and lookup values when computing chosen alternative at the end of the run (replaces previous table traversal).
            // Note: values are not needed outside of the Run method (persisted) as all persistence has been done
            // by the time the method terminates.
            altSpecificConsts = new double[numIntervals,numIntervals];
            expUtilities = new double[numIntervals,numIntervals];

            ArrivalPivot = cBase.arrivalPivot;
            DurationPivot = cBase.durationPivot;

            // -1 marks that no zone pair has been precomputed yet.
            OriginZoneUsedInPrecomputes = DestinationZoneUsedInPrecomputes = -1;
        }
        #endregion
        /// <summary>
        /// Set up the data references and new coefficients with the info collected during read in and construction of the class.
        /// </summary>
        public void PrepareModel(Dictionary<string, IDataReference> mainDataReferences)
        {
            // Set data references
            Tour = DataReferences["Tour"];
            tourData = utils.PrepareInitialValueVectorInt(Tour.GetRowLength());
            // The arrays are wrapped in a single row so later reads through AllData[0] see the
            // same buffers.
            Tour.AllData = new int[1][] { tourData };
            DerivedTour = DataReferences["DerivedTour"];
            derivedTourData = utils.PrepareInitialValueVector(DerivedTour.GetRowLength());
            DerivedTour.AllData = new double[1][] { derivedTourData };
            TourTypeFlags = DataReferences["TourTypeFlags"];
            // Constant references already supply their values, so only data-backed flags get a
            // buffer.
            if (!(TourTypeFlags is ConstantDataReference<int>))
            {
                // It contains real data and must be processed.
                TourTypeFlags.AllData = new int[1][] {
                    (tourTypeFlagsData = utils.PrepareInitialValueVectorInt(TourTypeFlags.GetRowLength())) };
            }

            // The column map from the source Tours table is built once and reused for every tour
            // copied in SetTourDataForRun.
            sourceTourToSubmodelTourMap = Tour.MapDestinationColumnsFromSource(mainDataReferences["Tours"]);

            PrepareSubmodel(mainDataReferences);

            // Compute the alternative-specific constants early [48x48: combine arrival, departure and duration constants].
            for (int arrivalIdx = 0; arrivalIdx < numIntervals; arrivalIdx++)
            {
                double arrivalConst = ArrivalConsts[arrivalIdx];
                for (int departureIdx = arrivalIdx; departureIdx < numIntervals; departureIdx++)
                {
                    // Duration index = departure - arrival, e.g. arrival 10 and departure 14 use
                    // DurationConsts[4]. The lower triangle is never set.
                    altSpecificConsts[arrivalIdx,departureIdx] = arrivalConst + DepartureConsts[departureIdx] + DurationConsts[departureIdx - arrivalIdx];
                }
            }
            

            // And the priming the maps and value arrays for dynamic fields
            foreach (var mapKey_s in ComponentBase.shiftCoeffMap.Keys)
            {
                ShiftValueMaps.Add(mapKey_s, utils.GetVectorMap(ComponentBase.shiftCoeffMap, mapKey_s));
            }

            foreach (var mapKey_s in ComponentBase.tourCoeffMap.Keys)
            {
                TourValueMaps.Add(mapKey_s, utils.GetVectorMap(ComponentBase.tourCoeffMap, mapKey_s));
            }
            if (ComponentBase.derivedValueCoeffMap != null)
            {
                foreach (var mapKey_s in ComponentBase.derivedValueCoeffMap.Keys)
                {
                    DerivedValueMaps.Add(mapKey_s, utils.GetVectorMap(ComponentBase.derivedValueCoeffMap, mapKey_s));
                }
            }

            // Clearing both slots makes the interval properties return NaN until Run chooses
            // again.
            ArrivalSlot = DepartureSlot = null;
        }

        protected abstract void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences);

        public abstract List<int> GetTourPersonIdList();

        public abstract void DoDerivedValueCalculations();

        /// <summary>
        /// Copy source data to be used in run and perform any complementary calculations based on additional tour data.
        /// Calculations that only depend on tour data from the current source data (namely from the Tour/Tours input table),
        /// as opposed to person data, household data, region data, derived data, or aggregate logsum data.
        /// </summary>
        /// <param name="tour">Tour as IList, the source of the mapped tour data</param>
        public void SetTourDataForRun(IList tour)
        {
            Tour.CopyMappedDataFromSource(0, sourceTourToSubmodelTourMap, tour);
            // Tour data is copied before preprocessing, because subclasses read it in
            // PreprocessNewTour.
            PreprocessNewTour();
        }
        protected virtual void PreprocessNewTour()
        {
        }

        /// <summary>
        /// List of the outing purpose choice codes that this submodule handles (trips to and from the primary
        /// and all secondary tour destinations). Used when assigning route costs for path decisions.
        /// </summary>
        public abstract List<OutingPurposes> GetListOfHandledOutingPurposes();

        public virtual double[] GetValuesOfTime(IList tour)
        {
            return ValuesOfTime;
        }
        public virtual double GetAutoTotGenTimeCoeff(IList tour)
        {
            return AutoTotGenTimeCoeff;
        }
        /// <summary>
        /// Income segment taken from the tour's "hhinc5s" column.
        /// </summary>
        /// <returns></returns>
        public virtual int GetIncomeSegment()
        {
            int tourincomeidx = Tour.GetDataOffset("hhinc5s");
            return Convert.ToInt32(tourData[tourincomeidx]);
        }

        public virtual int GetChildType()
        {
            return -1;
        }
        public abstract void GetOriginAndDestinationZones(out int origin, out int destination);

        public override int Run()
        {
            for (int arrIdx = 0; arrIdx < numIntervals; arrIdx++)
            {
                for (int depIdx = 0; depIdx < numIntervals; depIdx++)
                {
                    // The buffer is shared across runs, so unavailable cells must be zero or the
                    // draw would count stale utilities.
                    expUtilities[arrIdx, depIdx] = 0;
                }
            }
            double sumExpUtilities = 0;

            // Process values for each alternative: arrival, departure, and duration constants were copied once to a single array on prep.
            foreach (string key in ShiftValueMaps.Keys)
            {
                foreach (ArrayToArrayMap valueInRow in ShiftValueMaps[key])
                {
                    utils.CopyToDoubleArray(DataReferences[key].AllData[0] as IList, shiftValues, valueInRow);
                }
            }

            // The result has one element per coefficient column. Its length (2, 3 or 5) selects
            // the shift structure below.
            double[] aggShiftCoeffs = DotProduct(shiftValues, ComponentBase.shiftCoeffs);

            foreach (string key in TourValueMaps.Keys)
            {
                foreach (ArrayToArrayMap valueInRow in TourValueMaps[key])
                {
                    utils.CopyToDoubleArray(DataReferences[key].AllData[0] as IList, tourValues, valueInRow);
                }
            }
            double[] tourArrDepVars = DotProduct(tourValues, ComponentBase.tourCoeffs);

            // Process precalcs by interval.
            // There are 48 main intervals by time of day for Tour Arrival and 48 Tour Departure intervals (48*48=2304 alternatives).
            int arrPivotOffset = AmPeakPrecompute.Length / 2;
            // Pivot hours become an interval index: (pivot - 3) * 2. For example, pivot 8.0 gives
            // 10, so with a curve of length 6 the window is intervals 8 to 13.
            int amCongStartInterval = (int)((ArrivalPivot - 3) * 2.0) - arrPivotOffset + 1;
            int amCongEndInterval = (int)((ArrivalPivot - 3) * 2.0) + arrPivotOffset;
            int pmPivotOffset = PmPeakPrecompute.Length / 2;
            // Interval 27 is 16.5 hours, the departure pivot, which centers the PM curve.
            int pmCongStartInterval = 27 - pmPivotOffset + 1;
            int pmCongEndInterval = 27 + pmPivotOffset;
            IList tour = Tour.AllData[0] as IList;
            // The income segment must be a valid index into the value-of-time array.
            double incomeSegmentValueOfTime = GetValuesOfTime(tour)[GetIncomeSegment()];
            double autoTotGenTimeCoeff = GetAutoTotGenTimeCoeff(tour);
            // Each worker handles a range of arrival rows, so the expUtilities cells never overlap
            // between threads.
            Parallel.ForEach(Partitioner.Create(0, numIntervals),
                () =>
                {
                    // The helper object (which is local to a thread) is passed in to DoAlternativeSpecificCalculations.
                    if (DataReferences.ContainsKey("AlternativeSpecificValues") && DataReferences["AlternativeSpecificValues"].GetRowLength() == ComponentBase.derivedValueCoeffs[0].Length)
                    {
                        var flag = new RecalculationFlag();
                        flag.NeedsRecalculation = true;
                        return new Alternative(0, 0, new double[DataReferences["AlternativeSpecificValues"].GetRowLength()], new double[] { }, ComponentBase.derivedValueCoeffs[0], new double[] { }, flag);
                    }
                    return null;
                },
                (range, loopState, helper) =>
                {
                    // Unpacking range: (Lower and upper bound of intervals from 0-47)
                    double localsumExpUtilities = 0;

                    for (int arrIdx = range.Item1; arrIdx < range.Item2; arrIdx++)
                    {
                        /* Congestion shifts (applies to AM and PM peak only)
                            * 1. Congestion for arrivals is taken from the AM peak precomputes
                            *    and weighted by the early or late congestion shift.
                            * 2. This is repeated for PM peaks on departure. */
                        double earlyArrShiftDist = Math.Max(ArrivalPivot - (arrIdx / 2.0 + 3.0), 0.0);
                        double lateArrShiftDist = Math.Max((arrIdx / 2.0 + 3.0) - ArrivalPivot, 0.0);

                        // Outside the tour's arrival window the tour term is zero. Inside, it
                        // indexes from the window start.
                        double arrTimeCoeff = arrIdx >= tourArr1stInterval && arrIdx <= tourArrLastInterval ? tourArrDepVars[arrIdx - tourArr1stInterval] : 0;
                        double sovCongestion = 0;

                        if (CongestionShifts != null)
                        {
                            sovCongestion = arrIdx >= amCongStartInterval && arrIdx <= amCongEndInterval ? AmPeakPrecompute[arrIdx - amCongStartInterval] : 0;
                            // Intervals before the curve's midpoint use the early shift, and the
                            // rest use the late one.
                            sovCongestion *= CongestionShifts[arrIdx < amCongStartInterval + arrPivotOffset ? amCongShiftEarlyIdx : amCongShiftLateIdx];
                        }

                        int arrPeriod = IntervalToPeriodMap[arrIdx];
                        double genTimeArr = GenTimePrecomputes[TourTimeOfDay.InVehicleTimeIdx, arrPeriod];
                        double genCostArr = GenTimePrecomputes[TourTimeOfDay.CostIdx, arrPeriod];
                        double localsumDepExpUtilities = 0;
                        // Departure is never before arrival, so same-interval tours have duration
                        // zero.
                        for (int depIdx = arrIdx; depIdx < numIntervals; depIdx++)
                        {
                            // Pairs the person's day slots cannot take keep a zero utility and so
                            // can never be drawn.
                            if (PersonDaySlots.CanAddTourAssumingValidInputs(arrIdx, depIdx))
                            {
                                // Departure terms follow the arrival terms in the same vector,
                                // starting at tourDepOffset.
                                double depTimeCoeff = depIdx >= tourDep1stInterval && depIdx <= tourDepLastInterval ? tourArrDepVars[depIdx - tourDep1stInterval + tourDepOffset] : 0;

                                double pmCongestion = 0;

                                if (CongestionShifts != null)
                                {
                                    pmCongestion = depIdx >= pmCongStartInterval && depIdx <= pmCongEndInterval ? PmPeakPrecompute[depIdx - pmCongStartInterval] : 0;
                                    pmCongestion *= CongestionShifts[depIdx >= pmCongStartInterval + pmPivotOffset ? pmCongShiftLateIdx : pmCongShiftEarlyIdx];
                                }
                                int depPeriod = IntervalToPeriodMap[depIdx];
                                double genTimeDep = GenTimePrecomputes[TourTimeOfDay.DestToOrigOffset, depPeriod];
                                double genCostDep = GenTimePrecomputes[TourTimeOfDay.DestToOrigOffset + 1, depPeriod];
                                // Cost is divided by 100 and times 60 / value-of-time, turning it
                                // into minutes. For example, 200 at value 12 adds 10 minutes.
                                double Udt = (genTimeArr + genTimeDep + (OutOfVehicleWeight * OutOfVehicleTime) + ((genCostArr + genCostDep) / 100.0) * (60.0 / incomeSegmentValueOfTime)) * autoTotGenTimeCoeff;

                                // The shift structure is defined differently depending on the number of shift coefficients.
                                double shiftTerm1 = 0;
                                double shiftTerm2 = 0;
                                double durationShift = (depIdx - arrIdx) / 2.0;
                                double shiftTerm3 = 0;
                                switch (aggShiftCoeffs.Length)
                                {
                                        // Overnight
                                    case 2:
                                        // With 2 columns, only late arrival and duration are used.
                                        shiftTerm1 = lateArrShiftDist * aggShiftCoeffs[0];
                                        shiftTerm3 = durationShift * aggShiftCoeffs[1];
                                        break;
                                    case 3:
                                        shiftTerm1 = earlyArrShiftDist * aggShiftCoeffs[0] + lateArrShiftDist * aggShiftCoeffs[1];
                                        shiftTerm3 = durationShift * aggShiftCoeffs[2];
                                        break;
                                    case 5:
                                        shiftTerm1 = earlyArrShiftDist * aggShiftCoeffs[0] + lateArrShiftDist * aggShiftCoeffs[1];

                                        // Left(close to start, negative) or right (close to end,positive) shifts for duration
                                        shiftTerm3 = Math.Max(DurationPivot - durationShift, 0.0) * aggShiftCoeffs[2] + Math.Max(durationShift - DurationPivot, 0.0) * aggShiftCoeffs[3];

                                        // With 5 columns, the last term grows linearly with
                                        // arrival hour since the 3:00 start.
                                        shiftTerm2 = arrIdx / 2.0 * aggShiftCoeffs[4];
                                        break;
                                    default:
                                        throw new ModelFrameworkException(ModelFrameworkException.Subtype.DataMisalignment, "Wrong number of columns specified in shiftCoeffs.");
                                }

                                double alternativeSpecificValue = DoAlternativeSpecificCalculations(arrIdx, depIdx, PersonDaySlots, helper);
                                double exponentiatedUtility = Math.Exp(altSpecificConsts[arrIdx, depIdx] + shiftTerm1 + shiftTerm2 + shiftTerm3 + arrTimeCoeff + depTimeCoeff + sovCongestion + pmCongestion + Udt + alternativeSpecificValue);
                                expUtilities[arrIdx, depIdx] = exponentiatedUtility;
                                localsumDepExpUtilities += exponentiatedUtility;
                            }
                        }
                        localsumExpUtilities += localsumDepExpUtilities;
                    }
                    // Each worker adds its partial sum once, which keeps the lock short.
                    lock (this)
                    {
                        sumExpUtilities += localsumExpUtilities;
                    }
                    return helper;
                },
                finalResult => { });
            // We are done.
            if (sumExpUtilities == 0)
            {
                // Zero means no feasible arrival and departure pair, so no draw is made.
                return -1; // failure: no alternatives
            }

            // /////////////////////////////////////////////////////////
            // PROCESS MONTE CARLO CHOICE
            // /////////////////////////////////////////////////////////
            double randomMaxUtility = MonteCarlo.GetDoubleInNonNegativeInterval(sumExpUtilities,RandomIndexForMonteCarlo.Value);
            double subTotal = 0;

            for (int arrIdx = 0; arrIdx < numIntervals; arrIdx++)
            {
                for (int depIdx = arrIdx; depIdx < numIntervals; depIdx++)
                {
                    subTotal += expUtilities[arrIdx, depIdx];
                    if (subTotal >= randomMaxUtility)
                    {
                        ArrivalSlot = (TimeSlot)arrIdx;
                        DepartureSlot = (TimeSlot)depIdx;
                        PostProcessResult();
                        return 0;
                    }
                }
            }
            // This is reached only if rounding leaves the cumulative total below the draw.
            return -1;
        }
        /// <summary>
        /// This performs any additional calculation for the generated alternatives.
        /// </summary>
        /// <returns></returns>
        protected virtual double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots)
        {
            return 0;
        }
        protected virtual double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots, Alternative helper)
        {
            return 0;
        }

        /// <summary>
        /// Performs any additional steps that are needed after the Monte Carlo process produces an answer.
        /// </summary>
        protected virtual void PostProcessResult()
        {
        }
        /// <summary>
        /// Multiply a double array from column-based UEC values by a double 2-d array interpreted in row-based order.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="coeffs"></param>
        /// <returns></returns>
        private double[] DotProduct(double[] values, double[][] coeffs)
        {
            double[] vector = new double[coeffs[0].Length];
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] = 0;
                for (int j = 0; j < values.Length; j++)
                {
                    // coeffs is indexed [value][output], so values must not be longer than coeffs
                    // has rows.
                    vector[i] += values[j] * coeffs[j][i];
                }
            }
            return vector;
        }
        public override IList<string> Validate()
        {
            List<string> messages = new List<string>();

            if (ComponentBase.derivedValueCoeffMap != null)
            {
                ValidateCoefficientMap("derivedValue", ComponentBase.derivedValueCoeffMap, ComponentBase.derivedValueCoeffs[0].GetLength(0), messages);
            }
            ValidateCoefficientMap("shift", ComponentBase.shiftCoeffMap, ComponentBase.shiftCoeffs.GetLength(0), messages);
            ValidateCoefficientMap("tour", ComponentBase.tourCoeffMap, ComponentBase.tourCoeffs.GetLength(0), messages);

            if (messages.Count > 0)
            {
                messages.Insert(0, string.Format("Validation of Configuration file'{0}' reports these potential issues:", ComponentBase.configFileName));
                return messages;
            }
            // Null, not an empty list, means no issues were found.
            return null;
        }
    }
}
