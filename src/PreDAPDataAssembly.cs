/*
 * Streams persons zone by zone and joins each person with their household's car record, usual
 * workplace and usual school, then writes widened person records to the output file. The four
 * input enumerators advance together by home zone. Each zone helper returns a batch of records
 * and, through an out parameter, a read-ahead record that the next call resumes from. A null
 * read-ahead ends the loop for persons and stops further reads for the other sources. Records are
 * sorted within each zone before writing, using the column layout from GetOutputColumnSet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Data assembly step that runs once through Run and returns 0 after closing the output.
    /// </summary>
    public class PreDAPDataAssembly : DataAssemblyComponent
    {
        /// <summary>
        /// Person types up to this value get a school lookup, and higher types get a workplace
        /// lookup.
        /// </summary>
        private readonly int PTYPE_DAP_OF_OLDEST_K12_CHILD = 3;

        public PreDAPDataAssembly(DataAssemblyComponentBase dacBase) : base(dacBase)
        {
        }

        public override int Run()
        {
            // All five references are fetched by name with "as" casts; a missing or differently
            // typed one leads to a NullReferenceException further on.
            var persons = DataReferences["Persons"] as DbfDataReference;
            var cars = DataReferences["NCarsFromAA"] as DbfDataReference;
            var workPlaces = DataReferences["UsualWorkplaceLocation"] as DbfDataReference;
            var schoolPlaces = DataReferences["UsualSchoolLocation"] as DbfDataReference;
            var outputPersons = DataReferences["OutputPersons"] as DbfDataReference;

            int col_persons_personid = persons.GetDataOffset("personId");
            int col_persons_hhid = persons.GetDataOffset("hhid");
            int col_persons_hhzone = persons.GetDataOffset("hhzon");
            int col_persons_ptype = persons.GetDataOffset("pTypeDAP");
            int col_persons_hhinc5s = persons.GetDataOffset("hhinc5s");
            int col_persons_age = persons.GetDataOffset("age");
            int col_persons_adults = persons.GetDataOffset("hadults");
            int col_persons_children = persons.GetDataOffset("hchildren");

            int col_cars_hhzone = cars.GetDataOffset("hhzon");
            int col_cars_hhid = cars.GetDataOffset("hhid");
            int col_cars_nCars = cars.GetDataOffset("nCars");
            int col_cars_noCarsInHh = cars.GetDataOffset("noCarsInHh");
            int col_cars_wkGtCarGt0 = cars.GetDataOffset("wkGtCarGt0");

            int col_workplace_personId = workPlaces.GetDataOffset("personId");
            int col_workplace_hhzone = workPlaces.GetDataOffset("hhzon");
            int col_workplace_workzoneid = workPlaces.GetDataOffset("workZoneId");
            int col_workplace_noRegWkPlc = workPlaces.GetDataOffset("noRegWkPlc");
            int col_workplace_logsum = workPlaces.GetDataOffset("logsum");
            int col_workplace_logRtToWk = workPlaces.GetDataOffset("logRtToWk");
            int col_workplace_walkTraccWk = workPlaces.GetDataOffset("wlkTraccWk");

            int col_schoolplace_personid = schoolPlaces.GetDataOffset("personId");
            int col_schoolplace_hhzone = schoolPlaces.GetDataOffset("homeZoneId");
            int col_schoolplace_schzoneid = schoolPlaces.GetDataOffset("schZoneId");

            // The output columns must be defined before the file is opened for writing.
            List<DbfDataReference.ColumnDefinition> outputColumnSet = GetOutputColumnSet(outputPersons);
            outputPersons.OpenFileForWriting(outputColumnSet);

            // Person columns occupy the first persontotalColumns output positions. The loop
            // appends 3 car, 5 workplace, 1 school and 1 household-composition column after them.
            int persontotalColumns = persons.DataNames.Count;
            int morphedtotalColumns = outputColumnSet.Count;

            // Sort key for each zone's records: income group, then household id, person type, age
            // and person id, in that priority.
            var comparer = new ComparerForIListSort(new List<KeyValuePair<int, bool>>
                                                        {
                                                            new KeyValuePair<int, bool>(col_persons_hhinc5s, true),
                                                            new KeyValuePair<int, bool>(col_persons_hhid, true),
                                                            new KeyValuePair<int, bool>(col_persons_ptype, true),
                                                            new KeyValuePair<int, bool>(col_persons_age, true),
                                                            new KeyValuePair<int, bool>(col_persons_personid, true)
                                                        });

            using (var personsEnumerator = persons.GetEnumerator() as DbfDataReferenceEnumerator)
            using (var cardataEnumerator = cars.GetEnumerator() as DbfDataReferenceEnumerator)
            using (var workplaceEnumerator = workPlaces.GetEnumerator() as DbfDataReferenceEnumerator)
            using (var schoolplaceEnumerator = schoolPlaces.GetEnumerator() as DbfDataReferenceEnumerator)
            {
                // Read-ahead records carried from one zone call to the next, one per enumerator.
                IList prior_dhp = null;
                IList prior_cardata = null;
                IList prior_workplace = null;
                IList prior_schoolplace = null;

                // Once a source's read-ahead comes back null, that source is no longer read, its
                // matching list stays empty, and default values are written.
                var priorWasNull_cardata = false;
                var priorWasNull_workplace = false;
                var priorWasNull_schoolplace = false;

                // Set by the person batch call to the zone of the returned batch; it is used as
                // the zone to match in the other three sources.
                int? prior_zone = null;
                do
                {
                    // Keeps the previous read-ahead as input while the out parameter receives the
                    // next one.
                    IList cur_prior_dhp = prior_dhp;
                    List<IList> dataForCurrentZone = GetDataForNextZone(cur_prior_dhp, personsEnumerator,
                                                                        col_persons_hhzone, out prior_dhp,
                                                                        out prior_zone);

                    // Empty batches write nothing, and prior_zone.Value is only read inside this
                    // branch.
                    if (dataForCurrentZone.Count > 0)
                    {
                        IList cur_prior_cardata = prior_cardata;
                        var dataMatchingZone_cardata = new List<IList>();
                        if (!priorWasNull_cardata)
                        {
                            dataMatchingZone_cardata = GetDataForMatchingZone(cur_prior_cardata, cardataEnumerator,
                                                                              col_cars_hhzone, out prior_cardata,
                                                                              prior_zone.Value);
                            // A null read-ahead marks the car source as exhausted for all later
                            // zones.
                            if (prior_cardata == null)
                            {
                                priorWasNull_cardata = true;
                            }
                        }
                        IList cur_prior_workplace = prior_workplace;
                        var dataMatchingZone_workplace = new List<IList>();
                        if (!priorWasNull_workplace)
                        {
                            dataMatchingZone_workplace = GetDataForMatchingZone(cur_prior_workplace,
                                                                                workplaceEnumerator,
                                                                                col_workplace_hhzone,
                                                                                out prior_workplace, prior_zone.Value);
                            if (prior_workplace == null)
                            {
                                priorWasNull_workplace = true;
                                log.InfoFormat("No more person-usualworkplace data available starting at zone {0}",
                                               prior_zone.Value);
                            }
                            // A zone with no workplace rows is only logged; persons in it get the
                            // default workplace values.
                            if (dataMatchingZone_workplace.Count == 0)
                            {
                                log.InfoFormat("No person-usualworkplace data found in zone {0}", prior_zone.Value);
                            }
                        }
                        IList cur_prior_schoolplace = prior_schoolplace;
                        var dataMatchingZone_schoolplace = new List<IList>();
                        if (!priorWasNull_schoolplace)
                        {
                            dataMatchingZone_schoolplace = GetDataForMatchingZone(cur_prior_schoolplace,
                                                                                  schoolplaceEnumerator,
                                                                                  col_schoolplace_hhzone,
                                                                                  out prior_schoolplace,
                                                                                  prior_zone.Value);
                            if (prior_schoolplace == null)
                            {
                                priorWasNull_schoolplace = true;
                                log.InfoFormat("No more person-usualworkplace data available starting at zone {0}",
                                               prior_zone.Value);
                            }
                            if (dataMatchingZone_schoolplace.Count == 0)
                            {
                                log.InfoFormat("No person-school data found in zone {0}", prior_zone.Value);
                            }
                        }

                        // Records are buffered per zone so the sort applies within a zone; zones
                        // are written in the order the person input delivers them.
                        var morphedRecords = new List<object[]>();

                        foreach (IList dhp in dataForCurrentZone)
                        {
                            int hhid = Convert.ToInt32(dhp[col_persons_hhid]);
                            int personId = Convert.ToInt32(dhp[col_persons_personid]);
                            int pType = Convert.ToInt32(dhp[col_persons_ptype]);

                            var morphedRecord = new object[morphedtotalColumns];

                            int offset;
                            // Person columns are copied into the same positions. Integer output
                            // columns go through Convert.ToInt32, which rounds halves to even, so
                            // 2.5 becomes 2. Others are rounded to the column's decimals, so
                            // 1.234567 with 5 decimals becomes 1.23457.
                            for (offset = 0; offset < persontotalColumns; offset++)
                            {
                                morphedRecord[offset] = outputColumnSet[offset].NDecimals == 0
                                                            ? Convert.ToInt32(dhp[offset])
                                                            : Math.Round(Convert.ToDouble(dhp[offset]),
                                                                         outputColumnSet[offset].NDecimals);
                            }

                            // Takes the first car record in the zone with the same household id,
                            // or null if none matches; this is a linear search per person.
                            IList cardata = dataMatchingZone_cardata.Find(delegate(IList x)
                                {
                                    return Convert.ToInt32(x[col_cars_hhid]) == hhid;
                                });

                            // If no car record matches the household, these three columns stay
                            // blank and the later columns keep their places.
                            if (cardata != null)
                            {
                                morphedRecord[offset++] = cardata[col_cars_nCars];
                                morphedRecord[offset++] = cardata[col_cars_noCarsInHh];
                                morphedRecord[offset++] = cardata[col_cars_wkGtCarGt0];
                            }
                            else
                            {
                                offset += 3;
                            }

                            IList workplace = null;

                            // Only person types above the threshold look up a workplace; others
                            // always get the defaults below.
                            if (pType > PTYPE_DAP_OF_OLDEST_K12_CHILD)
                            {
                                workplace = dataMatchingZone_workplace.Find(delegate(IList x)
                                    {
                                        return Convert.ToInt32(x[col_workplace_personId]) == personId;
                                    });
                            }

                            if (workplace != null)
                            {
                                morphedRecord[offset++] = workplace[col_workplace_workzoneid];
                                morphedRecord[offset++] = workplace[col_workplace_noRegWkPlc];
                                morphedRecord[offset++] = Convert.ToDouble(workplace[col_workplace_logsum]);
                                morphedRecord[offset++] = Convert.ToDouble(workplace[col_workplace_logRtToWk]);
                                morphedRecord[offset++] = Convert.ToDouble(workplace[col_workplace_walkTraccWk]);
                            }
                            else
                            {
                                // Defaults when no workplace is found: zone -1, noRegWkPlc 1, and
                                // 0 for the logsum, log-route and walk-access values.
                                morphedRecord[offset++] = -1;
                                morphedRecord[offset++] = 1;
                                morphedRecord[offset++] = 0;
                                morphedRecord[offset++] = 0;
                                morphedRecord[offset++] = 0;
                            }

                            IList schoolplace = null;

                            // Only person types at or below the threshold look up a school zone;
                            // others get -1.
                            if (pType <= PTYPE_DAP_OF_OLDEST_K12_CHILD)
                            {
                                schoolplace = dataMatchingZone_schoolplace.Find(delegate(IList x)
                                    {
                                        return Convert.ToInt32(x[col_schoolplace_personid]) == personId;
                                    });
                            }

                            if (schoolplace != null)
                            {
                                morphedRecord[offset++] = Convert.ToInt32(schoolplace[col_schoolplace_schzoneid]);
                            }
                            else
                            {
                                morphedRecord[offset++] = -1;
                            }

                            int adults = dhp.GetInt(col_persons_adults);
                            int children = dhp.GetInt(col_persons_children);
                            // 1 for a single-adult household with children. For example, 1 adult
                            // and 2 children gives 1, while 2 adults and 2 children gives 0.
                            morphedRecord[offset++] = adults == 1 && children > 0 ? 1 : 0;

                            morphedRecords.Add(morphedRecord);
                        }

                        // Sorts the zone's records with the five-key comparer before any are
                        // written.
                        morphedRecords.Sort(comparer.Compare);

                        foreach (object[] morphedRecord in morphedRecords)
                        {
                            outputPersons.WriteRecord(morphedRecord);
                        }
                    }
                } while ((prior_dhp != null));
            }
            // The file is closed only after every zone has been processed.
            outputPersons.CloseFile();

            return 0;
        }

        /// <summary>
        /// Builds one Double column per output name, taking widths from a fixed table by position.
        /// Decimals are 0 except at positions 29 and 30, which get 5. More than 34 output names
        /// would index past both tables.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference outputPersons)
        {
            int[] numberToWidth = new[] {10, 10, 4, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 2, 2, 2, 1, 1, 2, 1, 2, 1, 1, 1, 1, 4, 1, 10, 10, 1, 4, 1};


            int[] numberToDecimals = new int[34];
            numberToDecimals[29] = 5;
            numberToDecimals[30] = 5;

            var columnSet = new List<DbfDataReference.ColumnDefinition>();
            for (int i = 0; i < outputPersons.DataNames.Count; i++)
            {
                columnSet.Add(new DbfDataReference.ColumnDefinition(outputPersons.DataNames[i], DbfDataReference.ColumnDefinition.DbfDataType.Double, numberToWidth[i], numberToDecimals[i]));
            }
            return columnSet;
        }

        /// <summary>
        /// Copies each person's values into the leading output positions, appends the three car
        /// values, and adds the row to the output. The same array is refilled for every person.
        /// Returns the number of persons handled.
        /// </summary>
        private int AddPersonRowsToOutput(List<IList> persons, IAlternative chosen, IOutputDataReference output, int nCarsChosen, int noCarsInHH, int wkGtCarGt0)
        {
            var outputColumns = new object[(output as DbfDataReference).Header.Count];

            foreach (IList person in persons)
            {
                int inputColumn = 0;
                while (inputColumn < person.Count)
                {
                    outputColumns[inputColumn] = person[inputColumn];
                    inputColumn++;
                }

                outputColumns[inputColumn++] = nCarsChosen;
                outputColumns[inputColumn++] = noCarsInHH;
                outputColumns[inputColumn++] = wkGtCarGt0;

                output.AddData(outputColumns);
            }

            return persons.Count;
        }

        /// <summary>
        /// Class-level logger used for the per-zone missing-data messages in Run.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
