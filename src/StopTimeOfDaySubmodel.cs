/*
 * Draws one stop duration for a half tour from a multinomial logit over the periods
 * FirstAvailalable to LastAvailable. A single coefficient vector is laid out as shift, then tour,
 * then derived slices, and the same array instance is handed to every alternative. The constructor
 * sizes the vectors, PrepareModel builds the value maps and the 48 alternatives, and Run then
 * fills coefficients and per-alternative values from single-row data references. The order is
 * constructor, PrepareModel, then Run; Run on its own finds the alternatives array empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;
using Utils;
using System.Diagnostics;

namespace ModelComponent
{
    public class StopTimeOfDaySubmodel : ModelComponent, ISubmodel, ISegmented
    {
        Utils.Utils utils = new Utils.Utils();

        /// <summary>
        /// Typed views of the bound data references and their column-name-to-offset maps, cached at
        /// the start of each Run.
        /// </summary>
        MemoryDataReference<double> altSpecValsMemRef { get; set; }
        Dictionary<string, int> altSpecValsOffsetsMap { get; set; }
        MemoryDataReference<int> dayMemRef { get; set; }
        Dictionary<string, int> dayOffsetsMap { get; set; }
        MemoryDataReference<double> stopLoSMemRef { get; set; }
        Dictionary<string, int> stopLoSOffsetsMap { get; set; }
        MemoryDataReference<int> tourMemRef { get; set; }
        Dictionary<string, int> tourOffsetsMap { get; set; }

        /// <summary>
        /// Source of the coefficient tables, coefficient maps and configuration file name used by
        /// the constructor, PrepareModel and Validate.
        /// </summary>
        public TourTimeOfDayComponentBase ComponentBase { get; protected set; }

        #region Segmentation members
        public IDataReference Person { get; set; }
        public IDataReference Tour { get; set; }
        public IDataReference Day { get; set; }
        public IDataReference Stop { get; set; }
        public IDataReference StopLevelOfService { get; set; }
        public IDataReference AlternativeSpecificValues { get; set; }
        /// <summary>
        /// Indexed by tourDuration, so it needs at least LastAvailable - FirstAvailalable + 1
        /// entries.
        /// </summary>
        public double[] DurationConsts { get; protected set; }
        /// <summary>
        /// One coefficient row per tour category; Run copies the first matching row into the tour
        /// slice of transientCoeffVector.
        /// </summary>
        public double[][] TourCoeffs { get; protected set; }

        /// <summary>
        /// Keyed by data reference name; each map copies a source range of that reference's first
        /// row into a destination range.
        /// </summary>
        public Dictionary<string, List<ArrayToArrayMap>> ShiftValueMaps { get; set; }
        double[] shiftValues;

        public Dictionary<string, List<ArrayToArrayMap>> TourValueMaps { get; set; }
        double[] tourValues { get; set; }

        public Dictionary<string, List<ArrayToArrayMap>> DerivedValueMaps { get; set; }
        double[] derivedValues { get; set; }

        /// <summary>
        /// Fixed at 48 slots indexed by period, so LastAvailable must be below 48.
        /// </summary>
        StopTimeAlternative[] alternatives;

        /// <summary>
        /// Inclusive period bounds of the choice set; IsFirstHalfTour selects which end each
        /// measure counts from.
        /// </summary>
        public int FirstAvailalable { get; set; }
        public int LastAvailable { get; set; }
        public bool IsFirstHalfTour { get; set; }
        #endregion

        MultinomialLogit logit;
        /// <summary>
        /// Layout is shift values, tour values, then derived values; segmentation and tour matches
        /// overwrite entries in place before each choice.
        /// </summary>
        double[] transientCoeffVector;

        public StopTimeOfDaySubmodel(IMonteCarlo monteCarlo, TourTimeOfDayComponentBase cBase)
            : base()
        {
            MonteCarlo = monteCarlo;
            ComponentBase = cBase;

            //Make the Logit object
            logit = new MultinomialLogit(monteCarlo);

            //coeffs
            DurationConsts = cBase.durationConsts;
            TourCoeffs = cBase.tourCoeffs;

            //Shift
            ShiftValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            // Each value vector takes its length from the first coefficient row of its block,
            // which sets the slice widths used by all later offsets.
            shiftValues = utils.PrepareInitialValueVector(ComponentBase.shiftCoeffs[0].Length);

            //Tour
            TourValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            tourValues = utils.PrepareInitialValueVector(ComponentBase.tourCoeffs[0].Length);

            //Derived
            DerivedValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            derivedValues = utils.PrepareInitialValueVector(ComponentBase.derivedValueCoeffs[0].Length);

            //Run-through
            transientCoeffVector = new double[shiftValues.Length + tourValues.Length + derivedValues.Length];
            ComponentBase.shiftCoeffs[0].CopyTo(transientCoeffVector, 0);
            ComponentBase.derivedValueCoeffs[0].CopyTo(transientCoeffVector, shiftValues.Length + tourValues.Length);
            alternatives = new StopTimeAlternative[48];
        }

        public override int Run()
        {
            {
                // The as casts yield null for a reference of another type, and the next call would
                // then throw a NullReferenceException.
                altSpecValsMemRef = AlternativeSpecificValues as MemoryDataReference<double>;
                altSpecValsOffsetsMap = altSpecValsMemRef.MapDataOffsets();
                // The row allocated here is overwritten for each stop duration in the loop below.
                altSpecValsMemRef.AllocateDataRows(1);

                dayMemRef = Day as MemoryDataReference<int>;
                dayOffsetsMap = dayMemRef.MapDataOffsets();
                stopLoSMemRef = StopLevelOfService as MemoryDataReference<double>;
                stopLoSOffsetsMap = stopLoSMemRef.MapDataOffsets();
                tourMemRef = Tour as MemoryDataReference<int>;
                tourOffsetsMap = tourMemRef.MapDataOffsets();
            }

            //update segmentations
            UpdateSegmentations();

            //Shift
            foreach (string valMapDataName in ShiftValueMaps.Keys)
            {
                // Data names with no bound reference are skipped, leaving their slots at earlier
                // values.
                IDataReference dataRef = DataReferences[valMapDataName];
                if (dataRef == null) { continue; }

                foreach (ArrayToArrayMap map in ShiftValueMaps[valMapDataName])
                {
                    utils.CopyArrayRange(dataRef.AllData[0] as IList, shiftValues, map);
                }
            }

            //Zero-out the parts of the transientCoeffVector pertaining to Tour
            for (int i = 0; i < tourValues.Length; i++) { transientCoeffVector[shiftValues.Length + i] = 0.0d; }

            // For each map, the first source column holding 1 selects TourCoeffs[DestinationIndex
            // + i]; a later map or key that matches overwrites it, and with no match the slice
            // stays zero.
            foreach (string valMapDataName in TourValueMaps.Keys)
            {
                IDataReference dataRef = DataReferences[valMapDataName];
                if (dataRef == null) { continue; }

                // Only the first row of each data reference is read.
                IList rowData = dataRef.AllData[0] as IList;
                foreach (ArrayToArrayMap map in TourValueMaps[valMapDataName])
                {
                    for (int i = 0; i < map.CopyCount; i++)
                    {
                        if (rowData.GetInt(map.SourceIndex + i) == 1)
                        {
                            for (int j = 0; j < tourValues.Length; j++) { transientCoeffVector[shiftValues.Length + j] = TourCoeffs[map.DestinationIndex + i][j]; }
                            break;
                        }
                    }
                }
            }

            //Go through the alternatives
            #region Define the alternatives
            for (int stopDuration = FirstAvailalable; stopDuration <= LastAvailable; stopDuration++)
            {
                // Example: FirstAvailalable 10, LastAvailable 20, stopDuration 14. For a first
                // half tour this gives tourDuration 6 and turnaround 4, and for a second half tour
                // it gives 4 and 6.
                int tourDuration = IsFirstHalfTour ? (LastAvailable - stopDuration) : (stopDuration - FirstAvailalable);

                int turnaround = IsFirstHalfTour ? (stopDuration - FirstAvailalable) : (LastAvailable - stopDuration);
                // A first half tour looks at hasEarlierTour and a second half tour at
                // hasLaterTour.
                bool hasOtherTour = IsFirstHalfTour ? dayMemRef.Data[0].GetBool(dayOffsetsMap["hasEarlierTour"]) : dayMemRef.Data[0].GetBool(dayOffsetsMap["hasLaterTour"]);

                // The ASC is looked up by tourDuration rather than by stopDuration, so it is
                // relative to the free end of the window.
                alternatives[stopDuration].ASC = DurationConsts[tourDuration];

                // Each shift coefficient acts linearly on tourDuration.
                for (int i = 0; i < shiftValues.Length; i++)
                {
                    //"tourDuration * shift coef" for all asc's
                    alternatives[stopDuration].AltSpecificValues[i] = tourDuration * shiftValues[i];
                }

                // Example: with tourDuration 6 and three tour values, the slots become 5, max(0,
                // 6-2) = 4 and max(0, 6-4) = 2, clamped at zero for short durations.
                if (0 < tourValues.Length)
                {
                    //we assume here that the first of the tourValues is a duration of 1, so we use the values as presented
                    alternatives[stopDuration].AltSpecificValues[shiftValues.Length] = Math.Max(0, tourDuration - 1);

                    //the other values are all double and thus should be halved...
                    for (int i = 1; i < tourValues.Length; i++)
                    {
                        alternatives[stopDuration].AltSpecificValues[shiftValues.Length + i] = Math.Max(0, tourDuration - 2 * i);
                    }
                }

                // These inputs come from row 0 and do not change with stopDuration; they are read
                // inside the loop for every alternative.
                double detourDistance = stopLoSMemRef.Data[0][stopLoSOffsetsMap["detourDistance"]];
                double distance = stopLoSMemRef.Data[0][stopLoSOffsetsMap["distance"]];
                // Any nonzero flag counts as true.
                bool isTransitMode = (tourMemRef.Data[0][tourOffsetsMap["transitMode"]] == 0) ? false : true;
                bool isWalkOrBikeMode = (tourMemRef.Data[0][tourOffsetsMap["walkOrBikeMode"]] == 0) ? false : true;

                // The escort period column depends on which half tour is being modelled.
                string periodPartiallyUsedCol = IsFirstHalfTour ? "escortStopPeriodHalfTour1" : "escortStopPeriodHalfTour2";
                int escStopPeriod = tourMemRef.Data[0][tourOffsetsMap[periodPartiallyUsedCol]];

                #region Run through Lo-S and derived variables

                // Every column of the alternative-specific data must be one of the names handled
                // below; any other name throws a DataError.
                foreach (string dataName in altSpecValsMemRef.DataNames)
                {
                    double val = -1;

                    #region Switch
                    switch (dataName)
                    {
                        case "stopDuration":
                            val = tourDuration;
                            break;
                        // Only the boundary period is flagged: FirstAvailalable for a first half
                        // tour and LastAvailable for a second half tour.
                        case "periodPartiallyUsed":
                            val = 0;
                            if (IsFirstHalfTour && stopDuration == FirstAvailalable) { val = 1; } else if (!IsFirstHalfTour && stopDuration == LastAvailable) { val = 1; }
                            break;
                        case "noSchoolEscorted":
                            val = 0;
                            // A negative escort period leaves the value at 0. Otherwise a first
                            // half tour flags stop durations at or after the period, and a second
                            // half tour flags those before it.
                            if (escStopPeriod >= 0)
                            {
                                if (IsFirstHalfTour)
                                {
                                    val = (escStopPeriod <= stopDuration) ? 1 : 0;
                                }
                                else
                                {
                                    val = (escStopPeriod > stopDuration) ? 1 : 0;
                                }
                            }
                            break;
                        // These three cases put the full distance on the shortest durations only:
                        // 0, 1, or either.
                        case "distIfStopDuration0":
                            val = (tourDuration == 0) ? distance : 0;
                            break;
                        case "distIfStopDuration1":
                            val = (tourDuration == 1) ? distance : 0;
                            break;
                        case "distIfStopDuration0or1":
                            val = (tourDuration == 0 || tourDuration == 1) ? distance : 0;
                            break;
                        case "distIfStopDuration0or1nonAutoMode":
                            // Needs both a transit or walk/bike tour and a duration of 0 or 1.
                            val = (isTransitMode || isWalkOrBikeMode) && (tourDuration == 0 || tourDuration == 1) ? distance : 0;
                            break;
                        // The comparisons are strict. Here a tourDuration of 2 gives 0 and 3 gives
                        // detourDistance; the cases below work the same way at 4, 6, 8 and 10.
                        case "detourDistStopDuration2+":
                            val = (tourDuration > 2) ? detourDistance : 0;
                            break;
                        case "detourDistStopDuration4+":
                            val = (tourDuration > 4) ? detourDistance : 0;
                            break;
                        case "detourDistStopDuration6+":
                            val = (tourDuration > 6) ? detourDistance : 0;
                            break;
                        case "detourDistStopDuration8+":
                            val = (tourDuration > 8) ? detourDistance : 0;
                            break;
                        case "detourDistStopDuration10+":
                            val = (tourDuration > 10) ? detourDistance : 0;
                            break;
                        // These cases give the turnaround periods only when their day flag is set.
                        case "numAvailablePeriodsIfOtherTour":
                            val = (hasOtherTour) ? turnaround : 0;
                            break;
                        case "numAvailablePeriodsIf1+MoreStops":
                            val = (dayMemRef.Data[0].GetBool(dayOffsetsMap["1+additionalStops"])) ? turnaround : 0;
                            break;
                        case "numAvailablePeriodsIf2moreStops":
                            val = (dayMemRef.Data[0].GetBool(dayOffsetsMap["2additionalStops"])) ? turnaround : 0;
                            break;
                        default:
                            #region Exception
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.DataError, "Unexpected DataName.");
                            #endregion
                    }//end switch

                    #endregion
                    // Writes into the single row allocated at the top of Run.
                    altSpecValsMemRef.Data[0][altSpecValsOffsetsMap[dataName]] = val;
                }
                #endregion

                #region Loop through derived values
                // Runs after the switch has written this alternative's values, so a map that reads
                // that data sees them for the current stop duration.
                foreach (string valMapDataName in DerivedValueMaps.Keys)
                {
                    IDataReference dataRef = DataReferences[valMapDataName];
                    if (dataRef == null) { continue; }
                    IList rowData = dataRef.AllData[0] as IList;
                    foreach (ArrayToArrayMap map in DerivedValueMaps[valMapDataName])
                    {
                        for (int i = 0; i < map.CopyCount; i++)
                        {
                            // Derived values go after the shift and tour slices, offset by the
                            // map's destination index.
                            alternatives[stopDuration].AltSpecificValues[shiftValues.Length + tourValues.Length + map.DestinationIndex + i] =
                                Convert.ToDouble(rowData[map.SourceIndex + i]);
                        }
                    }
                }
                #endregion
            }//end for

            //Make the IAlternative array
            int n = LastAvailable - FirstAvailalable + 1;
            IAlternative[] alts = new IAlternative[n];
            Array.Copy(alternatives, FirstAvailalable, alts, 0, n);
            #endregion

            // randomIndexForChoose is inherited from the base class and supplies the draw used by
            // the logit choice.
            IAlternative choice = logit.Choose(alts, randomIndexForChoose.Value);
            Choice = choice;

            // Each alternative is built from its index in PrepareModel, and its IntrinsicValue is
            // cast to int here.
            return (int)choice.IntrinsicValue;
        }

        /// <summary>
        /// Pulls one integer from each segment's data reference, checks it against the segment's
        /// range, and copies that segment's current coefficients into transientCoeffVector.
        /// </summary>
        void UpdateSegmentations()
        {
            foreach (SegmentDefinition segDef in SegmentDefinitions)
            {
                IDataReference dataRef = segDef.DataReference;
                // Each segmentation reference must have a single row; more than one row is treated
                // as a configuration error.
                if (1 < dataRef.AllData.Count)
                {
                    string msg = String.Format("DAPNestedSubmodel expected single row of data in {0}.AllData; programmer error", dataRef.Name);
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.ConfigurationError, msg);
                }

                // Converts the value at the segment's offset to int, so fractional data is rounded
                // by Convert.ToInt32.
                int value = Convert.ToInt32((dataRef.AllData[0] as IList)[segDef.Offset]);

                #region Validation
                // An out-of-range value throws before any coefficient is changed for this segment.
                if (!segDef.DataRange.Contains(value))
                {
                    throw new ArgumentOutOfRangeException(String.Format("UpdateSegmentations: {0} is not a valid segmentation value for the segment named {1}", value, segDef.Name));
                }
                #endregion

                segDef.UpdateCurrentCoefficients(value);

                #region update any changed segmented coefficients in the transientCoeffVector

                // Only column 0 of CurrentTransientCoefficients is used, one entry per transient
                // map, written at that map's vector offset.
                for (int j = 0; j < segDef.TransientMaps.Length; j++)
                {
                    transientCoeffVector[segDef.TransientMaps[j].VectorOffset] = segDef.CurrentTransientCoefficients[j, 0];
                }

                #endregion
            }
        }

        /// <summary>
        /// Must run once before Run. Adding the same key twice to these dictionaries throws, so a
        /// second call fails.
        /// </summary>
        public void PrepareModel()
        {
            foreach (string mapKeyName in ComponentBase.derivedValueCoeffMap.Keys)
            {
                DerivedValueMaps.Add(mapKeyName, utils.GetVectorMap(ComponentBase.derivedValueCoeffMap, mapKeyName));
            }

            foreach (string mapKeyName in ComponentBase.shiftCoeffMap.Keys)
            {
                ShiftValueMaps.Add(mapKeyName, utils.GetVectorMap(ComponentBase.shiftCoeffMap, mapKeyName));
            }

            foreach (string mapKeyName in ComponentBase.tourCoeffMap.Keys)
            {
                TourValueMaps.Add(mapKeyName, utils.GetVectorMap(ComponentBase.tourCoeffMap, mapKeyName));
            }

            // Every alternative gets this same array as its third constructor argument, sized to
            // the full coefficient vector.
            double[] duh = utils.PrepareInitialValueVector(transientCoeffVector.Length);

            // All 48 period slots are built, whatever the later choice window, and each gets its
            // own value vector.
            for (int i = 0; i < 48; i++)
            {
                alternatives[i] = new StopTimeAlternative(i.ToString(), i, duh, transientCoeffVector);
                alternatives[i].AltSpecificValues = utils.PrepareInitialValueVector(duh.Length);
            }
        }

        #region ISegmented Members
        /// <summary>
        /// Read by UpdateSegmentations at each Run.
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }
        #endregion

        #region ISubmodel Members

        /// <summary>
        /// Specific to this version of the code
        /// </summary>
        public object Choice { get; protected set; }

        /// <summary>
        /// Checks each coefficient map against its coefficient block's row count and gathers any
        /// messages.
        /// </summary>
        public override IList<string> Validate()
        {
            List<string> messages = new List<string>();
            ValidateCoefficientMap("derivedValue", ComponentBase.derivedValueCoeffMap, ComponentBase.derivedValueCoeffs[0].GetLength(0), messages);
            ValidateCoefficientMap("shift", ComponentBase.shiftCoeffMap, ComponentBase.shiftCoeffs[0].GetLength(0), messages);
            // The tour map is checked against the number of rows in tourCoeffs itself, while the
            // other two use the first element of their blocks.
            ValidateCoefficientMap("tour", ComponentBase.tourCoeffMap, ComponentBase.tourCoeffs.GetLength(0), messages);

            // Returns null when there are no issues; otherwise a header naming the configuration
            // file is put first.
            if (0 < messages.Count)
            {
                messages.Insert(0, String.Format("Validation of Configuration file'{0}' reports these potential issues:", ComponentBase.configFileName));
                return messages;
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
