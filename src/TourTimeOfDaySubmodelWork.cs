/*
 * Scores arrival and departure time alternatives for work tours. PrepareSubmodel must run first:
 * it looks up column offsets by name in the tour, derived-tour and alternative-specific tables,
 * and gives one reusable row array both to the AlternativeSpecificValues reference and to
 * helperAlternative. For each tour, DoDerivedValueCalculations writes 0/1 person and household
 * flags and caches person type and income in fields. DoAlternativeSpecificCalculations reads those
 * cached fields for every candidate arrival/departure pair, refills the shared row and returns the
 * helper's durable utility part.
 */
using System;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    public class TourTimeOfDaySubmodelWork : TourTimeOfDaySubmodel
    {
        /// <summary>
        /// Alternative built once in PrepareSubmodel around altSpecificData and recalcFlag. The
        /// three-argument overload reuses it for every arrival/departure pair instead of creating
        /// one per pair.
        /// </summary>
        private Alternative helperAlternative;
        /// <summary>
        /// Passed to helperAlternative at construction. It is raised after each refill of the
        /// durable values, before the utility part is computed.
        /// </summary>
        private RecalculationFlag recalcFlag = new RecalculationFlag();
        private IDataReference AlternativeSpecificValues;

        private OutingPurposes current_Purpose;
        private PersonType current_PersonType;
        /// <summary>
        /// Starts at -1 so the high-income term cannot fire before DoDerivedValueCalculations has
        /// cached a real income value.
        /// </summary>
        private int current_hhinc5s = -1;
        private bool current_PersonIsFTW;
        private int current_mandatoryTourCount;

        #region DataReferenceOffsets

        /// <summary>
        /// Single row shared by the AlternativeSpecificValues reference and helperAlternative. Its
        /// length is set from the reference's row length in PrepareSubmodel.
        /// </summary>
        private double[] altSpecificData;
        private int tour_personIdIdx;
        private int tour_personTypeIdx;
        private int tour_purposeIdx;
        private int tour_ctype1Idx;
        private int tour_ctype2Idx;
        private int tour_ctype3Idx;
        private int tour_ctype4Idx;
        private int tour_ctype5Idx;
        private int tour_ageIdx;
        private int tour_maleIdx;
        private int tour_destZoneIdIdx;
        private int tour_hhinc5sIdx;
        private int tour_homeZoneIdIdx;
        private int tour_noStopTourIdx;    //Not nec. mand. so need this rather than isInternal for IsWorkStop
        private int tour_tourCountIdx; //mandatory activity pattern
        private int tour_hhC1tourIdx;
        private int tour_hhC2tourIdx;  //Number of tours with AP "2"
        private int tour_hhC3tourIdx;  //Number of tours with AP "3"
        private int tour_hhC4tourIdx;  //Number of tours with AP "4"
        private int tour_hhChildSahIdx;//number of children in home
        private int tour_adult1Kids;
        private int col_derived_ftw;
        private int col_derived_ptw;
        private int col_derived_stud;
        private int col_derived_sen;
        private int col_derived_hiInc;
        private int col_derived_loInc;
        private int col_derived_isWrkwStop;
        private int col_derived_xChild_SAH;
        private int col_derived_adult1Kids;
        private int col_derived_male;
        private int col_derived_agelt35;
        private int col_derived_multiTour;
        private int col_asv_highIncome;
        private int col_asv_ftwInPeak;
        private int col_asv_ftw9HrDay;
        /// <summary>
        /// Five offsets each, one per row of ChildTODPeriods. The alternative loop uses them for
        /// index i - 1, with i running from 1 to 5.
        /// </summary>
        private int[] col_asv_childArrPeriod;
        private int[] col_asv_childDepPeriod;
        #endregion

        public TourTimeOfDaySubmodelWork(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase) :
            base(monteCarlo, cBase)
        {
            // set defaults for work tours
            tourArr1stInterval = 7;
            // Work-tour defaults overriding the base values; the arrival window runs from interval
            // 7 through 12.
            tourArrLastInterval = 12;
            // With arrival 7..12 the offset is 12 - 7 + 1 = 6.
            tourDepOffset = tourArrLastInterval - tourArr1stInterval + 1; // so that depInt = arrInt + okOffset
            tourDep1stInterval = 23;
            tourDepLastInterval = 26;
        }

        protected override void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences)
        {
            // The AlternativeSpecificValues lookup must be the first step, because the array below
            // is sized from its row length.
            AlternativeSpecificValues = DataReferences["AlternativeSpecificValues"];

            double[][] dataArray = new double[1][];
            altSpecificData = new double[AlternativeSpecificValues.GetRowLength()];
            dataArray[0] = altSpecificData;
            // The one-row jagged array makes altSpecificData the reference's only data row. This
            // is why col_asv offsets taken from this reference can index helperAlternative's
            // durable values later.
            AlternativeSpecificValues.AllData = dataArray;

            helperAlternative = new Alternative(0, 0, altSpecificData, new double[0], this.ComponentBase.derivedValueCoeffs[0], new double[0], recalcFlag);

            #region GetDataOffsets
            
            tour_personIdIdx = Tour.GetDataOffset("personId");
            tour_purposeIdx = Tour.GetDataOffset("tourPurp");
            tour_personTypeIdx = Tour.GetDataOffset("personType");
            tour_ctype1Idx = Tour.GetDataOffset("cType1");
            tour_ctype2Idx = Tour.GetDataOffset("cType2");
            tour_ctype3Idx = Tour.GetDataOffset("cType3");
            tour_ctype4Idx = Tour.GetDataOffset("cType4");
            tour_ctype5Idx = Tour.GetDataOffset("cType5");
            tour_tourCountIdx = Tour.GetDataOffset("tourCount");
            tour_ageIdx = Tour.GetDataOffset("age");
            tour_maleIdx = Tour.GetDataOffset("male");
            tour_destZoneIdIdx = Tour.GetDataOffset("destZoneId");
            tour_hhinc5sIdx = Tour.GetDataOffset("hhinc5s");
            tour_homeZoneIdIdx = Tour.GetDataOffset("homeZoneId");
            tour_noStopTourIdx = Tour.GetDataOffset("noStopTour");
            // tourCount is looked up a second time here, which gives the same offset as the first
            // lookup.
            tour_tourCountIdx = Tour.GetDataOffset("tourCount");
            tour_hhC1tourIdx = Tour.GetDataOffset("hhC1tour");
            tour_hhC2tourIdx = Tour.GetDataOffset("hhC2tour");
            tour_hhC3tourIdx = Tour.GetDataOffset("hhC3tour");
            tour_hhC4tourIdx = Tour.GetDataOffset("hhC4tour");
            tour_hhChildSahIdx = Tour.GetDataOffset("hhChildSah");
            tour_adult1Kids = Tour.GetDataOffset("adult1Kids");

            col_derived_ftw = DerivedTour.GetDataOffset("ftw");
            col_derived_ptw = DerivedTour.GetDataOffset("ptw");
            col_derived_stud = DerivedTour.GetDataOffset("stud");
            col_derived_sen = DerivedTour.GetDataOffset("sen");
            col_derived_hiInc = DerivedTour.GetDataOffset("hiInc");
            col_derived_loInc = DerivedTour.GetDataOffset("loInc");
            col_derived_isWrkwStop = DerivedTour.GetDataOffset("isWrkwStop");
            col_derived_xChild_SAH = DerivedTour.GetDataOffset("xChild_SAH");
            col_derived_adult1Kids = DerivedTour.GetDataOffset("adult1Kids");
            col_derived_male = DerivedTour.GetDataOffset("male");
            col_derived_agelt35 = DerivedTour.GetDataOffset("agelt35");
            col_derived_multiTour = DerivedTour.GetDataOffset("multiTour");

            col_asv_highIncome = AlternativeSpecificValues.GetDataOffset("highIncome");
            col_asv_ftwInPeak = AlternativeSpecificValues.GetDataOffset("ftwInPeak");
            col_asv_ftw9HrDay = AlternativeSpecificValues.GetDataOffset("ftw9HrDay");
            col_asv_childArrPeriod = new int[] {AlternativeSpecificValues.GetDataOffset("childArrPeriod1"), 
                                                AlternativeSpecificValues.GetDataOffset("childArrPeriod2"),
                                                AlternativeSpecificValues.GetDataOffset("childArrPeriod3"),
                                                AlternativeSpecificValues.GetDataOffset("childArrPeriod4"),
                                                AlternativeSpecificValues.GetDataOffset("childArrPeriod5")
                                               };
            col_asv_childDepPeriod = new int[] {AlternativeSpecificValues.GetDataOffset("childDepPeriod1"), 
                                                AlternativeSpecificValues.GetDataOffset("childDepPeriod2"),
                                                AlternativeSpecificValues.GetDataOffset("childDepPeriod3"),
                                                AlternativeSpecificValues.GetDataOffset("childDepPeriod4"),
                                                AlternativeSpecificValues.GetDataOffset("childDepPeriod5")
                                               };
            #endregion
        }

        public override List<int> GetTourPersonIdList()
        {
            // A work tour belongs to one person, so the list always holds exactly one id.
            return new List<int> {Convert.ToInt32(tourData[tour_personIdIdx])};
        }

        public override void GetOriginAndDestinationZones(out int origin, out int destination)
        {
            // Work tours run from the home zone to the work destination zone.
            origin = Convert.ToInt32(tourData[tour_homeZoneIdIdx]);                             // home zone
            destination = Convert.ToInt32(tourData[tour_destZoneIdIdx]);      // work destination
        }

        public override void DoDerivedValueCalculations()
        {
            // These cached values are read by DoAlternativeSpecificCalculations. This method must
            // therefore run for the current tour before any alternatives are scored.
            current_Purpose = (OutingPurposes)tourData[tour_purposeIdx];
            current_PersonType = (PersonType)tourData[tour_personTypeIdx];
            current_PersonIsFTW = current_PersonType == PersonType.FullTimeWorker;
            current_hhinc5s = tourData[tour_hhinc5sIdx];
            current_mandatoryTourCount = tourData[tour_tourCountIdx];

            derivedTourData[col_derived_ftw] = (((PersonType)tourData[tour_personTypeIdx] == PersonType.FullTimeWorker) ? 1 : 0);
            derivedTourData[col_derived_ptw] = (((PersonType)tourData[tour_personTypeIdx] == PersonType.PartTimeWorker) ? 1 : 0);
            derivedTourData[col_derived_stud] = (((PersonType)tourData[tour_personTypeIdx] == PersonType.AdultStudent) ? 1 : 0);
            derivedTourData[col_derived_sen] = (((PersonType)tourData[tour_personTypeIdx] == PersonType.Senior) ? 1 : 0);

            // hhinc5s == 4 sets hiInc, and values 0 or 1 set loInc. Values 2 and 3 leave both
            // flags at 0.
            derivedTourData[col_derived_hiInc] = (tourData[tour_hhinc5sIdx] == 4 ? 1 : 0);
            derivedTourData[col_derived_loInc] = (tourData[tour_hhinc5sIdx] < 2 ? 1 : 0);
            // The flag is inverted: noStopTour == 1 gives 0, and any other value gives 1.
            derivedTourData[col_derived_isWrkwStop] = (tourData[tour_noStopTourIdx] == 1 ? 0 : 1);
            derivedTourData[col_derived_xChild_SAH] = (tourData[tour_hhChildSahIdx] > 0 ? 1 : 0);
            derivedTourData[col_derived_adult1Kids] = (tourData[tour_adult1Kids] == 1 ? 1 : 0);
            derivedTourData[col_derived_male] = (tourData[tour_maleIdx] == 1 ? 1 : 0);
            // multiTour is 0 only when tourCount is exactly 1, so a count of 0 also gives 1.
            derivedTourData[col_derived_multiTour] = (tourData[tour_tourCountIdx] == 1 ? 0 : 1);
            // An age code above 6 gives 0, and any code of 6 or less gives 1.
            derivedTourData[col_derived_agelt35] = (tourData[tour_ageIdx] > 6 ? 0 : 1); 
        }

        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots)
        {
            // Delegates to the overload below with the instance's reusable helper alternative.
            return DoAlternativeSpecificCalculations(arrival, departure, personTourDaySlots, helperAlternative);
        }

        /// <summary>
        /// Reads the current_* fields cached by DoDerivedValueCalculations for the tour being
        /// scored, whichever Alternative is passed in.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots, Alternative helperAlternative)
        {
            double[] durableValues = helperAlternative.DurableValues;
            int duration = departure - arrival;

            //zero out, as Array is reused
            Array.Clear(durableValues, 0, durableValues.Length);

            // Applies only to top-income households whose tour arrives at interval 5 or earlier or
            // departs at 38 or later. For example, arrival 4 with departure 30 sets the flag.
            if (current_hhinc5s == 4 && (arrival <= 5 || departure >= 38))
            {
                durableValues[col_asv_highIncome] = 1;
            }

            // Both full-time-worker terms stay 0 from the clear above for every other person type.
            if (current_PersonIsFTW)
            {
                // Arrival must fall within 7..11 and departure within 25..30. For example, arrival
                // 8 with departure 26 qualifies, while arrival 12 does not.
                if (arrival >= 7 && arrival <= 11 && departure >= 25 && departure <= 30)
                {
                    durableValues[col_asv_ftwInPeak] = 1;
                }

                // Set only when departure minus arrival is exactly 18, as with arrival 8 and
                // departure 26.
                durableValues[col_asv_ftw9HrDay] = duration == 18 ? 1 : 0;
            }
            // Rows 0..4 of ChildTODPeriods match the five childArr and childDep offsets.
            for (int i = 1; i < 6; i++)
            {
                if (ChildTODPeriods[i - 1, arrival])
                {
                    durableValues[col_asv_childArrPeriod[i - 1]] = 1;
                }
                // Departure columns sit 48 positions after arrival columns in ChildTODPeriods.
                // Departure 25, for example, reads column 73.
                if (ChildTODPeriods[i - 1, departure + 48])
                {
                    durableValues[col_asv_childDepPeriod[i - 1]] = 1;
                }
            }

            // Raised after every refill so that helperAlternative registers that its durable
            // values have changed.
            recalcFlag.NeedsRecalculation = true;
            return helperAlternative.CalculateDurableUtilityPart();
        }

        public override List<OutingPurposes> GetListOfHandledOutingPurposes()
        {
            // This submodel handles work tours only.
            return new List<OutingPurposes> { OutingPurposes.Work };
        }
    }
}
