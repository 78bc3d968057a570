/*
 * Prepares the explanatory values for choosing the time of day of a work-based tour, which is tied
 * to a parent tour of the same person. PreprocessNewTour loads the person, household and first-
 * and second-pass tour records for the tour's home zone, and it reloads them only when that zone
 * changes. DoDerivedValueCalculations reads those zone lists, so it must run after
 * PreprocessNewTour for the same tour. It finds the person, the household records and the parent
 * tour, sets ParentArrival and ParentDeparture, and fills the derived indicator columns. Day-slot
 * availability is cached per parent tour record. PostProcessResult adds each chosen arrival and
 * departure to that cache, so later work-based tours of the same parent see earlier choices.
 */
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections.Generic;
using System;
using System.Collections;

namespace ModelComponent
{
    public class TourTimeOfDaySubmodelWorkBased : TourTimeOfDaySubmodel, IDisposable
    {
        #region "Global Variables"
        // times of the parent tour in hours
        public double ParentArrival { get; protected set; }
        /// <summary>
        /// Both values are read from the parent tour's arrival and departure columns in
        /// DoDerivedValueCalculations, then converted to time slots there.
        /// </summary>
        public double ParentDeparture { get; protected set; }

        /// <summary>
        /// Each data reference is paired with a chunker keyed on a zone column, which returns the
        /// records of one zone as a list.
        /// </summary>
        DbfDataReference PersonBaseData;
        DbfDataChunker personBaseDataChunker;
        DbfDataReference HouseholdBaseData;
        DbfDataChunker householdBaseDataChunker;
        DbfDataReference HouseholdModeledData;
        DbfDataChunker householdModeledDataChunker;
        DbfDataReference TODToursDAPFirst;
        DbfDataChunker todToursDAPFirstDataChunker;
        DbfDataReference TODToursDAPSecond;
        DbfDataChunker todToursDAPSecondDataChunker;

        // chunks for current zone
        List<IList> personsInCurrentZone;
        /// <summary>
        /// These lists belong to the zone held in currentZone. Only the person list is sorted, by
        /// personId.
        /// </summary>
        List<IList> hhBaseDataInCurrentZone;
        List<IList> hhModeledDataInCurrentZone;
        List<IList> todFirstToursInCurrentZone;
        List<IList> todSecondToursInCurrentZone;

        ComparerForIListSort comparerForPersonBaseSortById;
        /// <summary>
        /// The key is the parent tour record object, so all work-based tours under one parent share
        /// a single PersonTourDaySlots. The cache is cleared whenever the zone changes, because its
        /// keys come from the previous zone's lists.
        /// </summary>
        Dictionary<IList, PersonTourDaySlots> timeSlotAvailabilityForWorkToursInCurrentZone = new Dictionary<IList,PersonTourDaySlots>();
        /// <summary>
        /// The starting value of -1 makes the first tour load its zone.
        /// </summary>
        int currentZone = -1;

        RecalculationFlag recalcFlag = new RecalculationFlag();

        // offsets in household base data

        // hhBase offsets
        int col_hhBase_hhId = -1;
        int col_hhBase_hhinc5s = -1;
        int col_hhBase_hhzon = -1;

        // PersonBase Data
        int col_personBase_personId = -1;
        int col_personBase_HHID = -1;
        int col_personBase_HHINC5S = -1;
        int col_personBase_HHZON = -1;
        int col_personBase_ptype2 = -1;
        int col_personBase_gender = -1;
        int col_personBase_age = -1;

        // offsets for Household modeled Data
        int col_hhModeled_hhId = -1;
        int col_hhModeled_homeZoneId = -1;
        int col_hhModeled_nC_SAH = -1;

        // offsets in current tour
        int col_tour_personId = -1;
        int col_tour_persTourId = -1;
        int col_tour_tourPurp = -1;
        int col_tour_hhId = -1;
        int col_tour_homeZoneId = -1;
        int col_tour_origZoneId = -1;
        int col_tour_hhinc5s = -1;
        int col_tour_destZoneId = -1;
        int col_tour_parTourId = -1;

