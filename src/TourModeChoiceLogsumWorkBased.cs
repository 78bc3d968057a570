/*
 * Computes the mode choice logsum inputs for one work-based tour at a time and feeds them to the
 * segmented logit base class. PrepareModel must run first: it resolves every column offset by name
 * and gives each data reference exactly one row, and the other overrides read row 0 through
 * FirstRow. CopyDataToValueArrays moves the mapped data from those rows into the DurableValues and
 * TransientValues arrays. DoDerivedDurableValueCalculations writes person, purpose and stop flags
 * into the DerivedDurableValues row. The remaining overrides supply the origin zone, periods, pass
 * ownership, eligibility and named derived values from the same rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;
using ModelComponent;
using System.Collections;
using ModelComponent.Extensions;

namespace ModelComponent {
    /// <summary>
    /// Sets the base class's IsWorkBased flag in the constructor and draws all tour and half-tour
    /// data from single-row references.
    /// </summary>
    public class TourModeChoiceLogsumWorkBased : TourModeChoiceLogitWithSegmentation {
        /// <summary>
        /// Holds the DurableValueMaps entries for the derived-durables reference and for
        /// "Constants", both fetched in PrepareModel.
        /// </summary>
        private List<ArrayToArrayMap> DerivedDurableValuesMap;
        private List<ArrayToArrayMap> ConstantsDurableValuesMap;
        public MemoryDataReference<int>  Persons {
            get;
            set;
        }

        public MemoryDataReference<int>  DerivedDurableValues {
            get;
            set;
        }

        public MemoryDataReference<int>  HouseholdBaseData {
            get;
            set;
        }

        public MemoryDataReference<int>  HouseholdPassData {
            get;
            set;
        }

        public MemoryDataReference<double>  Tours {
            get;
            set;
        }

        public ConstantDataReference<int>  Constants {
            get;
            set;
        }

        public ConstantDataReference<double>  ValueOfTime {
            get;
            set;
        }

        /// <summary>
        /// Each offset starts at -1 and holds that value until PrepareModel looks up the named
        /// column, so no override that indexes a row may run before PrepareModel.
        /// </summary>
        int col_hhBase_homeZoneId = -1;
        int col_hhPass_hwyPass = -1;
        int col_hhPass_transPass = -1;
        int col_persons_ptypeDAP = -1;
        int col_derivedDurables_ageGt35 = -1;
        int col_derivedDurables_isPerBusTour = -1;
        int col_derivedDurables_isWorkTour = -1;
        int col_derivedDurables_isMealTour = -1;
        int col_derivedDurables_xStopsHt12 = -1;
        int col_tour_tourPurp = -1;
        int col_tour_parentMode = -1;
        int col_tour_origZoneId = -1;
        int col_tours_arrival = -1;
        int col_tours_departure = -1;
        int col_halfTour_nMeal = -1;
        int col_halfTour_nPerBus = -1;
        int col_halfTour_nSocial = -1;
        int col_halfTour_nEscort = -1;
        int col_halfTour_nSchEsc = -1;
        int col_halfTour_nWork = -1;
        int col_halfTour_nShop = -1;
        int col_halfTour_nSchool = -1;
        int col_halfTour_nUniver = -1;

        public TourModeChoiceLogsumWorkBased(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase) : base(monteCarlo, modelComponentBase) {
            IsWorkBased = true;
        }

        ///<summary>
        /// Instantiates "Tour Mode Choice Logsum - Work Based" Model Component
        /// </summary>
        protected override void PrepareModel() {
            // Household, pass, person and tour offsets are resolved by column name, so renaming an
            // input column breaks the lookup here rather than later.
            col_hhBase_homeZoneId = HouseholdBaseData.GetDataOffset("hhzon");
            col_hhPass_hwyPass = HouseholdPassData.GetDataOffset("mnPass");
            col_hhPass_transPass = HouseholdPassData.GetDataOffset("transPass");
            col_persons_ptypeDAP = DataReferences["Persons"].GetDataOffset("ptypeDAP");
            DerivedDurableValuesMap = DurableValueMaps[DerivedDurableValues.Name];
            ConstantsDurableValuesMap = DurableValueMaps["Constants"];
            col_derivedDurables_ageGt35 = DerivedDurableValues.GetDataOffset("ageGt35");
            col_derivedDurables_isPerBusTour = DerivedDurableValues.GetDataOffset("isPerBusTour");
            col_derivedDurables_isWorkTour = DerivedDurableValues.GetDataOffset("isWorkTour");
            col_derivedDurables_isMealTour = DerivedDurableValues.GetDataOffset("isMealTour");
            col_derivedDurables_xStopsHt12 = DerivedDurableValues.GetDataOffset("xStopsHt12");
            col_tour_tourPurp = DataReferences["Tours"].GetDataOffset("tourPurp");
            col_tour_parentMode = DataReferences["Tours"].GetDataOffset("parentMode");
            col_tour_origZoneId = DataReferences["Tours"].GetDataOffset("origZoneId");
            col_tours_arrival = DataReferences["Tours"].GetDataOffset("arrival");
            col_tours_departure = DataReferences["Tours"].GetDataOffset("departure");
            // The half-tour offsets are taken from HalfTour1 only but are also used to index
            // HalfTour2's row, so both references must share one column layout.
            col_halfTour_nMeal = DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_halfTour_nPerBus = DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_halfTour_nSocial = DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_halfTour_nEscort = DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_halfTour_nSchEsc = DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_halfTour_nWork = DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_halfTour_nShop = DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_halfTour_nSchool = DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_halfTour_nUniver = DataReferences["HalfTour1"].GetDataOffset("nUniver");
            // Exactly one row is allocated per reference because the component holds a single tour
            // at a time and every read goes through FirstRow or AllData[0].
            Persons.AllocateDataRows(1);
            HouseholdBaseData.AllocateDataRows(1);
            HouseholdPassData.AllocateDataRows(1);
            Tours.AllocateDataRows(1);
            (DataReferences["HalfTour1"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["HalfTour2"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["DerivedDurableValues"] as MemoryDataReference<int>).AllocateDataRows(1);	
        }

        ///<summary>
        /// Returns the origin zone for the current tour
        /// </summary>
        ///<returns>
        /// Returns the origin zone for the current tour.
        /// </returns>
        protected override int GetCurrentOriginZone() {
            // The tour row is stored as doubles, so the zone id is converted to an int on read.
            double[] tour = Tours.FirstRow();
            int originZone = tour.GetInt(col_tour_origZoneId);
            return originZone;
        }

        // Addition for Delegate Interface --- processes transient values, and copies to frame work Value arrary.
        ///<summary>
        /// Copies data from Data References into remaining of DurableValues, TransientValues, and Tours arrays.
        /// </summary>
        /// <returns>
        /// Returns true if DurableValues should be recalculated.
        /// </returns>
        protected override bool CopyDataToValueArrays() {
            // Uses |= rather than ||, so every map is still copied after one copy reports true,
            // and the result is true if any durable copy did.
            bool returnValue = false;
            foreach (string dataReferenceName in DurableValueMaps.Keys) {
                IDataReference d = DataReferences[dataReferenceName];
                // A name whose reference is null is skipped, and its durable values are neither
                // copied nor counted toward the result.
                if (d != null) {
                    foreach (ArrayToArrayMap arrayToArrayMap in DurableValueMaps[dataReferenceName]) {
                        returnValue |= utils.CopyArrayRange(d.AllData[0] as IList, DurableValues, arrayToArrayMap);
                    }
                }
            }
            // Transient copies ignore the CopyArrayRange result, so a change in transient data
            // alone never makes the method return true.
            foreach (string dataReferenceName in TransientValueMaps.Keys) {			   
                IDataReference d = DataReferences[dataReferenceName];
                if (d != null) {
                    foreach (ArrayToArrayMap arrayToArrayMap in TransientValueMaps[dataReferenceName]) {
                        utils.CopyArrayRange(d.AllData[0] as IList, TransientValues, arrayToArrayMap);
                    }
                }
            }
            return returnValue;
        }

        ///<summary>
        /// Computes additional exogenous data to populate the DerivedDurableValues MemoryDataReference
        /// </summary>
        protected override void DoDerivedDurableValueCalculations(int unusedOriginZone) {
            // The origin-zone argument is not read; every input comes from row 0 of the person,
            // derived-durables, tour and half-tour references.
            int[] person = Persons.FirstRow();
            int[] deriveddurableval = DerivedDurableValues.FirstRow();
            double[] tour = Tours.FirstRow();  
            IList halftour1 = (DataReferences["HalfTour1"].AllData[0] as IList);
            IList halftour2 = (DataReferences["HalfTour2"].AllData[0] as IList);   

            // Half-tour rows are read as an untyped IList, so each count goes through
            // Convert.ToInt32 before it can be summed.
            int htr1_nMeal = Convert.ToInt32(halftour1[col_halfTour_nMeal]);
            int htr1_nPerBus = Convert.ToInt32(halftour1[col_halfTour_nPerBus]);
            int htr1_nSocial = Convert.ToInt32(halftour1[col_halfTour_nSocial]);
            int htr1_nEscort = Convert.ToInt32(halftour1[col_halfTour_nEscort]);
            int htr1_nSchEsc = Convert.ToInt32(halftour1[col_halfTour_nSchEsc]);
            int htr1_nWork = Convert.ToInt32(halftour1[col_halfTour_nWork]);
            int htr1_nShop = Convert.ToInt32(halftour1[col_halfTour_nShop]);
            int htr1_nSchool = Convert.ToInt32(halftour1[col_halfTour_nSchool]);
            int htr1_nUniver = Convert.ToInt32(halftour1[col_halfTour_nUniver]);

            int htr2_nMeal = Convert.ToInt32(halftour2[col_halfTour_nMeal]);
            int htr2_nPerBus = Convert.ToInt32(halftour2[col_halfTour_nPerBus]);
            int htr2_nSocial = Convert.ToInt32(halftour2[col_halfTour_nSocial]);
            int htr2_nEscort = Convert.ToInt32(halftour2[col_halfTour_nEscort]);
            int htr2_nSchEsc = Convert.ToInt32(halftour2[col_halfTour_nSchEsc]);
            int htr2_nWork = Convert.ToInt32(halftour2[col_halfTour_nWork]);
            int htr2_nShop = Convert.ToInt32(halftour2[col_halfTour_nShop]);
            int htr2_nSchool = Convert.ToInt32(halftour2[col_halfTour_nSchool]);
            int htr2_nUniver = Convert.ToInt32(halftour2[col_halfTour_nUniver]);
		
            // A half tour's stop total is the sum of its nine purpose counts, for example 1 meal
            // plus 2 shop stops gives 3.
            int htr1_nStops = htr1_nMeal + htr1_nPerBus + htr1_nSocial + htr1_nEscort 
                + htr1_nSchEsc + htr1_nWork + htr1_nShop + htr1_nSchool + htr1_nUniver;
            int htr2_nStops = htr2_nMeal + htr2_nPerBus + htr2_nSocial + htr2_nEscort 
                + htr2_nSchEsc + htr2_nWork + htr2_nShop + htr2_nSchool + htr2_nUniver;
													
            int ptypeDap = person[col_persons_ptypeDAP];
            AgeTypeEnum age = ((AgeTypeEnum) person[col_persons_age]);
            OutingPurposes purp = (OutingPurposes) tour[col_tour_tourPurp];
            int arrPeriod = Convert.ToInt32(tour[col_tours_arrival]);
            int modeIndex = (int) tour[col_tour_parentMode];
		
            // The flag is 1 for any age category after Between25And34 in enum order and 0 for that
            // category and all earlier ones.
            deriveddurableval[col_derivedDurables_ageGt35] = age > AgeTypeEnum.Between25And34 ? 1 : 0; 
            // Purpose is tested bitwise as a flags value, so a combined purpose can set the
            // personal business, work and meal flags together.
            deriveddurableval[col_derivedDurables_isPerBusTour] = (purp & OutingPurposes.PersonalBusiness) != 0 ? 1 : 0;         
            deriveddurableval[col_derivedDurables_isWorkTour] = (purp & OutingPurposes.Work) != 0 ? 1 : 0;
            deriveddurableval[col_derivedDurables_isMealTour] = (purp & OutingPurposes.Meal) != 0 ? 1 : 0;			 
            // Set to 1 when the two half tours have any stops between them: 0 and 2 stops gives 1,
            // while 0 and 0 gives 0.
            deriveddurableval[col_derivedDurables_xStopsHt12] = htr1_nStops + htr2_nStops > 0 ? 1 : 0;			
        }

        ///<summary>
        /// Imposes location independent eligibility constraints for TourModel and IndModel models. 
        /// </summary>
        ///<param name="alternatives">Alternatives</param>
        ///<returns>
        /// Returns if first alternative is chosen, then an alternarive was eliminated and logsums will not be calculated.
        /// </returns>
        protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives) {
            // Any result from the base class other than None is returned at once, and the
            // drive-alone check below is then skipped.
            TourMode noAlternativeChosen = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (noAlternativeChosen != TourMode.None) {
                return noAlternativeChosen;
            }
            double[] tour = Tours.FirstRow();                 
            var purpose = (OutingPurposes) tour[col_tour_tourPurp];                  
            // Drive alone stays eligible unless the purpose is an escort purpose other than
            // SchoolEscort, and &= keeps any ineligibility the base class already set.
            alternatives[DAIndex].IsEligible &= (!purpose.IsEscort() || (purpose == OutingPurposes.SchoolEscort));
            return noAlternativeChosen;
        }

        /// <summary>
        /// Both periods are passed through as the raw double values stored in the tour row.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod) {
            double[] tour = Tours.FirstRow();
            arrivalPeriod = tour[col_tours_arrival];
            departurePeriod = tour[col_tours_departure];
        }

        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass) {
            IList hhpass = HouseholdPassData.FirstRow();
            // Each pass counts as owned only when its stored value is exactly 1, so 0 or 2 both
            // give false.
            hasTransponder = hhpass.GetInt(col_hhPass_hwyPass) == 1;
            hasTransitPass = hhpass.GetInt(col_hhPass_transPass) == 1;
        }

        protected override double DeriveValue(string name, TourMode tourMode, int location, int originZone, TimeSlot arrivalPeriod, TimeSlot departurePeriod, bool hasTransponder, bool hasTransitPass) {
            // Starts as NaN, but each case below either assigns a value or throws.
            double value = double.NaN;
            switch (name) {
                case "RT Cost":
                    value = DeriveRTCost(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "Gen Time":
                    value = DeriveGenTime(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "RT Distance":
                    value = DeriveRTDistance(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "mix_dens destination":
                    value = DeriveMixedUseDensityDest(location);
                    break;
                case "total employment density dest":
                    value = DeriveEmplomentDensityDest(location);
                    break;
                default:
                    // Any name other than the five listed stops the calculation with an
                    // ArgumentException.
                    throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
            }

            return value;
        }
    }
}
