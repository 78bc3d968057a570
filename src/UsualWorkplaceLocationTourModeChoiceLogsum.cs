/*
 * Builds the per-person inputs for a work-tour mode choice logit from one household row, one
 * person row, one tour row and the home zone's row. The constructor registers the column names the
 * component needs. PrepareModel turns those names into column offsets and allocates one row in
 * each in-memory reference. DoDerivedDurableValueCalculations fills 0/1 indicators and origin
 * employment density into the derived durable row, which GetCurrentArrivalAndDeparturePeriods
 * later reads back to pick fixed time slots. CopyDataToValueArrays copies mapped ranges into the
 * value arrays, and DeriveValue computes per-alternative variables by name.
 */
namespace ModelComponent
{
    using ModelFramework;
    using ModelFramework.Extensions;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Utils;

    /// <summary>
    /// Every hook reads only row 0 of the person, household, tour and derived durable references,
    /// so one instance scores one person's work tour at a time.
    /// </summary>
    public class UsualWorkplaceLocationTourModeChoiceLogsum : TourModeChoiceLogitWithSegmentation
    {
        #region IModelComponent Members exposed to/accessed externally e.g. through the GUI
        /// <summary>
        /// The One/Many tags give the data level each reference is expected at, matching the level
        /// note in the constructor.
        /// </summary>
        public IDataReference HouseholdBaseData { get; set; } /*One*/
        public IDataReference Persons { get; set; } /*Many*/
        public IDataReference Tours { get; set; } /*Many*/
        public IDataReference Constants { get; set; } /*One*/
        public IDataReference DerivedDurableValues { get; set; } /*Many*/
        #endregion

        /// <summary>
        /// Each entry maps a data reference name to the column names this component needs;
        /// PrepareModel later resolves names like these to offsets with GetDataOffset, so spelling
        /// must match the source columns exactly.
        /// </summary>
        public UsualWorkplaceLocationTourModeChoiceLogsum(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            //Expected Data references at specific levels. Level: One/Many
            ExpectedDataNames.Add("HouseholdBaseData", new string[] { "hhzon" });
            ExpectedDataNames.Add("Persons", new string[] { "personid", "hhid", "hhzon", "noRegWkPlc", "ptype", /*for person type*/"hhinc5s", /*for car cost*/
                "noRegWkPlc", "hhsize", "hworkers", "hadults", "nCars", "noCarsInHh", "wkGtCarGt0", /*for derived durable values*/
                "hh1Person", "age", "female", "hchildren"});
            ExpectedDataNames.Add("Constants", new string[] { "One" });
            ExpectedDataNames.Add("DerivedValues", new string[] { "RT Cost(I5)", "Gen Time", 
                "RT Distance", "transfers", "transitWaitLT10Mins", "transitWaitLT20Mins", "retail density dest", "pop density dest",
                "total employment density dest" });
            ExpectedDataNames.Add("DerivedDurableValues", new string[] { 
                "wkGtCars", "Adults > Cars, Workers <= Cars, Cars > 0", 
                "hhsize2", "hhsizeGt2", "isPtw", "isFtw", "isSen", "ageLt30", "male", "total employment density origin",
                "ageGt35", "arrAMPeak", "retPMPeak" });
            ExpectedDataNames.Add("Zones", new string[] { 
                "zoneId", "mix_dens", "ret_emp", "population", "tot_emp", "term_time", "park_cost", "area" });
        }

        //Column indexes for persons/derived durable values in data reference
        private readonly int PTYPE_FTW = 5; //full time worker
        /// <summary>
        /// These codes are compared with the ptype column; a person whose ptype matches none of
        /// them gets 0 for isFtw, isPtw and isSen alike.
        /// </summary>
        private readonly int PTYPE_PTW = 6; //part time worker
        private readonly int PTYPE_SEN = 8; //senior or retired

