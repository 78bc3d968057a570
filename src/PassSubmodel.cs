using System;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// Computes passenger mode user choice.
    /// </summary>
    public class PassSubmodel : ModelComponent, ISubmodel
    {
        #region "Declare variables"

        #region "ISubmodel Implementations"
        public IAlternative[] alternatives;
        #endregion


        protected double[] durableValues;
        protected double[] transientValues;
        protected MultinomialLogit mnl;
        public RecalculationFlag flag;
        public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }
        public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }
        protected Utils.Utils utils;

        #endregion

        #region "Constructors and Initialization"


        /// <summary>
        /// Constructor calls base constructor and creates the logit caller and the value maps.
        /// </summary>
        public PassSubmodel(IMonteCarlo monteCarlo, ModelComponentBase mcBase)
            : base(monteCarlo, mcBase)
        {
            // The Utils instance is created before PrepareModel, which uses it to build the value
            // maps.
            this.utils = new Utils.Utils();
            this.mnl = new MultinomialLogit(monteCarlo);
            this.DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            this.TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();

        }
        /// <summary>
        /// Needs to be called before run, after DataReferences, InputCoefficients have beenset
        /// i.e. once at beginning of each model year run
        /// </summary>
        public void PrepareModel()
        {
            // durabeCoeffMap and durableCoeffs taken from xml Config file
            if (ModelComponentBase.durableCoeffMap != null)
            {
                // Every key in the durable coefficient map must be a data reference name, because
                // Run looks each key up in DataReferences.
                foreach (var mapKey in ModelComponentBase.durableCoeffMap.Keys)
                {
                    // Dictionary.Add throws on a duplicate key, so calling PrepareModel twice on
                    // the same instance fails here.
                    DurableValueMaps.Add(mapKey, utils.GetVectorMap(ModelComponentBase.durableCoeffMap, mapKey));
                }
            }
            if (ModelComponentBase.transientCoeffMap != null)
            {
                foreach (var mapKey in ModelComponentBase.transientCoeffMap.Keys)
                {
                    TransientValueMaps.Add(mapKey, utils.GetVectorMap(ModelComponentBase.transientCoeffMap, mapKey));
                }
            }

            // Row 0 fixes the vector width, so every alternative's coefficient row must be this
            // long. With no rows, this line throws.
            durableValues = new double[ModelComponentBase.durableCoeffs[0].Length];
            transientValues = new double[ModelComponentBase.transientCoeffs[0].Length];
            // One flag is shared by all alternatives. Setting it once in Run marks every
            // alternative's durable part for recalculation.
            this.flag = new RecalculationFlag();
            // The alternatives hold these exact arrays, so later copies into durableValues and
            // transientValues reach them without rebuilding.
            this.alternatives = this.PrepareAlternativeClasses(durableValues, transientValues, this.flag);
        }

        #endregion
        /// <summary>
        /// Copies durable and transient values from the data references into the value vectors,
        /// sets the recalculation flag and chooses an alternative.
        /// </summary>
        /// <returns>0 for success</returns>
        public override int Run()
        {
            // This becomes true if the segment coefficients or any durable copy change, and only
            // then are the cached durable utilities recomputed.
            bool durablesChanged = false;
            //get any durable data references that haven't been sorted into segmentations yet and use them if possible
            if (this is ISegmented)
            {
                durablesChanged = (this as ISegmented).UpdateSegmentations(this.alternatives);
            }

            IDataReference dataRef;
            foreach (string key in this.DurableValueMaps.Keys)
            {
                dataRef = this.DataReferences[key];
                // Keys whose data reference is null are skipped, and the earlier values stay in
                // the vector.
                if (dataRef != null)
                {
                    foreach (ArrayToArrayMap valueInRow in this.DurableValueMaps[key])
                        durablesChanged |= this.utils.CopyArrayRange(dataRef.AllData[0] as IList, this.durableValues, valueInRow);
                }
            }

            IDataReference trDataRef;
            foreach (string key in this.TransientValueMaps.Keys)
            {
                trDataRef = this.DataReferences[key];
                if (trDataRef != null)
                {
                    foreach (ArrayToArrayMap valueInRow in this.TransientValueMaps[key])
                    {
                        // Transient changes are not tracked, because the transient part is
                        // expected to be evaluated on every choice.
                        this.utils.CopyArrayRange(trDataRef.AllData[0] as IList, this.transientValues, valueInRow);
                    }
                }
            }

            this.flag.NeedsRecalculation = durablesChanged;
            // randomIndexForChoose must have a value here; if it is null, reading Value throws.
            IAlternative loFinalResult = this.mnl.Choose(this.alternatives, this.randomIndexForChoose.Value);
            this.Choice = loFinalResult.IntrinsicValue;
            return 0;

        }
        #region "Alternative Creation"
        /// <summary>
        /// Preparation: one alternative for each intrinsic value.
        /// For each alternative:
        ///    Prepare an Alternative with:
        ///       Intrinsic value for choice,
        ///       vector of data values, vector of coefficients, precalc flag
        /// Performed only once during init.
        /// </summary>
        /// <param name="durableValues"></param>
        /// <param name="mutableValues"></param>
        /// <param name="durablesRecalcFlag"></param>
        /// <returns></returns>
        private IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            Utils.Utils lUtils = new Utils.Utils();
            // Alternative i takes constant i and coefficient row i, so these arrays must match
            // altIntrinsicValues in length and order.
            Object[] choices = this.ModelComponentBase.altIntrinsicValues;
            IAlternative[] lAlternatives = new IAlternative[choices.Length];
            for (int i = 0; i < choices.Length; i++)
            {
                lAlternatives[i] = new Alternative(choices[i], this.ModelComponentBase.altSpecificConsts[i], durableValues, mutableValues, this.ModelComponentBase.durableCoeffs[i], this.ModelComponentBase.transientCoeffs[i], durablesRecalcFlag);
            }
            return lAlternatives;
        }
        #endregion
        #region "Properties"

        public object Choice { get; protected set; }
        #endregion
    }
}