        // offsets in current parent tour data
        int col_parentTour_personId = -1;
        int col_parentTour_hhId = -1;
        int col_parentTour_persTourId = -1;
        int col_parentTour_homeZoneId = -1;
        int col_parentTour_tourPurp = -1;
        int col_parentTour_arrival = -1;
        int col_parentTour_departure = -1;

        int col_derived_isFtw = -1;
        int col_derived_hiInc = -1;
        int col_derived_loInc = -1;
        int col_derived_agegt35 = -1;
        int col_derived_male = -1;
        int col_derived_mealPurp = -1;
        int col_derived_shopPurp = -1;
        int col_derived_perBusPurp = -1;
        int col_derived_socRecPurp = -1;
        int col_derived_workPurp = -1;
        #endregion

        public TourTimeOfDaySubmodelWorkBased(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
            : base(monteCarlo, cBase)
        {
            // Sets the interval bounds the base class works with. Arrival spans 7 to 12, so
            // tourDepOffset is 12 - 7 + 1 = 6. The departure bounds are 11.5 and 13 times two,
            // which truncates to 23 and 26.
            tourArr1stInterval = 7;
            tourArrLastInterval = 12;
            tourDepOffset = tourArrLastInterval - tourArr1stInterval + 1;
            tourDep1stInterval = (int)(11.5D * 2);
            tourDepLastInterval = (int)(13D * 2);
        }

        #region "Initialization"
        protected override void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences)
        {
            // grab the data references we need for simulation
            PersonBaseData = DataReferences["PersonBaseData"] as DbfDataReference;
            // Persons and household base records are chunked on hhzon, and the other references on
            // homeZoneId. Each chunk is fetched with the tour's homeZoneId value.
            personBaseDataChunker = new DbfDataChunker(PersonBaseData, PersonBaseData.GetDataOffset("hhzon"));
            HouseholdBaseData = DataReferences["HouseholdBaseData"] as DbfDataReference;
            householdBaseDataChunker = new DbfDataChunker(HouseholdBaseData, HouseholdBaseData.GetDataOffset("hhzon"));
            HouseholdModeledData = DataReferences["HouseholdModeledData"] as DbfDataReference;
            householdModeledDataChunker = new DbfDataChunker(HouseholdModeledData, HouseholdModeledData.GetDataOffset("homeZoneId"));
            TODToursDAPFirst = DataReferences["TODToursDAPFirst"] as DbfDataReference;
            todToursDAPFirstDataChunker = new DbfDataChunker(TODToursDAPFirst, TODToursDAPFirst.GetDataOffset("homeZoneId"));
            TODToursDAPSecond = DataReferences["TODToursDAPSecond"] as DbfDataReference;
            todToursDAPSecondDataChunker = new DbfDataChunker(TODToursDAPSecond, TODToursDAPSecond.GetDataOffset("homeZoneId"));

            // determine offsets for person data References
            col_hhBase_hhId = HouseholdBaseData.GetDataOffset("hhId");
            col_hhBase_hhinc5s = HouseholdBaseData.GetDataOffset("hhinc5s");
            col_hhBase_hhzon = HouseholdBaseData.GetDataOffset("hhzon");

            col_personBase_personId = PersonBaseData.GetDataOffset("personId");
            col_personBase_HHID = PersonBaseData.GetDataOffset("HHID");
            col_personBase_HHINC5S = PersonBaseData.GetDataOffset("HHINC5S");
            col_personBase_HHZON = PersonBaseData.GetDataOffset("HHZON");
            col_personBase_ptype2 = PersonBaseData.GetDataOffset("ptypeDAP");
            col_personBase_gender = PersonBaseData.GetDataOffset("gender");
            col_personBase_age = PersonBaseData.GetDataOffset("age");

            // determine offsets for Household Modeled Data References
            col_hhModeled_hhId = HouseholdModeledData.GetDataOffset("hhId");
            col_hhModeled_homeZoneId = HouseholdModeledData.GetDataOffset("homeZoneId");
            col_hhModeled_nC_SAH = HouseholdModeledData.GetDataOffset("nC_SAH");

            // determine offsets for current tour and derived tour
            col_tour_personId = Tour.GetDataOffset("personId");
            col_tour_persTourId = Tour.GetDataOffset("persTourId");
            col_tour_tourPurp = Tour.GetDataOffset("tourPurp");
            col_tour_hhId = Tour.GetDataOffset("hhId");
            col_tour_homeZoneId = Tour.GetDataOffset("homeZoneId");
            col_tour_origZoneId = Tour.GetDataOffset("origZoneId");
            col_tour_hhinc5s = Tour.GetDataOffset("hhinc5s");
            col_tour_destZoneId = Tour.GetDataOffset("destZoneId");
            col_tour_parTourId = Tour.GetDataOffset("parTourId");

            // determine offsets for parent tour
            col_parentTour_personId = TODToursDAPFirst.GetDataOffset("personId");
            // These offsets come from the first-pass tour file but are also applied to second-pass
            // records in DoDerivedValueCalculations, so both files need the same column layout.
            col_parentTour_hhId = TODToursDAPFirst.GetDataOffset("hhId");
            col_parentTour_persTourId = TODToursDAPFirst.GetDataOffset("persTourId");
            col_parentTour_homeZoneId = TODToursDAPFirst.GetDataOffset("homeZoneId");
            col_parentTour_tourPurp = TODToursDAPFirst.GetDataOffset("tourPurp");
            col_parentTour_arrival = TODToursDAPFirst.GetDataOffset("arrival");
            col_parentTour_departure = TODToursDAPFirst.GetDataOffset("departure");

            col_derived_isFtw = DerivedTour.GetDataOffset("isFtw");
            col_derived_hiInc = DerivedTour.GetDataOffset("hiInc");
            col_derived_loInc = DerivedTour.GetDataOffset("loInc");
            col_derived_agegt35 = DerivedTour.GetDataOffset("agegt35");
            col_derived_male = DerivedTour.GetDataOffset("male");
            col_derived_mealPurp = DerivedTour.GetDataOffset("mealPurp");
            col_derived_shopPurp = DerivedTour.GetDataOffset("shopPurp");
            col_derived_perBusPurp = DerivedTour.GetDataOffset("perBusPurp");
            col_derived_socRecPurp = DerivedTour.GetDataOffset("socRecPurp");
            col_derived_workPurp = DerivedTour.GetDataOffset("workPurp");

            // The comparer keys on the personId column alone. It must order records the same way
            // as the sort in SetCurrentZonePersonData, or the binary search can miss existing
            // persons.
            var comparerPairsPersonBase = new List<KeyValuePair<int, bool>>();
            comparerPairsPersonBase.Add(new KeyValuePair<int, bool>(col_personBase_personId, true));
            comparerForPersonBaseSortById = new ComparerForIListSort(comparerPairsPersonBase);
        }
        #endregion

