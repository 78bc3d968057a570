/*
 * Time-of-day submodel for school and university tours that scores candidate arrival and departure
 * periods with alternative-specific terms. PrepareSubmodel must run first: it looks up every
 * column offset and builds the one-row alternative-specific table that helperAlternative scores
 * from. DoDerivedValueCalculations then fills the derived flags of the current tour and sets
 * purpose and ctype, which the scoring methods and GetChildType read afterwards. Each scored
 * arrival and departure pair clears and refills the durable values, marks them for recalculation
 * and returns the durable utility part.
 */
using ModelComponent.Extensions;
using ModelFramework;
using ModelFramework.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
namespace ModelComponent {
    using DataColumn = System.Int32;

    public class TourTimeOfDaySubmodelSchoolUniversity : TourTimeOfDaySubmodel {

        /// <summary>
        /// Single reusable alternative for scoring, built in PrepareSubmodel over altSpecificData
        /// and recalcFlag.
        /// </summary>
        private Alternative
            helperAlternative;

        private IDataReference
            AlternativeSpecificValues;

        /// <summary>
        /// The one row of alternative-specific values; PrepareSubmodel makes it the only row of
        /// AlternativeSpecificValues.AllData and also hands it to helperAlternative.
        /// </summary>
        private double[] altSpecificData;
        /// <summary>
        /// Five offsets each, where index n - 1 belongs to child type n.
        /// </summary>
        private int[]
            col_asv_siblingArrPeriod,
            col_asv_siblingDepPeriod,
            col_asv_childArrPeriod,
            col_asv_childDepPeriod;

        /// <summary>
        /// Purpose of the current tour, set in DoDerivedValueCalculations and read when scoring to
        /// choose sibling or child terms.
        /// </summary>
        private OutingPurposes purpose;

        private DataColumn
            tour_personIdIdx,
            tour_personTypeIdx,
            tour_purposeIdx,
            tour_ctype1Idx,
            tour_ctype2Idx,
            tour_ctype3Idx,
            tour_ctype4Idx,
            tour_ctype5Idx,
            tour_destZoneIdIdx,
            tour_homeZoneIdIdx,
            tour_tourCountIdx,
            tour_maleIdx,
            tour_hhinc5sIdx,
            tour_hhC1tourIdx,
            tour_hhC2tourIdx,
            tour_hhC3tourIdx,
            tour_hhC4tourIdx,
            tour_hhC5tourIdx,
            tour_hhChildSahIdx,
            tour_ageIdx,
            tour_hhchild2,
            tour_hhchild3,

            col_derived_unipurpose,
            col_derived_schoolpurpose,
            col_derived_isftw,
            col_derived_isptw,
            col_derived_isas,
            col_derived_xC123_SAH,
            col_derived_male,
            col_derived_agelt35,
            col_derived_multiTour,
            col_derived_child2,

            col_asv_arrPartUse,
            col_asv_depPartUse;

        /// <summary>
        /// Shared with helperAlternative and set to true after the durable values change, before
        /// the utility is calculated.
        /// </summary>
        private RecalculationFlag recalcFlag = new RecalculationFlag();
        /// <summary>
        /// Child type of the current tour; -1 until DoDerivedValueCalculations first runs.
        /// </summary>
        private int ctype = -1;

