using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ModelFramework
{
    // ------------------------------------------------------------------ segmentation, size functions, location choice

    /// <summary>
    /// Where one segment coefficient goes: its index in an alternative's coefficient vector.
    /// </summary>
    public class VectorMap
    {
        internal VectorMap(int vectorOffset)
        {
            VectorOffset = vectorOffset;
        }

        public int VectorOffset { get; }
    }

    /// <summary>
    /// A segmentation: the value in one column of one data reference picks which set of
    /// coefficients the alternatives use. Each set holds coefficients [k, alternative]; coefficient
    /// k goes to slot DurableMaps[k] (or TransientMaps[k]) of every alternative's vector.
    /// </summary>
    public class SegmentDefinition
    {
        private readonly object column;
        private int? offset;
        private readonly Dictionary<int, double[,]> durableSets;
        private readonly Dictionary<int, double[,]> transientSets;
        private int? currentValue;

        /// <param name="column">column name (string) or index (int) of the segment value</param>
        internal SegmentDefinition(string name, string dataRef, object column, Dictionary<int, double[,]> durableSets, Dictionary<int, double[,]> transientSets, VectorMap[] durableMaps, VectorMap[] transientMaps)
        {
            Name = name;
            DataRef = dataRef;
            this.column = column;
            if (column is int index)
            {
                offset = index;
            }
            this.durableSets = durableSets;
            this.transientSets = transientSets;
            DurableMaps = durableMaps;
            TransientMaps = transientMaps;
            DataRange = new HashSet<int>(durableSets.Keys.Union(transientSets.Keys));
            // Until a value is selected the current sets are zero, shaped like the real ones.
            CurrentDurableCoefficients = ZerosShapedLike(durableSets.Values.FirstOrDefault());
            CurrentTransientCoefficients = ZerosShapedLike(transientSets.Values.FirstOrDefault());
        }

        /// <summary>
        /// Copy for a worker thread: the coefficient sets are shared (never changed), the
        /// selection is the copy's own.
        /// </summary>
        public SegmentDefinition(SegmentDefinition other)
        {
            Name = other.Name;
            DataRef = other.DataRef;
            DataReference = other.DataReference;
            column = other.column;
            offset = other.offset;
            durableSets = other.durableSets;
            transientSets = other.transientSets;
            DurableMaps = other.DurableMaps;
            TransientMaps = other.TransientMaps;
            DataRange = other.DataRange;
            currentValue = other.currentValue;
            CurrentDurableCoefficients = other.CurrentDurableCoefficients;
            CurrentTransientCoefficients = other.CurrentTransientCoefficients;
        }

        public string Name { get; }
        /// <summary>Name of the data reference that holds the segment value.</summary>
        public string DataRef { get; }
        public IDataReference DataReference { get; set; }

        /// <summary>
        /// Column of the segment value in the reference's rows. A column given by name is looked up
        /// in DataReference the first time it is needed.
        /// </summary>
        public int Offset
        {
            get
            {
                if (offset == null)
                {
                    if (DataReference == null)
                    {
                        throw new ModelFrameworkException(ModelFrameworkException.Subtype.ConfigurationError, String.Format("Segment {0}: column '{1}' is given by name but no data reference is set to resolve it; give its index instead", Name, column));
                    }
                    offset = DataReference.GetDataOffset((string)column);
                }
                return offset.Value;
            }
        }

        /// <summary>The segment values that have coefficients.</summary>
        public ICollection<int> DataRange { get; }
        public bool HasDurableCoefficients => DurableMaps.Length > 0;
        public bool HasTransientCoefficients => TransientMaps.Length > 0;
        /// <summary>Durable coefficients of the selected value, [k, alternative].</summary>
        public double[,] CurrentDurableCoefficients { get; private set; }
        /// <summary>Transient coefficients of the selected value, [k, alternative].</summary>
        public double[,] CurrentTransientCoefficients { get; private set; }
        public VectorMap[] DurableMaps { get; }
        public VectorMap[] TransientMaps { get; }

        /// <summary>
        /// Selects the coefficient sets of this segment value; true if the selection changed.
        /// </summary>
        public bool UpdateCurrentCoefficients(int segmentValue)
        {
            if (currentValue == segmentValue)
            {
                return false;
            }
            if (!DataRange.Contains(segmentValue))
            {
                throw new ArgumentOutOfRangeException(nameof(segmentValue), String.Format("{0} is not a valid segmentation value for the segment named {1}", segmentValue, Name));
            }
            currentValue = segmentValue;
            if (HasDurableCoefficients)
            {
                CurrentDurableCoefficients = durableSets[segmentValue];
            }
            if (HasTransientCoefficients)
            {
                CurrentTransientCoefficients = transientSets[segmentValue];
            }
            return true;
        }

        /// <summary>
        /// Writes the current coefficients into the coefficient vectors of alternative
        /// alternativeIndex; true if any coefficient changed.
        /// </summary>
        public bool UpdateCoefficientsForAlternative(IAlternative alternative, int alternativeIndex)
        {
            return WriteCurrentCoefficients(alternative.CoefficientsForDurableData, alternative.CoefficientsForMutableData, alternativeIndex);
        }

        private bool WriteCurrentCoefficients(double[] durableCoefficients, double[] transientCoefficients, int alternativeIndex)
        {
            bool changed = false;
            for (int k = 0; k < DurableMaps.Length; k++)
            {
                changed |= Set(durableCoefficients, DurableMaps[k].VectorOffset, CurrentDurableCoefficients[k, alternativeIndex]);
            }
            for (int k = 0; k < TransientMaps.Length; k++)
            {
                changed |= Set(transientCoefficients, TransientMaps[k].VectorOffset, CurrentTransientCoefficients[k, alternativeIndex]);
            }
            return changed;
        }

        /// <summary>
        /// Feeds the current row of the named data reference to the segments on that reference and
        /// writes their coefficients (alternative 0) into the given vectors; true if any changed.
        /// Used by the size functions and location sets, which have a single coefficient vector.
        /// </summary>
        internal static bool UpdateFromRow(SegmentDefinition[] segments, string dataReferenceName, IList row, double[] durableCoefficients, double[] transientCoefficients)
        {
            bool changed = false;
            foreach (SegmentDefinition segment in segments)
            {
                if (segment.DataRef == dataReferenceName && segment.UpdateCurrentCoefficients(Convert.ToInt32(row[segment.Offset])))
                {
                    changed |= segment.WriteCurrentCoefficients(durableCoefficients, transientCoefficients, 0);
                }
            }
            return changed;
        }

        private static bool Set(double[] vector, int index, double value)
        {
            if (vector[index] == value)
            {
                return false;
            }
            vector[index] = value;
            return true;
        }

        private static double[,] ZerosShapedLike(double[,] matrix)
        {
            return matrix == null ? new double[0, 0] : new double[matrix.GetLength(0), matrix.GetLength(1)];
        }
    }

    /// <summary>
    /// Builds segment definitions from the JSON lists
    /// <c>segmentDefinitions</c>: [{"name", "dataRef", "column", "segments"}], where "column" is the
    /// column name in dataRef (or its index) and "segments" maps each segment value to
    /// {"durableCoeffs": [[...]], "transientCoeffs": [[...]]}, laid out [alternative][k] like the
    /// component's durableCoeffs; and
    /// <c>segmentCoeffMap</c>: [{"name", "durableMap": [slot of k...], "transientMap": [...]}],
    /// giving for each segment (by name) the coefficient slot that its coefficient k goes to.
    /// </summary>
    public class SegmentDefinitionFactory
    {
        /// <summary>The serializer is not needed: the lists arrive already deserialized.</summary>
        public SegmentDefinitionFactory(Data.ISerializer serializer)
        {
        }

        public SegmentDefinition[] CreateSegmentDefinitions(List<Dictionary<string, object>> segmentDefinitions, List<Dictionary<string, object>> segmentCoeffMap)
        {
            return segmentDefinitions.Select(definition => Create(definition, segmentCoeffMap)).ToArray();
        }

        private static SegmentDefinition Create(Dictionary<string, object> definition, List<Dictionary<string, object>> segmentCoeffMap)
        {
            string name = Read<string>(definition, "name");
            Dictionary<string, object> map = segmentCoeffMap?.FirstOrDefault(m => Read<string>(m, "name") == name);
            if (map == null)
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidSerializedData, String.Format("segmentCoeffMap has no entry for segment {0}", name));
            }

            object column = Read<object>(definition, "column");
            if (!(column is string))
            {
                column = Convert.ToInt32(column);
            }
            var durableSets = new Dictionary<int, double[,]>();
            var transientSets = new Dictionary<int, double[,]>();
            foreach (var segment in Read<Dictionary<int, Dictionary<string, double[][]>>>(definition, "segments"))
            {
                double[][] coefficients;
                if (segment.Value.TryGetValue("durableCoeffs", out coefficients))
                {
                    durableSets[segment.Key] = ByCoefficientThenAlternative(coefficients);
                }
                if (segment.Value.TryGetValue("transientCoeffs", out coefficients))
                {
                    transientSets[segment.Key] = ByCoefficientThenAlternative(coefficients);
                }
            }
            return new SegmentDefinition(
                name,
                Read<string>(definition, "dataRef"),
                column,
                durableSets,
                transientSets,
                ToVectorMaps(Read<int[]>(map, "durableMap")),
                ToVectorMaps(Read<int[]>(map, "transientMap")));
        }

        /// <summary>
        /// The value under key, converted from what Newtonsoft left there (JToken, long, double,
        /// string); default when absent.
        /// </summary>
        internal static T Read<T>(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null)
            {
                return default(T);
            }
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }

        private static double[,] ByCoefficientThenAlternative(double[][] byAlternative)
        {
            var result = new double[byAlternative[0].Length, byAlternative.Length];
            for (int alternative = 0; alternative < byAlternative.Length; alternative++)
            {
                for (int k = 0; k < byAlternative[alternative].Length; k++)
                {
                    result[k, alternative] = byAlternative[alternative][k];
                }
            }
            return result;
        }

        private static VectorMap[] ToVectorMaps(int[] offsets)
        {
            return (offsets ?? new int[0]).Select(offset => new VectorMap(offset)).ToArray();
        }
    }

    /// <summary>A component whose coefficients are picked by segmentations.</summary>
    public interface ISegmented
    {
        SegmentDefinition[] SegmentDefinitions { get; set; }
    }

    /// <summary>A component that is given a size function by its factory.</summary>
    public interface ISizeFunctionConsumer
    {
        SizeFunction SizeFunction { get; set; }
    }

    /// <summary>
    /// A function over zones that is linear in per-zone values: location coefficients times
    /// LocationValues[row, k] plus transient coefficients times TransientValues[row, k]
    /// (TransientValues may be null). Row r holds zone r + 1.
    /// </summary>
    public abstract class LocationFunction
    {
        protected readonly double[] locationCoefficients;
        protected readonly double[] transientCoefficients;
        protected double[,] locationValues;
        protected double[,] transientValues;

        protected LocationFunction(double[] locationCoefficients, double[] transientCoefficients)
        {
            // Own copies: segmentations overwrite slots, and several sets may start from the same
            // configured coefficients.
            this.locationCoefficients = (double[])(locationCoefficients ?? new double[0]).Clone();
            this.transientCoefficients = (double[])(transientCoefficients ?? new double[0]).Clone();
        }

        public virtual double[,] LocationValues { set { locationValues = value; } }
        /// <summary>Per-zone transient values; null means none.</summary>
        public virtual double[,] TransientValues { set { transientValues = value; } }
        public int LocationCoefficientsLength => locationCoefficients.Length;
        public int TransientCoefficientsLength => transientCoefficients.Length;
        /// <summary>Per-zone part of the function that comes from the location and transient values.</summary>
        public abstract double[] LocationValuePart { get; }
        /// <summary>Per-zone value of the whole function.</summary>
        public abstract double[] FunctionValues { get; }

        /// <summary>Location coefficients · LocationValues[row, ·].</summary>
        protected double LocationPart(int row)
        {
            return Dot(locationCoefficients, locationValues, row);
        }

        /// <summary>Transient coefficients · TransientValues[row, ·]; 0 without transient values.</summary>
        protected double TransientPart(int row)
        {
            return Dot(transientCoefficients, transientValues, row);
        }

        private static double Dot(double[] coefficients, double[,] values, int row)
        {
            double sum = 0;
            if (values != null)
            {
                for (int k = 0; k < coefficients.Length; k++)
                {
                    sum += coefficients[k] * values[row, k];
                }
            }
            return sum;
        }
    }

    /// <summary>
    /// Zone size (attraction): a weighted sum of zone attributes, the weights being the size
    /// coefficients. The attributes are the durable location values copied from the zones
    /// reference; a zone of size 0 cannot be chosen.
    /// </summary>
    public class SizeFunction : LocationFunction
    {
        private double[] sizes;
        private double[] durableSizes;
        private bool stale = true;

        protected SizeFunction(double[] durableCoefficients, double[] transientCoefficients) : base(durableCoefficients, transientCoefficients)
        {
        }

        /// <summary>Copy for a worker thread; the durable zone values are shared.</summary>
        protected SizeFunction(SizeFunction other) : base(other.locationCoefficients, other.transientCoefficients)
        {
            locationValues = other.locationValues;
        }

        public override double[,] LocationValues { set { base.LocationValues = value; stale = true; } }
        public override double[,] TransientValues { set { base.TransientValues = value; stale = true; } }

        /// <summary>Per-zone size from the durable values alone.</summary>
        public override double[] LocationValuePart { get { Refresh(); return durableSizes; } }
        /// <summary>Per-zone size.</summary>
        public override double[] FunctionValues { get { Refresh(); return sizes; } }

        /// <summary>
        /// Builds the durable location values: one row per row of zones, each map copying CopyCount
        /// values from column SourceIndex on to coefficient position DestinationIndex on.
        /// </summary>
        public void InitializeDurableLocationValues(IDataReference zones, List<global::Utils.ArrayToArrayMap> durableCoeffMap)
        {
            var values = new double[zones.AllData.Count, LocationCoefficientsLength];
            for (int row = 0; row < zones.AllData.Count; row++)
            {
                IList zone = (IList)zones.AllData[row];
                foreach (var map in durableCoeffMap)
                {
                    for (int i = 0; i < map.CopyCount; i++)
                    {
                        values[row, map.DestinationIndex + i] = Convert.ToDouble(zone[map.SourceIndex + i]);
                    }
                }
            }
            LocationValues = values;
        }

        /// <summary>Marks the sizes for recalculation after the coefficients changed.</summary>
        protected void CoefficientsChanged()
        {
            stale = true;
        }

        private void Refresh()
        {
            if (!stale)
            {
                return;
            }
            int rows = locationValues.GetLength(0);
            sizes = new double[rows];
            durableSizes = new double[rows];
            for (int row = 0; row < rows; row++)
            {
                durableSizes[row] = LocationPart(row);
                sizes[row] = durableSizes[row] + TransientPart(row);
            }
            stale = false;
        }
    }

    /// <summary>A size function whose coefficients are picked by segmentations.</summary>
    public class SizeFunctionWithSegmentation : SizeFunction
    {
        private readonly SegmentDefinition[] segmentDefinitions;

        internal SizeFunctionWithSegmentation(double[] durableCoefficients, double[] transientCoefficients, SegmentDefinition[] segmentDefinitions) : base(durableCoefficients, transientCoefficients)
        {
            this.segmentDefinitions = segmentDefinitions;
        }

        /// <summary>Copy for a worker thread, with its own coefficients and segment selections.</summary>
        public SizeFunctionWithSegmentation(SizeFunctionWithSegmentation other) : base(other)
        {
            segmentDefinitions = other.segmentDefinitions.Select(segment => new SegmentDefinition(segment)).ToArray();
        }

        /// <summary>Feeds the named reference's current row to the segmentations on it.</summary>
        public void SetCurrentSegmentationValue(string dataReferenceName, IList row)
        {
            if (SegmentDefinition.UpdateFromRow(segmentDefinitions, dataReferenceName, row, locationCoefficients, transientCoefficients))
            {
                CoefficientsChanged();
            }
        }

        /// <summary>As the two-argument form; flag is not used (every caller passes false).</summary>
        public void SetCurrentSegmentationValue(string dataReferenceName, IList row, bool flag)
        {
            SetCurrentSegmentationValue(dataReferenceName, row);
        }
    }

    /// <summary>
    /// Builds the size function from the JSON <c>sizeFunction</c> block
    /// {"durableCoeffs": [...], "transientCoeffs": [...]} (both optional; durable coefficient k
    /// weighs the zone column mapped to position k by sizeFunctionDurableCoeffMap) and the optional
    /// size-function segmentation lists. Size-function segments get no data reference, so their
    /// "column" must be an index.
    /// </summary>
    public class SizeFunctionFactory
    {
        private readonly SegmentDefinitionFactory segmentDefinitionFactory;

        /// <summary>The serializer is not needed: the blocks arrive already deserialized.</summary>
        public SizeFunctionFactory(Data.ISerializer serializer, SegmentDefinitionFactory segmentDefinitionFactory)
        {
            this.segmentDefinitionFactory = segmentDefinitionFactory;
        }

        /// <summary>Always a SizeFunctionWithSegmentation (without segments when none are given).</summary>
        public SizeFunction CreateSizeFunction(Dictionary<string, object> sizeFunction, List<Dictionary<string, object>> segmentDefinitions, List<Dictionary<string, object>> segmentCoeffMap)
        {
            SegmentDefinition[] segments = segmentDefinitions == null || segmentDefinitions.Count == 0
                ? new SegmentDefinition[0]
                : segmentDefinitionFactory.CreateSegmentDefinitions(segmentDefinitions, segmentCoeffMap);
            return new SizeFunctionWithSegmentation(
                SegmentDefinitionFactory.Read<double[]>(sizeFunction, "durableCoeffs"),
                SegmentDefinitionFactory.Read<double[]>(sizeFunction, "transientCoeffs"),
                segments);
        }
    }

    /// <summary>
    /// Destination choice over zones first..last (zone z in row z - 1 of the value tables). The
    /// utility of zone z is its linear part plus the log of its size; zones of size 0 are
    /// unavailable. Utilities are worked out at each Choose, so tables changed in place count.
    /// </summary>
    public class LocationAlternativeSet : LocationFunction
    {
        private readonly int firstAlternative;
        private readonly int lastAlternative;
        private readonly MonteCarloRandomGenerator generator;
        private IMonteCarlo monteCarlo;
        private readonly double[] exponentiatedUtilities;
        private readonly double[] weights;

        public LocationAlternativeSet(int firstAlternative, int lastAlternative, double[] locationCoefficients, double[] transientCoefficients, SizeFunction sizeFunction, MonteCarloRandomGenerator random)
            : base(locationCoefficients, transientCoefficients)
        {
            this.firstAlternative = firstAlternative;
            this.lastAlternative = lastAlternative;
            SizeFunction = sizeFunction;
            generator = random;
            exponentiatedUtilities = new double[lastAlternative];
            weights = new double[lastAlternative];
        }

        /// <summary>Draw with this reproducible source instead of the generator (null: the generator).</summary>
        public ReproducibleRandom ReproducibleRandom
        {
            set { monteCarlo = value != null ? new MonteCarlo(value) : null; }
        }

        public SizeFunction SizeFunction { get; }

        /// <summary>Per-zone exp(linear part) at the last Choose.</summary>
        public override double[] LocationValuePart => exponentiatedUtilities;
        /// <summary>Per-zone choice weight exp(linear part) × size at the last Choose.</summary>
        public override double[] FunctionValues => weights;

        /// <summary>Draws a zone by its logit probability; returns the zone number.</summary>
        public int Choose(int randomIndex)
        {
            double[] sizes = SizeFunction.FunctionValues;
            var zoneWeights = new double[lastAlternative - firstAlternative + 1];
            double sum = 0;
            for (int zone = firstAlternative; zone <= lastAlternative; zone++)
            {
                int row = zone - 1;
                exponentiatedUtilities[row] = Math.Exp(LocationPart(row) + TransientPart(row));
                weights[row] = sizes[row] > 0 ? exponentiatedUtilities[row] * sizes[row] : 0;
                zoneWeights[zone - firstAlternative] = weights[row];
                sum += weights[row];
            }
            if (!(sum > 0))
            {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.NoValidData, String.Format("No zone in {0}..{1} can be chosen (all sizes or weights are zero)", firstAlternative, lastAlternative));
            }
            if (monteCarlo == null)
            {
                monteCarlo = new MonteCarlo(generator);
            }
            return firstAlternative + monteCarlo.ChooseAmongWeightedAlternatives(zoneWeights, sum, randomIndex);
        }
    }

    /// <summary>A location set whose coefficients are picked by segmentations.</summary>
    public class LocationAlternativeSetWithSegmentation : LocationAlternativeSet
    {
        private readonly SegmentDefinition[] segmentDefinitions;

        public LocationAlternativeSetWithSegmentation(int firstAlternative, int lastAlternative, double[] locationCoefficients, double[] transientCoefficients, SizeFunction sizeFunction, MonteCarloRandomGenerator random, SegmentDefinition[] segmentDefinitions)
            : base(firstAlternative, lastAlternative, locationCoefficients, transientCoefficients, sizeFunction, random)
        {
            this.segmentDefinitions = segmentDefinitions;
        }

        /// <summary>
        /// Feeds the named reference's current row to the segmentations on it; true when the
        /// coefficients changed.
        /// </summary>
        public bool SetCurrentSegmentationValue(string dataReferenceName, IList row)
        {
            return SegmentDefinition.UpdateFromRow(segmentDefinitions, dataReferenceName, row, locationCoefficients, transientCoefficients);
        }

        /// <summary>As the two-argument form; flag is not used (every caller passes false).</summary>
        public bool SetCurrentSegmentationValue(string dataReferenceName, IList row, bool flag)
        {
            return SetCurrentSegmentationValue(dataReferenceName, row);
        }
    }

}

namespace ModelFramework.Extensions
{
    public static class ISegmentedExtensions
    {
        /// <summary>
        /// For each segmentation, reads the segment value in row 0 of its data reference, selects
        /// its coefficients and writes them into the alternatives; true if any coefficient changed.
        /// </summary>
        public static bool UpdateSegmentations(this ISegmented segmented, IAlternative[] alternatives)
        {
            bool changed = false;
            foreach (SegmentDefinition segment in segmented.SegmentDefinitions)
            {
                IList row = (IList)segment.DataReference.AllData[0];
                if (segment.UpdateCurrentCoefficients(Convert.ToInt32(row[segment.Offset])))
                {
                    for (int i = 0; i < alternatives.Length; i++)
                    {
                        changed |= segment.UpdateCoefficientsForAlternative(alternatives[i], i);
                    }
                }
            }
            return changed;
        }
    }
}
