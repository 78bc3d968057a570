/*
 * Builds one output row per person with an active daily pattern by reading persons, households,
 * modeled results, schedules, tours and zones, working through one home zone at a time. The base
 * class has two helpers that split a zone-sorted record stream into per-zone groups. Each helper
 * hands back the record that ended a group so the next call can start from it. Run walks the
 * persons file zone by zone and takes each other file's records for the same zone. It rebuilds
 * in-memory lookups keyed by household or person id for that zone only, then writes 33 derived
 * fields per person in the column order declared for the output file.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;

namespace ModelComponent
{
    public class DataAssemblyComponent : IRunnableComponent
    {
        /// <summary>
        /// Named inputs and outputs for the component; Run indexes it by fixed keys such as
        /// "Persons", so every key must be present before Run is called or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public Dictionary<string, IDataReference> DataReferences { get; set; }
        /// <summary>
        /// The default does no work and reports 0; subclasses override it with their own assembly
        /// step.
        /// </summary>
        public virtual int Run() { return 0; }
        /// <summary>
        /// The getter is protected, so outside code can set this but only subclasses can read it
        /// back.
        /// </summary>
        public DataAssemblyComponentBase DataAssemblyComponentBase { protected get; set; }
        public DataAssemblyComponent(DataAssemblyComponentBase dacBase)
        {
            DataAssemblyComponentBase = dacBase;
        }

        /// <summary>
        /// Collects all consecutive records sharing one zone value at zoneOffset. For example, with
        /// no carried record and an enumerator yielding zones 3, 3, 5, it returns the two zone-3
        /// records, sets zoneId to 3 and sets firstRepNextZone to the zone-5 record. The stream
        /// must be grouped by zone, since a zone that reappears later becomes a separate group.
        /// </summary>
        protected List<IList> GetDataForNextZone(IList firstRepresentative, IEnumerator enumerator, int zoneOffset, out IList firstRepNextZone, out int? zoneId)
        {
            // Both outs are reset first, so an empty, exhausted enumerator yields an empty list, a
            // null zoneId and a null next record.
            zoneId = null;
            firstRepNextZone = null;
            var result = new List<IList>();
            if (firstRepresentative != null)
            {
                result.Add(firstRepresentative);
                // A record carried over from the previous call fixes the zone of this group before
                // any new record is read.
                zoneId = Convert.ToInt32(firstRepresentative[zoneOffset]);
            }

            while (enumerator.MoveNext())
            {
                IList tempMember = enumerator.Current as IList;
                int currZone = Convert.ToInt32(tempMember[zoneOffset]);
                // With no carried record, the first record read decides which zone this call
                // collects.
                if (!zoneId.HasValue)
                {
                    zoneId = currZone;
                }
                if (currZone == zoneId.Value)
                {
                    result.Add(tempMember);
                    continue;
                }
                else
                {
                    // This record has already been consumed from the enumerator, so it is handed
                    // back for the caller to pass in as firstRepresentative on the next call;
                    // otherwise it would be lost.
                    firstRepNextZone = tempMember;
                    break;
                }
            }
            return result;    
        }

        /// <summary>
        /// Returns only the records whose zone equals desiredZoneId, assuming zones ascend through
        /// the stream. For example, with desiredZoneId 5, a carried zone-3 record and an enumerator
        /// yielding 4, 5, 5, 7, it skips 3 and 4, returns both zone-5 records and hands back the
        /// zone-7 record. If the carried record is already past zone 5, the result is empty and
        /// that record is handed back unchanged.
        /// </summary>
        protected List<IList> GetDataForMatchingZone(IList firstRepresentative, IEnumerator enumerator, int zoneOffset, out IList firstRepNextZone, int desiredZoneId)
        {
            int? firstZoneId = null;
            firstRepNextZone = null;

            var result = new List<IList>();
            if (firstRepresentative != null)
            {
                firstZoneId = Convert.ToInt32(firstRepresentative[zoneOffset]);
                // A carried record from a later zone means the desired zone has no records;
                // returning it keeps it available for a later, higher zone.
                if (firstZoneId > desiredZoneId)
                {
                    firstRepNextZone = firstRepresentative;
                    return result;
                }
                else if (firstZoneId == desiredZoneId)
                {
                    result.Add(firstRepresentative);
                }
                else
                {
                    // The carried record is from an earlier zone, so the stream is read forward
                    // until the desired zone starts or has been passed.
                    bool gotOne = false;
                    while (enumerator.MoveNext())
                    {
                        IList tempMember = enumerator.Current as IList;
                        int currZone = Convert.ToInt32(tempMember[zoneOffset]);
                        if (currZone > desiredZoneId)
                        {
                            firstRepNextZone = tempMember;
                            return result;
                        }
                        else if (currZone == desiredZoneId)
                        {
                            result.Add(tempMember);
                            gotOne = true;
                            break;
                        }
                    }

                    // exited because ran out of records
                    if (!gotOne)
                    {
                        return result;
                    }
                }
            }

            // Reads the rest of the desired zone's run. Lower zones are skipped here because, with
            // no carried record, this loop is the only scan. The first higher zone ends the run
            // and is handed back.
            while (enumerator.MoveNext())
            {
                IList tempMember = enumerator.Current as IList;
                int currZone = Convert.ToInt32(tempMember[zoneOffset]);
                if (currZone == desiredZoneId)
                {
                    result.Add(tempMember);
                    continue;
                }
                else if (currZone < desiredZoneId)
                {
                    continue;
                }
                else
                {
                    firstRepNextZone = tempMember;
                    break;
                }
            }
            return result;
        }



    }

    public class PreINMDataAssembly : DataAssemblyComponent
    {        
        public PreINMDataAssembly(DataAssemblyComponentBase dacBase) : base(dacBase) { }

        /// <summary>
        /// Opens the output file, then reads persons one zone chunk at a time. For each zone it
        /// fetches the same zone's chunk from every other input and indexes those chunks by id. It
        /// writes a row for each person whose daily pattern is active, and closes and disposes the
        /// inputs at the end. It returns 0 when it finishes without an exception.
        /// </summary>
        public override int Run()
        {
            Utils.Utils u = new Utils.Utils();

            // Zone attributes are read by row position further down, not chunked by zone like the
            // other inputs.
            var zoneModel = DataReferences["Zones"];
            int column_zoneId = zoneModel.GetDataOffset("zoneId");
            int column_mixDensity = zoneModel.GetDataOffset("mix_dens");
            int column_rehwaccess = zoneModel.GetDataOffset("rehwyacc10");
            int column_nehwaccess = zoneModel.GetDataOffset("nehwyacc10");

            var persons_dbf = DataReferences["Persons"] as DbfDataReference;
            // Every chunker is keyed on its file's home-zone column, so all inputs are aligned on
            // the same zone value in the loop below.
            DbfDataChunker personChunker = new DbfDataChunker(persons_dbf, persons_dbf.GetDataOffset("HHZON"));
            int column_pid = persons_dbf.GetDataOffset("personId");
            int column_hhid = persons_dbf.GetDataOffset("HHID");
            int column_hhincg5s = persons_dbf.GetDataOffset("HHINC5S");
            int column_persontypeDAP = persons_dbf.GetDataOffset("ptypeDAP");
            int column_gender = persons_dbf.GetDataOffset("gender");
            int column_age = persons_dbf.GetDataOffset("age");            

            var personsModeldata_dbf =  DataReferences["PersonsModeledData"] as DbfDataReference;
            DbfDataChunker personsModeledDataChunker = new DbfDataChunker(personsModeldata_dbf, personsModeldata_dbf.GetDataOffset("homeZoneId"));
            int column_personId = personsModeldata_dbf.GetDataOffset("personId");
            int column_hhId = personsModeldata_dbf.GetDataOffset("hhId");
            int column_dapId = personsModeldata_dbf.GetDataOffset("DAPId");
            int column_tourCount = personsModeldata_dbf.GetDataOffset("tourCount");

            var households_dbf = DataReferences["Households"] as DbfDataReference;
            DbfDataChunker householdChunker = new DbfDataChunker(households_dbf, households_dbf.GetDataOffset("HHZON"));
            int column_hhid1 = households_dbf.GetDataOffset("HHID");
            int column_first_person_id = households_dbf.GetDataOffset("HH1PERSON");
            int column_hhzone = households_dbf.GetDataOffset("HHZON");
            int column_hstud = households_dbf.GetDataOffset("HSTUD");
            int columnn_hftw = households_dbf.GetDataOffset("HFTW");
            int column_hptw = households_dbf.GetDataOffset("HPTW");
            int column_hnwa = households_dbf.GetDataOffset("HNWA");
            int column_hsen = households_dbf.GetDataOffset("HSEN");
            int column_hchildren = households_dbf.GetDataOffset("HCHILDREN");
            int column_hhsize = households_dbf.GetDataOffset("HHSIZE");
            int column_adult1kids = households_dbf.GetDataOffset("ADULT1KIDS");

            var householdModeldata_dbf = DataReferences["HouseholdsModeledData"] as DbfDataReference;
            DbfDataChunker householdsModeledDataChunker = new DbfDataChunker(householdModeldata_dbf, householdModeldata_dbf.GetDataOffset("homeZoneId"));
            int column_hhid2 = householdModeldata_dbf.GetDataOffset("HHID");
            int column_nCars = householdModeldata_dbf.GetDataOffset("nCars");
            int column_nC1_MND = householdModeldata_dbf.GetDataOffset("nC1_MND");
            int column_nC2_MND = householdModeldata_dbf.GetDataOffset("nC2_MND");
            int column_nC3_MND = householdModeldata_dbf.GetDataOffset("nC3_MND");
            int column_nNWA_NMT = householdModeldata_dbf.GetDataOffset("nNWA_NMT");
            int column_nSen_NMT = householdModeldata_dbf.GetDataOffset("nSen_NMT");
            int column_nPTW_NMT = householdModeldata_dbf.GetDataOffset("nPTW_NMT");
            int column_nFTW_NMT = householdModeldata_dbf.GetDataOffset("nFTW_NMT");
            int column_nAdS_NMT = householdModeldata_dbf.GetDataOffset("nAdS_NMT");
            int column_nNWA_MND = householdModeldata_dbf.GetDataOffset("nNWA_MND");
            int column_nSen_MND = householdModeldata_dbf.GetDataOffset("nSen_MND");
            int column_nPTW_MND = householdModeldata_dbf.GetDataOffset("nPTW_MND");
            int column_nFTW_MND = householdModeldata_dbf.GetDataOffset("nFTW_MND");
            int column_nAdS_MND = householdModeldata_dbf.GetDataOffset("nAdS_MND");
            
            var escorttour_dbf = DataReferences["SchoolEscortTours"] as DbfDataReference;
            DbfDataChunker SchoolEscortTourChunker = new DbfDataChunker(escorttour_dbf, escorttour_dbf.GetDataOffset("homeZoneId"));
            int column_pid1 = escorttour_dbf.GetDataOffset("personId");
            int column_tour_purpose = escorttour_dbf.GetDataOffset("tourPurp");
            int column_tour_arr = escorttour_dbf.GetDataOffset("arrival");
            int column_tour_dep = escorttour_dbf.GetDataOffset("departure");

            var personTourLinkTable_dbf = DataReferences["PersonTourLinkTable"] as DbfDataReference;
            DbfDataChunker personTourLinkTableChunker = new DbfDataChunker(personTourLinkTable_dbf, personTourLinkTable_dbf.GetDataOffset("homeZoneId"));
            int column_pid2 = personTourLinkTable_dbf.GetDataOffset("personId");

            var fullyJointDaySchedules_dbf = DataReferences["FullyJointDaySchedules"] as DbfDataReference;
            DbfDataChunker fullyJointDaySchedulesChunker = new DbfDataChunker(fullyJointDaySchedules_dbf, fullyJointDaySchedules_dbf.GetDataOffset("homeZoneId"));
            int column_pid3 = fullyJointDaySchedules_dbf.GetDataOffset("personId");
            int column_homeZoneId1 = fullyJointDaySchedules_dbf.GetDataOffset("homeZoneId");
            int column_slotsarr = fullyJointDaySchedules_dbf.GetDataOffset("slotsArriv");
            int column_slotsdep = fullyJointDaySchedules_dbf.GetDataOffset("slotsDeprt");
            int column_slotsused = fullyJointDaySchedules_dbf.GetDataOffset("slotsUsed");
            
            var outputModeldata_dbf = DataReferences["INM_PersonsModeledData"] as DbfDataReference;
            // Output layout as name, numeric type, width and decimals. The buffer below is filled
            // positionally, so adding, removing or reordering a column here needs the same change
            // in the buffer writes.
            List<DbfDataReference.ColumnDefinition> columns = new List<DbfDataReference.ColumnDefinition>();
            columns.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.N,10,0));
            columns.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.N, 10, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("homeZnId", DbfDataReference.ColumnDefinition.DbfDataType.N, 4, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("DAPId", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("hhinc5s", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("hhSize", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("hnochildren", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("mix_dens", DbfDataReference.ColumnDefinition.DbfDataType.N, 6, 2));
            columns.Add(new DbfDataReference.ColumnDefinition("hwy_retEmp", DbfDataReference.ColumnDefinition.DbfDataType.N, 8, 5));
            columns.Add(new DbfDataReference.ColumnDefinition("hwy_nRetEmp", DbfDataReference.ColumnDefinition.DbfDataType.N, 8, 5));
            columns.Add(new DbfDataReference.ColumnDefinition("hnocars", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("nChldMnd", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("nWorkerMnd", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("nWorkerNMT", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("StdNwSnMND", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("StdNwSnNMT", DbfDataReference.ColumnDefinition.DbfDataType.N, 2, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("child2", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("child3", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("stud", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("ftw", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("ptw", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("nwa", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("adultFemale", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("xC123_MND", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("xAds_MND", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("gt1WkStops", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("twoMND", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("schEsc", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("ge1FJTour", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("logMaxT", DbfDataReference.ColumnDefinition.DbfDataType.N, 6, 4));
            columns.Add(new DbfDataReference.ColumnDefinition("logRemTDay", DbfDataReference.ColumnDefinition.DbfDataType.N, 6, 4));
            columns.Add(new DbfDataReference.ColumnDefinition("ptypeDAP", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            columns.Add(new DbfDataReference.ColumnDefinition("adult1Kids", DbfDataReference.ColumnDefinition.DbfDataType.N, 1, 0));
            
            // These lookups are created once and rebuilt for every zone, so each one holds only
            // the current zone's records at any time.
            Dictionary<int, IList> ZoneDataForPersons = new Dictionary<int, IList>();
            Dictionary<int, IList> ZoneDataForHouseholds = new Dictionary<int, IList>();
            Dictionary<int, IList> ModeledDataForPersons = new Dictionary<int, IList>();
            Dictionary<int, IList> FullyJointDayScheduleDataForPersons = new Dictionary<int, IList>();
            Dictionary<int, List<IList>> PersonToursDataForPersons = new Dictionary<int, List<IList>>();
            Dictionary<int, List<IList>> SchoolEscortTourDataForPersons = new Dictionary<int, List<IList>>();
            try
            {
                outputModeldata_dbf.OpenFileForWriting(columns);

                List<IList> zoneData = null;
                int? zone = null;
                // Each pass yields the persons of the next zone in zoneData, with that zone's id
                // in zone; the loop ends when GetNextChunk returns false.
                while (personChunker.GetNextChunk(ref zoneData, ref zone))
                {
                    //build dictionaries
                    List<IList> HouseholdDataForZone = householdChunker.GetMatchingChunk(zone.Value);
                    List<IList> ModeledHouseholdDataForZone = householdsModeledDataChunker.GetMatchingChunk(zone.Value);
                    List<IList> ModeledPersonDataForZone = personsModeledDataChunker.GetMatchingChunk(zone.Value);
                    List<IList> FullyJointDayScheduleDataForZone = fullyJointDaySchedulesChunker.GetMatchingChunk(zone.Value);
                    List<IList> PersonToursDataForZone = personTourLinkTableChunker.GetMatchingChunk(zone.Value);
                    List<IList> SchoolEscortTourDataForZone = SchoolEscortTourChunker.GetMatchingChunk(zone.Value);
                    // ZoneDataForPersons holds Households rows keyed by HHID, and
                    // ZoneDataForHouseholds holds HouseholdsModeledData rows keyed by HHID. Both
                    // are then looked up by the person's household id.
                    UpdateDictionaryWithChunk(ZoneDataForPersons, HouseholdDataForZone, column_hhid1);
                    UpdateDictionaryWithChunk(ZoneDataForHouseholds, ModeledHouseholdDataForZone, column_hhid2);
                    UpdateDictionaryWithChunk(ModeledDataForPersons, ModeledPersonDataForZone, column_personId);
                    UpdateDictionaryWithChunk(FullyJointDayScheduleDataForPersons, FullyJointDayScheduleDataForZone, column_pid3);
                    UpdateDictionaryWithChunk(PersonToursDataForPersons, PersonToursDataForZone, column_pid2);
                    UpdateDictionaryWithChunk(SchoolEscortTourDataForPersons, SchoolEscortTourDataForZone, column_pid1);
                    
                    // Allocated once per zone and reused for each person; each row writes all 33
                    // slots, so no value carries over from the previous person.
                    object[] buffer = new object[columns.Count];

                    foreach (IList personRecord in zoneData)
                    {
                        int offset = 0;
                        // Person and household ids pick this person's records out of the per-zone
                        // lookups built above.
                        int personId = Convert.ToInt32(personRecord[column_pid]);
                        int hhid = Convert.ToInt32(personRecord[column_hhid]);
                        
                        //assumes one-to-one mapping of data
                        IList zoneRecord = (IList)zoneModel.AllData[zone.Value - 1];
                        // These indexer lookups throw KeyNotFoundException if a person's household
                        // or modeled record is absent from the same zone chunk.
                        IList hhRecord = ZoneDataForPersons[hhid];
                        IList householdRecord = ZoneDataForHouseholds[hhid];
                        // The modeled record is needed for every person, including those who get
                        // no output row, because the pattern that decides output is read from it.
                        IList modeledRecord = ModeledDataForPersons[personId];
                        DailyActivityPatternEnum dap_type = (DailyActivityPatternEnum)modeledRecord.GetInt(column_dapId);

                        // Persons whose pattern is not active are skipped, so they produce no
                        // output row.
                        if (dap_type.IsActivePattern())
                        {
                            // Persons with no tour-link or school-escort records get an empty
                            // list, so the flags computed from these lists come out as 0.
                            List<IList> personToursForPerson = PersonToursDataForPersons.ContainsKey(personId) ? PersonToursDataForPersons[personId] : new List<IList>(0);
                            List<IList> sETourssForPersn = SchoolEscortTourDataForPersons.ContainsKey(personId) ? SchoolEscortTourDataForPersons[personId] : new List<IList>(0);
                            PersonTourDaySlots slots;
                            // Slot occupancy comes from the fully joint schedule when one exists
                            // for this person; otherwise a default PersonTourDaySlots is used.
                            if (FullyJointDayScheduleDataForPersons.ContainsKey(personId))
                            {
                                var fjRecord = FullyJointDayScheduleDataForPersons[personId];
                                slots = new PersonTourDaySlots(Convert.ToUInt64(fjRecord[column_slotsused]), Convert.ToUInt64(fjRecord[column_slotsarr]), Convert.ToUInt64(fjRecord[column_slotsdep]));
                            }
                            else
                            {
                                slots = new PersonTourDaySlots();
                            }

                            // Add values for output file
                            buffer[offset++] = Convert.ToInt32(personId);
                            buffer[offset++] = Convert.ToInt32(hhid);
                            buffer[offset++] = Convert.ToInt32(zone.Value);
                            buffer[offset++] = Convert.ToInt32(dap_type);
                            buffer[offset++] = Convert.ToInt32(personRecord[column_hhincg5s]);
                            buffer[offset++] = Convert.ToInt32(hhRecord[column_hhsize]);
                            // hnochildren is 1 when HCHILDREN is 0 and is 0 otherwise.
                            buffer[offset++] = Convert.ToInt32(hhRecord[column_hchildren]) == 0 ? 1 : 0;
                            // Written as ln(1 + mix_dens); for example, a mix_dens of 4 gives ln
                            // 5, about 1.6094. The output field keeps 2 decimals.
                            buffer[offset++] = Math.Log(1 + Convert.ToDouble(zoneRecord[column_mixDensity]));
                            buffer[offset++] = Convert.ToDouble(zoneRecord[column_rehwaccess]);
                            buffer[offset++] = Convert.ToDouble(zoneRecord[column_nehwaccess]);
                            // hnocars is 1 only when nCars is 0.
                            buffer[offset++] = Convert.ToInt32(householdRecord[column_nCars]) != 0? 0:1;
                            // nChldMnd adds the three nC*_MND counts; for example, counts of 1, 0
                            // and 2 give 3.
                            buffer[offset++] = Convert.ToInt32(householdRecord[column_nC1_MND]) + Convert.ToInt32(householdRecord[column_nC2_MND]) + Convert.ToInt32(householdRecord[column_nC3_MND]);
                            // The worker fields add the full-time and part-time counts, taken from
                            // the _MND columns here and from the _NMT columns next.
                            buffer[offset++] = Convert.ToInt32(householdRecord[column_nFTW_MND]) + Convert.ToInt32(householdRecord[column_nPTW_MND]);
                            buffer[offset++] = Convert.ToInt32(householdRecord[column_nFTW_NMT]) + Convert.ToInt32(householdRecord[column_nPTW_NMT]);
                            // The StdNwSn fields add the nAdS, nNWA and nSen counts, first from
                            // the MND columns and then from the NMT columns.
                            buffer[offset++]=Convert.ToInt32(householdRecord[column_nAdS_MND]) + Convert.ToInt32(householdRecord[column_nNWA_MND]) + Convert.ToInt32(householdRecord[column_nSen_MND]);
                            buffer[offset++] = Convert.ToInt32(householdRecord[column_nAdS_NMT]) + Convert.ToInt32(householdRecord[column_nNWA_NMT]) + Convert.ToInt32(householdRecord[column_nSen_NMT]);
                            // isFemale is true only when the gender value equals 2.
                            bool isFemale = Convert.ToInt32(personRecord[column_gender]) == 2;
                            PersonType persontype = (PersonType)Convert.ToInt32(personRecord[column_persontypeDAP]);
                            // Each person-type field is a 0/1 indicator, so at most one of these
                            // six can be 1 for a person.
                            buffer[offset++] = persontype == PersonType.Child2 ? 1 : 0;
                            buffer[offset++] = persontype == PersonType.Child3 ? 1 : 0;
                            buffer[offset++] = persontype == PersonType.AdultStudent ? 1 : 0;
                            buffer[offset++] = persontype == PersonType.FullTimeWorker ? 1 : 0;
                            buffer[offset++] = persontype == PersonType.PartTimeWorker ? 1 : 0;
                            buffer[offset++] = persontype == PersonType.NonWorkingAdult ? 1 : 0;
                            // adultFemale needs both an adult person type and isFemale.
                            buffer[offset++] = persontype.IsAdult() && isFemale ? 1 : 0;
                            // The two mandatory-pattern flags split the same pattern test by
                            // whether the person type counts as child or adult.
                            buffer[offset++] = persontype.IsChild() && dap_type.IsMandatoryPattern() ? 1 : 0;
                            buffer[offset++] = persontype.IsAdult() && dap_type.IsMandatoryPattern() ? 1 : 0;
                            buffer[offset++] = dap_type.IsWorkPatternWithStops() ? 1 : 0;
                            buffer[offset++] = dap_type.HasTwoMandatoryTours() ? 1 : 0;
                            // schEsc is 1 when any of the person's school-escort tours passes the
                            // purpose test in hasStandAloneSchoolEscort.
                            buffer[offset++] = hasStandAloneSchoolEscort(sETourssForPersn, column_tour_purpose) ? 1 : 0;
                            // ge1FJTour is 1 when the person has at least one tour-link record.
                            buffer[offset++] = personToursForPerson.Count < 1? 0: 1;
                            // Both slot measures are written as ln(1 + value), so a value of 0
                            // gives 0; for example, a value of 9 gives ln 10, about 2.3026.
                            buffer[offset++] = Math.Log(1 + slots.GetMaxFreeBlock());
                            buffer[offset++] = Math.Log(1 + slots.GetAllFreeSlots());
                            buffer[offset++] = Convert.ToInt32(personRecord[column_persontypeDAP]);
                            buffer[offset++] = Convert.ToInt32(hhRecord[column_adult1kids]);

                            // The buffer's values are written in slot order, which must line up
                            // with the columns list passed to OpenFileForWriting.
                            outputModeldata_dbf.WriteRecord(buffer);

                        }
                    }
                    
                }
                
            }
            finally
            {
                // Runs even when the loop throws. It closes the output and disposes each chunker
                // before the data reference it reads from.
                outputModeldata_dbf.CloseFile();
                personChunker.Dispose();
                persons_dbf.Dispose();
                personsModeledDataChunker.Dispose();
                personsModeldata_dbf.Dispose();
                householdChunker.Dispose();
                households_dbf.Dispose();
                householdsModeledDataChunker.Dispose();
                householdModeldata_dbf.Dispose();
                SchoolEscortTourChunker.Dispose();
                escorttour_dbf.Dispose();
                personTourLinkTableChunker.Dispose();
                personTourLinkTable_dbf.Dispose();
                fullyJointDaySchedulesChunker.Dispose();
                fullyJointDaySchedules_dbf.Dispose();
            }
            
            return 0;
        }

        /// <summary>
        /// Indexes one zone's records by the integer in the given column. If two records share a
        /// key, the later record replaces the earlier one.
        /// </summary>
        private void UpdateDictionaryWithChunk(Dictionary<int,IList> dictionary, List<IList> chunk, int column)
        {
            // Clearing first drops the previous zone's entries, so a lookup cannot match a record
            // from another zone.
            dictionary.Clear();
            foreach (IList record in chunk)
            {
                int key = record.GetInt(column);
                dictionary[key] = record;
            }
        }
        /// <summary>
        /// Groups one zone's records by the integer in the given column, keeping every record. For
        /// example, three tour rows for one person become a single list of three.
        /// </summary>
        private void UpdateDictionaryWithChunk(Dictionary<int, List<IList>> dictionary, List<IList> chunk, int column)
        {
            dictionary.Clear();
            foreach (IList record in chunk)
            {
                int key = record.GetInt(column);
                if (!dictionary.ContainsKey(key))
                {
                    dictionary[key] = new List<IList>();
                }
                dictionary[key].Add(record);
            }
        }

        /// <summary>
        /// Returns true as soon as one tour's purpose value equals 129. An empty list returns
        /// false.
        /// </summary>
        private bool hasStandAloneSchoolEscort(IList<IList> SEToursForPerson, int col_tour_purpose)
        {
            foreach (var tour in SEToursForPerson)
            {
                if (Convert.ToInt32(tour[col_tour_purpose]) == 129)
                {
                    return true;
                }
            }

            return false;
        }

        private double calcTransitFactor(double transit_access, double hwy_access)
        {
            return Math.Max(0.0, ((transit_access / (1.0 + (hwy_access))) - 1.4));
        }

    }

}
