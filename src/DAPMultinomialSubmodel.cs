using System;
using System.Collections.Generic;
using ModelFramework;
using System.Collections;
using Utils; 
 
namespace ModelComponent
{
    public class DAPMultinomialSubmodel : DAPSubmodel
    {
        #region "Local Variables"
        /// <summary>
        /// Multinomial logit caller
        /// </summary>
        MultinomialLogit logit;

        /// <summary>
        /// Number of alternatives
        /// </summary>
        IAlternative[] alternatives;

        RecalculationFlag durablesRecalcFlag;
        #endregion
        #region "Constructors and Initialization"

        /// <summary>
        /// Constructor initializes MultinomialLogit,
        /// </summary>
        public DAPMultinomialSubmodel(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            // The flag is created here so base.PrepareModel and PrepareAlternativeClasses can
            // share it before any Choose.
            this.logit = new MultinomialLogit(monteCarlo);
            this.durablesRecalcFlag = new RecalculationFlag();
        }
        /// <summary>
        /// Prepares alternative classes to be sent to the logit class
        /// </summary>
        public override void PrepareModel()
        {
            // The base builds durableValues and transientValues first. Alternatives keep
            // references to them, so this order is required.
            base.PrepareModel();
            this.alternatives = PrepareAlternativeClasses(this.durableValues, this.transientValues, durablesRecalcFlag);
        }
        #endregion
        /// <summary>
        /// Preparation: for DAP, tours are grouped in several ways (alternatives).
        /// For each grouping: 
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
            // Intrinsic values are converted to int, because Choose casts the chosen value back to
            // int.
            List<int> lChoices = lUtils.ConvertObjectArrayToInt(this.ModelComponentBase.altIntrinsicValues);

            IAlternative[] lAlternatives = new IAlternative[lChoices.Count];
            for (int i = 0; i < lChoices.Count; i++)
            {
                lAlternatives[i] = new Alternative(lChoices[i], this.ModelComponentBase.altSpecificConsts[i], durableValues, mutableValues, this.ModelComponentBase.durableCoeffs[i], this.ModelComponentBase.transientCoeffs[i], durablesRecalcFlag);
            }
            return lAlternatives;
        }
        /// <summary>
        /// Performs user choice by calling underlying logit class.
        /// </summary>
        /// <param name="durablesChanged"></param>
        /// <param name="randomIndex"></param>
        /// <returns></returns>
        protected override int Choose( bool durablesChanged, int randomIndex)
        {            
            bool changed = this.UpdateSegmentations();
            // The flag is set if the caller saw durable changes or a segmentation swapped
            // coefficients.
            durablesRecalcFlag.NeedsRecalculation = (durablesChanged ? true : changed);
            IAlternative loFinalResult = this.logit.Choose(this.alternatives, randomIndex);
            return (int)loFinalResult.IntrinsicValue;
        }
        /// <summary>
        /// The standard procedure for sorting datarreferences into Segmentations. For each DataReference in the
        /// ISegmented object, makes sure we haven't alreadfy yelt sorted it into the coefficients and uses the given data index to 
        /// switch to a new segmentation if possible.
        /// 
        /// Is called at the beginning of Choose.
        /// </summary>
        /// <returns>Indication of whether the durables recalculation flag should be set</returns>
        protected bool UpdateSegmentations()
        {
            bool durablesChanged = false;
            ISegmented seggy = null;
            if (!(this is ISegmented))
                return durablesChanged;

            seggy = this as ISegmented;
            foreach (SegmentDefinition segdef in seggy.SegmentDefinitions)
            {
                IDataReference dataRef = segdef.DataReference;
                // Each segment key is read from one row, so more than one row is rejected rather
                // than guessing which row to use.
                if (dataRef.AllData.Count > 1)
                {
                    string msg = string.Format("DAPMultinomialSubmodel expected single row of data in {0}.AllData; programmer error", dataRef.Name);
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidTreatmentReferenceInUIntIndicator,msg);
                }
                // The value at segdef.Offset picks the segment. It must convert to Int32.
                int dataKey = Convert.ToInt32((dataRef.AllData[0] as IList)[segdef.Offset]);
                // Per-alternative coefficients are updated only when the segment key changed,
                // which avoids recomputing for repeat keys.
                if (segdef.UpdateCurrentCoefficients(dataKey))
                {
                    for (int i = 0; i < this.alternatives.Length; i++)
                    {
                        if (segdef.UpdateCoefficientsForAlternative(this.alternatives[i], i))
                            durablesChanged = true;
                    }
                }
            }
            return durablesChanged;
        }
    }
}
