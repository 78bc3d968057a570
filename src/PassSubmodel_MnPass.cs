/*
 * Passenger-mode choice submodel that adds segment definitions. Because it implements ISegmented,
 * the inherited Run updates segmentations on its alternatives first, which can trigger
 * recalculation of durable utilities.
 */
using ModelFramework;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// Computes passenger mode user choice.
    /// </summary>
    public class PassSubmodel_MnPass : PassSubmodel, ISegmented
    {
        #region "Properties"
        /// <summary>
        /// <see cref="ISegmented"/>
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }
        #endregion

        #region "Constructors and Initialization"
        public PassSubmodel_MnPass(IMonteCarlo monteCarlo, ModelComponentBase mcBase)
            : base(monteCarlo, mcBase) { }
        #endregion
    }
}