        /// <summary>
        /// Every offset starts at -1 and is set in PrepareModel, so no other method may read a
        /// column before PrepareModel has run.
        /// </summary>
        private int col_persons_hworkers = -1;
        private int col_persons_ncars = -1;
        private int col_persons_hadults = -1;
        private int col_persons_hhsize = -1;
        private int col_persons_ptype = -1;
        private int col_persons_female = -1;

        private int col_tours_arrival = -1;
        private int col_tours_departure = -1;

        private int col_derived_adultsGtCars_workersLECars_carsGTZero = -1;
        private int col_derivedDurables_wkGtCars = -1;
        private int col_derivedDurables_adultsGtCars_workersLECars_carsGTZero = -1;
        private int col_derivedDurables_hhsize2 = -1;
        private int col_derivedDurables_hhsizeGT2 = -1;
        private int col_derivedDurables_isPtw = -1;
        private int col_derivedDurables_isFtw = -1;
        private int col_derivedDurables_isSen = -1;
        private int col_derivedDurables_ageLt30 = -1;
        private int col_derivedDurables_male = -1;
        private int col_derivedDurables_totalEmpDensityOrigin = -1;
        private int col_derivedDurables_arrAMPeak = -1;
        private int col_derivedDurables_retPMPeak = -1;
        private int col_derivedDurables_ageGt35 = -1;

        private int col_zones_mix_dens = -1;
        private int col_zones_term_time = -1;
        private int col_zones_park_cost = -1;
        private int col_zones_ret_emp = -1;
        private int col_zones_population = -1;
        private int col_zones_tot_emp = -1;
        private int col_zones_area = -1;
        /// <summary>
        /// Both maps are assigned in PrepareModel, one from the base durable coefficient map for
        /// the derived durable reference and one from the Constants entry of DurableValueMaps.
        /// </summary>
        private List<ArrayToArrayMap> DerivedDurableValuesMap;
        private List<ArrayToArrayMap> ConstantsDurableValuesMap;

        /// <summary>
        /// Resolves all column offsets once, then gives Persons, DerivedDurableValues,
        /// HouseholdBaseData and Tours exactly one row each; every later read uses row 0. Each
        /// reference must really be a MemoryDataReference of the cast element type, otherwise the
        /// as cast yields null and AllocateDataRows throws.
        /// </summary>
        protected override void PrepareModel()
        {
            DerivedDurableValuesMap = utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, DerivedDurableValues.Name); //Derived Durable map to mode choice equation
            ConstantsDurableValuesMap = DurableValueMaps["Constants"];

            //Persons
            this.col_persons_hworkers = DataReferences["Persons"].GetDataOffset("hworkers");
            this.col_persons_ncars = DataReferences["Persons"].GetDataOffset("nCars");
            this.col_persons_hadults = DataReferences["Persons"].GetDataOffset("hadults");
            this.col_persons_hhsize = DataReferences["Persons"].GetDataOffset("hhsize");
            this.col_persons_ptype = DataReferences["Persons"].GetDataOffset("ptype");
            this.col_persons_age = DataReferences["Persons"].GetDataOffset("age");
            this.col_persons_female = DataReferences["Persons"].GetDataOffset("female");
            
            //Tours
            this.col_tours_arrival = DataReferences["Tours"].GetDataOffset("arrival");
            this.col_tours_departure = DataReferences["Tours"].GetDataOffset("departure");
            
