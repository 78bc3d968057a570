/*
 * Computes inputs for a tour mode choice logit model of a tour and its travelling party, layered
 * on TourModeChoiceLogitWithSegmentation through overrides. PrepareModel resolves every column
 * offset by name and allocates one row in each input reference; the other overrides read only that
 * first row, so PrepareModel must run first or they index with -1. CopyDataToValueArrays moves
 * that row into the base's durable and transient value arrays through the configured maps,
 * DoDerivedDurableValueCalculations turns household, tour, half-tour and zone data into flag and
 * count columns, and DeriveValue routes location-dependent values by name to base helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Utils;

using ModelFramework;
using ModelFramework.Extensions;

using ModelComponent.Extensions;

namespace ModelComponent
{
    public class TourModeChoiceLogsumFullyJoint : TourModeChoiceLogitWithSegmentation
    {
        /// <summary>
        /// Row whose columns PrepareModel resolves and DoDerivedDurableValueCalculations fills; its
        /// name also keys DurableValueMaps.
        /// </summary>
        public MemoryDataReference<double> DerivedDurableValues { get; set; }
        // Set of data references for the household base
        public MemoryDataReference<int> HouseholdBaseData { get; set; }
        // The modeled data (e.g. autos7)
        public MemoryDataReference<int> HouseholdModeledData { get; set; }
        // The pass data (hasTransponder, hasPass)
        public MemoryDataReference<int> HouseholdPassData { get; set; }
        /// <summary>
        /// Tour row read as doubles; purpose, party counts and arrival and departure periods come
        /// from it.
        /// </summary>
        public MemoryDataReference<double> Tours { get; set; }
        public ConstantDataReference<int> Constants { get; set; }
        // And the VOT ("Pj")
        public ConstantDataReference<double> ValueOfTime { get; set; }

        // Variables deteremined from the data references input
        int col_hhBase_homeZoneId = -1;
        /// <summary>
        /// Every offset starts at -1 and holds a real column index only after PrepareModel has run.
        /// </summary>
        int col_hhBase_hhinc5s = -1;
        int col_hhModeled_nCars = -1;
        int col_hhPass_hwyPass = -1;
        int col_hhPass_transPass = -1;
        int col_derivedDurables_mix_dens = -1;
        int col_derivedDurables_stops = -1;
        int col_derivedDurables_shopTour = -1;
        int col_derivedDurables_mealTour = -1;
        int col_derivedDurables_incLt50k = -1;
        int col_derivedDurables_nCars = -1;
        int col_derivedDurables_partySize3Plus = -1;
        int col_derivedDurables_childrenOnly = -1;
        int col_derivedDurables_adultsOnly = -1;
        /// <summary>
        /// Tour and half-tour offsets index the Tours, HalfTour1 and HalfTour2 rows named in
        /// PrepareModel.
        /// </summary>
        int col_tour_tourPurp = -1;
        int col_tour_nAdults = -1;
        int col_tour_nChildren = -1;
        int col_tour_xFtwInTour = -1;
        int col_tours_arrival = -1;
        int col_tours_departure = -1;
        /// <summary>
        /// Half-tour offsets are looked up on HalfTour1 only and reused for HalfTour2, so both
        /// references need the same column layout.
        /// </summary>
        int col_halfTour_nMeal = -1;
        int col_halfTour_nPerBus = -1;
        int col_halfTour_nSocial = -1;
        int col_halfTour_nEscort = -1;
        int col_halfTour_nSchEsc = -1;
        int col_halfTour_nWork = -1;
        int col_halfTour_nShop = -1;
        int col_halfTour_nSchool = -1;
        int col_halfTour_nUniver = -1;
        int col_zones_term_time = -1;
        int col_zones_park_cost = -1;
        int col_zones_mix_dens = -1;

        /// <summary>
        /// Maps registered for the DerivedDurableValues category, taken from DurableValueMaps in
        /// PrepareModel.
        /// </summary>
        List<ArrayToArrayMap> DerivedDurableValuesMap;

        /// <summary>
        /// Passes both arguments through to the base constructor; no columns are resolved until
        /// PrepareModel.
        /// </summary>
        public TourModeChoiceLogsumFullyJoint(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase) : base(monteCarlo, modelComponentBase) { }

        protected override void PrepareModel()
        {
            // grab offsets from the data references (which ones depend on the particular instance of this class.                        
            col_zones_term_time = Zones.GetDataOffset("term_time");
            col_zones_park_cost = Zones.GetDataOffset("park_cost");
            col_zones_mix_dens = Zones.GetDataOffset("mix_dens");

            col_hhBase_homeZoneId = HouseholdBaseData.GetDataOffset("hhzon");
            col_hhBase_hhinc5s = HouseholdBaseData.GetDataOffset("hhinc5s");

            col_hhModeled_nCars = HouseholdModeledData.GetDataOffset("nCars");

            col_hhPass_hwyPass = HouseholdPassData.GetDataOffset("mnPass");
            col_hhPass_transPass = HouseholdPassData.GetDataOffset("transPass");

            // Indexing by the reference's name requires DurableValueMaps to hold an entry under
            // that name.
            DerivedDurableValuesMap = DurableValueMaps[DerivedDurableValues.Name];

            col_derivedDurables_mix_dens = DerivedDurableValues.GetDataOffset("mix_dens");
            col_derivedDurables_stops = DerivedDurableValues.GetDataOffset("stops");
            col_derivedDurables_shopTour = DerivedDurableValues.GetDataOffset("shopTour");
            col_derivedDurables_mealTour = DerivedDurableValues.GetDataOffset("mealTour");
            col_derivedDurables_incLt50k = DerivedDurableValues.GetDataOffset("incLt50k");
            col_derivedDurables_nCars = DerivedDurableValues.GetDataOffset("nCars");
            col_derivedDurables_partySize3Plus = DerivedDurableValues.GetDataOffset("partySize3Plus");
            col_derivedDurables_childrenOnly = DerivedDurableValues.GetDataOffset("childrenOnly");
            col_derivedDurables_adultsOnly = DerivedDurableValues.GetDataOffset("adultsOnly");
          
            col_tour_tourPurp = DataReferences["Tours"].GetDataOffset("tourPurp"); 
            col_tour_nAdults = DataReferences["Tours"].GetDataOffset("nAdults");
            col_tour_nChildren = DataReferences["Tours"].GetDataOffset("nChildren");
            col_tour_xFtwInTour = DataReferences["Tours"].GetDataOffset("xFtwInTour");

            col_tours_arrival = DataReferences["Tours"].GetDataOffset("arrival");
            col_tours_departure = DataReferences["Tours"].GetDataOffset("departure");

            col_halfTour_nMeal = DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_halfTour_nPerBus = DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_halfTour_nSocial = DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_halfTour_nEscort = DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_halfTour_nSchEsc = DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_halfTour_nWork = DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_halfTour_nShop = DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_halfTour_nSchool = DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_halfTour_nUniver = DataReferences["HalfTour1"].GetDataOffset("nUniver");

            // Each reference gets a single row, matching the row 0 reads in every other override.
            HouseholdBaseData.AllocateDataRows(1);
            HouseholdModeledData.AllocateDataRows(1);
            HouseholdPassData.AllocateDataRows(1);
            Tours.AllocateDataRows(1);
            ((MemoryDataReference<int>)DataReferences["HalfTour1"]).AllocateDataRows(1);
            ((MemoryDataReference<int>)DataReferences["HalfTour2"]).AllocateDataRows(1);
            ((MemoryDataReference<double>)DataReferences["DerivedDurableValues"]).AllocateDataRows(1);
        }

        protected override int GetCurrentOriginZone()
        {
            IList householdBaseData = (IList)DataReferences["HouseholdBaseData"].AllData[0];
            // Returns the home zone id from row 0 of HouseholdBaseData, converting the boxed list
            // cell to int.
            return Convert.ToInt32(householdBaseData[col_hhBase_homeZoneId]);
        }

        /// <summary>
        /// Copies row 0 of each data reference named in the maps into the base's value arrays and
        /// reports whether any durable copy hit cached data.
        /// </summary>
        protected override bool CopyDataToValueArrays()
        {
            // returned a cached-values flag
            bool dataIsCached = false;

            // declaration moved out of for loop below for CLR performance reasons
            IDataReference dataReference;

            // Copy data into durable values array
            foreach (string category in DurableValueMaps.Keys)
            {
                // Categories without a data reference are skipped rather than copied.
                dataReference = DataReferences[category];
                if (dataReference != null)
                {
                    foreach (ArrayToArrayMap map in DurableValueMaps[category])
                    {
                        // The cached flag is ORed over every durable map, so one map reporting
                        // cached data makes the method return true.
                        dataIsCached |= utils.CopyArrayRange((IList)dataReference.AllData[0], DurableValues, map);
                    }
                }
            }

            // Copy data into transient values array
            foreach (string category in TransientValueMaps.Keys)
            {
                dataReference = DataReferences[category];
                if (dataReference != null)
                {
                    foreach (ArrayToArrayMap map in TransientValueMaps[category])
                    {
                        // Transient copy results are not folded into the return value; only
                        // durable copies decide it.
                        utils.CopyArrayRange((IList)dataReference.AllData[0], TransientValues, map);
                    }
                }
            }
            return dataIsCached;
        }

        // Implementation of base class methods

        protected override void DoDerivedDurableValueCalculations(int originZone)
        {
            // FirstRow returns row 0, the one row PrepareModel allocated for each reference.
            int[] householdBaseData = HouseholdBaseData.FirstRow();
            int[] householdModeledData = HouseholdModeledData.FirstRow();
            double[] derivedDurableData = DerivedDurableValues.FirstRow();
            double[] tourData = Tours.FirstRow();
            // Zone ids are 1-based: zone 1 is AllData[0], so originZone must be at least 1.
            IList zone = (IList)Zones.AllData[originZone - 1];
            IList half1 = (IList)DataReferences["HalfTour1"].AllData[0];
            IList half2 = (IList)DataReferences["HalfTour2"].AllData[0];
            
            int nMeals1 = Convert.ToInt32(half1[col_halfTour_nMeal]);
            int nPerBuss1 = Convert.ToInt32(half1[col_halfTour_nPerBus]);
            int nSocials1 = Convert.ToInt32(half1[col_halfTour_nSocial]);
            int nEscorts1 = Convert.ToInt32(half1[col_halfTour_nEscort]);
            int nSchEscs1 = Convert.ToInt32(half1[col_halfTour_nSchEsc]);
            int nWorks1   = Convert.ToInt32(half1[col_halfTour_nWork]);
            int nShops1   = Convert.ToInt32(half1[col_halfTour_nShop]);
            int nSchools1 = Convert.ToInt32(half1[col_halfTour_nSchool]);
            int nUnivers1 = Convert.ToInt32(half1[col_halfTour_nUniver]);

            int nMeals2 = Convert.ToInt32(half2[col_halfTour_nMeal]);
            int nPerBuss2 = Convert.ToInt32(half2[col_halfTour_nPerBus]);
            int nSocials2 = Convert.ToInt32(half2[col_halfTour_nSocial]);
            int nEscorts2 = Convert.ToInt32(half2[col_halfTour_nEscort]);
            int nSchEscs2 = Convert.ToInt32(half2[col_halfTour_nSchEsc]);
            int nWorks2   = Convert.ToInt32(half2[col_halfTour_nWork]);
            int nShops2   = Convert.ToInt32(half2[col_halfTour_nShop]);
            int nSchools2 = Convert.ToInt32(half2[col_halfTour_nSchool]);
            int nUnivers2 = Convert.ToInt32(half2[col_halfTour_nUniver]);

            // Stop counts from both halves are summed per purpose, so a stop counts the same
            // whichever half it falls in.
            int nMeals = nMeals1 + nMeals2;
            int nPerBuss = nPerBuss1 + nPerBuss2;
            int nSocials = nSocials1 + nSocials2;
            int nEscorts = nEscorts1 + nEscorts2;
            int nSchEscs = nSchEscs1 + nSchEscs2;
            int nWorks = nWorks1 + nWorks2;
            int nShops = nShops1 + nShops2;
            int nSchools = nSchools1 + nSchools2;
            int nUnivers = nUnivers1 + nUnivers2;

            // Any stop of any listed purpose, work, school and university included, sets "stops".
            int stopCount = nMeals + nPerBuss + nSocials + nEscorts + nSchEscs + nWorks + nShops + nUnivers + nSchools;

            int incomeIndex = householdBaseData[col_hhBase_hhinc5s];

            // The purpose is stored as a double in the tour row and cast to the enum.
            OutingPurposes tourPurpose = (OutingPurposes)tourData[col_tour_tourPurp];
            // Keeps only the single-stop purpose bits, so the exact comparisons below see the tour
            // purpose without other flags.
            OutingPurposes singlePurpose = tourPurpose & OutingPurposesExtensions.GetStopPurposeMask();

            // Party counts are also doubles, truncated to int by the cast.
            int nAdults = (int)tourData[col_tour_nAdults];
            int nChildren = (int)tourData[col_tour_nChildren];
 
            derivedDurableData[col_derivedDurables_mix_dens] = zone.GetDouble(col_zones_mix_dens);
            // Any stop in either half sets 1: one meal stop on the way out and none back gives
            // stopCount 1.
            derivedDurableData[col_derivedDurables_stops] = stopCount > 0 ? 1 : 0;
            // Exact equality: a tour whose masked purpose holds Shop together with another mask
            // flag sets neither shopTour nor mealTour.
            derivedDurableData[col_derivedDurables_shopTour] = singlePurpose == OutingPurposes.Shop ? 1 : 0;
            derivedDurableData[col_derivedDurables_mealTour] = singlePurpose == OutingPurposes.Meal ? 1 : 0;
            // Income index 0 or 1 sets the flag; 2 and above give 0.
            derivedDurableData[col_derivedDurables_incLt50k] = incomeIndex < 2 ? 1 : 0;
            // Car count is copied unchanged from the modeled household row.
            derivedDurableData[col_derivedDurables_nCars] = householdModeledData[col_hhModeled_nCars];
            // 2 adults and 1 child give 3, so the flag is 1; a party of 2 gives 0.
            derivedDurableData[col_derivedDurables_partySize3Plus] = nAdults + nChildren > 2 ? 1 : 0; //is partySize3Plus
            // A party with no adults and no children sets both childrenOnly and adultsOnly to 1.
            derivedDurableData[col_derivedDurables_childrenOnly] = nAdults == 0 ? 1 : 0;//is childrenOnly
            derivedDurableData[col_derivedDurables_adultsOnly] = nChildren == 0 ? 1 : 0;//is adultsOnly
        }

        protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives)
        {
            // Any mode the base returns other than None ends the check before the party-size rule.
            TourMode tm = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (tm != TourMode.None)
                return tm;
            double[] tourData = Tours.FirstRow();
            int nAdults = (int)tourData[col_tour_nAdults];
            int nChildren = (int)tourData[col_tour_nChildren];
            // The assignment replaces whatever eligibility the base set for SR2: a party of 3 or
            // more makes it ineligible, a party of 2 makes it eligible.
            alternatives[SR2Index].IsEligible = ((nAdults + nChildren) < 3);
            // tm is None at this point, so the method returns None after setting SR2.
            return tm;
        }

        /// <summary>
        /// Arrival and departure are returned as the raw stored numbers; no conversion to time
        /// slots happens here.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod)
        {
            double[] tourData = Tours.FirstRow();
            arrivalPeriod = tourData[col_tours_arrival];
            departurePeriod = tourData[col_tours_departure];
        }
        
        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass)
        {
            IList householdPassData = HouseholdPassData.FirstRow();
            // Only a stored 1 counts as having the pass; 0 or any other value gives false.
            hasTransponder = householdPassData.GetInt(col_hhPass_hwyPass) == 1;
            hasTransitPass = householdPassData.GetInt(col_hhPass_transPass) == 1;
        }

        /// <summary>
        /// Dispatches a derived variable by name to the matching base helper; the cost, time and
        /// distance helpers all receive the same seven arguments.
        /// </summary>
        protected override double DeriveValue(
            string name,
            TourMode tourMode,
            int location,
            int originZone,
            TimeSlot arrivalPeriod,
            TimeSlot departurePeriod,
            bool hasTransponder,
            bool hasTransitPass
            )
        {
            // NaN is never returned: each case assigns a value and the default throws.
            double deriveValue = double.NaN;

            switch (name)
            {
                // Names are matched exactly, case and spacing included.
                case "RT Cost":
                    deriveValue = DeriveRTCost(
                        tourMode,
                        location,
                        originZone,
                        arrivalPeriod,
                        departurePeriod,
                        hasTransponder,
                        hasTransitPass);
                    break;

                case "Gen Time":
                    deriveValue = DeriveGenTime(
                        tourMode,
                        location,
                        originZone,
                        arrivalPeriod,
                        departurePeriod,
                        hasTransponder,
                        hasTransitPass);
                    break;

                case "RT Distance":
                    deriveValue = DeriveRTDistance(
                        tourMode,
                        location,
                        originZone,
                        arrivalPeriod,
                        departurePeriod,
                        hasTransponder,
                        hasTransitPass);
                    break;

                // Needs only the destination location; mode, periods and pass flags are not passed
                // on.
                case "mix_dens destination":
                    deriveValue = DeriveMixedUseDensityDest(
                        location);
                    break;

                default:
                    // Any name outside the four cases fails loudly instead of returning NaN.
                    throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
            }

            return deriveValue;
        }
    }
}
