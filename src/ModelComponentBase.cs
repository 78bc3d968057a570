using ModelFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModelComponent
{
    /// <summary>
    /// Concrete instance of <see cref="ModelFramework.ComponentBase"/> that describes the properties of a typical logit model.
    /// </summary>
    public class ModelComponentBase : ComponentBase
    {


        /// <summary>
        /// Gets or sets the type of logit model used for discrete choice (Placeholder - not currently used?)
        /// </summary>
        public string logitType { get; set; }

        /// <summary>
        /// Gets or sets a List of <see cref="ModelFramework.NestNode"/> objects
        /// </summary>
        public NestNode[] nestList { get; set; }
        
        /// <summary>
        /// Gets or sets a list of string names for each discrete choice alternative, corresponding with a nestList object of logit tree structures
        /// </summary>
        public string[] altNames { get; set; }  // Just a list of alternative names

        /// <summary>
        /// Gets or sets a list of intrinsic values for each discrete choice alternative, corresponding with a nestList object of logit tree structures
        /// </summary>
        private object[] _altIntrinsicValues;
        /// <summary>
        /// Read as objects because the JSON may carry any type here.
        /// </summary>
        public object[] altIntrinsicValues
        {
            get { return this._altIntrinsicValues; }
            set { this._altIntrinsicValues = value; }
		}
        
        /// <summary>
        /// Gets or sets a list of theta dispersion parameter values for each discrete choice alternative, corresponding with a nestList object of logit tree structures
        /// </summary>
        private double[] _altThetas;
        public double[] altThetas
        {
            get { return this._altThetas;}
            set { this._altThetas = value; }
        }

        /// <summary>
        /// Gets or sets a list of the alternative specific constants for each discrete choice alternative.
        /// </summary> 
        public double[] altSpecificConsts { get; set; }

        /// <summary>
        /// Gets or sets a two-dimensional jagged array of durable coefficients.  Indexed by discrete alternative, and theta parameter.
        /// </summary>
        public double[][] durableCoeffs { get; set; }

        /// <summary>
        /// Gets or sets a dictionary of indicator variables for durable coefficients.
        /// </summary>
        public Dictionary<string, string> durableIndicatorColumns { get; set; }  // a dictionary of all variables used for durable indicator columns

        /// <summary>
        /// Gets or sets a dictionary of string to two-dimensional integer arrays that map durable coefficent indexes, and predictor columns in the predictors dictionary.
        /// </summary>
        public Dictionary<string, int[][]> durableCoeffMap { get; set; } // a 2-d array of indices identifying which coefficient is used for which variable (representative utility component) and which class (size function component). 
        
        /// <summary>
        /// Gets or sets a two-dimensional jagged array of transient coeficients. Indexed by discrete choice alternative, and theta parameter
        /// </summary>
        public double[][] transientCoeffs { get; set; }
        /// <summary>
        /// True only for a non-null, non-empty array, so an empty transientCoeffs counts as having
        /// none.
        /// </summary>
        public bool HasTransientCoeffs {
            get { return transientCoeffs != null && transientCoeffs.Length > 0;}
        }

        /// <summary>
        /// Gets or sets a dictionary of string to two-dimensional integer arrays that map transient coefficent indexes, and predictor columns in the predictors dictionary. 
        /// </summary>
        public Dictionary<string, int[][]> transientCoeffMap { get; set; }
        
        /// <summary>
        /// Gets or sets a dictionary of segmentation expressions to two-dimensional integer arrays containing indices, thallowing variables in the predictors dictionary to pickup the right alternative specific coeficients for the various discrete alternatives.
        /// </summary>
        public Dictionary<string, int[][]> altSpecificValuesMap { get; set; }
 
        /// <summary>
        /// Gets or sets the definitions of various segments for running the model, must be defined if the ModelComponentBase implements the <see cref="ModelFramework.ISegmented"/> interface
        /// </summary>
        public List<Dictionary<string, object>> segmentDefinitions { get; set; }

        /// <summary>
        /// Gets or sets the definitions of coeficient selection rules for discrete choice segmentation, must be defined if the ModelComponentBase implements the <see cref="ModelFramework.ISegmented"/> interface  
        /// </summary>
        public List<Dictionary<string, object>> segmentCoeffMap { get; set; }

        /// <summary>
        /// Gets or sets a dictionary that describes the size function to be used with this logit model, must be defined if the ModelComponentBase implements the <see cref="ModelFramework.ISizeFunctionComponent"/> interface.
        /// </summary>
        public Dictionary<string, object> sizeFunction { get; set; }
        public Dictionary<string, int[][]> sizeFunctionDurableCoeffMap { get; set; }
        public Dictionary<string, int[][]> sizeFunctionTransientCoeffMap { get; set; }
        public List<Dictionary<string, object>> sizeFunctionSegmentDefinitions { get; set; }
        public List<Dictionary<string, object>> sizeFunctionSegmentCoeffMap { get; set; }

        /// <summary>
        /// Instantiates an array of <see cref="ModelFramework.SegmentDefinition"/> objects, given a definition in the json file.
        /// </summary>
        /// <param name="factory">a <see cref="ModelFramework.SegmentDefinitionFactory"/> object for ceating segments from json descriptors</param>
        /// <param name="parent">an <see cref="ModelFramework.ISegmented"/> instance that defines segments to be used with this component</param>
        /// <returns>an array of <see cref="ModelFramework.SegmentDefinition"/> objects.</returns>
        public SegmentDefinition[] CreateSegmentationReferences(SegmentDefinitionFactory factory, ISegmented parent)
        {
            // A segmented component must supply segmentDefinitions; an empty list is allowed and
            // gives zero segments without calling the factory.
            if (segmentDefinitions == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidSerializedData, String.Format("Component is marked as ISegmented there is no incoming segmentation information:  component {0}", parent.GetType()));
            }

            SegmentDefinition[] segmentDefs;

            if (segmentDefinitions.Count == 0)
            {
                segmentDefs = new SegmentDefinition[0];
            }
            else
            {
                segmentDefs = factory.CreateSegmentDefinitions(segmentDefinitions, segmentCoeffMap);
            }

            // The result is assigned to the parent as well as returned.
            parent.SegmentDefinitions = segmentDefs;
            return segmentDefs;
        }

        /// <summary>
        /// Needs sizeFunction plus at least one of the durable or transient size-function
        /// coefficient maps, otherwise it throws; segDefFactory is not used.
        /// </summary>
        public void CreateSizeFunction(SizeFunctionFactory factory, SegmentDefinitionFactory segDefFactory, ISizeFunctionConsumer parent)
        {
            if (sizeFunction == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidSerializedData, String.Format("Component is marked as ISizeFunctionConsumer but there is no incoming Size function information:  component {0}", parent.GetType()));
            }

            if (this.sizeFunctionDurableCoeffMap == null && this.sizeFunctionTransientCoeffMap == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidSerializedData, String.Format("Component is marked as ISizeFunctionConsumer but sizeFunctionDurableCoeffMap and sizeFunctionTransientCoeffMap cannot both be null: component {0}", parent.GetType()));
            }

            parent.SizeFunction = factory.CreateSizeFunction(this.sizeFunction, this.sizeFunctionSegmentDefinitions, this.sizeFunctionSegmentCoeffMap);
        }

        /// <summary>
        /// Writes the properties (by name) of this ModelComponentBase instance to a string, by type.
        /// Other derived classes of ComponentBase must override this method to make it show properly.
        /// </summary>
        /// <returns>A string representation of this ModelComponentBase instance</returns>
        public override string ToString()
        {
            // Lists only the name and array lengths, showing 0 for null arrays.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("******* Dump of ModelComponentBase:  *******\n");

            sb.AppendFormat("modelComponentName = {0}\n", this.modelComponentName);
            sb.AppendFormat("nestList length = {0}\n", this.nestList == null ? 0 : this.nestList.Length);
            sb.AppendFormat("altNames length = {0}\n", this.altNames == null ? 0 : this.altNames.Length);
            sb.AppendFormat("altIntrinsicValues length  = {0}\n", this.altIntrinsicValues == null ? 0 : this.altIntrinsicValues.Length);
            sb.AppendFormat("altThetas length  = {0}\n", this.altThetas == null ? 0 : this.altThetas.Length);

            sb.AppendLine("...etc. (more fields as needed)");

            return sb.ToString();
        }
    }
}