            //Derived value names
            this.col_derivedDurables_wkGtCars = DerivedDurableValues.GetDataOffset("wkGtCars");
            // The long text is the literal column name registered in the constructor, so it must
            // match it character for character.
            this.col_derivedDurables_adultsGtCars_workersLECars_carsGTZero = DerivedDurableValues.GetDataOffset("Adults > Cars, Workers <= Cars, Cars > 0");
            this.col_derivedDurables_hhsize2 = DerivedDurableValues.GetDataOffset("hhsize2");
            this.col_derivedDurables_hhsizeGT2 = DerivedDurableValues.GetDataOffset("hhsizeGt2");
            this.col_derivedDurables_isPtw = DerivedDurableValues.GetDataOffset("isPtw");
            this.col_derivedDurables_isFtw = DerivedDurableValues.GetDataOffset("isFtw");
            this.col_derivedDurables_isSen = DerivedDurableValues.GetDataOffset("isSen");
            this.col_derivedDurables_ageLt30 = DerivedDurableValues.GetDataOffset("ageLt30");
            this.col_derivedDurables_male = DerivedDurableValues.GetDataOffset("male");
            this.col_derivedDurables_totalEmpDensityOrigin = DerivedDurableValues.GetDataOffset("total employment density origin");
            this.col_derivedDurables_arrAMPeak = DerivedDurableValues.GetDataOffset("arrAMPeak");
            this.col_derivedDurables_retPMPeak = DerivedDurableValues.GetDataOffset("retPMPeak");
            this.col_derivedDurables_ageGt35 = DerivedDurableValues.GetDataOffset("ageGt35");

            // These offsets are used against the home zone's row in
            // DoDerivedDurableValueCalculations, never against a destination row.
            this.col_zones_mix_dens = Zones.GetDataOffset("mix_dens");
            this.col_zones_term_time = Zones.GetDataOffset("term_time");
            this.col_zones_park_cost = Zones.GetDataOffset("park_cost");
            this.col_zones_ret_emp = Zones.GetDataOffset("ret_emp");
            this.col_zones_population = Zones.GetDataOffset("population");
            this.col_zones_tot_emp = Zones.GetDataOffset("tot_emp");
            this.col_zones_area = Zones.GetDataOffset("area");

            this.col_derived_adultsGtCars_workersLECars_carsGTZero = DerivedDurableValues.GetDataOffset("Adults > Cars, Workers <= Cars, Cars > 0");

            //AllocateDataRows
            (Persons as MemoryDataReference<double>).AllocateDataRows(1);
            (DerivedDurableValues as MemoryDataReference<double> ).AllocateDataRows(1);
            
            (HouseholdBaseData as MemoryDataReference<int>).AllocateDataRows(1);
            (Tours as MemoryDataReference<double>).AllocateDataRows(1);
        }

        /// <summary>
        /// The origin is the household's zone taken from the single allocated household row, so it
        /// changes only when that row is rewritten.
        /// </summary>
        protected override int GetCurrentOriginZone()
        {
            var householdBaseRow = DataReferences["HouseholdBaseData"].AllData[0] as IList;
            var originZone = Convert.ToInt32(householdBaseRow[this.col_households_hhzon]);
            return originZone;
        }

        /// <summary>
        /// Returns true only when a durable copy reports a change; transient copies always run but
        /// their result is ignored, so a change in transient inputs alone returns false.
        /// </summary>
        protected override Boolean CopyDataToValueArrays()
        {
            var dataChanged = false;


            foreach (string dataName in DurableValueMaps.Keys) //DurableValueMaps keys are the list of expectedDataNames
            {           
                var durableValueSource = DataReferences[dataName];
                // A null source for a name is skipped, leaving the matching slots in the value
                // array as they were.
                if (durableValueSource != null)
                {
                    foreach (var entry in DurableValueMaps[dataName]) //dataName: Constants (ctdmap, ttdmap, etc.)
                    {
                        // The non-short-circuit |= keeps every entry copying even after an earlier
                        // entry has already reported a change.
                        dataChanged |= utils.CopyArrayRange(durableValueSource.AllData[0] as IList, DurableValues, entry);
                    }
                }
            }
            
            foreach (string dataName in TransientValueMaps.Keys) //TransientValueMaps keys are the list of expectedDataNames
            {
                var transientValueSource = DataReferences[dataName];
                if (transientValueSource != null)
                {
                    foreach (var entry in TransientValueMaps[dataName]) //dataName: Constants (ctdmap, ttdmap, etc.)
                    {
                        utils.CopyArrayRange(transientValueSource.AllData[0] as IList, this.TransientValues, entry);
                    }
                }
            }
            return dataChanged;
        }

