using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;

namespace ModelComponent
{
    /// <summary>A stop-generation alternative: a number of stops for each stop purpose.</summary>
    public class StopAlternative : Alternative
    {
        internal StopAlternative(object intrinsicValue, double asc, double[] durableValues, double[] transientValues, double[] durableCoeffs, double[] transientCoeffs, RecalculationFlag flag, IList<int> purposeIds, int[] stopCounts)
            : base(intrinsicValue, asc, durableValues, transientValues, durableCoeffs, transientCoeffs, flag)
        {
            StopPurposeIds = purposeIds;
            StopCounts = Array.AsReadOnly(stopCounts);
            foreach (int count in stopCounts) TotalStops += count;
        }

        /// <summary>Stops per purpose, in the order of StopPurposeIds.</summary>
        public IList<int> StopCounts { get; }
        /// <summary>Purpose ids (OutingPurposes values), every configured purpose, in configuration order.</summary>
        public IList<int> StopPurposeIds { get; }
        internal int TotalStops { get; }
    }

    /// <summary>
    /// Builds one StopAlternative per way of spreading 0..maxStops stops over the purposes, and
    /// keeps their availability. Order: by total stops, then by descending count of the earlier
    /// purposes (with purposes A,B and maxStops 2: 00, 10, 01, 20, 11, 02). Alternative i takes
    /// altIntrinsicValues[i], altSpecificConsts[i], durableCoeffs[i] and transientCoeffs[i], so
    /// the configuration must list exactly that many alternatives in that order.
    /// </summary>
    public class StopGenAlternativeManager
    {
        private List<int> unavailableAlts;

        public StopGenAlternativeManager(int maxStops, List<int> purposeIds, object[] altIntrinsicValues, List<int> unavailableAlternatives, double[] altSpecificConsts, double[] durableValues, double[] transientValues, double[][] durableCoeffs, double[][] transientCoeffs, RecalculationFlag flag)
        {
            var combinations = new List<int[]>();
            for (int total = 0; total <= maxStops; total++)
            {
                AddCombinations(new int[purposeIds.Count], 0, total, combinations);
            }
            if (combinations.Count != altIntrinsicValues.Length)
            {
                throw new ArgumentException($"StopGenAlternativeManager: {maxStops} stops over {purposeIds.Count} purposes give {combinations.Count} alternatives, but {altIntrinsicValues.Length} are configured.");
            }

            IList<int> purposes = purposeIds.AsReadOnly();
            var alternatives = new List<StopAlternative>();
            for (int i = 0; i < combinations.Count; i++)
            {
                alternatives.Add(new StopAlternative(Convert.ToInt32(altIntrinsicValues[i]), altSpecificConsts[i], durableValues, transientValues, durableCoeffs[i], transientCoeffs[i], flag, purposes, combinations[i]));
            }
            Alternatives = alternatives;
            AllowNoStops = true;
            MaxAvailableStops = maxStops;
            unavailableAlts = unavailableAlternatives;
            UpdateAvailability();
        }

        /// <summary>Whether the zero-stop alternative is available.</summary>
        public bool AllowNoStops { get; set; }
        /// <summary>Cap on the total number of stops.</summary>
        public int MaxAvailableStops { get; set; }
        public IList<StopAlternative> Alternatives { get; }
        /// <summary>Positions (in Alternatives) of the alternatives that are never available.</summary>
        public List<int> UnavailableAlts { set { unavailableAlts = value; } }

        /// <summary>Applies AllowNoStops, MaxAvailableStops and UnavailableAlts to IsEligible.</summary>
        public void UpdateAvailability()
        {
            for (int i = 0; i < Alternatives.Count; i++)
            {
                StopAlternative alternative = Alternatives[i];
                alternative.IsEligible = alternative.TotalStops <= MaxAvailableStops
                    && (AllowNoStops || alternative.TotalStops > 0)
                    && !unavailableAlts.Contains(i);
            }
        }

        /// <summary>Adds every way of putting 'remaining' stops on purposes from 'purpose' on.</summary>
        private static void AddCombinations(int[] counts, int purpose, int remaining, List<int[]> result)
        {
            if (purpose == counts.Length - 1)
            {
                counts[purpose] = remaining;
                result.Add((int[])counts.Clone());
                return;
            }
            for (int n = remaining; n >= 0; n--)
            {
                counts[purpose] = n;
                AddCombinations(counts, purpose + 1, remaining - n, result);
            }
        }
    }
}
