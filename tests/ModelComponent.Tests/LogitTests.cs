/*
 * Checks the logit choosers against hand-computed numbers: multinomial shares, a two-level nested
 * logsum and choice share, and when an alternative refreshes its cached durable utility part.
 * Draws go through MonteCarlo with fixed seeds, and a choice is identified by the index passed to
 * Choose.
 */
using System;
using ModelFramework;
using Newtonsoft.Json;
using Xunit;

namespace ModelComponent.Tests
{
    public class LogitTests
    {
        /// <summary>
        /// An alternative whose term arrays are empty, so its utility is the constant asc alone;
        /// the tests index their counts by IntrinsicValue and expect it to equal the id given here.
        /// </summary>
        private static Alternative Alt(int id, double asc, RecalculationFlag flag = null)
        {
            return new Alternative(id, asc, new double[0], new double[0], new double[0], new double[0], flag ?? new RecalculationFlag());
        }

        [Fact]
        public void MultinomialChoiceIsReproducibleByIndexAndFollowsLogitShares()
        {
            // Exponentiated utilities 1, 2 and 3 give shares 1/6, 2/6 and 3/6; alternative 3 would
            // dominate with exp(10) but is made ineligible.
            var alts = new IAlternative[] { Alt(0, 0), Alt(1, Math.Log(2)), Alt(2, Math.Log(3)), Alt(3, 10) };
            alts[3].IsEligible = false;
            var mnl = new MultinomialLogit(new MonteCarlo(new ReproducibleRandom(42)));
            var again = new MultinomialLogit(new MonteCarlo(new ReproducibleRandom(42)));

            var counts = new int[4];
            const int n = 60000;
            for (int i = 0; i < n; i++)
            {
                var chosen = mnl.Choose(alts, i);
                // A second chooser with the same seed, asked with the same index, must return the
                // very same instance, so a choice can be replayed from seed and index.
                Assert.Same(chosen, again.Choose(alts, i));
                counts[(int)chosen.IntrinsicValue]++;
            }
            Assert.Equal(0, counts[3]);
            // With 60000 draws the standard error of a share near 0.5 is about 0.002, so the band
            // of ±0.01 is about five of them.
            Assert.InRange(counts[0] / (double)n, 1 / 6.0 - 0.01, 1 / 6.0 + 0.01);
            Assert.InRange(counts[1] / (double)n, 2 / 6.0 - 0.01, 2 / 6.0 + 0.01);
            Assert.InRange(counts[2] / (double)n, 3 / 6.0 - 0.01, 3 / 6.0 + 0.01);
        }

        [Fact]
        public void NestedLogsumAndChoiceMatchHandComputation()
        {
            // Nest 0 holds alternative 2 and the child nest 1 (theta 0.6) with alternatives 0 and 1.
            var nodes = JsonConvert.DeserializeObject<NestNode[]>(
                "[{\"Id\":1,\"NestCoefficient\":1.0,\"Alternatives\":[2],\"ChildNests\":[1]}," +
                " {\"Id\":2,\"NestCoefficient\":0.6,\"Alternatives\":[0,1]}]");
            var alts = new IAlternative[] { Alt(0, 0.5), Alt(1, 1.0), Alt(2, -0.3) };
            var logit = new NestedLogit(new MonteCarlo(new MonteCarloRandomGenerator(7)));
            var nests = logit.ConstructNestStructureFromNestNodes(nodes, alts);

            // Same computation as TourModeChoiceLogit.GetLogsum.
            double sum = 0;
            foreach (var nest in nests)
            {
                nest.Calc_SumExponentiatedUtilities_ForLogsum();
                sum += nest.Calc_NestWeight();
            }
            // Worked numbers: (e^0.5 + e^1.0)^0.6 = 4.367^0.6 ≈ 2.422; adding e^-0.3 ≈ 0.741 gives
            // ≈ 3.162, a logsum of ≈ 1.151; the top coefficient 1.0 leaves that sum unraised.
            double childWeight = Math.Pow(Math.Exp(0.5) + Math.Exp(1.0), 0.6);
            double expected = Math.Log(Math.Exp(-0.3) + childWeight);
            Assert.Equal(expected, Math.Log(sum), 12);

            int countAlt2 = 0;
            const int n = 40000;
            for (int i = 0; i < n; i++)
            {
                if ((int)logit.Choose(nests, new RecalculationFlag(), i).IntrinsicValue == 2) countAlt2++;
            }
            // The top-level alternative's share is its exponentiated utility over the total: 0.741
            // / 3.162 ≈ 0.234.
            double p2 = Math.Exp(-0.3) / Math.Exp(expected);
            Assert.InRange(countAlt2 / (double)n, p2 - 0.01, p2 + 0.01);
        }

        [Fact]
        public void DurablePartIsRecomputedOnlyWhenFlagIsSet()
        {
            var durableValues = new[] { 1.0 };
            var mutableValues = new[] { 0.0 };
            var flag = new RecalculationFlag();
            var alt = new Alternative(0, 0, durableValues, mutableValues, new[] { 2.0 }, new[] { 1.0 }, flag);
            // Utility is asc + durable·2 + mutable·1 = 0 + 2 + 0 = 2.
            Assert.Equal(Math.Exp(2), alt.CalculateExponentiatedUtility(), 12);

            durableValues[0] = 3.0;     // refilled in place, flag not set: cached durable part stays
            mutableValues[0] = 0.5;     // mutable part is always read fresh
            Assert.Equal(Math.Exp(2.5), alt.CalculateExponentiatedUtility(), 12);

            flag.NeedsRecalculation = true;
            // With the flag set the durable part is read again: 3·2 + 0.5·1 = 6.5.
            Assert.Equal(Math.Exp(6.5), alt.CalculateExponentiatedUtility(), 12);
        }
    }
}
