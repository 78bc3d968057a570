using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using ModelFramework;
using Utils;
using Newtonsoft.Json;

namespace ModelComponent
{
    /// <summary>
    /// Chooses a car-ownership outcome for each household by multinomial logit, or by nested logit
    /// when nests are configured, and writes one output row per household.
    /// </summary>
    public class AA : NestedModelComponent
    {
        Utils.Utils utils;

        // allows creation of our own event handler to support an EventHandler that takes a string
        public delegate void ModelComponentStatusUpdateHandler(string currentStatus);
        public event ModelComponentStatusUpdateHandler StatusUpdateEvent;
        private void UpdateStatus(string status)
        {
            // The null check avoids invoking the event when nothing has subscribed.
            if (StatusUpdateEvent != null) StatusUpdateEvent(status);
        }

        // system parameters
        public IList<int> AlternativeIntrinsicValues { get; set; }
        public IList<string> AlternativeNames { get; set; }

        // input resources
        public IDataReference Households {get; set;}
        public IDataReference ZoneAttributes { get; set; }

        // output resources
        public IOutputDataReference OutputNCars { get; set; }

        // internal variables
        IAlternative[] alternatives;

        private string[] ExpectedDataNames = new string[] {"householdId", "zoneId", "work_tr_pk", "work_walk", "areatype", "income", 
                                                           "adults", "workers_f", "workers_p", "schooldriv", "preschool", "schoolpred"};