        #region "Overriden methods"
        private void SetCurrentZonePersonData(int zoneId)
        {
            personsInCurrentZone = personBaseDataChunker.GetMatchingChunk(zoneId);
            // Sorting here is what allows the BinarySearch in DoDerivedValueCalculations. The
            // household and tour lists stay unsorted and are scanned with Find.
            personsInCurrentZone.Sort((x, y) => x.GetInt(col_personBase_personId).CompareTo(y.GetInt(col_personBase_personId)));
            hhBaseDataInCurrentZone = householdBaseDataChunker.GetMatchingChunk(zoneId);
            hhModeledDataInCurrentZone = householdModeledDataChunker.GetMatchingChunk(zoneId);
            todFirstToursInCurrentZone = todToursDAPFirstDataChunker.GetMatchingChunk(zoneId);
            todSecondToursInCurrentZone = todToursDAPSecondDataChunker.GetMatchingChunk(zoneId);
            // This is set after all lists are loaded, so currentZone names the zone whose data is
            // now held.
            currentZone = zoneId;
        }

        public override List<int> GetTourPersonIdList()
        {
            List<int> personIds = new List<int>();
            // The list always holds just the tour's own personId.
            int personId = tourData[col_tour_personId];
            personIds.Add(personId);

            return personIds;
        }

