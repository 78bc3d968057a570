/*
 * Supplies the tour-specific parts of a segmented tour mode choice logit for individual
 * non-mandatory tours. PrepareModel resolves column offsets and gives each single-row input
 * reference its one row. Before a choice, CopyDataToValueArrays moves those rows into the durable
 * and transient value arrays and reports whether any durable value changed.
 * DoDerivedDurableValueCalculations turns household, person, tour and half tour data into flags
 * and counts in the DerivedDurableValues row, and the eligibility override blocks drive-alone when
 * either half tour has an escort stop. DeriveValue computes named variables such as cost,
 * generalized time, distance, densities and district membership for a zone and mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;
using ModelComponent.Extensions;

namespace ModelComponent
{
    #region TourModeChoiceLogitWithSegmentation Abstract Class

    /// <summary>
    /// Adds segment definitions to the base tour mode choice logit and holds no other state.
    /// </summary>
    public abstract class TourModeChoiceLogitWithSegmentation : TourModeChoiceLogit, ISegmented
    {
        #region Constructor

        public TourModeChoiceLogitWithSegmentation(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
        }

        #endregion Constructor

        #region ISegmented Members

        /// <summary>
        /// The Segment Definitions
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }

        #endregion ISegmented Members


    }

    #endregion TourModeChoiceLogitWithSegmentation Abstract Class

    #region TourModeChoiceLogsumIndNonMnd Class

    public class TourModeChoiceLogsumIndNonMnd : TourModeChoiceLogitWithSegmentation
    {
        #region Properties

        /// <summary>
        /// Durable value maps for the DerivedDurableValues reference, looked up under that
        /// reference's name in PrepareModel.
        /// </summary>
        private List<ArrayToArrayMap> DerivedDurableValuesMap;

        public MemoryDataReference<int> DerivedDurableValues { get; set; }

        public MemoryDataReference<int> HouseholdModeledData { get; set; }

        public MemoryDataReference<int> HouseholdPassData { get; set; }

        public MemoryDataReference<double> Tours { get; set; }

        public ConstantDataReference<int> Constants { get; set; }

        public ConstantDataReference<double> ValueOfTime { get; set; }

        public int nFJTours { get; set; }

        public int nINMTours { get; set; }

        public int nWkTours { get; set; }

        public int nTours { get; set; }

        #endregion Properties

        #region Data Column ids
        
        /// <summary>
        /// Offsets resolved in PrepareModel; the derived durable offsets index the int row of
        /// DerivedDurableValues, and the half tour offsets come from HalfTour1 and are reused for
        /// HalfTour2.
        /// </summary>
        int col_persons_ptypeDAP = -1;
        int col_persons_gender = -1;
        int col_hhBase_homeZoneId = -1;
        int col_hhBase_hh1Person = -1;
        int col_hhBase_hhsize = -1;
        int col_hhBase_hchildren = -1;
        int col_hhBase_hhinc5s = -1;
        int col_hhBase_hChild1 = -1;
        int col_hhBase_hChild2 = -1;
        int col_hhBase_hWorkers = -1;
        int col_hhModeled_nCars = -1;
        int col_hhPass_hwyPass = -1;
        int col_hhPass_transPass = -1;

        int col_derivedDurables_noCarsInHh = -1;
        int col_derivedDurables_incLt50k = -1;
        int col_derivedDurables_incGt75k = -1;
        int col_derivedDurables_hh1Person = -1;
        int col_derivedDurables_hchild1 = -1;
        int col_derivedDurables_hhsize2 = -1;
        int col_derivedDurables_isftw = -1;
        int col_derivedDurables_isChild2 = -1;
        int col_derivedDurables_male = -1;
        int col_derivedDurables_ageGt35 = -1;
        int col_derivedDurables_ageGt55 = -1;
        int col_derivedDurables_isAdtStud = -1;
        int col_derivedDurables_isSen = -1;
        int col_derivedDurables_nFjTours = -1;
        int col_derivedDurables_isShop = -1;
        int col_derivedDurables_isPerBus = -1;
        int col_derivedDurables_isMeal = -1;
        int col_derivedDurables_isSocRec = -1;
        int col_derivedDurables_xMealHT12 = -1;
        int col_derivedDurables_xSRecHT12 = -1;
        int col_derivedDurables_arr6Pmto12Am = -1;
        int col_derivedDurables_xEscStopHT12 = -1;
        int col_derivedDurables_arr10AmTo4Pm = -1;
        int col_derivedDurables_xStopsHT12 = -1;
        int col_derivedDurables_autoGeWorker = -1;
        int col_derivedDurables_autoGeDriver = -1;

        int col_tour_tourPurp = -1;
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

        #endregion Data Column ids

        #region Component Overrides

        #region Constructor

        public TourModeChoiceLogsumIndNonMnd(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
        }

        #endregion Constructor

        #region PrepareModel

        protected override void PrepareModel()
        {
            // Throws KeyNotFoundException if no durable map is registered under the
            // DerivedDurableValues name.
            DerivedDurableValuesMap = this.DurableValueMaps[DerivedDurableValues.Name];

            this.col_persons_ptypeDAP = this.DataReferences["Persons"].GetDataOffset("ptypeDAP");
            this.col_persons_gender = this.DataReferences["Persons"].GetDataOffset("gender");

            this.col_hhBase_homeZoneId = this.DataReferences["HouseholdBaseData"].GetDataOffset("hhzon");
            this.col_hhBase_hh1Person = this.DataReferences["HouseholdBaseData"].GetDataOffset("hh1Person");
            this.col_hhBase_hhsize = this.DataReferences["HouseholdBaseData"].GetDataOffset("hhsize");
            this.col_hhBase_hchildren = this.DataReferences["HouseholdBaseData"].GetDataOffset("hchildren");
            this.col_hhBase_hChild1 = this.DataReferences["HouseholdBaseData"].GetDataOffset("hChild1");
            this.col_hhBase_hChild2 = this.DataReferences["HouseholdBaseData"].GetDataOffset("hChild2");
            this.col_hhBase_hhinc5s = this.DataReferences["HouseholdBaseData"].GetDataOffset("hhinc5s");
            this.col_hhBase_hWorkers = this.DataReferences["HouseholdBaseData"].GetDataOffset("hWorkers");
            this.col_hhModeled_nCars = this.DataReferences["HouseholdModeledData"].GetDataOffset("nCars");
            // The transponder flag is read from the column named mnPass.
            this.col_hhPass_hwyPass = this.HouseholdPassData.GetDataOffset("mnPass");
            this.col_hhPass_transPass = this.HouseholdPassData.GetDataOffset("transPass");

            this.col_derivedDurables_noCarsInHh = this.DerivedDurableValues.GetDataOffset("noCarsInHh");
            this.col_derivedDurables_incLt50k = this.DerivedDurableValues.GetDataOffset("incLt50k");
            this.col_derivedDurables_incGt75k = this.DerivedDurableValues.GetDataOffset("incGt75k");
            this.col_derivedDurables_hh1Person = this.DerivedDurableValues.GetDataOffset("hh1Person");
            this.col_derivedDurables_hchild1 = this.DerivedDurableValues.GetDataOffset("hchild1");
            this.col_derivedDurables_hhsize2 = this.DerivedDurableValues.GetDataOffset("hhsize2");
            this.col_derivedDurables_isftw = this.DerivedDurableValues.GetDataOffset("isftw");
            this.col_derivedDurables_isChild2 = this.DerivedDurableValues.GetDataOffset("isChild2");
            this.col_derivedDurables_male = this.DerivedDurableValues.GetDataOffset("male");
            this.col_derivedDurables_ageGt35 = this.DerivedDurableValues.GetDataOffset("ageGt35");
            this.col_derivedDurables_ageGt55 = this.DerivedDurableValues.GetDataOffset("ageGt55");
            this.col_derivedDurables_isAdtStud = this.DerivedDurableValues.GetDataOffset("isAdtStud");
            this.col_derivedDurables_isSen = this.DerivedDurableValues.GetDataOffset("isSen");
            this.col_derivedDurables_nFjTours = this.DerivedDurableValues.GetDataOffset("nFjTours");
            this.col_derivedDurables_isShop = this.DerivedDurableValues.GetDataOffset("isShop");
            this.col_derivedDurables_isPerBus = this.DerivedDurableValues.GetDataOffset("isPerBus");
            this.col_derivedDurables_isMeal = this.DerivedDurableValues.GetDataOffset("isMeal");
            this.col_derivedDurables_isSocRec = this.DerivedDurableValues.GetDataOffset("isSocRec");
            this.col_derivedDurables_xMealHT12 = this.DerivedDurableValues.GetDataOffset("xMealHT12");
            this.col_derivedDurables_xSRecHT12 = this.DerivedDurableValues.GetDataOffset("xSRecHT12");
            this.col_derivedDurables_arr6Pmto12Am = this.DerivedDurableValues.GetDataOffset("arr6Pmto12Am");
            this.col_derivedDurables_xEscStopHT12 = this.DerivedDurableValues.GetDataOffset("xEscStopHT12");
            this.col_derivedDurables_arr10AmTo4Pm = this.DerivedDurableValues.GetDataOffset("arr10AmTo4Pm");
            this.col_derivedDurables_xStopsHT12 = this.DerivedDurableValues.GetDataOffset("xStopsHT12");
            this.col_derivedDurables_autoGeWorker = this.DerivedDurableValues.GetDataOffset("autoGeWorker");
            this.col_derivedDurables_autoGeDriver = this.DerivedDurableValues.GetDataOffset("autoGeDriver");

            this.col_tour_tourPurp = this.DataReferences["Tours"].GetDataOffset("tourPurp");
            this.col_tours_arrival = this.DataReferences["Tours"].GetDataOffset("arrival");
            this.col_tours_departure = this.DataReferences["Tours"].GetDataOffset("departure");

            this.col_halfTour_nMeal = this.DataReferences["HalfTour1"].GetDataOffset("nMeal");
            this.col_halfTour_nPerBus = this.DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            this.col_halfTour_nSocial = this.DataReferences["HalfTour1"].GetDataOffset("nSocial");
            this.col_halfTour_nEscort = this.DataReferences["HalfTour1"].GetDataOffset("nEscort");
            this.col_halfTour_nSchEsc = this.DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            this.col_halfTour_nWork = this.DataReferences["HalfTour1"].GetDataOffset("nWork");
            this.col_halfTour_nShop = this.DataReferences["HalfTour1"].GetDataOffset("nShop");
            this.col_halfTour_nSchool = this.DataReferences["HalfTour1"].GetDataOffset("nSchool");
            this.col_halfTour_nUniver = this.DataReferences["HalfTour1"].GetDataOffset("nUniver");

            //allocate space for the standard DataReferences to enforce a single row and
            //so that base.Run() can refresh the state properly
            (DataReferences["HouseholdBaseData"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["HouseholdPassData"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["Persons"] as MemoryDataReference<double>).AllocateDataRows(1);
            (DataReferences["PersonsModeledData"] as MemoryDataReference<int>).AllocateDataRows(1);
            // HouseholdModeledData and Tours are allocated through their typed properties and the
            // rest through DataReferences casts; each reference ends up with exactly one row.
            this.HouseholdModeledData.AllocateDataRows(1);
            this.Tours.AllocateDataRows(1);
            (DataReferences["HalfTour1"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["HalfTour2"] as MemoryDataReference<int>).AllocateDataRows(1);
            (DataReferences["DerivedValues"] as MemoryDataReference<double>).AllocateDataRows(1);
            (DataReferences["DerivedDurableValues"] as MemoryDataReference<int>).AllocateDataRows(1);
        }

        #endregion PrepareModel

        #region Implementation

        #region GetCurrentState

        /// <summary>
        /// The origin is the household home zone from row 0 of HouseholdBaseData.
        /// </summary>
        protected override int GetCurrentOriginZone()
        {
            IList hhBaseData = DataReferences["HouseholdBaseData"].AllData[0] as IList;
            int originZone = Convert.ToInt32(hhBaseData[col_hhBase_homeZoneId]);
            return originZone;
        }

        /// <summary>
        /// Returns the OR of every durable copy result, so it is true when any durable range
        /// reports a change; transient copies are always made but never affect the result.
        /// References stored as null are skipped, and only row 0 of each is read.
        /// </summary>
        protected override bool CopyDataToValueArrays()
        {
            bool shouldRecalculate = false;

            // DERIVED DURABLE VALUES 
            //    first iterate through all references in the DurableValueMaps object
            //      -- at the end of this loop, we will have the data needed to calc every value that needs to be static for 
            //         an entire iteration through the purposes represented in the HalfTour* references
            foreach (String reference in this.DurableValueMaps.Keys)
            {
                IDataReference iDataReference = this.DataReferences[reference];
                if (iDataReference != null)
                {
                    IList data = iDataReference.AllData[0] as IList;
                    foreach (ArrayToArrayMap map in this.DurableValueMaps[reference])
                    {
                        shouldRecalculate |= utils.CopyArrayRange(data, this.DurableValues, map);
                    }
                }
            }

            //    next "prepare the data we need to calculate values that change within our current iteration through the 
            //         purposes represented in the HalfTour* references
            foreach (String reference in this.TransientValueMaps.Keys)
            {
                IDataReference iDataReference = this.DataReferences[reference];
                if (iDataReference != null)
                {
                    IList data = iDataReference.AllData[0] as IList;
                    foreach (ArrayToArrayMap map in this.TransientValueMaps[reference])
                    {
                        utils.CopyArrayRange(data, this.TransientValues, map);
                    }
                }
            }

            return shouldRecalculate;
        }

        #endregion GetCurrentState

        #region DoDerivedDurableValueCalculations

        /// <summary>
        /// Fills the DerivedDurableValues row for the current tour from row 0 of each input and
        /// ignores the origin zone argument. Every flag is rewritten on each call, so no value
        /// carries over between tours.
        /// </summary>
        protected override void DoDerivedDurableValueCalculations(int unusedOriginZone)
        {
            IList hhBaseData = DataReferences["HouseholdBaseData"].AllData[0] as IList;
            IList personsData = DataReferences["Persons"].AllData[0] as IList;

            // Writes into derivedDurableValuesData reach the durable value array only when
            // CopyDataToValueArrays next copies the DerivedDurableValues row.
            int[] hhModelData = this.HouseholdModeledData.Data[0];
            int[] derivedDurableValuesData = this.DerivedDurableValues.Data[0];
            double[] toursData = Tours.FirstRow();

            IList halfTour1Data = DataReferences["HalfTour1"].AllData[0] as IList;
            IList halfTour2Data = DataReferences["HalfTour2"].AllData[0] as IList;

            PersonType PTYPE = (PersonType)Convert.ToInt32(personsData[col_persons_ptypeDAP]);
            Int32 GENDER = Convert.ToInt32(personsData[col_persons_gender]);
            AgeTypeEnum AGE = (AgeTypeEnum)Convert.ToInt32(personsData[col_persons_age]);
            Int32 HHWORK = hhBaseData.GetInt(col_hhBase_hWorkers);
            Int32 HHSIZE = hhBaseData.GetInt(col_hhBase_hhsize);
            Int32 HHCHILD = Convert.ToInt32(hhBaseData[col_hhBase_hchildren]);
            Int32 HHINC5S = hhBaseData.GetInt(col_hhBase_hhinc5s);
            Int32 NCARS = Convert.ToInt32(hhModelData[col_hhModeled_nCars]);
            Int32 HHCHILD1 = hhBaseData.GetInt(col_hhBase_hChild1);
            Int32 HHCHILD2 = hhBaseData.GetInt(col_hhBase_hChild2);
            // Household size minus both child counts; autoGeDriver compares cars with this.
            // Example: HHSIZE 4, HHCHILD1 1 and HHCHILD2 1 give 2, so 2 or more cars set
            // autoGeDriver to 1.
            Int32 HAFTTDRV = (HHSIZE - HHCHILD1 - HHCHILD2);

            Int32 hTMEALS = Convert.ToInt32(halfTour1Data[col_halfTour_nMeal]);
            Int32 hTPBUS = Convert.ToInt32(halfTour1Data[col_halfTour_nPerBus]);
            Int32 hTSOCIAL = Convert.ToInt32(halfTour1Data[col_halfTour_nSocial]);
            Int32 hTESCORT = Convert.ToInt32(halfTour1Data[col_halfTour_nEscort]);
            Int32 hTSCESC = Convert.ToInt32(halfTour1Data[col_halfTour_nSchEsc]);
            Int32 hTWORK = Convert.ToInt32(halfTour1Data[col_halfTour_nWork]);
            Int32 hTSHOP = Convert.ToInt32(halfTour1Data[col_halfTour_nShop]);
            Int32 hTSCH = Convert.ToInt32(halfTour1Data[col_halfTour_nSchool]);
            Int32 hTUSC = Convert.ToInt32(halfTour1Data[col_halfTour_nUniver]);

            Int32 hTMEALS2 = Convert.ToInt32(halfTour2Data[col_halfTour_nMeal]);
            Int32 hTPBUS2 = Convert.ToInt32(halfTour2Data[col_halfTour_nPerBus]);
            Int32 hTSOCIAL2 = Convert.ToInt32(halfTour2Data[col_halfTour_nSocial]);
            Int32 hTESCORT2 = Convert.ToInt32(halfTour2Data[col_halfTour_nEscort]);
            Int32 hTSCESC2 = Convert.ToInt32(halfTour2Data[col_halfTour_nSchEsc]);
            Int32 hTWORK2 = Convert.ToInt32(halfTour2Data[col_halfTour_nWork]);
            Int32 hTSHOP2 = Convert.ToInt32(halfTour2Data[col_halfTour_nShop]);
            Int32 hTSCH2 = Convert.ToInt32(halfTour2Data[col_halfTour_nSchool]);
            Int32 hTUSC2 = Convert.ToInt32(halfTour2Data[col_halfTour_nUniver]);

            // Stop totals per half tour over all nine purposes; xStopsHT12 is 1 when their sum is
            // positive.
            Int32 TOTSTOPS = hTMEALS + hTPBUS + hTSOCIAL + hTESCORT + hTSCESC + hTWORK + hTSHOP + hTSCH + hTUSC;
            Int32 RTOTSTOPS = hTMEALS2 + hTPBUS2 + hTSOCIAL2 + hTESCORT2 + hTSCESC2 + hTWORK2 + hTSHOP2 + hTSCH2 + hTUSC2;

            // Arrival and departure are stored as 24-hour times and converted to time slots; only
            // the arrival slot is used below.
            TimeSlot BeginSlot = toursData[col_tours_arrival].ToTimeSlotFrom24HrTime();
            TimeSlot EndSlot = toursData[col_tours_departure].ToTimeSlotFrom24HrTime();

            // GetSimplePurpose reduces the tour purpose so the isShop, isPerBus, isMeal and
            // isSocRec flags can test it by plain equality.
            OutingPurposes TOURP = ((OutingPurposes)((int)toursData[col_tour_tourPurp])).GetSimplePurpose();


            // DERIVE DURABLE VALUES FOR EACH TOUR                 
            derivedDurableValuesData[col_derivedDurables_noCarsInHh] = (NCARS == 0 ? 1 : 0);

            // Example: HHINC5S 1 gives incLt50k 1 and incGt75k 0; HHINC5S 2 gives 0 for both; 3 or
            // more gives incGt75k 1.
            derivedDurableValuesData[col_derivedDurables_incLt50k] = HHINC5S < 2 ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_incGt75k] = HHINC5S < 3 ? 0 : 1;

            derivedDurableValuesData[col_derivedDurables_hh1Person] = (HHSIZE == 1 ? 1 : 0);
            derivedDurableValuesData[col_derivedDurables_hchild1] = HHCHILD1;
            derivedDurableValuesData[col_derivedDurables_hhsize2] = (HHSIZE == 2 ? 1 : 0);
            derivedDurableValuesData[col_derivedDurables_isftw] = PTYPE == PersonType.FullTimeWorker ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isChild2] = PTYPE == PersonType.Child2 ? 1 : 0;
            // Only GENDER 1 sets male; any other value gives 0.
            derivedDurableValuesData[col_derivedDurables_male] = (GENDER == 1 ? 1 : 0);
            // Compares AgeTypeEnum values with >=, so each flag covers the named band and every
            // band with a higher enum value.
            derivedDurableValuesData[col_derivedDurables_ageGt35] = AGE >= AgeTypeEnum.Age35To44 ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_ageGt55] = AGE >= AgeTypeEnum.Age55To64 ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isAdtStud] = PTYPE == PersonType.AdultStudent ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isSen] = PTYPE == PersonType.Senior ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_nFjTours] = this.nFJTours;
            derivedDurableValuesData[col_derivedDurables_isShop] = TOURP == OutingPurposes.Shop ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isPerBus] = TOURP == OutingPurposes.PersonalBusiness ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isMeal] = TOURP == OutingPurposes.Meal ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_isSocRec] = TOURP == OutingPurposes.SocialRecreation ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_xMealHT12] = hTMEALS + hTMEALS2 > 0 ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_xSRecHT12] = hTSOCIAL + hTSOCIAL2 > 0 ? 1 : 0;

            derivedDurableValuesData[col_derivedDurables_arr6Pmto12Am] = BeginSlot.Is6PmToMidnight() ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_xEscStopHT12] = hTESCORT + hTESCORT2 > 0 ? 1 : 0;
            // Arrival slots 14 through 25 inclusive set this flag; slot 26 is excluded.
            derivedDurableValuesData[col_derivedDurables_arr10AmTo4Pm] = ((int)BeginSlot >= 14 
                                && (int)BeginSlot < 26) ? 1 : 0;
            derivedDurableValuesData[col_derivedDurables_xStopsHT12] = TOTSTOPS + RTOTSTOPS > 0 ? 1 : 0;
            // Requires at least one car, so a household with no workers and no cars gets 0 rather
            // than 1.
            derivedDurableValuesData[col_derivedDurables_autoGeWorker] = (NCARS >= HHWORK && NCARS > 0 ? 1 : 0);
            derivedDurableValuesData[col_derivedDurables_autoGeDriver] = (NCARS >= HAFTTDRV ? 1 : 0);
        }

        #endregion DoDerivedDurableValueCalculations

        #region ImposeLocationIndependentEligibilityConstraintsOnAlternatives

        /// <summary>
        /// If the base class already fixes a mode, that mode is returned untouched; otherwise
        /// drive-alone is made ineligible when xEscStopHT12 is 1, and None is returned so the logit
        /// still chooses. The flag is read from the DerivedDurableValues row, so it reflects the
        /// last DoDerivedDurableValueCalculations call.
        /// </summary>
        protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives)
        {
            TourMode tourMode = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (tourMode != TourMode.None)
            {
                return tourMode;
            }

            // persons age
            IList personsData = DataReferences["Persons"].AllData[0] as IList;
            AgeTypeEnum iPERAGE = (AgeTypeEnum)personsData.GetInt(col_persons_age);

            // tour
            double[] toursData = Tours.FirstRow();

            // derived durable values..
            IList derivedDurablesData = DerivedDurableValues.AllData[0] as IList;
            Int32 val = derivedDurablesData.GetInt(this.col_derivedDurables_xEscStopHT12);

            // &= can only turn eligibility off, so an alternative the base class already excluded
            // stays excluded.
            alternatives[DAIndex].IsEligible &= (val == 0);

            return tourMode;
        }
        #endregion ImposeLocationIndependentEligibilityConstraintsOnAlternatives

        #region GetCurrentArrivalAndDeparturePeriods

        /// <summary>
        /// Returns the raw 24-hour arrival and departure values from the tour row, not time slots.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod)
        {
            double[] toursData = Tours.FirstRow();
            arrivalPeriod = toursData[col_tours_arrival];
            departurePeriod = toursData[col_tours_departure];
        }

        #endregion GetCurrentArrivalAndDeparturePeriods

        #region GetPassInformation

        /// <summary>
        /// Each flag is true only when its column holds exactly 1.
        /// </summary>
        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass)
        {
            IList hhPass = HouseholdPassData.FirstRow();
            hasTransponder = hhPass.GetInt(col_hhPass_hwyPass) == 1;
            hasTransitPass = hhPass.GetInt(col_hhPass_transPass) == 1;
        }

        #endregion GetPassInformation

        #region DeriveValue

        /// <summary>
        /// Dispatches on the derived variable name; the NaN start value is never returned, since
        /// every branch either assigns a value or throws.
        /// </summary>
        protected override double DeriveValue(string name, TourMode tourMode, int location, int originZone, TimeSlot arrivalPeriod, TimeSlot departurePeriod, bool hasTransponder, bool hasTransitPass)
        {
            double retVal = double.NaN;
            switch (name)
            {
                case "RT Cost(I5)":
                    retVal = DeriveRTCost(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "mix_dens destination":
                    retVal = DeriveMixedUseDensityDest(location);
                    break;
                case "Gen Time":
                    retVal = DeriveGenTime(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "RT Distance":
                    retVal = DeriveRTDistance(tourMode, location, originZone, arrivalPeriod, departurePeriod, hasTransponder, hasTransitPass);
                    break;
                case "tot_EmpDensity":
                    retVal = DeriveEmplomentDensityDest(location);
                    break;
                default:
                    // Names containing district list district numbers after underscores, and the
                    // result is 1 when the zone lies in any listed district. Example: district_3_7
                    // checks districts 3 and 7. Every part after the first must parse as an
                    // integer, otherwise Convert.ToInt32 throws FormatException.
                    if (name.Contains("district"))
                    {
                        retVal = 0;
                        String[] words = name.Split('_');
                        for (int i = 1; i < words.Length; i++)
                        {
                            if (DeriveDistrictDest(location, Convert.ToInt32(words[i])) == 1)
                            { retVal = 1; }
                        }
                    }
                    else
                    {
                        // Any other name throws ArgumentException instead of yielding a default
                        // value.
                        throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
                    }
                    break;
            }
            return retVal;
        }

        #endregion DeriveValue

        #endregion Implementation

        #endregion Component Overrides
    }

    #endregion TourModeChoiceLogsumIndNonMnd Class
}