        /// <summary>
        /// Alternatives are defined by the base configuration: intrinsic value i and name i belong
        /// to the same alternative.
        /// </summary>
        public AA(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
        {
            // super constructor
            utils = new Utils.Utils();
            MonteCarlo = monteCarlo;
            ModelComponentBase = modelComponentBase;
            AlternativeIntrinsicValues = utils.ConvertObjectArrayToInt(modelComponentBase.altIntrinsicValues);
            AlternativeNames = modelComponentBase.altNames;
        }

        public AA()
        {
        }

        /// <summary>
        /// Run returns -1 without touching any data unless all three data references have been
        /// assigned.
        /// </summary>
        public bool ReadyToRun()
        {
            Console.WriteLine("in AA.ReadyToRun()");
            if (Households == null) return false;
            if (ZoneAttributes == null) return false;
            if (OutputNCars == null) return false;
            return true;
        }

        public override int Run()
        {
            if (!ReadyToRun()) return -1;

            int numHH = 0;              // for tracing/debugging

            // prepare the durable utility coefficient vector and map
            Utils.Utils u = new Utils.Utils();
            // The durable vector is sized from the first alternative's coefficient row, so every
            // alternative's row must have the same length.
            double[] durableValues = u.PrepareInitialValueVector(ModelComponentBase.durableCoeffs[0].Length);

            // prepare the mutable utility coefficient vector and map
            double[] mutableValues = new double[ModelComponentBase.transientCoeffs[0].Length];

            // prepare the utility specifications for each alternative
            var durablesRecalcFlag = new RecalculationFlag();
            // Starting with true makes the first household compute durable utility even if nothing
            // is reported as changed.
            durablesRecalcFlag.NeedsRecalculation = true;
            // One bin per alternative, indexed by intrinsic value at the tally step. Intrinsic
            // values must therefore run from 0 to count-1; with four alternatives, values 0 to 3
            // fit and a value of 4 is only logged.
            int[] bins = new int[PrepareAlternativeClasses(durableValues, mutableValues, durablesRecalcFlag)];

            // Nests are built over the alternatives just created, so this must follow
            // PrepareAlternativeClasses.
            PrepareNests(alternatives);

            // prepare the MNL decision protocol
            MultinomialLogit mnl = null;
            NestedLogit nlogit = null;
            // A missing or empty nest list falls back to plain multinomial logit; the same test
            // picks the chooser per household.
            if (NestNodes == null || NestNodes.Length == 0)
            {
                mnl = new MultinomialLogit(MonteCarlo);
            }
            else
            {
                nlogit = new NestedLogit(MonteCarlo);
            }

            // GIS zone id for zones that are out zone-context
            int externalZoneId = -1;

            // prepare the coeff maps - these map to the variable names by position not by name comparison
            // assume the Y data is in the first two fields (0,1) of the input data (i.e. subtract 2 from the indicies) 
            // COMPATIBILITY BUG WARNING: coeff indicies are based on input tables that have varnames in the first column
            List<ArrayToArrayMap> durableHhMap = u.GetVectorMap(ModelComponentBase.durableCoeffMap, Households.Name);//"households.csv"
            List<ArrayToArrayMap> durableZoneMap = u.GetVectorMap(ModelComponentBase.durableCoeffMap, ZoneAttributes.Name);//"zonedata.csv"
            List<ArrayToArrayMap> transientHhMap = u.GetVectorMap(ModelComponentBase.transientCoeffMap, Households.Name);//"households.csv"
            List<ArrayToArrayMap> transientZoneMap = u.GetVectorMap(ModelComponentBase.transientCoeffMap, ZoneAttributes.Name);//"zonedata.csv"

            IList zoneDataLookupTable = ZoneAttributes.AllData;

            // Each row carries the household id in column 0 and the zone id in column 1; the
            // coefficient maps index the columns after these.
            foreach (var inputDataRow in Households)             // 'Households' is the data table of households being processed in this run of the model
            {
                IList inputDataRowList = inputDataRow as IList;
                int yDataImmut = Convert.ToInt32(inputDataRowList[0]);      // the immutable part of the Y-Data
                int zoneId = Convert.ToInt32(inputDataRowList[1]);          // NOTE: this zoneId is how GIS zone Id column appears in the SQL Server tables

                // recalculate any durable unalternative-specific utility when the zone changes or household context changes
                bool flag = false;
                // build the updated outcome-specific durable utility terms
                foreach (ArrayToArrayMap map in durableHhMap)
                    flag |= u.CopyArrayRange(inputDataRowList, durableValues, map);

                // Zone rows are ordered by zone id, so zone z is row z - 1. Id -1 skips the zone
                // terms, leaving the previous household's zone values in the vector.
                if (zoneId != externalZoneId)  // can't index by this key (zoneId) because it's not a valid dictionary which we used to do - the zone column was formerly the index
                {
                    foreach (ArrayToArrayMap map in durableZoneMap)
                        flag |= u.CopyArrayRange(zoneDataLookupTable[zoneId - 1] as IList, durableValues, map);
                }

                // assign the durability flag - when false, the recalc class will not execute
                durablesRecalcFlag.NeedsRecalculation = flag;
                // convert the named columns to the utility variables in the design vector
                foreach (ArrayToArrayMap map in transientHhMap)
                    u.CopyToDoubleArray(inputDataRowList, mutableValues, map);

                if (zoneId != externalZoneId)   // can't index by this key (zoneId) because it's not a valid dictionary
                {
                    // An unreadable zone row is only logged; the household is still chosen using
                    // whatever transient zone values remain from earlier rows.
                    try
                    {
                        foreach (ArrayToArrayMap map in transientZoneMap)
                            u.CopyToDoubleArray(zoneDataLookupTable[zoneId - 1] as IList, mutableValues, map);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Zone {0} may be out of bounds", zoneId);
                    }
                }

                // choose the alternative for this round
                IAlternative chosen = null;
                if (NestNodes == null || NestNodes.Length == 0)
                {
                    chosen = mnl.Choose(alternatives, yDataImmut);
                }
                else
                {
                    // Only the nested chooser receives the recalculation flag; the alternatives
                    // also hold the same flag instance.
                    chosen = nlogit.Choose(NestAlternatives, durablesRecalcFlag, yDataImmut);
                }


                // store within-zone outcome of this choice
                object[] yRecordOut = new object[] { yDataImmut, chosen.IntrinsicValue };

                // The output row pairs the household id with the chosen intrinsic value.
                OutputNCars.AddData(yRecordOut);

                // optionally perform trace calculations
                try
                {
                    // An intrinsic value outside the bin range is logged and the household is not
                    // counted, but its output row is already written.
                    bins[(int)chosen.IntrinsicValue]++;
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Bin index {0} may be out of bounds", chosen.IntrinsicValue);
                }

                // report progress once per chunk of households
                if (Households.SuggestedChunkSize != 0)
                    if(numHH++ % Households.SuggestedChunkSize == 0)
                        UpdateStatus("chunk processed");
            } // next household

            WriteResults(bins, alternatives);
            return 0;
        }

        public void WriteResults(int[] bins, IAlternative[] alternatives)
        {
            // print results to the console
            Console.WriteLine("AA result statistics:");
            int cnt = 0;
            foreach (IAlternative alt in alternatives)
            {
                // Bins are printed by position, while they were filled by intrinsic value; the two
                // agree only when alternative i has intrinsic value i.
                Console.WriteLine("Alt Intrinsic Value {0}: {1}", alt.IntrinsicValue, bins[cnt++]);
            }

            // clean up
            OutputNCars.SaveData();
        }


        /// <summary>
        /// Prepares a set of alternatives. Each alternative is distinguished 
        /// by its intrinsic value.
        /// </summary>
        /// <param name="durableValues">The durable utility variable vector shared by all alternatives.</param>
        /// <param name="mutableValues">The transient utility variable vector shared by all alternatives.</param>
        /// <param name="durablesRecalcFlag">Flag telling the alternatives whether durable utility needs recalculation.</param>
        /// <returns>The number of alternatives prepared.</returns>
        private int PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            // prepare the alternatives and return
            alternatives = new IAlternative[AlternativeIntrinsicValues.Count];
            // Alternative i takes constant and coefficient row i. All alternatives share the same
            // value arrays and flag, so each per-household copy in Run reaches every one of them.
            for (int i = 0; i < AlternativeIntrinsicValues.Count; ++i)
            {
                alternatives[i] = new Alternative
                (
                    AlternativeIntrinsicValues[i],
                    ModelComponentBase.altSpecificConsts[i],
                    durableValues,           // per zone
                    mutableValues,           // per household
                    ModelComponentBase.durableCoeffs[i],
                    ModelComponentBase.transientCoeffs[i],
                    durablesRecalcFlag
                );
            }
            return alternatives.Length;
        }
    }
}
