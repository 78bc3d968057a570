/*
 * Holds the configuration-driven plumbing shared by model components and the abstract components
 * that run choices. ComponentBase takes lists of configuration dictionaries, asks a factory to
 * build data, matrix reader and matrix writer references, and uses reflection to place each one on
 * the parent component, either into a name-keyed dictionary property or into a property named
 * after the reference. Highway matrices with a time span are also placed into a per-half-hour
 * array, and their spans are tallied so that gaps or overlaps across the day raise a configuration
 * error. ModelComponent and its DAP subclasses then use those references: PrepareModel builds copy
 * maps, Run copies data rows into value vectors and calls Choose, and the nested-logit variant
 * picks an alternative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using log4net;
using System.Diagnostics.CodeAnalysis;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    // Abstract class for both std compontents and multi model components
    public abstract class ComponentBase
    {
        /// <summary>
        /// One logger for the class, named after the declaring type found by reflection.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once from TimeSlotExtensions at construction; the public numberOfTimeSlotsInDay
        /// setter only checks values against it and never changes it.
        /// </summary>
        private readonly int NumberOfTimeSlotsInDay;

        public int numberOfZones { get; set; }
        public ComponentBase()
        {
            NumberOfTimeSlotsInDay = TimeSlotExtensions.NumberOfTimeSlots();
        }
        public int numberOfTimeSlotsInDay
        {
            get
            {
                return NumberOfTimeSlotsInDay;
            }
            set
            {
                // Any code that assigns this property therefore fails fast when its slot count
                // differs; an equal value is accepted and discarded.
                if (value != NumberOfTimeSlotsInDay)
                    throw new ArgumentException($"The number of time slots in a day reported from the configuration ({value}) disagrees with the number in ComponentBase ({NumberOfTimeSlotsInDay}); these must be the same");
            }
        }
        public int? randomSeed { get; set; }
        public string configFileName { get; set; }
        public string instantiationType { get; set; }
        public string modelComponentName { get; set; }
        public List<Dictionary<string, object>> dataReferences { get; set; }

        public List<Dictionary<string, object>> matrixReferences { get; set; }
        public List<Dictionary<string, object>> matrixWriterReferences { get; set; }
        public Dictionary<string, object> parameters { get; set; }

        /// <summary>
        /// Builds every configured data reference and wires it into parent. If parent exposes a
        /// DataReferences property, each reference is added to that dictionary, which is created
        /// and assigned back when null. If parent has a property named after the reference, the
        /// reference is assigned there as well. A reference with neither destination is logged and
        /// throws.
        /// </summary>
        public Dictionary<string, IDataReference> CreateDataReferences(DataReferenceFactory factory, Object parent)
        {
            // An absent or empty list is treated as a caller error, not as nothing to do.
            if (dataReferences == null || dataReferences.Count == 0)
            {
                throw new InvalidOperationException($"No data references to create for component {parent.GetType()}");
            }
            Dictionary<string, IDataReference> dataReferencesResult = new Dictionary<string, IDataReference>();
            Dictionary<string, IDataReference> dataReferencesToSearch = null;  // Depending on what is in the ModelComponent component, the new data references may be added to this.
            Type parentType = parent.GetType();
            string propName = "DataReferences";
            PropertyInfo parentDataReferencesProperty = parentType.GetProperty(propName);
            if (parentDataReferencesProperty != null)
            {
                dataReferencesToSearch = parentDataReferencesProperty.GetValue(parent, null) as Dictionary<string, IDataReference>;
                // Null means the value has not been initialized
                if (dataReferencesToSearch == null)
                {
                    dataReferencesToSearch = new Dictionary<string, IDataReference>();
                    parentDataReferencesProperty.SetValue(parent, dataReferencesToSearch, null);
                }
            }

            foreach (Dictionary<string, object> dict in dataReferences)
            {
                IDataReference newDataReference = factory.CreateDataReference(dict as Dictionary<string, object>);
                // Dictionary.Add throws ArgumentException if two configured references share a
                // Name, both here and in the parent's dictionary.
                dataReferencesResult.Add(newDataReference.Name, newDataReference);
                if (dataReferencesToSearch != null)
                {
                    dataReferencesToSearch.Add(newDataReference.Name, newDataReference);
                }
                // check for a named property
                propName = newDataReference.Name;
                // propName and the PropertyInfo variable are reused for the per-reference lookup,
                // replacing the DataReferences lookup done above.
                parentDataReferencesProperty = parentType.GetProperty(propName);
                if (null == parentDataReferencesProperty)
                {
                    // No property either; see if either that's OK
                    if (dataReferencesToSearch == null)
                    {
                        #region log_error
                        {
                            string format = $"The C# component {parent.GetType()} must contain either a DataReferences property or a property named {propName} of type IDataReference (or more specific DataReference type).";
                            log.Error(format);
                            throw new ModelFrameworkException(default(ModelFrameworkException.Subtype), format);
                        }
                        #endregion log_error
                    }
                }
                else  // we found a property;
                {
                    // PropertyInfo.SetValue throws if the property's type cannot hold this
                    // reference.
                    parentDataReferencesProperty.SetValue(parent, newDataReference, null);
                }
            }
            // Initialization runs only after wiring, so every reference is already reachable from
            // parent when it runs; the same set is then returned.
            factory.InitializeDataReferences(dataReferencesResult);
            return dataReferencesResult;
        }

        /// <summary>
        /// Follows the CreateDataReferences wiring pattern for matrix readers, with two
        /// differences. A named property must also be writable to receive the reader. Readers
        /// flagged IsHighwayTimeSpanMatrix are also tallied over their time span and placed into
        /// the parent's HighwayMatricesByTimeSlot array. The coverage check runs once after the
        /// loop, so the spans of all matrices are combined before gaps or overlaps are judged; a
        /// tally left null because no highway matrices were configured passes that check.
        /// </summary>
        public void CreateMatrixReferences(
            MatrixDataReferenceFactory factory, 
            Object parent, 
            string configurationFileName
            )
        {
            Type parentType = parent.GetType();
            if (matrixReferences == null || matrixReferences.Count == 0)
            {
                throw new InvalidOperationException($"No matrix references to create for component {parentType}");
            }
            string propName = "MatrixReferences";
            Dictionary<string, MatrixReaderDataReference> matrixReferencesToSearch = null;
            PropertyInfo parentPropertyMatrixReferences = parentType.GetProperty(propName);
            if (parentPropertyMatrixReferences != null)
            {
                matrixReferencesToSearch = parentPropertyMatrixReferences.GetValue(parent, null) as Dictionary<string, MatrixReaderDataReference>;
                // Null means the value has not been initialized
                if (matrixReferencesToSearch == null)
                {
                    matrixReferencesToSearch = new Dictionary<string, MatrixReaderDataReference>();
                    parentPropertyMatrixReferences.SetValue(parent, matrixReferencesToSearch, null);
                }
            }

            // Both stay null until the first highway time-span matrix; the ref calls below create
            // them on first use and reuse them for later matrices.
            int[] timePeriodTally = null;
            MatrixReaderDataReference[] highwayMatricesByTime = null;
            foreach (Dictionary<string, object> configDict in matrixReferences)
            {
                var matrixReference = factory.CreateMatrixDataReference(configDict as Dictionary<string, object>);
                if (matrixReference.IsHighwayTimeSpanMatrix)
                {
                    // StartTime and EndTime are Nullable, so .Value throws
                    // InvalidOperationException if a highway time-span matrix lacks either.
                    TabulateTimePeriodCoverage(ref timePeriodTally, matrixReference.StartTime.Value, matrixReference.EndTime.Value);
                    highwayMatricesByTime = CreateOrRetrieveHighwayMatricesByTimeSlotDictionary(ref highwayMatricesByTime, parentType, parent);
                    AddMatrixToHighwayMatricesByTimeSlotDictionary(highwayMatricesByTime, matrixReference);
                }
                if (matrixReferencesToSearch != null)
                {
                    matrixReferencesToSearch.Add(matrixReference.Name, matrixReference);
                }
                // check for a named property
                propName = matrixReference.Name;
                PropertyInfo matrixProperty = parentType.GetProperty(propName);
                if (null == matrixProperty || !matrixProperty.CanWrite)
                {
                    // No matrix reference container not a settable property either; see if either that's OK
                    if (matrixReferencesToSearch == null)
                    {
                        throw new ArgumentException($"Component of type {parentType} contains neither a MatrixReferences collection nor a public writable property named {propName} of type MatrixDataReference.  Check the configuration file [{configurationFileName}] for naming errors.");
                    }
                }
                else  // we found a property;
                {
                    // The parent is allowed to save only the base class, because the only 
                    // reason the parent holds the reader is so that it's freed when the
                    // parent is freed.
                    matrixProperty.SetValue(parent, matrixReference, null);
                }
            }
            // We have the full timePeriodTally, so check it for being covered by our reference matrices
            CheckForFullDayCoverageOfMatrixTimePeriods(timePeriodTally, configurationFileName);
        }
        /// <summary>
        /// Writer counterpart of CreateMatrixReferences. Each writer reference goes into the
        /// parent's MatrixWriterReferences dictionary if that property exists, and into a writable
        /// property of the same name if one exists; with neither, it throws. There is no time-span
        /// handling here.
        /// </summary>
        public void CreateMatrixWriterReferences(
            MatrixDataReferenceFactory factory, 
            Object parent, 
            string configurationFileName
            )
        {
            Type parentType = parent.GetType();
            if (matrixWriterReferences == null || matrixWriterReferences.Count == 0)
            {
                throw new InvalidOperationException($"No matrix references to create for component {parentType}");
            }
            string propName = "MatrixWriterReferences";
            Dictionary<string, MatrixWriterDataReference> matrixReferencesToSearch = null;
            PropertyInfo parentPropertyMatrixReferences = parentType.GetProperty(propName);
            if (parentPropertyMatrixReferences != null)
            {
                matrixReferencesToSearch = parentPropertyMatrixReferences.GetValue(parent, null) as Dictionary<string, MatrixWriterDataReference>;
                // Null means the value has not been initialized
                if (matrixReferencesToSearch == null)
                {
                    matrixReferencesToSearch = new Dictionary<string, MatrixWriterDataReference>();
                    parentPropertyMatrixReferences.SetValue(parent, matrixReferencesToSearch, null);
                }
            }
            foreach (Dictionary<string, object> configDict in matrixWriterReferences)
            {
                var matrixReference = factory.CreateMatrixWriterDataReference(configDict as Dictionary<string, object>);
                if (matrixReferencesToSearch != null)
                {
                    matrixReferencesToSearch.Add(matrixReference.Name, matrixReference);
                }
                // check for a named property
                propName = matrixReference.Name;
                PropertyInfo matrixProperty = parentType.GetProperty(propName);
                if (null == matrixProperty || !matrixProperty.CanWrite)
                {
                    // No matrix reference container not a settable property either; see if either that's OK
                    if (matrixReferencesToSearch == null)
                    {
                        throw new ArgumentException($"Component of type {parentType} contains neither a MatrixReferences collection nor a public writable property named {propName} of type MatrixDataReference.  Check the configuration file [{configurationFileName}] for naming errors.");
                    }
                }
                else  // we found a property;
                {
                    // The parent is allowed to save only the base class, because the only 
                    // reason the parent holds the reader is so that it's freed when the
                    // parent is freed.
                    matrixProperty.SetValue(parent, matrixReference, null);
                }
            }
        }

        /// <summary>
        /// Adds one to every half-hour slot from startTime through endTime inclusive, wrapping past
        /// the end of the day. Hours are doubled into slot indexes with Math.Round, whose default
        /// midpoint rule rounds to even, so 7.25 gives 14.5, which rounds to 14. Example: 7.0 to
        /// 9.5 increments slots 14 through 19. The array is created on the first call and handed
        /// back through ref, so repeated calls accumulate in one tally.
        /// </summary>
        public int[] TabulateTimePeriodCoverage(ref int[] timePeriodArray, double startTime, double endTime)
        {
            if (timePeriodArray == null)
            {
                timePeriodArray = new int[NumberOfTimeSlotsInDay];
            }
            int j = Convert.ToInt32(Math.Round(startTime * 2, 0));
            int jEnd = Convert.ToInt32(Math.Round(endTime * 2, 0));
            if (startTime > 23.5 || startTime < 0.0)
                throw new ArgumentException("startTime is out of range; must be 0 to 23.5");
            if (endTime > 23.5 || endTime < 0.0)
                throw new ArgumentException("endTime is out of range; must be 0 to 23.5");
            // The end test comes after the increment, so equal start and end count one slot, not a
            // whole day; a start after the end, such as 22.0 to 1.0, runs to the last slot and
            // continues from slot 0.
            while (true)
            {
                timePeriodArray[j]++;
                if (j == jEnd)
                    break;
                j = (j + 1) % NumberOfTimeSlotsInDay;
            }
            return timePeriodArray;
        }
        /// <summary>
        /// Lists the TimeSlot for every half hour from startTime through endTime inclusive,
        /// wrapping past midnight. It steps a 24-hour value by 0.5 and converts each value with
        /// ToTimeSlotFrom24HrTime. Example: 23.0 to 0.5 gives the slots for 23.0, 23.5, 0.0 and
        /// 0.5.
        /// </summary>
        public List<TimeSlot> GetTimeSlotListFromStartAndEndTime(double startTime, double endTime)
        {
            // Use double arithmetic to move startTime and endTime to a value that represents an
            // actual timeslot.
            // The int cast (1) does this - 9.75 -> 9.50, and 9.50-> 9.50, and (2) protects against hour overflow (10, in this case)
            double jstart = (int)(startTime * 2) / 2.0;
            double jEnd = (int)(endTime * 2) / 2.0;
            List<TimeSlot> result = new List<TimeSlot>();
            if (jstart > 23.5 || jstart < 0.0)
                throw new ArgumentException("startTime is out of range; must be 0 to 23.5");
            if (jEnd > 23.5 || jEnd < 0.0)
                throw new ArgumentException("endTime is out of range; must be 0 to 23.5");
            double j = jstart;
            while (true)
            {
                result.Add((j).ToTimeSlotFrom24HrTime());
                // Exact double comparison works here because jstart, jEnd and each 0.5 step are
                // multiples of 0.5, which doubles represent exactly.
                if (j == jEnd)  // after adding the current one, break if at the end
                {
                    break;
                }
                j = (j + 0.5) % 24;
            }
            return result;
        }

        /// <summary>
        /// Returns the array passed in if it is already set. Otherwise it reads the parent's
        /// HighwayMatricesByTimeSlot property and, when that value is null, allocates one entry per
        /// time slot and assigns it back, so the parent and the caller share one array.
        /// </summary>
        private MatrixReaderDataReference[] CreateOrRetrieveHighwayMatricesByTimeSlotDictionary(ref MatrixReaderDataReference[] highwayMatricesByTimeSlot, Type parentType, Object parent)
        {
            if (highwayMatricesByTimeSlot != null)   // if we have already initialized it, return as is
            {
                return highwayMatricesByTimeSlot;
            }
            // Otherwise see if it's in the parent
            string propName = "HighwayMatricesByTimeSlot";
            PropertyInfo parentHighwayMatricesProperty = parentType.GetProperty(propName);
            if (parentHighwayMatricesProperty != null)
            {
                highwayMatricesByTimeSlot = parentHighwayMatricesProperty.GetValue(parent, null) as MatrixReaderDataReference[];
                // Null means the value has not been initialized, so create it
                if (highwayMatricesByTimeSlot == null)
                {
                    highwayMatricesByTimeSlot = new MatrixReaderDataReference[numberOfTimeSlotsInDay];
                    parentHighwayMatricesProperty.SetValue(parent, highwayMatricesByTimeSlot, null);
                }
            }
            return highwayMatricesByTimeSlot;
        }

        /// <summary>
        /// Points every slot in the matrix's span at that matrix, using the TimeSlot's integer
        /// value as the array index. A later matrix covering the same slot replaces the earlier one
        /// here, while the tally in CreateMatrixReferences records the overlap.
        /// </summary>
        private void AddMatrixToHighwayMatricesByTimeSlotDictionary(MatrixReaderDataReference[] highwayMatrixReferencesByTime, MatrixReaderDataReference highwayTimeMatrix)
        {
            var ts = GetTimeSlotListFromStartAndEndTime(highwayTimeMatrix.StartTime.Value, highwayTimeMatrix.EndTime.Value);
            foreach (var timeSlot in ts)
            {
                highwayMatrixReferencesByTime[(int)timeSlot] = highwayTimeMatrix;
            }
        }
        /// <summary>
        /// Scans the tally built by TabulateTimePeriodCoverage: a slot counted 0 is uncovered, and
        /// a slot counted above 1 is covered by several matrices. Any such slot causes a
        /// CONFIGURATION_ERROR that lists the slots as hours, index divided by 2, so slot 15 is
        /// shown as 7.5.
        /// </summary>
        public void CheckForFullDayCoverageOfMatrixTimePeriods(int[] timePeriodArray, string configurationFileName)
        {
            if (timePeriodArray == null)  // there were no time matrices, so survive to simplify calling code
            {
                return;
            }
            List<int> uncovered = new List<int>();
            List<int> overlapping = new List<int>();
            for (int i = 0; i < timePeriodArray.Length; i++)
            {
                int tally = timePeriodArray[i];
                if (tally == 0)
                {
                    uncovered.Add(i);
                }
                else if (tally > 1)
                {
                    overlapping.Add(i);
                }
            }
            if (uncovered.Count + overlapping.Count > 0)
            {
                var errorSb = new StringBuilder();
                errorSb.AppendLine($"The highway matrices in Configuration file {configurationFileName} do not properly span the time periods of a day:");
                if (uncovered.Count > 0)
                {
                    errorSb.Append("Uncovered time periods:");
                    Array.ForEach(uncovered.ToArray(), x => errorSb.Append((x / 2.0).ToString() + " "));
                }
                if (overlapping.Count > 0)
                {
                    errorSb.Append("Overlapping time periods:");
                    Array.ForEach(overlapping.ToArray(), x => errorSb.Append((x / 2.0).ToString() + " "));
                }
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.CONFIGURATION_ERROR, errorSb.ToString());
            }
        }
    }
    /// <summary>
    /// Adds a string-to-string subModels dictionary to the shared configuration properties.
    /// </summary>
    public class MultiModelComponentBase : ComponentBase
    {
        public Dictionary<string, string> subModels { get; set; }
    }

    /// <summary>
    /// Base for runnable components configured by a ModelComponentBase. The DataReferences,
    /// MatrixReferences and HighwayMatricesByTimeSlot properties carry the names that ComponentBase
    /// looks up by reflection, so they are the targets it fills.
    /// </summary>
    public abstract class ModelComponent : IRunnableComponent, IValidate
    {
        public ModelComponentBase ModelComponentBase { protected get; set; }
        protected IMonteCarlo MonteCarlo { get; set; }
        public Dictionary<string, IDataReference> DataReferences { get; set; }
        public Dictionary<string, MatrixReaderDataReference> MatrixReferences { get; set; }
        public MatrixReaderDataReference[] HighwayMatricesByTimeSlot { get; set; }
        /// <summary>
        /// Read through to ModelComponentBase on each access rather than copied.
        /// </summary>
        public Dictionary<string, object> Parameters { get { return ModelComponentBase.parameters; } }

        // In this seemingly more sensible design we pass the randomIndex to each component individually rather
        // then first saving them into a ModelComponentContext Dictionary data structure
        protected int? randomIndexForChoose = null;

        /// <summary>
        /// Leaves MonteCarlo and ModelComponentBase unset; DummyComponent relies on this
        /// constructor and assigns both itself.
        /// </summary>
        public ModelComponent() { }

        public ModelComponent(
            IMonteCarlo monteCarlo,
            ModelComponentBase mcBase
            )
        {
            this.MonteCarlo = monteCarlo;
            this.ModelComponentBase = mcBase;
        }

        /// <summary>
        /// Stores the index before dispatching to the parameterless Run; DAPSubmodel.Run reads it
        /// with .Value, so those components must be started through this overload.
        /// </summary>
        public int Run(int randomIndex)
        {
            this.randomIndexForChoose = randomIndex;
            return Run();
        }
        public abstract int Run();

        /// <summary>
        /// Checks both coefficient maps against the first alternative's vector length and against
        /// DataReferences. Returns null when nothing is found, otherwise the messages with a
        /// heading line inserted first.
        /// </summary>
        public virtual IList<string> Validate()
        {
            var res = new List<string>();
            ValidateCoefficientMap("durable", ModelComponentBase.durableCoeffMap, ModelComponentBase.durableCoeffs[0].GetLength(0), res); // use first alternative to check only vector length
            ValidateCoefficientMap("transient", ModelComponentBase.transientCoeffMap, this.ModelComponentBase.transientCoeffs[0].GetLength(0), res);
            if (res.Count > 0)
            {
                res.Insert(0, $"Validation of Configuration file'{this.ModelComponentBase.configFileName}' reports these potential issues:");
                return res;
            }
            return null;
        }
        /// <summary>
        /// Each map entry is a list of triples read as [drColumn, coefficientIndex, count].
        /// targetArray counts how many triples target each vector index, and every index must be
        /// hit exactly once. Example: with vectorLength 5, the triples [0,0,3] and [2,2,3] hit
        /// 0,1,2 and 2,3,4, so index 2 is reported as mapped twice. Problems are appended to
        /// errorResult rather than thrown.
        /// </summary>
        protected void ValidateCoefficientMap(string which, Dictionary<string, int[][]> coeffMap, int vectorLength, List<string> errorResult)
        {
            if (coeffMap == null || coeffMap.Keys.Count == 0)    // survive to simplify calling code
                return;
            int[] targetArray = new int[vectorLength];
            foreach (string dataReferenceName in coeffMap.Keys)
            {
                // An unknown reference name is reported and its ranges are skipped, since its
                // column count cannot be checked.
                if (!DataReferences.Keys.Contains(dataReferenceName))
                {
                    errorResult.Add($"{which}CoeffMap refers to DataReference {dataReferenceName} that was not found");
                    continue;
                }
                // Note that dr.DataNames is only guaranteed to have been set to its correct value in Prepare()
                // See ModelComponent.PrepareModel for more information
                int lastDataReferenceColumnNumber = DataReferences[dataReferenceName].DataNames.Count - 1;
                foreach (int[] range in coeffMap[dataReferenceName])    // note jagged array
                {
                    int drColumn = range[0];
                    int coefficientIndex = range[1];
                    int count = range[2];
                    for (int i = 0; i < count; i++)
                    {
                        if ((coefficientIndex + i) >= targetArray.Length)
                        {
                            errorResult.Add($"{which}CoeffMap contains a target index past the end of the {which}coeffsArray, which is length {vectorLength}; see [{drColumn}, {coefficientIndex}, {count}] for DataReference {dataReferenceName}");
                            // Only the rest of this triple's indexes are skipped; the column check
                            // below still runs for it.
                            break;
                        }
                        targetArray[coefficientIndex + i]++;
                    }
                    // The last column a triple reads is drColumn + count - 1. With four DataNames
                    // the last column is 3, so [2, 0, 3], which reaches column 4, is reported.
                    if ((drColumn + count - 1) > lastDataReferenceColumnNumber)
                    {
                        errorResult.Add($"{which}CoeffMap contains a column index greater than that of the last column {lastDataReferenceColumnNumber} in DataReference {dataReferenceName}; see [{drColumn}, {coefficientIndex}, {count}] ");
                    }
                }
            }
            for (int i = 0; i < targetArray.Length; i++)
            {
                if (targetArray[i] == 0)
                {
                    errorResult.Add($"{which}CoeffMap does not map a value to index {i}");
                }
                else if (targetArray[i] > 1)
                {
                    errorResult.Add($"{which}CoeffMap maps {targetArray[i]} values to the same index [{i}]");
                }
            }
        }

    }

    /// <summary>
    /// Minimal component whose Run does nothing and returns 0.
    /// </summary>
    public class DummyComponent : ModelComponent
    {
        public DummyComponent(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
        {
            MonteCarlo = monteCarlo;
            this.ModelComponentBase = modelComponentBase;
        }
        public override int Run()
        {
            return 0;
        }
    }
    /// <summary>
    /// Base for submodels that keep a durable and a transient value vector, fill them from data
    /// reference rows through the coefficient maps, and hand the decision to Choose. PrepareModel
    /// must run before Run, because Run iterates the maps that PrepareModel builds.
    /// </summary>
    public abstract class DAPSubmodel : ModelComponent
    {
        protected double[] durableValues;
        protected double[] transientValues;
        protected Utils.Utils utils;

        public bool NeedsRecalculation { get; set; }
        public Dictionary<string, int> CurrentValues { get; set; }
        public Dictionary<string, List<Utils.ArrayToArrayMap>> DurableValueMaps { get; set; }
        public Dictionary<string, List<Utils.ArrayToArrayMap>> TransientValueMaps { get; set; }

        public DAPSubmodel(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            utils = new Utils.Utils();
            // Vector length comes from the first alternative's durable coefficients;
            // transientValues stays null when the configuration has no transient coefficients.
            durableValues = utils.PrepareInitialValueVector(this.ModelComponentBase.durableCoeffs[0].Length);
            if (modelComponentBase.HasTransientCoeffs)
            {
                transientValues = utils.PrepareInitialValueVector(this.ModelComponentBase.transientCoeffs[0].Length);
            }

            CurrentValues = new Dictionary<string, int>();
            DurableValueMaps = new Dictionary<string, List<Utils.ArrayToArrayMap>>();
            TransientValueMaps = new Dictionary<string, List<Utils.ArrayToArrayMap>>();
        }

        /// <summary>
        /// Builds one list of array-to-array maps per data reference name in each coefficient map.
        /// Because it uses Dictionary.Add, a second call on the same instance throws
        /// ArgumentException.
        /// </summary>
        public virtual void PrepareModel()
        {
            if (this.ModelComponentBase.durableCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.durableCoeffMap.Keys)
                {
                    DurableValueMaps.Add(key, utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, key));
                }
            }

            if (this.ModelComponentBase.transientCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.transientCoeffMap.Keys)
                {
                    TransientValueMaps.Add(key, utils.GetVectorMap(this.ModelComponentBase.transientCoeffMap, key));
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to compute derived values before the copy; returning true makes the
        /// durable values count as changed.
        /// </summary>
        public virtual bool PerformDerivedValueCalculations()
        {
            return false;
        }

        public override int Run()
        {
            // The derived-value result seeds the flag, and each durable copy ORs its own change
            // report into it.
            bool durablesChanged = PerformDerivedValueCalculations();

            IDataReference dr;
            foreach (string key in DurableValueMaps.Keys)
            {
                // Indexing throws KeyNotFoundException when the name is missing from
                // DataReferences; the null check only skips a reference stored as null.
                dr = DataReferences[key];
                if (dr != null)
                {
                    foreach (var map in DurableValueMaps[key])
                    {
                        // Only the first row of AllData is used, viewed as a non-generic IList.
                        durablesChanged |= utils.CopyArrayRange((dr.AllData[0] as System.Collections.IList), durableValues, map);
                    }
                }
            }
            foreach (string key in TransientValueMaps.Keys)
            {
                dr = DataReferences[key];
                if (dr != null)
                {
                    foreach (var map in TransientValueMaps[key])
                    {
                        // Transient copies never affect the changed flag passed to Choose.
                        utils.CopyArrayRange((dr.AllData[0] as System.Collections.IList), transientValues, map);
                    }
                }
            }

            // .Value throws InvalidOperationException if randomIndexForChoose was never set, which
            // is the case when Run() is called without going through Run(int).
            return Choose(durablesChanged, randomIndexForChoose.Value);
        }

        protected abstract int Choose(bool durablesChanged, int randomIndex);
    }

    /// <summary>
    /// DAPSubmodel that chooses among alternatives with a NestedLogit. PrepareModel builds the
    /// alternatives and the nest structure that Choose and UpdateSegmentations rely on.
    /// </summary>
    public class DAPNestedSubmodel : DAPSubmodel, INestedLogit
    {
        public NestedLogit NestedLogit { get; set; }
        public NestAlternative[] NestAlternatives { get; set; }
        private IAlternative[] alternatives;
        /// <summary>
        /// A single flag object, handed to every alternative created in PrepareAlternativeClasses
        /// and to NestedLogit.Choose on each call.
        /// </summary>
        private RecalculationFlag durablesRecalcFlag;

        public DAPNestedSubmodel(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            NestedLogit = new NestedLogit(monteCarlo);
            durablesRecalcFlag = new RecalculationFlag();
        }

        protected override int Choose(bool durablesChanged, int randomIndex)
        {
            // Segmentations are updated on every call before the flag is set, even when the
            // durable values have already changed.
            bool segmentationChanged = UpdateSegmentations();
            // Equivalent to durablesChanged || segmentationChanged.
            durablesRecalcFlag.NeedsRecalculation = durablesChanged ? true : segmentationChanged;

            IAlternative alt = NestedLogit.Choose(NestAlternatives, durablesRecalcFlag, randomIndex);

            // The chosen alternative's intrinsic value is returned as the component's result.
            return (Int32)alt.IntrinsicValue;
        }

        public override void PrepareModel()
        {
            base.PrepareModel();
            // base.PrepareModel builds the copy maps first; the alternatives then receive the same
            // durableValues and transientValues arrays that Run fills.
            alternatives = PrepareAlternativeClasses(durableValues, transientValues, durablesRecalcFlag);
            NestAlternatives = NestedLogit.ConstructNestStructureFromNestNodes(this.ModelComponentBase.nestList, alternatives);
        }

        /// <summary>
        /// Creates one Alternative per configured intrinsic value, with index i selecting its
        /// constant and its durable and transient coefficient vectors.
        /// </summary>
        private IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            var u = new Utils.Utils();
            List<int> altIntrinsicvalues = u.ConvertObjectArrayToInt(this.ModelComponentBase.altIntrinsicValues);
            IAlternative[] alts = new IAlternative[altIntrinsicvalues.Count];
            for (int i = 0; i < altIntrinsicvalues.Count; i++)
            {
                alts[i] = new Alternative(altIntrinsicvalues[i], this.ModelComponentBase.altSpecificConsts[i], durableValues, mutableValues, this.ModelComponentBase.durableCoeffs[i], this.ModelComponentBase.transientCoeffs[i], durablesRecalcFlag);
            }
            return alts;
        }

        /// <summary>
        /// Update segmentation-derived coefficients
        /// </summary>
        /// <returns>True if anything was updated</returns>
        protected bool UpdateSegmentations()
        {
            bool somethingChanged = false;
            // Only components that also implement ISegmented have segment definitions; all others
            // report no change.
            if (!(this is ISegmented))
            {
                return somethingChanged;
            }
            IDataReference dr;
            foreach (SegmentDefinition segDef in (this as ISegmented).SegmentDefinitions)
            {
                dr = segDef.DataReference;
                // A segment lookup reads one row, so a data reference with more rows is treated as
                // a calling error.
                if (dr.AllData.Count > 1)
                {
                    var msg = $"DAPNestedSubmodel expected single row of data in {dr.Name}.AllData; programmer error";
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.CALL_ERROR, msg);
                }
                // The segment index is the value at segDef.Offset in that single row, converted to
                // int.
                Int32 indexRead = Convert.ToInt32((dr.AllData[0] as System.Collections.IList)[segDef.Offset]);
                if (segDef.UpdateCurrentCoefficients(indexRead))  // Something in the segment_coefficient map changed (regardless of whether the coefficient values inside changed)
                {
                    for (int i = 0; i < alternatives.Length; i++)
                    {
                        // Every alternative is offered the update; the loop does not stop at the
                        // first change.
                        if (segDef.UpdateCoefficientsForAlternative(alternatives[i], i))
                        {
                            somethingChanged = true;
                        }
                    }
                }
            }
            return somethingChanged;
        }
    }

    public class ModelComponentForTests : ModelComponent
    {
        public ModelComponentForTests(
            IMonteCarlo monteCarlo,
            ModelComponentBase mcBase
            )
            : base(monteCarlo, mcBase)
        {
            // NZONES is copied at construction, so later changes to mcBase.numberOfZones do not
            // reach it.
            this.NZONES = mcBase.numberOfZones;

        }
        public int NZONES { get; set; }
        public override int Run()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Runnable component that holds a set of named ModelComponents along with the same reference
    /// properties that ComponentBase fills by reflection; Run is left to subclasses.
    /// </summary>
    abstract public class MultiModelComponent : IRunnableComponent
    {
        // member variables and properties
        public MultiModelComponentBase MmcBase { get; protected set; }
        public IMonteCarlo MonteCarlo { get; protected set; }
        public Dictionary<string, ModelComponent> ModelComponents { get; set; }
        public Dictionary<string, IDataReference> DataReferences { get; set; }
        public Dictionary<string, MatrixReaderDataReference> MatrixReferences { get; set; }
        public MatrixReaderDataReference[] HighwayMatricesByTimeSlot { get; set; }
        /// <summary>
        /// Read from MmcBase on each access rather than copied.
        /// </summary>
        public Dictionary<string, object> Parameters { get { return MmcBase.parameters; } }


        public MultiModelComponent(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
        {
            this.MonteCarlo = monteCarlo;
            this.MmcBase = mmcBase;
        }
        public abstract int Run();
    }
}
