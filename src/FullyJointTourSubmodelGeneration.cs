using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// Chooses the fully joint tour generation alternative for a household, based on the daily activity patterns,
    /// previous tours and overlapping free time windows of its adults and children.
    /// </summary>
    public class FullyJointTourSubmodelGeneration : ModelComponent, ISubmodel, ISegmented
    {
        /// <summary>
        /// One alternative per entry of altIntrinsicValues, all sharing durableValues,
        /// transientValues and the single recalculation flag built in PrepareModel.
        /// </summary>
        public IAlternative[] alternatives;
        private double[] durableValues;
        private double[] transientValues;

        MemoryDataReference<int> householdBaseData;
        MemoryDataReference<int> personBaseData;
        MemoryDataReference<int> householdsModeledData;
        MemoryDataReference<double> personModeledData;
        MemoryDataReference<double> zoneData;

        MemoryDataReference<int> derivedValues;
        MemoryDataReference<double> derivedDoubleValues;
        MultinomialLogit mnl;
        public RecalculationFlag flag;

        Utils.Utils utils;
        #region IComponent Members

        public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }        

        #endregion 

        /// <summary>
        /// Added to the household id to form the random seed, so this choice draws a different
        /// stream from other components seeded by the same household id.
        /// </summary>
        int RandomSeedDecouplerOffset = 7;
        
        //HH Base Data
        int col_hhBase_hhid = -1;
        int col_hhBase_hhinc5s = -1;
        int col_hhBase_hftw = -1;
        int col_hhBase_hptw = -1;
        int col_hhBase_hhsize = -1;
        int col_hhBase_hsen = -1;
        int col_hhBase_hstud = -1;
        int col_hhBase_hnwa = -1;

        //HH Modeled Data
        int col_hhM_nCars = -1;

        //Person Base Data
        int col_personBase_personId = -1;

        //Person Modeled Data
        int col_personModeled_dapid = -1;
        int col_personModeled_tourCount = -1;
        int col_personModeled_slotsArriv = -1;
        int col_personModeled_slotsDeprt = -1;
        int col_personModeled_slotsUsed = -1;


        //Derived (independent) values
        int col_derived_noCarsInHh = -1;
        /// <summary>
        /// Set to 1 when full-time plus part-time workers exceed the car count; for example 2
        /// workers and 1 car gives 1.
        /// </summary>
        int col_derived_workersGTcars = -1;
        int col_derived_hhSizeEqualsTwo = -1;

        int col_derived_nochildreninHh = -1;
        int col_derived_oneAdultinHh = -1;
        int col_derived_3PlusAdultsinHH = -1;
        /// <summary>
        /// Set to 1 only when every adult in the household is on a mandatory pattern, and also left
        /// at 1 when the household has no adults.
        /// </summary>
        int col_derived_All_Adults_MND = -1; //MND=mandatory, all adults that are not on mandatory patterns
        int col_derived_2PlusChildren_NoPrevTour = -1;
        int col_derived_2PlusAdults_NoPrevTour = -1;
        int col_derived_2PlusHhMembers_NoPrevTour = -1;
        int col_derived_xchildrenInHH = -1; //number of children <12 in HH
        /// <summary>
        /// Despite the name, this is 1 when no child is on a mandatory pattern and 0 when at least
        /// one is.
        /// </summary>
        int col_derived_xchildren_MND = -1; //mandatory children
        int col_derived_total_DAP = -1; //total person-days in DAP
        int col_derived_noPrevTour = -1;

        int col_derivedDouble_maxWinChildren = -1;
        int col_derivedDouble_maxWinAdults = -1;
        int col_derivedDouble_maxWinHH = -1;
        int col_derivedDouble_maxWinHHInc = -1;
        int col_derivedDouble_maxWinHHInc4 = -1;
        int col_derivedDouble_maxWinMixAdltChld = -1;

        public FullyJointTourSubmodelGeneration(IMonteCarlo monteCarlo, ModelComponentBase mcBase)
            : base(monteCarlo, mcBase)
        {
            utils = new Utils.Utils();
            mnl = new MultinomialLogit(monteCarlo);
            DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
        }


        /// <summary>
        /// Must run before Run: it builds the coefficient maps, the alternatives and every column
        /// offset that Run reads, all of which stay at -1 or null until then.
        /// </summary>
        public void PrepareModel()
        {
            //map dictionary of lists of indices from independent variables to database columns representing model coefficients 
            //for each alternative that has its own set of non-generic coeffs

            if (ModelComponentBase.durableCoeffMap != null)
            {
                foreach (string key in ModelComponentBase.durableCoeffMap.Keys)
                {
                    // Dictionary.Add throws on a duplicate key, so calling PrepareModel twice on
                    // the same instance fails here.
                    DurableValueMaps.Add(key, utils.GetVectorMap(ModelComponentBase.durableCoeffMap, key));
                }
            }
            if (ModelComponentBase.transientCoeffMap != null)
            {
                foreach (string key in ModelComponentBase.transientCoeffMap.Keys)
                {
                    TransientValueMaps.Add(key, utils.GetVectorMap(ModelComponentBase.transientCoeffMap, key));
                }
            }

            //all alternatives have coeffs, but they are not all distinct,
            //so they are put into common buckets referred to as sets.
            //durableValues array holds the state of distinct coefficients for determining utilities of distinct alternatives.
            //group coefficients by time segment.
            durableValues = new double[ModelComponentBase.durableCoeffs[0].Length];
            // Row 0 sets the width of both value arrays, so every alternative's coefficient rows
            // are expected to match it.
            transientValues = new double[ModelComponentBase.transientCoeffs[0].Length];
            //createrecalculationflag-all recalculationflags point to the same flag
            //when the coefficients for one of them changes, they are all flagged to be recalulated.
            flag = new RecalculationFlag();
            //create separate alternatives using distinct alt specific constants.
            //they will all point to the durablevalues and have their own set of multipliers in durableCoeffs.
            //durables are for values that do not change.  transient are for values that do change within a run, e.g. time segment
            alternatives = this.PrepareAlternativeClasses(durableValues, transientValues, flag);
            //derivedstuff
            //BEGIN PrepareDerived------
            householdBaseData = DataReferences["HouseholdBaseData"] as MemoryDataReference<int>;
            // Each of these references holds one household record at a time, and Run reads only
            // FirstRow.
            householdBaseData.AllocateDataRows(1);
            personBaseData = DataReferences["PersonBaseData"] as MemoryDataReference<int>;
            householdsModeledData = DataReferences["HouseholdModeledData"] as MemoryDataReference<int>;
            householdsModeledData.AllocateDataRows(1);

            personModeledData = DataReferences["PersonModeledData"] as MemoryDataReference<double>;

            zoneData = DataReferences["Zones"] as MemoryDataReference<double>;
            zoneData.AllocateDataRows(1);

            derivedValues = DataReferences["DerivedValues"] as MemoryDataReference<int>;
            derivedValues.AllocateDataRows(1);
            derivedDoubleValues = DataReferences["DerivedDoubleValues"] as MemoryDataReference<double>;
            derivedDoubleValues.AllocateDataRows(1);


            //derived column numbers
            col_hhBase_hhid = householdBaseData.GetDataOffset("hhid");
            col_hhBase_hhinc5s = householdBaseData.GetDataOffset("hhinc5s");
            col_hhBase_hhsize = householdBaseData.GetDataOffset("hhsize");
            col_hhBase_hftw = householdBaseData.GetDataOffset("hftw");
            col_hhBase_hptw = householdBaseData.GetDataOffset("hptw");
            col_hhBase_hsen = householdBaseData.GetDataOffset("hsen");
            col_hhBase_hstud = householdBaseData.GetDataOffset("hstud");
            col_hhBase_hnwa = householdBaseData.GetDataOffset("hnwa");

            col_hhM_nCars = householdsModeledData.GetDataOffset("nCars");
            col_personBase_personId = personBaseData.GetDataOffset("personId");

            col_personModeled_dapid = personModeledData.GetDataOffset("dapid");
            col_personModeled_tourCount = personModeledData.GetDataOffset("tourCount");
            col_personModeled_slotsArriv = personModeledData.GetDataOffset("slotsArriv");
            col_personModeled_slotsDeprt = personModeledData.GetDataOffset("slotsDeprt");
            col_personModeled_slotsUsed = personModeledData.GetDataOffset("slotsUsed");

            col_derived_noCarsInHh = derivedValues.GetDataOffset("noCarsInHh");
            col_derived_workersGTcars = derivedValues.GetDataOffset("workersGTcars");
            col_derived_hhSizeEqualsTwo = derivedValues.GetDataOffset("hhSizeEqualsTwo");
            col_derived_nochildreninHh = derivedValues.GetDataOffset("nochildreninHh");
            col_derived_oneAdultinHh = derivedValues.GetDataOffset("oneAdultinHh");
            // The "gt2" data column means more than two adults, which is why the field reads
            // 3Plus.
            col_derived_3PlusAdultsinHH = derivedValues.GetDataOffset("gt2AdultsinHH");
            col_derived_All_Adults_MND = derivedValues.GetDataOffset("All_Adults_MND");
            col_derived_2PlusChildren_NoPrevTour = derivedValues.GetDataOffset("gt1Child_NoPrevTour");
            col_derived_2PlusAdults_NoPrevTour = derivedValues.GetDataOffset("gt1Adult_NoPrevTour");
            col_derived_2PlusHhMembers_NoPrevTour = derivedValues.GetDataOffset("gt1HhMember_NoPrevTour");
            col_derived_xchildrenInHH = derivedValues.GetDataOffset("xchildrenInHH");
            col_derived_xchildren_MND = derivedValues.GetDataOffset("xchildren_MND");
            col_derived_total_DAP = derivedValues.GetDataOffset("total_DAP");
            col_derived_noPrevTour = derivedValues.GetDataOffset("noPrevTour");

            col_derivedDouble_maxWinChildren = derivedDoubleValues.GetDataOffset("maxWinChildren");
            col_derivedDouble_maxWinAdults = derivedDoubleValues.GetDataOffset("maxWinAdults");
            col_derivedDouble_maxWinHH = derivedDoubleValues.GetDataOffset("maxWinHH");
            col_derivedDouble_maxWinHHInc = derivedDoubleValues.GetDataOffset("maxWinHHInc");
            col_derivedDouble_maxWinHHInc4 = derivedDoubleValues.GetDataOffset("maxWinHHInc4");
            col_derivedDouble_maxWinMixAdltChld = derivedDoubleValues.GetDataOffset("maxWinMixAdltChld");

            //END PrepareDerived------
        }

        /// <summary>
        /// Derives household-level inputs from the current household and its persons, copies mapped
        /// inputs into the shared value arrays, then draws one alternative by multinomial logit.
        /// </summary>
        public override int Run()
        {
            //BEGIN Update Derived Values

            
            //assume derived values as an array of one vector of input data for building indep var.
            //In most cases, this is what we want, since TransponderModels work with one record at a time.
            //if this isn't the case, this should be handled in this transponder file.
            int[] derivedArray = derivedValues.FirstRow();
            double[] derivedDoubleArray = derivedDoubleValues.FirstRow();

            int i = householdBaseData.FirstRow()[col_hhBase_hhid];

            int nCars = householdsModeledData.FirstRow()[col_hhM_nCars];
            // The flag is 1 only for a zero-car household.
            derivedArray[col_derived_noCarsInHh] = nCars != 0 ? 0 : 1;


            int hftw = householdBaseData.FirstRow()[col_hhBase_hftw];
            int hptw = householdBaseData.FirstRow()[col_hhBase_hptw];
            int workers = hftw + hptw;

            derivedArray[col_derived_workersGTcars] = workers > nCars ? 1 : 0;
            int hhSize = householdBaseData.FirstRow()[col_hhBase_hhsize];

            derivedArray[col_derived_hhSizeEqualsTwo] = (hhSize == 2) ? 1 : 0;

            int hsen = householdBaseData.FirstRow()[col_hhBase_hsen];
            int hstud = householdBaseData.FirstRow()[col_hhBase_hstud];
            int hnwa = householdBaseData.FirstRow()[col_hhBase_hnwa];

            //number of adults in hh
            int hhadults = hftw+hptw+hsen+hstud+hnwa;

            //number of children (of any age) in hh
            int children = hhSize - hhadults;
            // Children are counted as household size minus adults; a negative result would set
            // both child flags as if children were present.
            derivedArray[col_derived_nochildreninHh] = children == 0 ? 1 : 0;
            // Set to 1 for any child at all, not just children under 12.
            derivedArray[col_derived_xchildrenInHH] = children == 0 ? 0 : 1;
            derivedArray[col_derived_oneAdultinHh] = (hhadults == 1) ? 1 : 0;
            derivedArray[col_derived_3PlusAdultsinHH] = (hhadults > 2) ? 1 : 0;
            int mnd_adults = 0;
            int mnd_children = 0;
            int total_adults = 0;
            int total_children = 0;
            int children_noprevtour = 0;
            int adults_noprevtour = 0;
            bool noprevtour = false;
            
            bool all_adults_mandatory = true;

            // Looked up on every call rather than cached in PrepareModel.
            int col_ptype = personBaseData.GetDataOffset("ptypeDAP");

            HouseholdTimeWindowCalculator hhtwc = new HouseholdTimeWindowCalculator();

            //get counts over the household's persons
            int prow = 0;
            // Person base rows and person modeled rows are paired by position, so both references
            // must list the same persons in the same order.
            foreach (int[] personIndepVars in personBaseData)
            {
                double[] person = personModeledData.Data[prow];

                PersonType ptype = (PersonType)personIndepVars[col_ptype];
                DailyActivityPatternEnum dapid = (DailyActivityPatternEnum)(int)person[col_personModeled_dapid];
                // Convert.ToInt32 rounds a fractional double to the nearest even integer rather
                // than truncating.
                int tourCount = Convert.ToInt32(person[col_personModeled_tourCount]);

                
                // The slot bit masks are stored as doubles, so masks above 2^53 lose their low
                // bits before they reach PersonTourDaySlots.
                UInt64 slotsArriv = Convert.ToUInt64(person[col_personModeled_slotsArriv]);
                UInt64 slotsDeprt = Convert.ToUInt64(person[col_personModeled_slotsDeprt]);
                UInt64 slotsUsed = Convert.ToUInt64(person[col_personModeled_slotsUsed]);
                PersonTourDaySlots ptds = new PersonTourDaySlots(slotsUsed, slotsArriv, slotsDeprt);
                if (ptype.IsAdult())
                {
                    total_adults++;
                    mnd_adults += dapid.IsMandatoryPattern() ? 1 : 0;
                    if (!dapid.IsMandatoryPattern())
                        all_adults_mandatory = false;
                    adults_noprevtour += (tourCount == 0) ? 1 : 0;
                    // Stays true once any member, adult or child, has no earlier tour.
                    noprevtour = (tourCount == 0) ? true : noprevtour;
                    hhtwc.AddAdultSchedule(ptds);
                }
                else
                {
                    total_children++;
                    children_noprevtour += (tourCount == 0) ? 1 : 0;
                    noprevtour = (tourCount == 0) ? true : noprevtour;
                    hhtwc.AddChildSchedule(ptds);
                    mnd_children += dapid.IsMandatoryPattern() ? 1 : 0;
                }
                prow++;

            }
            derivedArray[col_derived_All_Adults_MND] = all_adults_mandatory ? 1 : 0;
            derivedArray[col_derived_xchildren_MND] = (mnd_children>0) ? 0:1;
            // Counts every person row read, adults and children alike.
            derivedArray[col_derived_total_DAP] = prow;
            derivedArray[col_derived_noPrevTour] = (noprevtour) ? 1 : 0;


            // All of these are reset first because the shared rows keep the previous household's
            // values, and only some branches below write them.
            derivedArray[col_derived_2PlusChildren_NoPrevTour] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinChildren] = 0;
            derivedArray[col_derived_2PlusAdults_NoPrevTour] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinAdults] = 0;
            derivedArray[col_derived_2PlusHhMembers_NoPrevTour] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinHH] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinHHInc] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinHHInc4] = 0;
            derivedDoubleArray[col_derivedDouble_maxWinMixAdltChld] = 0;
            int hhinc = householdBaseData.FirstRow()[col_hhBase_hhinc5s];
            // Log(1 + overlap) keeps a zero overlap at 0; for example an overlap of 3 slots gives
            // log 4, about 1.386.
            double maxWinHH = Math.Log(1 + hhtwc.GetPairwiseMaxFreeTimeOverlapAcrossHousehold());
            double maxWinMixGrp = Math.Log(1 + hhtwc.GetPairwiseMaxFreeTimeOverlapAcrossMixedGroup());
            // The window variables are used only when the matching "two or more without a prior
            // tour" flag is 0, so each pair of flag and window is mutually exclusive.
            if (children_noprevtour > 1)
            {
                derivedArray[col_derived_2PlusChildren_NoPrevTour] = 1;
            }
            else if(total_children>=2)
            {
                derivedDoubleArray[col_derivedDouble_maxWinChildren] = Math.Log(1+hhtwc.GetPairwiseMaxFreeTimeOverlapAcrossChildren());
            }
            if (adults_noprevtour > 1)
            {
                derivedArray[col_derived_2PlusAdults_NoPrevTour] = 1;
            }
            else if(total_adults>=2)
            {
                derivedDoubleArray[col_derivedDouble_maxWinAdults] = Math.Log(1+hhtwc.GetPairwiseMaxFreeTimeOverlapAcrossAdults());
            }
            if (adults_noprevtour + children_noprevtour > 1)
            {
                derivedArray[col_derived_2PlusHhMembers_NoPrevTour] = 1;
            }
            else
            {
                derivedDoubleArray[col_derivedDouble_maxWinHH] = maxWinHH;
                // Income codes below 2 and code 4 get their own copies of maxWinHH; every other
                // code leaves both at 0.
                if (hhinc < 2)
                {
                    derivedDoubleArray[col_derivedDouble_maxWinHHInc] = maxWinHH;
                }
                else if (hhinc == 4)
                {
                    derivedDoubleArray[col_derivedDouble_maxWinHHInc4] = maxWinHH;
                }
                derivedDoubleArray[col_derivedDouble_maxWinMixAdltChld] = maxWinMixGrp;
            }
            //END Update Derived Values

            //BEGIN Call ModelComponent.Run() (to get store independents into alts) sets a flag indicating if segmentations have changed.
            bool recalcDurables = this.UpdateSegmentations(alternatives);

            //convert non-durables from datareference objects to coeff value (arrays) objects (doubles)
            //recalcdurables will get set true if any of these need updating
            foreach (string key in DurableValueMaps.Keys)
            {
                IDataReference dataReference = DataReferences[key];
                if (dataReference != null)
                {
                    foreach (ArrayToArrayMap map in DurableValueMaps[key])
                    {
                        // Only durable copies raise the flag; transient copies change values
                        // without forcing a durable recalculation.
                        recalcDurables |= utils.CopyArrayRange(dataReference.AllData[0] as IList, durableValues, map);
                    }

                }
            }
            foreach (string key in TransientValueMaps.Keys)
            {
                IDataReference dataReference = DataReferences[key];
                if (dataReference != null)
                {
                    foreach (ArrayToArrayMap map in TransientValueMaps[key])
                    {
                        utils.CopyArrayRange(dataReference.AllData[0] as IList, transientValues, map);
                    }
                }
            }
            // All alternatives share this flag, so setting it once makes every alternative
            // recompute its durable utility part.
            flag.NeedsRecalculation = recalcDurables;//performs utilities calcs.	
            //END Call ModelComponent.Run() (to get store independents into alts)
            IAlternative[] ialternatives = alternatives;
            // Reruns of the same household use the same seed and reproduce the same choice.
            IAlternative chosen = mnl.Choose(ialternatives, i + RandomSeedDecouplerOffset);
            Choice = chosen.IntrinsicValue;
            return 0;
        }

        /// <summary>
        /// Alternative i pairs intrinsic value i with constant i and coefficient rows i, so all of
        /// these arrays must have the same length and order.
        /// </summary>
        IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            Utils.Utils utils = new Utils.Utils();
            //get array of alternative values - they are polymorphic, so can be all types.
            object[] objects = ModelComponentBase.altIntrinsicValues;
            int c = objects.Length;
            IAlternative[] alternatives = new IAlternative[c];
            //loop through, creating an alternative for each intrinsic value
            for (int i = 0; i < c; i++)
            {
                //create nonrecalculating alternatives  
                alternatives[i] = new Alternative(
                        objects[i],
                        ModelComponentBase.altSpecificConsts[i],           //consts never change
                        durableValues,
                        mutableValues,
                       ModelComponentBase.durableCoeffs[i],//durables
                        ModelComponentBase.transientCoeffs[i], //mutableCoeffs
                        durablesRecalcFlag);
            }
            return alternatives;
        }

        #region ISubmodel Members

        public object Choice
        {
            get;
            protected set;
        }

        #endregion ISubmodel Members

        #region ISegmented Members

        public SegmentDefinition[] SegmentDefinitions{ get; set; }

        #endregion
    }
}
