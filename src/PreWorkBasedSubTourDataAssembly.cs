/*
 * Builds one output row for each work-purpose tour by joining tour records with person, daily
 * activity pattern, tour mode, distance, school escort and zone data. Run opens the output file
 * and walks DAPFirstTours one chunk at a time. For each chunk key it appends the matching
 * DAPSecondTours records, sorts the merged tours, and pulls the matching chunks from the other
 * sources. Those chunks go into per-person dictionaries, which are cleared and refilled for every
 * chunk. Derived fields such as log distance, log duration and half-hour offsets from noon are
 * then computed for each tour and written. A finally block closes the output and disposes the
 * chunkers even if a lookup or conversion throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using log4net;

using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Run does all the work. The private helpers only build the tour sort comparer, index chunk
    /// records by person id, clip half-hour periods around noon and define the output columns.
    /// </summary>
    public class PreWorkBasedSubTourDataAssembly : DataAssemblyComponent
    {
        #region Private Variables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Zones Variables

        // DataSource: Zones dbf
        IDataReference zones;

        // Variables used from Zones: To improve performance we access these Zones fields by integer index instead of by name
        int col_zones_zoneID;
        /// <summary>
        /// These zone offsets are set at the start of Run. The two accessibility offsets are used
        /// to copy values from the destination zone's row straight into the output record.
        /// </summary>
        int col_zones_area;
        int col_zones_rehwyacc10;
        int col_zones_nehwyacc10;

        #endregion


        #region Constructors
        public PreWorkBasedSubTourDataAssembly(DataAssemblyComponentBase dacBase)
            : base(dacBase)
        {
        }
        #endregion



        /// <summary>
        /// Returns 0 once every DAPFirstTours chunk has been processed. Any exception is raised
        /// only after the finally block has closed the output file and disposed the chunkers.
        /// </summary>
        public override int Run()
        {
            // Each source is cast to DbfDataReference, so a reference of another type throws
            // InvalidCastException here, before the output file is opened.
            DbfDataReference PersonsBase = (DbfDataReference)DataReferences["PersonsBase"];
            DbfDataChunker persons_hhzon = new DbfDataChunker(PersonsBase, PersonsBase.GetDataOffset("hhzon"));
            int col_persons_personID = PersonsBase.GetDataOffset("personID");
            int col_persons_hhid = PersonsBase.GetDataOffset("hhid");
            int col_persons_hhinc5s = PersonsBase.GetDataOffset("hhinc5s");
            int col_persons_hhzon = PersonsBase.GetDataOffset("hhzon");
            int col_persons_ptype = PersonsBase.GetDataOffset("ptype");
            int col_persons_female = PersonsBase.GetDataOffset("female");

            DbfDataReference PersonModeledDataOutput = (DbfDataReference)DataReferences["PersonModeledDataOutput"];
            // The modeled person output is chunked on homeZoneId. Later only its personId and
            // DAPId columns are read.
            DbfDataChunker modeling_hhzon = new DbfDataChunker(PersonModeledDataOutput, PersonModeledDataOutput.GetDataOffset("homeZoneId"));
            int col_modeling_personId = PersonModeledDataOutput.GetDataOffset("personId");
            int col_modeling_hhId = PersonModeledDataOutput.GetDataOffset("hhId");
            int col_modeling_homeZoneId = PersonModeledDataOutput.GetDataOffset("homeZoneId");
            int col_modeling_apId = PersonModeledDataOutput.GetDataOffset("DAPId");
            int col_modeling_slotsUsed = PersonModeledDataOutput.GetDataOffset("slotsUsed");
            int col_modeling_slotsArriv = PersonModeledDataOutput.GetDataOffset("slotsArriv");
            int col_modeling_slotsDeprt = PersonModeledDataOutput.GetDataOffset("slotsDeprt");

            // Zones Definition: automatically populates Zones fields with integer indexes instead of names
            zones = DataReferences["Zones"];
            col_zones_zoneID = zones.GetDataOffset("zoneId");
            col_zones_area = zones.GetDataOffset("area");
            col_zones_rehwyacc10 = zones.GetDataOffset("rehwyacc10");
            col_zones_nehwyacc10 = zones.GetDataOffset("nehwyacc10");


            // DAPFirstTours drives the main loop. Its column offsets are also used to read the
            // appended second tours and to build the sort comparer, so DAPSecondTours records must
            // share this column layout.
            DbfDataReference DAPFirstTours = (DbfDataReference)DataReferences["DAPFirstTours"];
            DbfDataChunker DAPFirstTours_hhzon = new DbfDataChunker(DAPFirstTours, DAPFirstTours.GetDataOffset("homeZoneId"));
            int col_DAPFirstTours_personID = DAPFirstTours.GetDataOffset("personId");
            int col_DAPFirstTours_persTourId = DAPFirstTours.GetDataOffset("persTourId");
            int col_DAPFirstTours_purp = DAPFirstTours.GetDataOffset("tourPurp");
            int col_DAPFirstTours_hhid = DAPFirstTours.GetDataOffset("hhId");
            int col_DAPFirstTours_homeZoneId = DAPFirstTours.GetDataOffset("homeZoneId");
            int col_DAPFirstTours_destZoneId = DAPFirstTours.GetDataOffset("destZoneId");
            int col_DAPFirstTours_arrival = DAPFirstTours.GetDataOffset("arrival");
            int col_DAPFirstTours_departure = DAPFirstTours.GetDataOffset("departure");

            DbfDataReference DAPSecondTours = (DbfDataReference)DataReferences["DAPSecondTours"];
            DbfDataChunker DAPSecondTours_hhzon = new DbfDataChunker(DAPSecondTours, DAPSecondTours.GetDataOffset("homeZoneId"));

            DbfDataReference FJTours = (DbfDataReference)DataReferences["FJTours"];
            DbfDataChunker FJTours_hhzon = new DbfDataChunker(FJTours, FJTours.GetDataOffset("homeZoneId"));
            int col_FJTours_personId = FJTours.GetDataOffset("person1Id");
            int col_FJTours_joint = FJTours.GetDataOffset("TourGenEnum");

            DbfDataReference inmTours = (DbfDataReference)DataReferences["inmTours"];
            // Unlike the other tour sources, inmTours is chunked on a column named homeZnId.
            DbfDataChunker inmTours_hhzon = new DbfDataChunker(inmTours, inmTours.GetDataOffset("homeZnId"));
            int col_inmTours_personId = inmTours.GetDataOffset("personId");
            int col_inmTours_joint = inmTours.GetDataOffset("TourGenEnum");

            DbfDataReference TourMode = (DbfDataReference)DataReferences["TourMode"];
            DbfDataChunker TourMode_hhzon = new DbfDataChunker(TourMode, TourMode.GetDataOffset("homeZoneId"));
            int col_modes_personId = TourMode.GetDataOffset("personId");
            int col_modes_tId = TourMode.GetDataOffset("persTourId");
            int col_modes_mode = TourMode.GetDataOffset("tourMode");

            DbfDataReference Stops = (DbfDataReference)DataReferences["Stops"];
            DbfDataChunker Stops_hhzon = new DbfDataChunker(Stops, Stops.GetDataOffset("hhzon"));
            int col_stops_personID = Stops.GetDataOffset("personId");
            int col_stops_purp = Stops.GetDataOffset("purpose");
            int col_stops_tourId = Stops.GetDataOffset("tourId");
            int col_stops_halfTour = Stops.GetDataOffset("halfTour");

            // Distances2 has no offsets of its own. Its records are appended to the Distances1
            // chunk and read with the Distances1 offsets, so the two must share a layout.
            DbfDataReference Distances1 = (DbfDataReference)DataReferences["Distances1"];
            DbfDataChunker Distances1_hhzon = new DbfDataChunker(Distances1, Distances1.GetDataOffset("homeZoneId"));
            int col_distances_personId = Distances1.GetDataOffset("personId");
            int col_distances_tId = Distances1.GetDataOffset("persTourId");
            int col_distances_hwdist = Distances1.GetDataOffset("distH2Work");

            DbfDataReference Distances2 = (DbfDataReference)DataReferences["Distances2"];
            DbfDataChunker Distances2_hhzon = new DbfDataChunker(Distances2, Distances2.GetDataOffset("homeZoneId"));

            DbfDataReference SchoolEscortTours = (DbfDataReference)DataReferences["SchoolEscortTours"];
            DbfDataChunker SchoolEscortTours_hhzon = new DbfDataChunker(SchoolEscortTours, SchoolEscortTours.GetDataOffset("homeZoneId"));
            int col_ScEscTours_personId = SchoolEscortTours.GetDataOffset("personId");
            int col_ScEscTours_pt = SchoolEscortTours.GetDataOffset("persTourId");
            int col_ScEscTours_homeZone = SchoolEscortTours.GetDataOffset("homeZoneId");
            // For each person, the loop counts the SchoolEscortTours records whose nEscOut plus
            // nEscIn is above zero.
            int col_ScEscTours_EscOut = SchoolEscortTours.GetDataOffset("nEscOut");
            int col_ScEscTours_EscIn = SchoolEscortTours.GetDataOffset("nEscIn");

            // Run fills record by these offsets, and record is sized from GetOutputColumnSet. The
            // offsets reported for OutputTours must therefore line up with the order of that
            // column list.
            DbfDataReference outputTours = (DbfDataReference)DataReferences["OutputTours"];
            int col_ot_persId = outputTours.GetDataOffset("persId");
            int col_ot_ptId = outputTours.GetDataOffset("persTourId");
            int col_ot_hhid = outputTours.GetDataOffset("hhId");
            int col_ot_homeZoneId = outputTours.GetDataOffset("homeZoneId");
            int col_ot_tourPurpose = outputTours.GetDataOffset("tourPurp");
            int col_ot_destZoneId = outputTours.GetDataOffset("destZoneId");
            int col_ot_hhinc = outputTours.GetDataOffset("hhinc5s");
            int col_ot_mode = outputTours.GetDataOffset("PTMode");
            int col_ot_ptype = outputTours.GetDataOffset("ptype");
            int col_ot_male = outputTours.GetDataOffset("male");
            int col_ot_mandatory = outputTours.GetDataOffset("2MndTours");
            int col_ot_nwktours = outputTours.GetDataOffset("numWKTours");
            int col_ot_nscesctrs = outputTours.GetDataOffset("numScEscTrs");
            int col_ot_logwkdist = outputTours.GetDataOffset("logdistHmWk");
            int col_ot_rehwyacc10 = outputTours.GetDataOffset("rehwyacc10");
            int col_ot_nehwyacc10 = outputTours.GetDataOffset("nehwyacc10");
            int col_ot_duration = outputTours.GetDataOffset("durationPT");
            int col_ot_early_dep = outputTours.GetDataOffset("30minLT12");
            int col_ot_late_arr = outputTours.GetDataOffset("30minGT12");
            int col_ot_arr = outputTours.GetDataOffset("tourArr");
            int col_ot_dep = outputTours.GetDataOffset("tourDep");


            // Each dictionary holds only the current chunk's records, keyed by person id. The
            // single-record dictionaries keep one record per person; the list dictionaries keep
            // every record per person in chunk order.
            Dictionary<int, IList> mandatoryTourRecords = new Dictionary<int, IList>();
            Dictionary<int, IList> dapRecords = new Dictionary<int, IList>();
            Dictionary<int, List<IList>> distanceRecords = new Dictionary<int, List<IList>>();
            Dictionary<int, IList> depTimeRecords = new Dictionary<int, IList>();
            Dictionary<int, List<IList>> modeRecords = new Dictionary<int, List<IList>>();
            Dictionary<int, List<IList>> escortRecords = new Dictionary<int, List<IList>>();

            List<ModelFramework.DbfDataReference.ColumnDefinition> colDefs = GetOutputColumnSet(outputTours);
            ComparerForIListSort mandatoryTourComparer = GetMandatoryTourSortComparer(DAPFirstTours);
            try
            {
                // write the joined file
                outputTours.OpenFileForWriting(colDefs);

                // GetNextChunk fills tourChunk and hhId through ref. The key it returns is then
                // passed to GetMatchingChunk on each other source.
                List<IList> tourChunk = null;
                int? hhId = null;
                while (DAPFirstTours_hhzon.GetNextChunk(ref tourChunk, ref hhId))
                {
                    // Second tours are appended only when a non-empty chunk comes back for the
                    // same key. A key with only first tours is processed on its own.
                    List<IList> chunk = DAPSecondTours_hhzon.GetMatchingChunk(hhId.Value);
                    if (chunk != null && chunk.Count > 0)
                    {
                        tourChunk.AddRange(chunk);
                    }

                    // sort the tours in this chunk by pid, ptid
                    tourChunk.Sort(mandatoryTourComparer);

                    // read the corresponding chunks from the other durables into dictionaries
                    List<IList> prsnrcds = persons_hhzon.GetMatchingChunk(hhId.Value);
                    // The DAP record per person supplies the activity pattern id that drives the
                    // mandatory-tour and work-tour counts.
                    List<IList> dap_rcds = modeling_hhzon.GetMatchingChunk(hhId.Value);
                    FJTours_hhzon.GetMatchingChunk(hhId.Value); // we need access to FJ tours here, but don't change any behavior right now
                    List<IList> schoolEscortToursChunk = inmTours_hhzon.GetMatchingChunk(hhId.Value);
                    List<IList> modeRecordsChunk = TourMode_hhzon.GetMatchingChunk(hhId.Value);
                    List<IList> escorteeTourChunk = SchoolEscortTours_hhzon.GetMatchingChunk(hhId.Value);
                    Stops_hhzon.GetMatchingChunk(hhId.Value); // we need this but not for changing any behavior again
                    List<IList> distRecordsChunk = Distances1_hhzon.GetMatchingChunk(hhId.Value);
                    List<IList> dist2RecordsChunk = Distances2_hhzon.GetMatchingChunk(hhId.Value);
                    // Distances2 records are merged into the Distances1 list, so a person's tour
                    // distance can come from either source when it is looked up by persTourId.
                    distRecordsChunk.AddRange(dist2RecordsChunk);

                    // In these single-record dictionaries a later record with the same person id
                    // replaces an earlier one.
                    UpdateDictionaryWithChunk(mandatoryTourRecords, prsnrcds, col_persons_personID);
                    UpdateDictionaryWithChunk(dapRecords, dap_rcds, col_modeling_personId);
                    UpdateDictionaryWithChunk(distanceRecords, distRecordsChunk, col_distances_personId);
                    UpdateDictionaryWithChunk(depTimeRecords, schoolEscortToursChunk, col_inmTours_personId);
                    UpdateDictionaryWithChunk(modeRecords, modeRecordsChunk, col_modes_personId);
                    UpdateDictionaryWithChunk(escortRecords, escorteeTourChunk, col_ScEscTours_personId);

                    // A single array is reused for every written row. Each work tour assigns all
                    // 21 output columns before WriteRecord, so no value carries over from the
                    // previous tour.
                    object[] record = new object[colDefs.Count];

                    // for the chunk of tours with the same hh id, and data from the other relevant durables, write the output
                    foreach (IList currentTour in tourChunk)
                    {
                        int persId = currentTour.GetInt(col_DAPFirstTours_personID);
                        int persTourId = currentTour.GetInt(col_DAPFirstTours_persTourId);
                        OutingPurposes purpose = (OutingPurposes)currentTour.GetInt(col_DAPFirstTours_purp);

                        // Only work-purpose tours produce an output row. Tours with any other
                        // purpose are read and sorted but skipped.
                        if (purpose.IsWorkPurpose())
                        {
                            // find and retrieve the required data and store in a row
                            int destZone = (currentTour.GetInt(col_DAPFirstTours_destZoneId) - 1);
                            // Zone rows are reached by position, not by searching zoneId. Zone n
                            // must sit at row n minus 1, so destination zone 1 reads row 0.
                            IList destZoneData = (IList)zones.AllData[destZone];
                            // A person with no distance or mode records gets an empty list, and
                            // its Find then searches nothing.
                            List<IList> commonDistances = distanceRecords.ContainsKey(persId) ? distanceRecords[persId] : (new List<IList>(0));
                            List<IList> mandTourRecords = modeRecords.ContainsKey(persId) ? modeRecords[persId] : (new List<IList>(0));

                            // These indexers throw KeyNotFoundException if the tour's person is
                            // missing from the persons or DAP chunk for the same key.
                            IList persRecord = mandatoryTourRecords[persId];
                            IList dapRecord = dapRecords[persId];
                            // Find returns the first record in the person's list whose persTourId
                            // equals this tour's id.
                            IList distanceRecord = commonDistances.Find(delegate(IList x) { return (Convert.ToInt32(x[col_distances_tId]) == persTourId); });
                            IList modeRecord = mandTourRecords.Find(delegate(IList x) { return (Convert.ToInt32(x[col_modes_tId]) == persTourId); });

                            record[col_ot_persId] = persId;
                            record[col_ot_ptId] = persTourId;
                            record[col_ot_hhid] = persRecord[col_persons_hhid];
                            record[col_ot_homeZoneId] = currentTour.GetInt(col_DAPFirstTours_homeZoneId);
                            record[col_ot_tourPurpose] = currentTour.GetInt(col_DAPFirstTours_purp);
                            record[col_ot_destZoneId] = currentTour.GetInt(col_DAPFirstTours_destZoneId);
                            record[col_ot_hhinc] = persRecord[col_persons_hhinc5s];

                            record[col_ot_mode] = modeRecord.GetInt(col_modes_mode);

                            record[col_ot_ptype] = persRecord.GetInt(col_persons_ptype);
                            // A female value of 1 gives male 0. Any other value, including 0,
                            // gives male 1.
                            record[col_ot_male] = (persRecord.GetInt(col_persons_female) == 1) ? 0 : 1;

                            // HasTwoMandatoryTours returns a bool, which Convert.ToInt32 stores as
                            // 1 or 0.
                            record[col_ot_mandatory] = Convert.ToInt32(((DailyActivityPatternEnum)dapRecord.GetInt(col_modeling_apId)).HasTwoMandatoryTours());
                            record[col_ot_nwktours] = Convert.ToInt32(((DailyActivityPatternEnum)dapRecord.GetInt(col_modeling_apId)).NumberDAPWorkTours());

                            // One is added before taking the log, so a distance of 0 gives 0 and a
                            // distance of 9 gives ln 10, about 2.3026.
                            record[col_ot_logwkdist] = Math.Log(1 + distanceRecord.GetDouble(col_distances_hwdist));
                            record[col_ot_rehwyacc10] = destZoneData[col_zones_rehwyacc10];
                            record[col_ot_nehwyacc10] = destZoneData[col_zones_nehwyacc10];

                            // Hours are turned into half-hour periods by doubling. Convert.ToInt32
                            // rounds halves to even: 17.5 gives 35, while 8.25 gives 16.5 and
                            // rounds to 16.
                            int depPeriod = Convert.ToInt32((2.0 * currentTour.GetDouble(col_DAPFirstTours_departure)));
                            int arrPeriod = Convert.ToInt32((2.0 * currentTour.GetDouble(col_DAPFirstTours_arrival)));
                            // When the departure period is below the arrival period, 48 periods
                            // (one day) are added. For example, arrival 20.0 gives 40 and
                            // departure 2.0 gives 4; 4 becomes 52, so the duration is 12.
                            if (depPeriod < arrPeriod)
                            {
                                depPeriod += 48;
                            }
                            int tourHHDuration = depPeriod - arrPeriod;

                            // One is added before the log, so a zero duration stores 0. Arrival
                            // 8.0 (16) with departure 17.5 (35) gives 19 and stores ln 20, about
                            // 2.996.
                            record[col_ot_duration] = Math.Log(((1 + tourHHDuration)));
                            // These helpers receive the possibly shifted departure period. A
                            // departure shifted past 48 always yields 0 early half-hours.
                            record[col_ot_early_dep] = nHalfHoursBeforeNoonDeparting(depPeriod);
                            record[col_ot_late_arr] = nHalfHoursAfterNoonArriving(arrPeriod);

                            int numNonWork = 0;
                            List<IList> escorteeTours = escortRecords.ContainsKey(persId) ? escortRecords[persId] : (new List<IList>(0));
                            foreach (IList escorteeTour in escorteeTours)
                            {
                                // For escort records with in/out counts (0,0), (1,0) and (2,1),
                                // the stored total is 2. Only the presence of any escort counts,
                                // not how many.
                                int count = escorteeTour.GetInt(col_ScEscTours_EscIn) + escorteeTour.GetInt(col_ScEscTours_EscOut);
                                numNonWork += (count > 0 ? 1 : 0);
                            }
                            record[col_ot_nscesctrs] = numNonWork;

                            // The raw hour values are written next to the derived period fields,
                            // without doubling or rounding.
                            record[col_ot_arr] = currentTour.GetDouble(col_DAPFirstTours_arrival);
                            record[col_ot_dep] = currentTour.GetDouble(col_DAPFirstTours_departure);

                            outputTours.WriteRecord(record);
                        }
                    }
                }                
            }
            finally
            {
                // Cleanup runs even if a lookup or cast throws, so the output file is closed and
                // these chunkers are released.
                outputTours.CloseFile();
                persons_hhzon.Dispose();
                modeling_hhzon.Dispose();
                DAPFirstTours_hhzon.Dispose();
                DAPSecondTours_hhzon.Dispose();
                FJTours_hhzon.Dispose();
                inmTours_hhzon.Dispose();
                TourMode_hhzon.Dispose();
                SchoolEscortTours_hhzon.Dispose();
                Stops_hhzon.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// The comparer orders tours by hhId, then personId, then persTourId, each paired with
        /// true. It reads these offsets from the reference passed in, so it only suits records laid
        /// out like that reference.
        /// </summary>
        private ComparerForIListSort GetMandatoryTourSortComparer(IDataReference toursRef)
        {
            ComparerForIListSort comp = new ComparerForIListSort(new List<KeyValuePair<int, bool>>() {
                            new KeyValuePair<int, bool>(toursRef.GetDataOffset("hhId"), true),
                            new KeyValuePair<int, bool>(toursRef.GetDataOffset("personId"), true),
                            new KeyValuePair<int, bool>(toursRef.GetDataOffset("persTourId"), true)
                        });
            return comp;
        }

        /// <summary>
        /// Clears the dictionary first, then maps each record's id column to the record. With
        /// duplicate ids the last record wins. An empty chunk leaves the dictionary empty.
        /// </summary>
        private void UpdateDictionaryWithChunk(Dictionary<int, IList> dictionary, List<IList> chunk, int column)
        {
            dictionary.Clear();
            foreach (IList record in chunk)
            {
                // read id field from record for matching with main diary data
                int id = record.GetInt(column);
                dictionary[id] = record;
            }
        }

        /// <summary>
        /// Clears the dictionary first, then groups records by the id column. Each id gets a list
        /// with its records in chunk order, and a list is created only when that id first appears.
        /// </summary>
        private void UpdateDictionaryWithChunk(Dictionary<int, List<IList>> dictionary, List<IList> chunk, int column)
        {
            dictionary.Clear();
            foreach (IList record in chunk)
            {
                // read id field from record for matching with main diary data
                int id = record.GetInt(column);
                if (!dictionary.ContainsKey(id))
                {
                    dictionary[id] = new List<IList>();
                }
                dictionary[id].Add(record);
            }
        }

        /// <summary>
        /// Period 24 is taken as noon. Arrival period 30 (15:00) returns 6, while any period of 24
        /// or below returns 0.
        /// </summary>
        private int nHalfHoursAfterNoonArriving(int arrivalPeriod)
        {
            int lateArrivals = (arrivalPeriod - 24);
            if (lateArrivals > 0)
            {
                return lateArrivals;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Mirror of the arrival helper. Departure period 18 (9:00) returns 6, while any period of
        /// 24 or above returns 0.
        /// </summary>
        private int nHalfHoursBeforeNoonDeparting(int departurePeriod)
        {
            int earlyDeparts = (24 - departurePeriod);
            if (earlyDeparts > 0)
            {
                return earlyDeparts;
            }
            else
            {
                return 0;
            }
        }

        private List<ModelFramework.DbfDataReference.ColumnDefinition> GetOutputColumnSet(ModelFramework.DbfDataReference OutputDurable)
        {
            // Defines the 21 output columns in the order OpenFileForWriting receives them, each
            // with a name, type and two size figures. Run fills every one of these columns for
            // each row it writes.
            return new List<ModelFramework.DbfDataReference.ColumnDefinition>()
            {
                new ModelFramework.DbfDataReference.ColumnDefinition("persId",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 10,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("persTourId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 3,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("hhId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 10,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("homeZoneId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourPurp",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("destZoneId",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("hhinc5s",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 1,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("PTMode",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("ptype",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 1,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("male",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 1,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("2MndTours",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 1,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("numWKTours",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 2,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("numScEscTrs",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 2,0),
                new ModelFramework.DbfDataReference.ColumnDefinition("logdistHmWk",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 7, 4),
                new ModelFramework.DbfDataReference.ColumnDefinition("rehwyacc10",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 7, 4),
                new ModelFramework.DbfDataReference.ColumnDefinition("nehwyacc10",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 7, 4),
                new ModelFramework.DbfDataReference.ColumnDefinition("durationPT",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 7, 4),
                new ModelFramework.DbfDataReference.ColumnDefinition("30minLT12",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 2, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("30minGT12",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 2, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourArr",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4, 1),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourDep",ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Integer, 4, 1),
            };
        }

    }
}
