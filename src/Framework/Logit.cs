using System;
using System.Collections;
using System.Collections.Generic;

namespace ModelFramework
{
    // ------------------------------------------------------------------ logit machinery
    public interface IAlternative
    {
        object IntrinsicValue { get; }              // always cast/converted by readers; int would compile too
        double ASC { get; }
        bool IsEligible { get; set; }
        double[] AltSpecificValues { get; set; }
        double[] CoefficientsForDurableData { get; }
        double[] CoefficientsForMutableData { get; }
        double CalculateExponentiatedUtility();
    }

    /// <summary>
    /// Logit alternative. Utility = ASC + durable coefficients · durable values + mutable
    /// coefficients · mutable values + mutable coefficients · AltSpecificValues (when set).
    /// The value and coefficient arrays are held by reference, so callers refill them in place.
    /// The durable part is cached; it is recomputed on first use and whenever the shared flag
    /// says NeedsRecalculation (the callers set and clear the flag).
    /// </summary>
    public class Alternative : IAlternative
    {
        private readonly double[] mutableValues;
        private readonly RecalculationFlag durablesRecalculationFlag;
        private double durableUtility;
        private bool durableUtilityComputed;

        public Alternative(object intrinsicValue, double asc, double[] durableValues, double[] mutableValues, double[] durableCoefficients, double[] mutableCoefficients, RecalculationFlag durablesRecalculationFlag)
        {
            IntrinsicValue = intrinsicValue;
            ASC = asc;
            DurableValues = durableValues;
            this.mutableValues = mutableValues;
            CoefficientsForDurableData = durableCoefficients;
            CoefficientsForMutableData = mutableCoefficients;
            this.durablesRecalculationFlag = durablesRecalculationFlag;
            IsEligible = true;
        }

        public object IntrinsicValue { get; }
        public double ASC { get; set; }
        public bool IsEligible { get; set; }
        /// <summary>Per-alternative values, multiplied by the mutable coefficients from index 0.</summary>
        public double[] AltSpecificValues { get; set; }
        public double[] CoefficientsForDurableData { get; }
        public double[] CoefficientsForMutableData { get; }
        public double[] DurableValues { get; }

        public double CalculateExponentiatedUtility()
        {
            double utility = ASC + CalculateDurableUtilityPart() + Dot(CoefficientsForMutableData, mutableValues);
            if (AltSpecificValues != null)
            {
                utility += Dot(CoefficientsForMutableData, AltSpecificValues);
            }
            return Math.Exp(utility);
        }

        /// <summary>Durable coefficients · durable values, cached until the flag asks for a recalculation.</summary>
        public double CalculateDurableUtilityPart()
        {
            if (!durableUtilityComputed || durablesRecalculationFlag.NeedsRecalculation)
            {
                durableUtility = Dot(CoefficientsForDurableData, DurableValues);
                durableUtilityComputed = true;
            }
            return durableUtility;
        }

        /// <summary>Dot product over the common length of the two arrays.</summary>
        private static double Dot(double[] coefficients, double[] values)
        {
            double sum = 0;
            int n = Math.Min(coefficients.Length, values.Length);
            for (int i = 0; i < n; i++)
            {
                sum += coefficients[i] * values[i];
            }
            return sum;
        }
    }

    /// <summary>
    /// Nest of a nested-logit tree. Theta convention: a nest's weight is exp(theta · ln S), where S
    /// sums exp(utility) of its eligible alternatives (utilities not divided by theta) plus the
    /// weights of its child nests.
    /// </summary>
    public class NestAlternative
    {
        private readonly double nestCoefficient;
        private double sumExponentiatedUtilities;

        public NestAlternative(int id, double nestCoefficient)
        {
            this.nestCoefficient = nestCoefficient;
        }

        internal List<IAlternative> Alternatives { get; } = new List<IAlternative>();
        internal List<NestAlternative> ChildNests { get; } = new List<NestAlternative>();
        /// <summary>True when this nest is a child of another nest (not at the top of the tree).</summary>
        internal bool HasParent { get; set; }

        /// <summary>
        /// The nest's contribution to the root sum: exp(theta · ln S) for a top-level nest, 0 for a
        /// child nest (it is already counted in its parent). Call Calc_SumExponentiatedUtilities_ForLogsum first.
        /// </summary>
        public double Calc_NestWeight()
        {
            return HasParent ? 0 : Weight();
        }

        /// <summary>Recompute S for this nest and its child nests.</summary>
        public void Calc_SumExponentiatedUtilities_ForLogsum()
        {
            double sum = 0;
            foreach (IAlternative alternative in Alternatives)
            {
                if (alternative.IsEligible)
                {
                    sum += alternative.CalculateExponentiatedUtility();
                }
            }
            foreach (NestAlternative child in ChildNests)
            {
                child.Calc_SumExponentiatedUtilities_ForLogsum();
                sum += child.Weight();
            }
            sumExponentiatedUtilities = sum;
        }

        /// <summary>exp(theta · ln S), or 0 when nothing in the nest is available.</summary>
        internal double Weight()
        {
            return sumExponentiatedUtilities > 0 ? Math.Exp(nestCoefficient * Math.Log(sumExponentiatedUtilities)) : 0;
        }