        public override void GetOriginAndDestinationZones(out int origin, out int destination)
        {
            // The zone columns are converted with Convert.ToInt32 before being returned through
            // the out parameters.
            origin = Convert.ToInt32(tourData[col_tour_origZoneId]);
            destination = Convert.ToInt32(tourData[col_tour_destZoneId]);
        }

        protected override void PreprocessNewTour()
        {
            var zoneId = tourData[col_tour_homeZoneId];
            // Reloading happens only on a zone change, so tours grouped by home zone load each
            // zone once. If a zone comes back later, it is loaded again and its slot cache starts
            // empty.
            if (currentZone != zoneId)
            {
                SetCurrentZonePersonData(zoneId);
                timeSlotAvailabilityForWorkToursInCurrentZone.Clear();
            }
        }
        #endregion

        protected override void PostProcessResult()
        {
            // Only a choice with both slots is recorded. PersonDaySlots is the cached object for
            // the parent tour, so this update carries over to the next work-based tour of that
            // parent.
            if (ArrivalSlot != null && DepartureSlot != null)
                PersonDaySlots.AddTour((TimeSlot)ArrivalSlot, (TimeSlot)DepartureSlot);
        }

        public override void DoDerivedValueCalculations()
        {
            // Purpose is stored as flags, and each derived purpose column tests one bit, so Meal |
            // WorkBased sets mealPurp to 1. Among the other derived values, hiInc is 1 only for
            // hhinc5s 4, loInc is 1 for values below 2, agegt35 is 1 for age above 6, and male is
            // 1 for every gender code except 2.
            OutingPurposes outingPurpose = (OutingPurposes)tourData[col_tour_tourPurp];
            int personId = tourData[col_tour_personId];
            int persTourId = tourData[col_tour_persTourId];
            int hhId = tourData[col_tour_hhId];
            int parTourId = tourData[col_tour_parTourId];

            // The search key is a list holding personId at the personId column offset, since the
            // comparer only reads that column.
            var personKey = new int[col_personBase_personId + 1];
            personKey[col_personBase_personId] = personId;
            // A negative index means no record in this zone has the personId, and that is raised
            // as a data error.
            var pidx = personsInCurrentZone.BinarySearch(personKey, comparerForPersonBaseSortById);
            if (pidx < 0)
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.Data, "Could not find personId in persons for current zone");
            IList person = personsInCurrentZone[pidx];

            PersonType personType = (PersonType)person.GetInt(col_personBase_ptype2);
            int age = person.GetInt(col_personBase_age);
            int gender = person.GetInt(col_personBase_gender);

            // The household base record and the household modeled record are each matched on hhId
            // by a linear scan of the zone's list.
            IList hhBaseDataRecord = hhBaseDataInCurrentZone.Find(x => x.GetInt(col_hhBase_hhId) == hhId);
            int hhinc5s_baseData = hhBaseDataRecord.GetInt(col_hhBase_hhinc5s);;

            IList hhModeledDataRecord = hhModeledDataInCurrentZone.Find(x => x.GetInt(col_hhModeled_hhId) == hhId);
            int nC_SAH = hhModeledDataRecord.GetInt(col_hhModeled_nC_SAH);
            // The parent is the same person's tour whose persTourId equals this tour's parTourId.
            // The first-pass file is searched before the second, and finding it in neither is a
            // data error.
            var mandatoryTour = todFirstToursInCurrentZone.Find(x => x.GetInt(col_parentTour_personId) == personId && x.GetInt(col_parentTour_persTourId) == parTourId);
            // if no parent tour found in first pass file, check the second pass file for parent
            if (mandatoryTour == null)
                mandatoryTour = todSecondToursInCurrentZone.Find(x => x.GetInt(col_parentTour_personId) == personId && x.GetInt(col_parentTour_persTourId) == parTourId);
            // if no parent tour was found in either file, throw
            if (mandatoryTour == null)
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.Data, String.Format("No parent tour found for tour with personID={0}, persTourId={1}", personId, persTourId));

