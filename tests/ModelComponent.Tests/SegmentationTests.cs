/*
 * Checks two model pieces on small in-memory data. A segment definition built from JSON copies the
 * current segment's coefficients into every alternative whenever the segmenting column changes. A
 * location choice draws only zones with non-zero size, and each random index gives the same result
 * whatever order the indices are drawn in.
 */
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Xunit;

namespace ModelComponent.Tests
{
    public class SegmentationTests
    {
        /// <summary>
        /// Bare ISegmented holder, so the UpdateSegmentations extension can run on the definitions
        /// alone.
        /// </summary>
        private class Segmented : ISegmented
        {
            public SegmentDefinition[] SegmentDefinitions { get; set; }
        }

        private static List<Dictionary<string, object>> Json(string json)
        {
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
        }

        [Fact]
        public void SegmentChangeSwapsTheCoefficientsOfEachAlternative()
        {
            var persons = new MemoryDataReference<int>("Persons", new[] { "id", "income" }, new[] { new[] { 7, 1 } });
            // The first list keys segments by income value, with one durable coefficient per
            // alternative. durableMap [1] puts that coefficient at position 1 of each
            // alternative's durable coefficients, and position 0 keeps 9.0.
            var segments = new SegmentDefinitionFactory(new JsonSerializer()).CreateSegmentDefinitions(
                Json(@"[{ ""name"": ""inc"", ""dataRef"": ""Persons"", ""column"": ""income"",
                          ""segments"": { ""1"": { ""durableCoeffs"": [[0.5], [1.5]] },
                                          ""2"": { ""durableCoeffs"": [[-2.0], [3.0]] } } }]"),
                Json(@"[{ ""name"": ""inc"", ""durableMap"": [1] }]"));
            // The definition refers to "Persons" only by name, so the in-memory table is attached
            // here for updates to read.
            segments[0].DataReference = persons;
            var segmented = new Segmented { SegmentDefinitions = segments };
            var alternatives = new IAlternative[]
            {
                new Alternative(0, 0, new double[2], new double[0], new[] { 9.0, 0 }, new double[0], new RecalculationFlag()),
                new Alternative(1, 0, new double[2], new double[0], new[] { 9.0, 0 }, new double[0], new RecalculationFlag()),
            };

            // Income 1 selects segment 1, giving alternative 0 the value 0.5 and alternative 1 the
            // value 1.5. A second call with nothing changed returns false.
            Assert.True(segmented.UpdateSegmentations(alternatives));
            Assert.Equal(new[] { 9.0, 0.5 }, alternatives[0].CoefficientsForDurableData);
            Assert.Equal(new[] { 9.0, 1.5 }, alternatives[1].CoefficientsForDurableData);
            Assert.False(segmented.UpdateSegmentations(alternatives));

            // Income 2 makes the next update report a change and load segment 2's -2.0 and 3.0.
            persons.Data[0][1] = 2;
            Assert.True(segmented.UpdateSegmentations(alternatives));
            Assert.Equal(new[] { 9.0, -2.0 }, alternatives[0].CoefficientsForDurableData);
            Assert.Equal(new[] { 9.0, 3.0 }, alternatives[1].CoefficientsForDurableData);
        }

        [Fact]
        public void LocationChoiceSkipsZonesWithoutSizeAndIsReproducibleByIndex()
        {
            var zones = new MemoryDataReference<double>("Zones", new[] { "emp" }, new[] { new[] { 10.0 }, new[] { 0.0 }, new[] { 5.0 }, new[] { 0.0 }, new[] { 20.0 } });
            var sizeFunction = new SizeFunctionFactory(new JsonSerializer(), new SegmentDefinitionFactory(new JsonSerializer()))
                .CreateSizeFunction(new Dictionary<string, object> { { "durableCoeffs", new[] { 1.0 } } }, null, null);
            sizeFunction.InitializeDurableLocationValues(zones, new List<Utils.ArrayToArrayMap> { new Utils.ArrayToArrayMap(0, 0, 1) });
            // Zones 2 and 4 have the highest location values (5) but size 0, so they must still
            // never be chosen.
            var locationValues = new double[,] { { 0 }, { 5 }, { 0.3 }, { 5 }, { -0.2 } };

            int[] ChooseAll(IEnumerable<int> randomIndices)
            {
                // Each run builds a fresh set with the same seed 42, so the two runs can be
                // compared.
                var set = new LocationAlternativeSet(1, 5, new[] { 1.0 }, new double[0], sizeFunction, new MonteCarloRandomGenerator(1));
                set.ReproducibleRandom = new ReproducibleRandom(42);
                set.LocationValues = locationValues;
                return randomIndices.Select(set.Choose).ToArray();
            }

            int[] choices = ChooseAll(Enumerable.Range(0, 500));
            Assert.Equal(new[] { 1, 3, 5 }, choices.Distinct().OrderBy(z => z));
            // Reversing the index order reverses the choices, so each draw depends on its index,
            // not on the order of calls.
            Assert.Equal(choices, ChooseAll(Enumerable.Range(0, 500).Reverse()).Reverse());
        }
    }
}
