/*
 * Chooses a stop alternative with a nested logit and returns the chosen alternative's intrinsic
 * value. The constructor reads MaxStops, StopPurposeIds and two optional unavailable-alternative
 * lists from Parameters. It then builds a StopGenAlternativeManager over shared durable and
 * transient value vectors and a recalculation flag. PrepareModel builds the coefficient maps and
 * the nest structure, and SegmentDefinitions must be assigned before Run. Each Run refreshes the
 * value vectors, applies segment coefficients to the alternatives, sets the flag from both steps,
 * and stores the chosen alternative in Choice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    public class StopGenerationSubmodel: ModelComponent, ISubmodel, INestedLogit, ISegmented
    {
        /// <summary>
        /// Parameter keys for the two lists of alternatives that can be marked unavailable;
        /// UseAlternativesB picks which list the manager holds.
        /// </summary>
        const string UnavailableKeyA = "unavailableAlternativesA";
        const string UnavailableKeyB = "unavailableAlternativesB";

        Utils.Utils utils;
        public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }

        StopGenAlternativeManager altManager;
 
        public IDataReference Household { get; set; }
        public IDataReference Person { get; set; }
        public IDataReference Day { get; set; }
        public IDataReference Tour { get; set; }
        public IDataReference FullyJointTour { get; set; }
        public IDataReference TourLevelOfService { get; set; }

        public IDataReference StopsHalfTour1 { get; set; }

        public IDataReference WorkBasedSubtour { get; set; }

        double[] durableValues;
        double[] transientValues;
        RecalculationFlag flag;

        List<int> unavailableAlternativesA;
        List<int> unavailableAlternativesB;
        bool useAlternativesB;
        /// <summary>
        /// Holds segments whose coefficients were zeroed for an out-of-range value. The next
        /// in-range value then reapplies coefficients even if the segment reports no change.
        /// </summary>
        HashSet<SegmentDefinition> zeroedSegments = new HashSet<SegmentDefinition>();

        public int MaxStops { get; protected set; }
        /// <summary>
        /// Forwards to the manager's MaxAvailableStops.
        /// </summary>
        public int AvailablePeriods
        {
            get { return this.altManager.MaxAvailableStops; }
            set { this.altManager.MaxAvailableStops = value; }
        }

        public bool UseAlternativesB
        {
            get { return this.useAlternativesB; }
            // The manager gets the list object itself, not a copy. The setter does not call
            // UpdateAvailability, which is a separate public call.
            set
            {
                this.useAlternativesB = value;
                if (this.useAlternativesB)
                {
                    this.altManager.UnavailableAlts = this.unavailableAlternativesB;
                }
                else
                {
                    this.altManager.UnavailableAlts = this.unavailableAlternativesA;
                }
            }
        }


        public bool AllowNoStops
        {
            get { return this.altManager.AllowNoStops; }
            set { this.altManager.AllowNoStops = value; }
        }

        public void UpdateAvailability()
        {
            this.altManager.UpdateAvailability();
        }

        public StopGenerationSubmodel(IMonteCarlo monteCarlo, ModelComponentBase mcBase) : base(monteCarlo, mcBase)
        {
            this.utils = new Utils.Utils();
            this.NestedLogit = new NestedLogit(monteCarlo);

            // Each purpose id goes through ToString before Convert.ToInt32, so numeric and string
            // parameter values both parse; non-numeric text throws FormatException.
            int maxStops = Convert.ToInt32(this.Parameters["MaxStops"]);
            var purposeIds = new List<int>();
            foreach (object val in this.Parameters["StopPurposeIds"] as IEnumerable)
            {
                purposeIds.Add(Convert.ToInt32(val.ToString()));
            }


            // A missing key gives an empty list.
            if (this.Parameters.ContainsKey("unavailableAlternativesA"))
            {
                this.unavailableAlternativesA = new List<int>();
                foreach (object val in this.Parameters[UnavailableKeyA] as IEnumerable)
                {
                    this.unavailableAlternativesA.Add(Convert.ToInt32(val.ToString()));
                }
            }
            else
            {
                this.unavailableAlternativesA = new List<int>(0);
            }

            if (this.Parameters.ContainsKey("unavailableAlternativesB"))
            {
                this.unavailableAlternativesB = new List<int>();
                foreach (object val in this.Parameters[UnavailableKeyB] as IEnumerable)
                {
                    this.unavailableAlternativesB.Add(Convert.ToInt32(val.ToString()));
                }
            }
            else
            {
                this.unavailableAlternativesB = new List<int>(0);
            }

            // Vector lengths come from row 0 of each coefficient table, so both tables need at
            // least one row.
            this.durableValues = this.utils.PrepareInitialValueVector(this.ModelComponentBase.durableCoeffs[0].Length);  

            this.transientValues = this.utils.PrepareInitialValueVector(this.ModelComponentBase.transientCoeffs[0].Length);     

            this.flag = new RecalculationFlag();

            // The manager starts with list A, which matches the default false of useAlternativesB.
            this.altManager = new StopGenAlternativeManager(maxStops, purposeIds,
                mcBase.altIntrinsicValues, this.unavailableAlternativesA, mcBase.altSpecificConsts, 
                this.durableValues, this.transientValues, 
                mcBase.durableCoeffs, mcBase.transientCoeffs, 
                this.flag);
            this.DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            this.TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
        }

        /// <summary>
        /// Order matters: the shared vectors are filled, segment coefficients are applied, and the
        /// flag is set before the draw.
        /// </summary>
        public override int Run()
        {
            bool hasDurableChanged = false;

            foreach (string coefTableName in this.DurableValueMaps.Keys)
            {
                IDataReference coefTable = this.DataReferences[coefTableName];
                if (coefTable != null)
                {
                    foreach (ArrayToArrayMap durableValueMap in this.DurableValueMaps[coefTableName])
                    {
                        hasDurableChanged |=
                            utils.CopyArrayRange(coefTable.AllData[0] as IList, this.durableValues, durableValueMap);
                    }
                }
            }
            foreach (string coefTableName in this.TransientValueMaps.Keys)
            {
                IDataReference coefTable = this.DataReferences[coefTableName];
                if (coefTable != null)
                {
                    foreach (ArrayToArrayMap transientValueMap in this.TransientValueMaps[coefTableName])
                    {
                        utils.CopyArrayRange(coefTable.AllData[0] as IList, this.transientValues, transientValueMap);
                    }
                }
            }

            bool hasSegmentationChanged = UpdateSegmentations(this.altManager.Alternatives);

            // Same as hasDurableChanged || hasSegmentationChanged; transient-only changes leave
            // the flag false.
            this.flag.NeedsRecalculation = hasDurableChanged ? true : hasSegmentationChanged;

            IAlternative chosen = this.NestedLogit.Choose(this.NestAlternatives, this.flag, this.randomIndexForChoose.Value);

            this.Choice = chosen;
            // The return value is the chosen intrinsic value cast to int, and Choice keeps the
            // full alternative.
            return (int)chosen.IntrinsicValue;
        }


        //******************* NestedLogitModel Propoerties and Methods ***************

        #region NestedLogitModel
        public NestedLogit NestedLogit { get; set; }
        public NestAlternative[] NestAlternatives { get; set; }
        #endregion

        //******************* Segmented Model Properties and Methods *******************

        #region Segmented

        public SegmentDefinition[] SegmentDefinitions { get; set; }

        //This should be called after the SegmentDefinition objects has been created
        protected bool UpdateSegmentations(IList<StopAlternative> alternatives)
        {
            // The result becomes true only when a durable coefficient or an alternative's
            // coefficient update actually changed.
            bool valuesHaveChanged = false;
            foreach (var segDef in this.SegmentDefinitions)
            {
                var data = segDef.DataReference;
                // Each segment's data reference must hold exactly one row, and its value at
                // segDef.Offset selects the coefficients.
                if (data.AllData.Count > 1)
                {
                    var msg = string.Format("DAPNestedSubmodel expected single row of data in {0}.AllData; programmer error", data.Name);
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.EntityHasLessThanMinimumRequiredElements, msg);
                }
                var row = (IList)data.AllData[0];
                var val = Convert.ToInt32(row[segDef.Offset]);
                // An out-of-range value that is a defined OutingPurposes member zeroes that
                // segment's coefficients in every alternative; any other out-of-range value
                // throws.
                if (!segDef.DataRange.Contains(val))
                {
                    if (!Enum.IsDefined(typeof(OutingPurposes), val))
                    {
                        throw new ArgumentOutOfRangeException(string.Format("UpdateSegmentations: {0} is not a valid segmentation value for the segment named {1}", val, segDef.Name));
                    }
                    this.zeroedSegments.Add(segDef);
                    for (int altIdx = 0; altIdx < alternatives.Count; altIdx++)
                    {
                        if (segDef.HasDurableCoefficients)
                        {
                            // Each durable map gives the vector offset whose coefficient is
                            // cleared in every alternative.
                            for (int durableIdx = 0; durableIdx < segDef.CurrentDurableCoefficients.GetLength(0); durableIdx++)
                            {
                                var offset = segDef.DurableMaps[durableIdx].VectorOffset;
                                // Only a nonzero-to-zero change counts. A second out-of-range
                                // value in a row therefore does not force a durable recalculation.
                                if (((Alternative)alternatives[altIdx]).CoefficientsForDurableData[offset] != 0)
                                {
                                    valuesHaveChanged = true;
                                    ((Alternative)alternatives[altIdx]).CoefficientsForDurableData[offset] = 0;
                                }
                            }
                        }
                        if (segDef.HasTransientCoefficients)
                        {
                            for (int transientIdx = 0; transientIdx < segDef.CurrentTransientCoefficients.GetLength(0); transientIdx++)
                            {
                                // Transient coefficients are cleared without marking a change.
                                var offset = segDef.TransientMaps[transientIdx].VectorOffset;
                                ((Alternative)alternatives[altIdx]).CoefficientsForMutableData[offset] = 0;
                            }
                        }
                    }
                }
                else
                {
                    // Alternatives are updated only when the segment's current coefficients
                    // actually changed for this value, or were zeroed by an earlier value.
                    if (segDef.UpdateCurrentCoefficients(val) | this.zeroedSegments.Remove(segDef))
                    {
                        // Because the condition uses the non-short-circuit |, both calls always
                        // run, so the segment leaves zeroedSegments even when its coefficients
                        // also changed.
                        for (int j = 0; j < alternatives.Count; j++)
                        {
                            if (segDef.UpdateCoefficientsForAlternative(alternatives[j], j))
                            {
                                valuesHaveChanged = true;
                            }
                        }
                    }
                }
            }

            return valuesHaveChanged;
        }
        #endregion

        #region ISubmodel Members

        /// <summary>
        /// Dictionary.Add rejects duplicate keys, so this must run once, on empty maps, before Run.
        /// </summary>
        public void PrepareModel()
        {
            if (this.ModelComponentBase.durableCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.durableCoeffMap.Keys)
                {
                    this.DurableValueMaps.Add(key, this.utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, key));
                }
            }

            if (this.ModelComponentBase.transientCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.transientCoeffMap.Keys)
                {
                    this.TransientValueMaps.Add(key, this.utils.GetVectorMap(this.ModelComponentBase.transientCoeffMap, key));
                }
            }


            // ToArray takes a snapshot of the manager's alternatives, and the nest structure from
            // nestList is built over those same alternative objects.
            var alternatives = this.altManager.Alternatives.ToArray();
            this.NestAlternatives = this.NestedLogit.ConstructNestStructureFromNestNodes(this.ModelComponentBase.nestList, alternatives);

            
        }

        #endregion

        #region ISubmodel Members

        /// <summary>
        /// Set by Run to the alternative the nested logit chose.
        /// </summary>
        public object Choice { get; protected set; }

        #endregion
    }
}
