/*
 * Scores time-of-day alternatives for fully joint tours, where several household members travel
 * together. PrepareSubmodel must run first: it finds the column offsets and ties one reusable row
 * buffer to both the alternative-specific data reference and a helper Alternative. For each tour,
 * PreprocessNewTour loads the link-table rows for the tour's home zone and keeps them until the
 * zone changes. GetTourPersonIdList and DoDerivedValueCalculations then pick the tour's members
 * from those rows. The tour must be preprocessed first, because the member list is null until a
 * zone has been loaded. DoAlternativeSpecificCalculations refills the shared buffer for each
 * arrival/departure pair and returns the utility part computed from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelComponent.Extensions;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent {
    public class TourTimeOfDaySubmodelFullyJoint : TourTimeOfDaySubmodel, IDisposable {
        /// <summary>
        /// Default alternative for the three-argument overload; its durable values are the
        /// altSpecificData buffer and it shares recalcFlag with this class.
        /// </summary>
        Alternative helperAlternative;
        
        IDataReference AlternativeSpecificValues;
        DbfDataReference FullyJointTourLinkTable;
        DbfDataChunker linkTableDataChunker;
        /// <summary>
        /// Link-table rows whose homeZoneId equals currentZone; null until the first zone is loaded
        /// in PreprocessNewTour.
        /// </summary>
        List<IList> fullyJointTourPersonsInCurrentZone;

        /// <summary>
        /// Single row buffer, shared as AlternativeSpecificValues.AllData[0] and as
        /// helperAlternative's durable values, so every write here is visible through both.
        /// </summary>
        double[] altSpecificData;

        int col_tour_person1Id, col_tour_tourId, col_tour_tourPurp, col_tour_hhId, col_tour_homeZoneId, col_tour_hhinc5s, col_tour_destZoneId;
        int col_link_persTourId, col_link_tourId, col_link_personId, col_link_homeZoneId, col_link_ptype2, col_link_female, col_link_xC123_SAH;
        int col_derived_xFtwOnTour, col_derived_xPtwOnTour, col_derived_xStudOnTour, col_derived_xSenOnTour, col_derived_xNwaOnTour,
            col_derived_xFemaleOnTour, col_derived_xC1OnTour, col_derived_xC2OnTour, col_derived_xC123SAH, col_derived_noChildrenOnTour,
            col_derived_noAdultsOnTour, col_derived_groupSize3, col_derived_groupSizeGt4, col_derived_mealTour, col_derived_shopTour,
            col_derived_perBusTour, col_derived_socRecTour, col_derived_onlyFemaleOnTour, col_derived_onlyMaleOnTour;
        int col_asv_sRecDurationGt3Hr, col_asv_sRecLeaveAfter5, col_asv_arrPartUse, col_asv_depPartUse, col_asv_mealDur30, col_asv_mealDur1h, col_asv_mealDur90, col_asv_mealDur2h,
            col_asv_shopDur30, col_asv_shopDur1h, col_asv_shopDur90, col_asv_shopDur2h, col_asv_shopDurationGt3Hr, col_asv_mealLeaveAfter5, col_asv_pBusDur30, col_asv_pBusDur1h,
            col_asv_pBusDur90, col_asv_pBusDur2h;
        
        /// <summary>
        /// Starts at -1 so that the first tour loads its zone, as long as no home zone id is -1.
        /// </summary>
        int currentZone = -1;

        /// <summary>
        /// Shared with helperAlternative and set to true each time the buffer is refilled.
        /// </summary>
        RecalculationFlag recalcFlag = new RecalculationFlag();

        /// <summary>
        /// Arrival intervals run from 7 to 12 and departure intervals from 23 to 26; tourDepOffset
        /// becomes 12 - 7 + 1 = 6, the number of arrival intervals.
        /// </summary>
        public TourTimeOfDaySubmodelFullyJoint(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
            : base(monteCarlo, cBase) {
            // Values specific to this tour type
            // Set them in the constructor
            tourArr1stInterval = 7;
            tourArrLastInterval = 12;
            tourDepOffset = tourArrLastInterval - tourArr1stInterval + 1;
            tourDep1stInterval = 23;
            tourDepLastInterval = 26;
        }

        /// <summary>
        /// Reads the data references and column offsets that every later call uses, so it must run
        /// before any tour is processed.
        /// </summary>
        protected override void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences) {
            AlternativeSpecificValues = DataReferences["AlternativeSpecificValues"];
            // One-row jagged array wrapping the buffer, so the data reference sees the buffer as
            // its only row.
            double[][] temp = new double[1][];
            altSpecificData = new double[AlternativeSpecificValues.GetRowLength()];
            temp[0] = altSpecificData;

            AlternativeSpecificValues.AllData = temp;
            // Uses only the first set of derived-value coefficients and passes empty arrays for
            // the other value sets.
            helperAlternative = new Alternative(0, 0, altSpecificData, new double[] { }, ComponentBase.derivedValueCoeffs[0], new double[] { }, recalcFlag);

            FullyJointTourLinkTable = DataReferences["FullyJointTourLinkTable"] as DbfDataReference;
            // Chunker keyed on the link table's homeZoneId column; GetMatchingChunk returns the
            // rows for a single zone.
            linkTableDataChunker = new DbfDataChunker(FullyJointTourLinkTable, FullyJointTourLinkTable.GetDataOffset("homeZoneId"));

            col_tour_person1Id = Tour.GetDataOffset("person1Id");
            col_tour_tourId = Tour.GetDataOffset("tourId");
            col_tour_tourPurp = Tour.GetDataOffset("tourPurp");
            col_tour_hhId = Tour.GetDataOffset("hhId");
            col_tour_homeZoneId = Tour.GetDataOffset("homeZoneId");
            col_tour_hhinc5s = Tour.GetDataOffset("hhinc5s");
            col_tour_destZoneId = Tour.GetDataOffset("destZoneId");

            col_link_persTourId = FullyJointTourLinkTable.GetDataOffset("persTourId");
            col_link_tourId = FullyJointTourLinkTable.GetDataOffset("tourId");
            col_link_personId = FullyJointTourLinkTable.GetDataOffset("personId");
            col_link_homeZoneId = FullyJointTourLinkTable.GetDataOffset("homeZoneId");
            // The person type is read from the column named ptypeDAP.
            col_link_ptype2 = FullyJointTourLinkTable.GetDataOffset("ptypeDAP");
            col_link_female = FullyJointTourLinkTable.GetDataOffset("female");
            col_link_xC123_SAH = FullyJointTourLinkTable.GetDataOffset("xC123_SAH");


            col_derived_xFtwOnTour = DerivedTour.GetDataOffset("xFtwOnTour");
            col_derived_xPtwOnTour = DerivedTour.GetDataOffset("xPtwOnTour");
            col_derived_xStudOnTour = DerivedTour.GetDataOffset("xStudOnTour");
            col_derived_xSenOnTour = DerivedTour.GetDataOffset("xSenOnTour");
            col_derived_xNwaOnTour = DerivedTour.GetDataOffset("xNwaOnTour");
            col_derived_xFemaleOnTour = DerivedTour.GetDataOffset("xFemaleOnTour");
            col_derived_xC1OnTour = DerivedTour.GetDataOffset("xC1OnTour");
            col_derived_xC2OnTour = DerivedTour.GetDataOffset("xC2OnTour");
            col_derived_xC123SAH = DerivedTour.GetDataOffset("xC123SAH");
            col_derived_noChildrenOnTour = DerivedTour.GetDataOffset("noChildrenOnTour");
            col_derived_noAdultsOnTour = DerivedTour.GetDataOffset("noAdultsOnTour");
            col_derived_groupSize3 = DerivedTour.GetDataOffset("groupSize3");
            col_derived_groupSizeGt4 = DerivedTour.GetDataOffset("groupSizeGt4");
            col_derived_mealTour = DerivedTour.GetDataOffset("mealTour");
            col_derived_shopTour = DerivedTour.GetDataOffset("shopTour");
            col_derived_perBusTour = DerivedTour.GetDataOffset("perBusTour");
            col_derived_socRecTour = DerivedTour.GetDataOffset("socRecTour");
            col_derived_onlyFemaleOnTour = DerivedTour.GetDataOffset("onlyFemaleOnTour");
            col_derived_onlyMaleOnTour = DerivedTour.GetDataOffset("onlyMaleOnTour");
            // The flag columns here are set when the duration is strictly more than three hours,
            // as computed in DoAlternativeSpecificCalculations.
            col_asv_sRecDurationGt3Hr = AlternativeSpecificValues.GetDataOffset("sRecDuration3HrPlus");
            col_asv_sRecLeaveAfter5 = AlternativeSpecificValues.GetDataOffset("sRecLeaveAfter5");
            col_asv_arrPartUse = AlternativeSpecificValues.GetDataOffset("arrPartUse");
            col_asv_depPartUse = AlternativeSpecificValues.GetDataOffset("depPartUse");
            col_asv_mealDur30 = AlternativeSpecificValues.GetDataOffset("mealDur30");
            col_asv_mealDur1h = AlternativeSpecificValues.GetDataOffset("mealDur1h");
            col_asv_mealDur90 = AlternativeSpecificValues.GetDataOffset("mealDur90");
            col_asv_mealDur2h = AlternativeSpecificValues.GetDataOffset("mealDur2h");
            col_asv_shopDur30 = AlternativeSpecificValues.GetDataOffset("shopDur30");
            col_asv_shopDur1h = AlternativeSpecificValues.GetDataOffset("shopDur1h");
            col_asv_shopDur90 = AlternativeSpecificValues.GetDataOffset("shopDur90");
            col_asv_shopDur2h = AlternativeSpecificValues.GetDataOffset("shopDur2h");
            col_asv_shopDurationGt3Hr = AlternativeSpecificValues.GetDataOffset("shopDuration3HrPlus");
            col_asv_mealLeaveAfter5 = AlternativeSpecificValues.GetDataOffset("mealLeaveAfter5");
            col_asv_pBusDur30 = AlternativeSpecificValues.GetDataOffset("pBusDur30");
            col_asv_pBusDur1h = AlternativeSpecificValues.GetDataOffset("pBusDur1h");
            col_asv_pBusDur90 = AlternativeSpecificValues.GetDataOffset("pBusDur90");
            col_asv_pBusDur2h = AlternativeSpecificValues.GetDataOffset("pBusDur2h");
        }

        /// <summary>
        /// Replaces the cached member rows with the chunk for zoneId and records that zone, so the
        /// next tour from the same zone skips the lookup.
        /// </summary>
        void SetCurrentZonePersonData(int zoneId) {
            fullyJointTourPersonsInCurrentZone = linkTableDataChunker.GetMatchingChunk(zoneId);
            currentZone = zoneId;
        }

        /// <summary>
        /// A member row matches the tour when its persTourId equals the tour's person1Id and its
        /// tourId equals the tour's tourId. If nothing matches, the result is an empty list, and
        /// ids keep link-table order.
        /// </summary>
        public override List<int> GetTourPersonIdList() {
            List<int> personIds = new List<int>();

            int tourPK1 = tourData[col_tour_person1Id];
            int tourPK2 = tourData[col_tour_tourId];

            // Only the rows of the current zone are searched, so the tour must already have been
            // preprocessed.
            List<IList> members = fullyJointTourPersonsInCurrentZone.FindAll(
                x => Convert.ToInt32(x[col_link_persTourId]) == tourPK1 && Convert.ToInt32(x[col_link_tourId]) == tourPK2
            );
            
            foreach (IList member in members) {
                personIds.Add(Convert.ToInt32(member[col_link_personId]));
            }

            return personIds;
        }

        /// <summary>
        /// Origin is the home zone, and destination is the tour's own destZoneId.
        /// </summary>
        public override void GetOriginAndDestinationZones(out int origin, out int destination) {
            origin = Convert.ToInt32(tourData[col_tour_homeZoneId]);
            destination = Convert.ToInt32(tourData[col_tour_destZoneId]);
        }

        /// <summary>
        /// A new chunk is fetched only when the home zone differs from the previous tour's zone;
        /// consecutive tours from the same zone reuse the cached rows.
        /// </summary>
        protected override void PreprocessNewTour() {
            int homeZone = tourData[col_tour_homeZoneId];
            if (currentZone != homeZone) {
                SetCurrentZonePersonData(homeZone);
            }
        }

        /// <summary>
        /// Builds the tour's group-composition and purpose flags from its member rows and writes
        /// them into derivedTourData.
        /// </summary>
        public override void DoDerivedValueCalculations() {
            OutingPurposes tourPurpose = (OutingPurposes)tourData[col_tour_tourPurp];
            int tourPK1 = tourData[col_tour_person1Id];
            int tourPK2 = tourData[col_tour_tourId];

            // Uses the same member match as GetTourPersonIdList.
            List<IList> members = fullyJointTourPersonsInCurrentZone.FindAll(
                x => Convert.ToInt32(x[col_link_persTourId]) == tourPK1 && Convert.ToInt32(x[col_link_tourId]) == tourPK2
            );

            // Group size is the number of matching link rows.
            int groupSize = members.Count;
            // Flags, also indicating whether a member of a certain category was found or not
            int xChildrenOnTour = 0, xAdultsOnTour = 0;
            int xFtwOnTour = 0, xPtwOnTour = 0, xStudOnTour = 0, xSenOnTour = 0, xNwaOnTour = 0, xFemaleOnTour = 0, xC1OnTour = 0, xC2OnTour = 0;

            int xC123SAH = 0;
            // Both start true, so a tour with no matched members gets 1 for onlyFemaleOnTour and 1
            // for onlyMaleOnTour.
            bool onlyFemaleOnTour = true, onlyMaleOnTour = true;
            foreach (IList member in members) {
                PersonType ptype = (PersonType) member[col_link_ptype2];
                // The adult and child counts are used only to tell whether any adult and any child
                // took part.
                if (ptype.IsAdult()) {
                    xAdultsOnTour++;
                } else {
                    xChildrenOnTour++;
                }

                // Each category flag becomes 1 once any member has that type and never goes back
                // to 0; a type outside this chain only affects the adult and child counts.
                if (ptype == PersonType.FullTimeWorker) {
                    xFtwOnTour = 1;
                } else if (ptype == PersonType.PartTimeWorker) {
                    xPtwOnTour = 1;
                } else if (ptype == PersonType.AdultStudent) {
                    xStudOnTour = 1;
                } else if (ptype == PersonType.Senior) {
                    xSenOnTour = 1;
                } else if (ptype == PersonType.NonWorkingAdult) {
                    xNwaOnTour = 1;
                } else if (ptype == PersonType.Child1) {
                    xC1OnTour = 1;
                } else if (ptype == PersonType.Child2) {
                    xC2OnTour = 1;
                }

                // Only the value 1 counts as female; any other value clears onlyFemaleOnTour.
                int isFemale = Convert.ToInt32(member[col_link_female]);
                if (isFemale == 1) {
                    xFemaleOnTour = 1;
                    onlyMaleOnTour = false;
                } else {
                    onlyFemaleOnTour = false;
                }
                
                // Overwritten for each member, so the value of the last matched row is kept; with
                // no members it stays 0.
                xC123SAH = Convert.ToInt32(member[col_link_xC123_SAH]);
            }

            // Set the derived values
            derivedTourData[col_derived_xFtwOnTour] = xFtwOnTour;
            derivedTourData[col_derived_xPtwOnTour] = xPtwOnTour;
            derivedTourData[col_derived_xStudOnTour] = xStudOnTour;
            derivedTourData[col_derived_xSenOnTour] = xSenOnTour;
            derivedTourData[col_derived_xNwaOnTour] = xNwaOnTour;
            derivedTourData[col_derived_xFemaleOnTour] = xFemaleOnTour;
            derivedTourData[col_derived_xC1OnTour] = xC1OnTour;
            derivedTourData[col_derived_xC2OnTour] = xC2OnTour;
            derivedTourData[col_derived_xC123SAH] = xC123SAH;
            // These are inverted flags. For example, two adults and no children give
            // noChildrenOnTour 1 and noAdultsOnTour 0.
            derivedTourData[col_derived_noChildrenOnTour] = (xChildrenOnTour != 0) ? 0 : 1;
            derivedTourData[col_derived_noAdultsOnTour] = (xAdultsOnTour != 0) ? 0 : 1;
            // Group size 4 sets neither flag: groupSize3 needs exactly 3 and groupSizeGt4 needs 5
            // or more.
            derivedTourData[col_derived_groupSize3] = (groupSize == 3) ? 1 : 0;
            derivedTourData[col_derived_groupSizeGt4] = (groupSize > 4) ? 1 : 0;
            // The tour purpose is a bit set, so each purpose flag tests its bit, and a tour can
            // set more than one.
            derivedTourData[col_derived_mealTour] = ((tourPurpose & OutingPurposes.Meal) > 0) ? 1 : 0;
            derivedTourData[col_derived_shopTour] = ((tourPurpose & OutingPurposes.Shop) > 0) ? 1 : 0;
            derivedTourData[col_derived_perBusTour] = ((tourPurpose & OutingPurposes.PersonalBusiness) > 0) ? 1 : 0;
            derivedTourData[col_derived_socRecTour] = ((tourPurpose & OutingPurposes.SocialRecreation) > 0) ? 1 : 0;
            derivedTourData[col_derived_onlyFemaleOnTour] = (onlyFemaleOnTour) ? 1 : 0;
            derivedTourData[col_derived_onlyMaleOnTour] = (onlyMaleOnTour) ? 1 : 0;
        }

        /// <summary>
        /// Uses the helperAlternative field, so results go through the class's own altSpecificData
        /// buffer.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots) {
            return DoAlternativeSpecificCalculations(arrival, departure, personTourDaySlots, helperAlternative);
        }

        /// <summary>
        /// The parameter hides the field. Values are written into the passed alternative's
        /// DurableValues, which for the field's alternative is altSpecificData.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots, Alternative helperAlternative) {
            double[] altSpecificData = helperAlternative.DurableValues;

            // Zeroes the whole row, including any columns not written below, so nothing from the
            // previous arrival/departure pair carries over.
            Array.Clear(altSpecificData, 0, altSpecificData.Length);
            // Intervals are half-hours, so half the interval difference is the duration in hours.
            // Example: arrival 10, departure 13 gives 1.5, which sets only the Dur90 flags.
            double departHrOfDay = (departure - arrival) / 2.0;
            // Strictly more than three hours. Differences of 5 or 6 intervals (2.5 or 3 hours) set
            // none of the duration flags.
            bool duractionGt3hPlus = departHrOfDay > 3;
            bool tourDur30 = departHrOfDay == 0.5;
            bool tourDur1h = departHrOfDay == 1;
            bool tourDur90 = departHrOfDay == 1.5;
            bool tourDur2h = departHrOfDay == 2;
            // The same purpose bits as in DoDerivedValueCalculations, read again for each
            // alternative.
            OutingPurposes tourPurp = (OutingPurposes)tourData[col_tour_tourPurp];
            bool socRecTour = (tourPurp & OutingPurposes.SocialRecreation) > 0;
            bool shopTour = (tourPurp & OutingPurposes.Shop) > 0;
            bool mealTour = (tourPurp & OutingPurposes.Meal) > 0;
            bool perBusTour = (tourPurp & OutingPurposes.PersonalBusiness) > 0;

            altSpecificData[col_asv_sRecDurationGt3Hr] = (duractionGt3hPlus && socRecTour) ? 1 : 0;
            altSpecificData[col_asv_shopDurationGt3Hr] = (duractionGt3hPlus && shopTour) ? 1 : 0;

            // Set only when the departure interval is above 28; the departure window in the
            // constructor is 23 to 26.
            altSpecificData[col_asv_sRecLeaveAfter5] = (socRecTour && departure > 28) ? 1 : 0;
            altSpecificData[col_asv_mealLeaveAfter5] = (mealTour && departure > 28) ? 1 : 0;

            altSpecificData[col_asv_arrPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForArrival(departure) ? 1 : 0;
            altSpecificData[col_asv_depPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForDeparture(arrival) ? 1 : 0;

            // A single duration matches at most one of the four exact-duration flags, and only for
            // tours with the matching purpose bit.
            altSpecificData[col_asv_mealDur30] = (mealTour && tourDur30) ? 1 : 0;
            altSpecificData[col_asv_mealDur1h] = (mealTour && tourDur1h) ? 1 : 0;
            altSpecificData[col_asv_mealDur90] = (mealTour && tourDur90) ? 1 : 0;
            altSpecificData[col_asv_mealDur2h] = (mealTour && tourDur2h) ? 1 : 0;
            altSpecificData[col_asv_shopDur30] = (shopTour && tourDur30) ? 1 : 0;
            altSpecificData[col_asv_shopDur1h] = (shopTour && tourDur1h) ? 1 : 0;
            altSpecificData[col_asv_shopDur90] = (shopTour && tourDur90) ? 1 : 0;
            altSpecificData[col_asv_shopDur2h] = (shopTour && tourDur2h) ? 1 : 0;
            altSpecificData[col_asv_pBusDur30] = (perBusTour && tourDur30) ? 1 : 0;
            altSpecificData[col_asv_pBusDur1h] = (perBusTour && tourDur1h) ? 1 : 0;
            altSpecificData[col_asv_pBusDur90] = (perBusTour && tourDur90) ? 1 : 0;
            altSpecificData[col_asv_pBusDur2h] = (perBusTour && tourDur2h) ? 1 : 0;

            // Marks the shared flag after the buffer is refilled, before the utility part is read
            // from it.
            recalcFlag.NeedsRecalculation = true;
            // The result depends on both the buffer contents and the alternative's coefficients.
            return helperAlternative.CalculateDurableUtilityPart();
        }

        /// <summary>
        /// Each listed purpose joins one of four outing purposes with the FullyJointNMT bit.
        /// </summary>
        public override List<OutingPurposes> GetListOfHandledOutingPurposes() {
            // This is just meta information. It was mainly created for the TimeOfDayComponent, where it is used to fill the TourTypeIdentifier-Dictionary.
            // With that a lot of magic numbers can be saved in the TimeOfDayComponent.
            return new List<OutingPurposes>() {
                OutingPurposes.Meal | OutingPurposes.FullyJointNMT, OutingPurposes.Shop | OutingPurposes.FullyJointNMT,
                OutingPurposes.PersonalBusiness | OutingPurposes.FullyJointNMT, OutingPurposes.SocialRecreation | OutingPurposes.FullyJointNMT
            };
        }

        /// <summary>
        /// Releases the chunker before the link table it was built on.
        /// </summary>
        public void Dispose() {
            linkTableDataChunker.Dispose();
            FullyJointTourLinkTable.Dispose();
        }
    }
}
