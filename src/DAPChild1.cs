/*
 * Multinomial DAP submodel that keeps the base preparation and performs no derived-value
 * calculations.
 */
using ModelFramework;
using Utils;

namespace ModelComponent
{
    public class DAPChild1 : DAPMultinomialSubmodel
    {
        public DAPChild1(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase) { }

        public override void PrepareModel()
        {
            base.PrepareModel();
        }

        public override bool PerformDerivedValueCalculations()
        {
            // Nothing is computed; this always reports false.
            return false;
        }
    }
}
