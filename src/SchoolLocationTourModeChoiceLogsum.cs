/*
 * Computes the inputs that the inherited tour mode-choice logit needs for one tour, using
 * single-row in-memory references for the household, person, tour and its two half-tours.
 * PrepareModel must run first, because it resolves every column offset, registers the expected
 * column names, allocates one row per reference and finds the positions of the alternatives. The
 * remaining overrides copy row values into the durable and transient arrays, derive person and
 * stop indicators, and restrict mode eligibility by escort counts. They also read the origin zone,
 * the time periods and pass ownership. DeriveValue maps each requested name to a
 * location-dependent calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using System.Collections;

using Utils;
using Data;

using log4net;

using O = ModelComponent.OutingPurposes;
using TM = ModelComponent.TourMode;

using ModelFramework.Extensions;
using ModelComponent;
using Newtonsoft.Json;

namespace ModelComponent
{
    /// <summary>
    /// NOTE: This component re-uses the standard Logsum MC for School Location Choice, modified by override
    /// methods.
    /// </summary>
    public class SchoolLocationTourModeChoiceLogsum : TourModeChoiceLogitWithSegmentation
    {
        #region Reference Properties

        /// <summary>
        /// Single-row inputs; all are integer-typed except Persons, Tours and Constants, which are
        /// declared loosely and cast where they are read (Tours as double-valued, Persons as
        /// int-valued).
        /// </summary>
        public MemoryDataReference<int> DerivedDurableValues { get; set; }
        public MemoryDataReference<int> HalfTour1 { get; set; }
        public MemoryDataReference<int> HalfTour2 { get; set; }
        public MemoryDataReference<int> HouseholdBaseData { get; set; }
        public MemoryDataReference<int> HouseholdModeledData { get; set; }
        public MemoryDataReference<int> HouseholdPassData { get; set; }
        public IDataReference Persons { get; set; }
        public IDataReference Tours { get; set; }
        public IDataReference Constants { get; set; }

        #endregion
        #region Data Column Offset Variables

        /// <summary>
        /// Column offsets stay -1 until PrepareModel resolves them by name, and every read below
        /// indexes rows with them, so PrepareModel must run before any other override.
        /// </summary>
        int col_hhBase_hhinc5s = -1;

        int col_hhBase_hChild1 = -1;

        int col_hhBase_hChild2 = -1;

        int col_hhModeled_noCarsInHh = -1;

        int col_hhPass_hwyPass = -1;

        int col_hhPass_transPass = -1;

        int col_persons_gender = -1;

        int col_persons_ptype2 = -1;

        int col_zones_mix_dens = -1;

        int col_zones_term_time = -1;

        int col_zones_park_cost = -1;

        int col_tour_tourPurp = -1;

        int col_tour_arrival = -1;

        int col_tour_departure = -1;

        int col_tour_nEscOut = -1;

        int col_tour_nEscIn = -1;

        int col_halfTour_nMeal = -1;

        int col_halfTour_nPerBus = -1;

        int col_halfTour_nSocial = -1;

        int col_halfTour_nEscort = -1;

        int col_halfTour_nSchEsc = -1;

        int col_halfTour_nWork = -1;

        int col_halfTour_nShop = -1;

        int col_halfTour_nSchool = -1;

        int col_halfTour_nUniver = -1;

        int col_derivedDurables_universityTour = -1;

        int col_derivedDurables_incLt50k = -1;

        int col_derivedDurables_agecat5 = -1;

        int col_derivedDurables_ageLT16 = -1;

        int col_derivedDurables_male = -1;

        int col_derivedDurables_stopsExist = -1;

        int col_derivedDurables_nMealht12 = -1;
        #endregion
        #region Implicit Variables
        /// <summary>
        /// Positions of the school bus, walk, bike and walk-transit alternatives within altNames,
        /// resolved in PrepareModel and later used directly as indexes into the alternatives array
        /// when setting eligibility.
        /// </summary>
        int SbIndex = -1;
        int WKIndex = -1;
        int BKIndex = -1;
        int WTIndex = -1;
        #endregion

        public SchoolLocationTourModeChoiceLogsum(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase) : base(monteCarlo, modelComponentBase) { }

        protected override void PrepareModel()
        {
            // Setup convenient access to column offsets
            col_persons_gender = Persons.GetDataOffset("gender");
            col_persons_ptype2 = Persons.GetDataOffset("ptype2");
            col_hhBase_hhinc5s = HouseholdBaseData.GetDataOffset("hhinc5s");
            col_hhBase_hChild1 = HouseholdBaseData.GetDataOffset("hChild1");
            col_hhBase_hChild2 = HouseholdBaseData.GetDataOffset("hChild2");
            col_hhModeled_noCarsInHh = HouseholdModeledData.GetDataOffset("noCarsInHh");
            col_hhPass_hwyPass = HouseholdPassData.GetDataOffset("mnPass");
            col_hhPass_transPass = HouseholdPassData.GetDataOffset("transPass");

            col_zones_mix_dens = Zones.GetDataOffset("mix_dens");
            col_zones_term_time = Zones.GetDataOffset("term_time");
            col_zones_park_cost = Zones.GetDataOffset("park_cost");

            // Tour
            col_tour_tourPurp = Tours.GetDataOffset("tourPurp");
            col_tour_arrival = Tours.GetDataOffset("arrival");
            col_tour_departure = Tours.GetDataOffset("departure");
            col_tour_nEscOut = Tours.GetDataOffset("nEscOut");
            col_tour_nEscIn = Tours.GetDataOffset("nEscIn");

            // HalfTour1
            col_halfTour_nMeal = DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_halfTour_nPerBus = DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_halfTour_nSocial = DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_halfTour_nEscort = DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_halfTour_nSchEsc = DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_halfTour_nWork = DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_halfTour_nShop = DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_halfTour_nSchool = DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_halfTour_nUniver = DataReferences["HalfTour1"].GetDataOffset("nUniver");

            // Derived Values
            col_derivedDurables_incLt50k = DerivedDurableValues.GetDataOffset("incLt50k");
            col_derivedDurables_agecat5 = DerivedDurableValues.GetDataOffset("agecat5");
            col_derivedDurables_male = DerivedDurableValues.GetDataOffset("male");
            col_derivedDurables_ageLT16 = DerivedDurableValues.GetDataOffset("ageLT16");
            col_derivedDurables_nMealht12 = DerivedDurableValues.GetDataOffset("nMealht12");
            col_derivedDurables_stopsExist = DerivedDurableValues.GetDataOffset("stopsExist");
            col_derivedDurables_universityTour = DerivedDurableValues.GetDataOffset("universityTour");

            // Define derived parameter expectations
            ExpectedDataNames.Add("Constants", new string[] { "One" });
            ExpectedDataNames.Add("HouseholdBaseData", new string[] { "hhzon", "hhinc5s", "noCarsInHh", "nKidsGT2", "numWorkers", "hstud" });
            ExpectedDataNames.Add("HouseholdModeledData", new string[] { "nCars" });
            ExpectedDataNames.Add("Persons", new string[] { "pchild5", "pchild1", "gender", "age" });
            ExpectedDataNames.Add("Tours", new string[] { "male", "numMSRht1", "numMSRht2", "numMSRht1+ht2", "stopsExist", "universityTour" });
            ExpectedDataNames.Add("DerivedValues", new string[] { "RT Cost(I5)", "Gen Time", "RT Distance" });
            ExpectedDataNames.Add("Zones", new string[] { "zoneId", "mix_dens", "term_time", "park_cost" });

            // Allocate necessary memory (one row each)
            (Persons as IMemoryDataReference).AllocateDataRows(1);
            (Tours as IMemoryDataReference).AllocateDataRows(1);
            // Each reference gets exactly one row because every read in this class takes row 0,
            // through FirstRow, Data[0] or AllData[0].
            HouseholdBaseData.AllocateDataRows(1);
            HouseholdModeledData.AllocateDataRows(1);
            HouseholdPassData.AllocateDataRows(1);
            HalfTour1.AllocateDataRows(1);
            HalfTour2.AllocateDataRows(1);
            DerivedDurableValues.AllocateDataRows(1);

            // Find index of "SB" and "WK" alternatives so we can segment off SB and WK from the market segmentation Walk-access group
            SbIndex = Array.IndexOf(ModelComponentBase.altNames, "SB"); if (SbIndex == -1) { SbIndex = Array.IndexOf(ModelComponentBase.altNames, "School Bus"); }
            // Each lookup tries a short code and then a long name. If altNames holds neither, the
            // index stays -1 and the eligibility override would index alternatives with it, so
            // altNames must contain one name from each pair; the school bus lookup above follows
            // the same pattern.
            WKIndex = Array.IndexOf(ModelComponentBase.altNames, "WK"); if (WKIndex == -1) { WKIndex = Array.IndexOf(ModelComponentBase.altNames, "Walk"); }
            BKIndex = Array.IndexOf(ModelComponentBase.altNames, "BK"); if (BKIndex == -1) { BKIndex = Array.IndexOf(ModelComponentBase.altNames, "Bike"); }
            WTIndex = Array.IndexOf(ModelComponentBase.altNames, "TW"); if (WTIndex == -1) { WTIndex = Array.IndexOf(ModelComponentBase.altNames, "Walk Transit"); }
        }

        protected override int GetCurrentOriginZone()
        {
            // The origin is the household's zone taken from its single base row, so every location
            // evaluated for this record shares that origin.
            int[] row = HouseholdBaseData.FirstRow();
            return row[col_households_hhzon];
        }

        protected override bool CopyDataToValueArrays()
        {
            // Only the durable copies feed result; transient copies run for their effect, but
            // their return values never change what is returned. For example, if one durable map
            // reports true and all others report false, the method returns true.
            bool result = false;

            //Copy desired values from each flattened DataRow into the matching DurableValues.
            foreach (var key in DurableValueMaps.Keys)
            {
                // A key whose reference resolves to null is skipped, which leaves its target slots
                // unchanged.
                var dataReference = DataReferences[key];
                if (dataReference != null)
                {
                    foreach (var map in DurableValueMaps[key])
                    {
                        result |= utils.CopyArrayRange(
                            dataReference.AllData[0] as IList,
                            DurableValues,
                            map);
                    }
                }
            }

            //Copy desired values from each flattened DataRow into the matching TransientValues.
            foreach (var key in TransientValueMaps.Keys)
            {
                var dataReference = DataReferences[key];
                if (dataReference != null)
                {
                    foreach (var map in TransientValueMaps[key])
                    {
                        utils.CopyArrayRange(
                            dataReference.AllData[0] as IList,
                            TransientValues,
                            map);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the derived columns purely from the single loaded rows; the zone argument is
        /// ignored, so the results are the same for every location evaluated.
        /// </summary>
        protected override void DoDerivedDurableValueCalculations(int unusedOriginZone)
        {
            // Customize this function to arrange the values in DurableValues into the expected
            // collection of variables that the model component needs. Store those variables in
            // DerivedDurableValues.
            double[] tour = (Tours as MemoryDataReference<double>).FirstRow();
            int[] person = (Persons as MemoryDataReference<int>).FirstRow();
            // The purpose is stored as a double in the tour row, so it is truncated to int before
            // being cast to the flags enum used for the University test below.
            OutingPurposes outingPurpose = (OutingPurposes)(int)tour[col_tour_tourPurp];
            int[] row = DerivedDurableValues.Data[0];
            int[] halfTour1 = HalfTour1.FirstRow();
            int[] halfTour2 = HalfTour2.FirstRow();
            int htOutMeal = Convert.ToInt32(halfTour1[col_halfTour_nMeal]);
            int htOutPb = Convert.ToInt32(halfTour1[col_halfTour_nPerBus]);
            int htOutSoc = Convert.ToInt32(halfTour1[col_halfTour_nSocial]);
            int htOutEsc = Convert.ToInt32(halfTour1[col_halfTour_nEscort]);
            int htOutSesc = Convert.ToInt32(halfTour1[col_halfTour_nSchEsc]);
            int htOutWork = Convert.ToInt32(halfTour1[col_halfTour_nWork]);
            int htOutShop = Convert.ToInt32(halfTour1[col_halfTour_nShop]);
            int htOutSch = Convert.ToInt32(halfTour1[col_halfTour_nSchool]);
            int htOutUni = Convert.ToInt32(halfTour1[col_halfTour_nUniver]);
            // HalfTour1 stop counts are grouped into two sums, and HalfTour2 is grouped the same
            // way below; these sums only feed stopsExist. For example, one meal stop and one shop
            // stop give numMSRht1 = 2.
            int numMSRht1 = htOutMeal + htOutShop + htOutSoc;
            int numMSRht2 = htOutPb + htOutEsc + htOutSesc + htOutWork + htOutWork + htOutSch + htOutUni;
            int htInMeal = Convert.ToInt32(halfTour2[col_halfTour_nMeal]);
            int htInPb = Convert.ToInt32(halfTour2[col_halfTour_nPerBus]);
            int htInSoc = Convert.ToInt32(halfTour2[col_halfTour_nSocial]);
            int htInEsc = Convert.ToInt32(halfTour2[col_halfTour_nEscort]);
            int htInSesc = Convert.ToInt32(halfTour2[col_halfTour_nSchEsc]);
            int htInWork = Convert.ToInt32(halfTour2[col_halfTour_nWork]);
            int htInShop = Convert.ToInt32(halfTour2[col_halfTour_nShop]);
            int htInSch = Convert.ToInt32(halfTour2[col_halfTour_nSchool]);
            int htInUni = Convert.ToInt32(halfTour2[col_halfTour_nUniver]);
            int numMSRHtIn = htInMeal + htInShop + htInSoc;
            int numMSRHtIn2 = htInPb + htInEsc + htInSesc + htInWork + htInWork + htInSch + htInUni;

            // Gender is read by direct index, while the other person values go through GetInt.
            int gend = person[col_persons_gender];

            int ptype2 = person.GetInt(col_persons_ptype2);
            int[] householdData = HouseholdBaseData.FirstRow();
            int age = (person.GetInt(col_persons_age));
            // Each derived column is a 0/1 indicator, except nMealht12, which is a count. For
            // example, hhinc5s = 1 gives incLt50k = 1 while hhinc5s = 2 gives 0, and an age value
            // of 3 gives ageLT16 = 1 and agecat5 = 0.
            row[col_derivedDurables_incLt50k] = householdData.GetInt(col_hhBase_hhinc5s) < 2 ? 1 : 0;
            row[col_derivedDurables_agecat5] = age == 5 ? 1 : 0;
            row[col_derivedDurables_male] = gend == 1 ? 1 : 0;
            row[col_derivedDurables_ageLT16] = age < 4 ? 1 : 0;
            row[col_derivedDurables_nMealht12] = htOutMeal + htInMeal;
            // stopsExist becomes 1 as soon as any counted stop type in either half-tour is
            // positive, for example a single school-escort stop in HalfTour2.
            row[col_derivedDurables_stopsExist] = (numMSRht1 + numMSRHtIn + numMSRht2 + numMSRHtIn2) > 0 ? 1 : 0;
            // The University test uses a bitwise AND, so a combined purpose value that includes
            // the University flag also yields 1.
            row[col_derivedDurables_universityTour] = (outingPurpose & OutingPurposes.University) > 0 ? 1 : 0;
        }

        protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives(IAlternative[] alternatives)
        {
            // A mode already decided by the base constraints is returned at once, and every rule
            // below is skipped.
            TourMode tourMode = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives(alternatives);
            if (tourMode != TourMode.None)
            {
                return tourMode;
            }

            IList person = DataReferences["Persons"].AllData[0] as IList;
            int age = person.GetInt(col_persons_age);

            int[] householdModeledData = HouseholdModeledData.FirstRow();
            double[] tour = (Tours as MemoryDataReference<double>).FirstRow();
            OutingPurposes outingPurpose = (OutingPurposes)(int)tour[col_tour_tourPurp];

            // A NaN inbound count leaves nEsc at 0. Otherwise the larger direction counts, so 2
            // outbound and 1 inbound give nEsc = 2.
            int nEsc = 0;
            if (!double.IsNaN(tour[col_tour_nEscIn]))
            {
                int nEscOut = tour.GetInt(col_tour_nEscOut);
                int nEscIn = tour.GetInt(col_tour_nEscIn);
                nEsc = Math.Max(nEscOut, nEscIn);
            }

            // The age value is a code, and 4 or more passes this test, mirroring the cutoff below
            // 4 used for ageLT16 in DoDerivedDurableValueCalculations.
            bool age16PlusAtHome = age >= 4;

            // Drive-alone eligibility is AND-ed with what the base set, so it survives only when
            // there are no escort stops and noCarsInHh is not 1.
            alternatives[DAIndex].IsEligible &= (nEsc == 0) && !(householdModeledData[col_hhModeled_noCarsInHh] == 1);

            // With nEsc = 2, SR2 is disabled and SharedRide3 is returned to the caller. With nEsc
            // = 1, SR2 eligibility is overwritten to equal the age test, whatever the base set.
            if (nEsc > 1)
            {
                alternatives[SR2Index].IsEligible = false;
                tourMode = TourMode.SharedRide3;
            }
            else if (nEsc == 1)
            {
                alternatives[SR2Index].IsEligible = age16PlusAtHome;
            }

            // These assignments overwrite base eligibility rather than combine with it, so with
            // nEsc = 0 the walk, bike, DT and walk-transit alternatives become eligible even if
            // the base had excluded them. School bus additionally requires the School purpose
            // flag.
            alternatives[WKIndex].IsEligible = (nEsc == 0);
            alternatives[BKIndex].IsEligible = nEsc == 0;
            alternatives[DTIndex].IsEligible = (nEsc == 0);
            alternatives[WTIndex].IsEligible = nEsc == 0;
            alternatives[SbIndex].IsEligible = nEsc == 0 && outingPurpose.HasFlag(OutingPurposes.School);

            // The result is None unless nEsc above 1 set SharedRide3.
            return tourMode;
        }

        /// <summary>
        /// Arrival and departure are read from the tour row as doubles and returned without
        /// conversion.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod)
        {
            IList row = (Tours as MemoryDataReference<double>).FirstRow();
            arrivalPeriod = Convert.ToDouble(row[col_tour_arrival]);
            departurePeriod = Convert.ToDouble(row[col_tour_departure]);
        }

        /// <summary>
        /// Only a stored value of exactly 1 counts as holding the transponder (read from the mnPass
        /// column) or the transit pass; 0 or any other code yields false.
        /// </summary>
        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass)
        {
            IList row = HouseholdPassData.FirstRow();
            hasTransponder = row.GetInt(col_hhPass_hwyPass) == 1;
            hasTransitPass = row.GetInt(col_hhPass_transPass) == 1;
        }

        protected override double DeriveValue(
            string name,             // name of derived value to recalculate
            TourMode tourMode,       // current selected tour mode for the tour
            int location,            // the "other" choice for which we are computing logsums
            int originZone,          // from getCurrentOriginZone()
            TimeSlot arrivalSlot,    // from getCurrentArrivalAndDepartureSlots()
            TimeSlot departureSlot,  // from getCurrentArrivalAndDepartureSlots()
            bool hasTransponder, // from GetPassInformation(), HOV MC
            bool hasTransitPass) // from GetPassInformation(), walk/bike transit MC
        {
            // NaN is only an initial value: every handled name assigns a result, and any other
            // name throws.
            double result = double.NaN;
            switch (name)
            {
                // Both cost names share a single calculation.
                case "RT Cost":
                case "RT Cost(I5)":
                    result = DeriveRTCost(
                        tourMode,
                        location,
                        originZone,
                        arrivalSlot,
                        departureSlot,
                        hasTransponder,
                        hasTransitPass);
                    break;
                case "Gen Time":
                    result = DeriveGenTime(
                        tourMode,
                        location,
                        originZone,
                        arrivalSlot,
                        departureSlot,
                        hasTransponder,
                        hasTransitPass);
                    break;
                case "RT Distance":
                    result = DeriveRTDistance(
                        tourMode,
                        location,
                        originZone,
                        arrivalSlot,
                        departureSlot,
                        hasTransponder,
                        hasTransitPass);
                    break;
                case "pop_density_dest":
                    result = DerivePopulationDensityDest(location);
                    break;
                // The three wait indicators bucket the same wait time into half-open ranges. A
                // wait of 15 gives waitLt10 = 0, wait10to20 = 1 and wait20to30 = 0, while a wait
                // of 30 or more sets none of them.
                case "waitLt10":
                    result = DeriveXitWaitTime(tourMode, location, originZone, arrivalSlot, departureSlot) < 10 ? 1 : 0;
                    break;
                case "wait10to20":
                    result = DeriveXitWaitTime(tourMode, location, originZone, arrivalSlot, departureSlot);
                    result = result >= 10 && result < 20 ? 1 : 0;
                    break;
                case "wait20to30":
                    result = DeriveXitWaitTime(tourMode, location, originZone, arrivalSlot, departureSlot);
                    result = result >= 20 && result < 30 ? 1 : 0;
                    break;
                default:
                    // An unrecognised name throws instead of returning a default, so every derived
                    // value the model requests must be listed in this switch.
                    throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
            }
            return result;
        }
    }
}