            ParentArrival = mandatoryTour.GetDouble(col_parentTour_arrival);
            ParentDeparture = mandatoryTour.GetDouble(col_parentTour_departure);

            // The first tour under a parent seeds a new slot set with the parent's span, converted
            // from 24-hour time. Later tours under that parent reuse the set, including any tours
            // that PostProcessResult has added.
            if (timeSlotAvailabilityForWorkToursInCurrentZone.ContainsKey(mandatoryTour))
                PersonDaySlots = timeSlotAvailabilityForWorkToursInCurrentZone[mandatoryTour];
            else
            {
                var personDaySlots = new PersonTourDaySlots();
                personDaySlots.AddParentWorkTour(ParentArrival.ToTimeSlotFrom24HrTime(), ParentDeparture.ToTimeSlotFrom24HrTime());

                timeSlotAvailabilityForWorkToursInCurrentZone[mandatoryTour] = personDaySlots;

                PersonDaySlots = personDaySlots;
            }

            // isFtw
            derivedTourData[col_derived_isFtw] = personType == PersonType.FullTimeWorker ? 1 : 0;
            // hiInc
            derivedTourData[col_derived_hiInc] = hhinc5s_baseData == 4 ? 1 : 0;
            // loInc
            derivedTourData[col_derived_loInc] = hhinc5s_baseData < 2 ? 1 : 0;
            // agegt35
            derivedTourData[col_derived_agegt35] = age > 6 ? 1 : 0;
            // male
            derivedTourData[col_derived_male] = gender == 2 ? 0 : 1;
            // mealPurp
            derivedTourData[col_derived_mealPurp] = ((outingPurpose & OutingPurposes.Meal) > 0) ? 1 : 0;
            // shopPurp
            derivedTourData[col_derived_shopPurp] = ((outingPurpose & OutingPurposes.Shop) > 0) ? 1 : 0;
            // perBusPurp
            derivedTourData[col_derived_perBusPurp] = ((outingPurpose & OutingPurposes.PersonalBusiness) > 0) ? 1 : 0;
            // socRecPurp
            derivedTourData[col_derived_socRecPurp] = ((outingPurpose & OutingPurposes.SocialRecreation) > 0) ? 1 : 0;
            // workPurp
            derivedTourData[col_derived_workPurp] = ((outingPurpose & OutingPurposes.Work) > 0) ? 1 : 0;
        }

        public override List<OutingPurposes> GetListOfHandledOutingPurposes()
        {
            // Each handled purpose combines one activity flag with WorkBased, giving six
            // combinations in all.
            return new List<OutingPurposes>()
            {
                OutingPurposes.Work | OutingPurposes.WorkBased,
                OutingPurposes.Meal | OutingPurposes.WorkBased,
                OutingPurposes.Shop | OutingPurposes.WorkBased,
                OutingPurposes.PersonalBusiness | OutingPurposes.WorkBased,
                OutingPurposes.SocialRecreation | OutingPurposes.WorkBased,
                OutingPurposes.Escort | OutingPurposes.WorkBased,
            };
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Each chunker is disposed before the data reference it was built on.
            personBaseDataChunker.Dispose();
            PersonBaseData.Dispose();
            householdBaseDataChunker.Dispose();
            HouseholdBaseData.Dispose();
            householdModeledDataChunker.Dispose();
            HouseholdModeledData.Dispose();
            todToursDAPFirstDataChunker.Dispose();
            TODToursDAPFirst.Dispose();
            todToursDAPSecondDataChunker.Dispose();
            TODToursDAPSecond.Dispose();
        }

        #endregion
    }
}