        /// <summary>
        /// Writes straight into row 0 of the derived durable reference, so the indicators always
        /// describe the person and tour currently loaded in row 0.
        /// </summary>
        protected override void DoDerivedDurableValueCalculations(int homeZoneId)
        {
            //load derived durable values from data structure into arrays
            var persons = DataReferences["Persons"].AllData[0] as IList;
            // Zone rows are read by id minus one, so zone 1 is row 0; homeZoneId must lie between
            // 1 and the number of zone rows, or the index is out of range.
            var originZones = DataReferences["Zones"].AllData[homeZoneId-1] as IList;
            var tours = DataReferences["Tours"].AllData[0] as IList;

            IList durableValues = (DerivedDurableValues as MemoryDataReference<double>).Data[0];

            var workers = Convert.ToInt32(persons[this.col_persons_hworkers]);
            var cars = Convert.ToInt32(persons[this.col_persons_ncars]);
            // Example: 2 workers and 1 car gives 1; 2 workers and 2 cars gives 0.
            durableValues[this.col_derivedDurables_wkGtCars] = (workers > cars) ? 1 : 0;

            var hadults = Convert.ToInt32(persons[this.col_persons_hadults]);
            var dc_const1 = (hadults > cars);
            var dc_const2 = (workers <= cars);
            var dc_const3 = (cars > 0);
            // All three tests must hold. Example: 3 adults, 2 workers and 2 cars gives 1, while
            // the same household with 0 cars gives 0.
            durableValues[this.col_derived_adultsGtCars_workersLECars_carsGTZero] = (dc_const1 && dc_const2 && dc_const3) ? 1 : 0;

            var hhsize = Convert.ToInt32(persons[this.col_persons_hhsize]);
            // A one-person household gets 0 in both indicators, so it acts as the base case for
            // household size.
            durableValues[this.col_derivedDurables_hhsize2] = (hhsize == 2) ? 1 : 0;
            durableValues[this.col_derivedDurables_hhsizeGT2] = (hhsize > 2) ? 1 : 0;

            var personType = Convert.ToInt32(persons[this.col_persons_ptype]);
            durableValues[this.col_derivedDurables_isPtw] = (personType == PTYPE_PTW) ? 1 : 0;
            durableValues[this.col_derivedDurables_isFtw] = (personType == PTYPE_FTW) ? 1 : 0;
            durableValues[this.col_derivedDurables_isSen] = (personType == PTYPE_SEN) ? 1 : 0;

            var age = Convert.ToInt32(persons[this.col_persons_age]);
            durableValues[this.col_derivedDurables_ageLt30] = (age < 30) ? 1 : 0;
            // Ages 30 to 35 set neither flag; for example, age 32 gives 0 for both ageLt30 and
            // ageGt35.
            durableValues[this.col_derivedDurables_ageGt35] = (age > 35) ? 1 : 0;

            var female = Convert.ToInt32(persons[this.col_persons_female]);
            // Only a female value of exactly 0 counts as male; any other value, including 2, gives
            // 0.
            durableValues[this.col_derivedDurables_male] = (female == 0) ? 1 : 0;

            // The reset comes first so that a zone with zero area keeps density 0 instead of a
            // double division producing Infinity or NaN; for example, 500 jobs over area 2 gives
            // 250.
            durableValues[this.col_derivedDurables_totalEmpDensityOrigin] = 0;
            double orig_tot_emp = Convert.ToDouble(originZones[this.col_zones_tot_emp]);
            double orig_area = Convert.ToDouble(originZones[this.col_zones_area]);
            
            if (orig_area != 0)
            {
                durableValues[this.col_derivedDurables_totalEmpDensityOrigin] = orig_tot_emp / orig_area;
            }

            // The tour's arrival is tested against the AM peak window and its departure against
            // the PM peak window, with both bounds of each window included.
            var tripStartPeriod = Convert.ToInt32(tours[this.col_tours_arrival]);
            var tripEndPeriod = Convert.ToInt32(tours[this.col_tours_departure]);

            durableValues[this.col_derivedDurables_arrAMPeak] = (AM_PEAK_PERIOD_FIRST <= tripStartPeriod
                                                                && tripStartPeriod <= AM_PEAK_PERIOD_LAST) ? 1 : 0;
            durableValues[this.col_derivedDurables_retPMPeak] = (PM_PEAK_PERIOD_FIRST <= tripEndPeriod
                                                                && tripEndPeriod <= PM_PEAK_PERIOD_LAST) ? 1 : 0;
        }

