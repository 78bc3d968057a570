/*
 * Computes tour mode choice logsums for a single tour at a time, with extra handling for school
 * escort tours. PrepareModel resolves column offsets and gives each data reference one row, and
 * every later step reads or writes only that row. CopyTourData loads a tour into the Tours row and
 * sets both escort counts to 1 for school escort tours. CopyDataToValueArrays then moves the
 * mapped inputs into the durable and transient value arrays. DoDerivedDurableValueCalculations
 * fills the derived durable row from household, person, tour and half-tour stop data. The
 * eligibility override uses the same escort counts to decide whether shared ride 2 stays
 * available.
 */
using Utils;
using ModelFramework;
using ModelFramework.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using System.Linq;
using Data;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// The base logit class calls these overrides, which fill in the household, person and tour
    /// data it needs for a mode choice.
    /// </summary>
    public class TourModeChoiceLogsumINMEscort : TourModeChoiceLogit
    {
        #region Properties

        /// <summary>
        /// Holds one int row that DoDerivedDurableValueCalculations fills. Its Name also selects
        /// which durable value maps PrepareModel keeps.
        /// </summary>
        public MemoryDataReference<int> DerivedDurableValues { get; set; }
        public MemoryDataReference<int> HouseholdModeledData { get; set; }
        public MemoryDataReference<int> HouseholdPassData { get; set; }
        /// <summary>
        /// Tour values are stored as doubles, so a missing escort count can arrive as NaN. The
        /// eligibility check relies on this.
        /// </summary>
        public MemoryDataReference<double> Tours { get; set; }
        public ConstantDataReference<int> Constants { get; set; }
        public ConstantDataReference<double> ValueOfTime { get; set; }

        #endregion

        #region InputColumns

        // PersonModeledData
        private int col_persons_gender = -1;
        /// <summary>
        /// Each offset starts at -1 and stays -1 until PrepareModel reads it from its data
        /// reference by column name.
        /// </summary>
        private int col_pMod_DAP = -1;

        // HouseholdBaseData - Originally from HHData
        private int col_hhBase_homeZoneId = -1;
        private int col_hhBase_hh1Person = -1;
        private int col_hhBase_hhsize = -1;
        private int col_hhBase_hchildren = -1;

        private int col_hhModeled_nCars = -1;

        private int col_hhPass_hwyPass = -1;
        private int col_hhPass_transPass = -1;

        private int col_derivedDurables_nCars = -1;
        private int col_derivedDurables_hhsize2 = -1;
        private int col_derivedDurables_nSchEsc = -1;
        private int col_derivedDurables_ageLt35 = -1;
        private int col_derivedDurables_schEscortTour = -1;
        private int col_derivedDurables_xStopsHt12 = -1;

        private int col_tour_tourPurp = -1;
        private int col_tours_arrival = -1;
        private int col_tours_departure = -1;

        private int col_tours_nEscIn = -1;
        private int col_tours_nEscOut = -1;

        private int col_halfTour_nMeal = -1;
        private int col_halfTour_nPerBus = -1;
        private int col_halfTour_nSocial = -1;
        private int col_halfTour_nEscort = -1;
        private int col_halfTour_nSchEsc = -1;
        private int col_halfTour_nWork = -1;
        private int col_halfTour_nShop = -1;
        private int col_halfTour_nSchool = -1;
        private int col_halfTour_nUniver = -1;
        #endregion

        #region DerivedDurableValuesMaps
        /// <summary>
        /// The durable value maps whose source is the DerivedDurableValues reference, looked up by
        /// that reference's name.
        /// </summary>
        private List<ArrayToArrayMap> DerivedDurableValuesMap;
        #endregion

        public TourModeChoiceLogsumINMEscort(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase) { }

        /// <summary>
        /// Column lookups go through DataReferences by name, or through the typed properties. Each
        /// reference then gets exactly one row, because every later read uses row 0 or FirstRow.
        /// PrepareModel must therefore run before any per-tour method.
        /// </summary>
        protected override void PrepareModel()
        {
            DerivedDurableValuesMap = this.DurableValueMaps[DerivedDurableValues.Name];
            
            col_persons_gender = DataReferences["Persons"].GetDataOffset("gender");
            
            col_pMod_DAP = DataReferences["PersonsModeledData"].GetDataOffset("DAPId");
            
            col_hhBase_homeZoneId = DataReferences["HouseholdBaseData"].GetDataOffset("hhzon"); // home zone is the nominal choice set from which we draw
            col_hhBase_hh1Person = DataReferences["HouseholdBaseData"].GetDataOffset("hh1Person");
            col_hhBase_hhsize = DataReferences["HouseholdBaseData"].GetDataOffset("hhsize");
            col_hhBase_hchildren = DataReferences["HouseholdBaseData"].GetDataOffset("hchildren");

            col_hhModeled_nCars = DataReferences["HouseholdModeledData"].GetDataOffset("nCars");

            col_hhPass_hwyPass = HouseholdPassData.GetDataOffset("mnPass");
            col_hhPass_transPass = HouseholdPassData.GetDataOffset("transPass");

            col_derivedDurables_nCars = DerivedDurableValues.GetDataOffset("nCars");
            col_derivedDurables_hhsize2 = DerivedDurableValues.GetDataOffset("hhsize2");
            col_derivedDurables_nSchEsc = DerivedDurableValues.GetDataOffset("nSchEsc");
            col_derivedDurables_ageLt35 = DerivedDurableValues.GetDataOffset("ageLt35");
            col_derivedDurables_schEscortTour = DerivedDurableValues.GetDataOffset("schEscortTour");
            col_derivedDurables_xStopsHt12 = DerivedDurableValues.GetDataOffset("xStopsHt12");

            col_tour_tourPurp = DataReferences["Tours"].GetDataOffset("tourPurp");
            col_tours_arrival = DataReferences["Tours"].GetDataOffset("arrival");
            col_tours_departure = DataReferences["Tours"].GetDataOffset("departure");

            col_tours_nEscIn = DataReferences["Tours"].GetDataOffset("nEscIn");
            col_tours_nEscOut = DataReferences["Tours"].GetDataOffset("nEscOut");

            col_halfTour_nMeal = DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_halfTour_nPerBus = DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_halfTour_nSocial = DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_halfTour_nEscort = DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_halfTour_nSchEsc = DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_halfTour_nWork = DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_halfTour_nShop = DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_halfTour_nSchool = DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_halfTour_nUniver = DataReferences["HalfTour1"].GetDataOffset("nUniver");

            (DataReferences["HouseholdBaseData"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["HouseholdPassData"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["Persons"] as MemoryDataReference<double>).AllocateDataRows(1);
            (DataReferences["PersonsModeledData"] as MemoryDataReference<int>).AllocateDataRows(1);
            // HouseholdModeledData and Tours are allocated through their typed properties rather
            // than through a cast of the DataReferences entry.
            HouseholdModeledData.AllocateDataRows(1);
            Tours.AllocateDataRows(1);
            (DataReferences["HalfTour1"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["HalfTour2"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["DerivedValues"] as MemoryDataReference<double>).AllocateDataRows(1);
            (DataReferences["DerivedDurableValues"] as MemoryDataReference<int>).AllocateDataRows(1);
        }

        /// <summary>
        /// The origin zone for the choice is the household home zone, read from row 0 of the
        /// household base data.
        /// </summary>
        protected override int GetCurrentOriginZone()
        {
            IList householdData = DataReferences["HouseholdBaseData"].AllData[0] as IList;
            int originZoneId = Convert.ToInt32(householdData[col_hhBase_homeZoneId]);
            return originZoneId;
        }

        /// <summary>
        /// Copies row 0 of each named source into the shared value arrays, one map range at a time.
        /// A map key whose reference is null is skipped. The result is true when any durable copy
        /// reports it recalculated cumulative durables, and copy results for transient values are
        /// ignored.
        /// </summary>
        protected override bool CopyDataToValueArrays()
        {
            bool hasRecalculatedCumulativeDurables = false;
            IDataReference durableDataRef;
            foreach (string durableDataName in this.DurableValueMaps.Keys)
            {
                durableDataRef = DataReferences[durableDataName];
                if (durableDataRef != null)
                {
                    foreach (ArrayToArrayMap map in this.DurableValueMaps[durableDataName])
                    {
                        // The results are ORed, so one true from any durable map makes the whole
                        // method return true.
                        hasRecalculatedCumulativeDurables |=
                            this.utils.CopyArrayRange(durableDataRef.AllData[0] as IList,
                                this.DurableValues,
                                map);
                    }
                }
            }

            IDataReference transientDataRef;
            foreach (string transientDataName in this.TransientValueMaps.Keys)
            {
                transientDataRef = DataReferences[transientDataName];
                if (transientDataRef != null)
                {
                    foreach (ArrayToArrayMap map in this.TransientValueMaps[transientDataName])
                    {
                        this.utils.CopyArrayRange(transientDataRef.AllData[0] as IList,
                            this.TransientValues,
                            map);
                    }
                }
            }

            return hasRecalculatedCumulativeDurables;
        }

        /// <summary>
        /// Builds the derived durable row from single-row household, person, modeled person, tour
        /// and half-tour data. The origin zone argument is not read.
        /// </summary>
        protected override void DoDerivedDurableValueCalculations(int unusedOriginZone)
        {
            IList hhROD = DataReferences["HouseholdBaseData"].AllData[0] as IList;
            IList persROD = DataReferences["Persons"].AllData[0] as IList;
            IList pmodelROD = DataReferences["PersonsModeledData"].AllData[0] as IList;
            int[] hhmodelROD = HouseholdModeledData.Data[0];
            int[] derivedValROD = DerivedDurableValues.Data[0];
            double[] tourROD = Tours.FirstRow();
            IList subHalf1 = DataReferences["HalfTour1"].AllData[0] as IList;
            IList subHalf2 = DataReferences["HalfTour2"].AllData[0] as IList;

            // Every field is converted with Convert.ToInt32, so a fractional double is rounded,
            // not truncated.
            int gender = Convert.ToInt32(persROD[col_persons_gender]);
            int DAP = Convert.ToInt32(pmodelROD[col_pMod_DAP]);
            int age = Convert.ToInt32(persROD[col_persons_age]);
            int hhsize = Convert.ToInt32(hhROD[col_hhBase_hhsize]);
            int nchild = Convert.ToInt32(hhROD[col_hhBase_hchildren]);
            int nCars = Convert.ToInt32(hhmodelROD[col_hhModeled_nCars]);

            // Half 1 Stops
            int nMeals = Convert.ToInt32(subHalf1[col_halfTour_nMeal]);
            int nPerBus = Convert.ToInt32(subHalf1[col_halfTour_nPerBus]);
            int nSocRec = Convert.ToInt32(subHalf1[col_halfTour_nSocial]);
            int nEscort = Convert.ToInt32(subHalf1[col_halfTour_nEscort]);
            int nSchEsc = Convert.ToInt32(subHalf1[col_halfTour_nSchEsc]);
            int nWork = Convert.ToInt32(subHalf1[col_halfTour_nWork]);
            int nShop = Convert.ToInt32(subHalf1[col_halfTour_nShop]);
            int nSchool = Convert.ToInt32(subHalf1[col_halfTour_nSchool]);
            int nUniver = Convert.ToInt32(subHalf1[col_halfTour_nUniver]);

            // Half 2 Stops
            int nMealt = Convert.ToInt32(subHalf2[col_halfTour_nMeal]);
            int nPerBust = Convert.ToInt32(subHalf2[col_halfTour_nPerBus]);
            int nSocRect = Convert.ToInt32(subHalf2[col_halfTour_nSocial]);
            int nEscortt = Convert.ToInt32(subHalf2[col_halfTour_nEscort]);
            int nSchEsct = Convert.ToInt32(subHalf2[col_halfTour_nSchEsc]);
            int nWorkt = Convert.ToInt32(subHalf2[col_halfTour_nWork]);
            int nShopt = Convert.ToInt32(subHalf2[col_halfTour_nShop]);
            int nSchoolt = Convert.ToInt32(subHalf2[col_halfTour_nSchool]);
            int nUnivert = Convert.ToInt32(subHalf2[col_halfTour_nUniver]);


            // Total Half 1 and half 2 stops
            int xStopsHt1 = nMeals + nPerBus + nSocRec + nEscort + nSchEsc + nWork + nShop + nSchool + nUniver;
            int xStopsHt2 = nMealt + nPerBust + nSocRect + nEscortt + nSchEsct + nWorkt + nShopt + nSchoolt + nUnivert;

            // The purpose comes from a double column and is truncated by the int cast before
            // becoming an OutingPurposes value.
            OutingPurposes tpurp = (OutingPurposes)(int)tourROD[col_tour_tourPurp];
            int arrival = Convert.ToInt32(tourROD[col_tours_arrival]);
            int departure = Convert.ToInt32(tourROD[col_tours_departure]);

            derivedValROD[col_derivedDurables_nCars] = hhmodelROD.GetInt(col_hhModeled_nCars);
            // This flag is 1 only for a household of exactly two. For example, hhsize 2 gives 1
            // and hhsize 3 gives 0.
            derivedValROD[col_derivedDurables_hhsize2] = (hhROD.GetInt(col_hhBase_hhsize) == 2) ? 1 : 0;
            // For a school escort tour loaded through CopyTourData, both counts are 1, so nSchEsc
            // becomes 2. Any other purpose gives 0.
            derivedValROD[col_derivedDurables_nSchEsc] = (tpurp == OutingPurposes.SchoolEscort) ? tourROD.GetInt(col_tours_nEscIn) + tourROD.GetInt(col_tours_nEscOut) : 0;
            derivedValROD[col_derivedDurables_ageLt35] = (persROD.GetInt(col_persons_age) < 7) ? 1 : 0;
            derivedValROD[col_derivedDurables_schEscortTour] = (tpurp == OutingPurposes.SchoolEscort) ? 1 : 0;
            // This flag is 1 when either half has at least one stop. For example, no stops on the
            // first half and one shop stop on the second gives 1 + 0 > 0, which yields 1.
            derivedValROD[col_derivedDurables_xStopsHt12] = (xStopsHt1 + xStopsHt2 > 0) ? 1 : 0;

        }

        /// <summary>
        /// Base constraints come first. If the base returns anything other than TourMode.None, that
        /// result is returned unchanged and SR2 eligibility is not touched here.
        /// </summary>
        protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives)
        {
            TourMode constraint;
            constraint = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (constraint != TourMode.None)
            {
                return constraint;
            }
            double[] tourROD = Tours.FirstRow();
            int tourPurp = (int)tourROD[col_tour_tourPurp];

            // A NaN inbound escort count leaves shared ride 2 eligible without reading the
            // outbound count.
            if (double.IsNaN(tourROD[col_tours_nEscIn]))
            {
                alternatives[SR2Index].IsEligible = true; // no party leaders
            }
            else
            {
                int nEscIn = tourROD.GetInt(col_tours_nEscIn);
                int nEscOut = tourROD.GetInt(col_tours_nEscOut);
                // Shared ride 2 stays eligible only while both escort counts are below 2. For
                // example, counts of 1 and 1 keep it, while 2 inbound and 0 outbound remove it.
                alternatives[SR2Index].IsEligible = ((nEscIn < 2) && (nEscOut < 2));
            }
            // On this path the constraint is always TourMode.None.
            return constraint;
        }

        /// <summary>
        /// Periods come straight from the single Tours row as doubles, without conversion.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod)
        {
            double[] tourROD = Tours.FirstRow();

            arrivalPeriod = tourROD[col_tours_arrival];
            departurePeriod = tourROD[col_tours_departure];
        }

        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass)
        {
            IList passROD = HouseholdPassData.FirstRow();

            // Each flag is true only when its column holds exactly 1. A value of 0, or any other
            // number, gives false.
            hasTransponder = passROD.GetInt(col_hhPass_hwyPass) == 1;
            hasTransitPass = passROD.GetInt(col_hhPass_transPass) == 1;
        }

        /// <summary>
        /// Maps a derived value name from the model specification to its calculation. Names must
        /// match exactly, because the switch is case-sensitive. An unknown name throws
        /// ArgumentException rather than returning NaN.
        /// </summary>
        protected override double DeriveValue(string name, TourMode tourMode, int location, int originZone, TimeSlot arrivalPeriod, TimeSlot departurePeriod, bool hasTransponder, bool hasTransitPass)
        {
            double val = double.NaN;
            switch (name)
            {
                case "RT Cost(I5)":
                    val = DeriveRTCost(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "Gen Time": //Generalized Time
                    val = DeriveGenTime(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "RT Distance":
                    val = DeriveRTDistance(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "mix dens OD":
                    // Sums the mixed use density at the origin zone and at the candidate location.
                    val = DeriveMixedUseDensityDest(originZone) + DeriveMixedUseDensityDest(location);
                    break;
                default:
                    throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
            }
            return val;
        }

        // Because we add virtual escorts and want their logsums, we modify the tour data for those
        public override void CopyTourData(int?[] columnMap, IDataReference toursDataRef, IList inputRow)
        {
            // columnMap is indexed by this component's column offsets and yields the matching
            // input column. Its entries for purpose and both escort counts must have a value, or
            // .Value throws.
            int tourPurposeColumn = columnMap[col_tour_tourPurp].Value;
            if  (((int)OutingPurposes.SchoolEscort) == inputRow.GetInt(tourPurposeColumn))
            {
                // This writes into the caller's inputRow, so the caller sees the changed counts
                // after the call. Setting both counts to 1 keeps shared ride 2 eligible and gives
                // nSchEsc 2.
                inputRow[columnMap[col_tours_nEscIn].Value] = 1;
                inputRow[columnMap[col_tours_nEscOut].Value] = 1;
            }
            // The tour is always copied into row 0, replacing the previous tour.
            toursDataRef.CopyMappedDataFromSource(0, columnMap, inputRow);
        }
    }
}
