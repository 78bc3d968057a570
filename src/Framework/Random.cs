using System;
using System.Collections;
using System.Collections.Generic;

namespace ModelFramework
{
    // ------------------------------------------------------------------ random numbers
    public interface IMonteCarlo
    {
        int ChooseAmongWeightedAlternatives(double[] weights, double sumOfWeights, int randomIndex);
        int ChooseAmongEquallyWeightedAlternatives(int count, int randomIndex);
        double GetDoubleInNonNegativeInterval(double upperBound, int randomIndex);
        void ShuffleList<T>(IList<T> list, int randomIndex);
    }

    /// <summary>
    /// Random draws where each draw is fixed by (seed, randomIndex): the same seed and index give
    /// the same result in every run, whatever the order of the draws.
    /// </summary>
    public class MonteCarlo : IMonteCarlo
    {
        private readonly int seed;

        /// <summary>The ReproducibleRandom this was built from; null when built from a MonteCarloRandomGenerator.</summary>
        public ReproducibleRandom reproRandom;

        public MonteCarlo(ReproducibleRandom random)
        {
            reproRandom = random;
            seed = random.Seed;
        }

        public MonteCarlo(MonteCarloRandomGenerator random)
        {
            seed = random.Seed;
        }

        /// <summary>
        /// Cumulative draw: index i with probability weights[i] / sumOfWeights. Returns -1 when no
        /// weight is positive.
        /// </summary>
        public int ChooseAmongWeightedAlternatives(double[] weights, double sumOfWeights, int randomIndex)
        {
            double target = RandomStream.Uniform(seed, randomIndex) * sumOfWeights;
            double cumulative = 0;
            int lastPositive = -1;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0) continue;
                cumulative += weights[i];
                lastPositive = i;
                if (cumulative > target) return i;
            }
            // Reached only through rounding (or a sumOfWeights above the real sum).
            return lastPositive;
        }

        public int ChooseAmongEquallyWeightedAlternatives(int count, int randomIndex)
        {
            return Math.Min(count - 1, (int)(RandomStream.Uniform(seed, randomIndex) * count));
        }

        /// <summary>Uniform double in [0, upperBound).</summary>
        public double GetDoubleInNonNegativeInterval(double upperBound, int randomIndex)
        {
            return RandomStream.Uniform(seed, randomIndex) * upperBound;
        }

        /// <summary>Fisher-Yates shuffle in place, using the draws of the stream at randomIndex.</summary>
        public void ShuffleList<T>(IList<T> list, int randomIndex)
        {
            ulong state = RandomStream.Start(seed, randomIndex);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Math.Min(i, (int)(RandomStream.NextDouble(ref state) * (i + 1)));
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }

    /// <summary>Seeded generator whose draws are reproducible by random index.</summary>
    public class ReproducibleRandom
    {
        public ReproducibleRandom(int seed)
        {
            Seed = seed;
        }

        public int Seed { get; }

        /// <summary>
        /// Deterministic stream position for a (person, tour) pair. Kept below 2^30 so callers can
        /// add small offsets without overflow.
        /// </summary>
        public static int GetRandomIndex(int personId, int tourId)
        {
            ulong state = ((ulong)(uint)personId << 32) | (uint)tourId;
            return (int)(RandomStream.Next(ref state) >> 34);
        }
    }

    /// <summary>Seeded generator (callers seed it from the clock); draws go through MonteCarlo.</summary>
    public class MonteCarloRandomGenerator
    {
        public MonteCarloRandomGenerator(int seed)
        {
            Seed = seed;
        }

        internal int Seed { get; }
    }

    /// <summary>
    /// splitmix64 stream that starts at a position fixed by (seed, index); its first value is the
    /// draw for that index.
    /// </summary>
    internal static class RandomStream
    {
        internal static ulong Start(int seed, int index)
        {
            return ((ulong)(uint)seed << 32) | (uint)index;
        }

        internal static ulong Next(ref ulong state)
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Uniform double in [0,1) from the next value of the stream.</summary>
        internal static double NextDouble(ref ulong state)
        {
            return (Next(ref state) >> 11) * (1.0 / (1UL << 53));
        }

        internal static double Uniform(int seed, int index)
        {
            ulong state = Start(seed, index);
            return NextDouble(ref state);
        }
    }
}
