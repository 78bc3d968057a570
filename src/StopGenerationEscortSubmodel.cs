using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using ModelFramework;
using Utils;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Chooses escort stops for a tour with a nested logit. Every alternative shares one durable
    /// array and one transient array, so a single copy per Run updates them all.
    /// </summary>
    public class StopGenerationEscortSubmodel : ModelComponent, ISubmodel, ModelFramework.INestedLogit
    {
        #region Private Members

        private Utils.Utils utils;

        private IAlternative[] alternatives;

        #region Choice Calculation Members
        //state fields, guaranteed by PrepareModel, to be the same
        //  across submodels that share the same coefficient definitions
        //  (coefficient sets and value order)
        private double[] durableValues;
        private double[] transientValues;
        #endregion Choice Calculation Members

        private RecalculationFlag flag;

        #endregion Private Members

        #region Properties

        /// <summary>
        /// Used to map the durable values, represented as an array, to the bank of values used by each alternative.
        /// </summary>
        public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }

        /// <summary>
        /// Used to map the transient values, represented as an array, to the bank of values used by each alternative.
        /// </summary>
        public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }

        #region Data References

        public IDataReference Person { get; set; }

        public IDataReference Day { get; set; }

        public IDataReference Tour { get; set; }

        public IDataReference TourLevelOfService { get; set; }

        public IDataReference Household { get; set; }

        #endregion

        #region INestedLogit Members

        public Object Choice { get; protected set; }
        public NestedLogit NestedLogit { get; set; }
        public NestAlternative[] NestAlternatives { get; set; }

        #endregion

        #endregion Properties

        #region Constructor

        public StopGenerationEscortSubmodel(IMonteCarlo monteCarlo, ModelComponentBase mcBase)
            : base(monteCarlo, mcBase)
        {
            // Each instance holds its own helper, value arrays and flag, so instances never share
            // mutable state through these members.
            this.utils = new Utils.Utils();

            this.NestedLogit = new NestedLogit(monteCarlo);

            this.DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            this.TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
        }

        #endregion Constructor

        #region Implementation

        /// <summary>
        /// Initializes data and other members required for the submodel
        /// </summary>
        public void PrepareModel()
        {
            //we just need to prepare the mapping once -- maps between:
            //  IDataReference instances -- Datastore.DataObjects.Row
            //  and ModelComponent abstractions -- double[] durableValues and double[] transientValues
            if (this.ModelComponentBase.durableCoeffMap != null)
            {
                foreach (String reference in this.ModelComponentBase.durableCoeffMap.Keys)
                {
                    // Dictionary.Add throws on a key it already holds, so PrepareModel must run
                    // only once per instance.
                    this.DurableValueMaps.Add(reference, this.utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, reference));
                }
            }

            if (this.ModelComponentBase.transientCoeffMap != null)
            {
                foreach (String reference in this.ModelComponentBase.transientCoeffMap.Keys)
                {
                    this.TransientValueMaps.Add(reference, this.utils.GetVectorMap(this.ModelComponentBase.transientCoeffMap, reference));
                }
            }

            //following RTM, this assumes the same coefficient definitions
            //  are shared across an entire submodel configuration
            //  AND that submodel configurations
            //  that use the same coefficient sets also should share the same value ordering

            //state fixed across individuals for a given submodel configuration
            this.durableValues = new double[this.ModelComponentBase.durableCoeffs[0].Length];
            // Array sizes come from the first coefficient row, so every alternative's coefficient
            // vector must be that length.
            this.transientValues = new double[this.ModelComponentBase.transientCoeffs[0].Length];
            //flag used to mark whether or not we need to recalculate the durables
            this.flag = new RecalculationFlag();

            this.alternatives = PrepareAlternativeClasses(durableValues, transientValues, flag);
            this.NestAlternatives = this.NestedLogit.ConstructNestStructureFromNestNodes(this.ModelComponentBase.nestList, this.alternatives);
        }

        private IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            object[] intrinsicValues = this.ModelComponentBase.altIntrinsicValues;
            IAlternative[] alternatives = new IAlternative[intrinsicValues.Length];

            for (int i = 0; i < intrinsicValues.Length; i++)
            {
                //optimization that allows us to not have to replicate as many copies of the coefficients if they represent the same
                //vector across a calculation
                double[] durableCoeffValues = this.ModelComponentBase.durableCoeffs.Length == 1 ? this.ModelComponentBase.durableCoeffs[0] : this.ModelComponentBase.durableCoeffs[i];

                alternatives[i] = new Alternative(
                    intrinsicValues[i],
                    this.ModelComponentBase.altSpecificConsts[i],
                    durableValues,
                    mutableValues,
                    durableCoeffValues,
                    this.ModelComponentBase.transientCoeffs[i],
                    durablesRecalcFlag);
            }

            return alternatives;
        }

        /// <summary>
        /// Returns the IntrinsicValue of the chosen alternative as an int, which means it must
        /// convert to an integer.
        /// </summary>
        public override int Run()
        {

            //clear the calc flag
            this.flag.NeedsRecalculation = false;

            //DERIVED DURABLE VALUES 
            //    first iterate through all references in the DurableValueMaps object, which had its map populated in PrepareModel().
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
                        // Any changed durable value marks all alternatives for recalculation,
                        // because they share this flag.
                        this.flag.NeedsRecalculation |= this.utils.CopyArrayRange(data, this.durableValues, map);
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
                        this.utils.CopyArrayRange(data, this.transientValues, map);
                    }
                }
            }
            // calculate everything we need to perform this iteration
            // (which may be a combination of both static state and dynamic state)
            // then do the utility calc

            IAlternative utilityChoice = (IAlternative)this.NestedLogit.Choose(this.NestAlternatives, this.flag, this.randomIndexForChoose.Value);
            this.Choice = utilityChoice;
            return Convert.ToInt32(utilityChoice.IntrinsicValue);


        }


        #endregion Implementation
    }
}
