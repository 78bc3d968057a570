using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    /// <summary>
    /// Array and row helpers shared by the components.
    /// </summary>
    public class Utils
    {
        public double[] PrepareInitialValueVector(int length)
        {
            return new double[length];
        }

        public int[] PrepareInitialValueVectorInt(int length)
        {
            return new int[length];
        }

        /// <summary>
        /// The copy instructions that a coefficient map holds for one data reference: each entry is
        /// [source column, destination index, count]. Empty when the map has no entry for it.
        /// </summary>
        public List<ArrayToArrayMap> GetVectorMap(Dictionary<string, int[][]> coeffMap, string dataReferenceName)
        {
            var maps = new List<ArrayToArrayMap>();
            int[][] entries;
            if (coeffMap != null && coeffMap.TryGetValue(dataReferenceName, out entries) && entries != null)
            {
                maps.AddRange(entries.Select(e => new ArrayToArrayMap(e[0], e[1], e[2])));
            }
            return maps;
        }

        /// <summary>
        /// Copies the mapped cells of a row into a value vector; true when any value changed.
        /// </summary>
        public bool CopyArrayRange(IList source, double[] destination, ArrayToArrayMap map)
        {
            bool changed = false;
            for (int i = 0; i < map.CopyCount; i++)
            {
                double value = Convert.ToDouble(source[map.SourceIndex + i]);
                if (destination[map.DestinationIndex + i] != value)
                {
                    destination[map.DestinationIndex + i] = value;
                    changed = true;
                }
            }
            return changed;
        }

        public void CopyToDoubleArray(IList source, double[] destination, ArrayToArrayMap map)
        {
            CopyArrayRange(source, destination, map);
        }

        /// <summary>
        /// destination[i] = source[map[i]] for each destination column i that the map fills.
        /// </summary>
        public void CopyMappedDataFromSource(IList destination, int?[] destinationColumnOfSourceColumn, IList source)
        {
            for (int i = 0; i < destinationColumnOfSourceColumn.Length; i++)
            {
                if (destinationColumnOfSourceColumn[i].HasValue)
                {
                    object value = source[destinationColumnOfSourceColumn[i].Value];
                    destination[i] = destination is Array ? Convert.ChangeType(value, destination.GetType().GetElementType()) : value;
                }
            }
        }

        public List<int> ConvertObjectArrayToInt(object[] values)
        {
            return values.Select(v => Convert.ToInt32(v)).ToList();
        }

        /// <summary>
        /// An enum value from its name or its number.
        /// </summary>
        public T ParseEnum<T>(object value)
        {
            if (value is string text)
            {
                return (T)Enum.Parse(typeof(T), text.Trim(), true);
            }
            return (T)Enum.ToObject(typeof(T), Convert.ToInt32(value));
        }

        public Dictionary<int, List<IList>> CreateDictionaryFromList(List<IList> rows, int keyColumn)
        {
            return rows.GroupBy(r => Convert.ToInt32(r[keyColumn])).ToDictionary(g => g.Key, g => g.ToList());
        }

        public bool StringArraysAreEqualIgnoringCase(IList<string> a, IList<string> b)
        {
            return a.Count == b.Count && a.Zip(b, (x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase)).All(equal => equal);
        }
    }

    /// <summary>
    /// One contiguous copy: CopyCount values from SourceIndex on to DestinationIndex on.
    /// </summary>
    public class ArrayToArrayMap
    {
        public ArrayToArrayMap(int sourceIndex, int destinationIndex, int copyCount)
        {
            SourceIndex = sourceIndex;
            DestinationIndex = destinationIndex;
            CopyCount = copyCount;
        }

        public int SourceIndex { get; private set; }
        public int DestinationIndex { get; private set; }
        public int CopyCount { get; private set; }
    }

    public class Pair<TA, TB>
    {
        public Pair(TA a, TB b)
        {
            A = a;
            B = b;
        }

        public TA A { get; private set; }
        public TB B { get; private set; }
    }
}
