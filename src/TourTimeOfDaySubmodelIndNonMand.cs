/*
 * Scores candidate arrival and departure interval pairs for individual tours whose purpose is
 * Meal, Shop, Personal Business, Social/Recreation or Escort combined with the IndNonMnd flag.
 * PrepareSubmodel reads the first-tour-id parameter, resolves column offsets and builds zone-keyed
 * chunkers over the person and household tables. For each tour, PreprocessNewTour loads that home
 * zone's person and household rows, and DoDerivedValueCalculations finds the tour's person and
 * household and fills the per-tour flags in derivedTourData. DoAlternativeSpecificCalculations
 * then fills a flag vector for each candidate pair and returns a utility through one reused
 * Alternative. Both the alternative calculations and GetIncomeSegment read currentPerson, so they
 * need DoDerivedValueCalculations to have run for the same tour.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Per-tour state lives in fields (currentPerson, the zone row lists, altSpecificData,
    /// recalcFlag) and is overwritten for each tour, so an instance works through tours one at a
    /// time.
    /// </summary>
    public class TourTimeOfDaySubmodelIndNonMand : TourTimeOfDaySubmodel, IDisposable
    {
        /// <summary>
        /// Built once in PrepareSubmodel around altSpecificData and recalcFlag, then reused for
        /// every alternative by the three-argument DoAlternativeSpecificCalculations overload.
        /// </summary>
        Alternative helperAlternative;
        #region Component Input values

        /// <summary>
        /// After PrepareSubmodel its data is a single row, the altSpecificData array, so the
        /// col_asv offsets index that one row.
        /// </summary>
        private IDataReference AlternativeSpecificValues;

        /// <summary>
        /// The person row of the tour being processed; set by DoDerivedValueCalculations and read
        /// by GetIncomeSegment and by the alternative calculations.
        /// </summary>
        private IList currentPerson;
        /// <summary>
        /// Person rows whose hhzon equals currentZone, as returned by personChunker.
        /// </summary>
        private List<IList> fullyJointTourPersonsInCurrentZone;
        /// <summary>
        /// Household rows whose homeZoneId equals currentZone, searched by hhId to find the tour's
        /// household.
        /// </summary>
        private List<IList> householdsInCurrentZone;
        private double[] altSpecificData;
        #endregion
        #region Global Data
        private DbfDataReference HouseholdModeledData { get; set; }
        private DbfDataChunker householdChunker { get; set; }
        /// <summary>
        /// The home zone whose rows are loaded; -1 means none, so the first tour always triggers a
        /// load unless its zone id is itself -1.
        /// </summary>
        private int currentZone = -1;
        private DbfDataReference PersonBaseData { get; set; }
        private DbfDataChunker personChunker { get; set; }
        /// <summary>
        /// Id of the first individual non-mandatory tour; used to decide whether a tour is the last
        /// of the person's nInmTours tours.
        /// </summary>
        private int firstIndNonManTourId = -1;  // Passed in Parameters

        /// <summary>
        /// Handed to helperAlternative at construction and set before each utility calculation.
        /// </summary>
        RecalculationFlag recalcFlag = new RecalculationFlag();
        #endregion
        #region Global Data Column Index values

        /// <summary>
        /// Column offsets stay -1 until PrepareSubmodel resolves them by name, so every accessor
        /// below needs PrepareSubmodel to have run.
        /// </summary>
        private int col_hhModeled_hhId = -1;
        private int col_hhModeled_homeZoneId = -1;
        private int col_hhModeled_nC_SAH = -1;
        private int col_person_personId = -1;
        private int col_person_hhId = -1;
        private int col_person_hhzon = -1;
        private int col_person_ptype2 = -1;
        private int col_person_hhinc5s = -1;
        private int col_person_female = -1;
        private int col_person_age = -1;
        private int col_tour_personId = -1;
        private int col_tour_tourId = -1;
        private int col_tour_tourPurpose = -1;
        private int col_tour_nInmTours = -1;
        private int col_tour_homeZoneId = -1;
        private int col_tour_destZoneId = -1;
        private int col_tour_adult1Kids = -1;
        private int col_tour_nTours = -1;

        private int col_derived_xFtwOnTour = -1;
        private int col_derived_xPtwOnTour = -1;
        private int col_derived_xStudOnTour = -1;
        private int col_derived_xSenOnTour = -1;
        private int col_derived_xNwaOnTour = -1;
        private int col_derived_hhIncLt2 = -1;
        private int col_derived_hhIncEq4 = -1;
        private int col_derived_xOneTourInDay = -1;
        private int col_derived_xC3OnTour = -1;
        private int col_derived_xC2OnTour = -1;
        private int col_derived_xFemaleOnTour = -1;
        private int col_derived_xMaleOnTour = -1;
        private int col_derived_xAgeLt35 = -1;
        private int col_derived_adult1Kids = -1;
        private int col_derived_multiTour = -1;
        private int col_derived_xC123SAH = -1;
        private int col_derived_mealTour = -1;
        private int col_derived_shopTour = -1;
        private int col_derived_perBusTour = -1;
        private int col_derived_socRecTour = -1;
        private int col_derived_escortTour = -1;

        private int col_asv_sRecLeaveAfter5 = -1;
        private int col_asv_femaleTravel10PmTo3Am = -1;
        private int col_asv_totalAvailTime = -1;
        private int col_asv_totalAvailTimeIfToursRemaining = -1;
        private int col_asv_arrPartUse = -1;
        private int col_asv_depPartUse = -1;        
        private int col_asv_mealDur30 = -1;
        private int col_asv_mealDur1h = -1;
        private int col_asv_mealDur90 = -1;
        private int col_asv_mealDur2h = -1;
        private int col_asv_shopDur30 = -1;
        private int col_asv_shopDur1h = -1;
        private int col_asv_shopDur90 = -1;
        private int col_asv_shopDur2h = -1;
        private int col_asv_escortDur30 = -1;
        private int col_asv_escortDur1h = -1;
        private int col_asv_escortDur90 = -1;
        private int col_asv_escortDur2h = -1;
        #endregion

        public TourTimeOfDaySubmodelIndNonMand(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
            : base(monteCarlo, cBase)
        {
          // Arrivals span intervals 7 through 12 inclusive, so tourDepOffset is 12 - 7 + 1 = 6,
          // the number of arrival intervals.
          tourArr1stInterval = 7;
  tourArrLastInterval = 12;
  tourDepOffset = tourArrLastInterval - tourArr1stInterval + 1;
   tourDep1stInterval = 23;
   tourDepLastInterval = 26;
}

        protected override void PrepareSubmodel(Dictionary<string, IDataReference> mainDataReferences)
        {
            // pull parameters from configuration and store as local field variables
            if (ComponentBase.parameters == null || !this.ComponentBase.parameters.ContainsKey("firstIndNonManTourId"))
            {
                // Prints a sample parameters line to the console before throwing, so the run stops
                // here with no offsets resolved.
                Console.WriteLine("TourDestinationChoiceWork configuration is missing 'parameters' for firstIndNonManTourId. Include a line like e.g.: \n{0}",
                    "parameters = {'firstIndNonManTourId': 50}");
                throw new ModelFrameworkException(
                    ModelFrameworkException.Subtype.ConfigurationFileIntegrity,
                    "Missing parameters; firstIndNonManTourId required in 'parameters' field of configuration file");
            }
            // The parameter is converted with Convert.ToInt32, so a value it cannot convert throws
            // here.
            firstIndNonManTourId = Convert.ToInt32(ComponentBase.parameters["firstIndNonManTourId"]);

            // get references to reusable components
            // here we have to jump through a couple of hoops to highlight an element of the design.
            // In cases like this, we fix the size of the data structure, and reset the underlying data
            // to the values currently relevant for each tour being processed.            
            AlternativeSpecificValues = DataReferences["AlternativeSpecificValues"];
            // The assignment inside the array initializer makes altSpecificData and row 0 the same
            // array, sized to the reference's row length; writes through the field therefore show
            // up in AlternativeSpecificValues.
            double[][] tmpasv = new[] { altSpecificData = new double[DataReferenceExtensions.GetRowLength(AlternativeSpecificValues)] };
            // Replacing AllData leaves the reference holding only this single row, reset in place
            // for each tour and alternative.
            AlternativeSpecificValues.AllData = tmpasv;

            // Columns in main input files   
            helperAlternative = new Alternative(0 /*id*/ ,0d /*constant*/,
                 altSpecificData /*alternativeSpecificValues*/,new double[0] /*commonValues*/,ComponentBase.derivedValueCoeffs[0] /*derivedValues*/,
                 new double[0] /*durableValues*/,recalcFlag);

            // The as casts give null when the references are not DbfDataReference, and the offset
            // lookups below would then throw.
            HouseholdModeledData = DataReferences["HouseholdModeledData"] as DbfDataReference;
            PersonBaseData = DataReferences["PersonBaseData"] as DbfDataReference;
            col_hhModeled_hhId = HouseholdModeledData.GetDataOffset("hhId");
            col_hhModeled_homeZoneId = HouseholdModeledData.GetDataOffset("homeZoneId");
            col_hhModeled_nC_SAH = HouseholdModeledData.GetDataOffset("nC_SAH");
            // Households are chunked by home zone, the same key PreprocessNewTour uses for the
            // tour's home zone.
            householdChunker = new DbfDataChunker(HouseholdModeledData, col_hhModeled_homeZoneId);

            col_tour_personId = Tour.GetDataOffset("personId");
            col_tour_tourId = Tour.GetDataOffset("tourId");
            col_tour_tourPurpose = Tour.GetDataOffset("tourPurpose");            
            col_tour_nInmTours = Tour.GetDataOffset("nInmTours");
            col_tour_homeZoneId = Tour.GetDataOffset("homeZoneId");
            col_tour_destZoneId = Tour.GetDataOffset("destZoneId");
            col_tour_adult1Kids = Tour.GetDataOffset("adult1Kids");
            col_tour_nTours = Tour.GetDataOffset("nTours");
            
            col_person_personId = PersonBaseData.GetDataOffset("personid");
            col_person_hhId = PersonBaseData.GetDataOffset("hhid");
            col_person_hhzon = PersonBaseData.GetDataOffset("hhzon");
            col_person_ptype2 = PersonBaseData.GetDataOffset("ptypeDAP");
            col_person_hhinc5s = PersonBaseData.GetDataOffset("hhinc5s");
            col_person_female = PersonBaseData.GetDataOffset("female");
            col_person_age = PersonBaseData.GetDataOffset("age");
            
            // Persons are chunked by hhzon so one zone id selects the persons and households
            // needed for all tours from that zone.
            personChunker = new DbfDataChunker(PersonBaseData, col_person_hhzon);

            col_derived_xFtwOnTour = DerivedTour.GetDataOffset("xFtwOnTour");
            col_derived_xPtwOnTour = DerivedTour.GetDataOffset("xPtwOnTour");
            col_derived_xStudOnTour = DerivedTour.GetDataOffset("xStudOnTour");
            col_derived_xSenOnTour= DerivedTour.GetDataOffset("xSenOnTour");
            col_derived_xNwaOnTour = DerivedTour.GetDataOffset("xNwaOnTour");
            col_derived_xOneTourInDay = DerivedTour.GetDataOffset("xOneTourInDay");
            col_derived_xC3OnTour = DerivedTour.GetDataOffset("xC3OnTour");            
            col_derived_xFemaleOnTour = DerivedTour.GetDataOffset("xFemaleOnTour");
            col_derived_xC123SAH = DerivedTour.GetDataOffset("xC123SAH");
            col_derived_mealTour = DerivedTour.GetDataOffset("mealTour");
            col_derived_shopTour = DerivedTour.GetDataOffset("shopTour");
            col_derived_perBusTour = DerivedTour.GetDataOffset("perBusTour");
            col_derived_socRecTour = DerivedTour.GetDataOffset("socRecTour");
            col_derived_escortTour = DerivedTour.GetDataOffset("escortTour");
            col_derived_hhIncLt2 = DerivedTour.GetDataOffset("hhIncLt2");
            col_derived_hhIncEq4 = DerivedTour.GetDataOffset("hhIncEq4");
            col_derived_xC2OnTour = DerivedTour.GetDataOffset("xC2OnTour");
            col_derived_xMaleOnTour = DerivedTour.GetDataOffset("xMaleOnTour");
            col_derived_xAgeLt35 = DerivedTour.GetDataOffset("xAgeLt35");
            col_derived_multiTour = DerivedTour.GetDataOffset("multiTour");
            col_derived_adult1Kids = DerivedTour.GetDataOffset("adult1Kids");

            col_asv_sRecLeaveAfter5 = AlternativeSpecificValues.GetDataOffset("sRecLeaveAfter5");
            col_asv_femaleTravel10PmTo3Am = AlternativeSpecificValues.GetDataOffset("femaleTravel10PmTo3Am");
            col_asv_totalAvailTime = AlternativeSpecificValues.GetDataOffset("totalAvailTime");
            col_asv_totalAvailTimeIfToursRemaining = AlternativeSpecificValues.GetDataOffset("totalAvailTimeIfToursRemaining");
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
            col_asv_escortDur30 = AlternativeSpecificValues.GetDataOffset("escortDur30");
            col_asv_escortDur1h = AlternativeSpecificValues.GetDataOffset("escortDur1h");
            col_asv_escortDur90 = AlternativeSpecificValues.GetDataOffset("escortDur90");
            col_asv_escortDur2h = AlternativeSpecificValues.GetDataOffset("escortDur2h");
        }

        /// <summary>
        /// Replaces both cached row lists and records zoneId so later tours from the same zone skip
        /// the lookup.
        /// </summary>
        private void SetCurrentZonePersonAndHouseholdData(int zoneId)
        {
            fullyJointTourPersonsInCurrentZone = personChunker.GetMatchingChunk(zoneId);
            householdsInCurrentZone = householdChunker.GetMatchingChunk(zoneId);
            currentZone = zoneId;
        }

        /// <summary>
        /// An individual tour has one traveller, so the list holds only the tour's personId.
        /// </summary>
        public override List<int> GetTourPersonIdList()
        {
            return new List<int> { Convert.ToInt32(tourData[col_tour_personId]) };
        }

        /// <summary>
        /// Origin is the tour's home zone and destination the chosen destination zone, both read
        /// from the current tour row.
        /// </summary>
        public override void GetOriginAndDestinationZones(out int origin, out int destination)
        {
            origin = Convert.ToInt32(tourData[col_tour_homeZoneId]);
            destination = Convert.ToInt32(tourData[col_tour_destZoneId]);            
        }

        /// <summary>
        /// Loads zone rows only when the home zone differs from the last one, so consecutive tours
        /// from the same zone reuse the cached lists.
        /// </summary>
        protected override void PreprocessNewTour()
        {
            int tourHomeZoneId = tourData[col_tour_homeZoneId];
            if (currentZone != tourHomeZoneId)
            {
                SetCurrentZonePersonAndHouseholdData(tourHomeZoneId);
            }
        }

        /// <summary>
        /// Reads hhinc5s from currentPerson, so it returns the segment of the person found by the
        /// latest DoDerivedValueCalculations call.
        /// </summary>
        public override int GetIncomeSegment()
        {
            return Convert.ToInt32(currentPerson[col_person_hhinc5s]);
        }

        /// <summary>
        /// Fills per-tour values in derivedTourData that are the same for every arrival and
        /// departure pair, and sets currentPerson for later calls.
        /// </summary>
        public override void DoDerivedValueCalculations()
        {
            // Get derived values which are constant over alternatives.
            OutingPurposes outingPurpose = (OutingPurposes)tourData[col_tour_tourPurpose];
            int tourPK1 = tourData[col_tour_personId];
            int tourPK2 = tourData[col_tour_tourId];
            int nInmTours = tourData[col_tour_nInmTours];

            // person there has to be a match
            currentPerson = fullyJointTourPersonsInCurrentZone.Find(x => Convert.ToInt32(x[col_person_personId]) == tourPK1);
            // List Find returns null when no row matches, so a person absent from the zone chunk
            // makes this indexing throw; the same holds for the household on the next lines.
            var hhId = Convert.ToInt32(currentPerson[col_person_hhId]);
            var household = householdsInCurrentZone.Find(x => Convert.ToInt32(x[col_hhModeled_hhId]) == hhId);

            // Person type comes from the ptypeDAP column; exactly one of the person-type flags
            // below is 1 when the type is one of those listed, otherwise all are 0.
            PersonType personType = (PersonType)currentPerson[col_person_ptype2];
            int personFemale = Convert.ToInt32(currentPerson[col_person_female]);
            int numberChildrenUnder16 = Convert.ToInt32(household[col_hhModeled_nC_SAH]);
            int personAge = Convert.ToInt32(currentPerson[col_person_age]); 
            // set some of the values (as defined in spreadsheet)
            derivedTourData[col_derived_xFtwOnTour] = personType == PersonType.FullTimeWorker ? 1 : 0;
            derivedTourData[col_derived_xPtwOnTour] = personType == PersonType.PartTimeWorker ? 1 : 0;
            derivedTourData[col_derived_xStudOnTour] = personType == PersonType.AdultStudent ? 1 : 0;
            derivedTourData[col_derived_xSenOnTour] = personType == PersonType.Senior ? 1 : 0;
            derivedTourData[col_derived_xNwaOnTour] = personType == PersonType.NonWorkingAdult ? 1 : 0;
            // Set to 1 only when the person's day has no slot usage and the person has exactly one
            // individual non-mandatory tour.
            derivedTourData[col_derived_xOneTourInDay] = PersonDaySlots.NoTimeSlotUsage && nInmTours == 1 ? 1 : 0;
            derivedTourData[col_derived_xC3OnTour] = personType == PersonType.Child3 ? 1 : 0;
            derivedTourData[col_derived_xFemaleOnTour] = Convert.ToInt32(currentPerson[col_person_female]);
            derivedTourData[col_derived_xC123SAH] = numberChildrenUnder16;
            // Purpose is a bit set, so a Meal|IndNonMnd tour gives mealTour 1 and 0 for shop,
            // personal business, social/recreation and escort.
            derivedTourData[col_derived_mealTour] = (outingPurpose & OutingPurposes.Meal) == 0 ? 0 : 1;
            derivedTourData[col_derived_shopTour] = (outingPurpose & OutingPurposes.Shop) == 0 ? 0 : 1;
            derivedTourData[col_derived_perBusTour] = (outingPurpose & OutingPurposes.PersonalBusiness) == 0 ? 0 : 1;
            derivedTourData[col_derived_socRecTour] = (outingPurpose & OutingPurposes.SocialRecreation) == 0 ? 0 : 1;
            derivedTourData[col_derived_escortTour] = (outingPurpose & OutingPurposes.Escort) == 0 ? 0 : 1;
            // GetIncomeSegment reads currentPerson, which was set above; segments 0 and 1 give
            // hhIncLt2 1, and only segment 4 gives hhIncEq4 1.
            derivedTourData[col_derived_hhIncLt2] = GetIncomeSegment() < 2 ? 1 : 0;
            derivedTourData[col_derived_hhIncEq4] = GetIncomeSegment() == 4 ? 1 : 0;
            derivedTourData[col_derived_xC2OnTour] = personType == PersonType.Child2 ? 1 : 0;
            derivedTourData[col_derived_xMaleOnTour] = personFemale == 0 ? 1 : 0;
            derivedTourData[col_derived_xAgeLt35] = personAge<7 ? 1 : 0;
            // Both are 0/1 flags: adult1Kids is 1 only when the tour column equals 1, and
            // multiTour is 1 when nTours is 2 or more.
            derivedTourData[col_derived_adult1Kids] = tourData[col_tour_adult1Kids] == 1 ? 1 : 0;
            derivedTourData[col_derived_multiTour] = tourData[col_tour_nTours] > 1 ? 1 : 0;
        }



        /// <summary>
        /// Delegates to the overload with the shared helperAlternative built in PrepareSubmodel.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots)
        {
            return DoAlternativeSpecificCalculations(arrival, departure, personTourDaySlots, helperAlternative);
        }

        /// <summary>
        /// Computes the per-alternative flags for one arrival and departure pair and returns the
        /// resulting durable utility part.
        /// </summary>
        protected override double DoAlternativeSpecificCalculations(int arrival, int departure, PersonTourDaySlots personTourDaySlots, Alternative helperAlternative)
        {
            double[] v = helperAlternative.DurableValues;
            // Clearing first means any entry not assigned below reads 0 for this alternative
            // instead of a value left from the previous pair.
            Array.Clear(v, 0, v.Length);

            // Update the PersonAvailSlots for this alterntive only.
            PersonTourDaySlots newSlotsWithThisTour = new PersonTourDaySlots(personTourDaySlots);
            // The tour is added to a new slots object built from the passed one, so the passed
            // personTourDaySlots is not given this tour.
            newSlotsWithThisTour.AddTour(arrival, departure);
            // Free slots are counted in half-hour units and halved, so 20 free slots give 10
            // hours.
            double tourFlexibilityComponent_HoursAvailableDuringDay = newSlotsWithThisTour.GetAllFreeSlots() / 2d;
            // Slots are half-hours, so arrival 10 and departure 14 give 4.0, which sets only the
            // two-hour duration flags; durations over two hours set none of them.
            double tourDurationHslots = departure - arrival;
            bool tourDur30 = tourDurationHslots == 1;
            bool tourDur1h = tourDurationHslots == 2;
            bool tourDur90 = tourDurationHslots == 3;
            bool tourDur2h = tourDurationHslots == 4;
            OutingPurposes purpose = (OutingPurposes)tourData[col_tour_tourPurpose];
            bool tourMeal = (purpose & OutingPurposes.Meal) > 0;
            bool tourShop = (purpose & OutingPurposes.Shop) > 0;
            bool tourSocRec = (purpose & OutingPurposes.SocialRecreation) > 0;
            bool tourEscort = (purpose & OutingPurposes.Escort) > 0;
            // Social/recreation tours with departure above 28 get 1; the bound is strict, so
            // departure 28 gives 0.
            v[col_asv_sRecLeaveAfter5] = tourSocRec && departure > 28 ? 1 : 0;
            bool female = Convert.ToInt32(currentPerson[col_person_female]) == 1;

            // Female travellers with arrival at or above 38 get 1; male travellers always get 0.
            v[col_asv_femaleTravel10PmTo3Am] = female && arrival >= 38 ? 1 : 0;
            v[col_asv_totalAvailTime] = tourFlexibilityComponent_HoursAvailableDuringDay;
            int nInmTours = Convert.ToInt32(tourData[col_tour_nInmTours]);
            int tourId = tourData[col_tour_tourId];
            // Assumes consecutive tour ids from firstIndNonManTourId: with 50 and nInmTours 3,
            // tour 52 is last and gets totalAvailTimeIfToursRemaining 0, while tours 50 and 51 get
            // the free hours.
            bool lastJointTourOfInmTour = tourId == firstIndNonManTourId + nInmTours - 1;
            v[col_asv_totalAvailTimeIfToursRemaining] = lastJointTourOfInmTour
                                                            ? 0
                                                            : tourFlexibilityComponent_HoursAvailableDuringDay;
            // Both checks use the passed slots without this tour added.
            v[col_asv_arrPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForArrival(departure) ? 1 : 0;
            v[col_asv_depPartUse] = personTourDaySlots.SlotIsAvailableButPartlyUsedForDeparture(arrival) ? 1 : 0;
            // The duration flags combine with purpose bits, so a two-hour shop tour sets only
            // shopDur2h and a personal business tour sets none.
            v[col_asv_mealDur30] = tourMeal && tourDur30 ? 1 : 0;
            v[col_asv_mealDur1h] = tourMeal && tourDur1h ? 1 : 0;
            v[col_asv_mealDur90] = tourMeal && tourDur90 ? 1 : 0;
            v[col_asv_mealDur2h] = tourMeal && tourDur2h ? 1 : 0;
            v[col_asv_shopDur30] = tourShop && tourDur30 ? 1 : 0;
            v[col_asv_shopDur1h] = tourShop && tourDur1h ? 1 : 0;
            v[col_asv_shopDur90] = tourShop && tourDur90 ? 1 : 0;
            v[col_asv_shopDur2h] = tourShop && tourDur2h ? 1 : 0;
            v[col_asv_escortDur30] = tourEscort && tourDur30 ? 1 : 0;
            v[col_asv_escortDur1h] = tourEscort && tourDur1h ? 1 : 0;
            v[col_asv_escortDur90] = tourEscort && tourDur90 ? 1 : 0;
            v[col_asv_escortDur2h] = tourEscort && tourDur2h ? 1 : 0;

            // Set just before the utility call so the alternative's calculation runs with the
            // values written above.
            recalcFlag.NeedsRecalculation = true;
            return helperAlternative.CalculateDurableUtilityPart();
        }

        /// <summary>
        /// Any purpose with the Escort bit gets the first five-value array; every other purpose
        /// gets the second.
        /// </summary>
        public override double[] GetValuesOfTime(IList tour)
        {
            OutingPurposes outingPurpose = (OutingPurposes)tour[col_tour_tourPurpose];
            if ((outingPurpose & OutingPurposes.Escort) != 0) return new[] { 3.0, 4.1, 5.3, 6.4, 7.5 };
            return new[] { 3.4, 4.2, 4.7, 7.9, 10.0 };
        }

        /// <summary>
        /// Returns one coefficient chosen by exact purpose; the array order matches the order of
        /// GetListOfHandledOutingPurposes.
        /// </summary>
        public override double GetAutoTotGenTimeCoeff(IList tour)
        {
            double[] totGenTimeCoeffs = new[] { -0.0325, -0.0115, -0.0111, -0.0184, -0.0186 };
            OutingPurposes purpose = (OutingPurposes)tour[col_tour_tourPurpose];
            int idx = -1;
            // Cases match the whole bit set, so a purpose carrying any extra or missing flag falls
            // to default.
            switch (purpose)
            {
                case OutingPurposes.Meal | OutingPurposes.IndNonMnd:
                    idx = 0;
                    break;
                case OutingPurposes.Shop | OutingPurposes.IndNonMnd:
                    idx = 1;
                    break;
                case OutingPurposes.PersonalBusiness | OutingPurposes.IndNonMnd:
                    idx = 2;
                    break;
                case OutingPurposes.SocialRecreation | OutingPurposes.IndNonMnd:
                    idx = 3;
                    break;
                case OutingPurposes.Escort | OutingPurposes.IndNonMnd:
                    idx = 4;
                    break;
                // Throwing here means idx is never -1 when the array is indexed below.
                default:
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.Unspecified, String.Format(
                    " For individual non-mandatory tour, expected IndNonMnd flag combined with Meal, Shop, PersonalBusiness, SocialRecreation, or Escort ; got {0}",
                     purpose.ToString()));
            }
            return totGenTimeCoeffs[idx];
        }

        /// <summary>
        /// Each handled purpose is one activity flag combined with IndNonMnd; these are the same
        /// five combinations GetAutoTotGenTimeCoeff accepts.
        /// </summary>
        public override List<OutingPurposes> GetListOfHandledOutingPurposes()
        {
            return new List<OutingPurposes>()
                       {
                           OutingPurposes.Meal | OutingPurposes.IndNonMnd,
                           OutingPurposes.Shop | OutingPurposes.IndNonMnd,
                           OutingPurposes.PersonalBusiness | OutingPurposes.IndNonMnd,
                           OutingPurposes.SocialRecreation | OutingPurposes.IndNonMnd,
                           OutingPurposes.Escort | OutingPurposes.IndNonMnd
                       };
        }

       

        /// <summary>
        /// Chunkers are disposed before the data references they were built over; all four fields
        /// are set in PrepareSubmodel.
        /// </summary>
        public void Dispose()
        {
            personChunker.Dispose();            
            householdChunker.Dispose();            
            HouseholdModeledData.Dispose();
            PersonBaseData.Dispose();
        }
    }
}
