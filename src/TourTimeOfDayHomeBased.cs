/*
 * Assigns arrival and departure times to home-based tours one home zone at a time. It keeps
 * per-person bitmasks of used, arrival and departure slots, so each later tour sees the time
 * already taken. Person rows come either from an aggregate schedule file that already holds the
 * slot columns, or from the raw persons file with three zeroed slot columns appended. For each
 * tour, the schedules of everyone on it are merged, the purpose's submodel runs, and on success
 * the tour is written and the persons' rows are updated in place. After a zone's tours are done,
 * its person schedules are written out.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    public class TourTimeOfDayHomeBased:TourTimeOfDay
    {
        
        /// <summary>
        /// Optional input. When set, it supplies personId, homeZoneId and the three slot bitmask
        /// columns directly, and it drives the per-zone chunking in Run.
        /// </summary>
        public IDataReference InputPersonDaySchedules { get; set; }
        /// <summary>
        /// Receives one row per person after all tours of that person's zone are processed; its
        /// column widths come from GetOutputPersonsColDefs.
        /// </summary>
        public IDataReference OutputPersonDaySchedules { get; set; }
        private int col_person_homeZoneId = -1;
        /// <summary>
        /// Added to the random index computed from the person and tour ids, giving this model its
        /// own shifted index for the same pair.
        /// </summary>
        private int RandomSeedDecouplerOffset = 12;
        /// <summary>
        /// Holds the household of the last school, work or university tour seen. It persists across
        /// Run calls and triggers the reset of hhChildTOD when it changes.
        /// </summary>
        private int hhId = -1;

        public TourTimeOfDayHomeBased(IMonteCarlo monteCarlo, MultiModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
        }

        public override int Run()
        {            
            // Returns -1 without reading or writing anything when the component is not ready.
            if (!ReadyToRun())
                return -1;

            var modelsForRun = CommonCodeInRunPrepare();            
            // Nullable index map between the Tours and OutputTours columns, shared by
            // GetOutputToursColDefs and WriteTour.
            var inputToOutputColMap = OutputTours.MapDestinationColumnsFromSource(Tours); //array of indices

            //Results and diagnostics variables are initialized here &
            //tracks summary time window data;
            double avgArrivalTime = 0;
            double avgDepartTime = 0;
            double avgTimeAwayFromHome = 0;
            // Counts successfully scheduled tours and serves as the divisor of the incremental
            // averages above.
            double runningCount = 0;

            // These are passed by reference to SetPrecomputesInSubmodel for every tour, so the
            // window bounds carry over from one tour to the next within this run; -1 means no
            // window yet.
            int prev_windowStart = -1;
            int prev_windowEnd = -1;
            windowCache.Clear();

            //Used to group and filter data to be processed in each chunk
            TourTimeOfDaySubmodel submodel;
            // Groups tour rows by the home zone column, so GetMatchingChunk can return the tours
            // for the zone the person chunker is currently on.
            var dataChunker = new DbfDataChunker(Tours as DbfDataReference, homezoneIdx);
            DbfDataChunker dataChunkerForPerson = null;

            {
                bool usingAggregateFileAsInputAndOutput = false;

                // The aggregate file already holds the slot bitmasks, so its rows are used as they
                // are and can later be written out whole.
                if (InputPersonDaySchedules != null)
                {
                    col_person_personId = InputPersonDaySchedules.GetDataOffset("personId");
                    col_person_homeZoneId = InputPersonDaySchedules.GetDataOffset("homeZoneId");
                    col_person_slotsArriv = InputPersonDaySchedules.GetDataOffset("slotsArriv");
                    col_person_slotsDeprt = InputPersonDaySchedules.GetDataOffset("slotsDeprt");
                    col_person_slotsUsed = InputPersonDaySchedules.GetDataOffset("slotsUsed");

                    dataChunkerForPerson = new DbfDataChunker(InputPersonDaySchedules as DbfDataReference, col_person_homeZoneId);
                    usingAggregateFileAsInputAndOutput = true;
                }
                else
                {
                    col_person_personId = DataReferences["InputPersons"].GetDataOffset("personId");
                    col_person_homeZoneId = DataReferences["InputPersons"].GetDataOffset("hhzon");
                    // Without the aggregate file, the three slot columns are placed straight after
                    // the last input column, which matches AddScheduleColumnsToPersonData.
                    int i = DataReferences["InputPersons"].DataNames.Count;
                    // For example, with 20 input columns the slot columns are 20, 21 and 22.
                    col_person_slotsArriv = i++;
                    col_person_slotsDeprt = i++;
                    col_person_slotsUsed = i++;
                    // Zones are visited in the order the person file yields them, and tours are
                    // fetched per zone to match.
                    dataChunkerForPerson = new DbfDataChunker(DataReferences["InputPersons"] as DbfDataReference, col_person_homeZoneId);
                }

                List<IList> tourDataMatchingChunk = null;
                int? homezoneId = null;

                // The finally block disposes both chunkers and every disposable submodel, even if
                // a zone fails partway through.
                try
                {
                    //the top-level using statement will be disposed after all records are read and processed
                    using (var tourWriter = (OutputTours as DbfDataReference).OpenFileForWriting(
                        GetOutputToursColDefs(Tours as DbfDataReference, OutputTours as DbfDataReference, inputToOutputColMap)))
                    using (var personWriter = (OutputPersonDaySchedules as DbfDataReference).OpenFileForWriting(
                        GetOutputPersonsColDefs(OutputPersonDaySchedules)))
                    {

                        List<IList> personDataForCurrentZone = null;

                        //Tours are processed by zone (each chunk contains zone data in records). 
                        while (dataChunkerForPerson.GetNextChunk(ref personDataForCurrentZone, ref homezoneId))
                        {
                            // Raw person rows get three zeroed slot columns here, so the bitmask
                            // reads below find values.
                            if (!usingAggregateFileAsInputAndOutput)
                                personDataForCurrentZone = AddScheduleColumnsToPersonData(personDataForCurrentZone);
                            tourDataMatchingChunk = dataChunker.GetMatchingChunk((int)homezoneId);

                            #region Tour Loop
                            //Tours are sub-grouped by purpose for processing; order in which
                            //purposes are processed is preserved from the order in which tours
                            //are loaded from database
                            foreach (var tour in tourDataMatchingChunk)
                            {
                                var purpose = (OutingPurposes)tour[purposeIdx];
                                submodel = modelsForRun[purpose];

                                submodel.SetTourDataForRun(tour);
                                if (purpose == OutingPurposes.School ||
                                    purpose == OutingPurposes.Work ||
                                    purpose == OutingPurposes.University)
                                {
                                    // Tours of one household must be adjacent for the shared child
                                    // time record to cover all of them. When the household id
                                    // changes, the record is cleared to false.
                                    if (hhId != (int)tour[hhIdIdx])
                                    {
                                        // Clears 480 elements of the two-dimensional record in
                                        // row-major order.
                                        Array.Clear(hhChildTOD,0,480);
                                        hhId = (int)tour[hhIdIdx];
                                    }
                                    // Hands the household's record, including the marks from its
                                    // earlier school tours, to the submodel.
                                    submodel.ChildTODPeriods = hhChildTOD;
                                }

                                var personsOnTour = submodel.GetTourPersonIdList();

                                // The index depends only on the first person's id and the tour id,
                                // not on processing order, and is then shifted by
                                // RandomSeedDecouplerOffset.
                                submodel.RandomIndexForMonteCarlo = ReproducibleRandom.GetRandomIndex(personsOnTour[0], tour.GetInt(tourIdIdx)) + RandomSeedDecouplerOffset;
                                // The returned rows are the same objects held in
                                // personDataForCurrentZone, so they reflect every earlier tour in
                                // this zone.
                                var schedules = GetSchedulesOfPersonsOnTour(personDataForCurrentZone, personsOnTour);
                                // Merges everyone's used, arrival and departure bitmasks through
                                // HouseholdTimeWindowCalculator into one schedule for the whole
                                // party.
                                var effectiveSlotUsage = GetEffectiveScheduleForPersonsOnTour(schedules);
                                submodel.PersonDaySlots = effectiveSlotUsage;
                                // Called only after the tour data, the child record, the random
                                // index and the party schedule are all set.
                                submodel.DoDerivedValueCalculations();

                                //pre-compute things for results window 
                                SetPrecomputesInSubmodel(submodel, ref prev_windowStart, ref prev_windowEnd);
                                int result = submodel.Run();

                                // A result of -1 skips writing, the averages and the schedule
                                // update, so that tour leaves nothing in either output.
                                if (result != -1)
                                {
                                    WriteTour(OutputTours as DbfDataReference, tour, inputToOutputColMap, submodel.ArrivalInterval, submodel.DepartureInterval);
                                    if (purpose == OutingPurposes.School)
                                    {
                                        // Marks four arrival columns for this child type's row,
                                        // starting at the arrival slot and capped at 47. It also
                                        // marks four departure columns from 48 onward, counting
                                        // back from the departure slot plus 48 and floored at 48.
                                        // For example, arrival 10 and departure 30 mark columns
                                        // 10–13 and 75–78, while arrival 46 marks 46 and 47 only.
                                        hhChildTOD[submodel.GetChildType()-1, (int)submodel.ArrivalSlot] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Min((int)submodel.ArrivalSlot+1,47)] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Min((int)submodel.ArrivalSlot + 2, 47)] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Min((int)submodel.ArrivalSlot + 3, 47)] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, (int)submodel.DepartureSlot+48] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Max((int)submodel.DepartureSlot + 47, 48)] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Max((int)submodel.DepartureSlot + 46, 48)] = true;
                                        hhChildTOD[submodel.GetChildType() - 1, Math.Max((int)submodel.DepartureSlot + 45, 48)] = true;
                                    }

                                    runningCount++;
                                    // Incremental mean: with an average of 8 after one tour and 10
                                    // on the next, it becomes 8 + (10 - 8) / 2 = 9, with no stored
                                    // sum.
                                    avgArrivalTime += ((double)submodel.ArrivalInterval - avgArrivalTime) / runningCount;
                                    avgDepartTime += ((double)submodel.DepartureInterval - avgDepartTime) / runningCount;
                                    avgTimeAwayFromHome += ((double)submodel.DepartureInterval - submodel.ArrivalInterval - avgTimeAwayFromHome) / runningCount;

                                    // Writes the new bitmasks back into the shared zone rows, so
                                    // later tours in this zone see these slots as taken.
                                    UpdatePersonSchedules(personsOnTour, personDataForCurrentZone, (int)submodel.ArrivalSlot, (int)submodel.DepartureSlot);
                                }
                            }//end of tour loop
                            #endregion

                            // Written once per zone after all its tours, so each row carries the
                            // slots of every tour its person joined.
                            WritePersonSchedules(OutputPersonDaySchedules as DbfDataReference, personDataForCurrentZone);

                        }
                    }
                }
                finally
                {
                    // Also runs on the normal path, after the writers' using blocks have closed
                    // the output files.
                    dataChunkerForPerson.Dispose();
                    dataChunker.Dispose();
                    foreach (var cmp in ModelComponents.Values)
                        if (cmp is IDisposable)
                            (cmp as IDisposable).Dispose();
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Empty override: no output tour columns are filled beyond those copied by the map and the
        /// arrival, departure and duration set in WriteTour.
        /// </summary>
        protected override void MapOtherOutputColumns(IDataReference outputTours) 
        {
        }

        //add 3 columns to as long as the person count. each column should represent combination of arrive/depart slot
        //records should be initialized to 0 
        private List<IList> AddScheduleColumnsToPersonData(List<IList> personSchedulesForCurrentZone)
        {
            List<IList> updatedData = new List<IList>(personSchedulesForCurrentZone.Count);
            // The column count comes from the first row and is applied to every row, so all rows
            // are expected to be as wide as the first.
            var count = personSchedulesForCurrentZone[0].Count;
            var newCount = count+3;
            
            foreach (var person in personSchedulesForCurrentZone)
            {
                object[] personData = new object[newCount];
                person.CopyTo(personData, 0);
                for (int i = count; i < newCount; i++)
                    personData[i] = (System.UInt64)0;
                updatedData.Add(personData);
            }
            return updatedData;
        }

        protected void UpdatePersonSchedules(List<int> idsOfPersonsOnTour, List<IList> personSchedulesForCurrentZone, 
            int arrivalSlot, int departureSlot)
        {
            foreach (int personId in idsOfPersonsOnTour)
            {
                // Linear search of the zone's rows; the row it finds is changed in place below.
                var person = personSchedulesForCurrentZone.Find(x => personId == Convert.ToInt32(x[col_person_personId]));
                ulong newUsedSlots, newArrivSlots, newDeprtSlots;

                var personSlotUsage = new PersonTourDaySlots(
                    Convert.ToUInt64(person[col_person_slotsUsed]),
                    Convert.ToUInt64(person[col_person_slotsArriv]),
                    Convert.ToUInt64(person[col_person_slotsDeprt]));
                // AddTour combines the new arrival and departure slots with the person's existing
                // usage, and ExportBitwiseEncodedValues turns the result back into the three
                // bitmasks.
                personSlotUsage.AddTour(arrivalSlot, departureSlot);
                personSlotUsage.ExportBitwiseEncodedValues(out newUsedSlots, out newArrivSlots, out newDeprtSlots);
                person[col_person_slotsUsed] = newUsedSlots;
                person[col_person_slotsArriv] = newArrivSlots;
                person[col_person_slotsDeprt] = newDeprtSlots;
            }
        }
        //get the schedules of persons on this tour from the list of ALL schedules of the HH
        private List<IList> GetSchedulesOfPersonsOnTour(List<IList> personSchedulesForHomeZone, List<int> personsOnThisTour)
        {
            // The result keeps the order of personsOnThisTour, and each entry is the zone row
            // itself.
            var schedulesOfPersonsOnTour = new List<IList>();
            foreach (var personId in personsOnThisTour)
                schedulesOfPersonsOnTour.Add(personSchedulesForHomeZone.Find(x => Convert.ToInt32(x[col_person_personId]) == personId));
            return schedulesOfPersonsOnTour;
        }
        private PersonTourDaySlots GetEffectiveScheduleForPersonsOnTour(List<IList> schedulesOfPersonsOnTour)
        {
            // A fresh calculator is built on each call, so only the persons on this tour
            // contribute.
            var calc = new HouseholdTimeWindowCalculator();
            foreach (var person in schedulesOfPersonsOnTour)
            {
                var personSlotUsage = new PersonTourDaySlots(
                    Convert.ToUInt64(person[col_person_slotsUsed]),
                    Convert.ToUInt64(person[col_person_slotsArriv]),
                    Convert.ToUInt64(person[col_person_slotsDeprt]));
                calc.AddPerson(personSlotUsage, true);
            }
            return calc.GenerateEntourageSlotUsage();
        }
        private List<DbfDataReference.ColumnDefinition> GetOutputPersonsColDefs(IDataReference outputPersonDaySchedules)
        {
            List<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();
            // Widths apply by position, so the output must have at most five columns: the first is
            // ten digits wide, the second four and the rest eighteen, all with zero decimals.
            int[] lengths = { 10, 4, 18, 18, 18 };
            int[] decimals = { 0, 0, 0 ,0,0};
            for (int i = 0; i < outputPersonDaySchedules.DataNames.Count; i++)
            {
                var cd = new DbfDataReference.ColumnDefinition(
                    outputPersonDaySchedules.DataNames[i],
                    DbfDataReference.ColumnDefinition.DbfDataType.Number,
                    lengths[i], decimals[i]);
                colDefs.Add(cd);
            }
            return colDefs;
        }

        private List<DbfDataReference.ColumnDefinition> GetOutputToursColDefs(DbfDataReference inputTours, DbfDataReference outputTours, int?[] inputTourToOutputTourMap)
        {
            var inputTourColDefs = inputTours.ColumnSpecs;
            var sourceMappedColDefs = GetOutputTourColdefsCorrespondingToCopiedInputTourColumns(inputTours, outputTours, inputTourToOutputTourMap);
            
            // Starts from the column definitions mapped from the input tours, then overwrites the
            // arrival, departure and duration positions.
            List<DbfDataReference.ColumnDefinition> outputTourColDefs = new List<DbfDataReference.ColumnDefinition>(sourceMappedColDefs);
            // A width of 4 with one decimal holds values such as 12.5.
            int[] lengths = { 4, 4, 4 };
            int[] decimals = { 1, 1, 1 };
            int[] indices = { arrivalIdx, departureIdx, durationIdx };

            for (int i = 0; i < indices.Length; i++)
            {
                DbfDataReference.ColumnDefinition cd = new DbfDataReference.ColumnDefinition(
                    outputTours.DataNames[indices[i]],
                    DbfDataReference.ColumnDefinition.DbfDataType.Number,
                    lengths[i], decimals[i]);
                outputTourColDefs[indices[i]] = cd;
            }

            return outputTourColDefs;
        }

        private void WriteTour(DbfDataReference outputTours, IList tour, int?[] inputTourToOutputTourMap, double arrival, double departure)
        {
            // This also catches a non-Dbf reference, since the caller's as-cast yields null in
            // that case.
            if (outputTours == null)
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.DataTypeException, "Data reference must be DbfDataReference.");
            object[] tourData = new object[outputTours.DataNames.Count];
            utils.CopyMappedDataFromSource(tourData,inputTourToOutputTourMap, tour);
            tourData[arrivalIdx] = arrival;
            tourData[departureIdx] = departure;
            // Wraps across midnight: arrival 22 and departure 2 give 2 - 22 + 24 = 4.
            tourData[durationIdx] = arrival <= departure ? departure - arrival : departure - arrival + 24;
            outputTours.WriteRecord(tourData);
        }

        private void WritePersonSchedules(DbfDataReference OutputPersonDaySchedules, List<IList> personSchedulesForHomeZone)
        {
            // A single buffer serves every row of the zone.
            object[] personData = new object[OutputPersonDaySchedules.DataNames.Count];
            foreach (var person in personSchedulesForHomeZone)
            {
                // Rows as wide as the output, as with the aggregate file, are copied whole. For
                // other rows, only the five named columns are placed by name.
                if (person.Count == personData.Length)
                    person.CopyTo(personData, 0);
                else
                {
                    personData[OutputPersonDaySchedules.GetDataOffset("personId")] = person[col_person_personId];
                    personData[OutputPersonDaySchedules.GetDataOffset("homeZoneId")] = person[col_person_homeZoneId];
                    personData[OutputPersonDaySchedules.GetDataOffset("slotsArriv")] = person[col_person_slotsArriv];
                    personData[OutputPersonDaySchedules.GetDataOffset("slotsDeprt")] = person[col_person_slotsDeprt];
                    personData[OutputPersonDaySchedules.GetDataOffset("slotsUsed")] = person[col_person_slotsUsed];
                }
                OutputPersonDaySchedules.WriteRecord(personData);
            }
        }
    }
}