        /// <summary>
        /// Reads the peak flags from the derived durable row, so DoDerivedDurableValueCalculations
        /// must already have run for the current tour; otherwise stale or unset flags pick the
        /// slots.
        /// </summary>
        protected override void GetCurrentArrivalAndDeparturePeriods(out double arrivalPeriod, out double departurePeriod)
        {
            (Tours as MemoryDataReference<double>).FirstRow();
            var durableValues = DerivedDurableValues.AllData[0] as IList;

            var arrAMPeak = Convert.ToInt32(durableValues[this.col_derivedDurables_arrAMPeak]) == 1;
            var retPMPeak = Convert.ToInt32(durableValues[this.col_derivedDurables_retPMPeak]) == 1;

            // Only two outcomes exist per direction: arrival is slot A or D, and departure is slot
            // J or L, each converted to midnight-based 24-hour time.
            arrivalPeriod = arrAMPeak ? TimeSlot.A.ToMidnightBased24HrTime() : TimeSlot.D.ToMidnightBased24HrTime();
            departurePeriod = retPMPeak ? TimeSlot.J.ToMidnightBased24HrTime() : TimeSlot.L.ToMidnightBased24HrTime();
        }

        protected override void GetPassInformation(out bool hasTransponder, out bool hasTransitPass)
        {
            // With both flags false, the cost and time derivations in DeriveValue are always asked
            // for the case with no transponder and no transit pass.
            hasTransponder = false; //not included within this spec
            hasTransitPass = false; //not included within this spec
        }

        /// <summary>
        /// Dispatches on the exact variable name. The NaN start is overwritten by every matched
        /// branch, and an unknown name that does not contain district throws ArgumentException
        /// instead of returning NaN.
        /// </summary>
        protected override double DeriveValue(string name, TourMode tourMode, int location, int originZone, TimeSlot arrivalPeriod, TimeSlot departurePeriod, bool hasTransponder, bool hasTransitPass)
        {
            var value = double.NaN;

            switch (name)
            {
                case "RT Cost(I5)":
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
                case "retail density dest":
                    value = DeriveRetailDensityDest(location);
                    break;
                case "pop density dest":
                    value = DerivePopulationDensityDest(location);
                    break;
                case "total employment density dest":
                    value = DeriveEmplomentDensityDest(location);
                    break;
                case "transfers":
                    value = DeriveTransfers(tourMode, location, originZone, arrivalPeriod, departurePeriod);
                    break;
                case "transitWaitLT10Mins":
                    value = DeriveXitWaitLT10(tourMode, location, originZone, arrivalPeriod, departurePeriod);
                    break;
                case "transitWaitLT20Mins":
                    value = DeriveXitWaitLT20(tourMode, location, originZone, arrivalPeriod, departurePeriod);
                    break;
                default:
                    // A district name is split on underscores, and each token after the first is
                    // read as a district number; the value is 1 if the destination lies in any of
                    // them. Example: district_3_7 with a destination in district 7 gives 1. A name
                    // with no underscore gives 0, and a non-numeric token makes Convert.ToInt32
                    // throw a FormatException.
                    if (name.Contains("district"))
                    {
                        value = 0;
                        var districts = name.Split('_');
                        for (var d = 1; d < districts.Length; d++)
                        {
                            if ( DeriveDistrictDest(location, Convert.ToInt32(districts[d])) == 1.0 )
                                value = 1.0;
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Not expecting '" + name + "' as a DerivedValue");
                    }

                    break;
            }
            return value;
        }
    }
}