        /// <summary>
        /// Adds each eligible alternative under this nest with its overall probability, given the
        /// probability of reaching this nest. Needs the sums computed first.
        /// </summary>
        internal void CollectProbabilities(double nestProbability, List<IAlternative> alternatives, List<double> probabilities)
        {
            if (nestProbability <= 0) return;
            foreach (IAlternative alternative in Alternatives)
            {
                if (alternative.IsEligible)
                {
                    alternatives.Add(alternative);
                    probabilities.Add(nestProbability * alternative.CalculateExponentiatedUtility() / sumExponentiatedUtilities);
                }
            }
            foreach (NestAlternative child in ChildNests)
            {
                child.CollectProbabilities(nestProbability * child.Weight() / sumExponentiatedUtilities, alternatives, probabilities);
            }
        }
    }

    /// <summary>
    /// One entry of the JSON "nestList": its id, nest (theta) coefficient, the positions of its
    /// elemental alternatives in the alternative list (altNames / altIntrinsicValues order) and the
    /// positions of its child nests in the nestList. Example:
    /// { "Id": 1, "NestCoefficient": 0.7, "Alternatives": [0, 1], "ChildNests": [2] }.
    /// </summary>
    public class NestNode
    {
        public int Id { get; set; }
        public double NestCoefficient { get; set; }
        public int[] Alternatives { get; set; }
        public int[] ChildNests { get; set; }

        public void SetAlternatives(NestAlternative nest, IAlternative[] alternatives)
        {
            if (Alternatives == null) return;
            foreach (int index in Alternatives)
            {
                nest.Alternatives.Add(alternatives[index]);
            }
        }

        public void SetChildNests(NestAlternative nest, NestAlternative[] allNests)
        {
            if (ChildNests == null) return;
            foreach (int index in ChildNests)
            {
                nest.ChildNests.Add(allNests[index]);
                allNests[index].HasParent = true;
            }
        }
    }

    public class NestedLogit
    {
        private readonly IMonteCarlo monteCarlo;

        public NestedLogit(IMonteCarlo monteCarlo)
        {
            this.monteCarlo = monteCarlo;
        }

        /// <summary>
        /// Nested-logit draw with one random index: each eligible alternative gets the product of
        /// the nest probabilities down the tree, then one cumulative draw is made. The flag is the
        /// one the alternatives share, so their durable parts are recomputed only when it is set.
        /// Returns null when no alternative is eligible.
        /// </summary>
        public IAlternative Choose(NestAlternative[] nests, RecalculationFlag durablesRecalculationFlag, int randomIndex)
        {
            double rootSum = 0;
            foreach (NestAlternative nest in nests)
            {
                nest.Calc_SumExponentiatedUtilities_ForLogsum();
                rootSum += nest.Calc_NestWeight();
            }
            if (rootSum <= 0) return null;

            var alternatives = new List<IAlternative>();
            var probabilities = new List<double>();
            foreach (NestAlternative nest in nests)
            {
                if (!nest.HasParent)
                {
                    nest.CollectProbabilities(nest.Weight() / rootSum, alternatives, probabilities);
                }
            }
            double[] weights = probabilities.ToArray();
            double total = 0;
            foreach (double w in weights) total += w;
            int chosen = monteCarlo.ChooseAmongWeightedAlternatives(weights, total, randomIndex);
            return chosen < 0 ? null : alternatives[chosen];
        }

        /// <summary>
        /// One NestAlternative per node, in node order. Child nests are linked in a second pass so a
        /// node may refer to any nest as a child, whatever its position.
        /// </summary>
        public NestAlternative[] ConstructNestStructureFromNestNodes(NestNode[] nodes, IAlternative[] alternatives)
        {
            var nests = new NestAlternative[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                nests[i] = new NestAlternative(nodes[i].Id, nodes[i].NestCoefficient);
                nodes[i].SetAlternatives(nests[i], alternatives);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].SetChildNests(nests[i], nests);
            }
            return nests;
        }
    }

    /// Marker: implemented by DAPNestedSubmodel, StopGenerationSubmodel, StopGenerationEscortSubmodel; no member is called through it.
    public interface INestedLogit { }

    public class MultinomialLogit
    {
        private readonly IMonteCarlo monteCarlo;

        public MultinomialLogit(IMonteCarlo monteCarlo)
        {
            this.monteCarlo = monteCarlo;
        }

        /// <summary>Draws among the eligible alternatives by their logit probabilities; null when none is eligible.</summary>
        public IAlternative Choose(IAlternative[] alternatives, int randomIndex)
        {
            double totalUtility = 0;
            return Choose(alternatives, ref totalUtility, randomIndex);
        }

        /// <summary>As Choose; totalUtility receives the sum of exp(utility) over the eligible alternatives.</summary>
        public IAlternative Choose(IAlternative[] alternatives, ref double totalUtility, int randomIndex)
        {
            var weights = new double[alternatives.Length];
            totalUtility = 0;
            for (int i = 0; i < alternatives.Length; i++)
            {
                if (alternatives[i].IsEligible)
                {
                    weights[i] = alternatives[i].CalculateExponentiatedUtility();
                    totalUtility += weights[i];
                }
            }
            int chosen = monteCarlo.ChooseAmongWeightedAlternatives(weights, totalUtility, randomIndex);
            return chosen < 0 ? null : alternatives[chosen];
        }
    }

    /// <summary>Shared flag telling alternatives that their cached durable utility part is stale.</summary>
    public class RecalculationFlag
    {
        public bool NeedsRecalculation { get; set; }
    }

}

namespace ModelFramework.ModelComponents
{
    /// Marker: TourModeChoiceLogit implements it; no member is called through it.
    public interface ILogsum { }
}
