/*
 * Assigns arrival and departure periods to work-based subtours. It reads the input tour table
 * chunk by chunk, runs the submodel for each tour's purpose, and writes each timed tour with its
 * parent tour's arrival and departure to an output DBF file. A tour whose submodel returns -1 is
 * not written. Running means of arrival, departure and duration are kept for the tours written.
 * The input chunker and every disposable model component are released in a finally block,
 * including when processing throws.
 */
namespace ModelComponent {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using ModelFramework;
    using Utils;
    using ModelFramework.Extensions;

    public class TourTimeOfDayWorkBased : TourTimeOfDay {
        /// <summary>
        /// These output column offsets are read by GetOutputToursColDefs and WriteTour, so both
        /// depend on MapOtherOutputColumns having set them.
        /// </summary>
        private int parentArrivalIdx;
        private int parentDepartureIdx;
        /// <summary>
        /// An offset to apply to the beginning of the random number stream.  This helps decouple the behavior of the models generally, but also specifically between the work and non-work models.
        /// </summary>
        private int RandomSeedDecouplerOffset = 22;

        public TourTimeOfDayWorkBased(IMonteCarlo monteCarlo, MultiModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase) {
        }

        public override int Run() {
            // When the component is not ready, nothing is read or written and -1 is returned.
            if (!ReadyToRun()) {
                return -1;
            }
            var outingPurpSubmodels = CommonCodeInRunPrepare();
            // Maps each input tour column to its output column; a null entry marks a column that
            // is not copied.
            Nullable<int>[] prevTourIndexToOutputTourIndex = OutputTours.MapDestinationColumnsFromSource(Tours);
            double arrivalStat = 0.0;
            double departureStat = 0.0;
            double durationStat = 0.0;
            double tourCount = 0.0;
            // These counters are passed by reference across all tours, so their state carries from
            // one SetPrecomputesInSubmodel call to the next.
            int soaCntForBg = -1;
            int soaCntForTrct = -1;
            windowCache.Clear();

            // Open input and output tours files.
            var inputTours = new DbfDataChunker(Tours as DbfDataReference, this.homezoneIdx);
            List<IList> tourChunk = null;
            Nullable<int> recordsRead = null;
            try {
                var outputTourDefs = GetOutputToursColDefs(Tours as DbfDataReference, OutputTours as DbfDataReference, prevTourIndexToOutputTourIndex);

                // Iterate over inputtours, chunk by chunk, processing each.
                using (var outputTours = (OutputTours as DbfDataReference).OpenFileForWriting(outputTourDefs)) {
                    // GetNextChunk refills tourChunk by reference and returns false once the input
                    // is exhausted.
                    while (inputTours.GetNextChunk(ref tourChunk, ref recordsRead)) {
                        foreach (IList tour in tourChunk) {
                            var purpose = (OutingPurposes)tour[purposeIdx];
                            var submodel = outingPurpSubmodels[purpose];
                            submodel.SetTourDataForRun(tour);
                            // The random index comes from the person and tour ids plus a fixed
                            // offset, so the same tour always gets the same draw.
                            submodel.RandomIndexForMonteCarlo = tour.GetRandomIndex(tourPersonIdIdx, tourIdIdx) + RandomSeedDecouplerOffset;
                            submodel.DoDerivedValueCalculations();
                            // The parent times are read after DoDerivedValueCalculations and
                            // before Run, and they are written out with the tour's own result.
                            var parArrival = (submodel as TourTimeOfDaySubmodelWorkBased).ParentArrival;
                            var parDeparture = (submodel as TourTimeOfDaySubmodelWorkBased).ParentDeparture;
                                
                            SetPrecomputesInSubmodel(submodel, ref soaCntForBg, ref soaCntForTrct);
                            // A result of -1 means no time was assigned; that subtour is not written.
                            if (submodel.Run() == -1) continue;
                            WriteTour(OutputTours as DbfDataReference, tour, prevTourIndexToOutputTourIndex, submodel.ArrivalInterval, submodel.DepartureInterval, parArrival, parDeparture);
                            ++tourCount;
                            // An incremental mean, m = m + (x - m) / n: arrivals of 10 then 14
                            // give 10, then 10 + (14 - 10) / 2 = 12.
                            arrivalStat = arrivalStat + (submodel.ArrivalInterval - arrivalStat) / tourCount;
                            departureStat = departureStat + (submodel.DepartureInterval - departureStat) / tourCount;
                            durationStat = durationStat + (submodel.DepartureInterval - submodel.ArrivalInterval - durationStat) / tourCount;
                        }
                    }
                }
            } 
            finally {
                // Runs whether or not the loop throws, so the input file and all disposable
                // components are released either way.
                inputTours.Dispose();
                // Release resources held by the model components.
                foreach (ModelComponent mc in ModelComponents.Values) {
                    if ((mc is IDisposable)) {
                        ((IDisposable)mc).Dispose();
                    }
                }
            }

            return 0;
        }

        protected override void MapOtherOutputColumns(IDataReference outputTours) {
            parentArrivalIdx = outputTours.GetDataOffset("parArrive");
            parentDepartureIdx = outputTours.GetDataOffset("parDepart");
        }

        /// <summary>
        /// Starts from the definitions of the copied input columns, then replaces five slots by
        /// index, so that list must already extend past each of those indices.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputToursColDefs(DbfDataReference inputTours, DbfDataReference outputTours, Nullable<int>[] inputTourToOutputTourMap) {
            var tourColDefs = inputTours.ColumnSpecs;
            DbfDataReference.ColumnDefinition[] copiedTourColDefs = GetOutputTourColdefsCorrespondingToCopiedInputTourColumns(inputTours, outputTours, inputTourToOutputTourMap);
            var outputTourColDefs = new List<DbfDataReference.ColumnDefinition>(copiedTourColDefs);
            // Each of the five time columns is defined as a float four wide with one decimal.
            int[] widths = new int[] { 4, 4, 4, 4, 4 };
            int[] decimals = new int[] { 1, 1, 1, 1, 1 };
            int[] otherColIndices = new int[] { parentArrivalIdx, parentDepartureIdx, arrivalIdx, departureIdx, durationIdx };
            for (int i = 0; i < otherColIndices.Length; ++i) {
                string c = outputTours.DataNames[otherColIndices[i]];
                var def = new DbfDataReference.ColumnDefinition(c, ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Float, widths[i], decimals[i]);
                outputTourColDefs[otherColIndices[i]] = def;
            }
            return outputTourColDefs;
        }

        private void WriteTour(DbfDataReference outputTours, IList tour, Nullable<int>[] inputTourToOutputTourMap, double arrival, double departure, double parentArrival, double parentDeparture) {
            // The caller passes the result of an as-cast, so a non-DBF reference arrives here as
            // null and is rejected.
            if (outputTours == null) {
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.NoValidData, "Data reference must be DbfDataReference.");
            }
            object[] outputRecord = new object[outputTours.DataNames.Count];
            utils.CopyMappedDataFromSource(outputRecord, inputTourToOutputTourMap, tour);
            outputRecord[parentArrivalIdx] = parentArrival;
            outputRecord[parentDepartureIdx] = parentDeparture;
            outputRecord[arrivalIdx] = arrival;
            outputRecord[departureIdx] = departure;
            // Duration wraps past midnight: an arrival of 22 and a departure of 2 give (2 - 22 +
            // 24) % 24 = 4, while 8 and 17 give 9.
            outputRecord[durationIdx] = (departure - arrival + 24) % 24d;
            outputTours.WriteRecord(outputRecord);
        }
    }
}