        public TourTimeOfDaySubmodelSchoolUniversity(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
            : base(monteCarlo, cBase) {
            // Arrival window is intervals 7 to 12, six periods, so tourDepOffset is 12 - 7 + 1 =
            // 6; departures use intervals 23 to 29.
            this.tourArr1stInterval = 7;
            this.tourArrLastInterval = 12;
            this.tourDepOffset = tourArrLastInterval - tourArr1stInterval + 1;
            this.tourDep1stInterval = 23;
            this.tourDepLastInterval = 29;
        }

        protected override void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences) {

            // The table's only row is the altSpecificData array itself, so values written into
            // that array are what the table holds.
            AlternativeSpecificValues = DataReferences["AlternativeSpecificValues"];
            altSpecificData = new double[AlternativeSpecificValues.GetRowLength()];
            AlternativeSpecificValues.AllData = new double[1][] { altSpecificData };

            // Uses the first set of derived-value coefficients, with empty arrays in the other
            // data slots.
            this.helperAlternative = new Alternative(
                0,
                0,
                altSpecificData,
                new double[0],
                this.ComponentBase.derivedValueCoeffs[0],
                new double[0],
                recalcFlag
                );

            tour_personIdIdx = Tour.GetDataOffset("personId");
            tour_purposeIdx = Tour.GetDataOffset("tourPurp");

            tour_personTypeIdx = Tour.GetDataOffset("personType");

            tour_ctype1Idx = Tour.GetDataOffset("cType1");
            tour_ctype2Idx = Tour.GetDataOffset("cType2");
            tour_ctype3Idx = Tour.GetDataOffset("cType3");
            tour_ctype4Idx = Tour.GetDataOffset("cType4");
            tour_ctype5Idx = Tour.GetDataOffset("cType5");
            tour_destZoneIdIdx = Tour.GetDataOffset("destZoneId");
            tour_homeZoneIdIdx = Tour.GetDataOffset("homeZoneId");
            tour_tourCountIdx = Tour.GetDataOffset("tourCount");
            tour_ageIdx = Tour.GetDataOffset("age");
            tour_maleIdx = Tour.GetDataOffset("male");
            tour_hhinc5sIdx = Tour.GetDataOffset("hhinc5s");
            tour_hhC1tourIdx = Tour.GetDataOffset("hhC1tour");
            tour_hhC2tourIdx = Tour.GetDataOffset("hhC2tour");
            tour_hhC3tourIdx = Tour.GetDataOffset("hhC3tour");
            tour_hhC4tourIdx = Tour.GetDataOffset("hhC4tour");
            tour_hhC5tourIdx = Tour.GetDataOffset("hhC5tour");
            tour_hhChildSahIdx = Tour.GetDataOffset("hhChildSah");
            tour_hhchild2 = Tour.GetDataOffset("hchild2");
            tour_hhchild3 = Tour.GetDataOffset("hchild3");

            col_derived_unipurpose = DerivedTour.GetDataOffset("unipurpose");
            col_derived_schoolpurpose = DerivedTour.GetDataOffset("schoolpurpose");
            col_derived_isftw = DerivedTour.GetDataOffset("isftw");
            col_derived_isptw = DerivedTour.GetDataOffset("isptw");
            col_derived_isas = DerivedTour.GetDataOffset("isas");
            col_derived_xC123_SAH = DerivedTour.GetDataOffset("xC123_SAH");
            col_derived_male = DerivedTour.GetDataOffset("male");
            col_derived_agelt35 = DerivedTour.GetDataOffset("agelt35");
            col_derived_multiTour = DerivedTour.GetDataOffset("multiTour");
            col_derived_child2 = DerivedTour.GetDataOffset("child2");

            col_asv_arrPartUse = AlternativeSpecificValues.GetDataOffset("arrPartUse");
            col_asv_depPartUse = AlternativeSpecificValues.GetDataOffset("depPartUse");
            col_asv_siblingArrPeriod = new int[5];
            col_asv_siblingDepPeriod = new int[5];
            // Sibling column names carry a +n suffix and child column names do not; index n - 1
            // holds child type n.
            col_asv_siblingArrPeriod[0] = AlternativeSpecificValues.GetDataOffset("siblingArrPeriod1+1");
            col_asv_siblingArrPeriod[1] = AlternativeSpecificValues.GetDataOffset("siblingArrPeriod2+2");
            col_asv_siblingArrPeriod[2] = AlternativeSpecificValues.GetDataOffset("siblingArrPeriod3+3");
            col_asv_siblingArrPeriod[3] = AlternativeSpecificValues.GetDataOffset("siblingArrPeriod4+4");
            col_asv_siblingArrPeriod[4] = AlternativeSpecificValues.GetDataOffset("siblingArrPeriod5+5");
            col_asv_siblingDepPeriod[0] = AlternativeSpecificValues.GetDataOffset("siblingDepPeriod1+1");
            col_asv_siblingDepPeriod[1] = AlternativeSpecificValues.GetDataOffset("siblingDepPeriod2+2");
            col_asv_siblingDepPeriod[2] = AlternativeSpecificValues.GetDataOffset("siblingDepPeriod3+3");
            col_asv_siblingDepPeriod[3] = AlternativeSpecificValues.GetDataOffset("siblingDepPeriod4+4");
            col_asv_siblingDepPeriod[4] = AlternativeSpecificValues.GetDataOffset("siblingDepPeriod5+5");
            col_asv_childArrPeriod = new int[5];
            col_asv_childDepPeriod = new int[5];
            col_asv_childArrPeriod[0] = AlternativeSpecificValues.GetDataOffset("childArrPeriod1");
            col_asv_childArrPeriod[1] = AlternativeSpecificValues.GetDataOffset("childArrPeriod2");
            col_asv_childArrPeriod[2] = AlternativeSpecificValues.GetDataOffset("childArrPeriod3");
            col_asv_childArrPeriod[3] = AlternativeSpecificValues.GetDataOffset("childArrPeriod4");
            col_asv_childArrPeriod[4] = AlternativeSpecificValues.GetDataOffset("childArrPeriod5");
            col_asv_childDepPeriod[0] = AlternativeSpecificValues.GetDataOffset("childDepPeriod1");
            col_asv_childDepPeriod[1] = AlternativeSpecificValues.GetDataOffset("childDepPeriod2");
            col_asv_childDepPeriod[2] = AlternativeSpecificValues.GetDataOffset("childDepPeriod3");
            col_asv_childDepPeriod[3] = AlternativeSpecificValues.GetDataOffset("childDepPeriod4");
            col_asv_childDepPeriod[4] = AlternativeSpecificValues.GetDataOffset("childDepPeriod5");
        }

        /// <summary>
        /// Holds the single person id read from the current tour row.
        /// </summary>
        public override List<int> GetTourPersonIdList() {
            return new List<int>() { Convert.ToInt32(tourData[tour_personIdIdx]) };

        }

        public override void GetOriginAndDestinationZones(out int origin, out int destination) {
            // Origin is the tour's homeZoneId and destination its destZoneId.
            origin = Convert.ToInt32(tourData[tour_homeZoneIdIdx]);
            destination = Convert.ToInt32(tourData[tour_destZoneIdIdx]);
        }

        public override void DoDerivedValueCalculations() {
            // Purpose, person type and tour count come from the first row of Tour.AllData only.
            var tourRecord = Tour.AllData[0] as IList;
            purpose = (OutingPurposes)tourRecord[tour_purposeIdx];
            var personType = (PersonType)tourRecord[tour_personTypeIdx];
            int tourCount = Convert.ToInt32(tourRecord[tour_tourCountIdx]);

            derivedTourData[col_derived_unipurpose] =
                        (purpose == OutingPurposes.University) ? 1 : 0;
            derivedTourData[col_derived_schoolpurpose] =
                        (purpose == OutingPurposes.School) ? 1 : 0;
            derivedTourData[col_derived_isftw] = (personType == PersonType.FullTimeWorker) ? 1 : 0;
            derivedTourData[col_derived_isptw] = (personType == PersonType.PartTimeWorker) ? 1 : 0;
            derivedTourData[col_derived_isas] = (personType == PersonType.AdultStudent) ? 1 : 0;
            derivedTourData[col_derived_child2] = (personType == PersonType.Child2) ? 1 : 0;
            derivedTourData[col_derived_xC123_SAH] = Convert.ToInt32(tourRecord[tour_hhChildSahIdx]) > 0 ? 1 : 0;
            // male is 1 only for an exact 1; multiTour is 0 only when tourCount is exactly 1, so 0
            // and 2 both give 1; agelt35 is 1 for age values of 6 or less.
            derivedTourData[col_derived_male] = (tourData[tour_maleIdx] == 1) ? 1 : 0;
            derivedTourData[col_derived_multiTour] = (tourCount == 1) ? 0 : 1;
            derivedTourData[col_derived_agelt35] = (tourData[tour_ageIdx] > 6) ? 0 : 1;

            bool child2 = (personType == PersonType.Child2);
            bool mul_child2_gt1 = tourData[tour_hhchild2] > 1;
            bool mul_child3_gt0 =  tourData[tour_hhchild3] >= 1;

            // cType
            bool ctype1 = Convert.ToInt16(tourRecord[tour_ctype1Idx]) != 0 ? true : false;
            bool ctype2 = Convert.ToInt16(tourRecord[tour_ctype2Idx]) != 0 ? true : false;
            bool ctype3 = Convert.ToInt16(tourRecord[tour_ctype3Idx]) != 0 ? true : false;
            bool ctype4 = Convert.ToInt16(tourRecord[tour_ctype4Idx]) != 0 ? true : false;
            bool ctype5 = Convert.ToInt16(tourRecord[tour_ctype5Idx]) != 0 ? true : false;

            // Sums each set flag times its position: only cType3 set gives 3, none set gives 0,
            // cType2 and cType3 together give 5; scoring and GetChildType use this sum.
            ctype = (Convert.ToInt16(ctype1)) + (Convert.ToInt16(ctype2) * 2) + (Convert.ToInt16(ctype3) * 3) + (Convert.ToInt16(ctype4) * 4) + (Convert.ToInt16(ctype5) * 5);

            // multichild flags
            tourTypeFlagsData[0] = (child2 && mul_child2_gt1) ? 1 : 0;
            tourTypeFlagsData[1] = (child2 && !mul_child2_gt1 && mul_child3_gt0) ? 1 : 0;
        }

        /// <summary>
        /// Scores through the shared helperAlternative field.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure,
            PersonTourDaySlots personTourDaySlots) {
            return DoAlternativeSpecificCalculations(arrival, departure, personTourDaySlots, helperAlternative);
        }

        protected override double DoAlternativeSpecificCalculations(int arrival, int departure,
            PersonTourDaySlots personTourDaySlots, Alternative helperAlternative) {
            // Values from the previous pair are cleared first, so only flags set for this arrival
            // and departure remain.
            double[] durableValues = helperAlternative.DurableValues;
            Array.Clear(durableValues, 0, durableValues.Length);

            // School tours set only the sibling columns of their own child type, indexing with
            // ctype - 1, so ctype must be 1 to 5 here; with ctype 2, row 1 of ChildTODPeriods is
            // checked.
            if (purpose == OutingPurposes.School) {
                if (ChildTODPeriods[ctype - 1, arrival])
                    durableValues[col_asv_siblingArrPeriod[ctype - 1]] = 1;
                // Departure flags are read from the same row 48 columns further on, e.g. departure
                // 25 checks column 73.
                if (ChildTODPeriods[ctype - 1, departure + 48])
                    durableValues[col_asv_siblingDepPeriod[ctype - 1]] = 1;
            } else {
                // Any other purpose, which among the handled ones means University, checks all
                // five child types and sets each one's child columns.
                for (int i = 1; i < 6; i++) {
                    if (ChildTODPeriods[i - 1, arrival])
                        durableValues[col_asv_childArrPeriod[i - 1]] = 1;
                    if (ChildTODPeriods[i - 1, departure + 48])
                        durableValues[col_asv_childDepPeriod[i - 1]] = 1;
                }
            }

            PersonTourDaySlots ptdCopy = new PersonTourDaySlots(personTourDaySlots);
            ptdCopy.AddTour(arrival, departure);

            // Both part-use flags test the slots as passed in, before this tour is added:
            // arrPartUse asks whether the arrival slot is free but partly used by a departure, and
            // depPartUse the reverse for the departure slot.
            durableValues[col_asv_arrPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForDeparture(arrival) ? 1
                                                    : 0;
            durableValues[col_asv_depPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForArrival(departure) ? 1
                                                    : 0;
            // Set after every durable value is written and before the utility is calculated.
            recalcFlag.NeedsRecalculation = true;

            return helperAlternative.CalculateDurableUtilityPart();
        }

        public override List<OutingPurposes> GetListOfHandledOutingPurposes() {
            // Lists School and University only.
            return new List<OutingPurposes>() { OutingPurposes.School, OutingPurposes.University };
        }

        public override int GetChildType() {
            // Returns ctype from the last DoDerivedValueCalculations call, or -1 before any call.
            return ctype;
        }
    }
}
