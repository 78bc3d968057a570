/*
 * Assigns each person in the persons table a yes/no outcome for having a regular workplace and
 * writes one output row per person. Persons are read zone by zone, and each zone's rows are sorted
 * before use. Anyone whose ptype is not 5 or 6 gets the reference alternative (intrinsic value 1)
 * without a model step. For workers, zone, person, computed and derived values are copied into two
 * value vectors passed to every alternative, segment coefficients are updated, and a multinomial
 * logit picks an alternative. Counts by person type, income class, sex and outcome are written
 * when the run ends. ReadyToRun must resolve all column offsets and the sort comparer before any
 * row is handled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using ModelComponent;
using log4net;
using Utils;
using ModelFramework;
using ModelFramework.Extensions;

using Newtonsoft.Json;

namespace ModelComponent
{
    /// <summary>
    /// Also implements ISegmented, so segment-specific coefficients can be swapped into the
    /// alternatives as the current person's values change.
    /// </summary>
    public class UsualWorkplaceExistence
        : ModelComponent, ISegmented
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Utils.Utils utils;
        
        /// <summary>
        /// Filled in the constructor from altIntrinsicValues. Index j lines up with
        /// altSpecificConsts[j], durableCoeffs[j] and transientCoeffs[j]. The value 1 marks the
        /// reference alternative, and each value is written to noRegWkPlc and used as a 0/1 index
        /// in Stats.
        /// </summary>
        public IList<int> AlternativeIntrinsicValues { get; set; }
        public IList<string> AlternativeNames { get; set; }

        /// <summary>
        /// Run passes the person id plus this offset to the choice, so person 1000 is chosen with
        /// 1011.
        /// </summary>
        private int RandomSeedDecouplerOffset = 11; // Many random choices are made per person and city, so we need to ensure that these selections do not become correlated between the various cities.

        /// <summary>
        /// Offsets into a persons row. They stay -1 until ReadyToRun looks each one up by column
        /// name.
        /// </summary>
        int col_persons_id = -1,
                col_persons_ptype = -1,
                col_persons_zoneId = -1,
                col_persons_hhid = -1,
                col_persons_hhsize = -1,
                col_persons_hworkers = -1,
                col_persons_hadults = -1,
                col_persons_nCars = -1,
                col_persons_noCarsInHh = -1,
                col_persons_wkGtCarGt0 = -1,
                col_persons_hh1Person = -1,
                col_persons_age = -1,
                col_persons_hchildren = -1,
                col_persons_hhinc5s = -1,
                col_persons_female = -1;

        /// <summary>
        /// Offsets into a zones row. Only these two zone columns are read directly, to build the
        /// log terms in the derived row.
        /// </summary>
        int col_zones_mixedUseDensity = -1,
                col_zones_ext_dist = -1;

        /// <summary>
        /// Offsets into an output row. GetOutputColumnDefs uses them as dictionary keys and reads
        /// keys 0 to count-1, so together they must cover 0..16 with no gaps or repeats.
        /// </summary>
        int col_outputpersons_personId = -1,
                col_outputpersons_hhId = -1,
                col_outputpersons_hhzon = -1,
                col_outputpersons_ptype = -1,
                col_outputpersons_hhinc5s = -1,
                col_outputpersons_workZoneId = -1,
                col_outputpersons_noRegWkPlc = -1,
                col_outputpersons_hhsize = -1,
                col_outputpersons_hworkers = -1,
                col_outputpersons_hadults = -1,
                col_outputpersons_nCars = -1,
                col_outputpersons_noCarsInHh = -1,
                col_outputpersons_wkGtCarGt0 = -1,
                col_outputpersons_hh1Person = -1,
                col_outputpersons_age = -1,
                col_outputpersons_female = -1,
                col_outputpersons_hchildren = -1;

        /// <summary>
        /// Only persons with one of these two type codes go through the choice model; every other
        /// type is written with the reference alternative.
        /// </summary>
        private readonly int PERSON_TYPE_FTW = 5,
                                    PERSON_TYPE_PTW = 6;

        /// <summary>
        /// Built in ReadyToRun from the person column offsets, so it is only valid after those
        /// offsets have been resolved.
        /// </summary>
        private ComparerForIListSort sortComparer;

        /// <summary>
        /// Alternatives are not built here; Run builds them once it has created the value vectors
        /// they use.
        /// </summary>
        public UsualWorkplaceExistence(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            utils = new Utils.Utils();

            AlternativeIntrinsicValues = utils.ConvertObjectArrayToInt(this.ModelComponentBase.altIntrinsicValues);
            AlternativeNames = modelComponentBase.altNames;
        }

        /// <summary>
        /// Collects every missing reference name first and throws once, so a single error lists all
        /// of them. Otherwise it resolves the offsets and builds the comparer, then returns true.
        /// </summary>
        private bool ReadyToRun()
        {
            List<string> missingDataReferences = new List<string>();
            if (!(DataReferences.ContainsKey("Persons")))
                missingDataReferences.Add("Persons");
            if (!(DataReferences.ContainsKey("Zones")))
                missingDataReferences.Add("Zones");

            // NOTE: "derivedresults" are used because they are the same for a household, but they share a recalc flag with (at least) "person" coefficients and segments.
            if (!(DataReferences.ContainsKey("DerivedResults")))
                missingDataReferences.Add("DerivedResults");

            if (!(DataReferences.ContainsKey("OutputWorkplaceExistence")))
                missingDataReferences.Add("OutputWorkplaceExistence");

            if (missingDataReferences.Count > 0)
            {
                // Logged before throwing, so the message reaches the log even if a caller swallows
                // the exception.
                MissingDataReferenceException exception = new MissingDataReferenceException("UsualWorkplacExistence", missingDataReferences);
                log.Error(exception.Message);
                throw exception;
            }

            // init the offsets for the mandatory columns
            IDataReference personsDataReference = DataReferences["Persons"],
                                            zonesDataReference = DataReferences["Zones"];

            // Output offsets come from this writer's own header, so they follow the column order
            // of the output file.
            DbfDataReference outputWriter = DataReferences["OutputWorkplaceExistence"] as DbfDataReference;

            col_persons_id = personsDataReference.GetDataOffset("personid");
            col_persons_ptype = personsDataReference.GetDataOffset("ptype");
            col_persons_zoneId = personsDataReference.GetDataOffset("hhzon");
            col_persons_hhid = personsDataReference.GetDataOffset("hhid");
            col_persons_hhsize = personsDataReference.GetDataOffset("hhsize");
            col_persons_hworkers = personsDataReference.GetDataOffset("hworkers");
            col_persons_hadults = personsDataReference.GetDataOffset("hadults");
            col_persons_nCars = personsDataReference.GetDataOffset("nCars");
            col_persons_noCarsInHh = personsDataReference.GetDataOffset("noCarsInHh");
            col_persons_wkGtCarGt0 = personsDataReference.GetDataOffset("wkGtCarGt0");
            col_persons_hh1Person = personsDataReference.GetDataOffset("hh1Person");
            col_persons_age = personsDataReference.GetDataOffset("age");
            col_persons_hchildren = personsDataReference.GetDataOffset("hchildren");
            col_persons_female = personsDataReference.GetDataOffset("female");
            col_persons_hhinc5s = personsDataReference.GetDataOffset("hhinc5s");

            col_zones_mixedUseDensity = zonesDataReference.GetDataOffset("mix_dens");
            col_zones_ext_dist = zonesDataReference.GetDataOffset("ext_dist");

            col_outputpersons_personId = outputWriter.GetDataOffset("personId");
            col_outputpersons_hhId = outputWriter.GetDataOffset("HHID");
            col_outputpersons_hhzon = outputWriter.GetDataOffset("HHZON");
            col_outputpersons_ptype = outputWriter.GetDataOffset("PTYPE");
            col_outputpersons_hhinc5s = outputWriter.GetDataOffset("HHINC5S");
            col_outputpersons_hhsize = outputWriter.GetDataOffset("hhsize");
            col_outputpersons_hworkers = outputWriter.GetDataOffset("hworkers");
            col_outputpersons_hadults = outputWriter.GetDataOffset("hadults");
            col_outputpersons_nCars = outputWriter.GetDataOffset("nCars");
            col_outputpersons_noCarsInHh = outputWriter.GetDataOffset("noCarsInHh");
            col_outputpersons_wkGtCarGt0 = outputWriter.GetDataOffset("wkGtCarGt0");
            col_outputpersons_hh1Person = outputWriter.GetDataOffset("hh1Person");
            col_outputpersons_age = outputWriter.GetDataOffset("age");
            col_outputpersons_female = outputWriter.GetDataOffset("female");
            col_outputpersons_hchildren = outputWriter.GetDataOffset("hchildren");

            col_outputpersons_workZoneId = outputWriter.GetDataOffset("workZoneId");
            col_outputpersons_noRegWkPlc = outputWriter.GetDataOffset("noRegWkPlc");

            // Sort keys in priority order: zone, income, ptype, age, female, household id, each
            // paired with true. Persons with equal values here end up next to each other, so the
            // copies in Run find fewer changed values between neighbours.
            List<KeyValuePair<int, bool>> sortColumns = new List<KeyValuePair<int, bool>>();
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_zoneId, true));
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_hhinc5s, true));
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_ptype, true));
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_age, true));
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_female, true));
            sortColumns.Add(new KeyValuePair<int, bool>(col_persons_hhid, true));

            sortComparer = new ComparerForIListSort(sortColumns);
            
            return true;
        }

        /// <summary>
        /// Counts persons in a four-way table. Run feeds it one entry per person and writes it out
        /// once at the end.
        /// </summary>
        class Stats
        {
            // ptypes 1-8, inc0, inc123, inc45, nowp, wp, male, female
            private int[,,,] stats;

            public Stats()
            {
                // Indices are ptype-1 (0..7), income class (0..2), female (0..1) and outcome
                // (0..1).
                stats = new int[8, 3, 2, 2]; // PTYPES x INCCLASS x SEX x NOREGWORKPLACE
            }

            /// <summary>
            /// Maps income segment 0 to class 0, 1 and 2 to class 1, and 3 or more to class 2; for
            /// example hhinc5s 4 gives class 2. ptype must be 1..8, and female and noregworkplace
            /// must be 0 or 1, or the array index throws.
            /// </summary>
            public void AddStat(int ptype, int incomeseg, int female, int noregworkplace)
            {
                int incClass = 0;

                if (incomeseg >= 3)
                {
                    incClass = 2;
                }
                else if (incomeseg >= 1)
                {
                    incClass = 1;
                }

                // -1 here because ptypes start at 1
                stats[ptype - 1, incClass, female, noregworkplace]++;
            }

            /// <summary>
            /// Writes every cell of the table, zero counts included, which gives 8*3*2*2 = 96 rows,
            /// then saves the file once.
            /// </summary>
            public void WriteStats(DbfDataReference statsFile)
            {
                for (int i = 0; i < 8; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            for (int m = 0; m < 2; m++)
                            {

                                // Row layout: ptype back in 1-based form, income class, female
                                // flag, outcome, count.
                                object[] row = new object[] { i+1, j, k, m, stats[i, j, k, m] };

                                statsFile.AddData(row);
                            }
                        }
                    }
                }

                statsFile.SaveData();
            }
        }

        /// <summary>
        /// Returns 0 once every chunk has been handled. A missing reference throws from ReadyToRun
        /// instead of returning.
        /// </summary>
        public override int Run()
        {            
            if (!ReadyToRun())
                return -1;
            
            IDataReference personsDataReference = DataReferences["Persons"],
                                        zonesDataReference = DataReferences["Zones"],
                                        derivedDataReference = DataReferences["DerivedResults"],
                                        computedValues = DataReferences["computedValues"];

            // Used to compute extra per-person columns, whose first row is then copied into the
            // durable values.
            ComputedDataReference computedDataReference = computedValues as ComputedDataReference;

            DbfDataReference outputWriter = DataReferences["OutputWorkplaceExistence"] as DbfDataReference;
            // Must also be a DbfDataReference, because the finally block casts it to write the
            // stats.
            IOutputDataReference statsWriter = DataReferences["OutputPersonStats"] as IOutputDataReference;

            // Vector lengths come from the first alternative's coefficient arrays, so all
            // alternatives need arrays of the same length.
            double[] durableValues = utils.PrepareInitialValueVector(ModelComponentBase.durableCoeffs[0].Length);
            double[] mutableValues = utils.PrepareInitialValueVector(ModelComponentBase.transientCoeffs[0].Length);
            
            // Starts as true so the first choice computes durable utilities. After that it is set
            // for each worker from whether any durable input changed.
            RecalculationFlag durablesRecalcFlag = new RecalculationFlag();
            durablesRecalcFlag.NeedsRecalculation = true;

            // The same two vectors and flag are passed to every alternative. The loop below
            // refills the vectors before each choice rather than building new ones.
            PrepareAlternativeClasses(durableValues, mutableValues, durablesRecalcFlag);

            //  reference alternative is the NoWorkplace==1 alternative
            //  There must be a reasonable way to do this, I doubt the statement above.
            IAlternative referenceAternative = Array.Find(alternatives, new Predicate<IAlternative>(delegate(IAlternative x) { return (((int)x.IntrinsicValue) == 1); }));

            MultinomialLogit mnl = new MultinomialLogit(MonteCarlo);
            // Each map pairs a range in one data source with a range in a value vector. These maps
            // are later passed to CopyArrayRange together with that source's row.
            List<ArrayToArrayMap> durableToPersonMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, personsDataReference.Name);
            List<ArrayToArrayMap> durableToZoneMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, zonesDataReference.Name);
            List<ArrayToArrayMap> durableToComputedMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, computedValues.Name);
            List<ArrayToArrayMap> transientToPersonMap = utils.GetVectorMap(ModelComponentBase.transientCoeffMap, personsDataReference.Name);
            List<ArrayToArrayMap> transientToZoneMap = utils.GetVectorMap(ModelComponentBase.transientCoeffMap, zonesDataReference.Name);
            List<ArrayToArrayMap> durableToDerivedMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, derivedDataReference.Name);

            Stats stats = new Stats();

            // Zone rows are found by zone id minus one, so zone ids must run from 1 with no gaps;
            // zone 7 is read from row 6.
            IList zonesData = zonesDataReference.AllData;
            // Holds the zone whose values were last copied in; -1 makes the first worker load its
            // zone.
            int zonesIndex = -1;
            // This array becomes the only row of DerivedResults, so what is written into it is
            // what durableToDerivedMap copies. Slot 0 stays 1, and slots 1 to 4 are rewritten for
            // each worker, so the row needs at least five entries.
            double[] travelTimesDaPk = new double[derivedDataReference.GetRowLength()];
            derivedDataReference.AllData = new double[][] { travelTimesDaPk };
            travelTimesDaPk[0] = 1; // pre-assign this ...we can only make one sample per comfile none OR workplace.

            // Holds the current person row under "Persons" for UpdateSegmentations. A segment
            // definition naming any other data reference would not find its key.
            Dictionary<string, IList> currentData = new Dictionary<string, IList>();

            try
            {
                // Column definitions come from the resolved output offsets, so ReadyToRun must
                // have run before the file is opened.
                outputWriter.OpenFileForWriting(GetOutputColumnDefs(outputWriter));

                // Groups person rows by home zone; the using block disposes the chunker even if a
                // row throws.
                using (DbfDataChunker chunker = new DbfDataChunker(personsDataReference as DbfDataReference, col_persons_zoneId))
                {
                    // Receives the zone of the current chunk, which workers use as their zone
                    // instead of reading their own zone column.
                    int? chunkKey = int.MinValue;
                    List<IList> chunkData = new List<IList>();

                    while (chunker.GetNextChunk(ref chunkData, ref chunkKey))
                    {
                        // Sorting happens within one zone's chunk only; rows never move between
                        // chunks.
                        chunkData.Sort(sortComparer);

                        foreach (IList personData in chunkData)
                        {
                            currentData["Persons"] = personData;

                            // set these in case they get overridden below
                            IAlternative chosen = referenceAternative;

                            int id = Convert.ToInt32(personData[col_persons_id]),
                                    ptype = Convert.ToInt32(personData[col_persons_ptype]),
                                    hhinc5s = Convert.ToInt32(personData[col_persons_hhinc5s]),
                                    female = Convert.ToInt32(personData[col_persons_female]);

                            // Non-workers skip every copy and the choice, so the shared vectors
                            // and zonesIndex keep the last worker's state.
                            if (ptype != PERSON_TYPE_FTW && ptype != PERSON_TYPE_PTW)
                            {
                                AddDataRowToOutput(personData, chosen, outputWriter);
                                stats.AddStat(ptype, hhinc5s, female, /*no_workplace*/ 1);
                            }
                            else
                            {
                                // zoneOffset converts the 1-based zone id to a row index into
                                // zonesData.
                                int zone = chunkKey.Value,
                                        zoneOffset = zone - 1;

                                bool aChanged = false;

                                // Zone values are copied only when the zone differs from the last
                                // worker's. Since chunks are per zone, this usually happens once
                                // per chunk.
                                if (zonesIndex != zone)
                                {
                                    // The non-short-circuit | runs every copy even after aChanged
                                    // is true. With || the later copies would be skipped and the
                                    // vector would keep the previous person's values.
                                    foreach (ArrayToArrayMap m in durableToZoneMap)
                                        aChanged = aChanged | utils.CopyArrayRange(zonesData[zoneOffset] as IList, durableValues, m);

                                    foreach (ArrayToArrayMap m in transientToZoneMap)
                                        utils.CopyArrayRange(zonesData[zoneOffset] as IList, mutableValues, m);
                                }

                                // Person values change for every worker, so these copies run each
                                // time.
                                foreach (ArrayToArrayMap m in durableToPersonMap)
                                    aChanged = aChanged | utils.CopyArrayRange(personData, durableValues, m);

                                foreach (ArrayToArrayMap m in transientToPersonMap)
                                    utils.CopyArrayRange(personData, mutableValues, m);

                                // compute things like hasKids
                                computedDataReference.UpdateFromDataReference(personsDataReference, personData);
                                // Columns are computed from the current person row, then copied
                                // from the computed reference's first row.
                                computedDataReference.ComputeColumns();

                                foreach (ArrayToArrayMap m in durableToComputedMap)
                                    aChanged = aChanged | utils.CopyArrayRange(computedDataReference.AllData[0] as IList, durableValues, m);

                                // Also uses |, so segment coefficients are updated even when an
                                // earlier copy has already set aChanged.
                                aChanged = aChanged | UpdateSegmentations(currentData);

                                // now compute and load our 'durable' data
                                travelTimesDaPk[1] = (hhinc5s == 0) ? 1.0 : 0.0;
                                // Slot 1 flags income segment 0, and slot 2 flags segments above
                                // 3, so 4 and up.
                                travelTimesDaPk[2] = (hhinc5s > 3) ? 1.0 : 0.0;
                                // Slots 3 and 4 hold ln(1 + value), which is 0 for a zero value; a
                                // mixed-use density of 9 gives ln 10, about 2.303.
                                travelTimesDaPk[3] = Math.Log(1.0 + Convert.ToDouble((zonesData[zoneOffset] as IList)[col_zones_mixedUseDensity]));
                                travelTimesDaPk[4] = Math.Log(1.0 + Convert.ToDouble((zonesData[zoneOffset] as IList)[col_zones_ext_dist]));

                                foreach (ArrayToArrayMap m in durableToDerivedMap)
                                    aChanged = aChanged | utils.CopyArrayRange(travelTimesDaPk, durableValues, m);

                                // Lets the alternatives skip recomputing durable utilities when
                                // nothing durable changed since the previous worker.
                                durablesRecalcFlag.NeedsRecalculation = aChanged;

                                // do the choice
                                chosen = mnl.Choose(alternatives, id + RandomSeedDecouplerOffset);

                                AddDataRowToOutput(personData, chosen, outputWriter);
                                // The chosen intrinsic value is used as the stats outcome index,
                                // so it must be 0 or 1.
                                stats.AddStat(ptype, hhinc5s, female, Convert.ToInt32(chosen.IntrinsicValue));


                                // Updated only after a worker's choice; non-workers never change
                                // it.
                                zonesIndex = zone;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even if a row throws, so the file is closed and the partial counts are
                // still written.
                outputWriter.CloseFile();
                stats.WriteStats(statsWriter as DbfDataReference);
            }

            return 0;
        }

        /// <summary>
        /// Builds each definition under its resolved output offset, then lists them by offset from
        /// 0 upward. The file's columns therefore come out in header order. A repeated offset
        /// throws on Add, and a gap throws on lookup.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnDefs(IDataReference outputWorkplaceExistence)
        {
            Dictionary<int, DbfDataReference.ColumnDefinition> colDefDirectory = new Dictionary<int, DbfDataReference.ColumnDefinition>();

            colDefDirectory.Add(col_outputpersons_personId, new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Character, 10, 0));
            colDefDirectory.Add(col_outputpersons_hhId, new DbfDataReference.ColumnDefinition("HHID", DbfDataReference.ColumnDefinition.DbfDataType.Character, 10, 0));
            colDefDirectory.Add(col_outputpersons_hhzon, new DbfDataReference.ColumnDefinition("HHZON", DbfDataReference.ColumnDefinition.DbfDataType.Character, 4, 0));
            colDefDirectory.Add(col_outputpersons_ptype, new DbfDataReference.ColumnDefinition("PTYPE", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_hhinc5s, new DbfDataReference.ColumnDefinition("HHINC5S", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_hhsize, new DbfDataReference.ColumnDefinition("hhsize", DbfDataReference.ColumnDefinition.DbfDataType.Character, 2, 0));
            colDefDirectory.Add(col_outputpersons_hworkers, new DbfDataReference.ColumnDefinition("hworkers", DbfDataReference.ColumnDefinition.DbfDataType.Character, 2, 0));
            colDefDirectory.Add(col_outputpersons_hadults, new DbfDataReference.ColumnDefinition("hadults", DbfDataReference.ColumnDefinition.DbfDataType.Character, 2, 0));
            colDefDirectory.Add(col_outputpersons_nCars, new DbfDataReference.ColumnDefinition("nCars", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_noCarsInHh, new DbfDataReference.ColumnDefinition("noCarsInHh", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_wkGtCarGt0, new DbfDataReference.ColumnDefinition("wkGtCarGt0", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_hh1Person, new DbfDataReference.ColumnDefinition("hh1Person", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_age, new DbfDataReference.ColumnDefinition("age", DbfDataReference.ColumnDefinition.DbfDataType.Character, 3, 0));
            colDefDirectory.Add(col_outputpersons_female, new DbfDataReference.ColumnDefinition("female", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));
            colDefDirectory.Add(col_outputpersons_hchildren, new DbfDataReference.ColumnDefinition("hchildren", DbfDataReference.ColumnDefinition.DbfDataType.Character, 2, 0));

            colDefDirectory.Add(col_outputpersons_workZoneId, new DbfDataReference.ColumnDefinition("workZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Character, 4, 0));
            colDefDirectory.Add(col_outputpersons_noRegWkPlc, new DbfDataReference.ColumnDefinition("noRegWkPlc", DbfDataReference.ColumnDefinition.DbfDataType.Character, 1, 0));

            // The capacity is only a sizing hint; the number of entries comes from the dictionary.
            List<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>(outputWorkplaceExistence.DataNames.Count);

            for (int i = 0; i < colDefDirectory.Keys.Count; i++)
            {
                colDefs.Add(colDefDirectory[i]);
            }

            return colDefs;
        }

        /// <summary>
        /// The row is sized to the writer's header, and each value is placed at its resolved
        /// offset. workZoneId is always -1, and noRegWkPlc takes the chosen alternative's intrinsic
        /// value.
        /// </summary>
        private void AddDataRowToOutput(IList person, IAlternative chosen, DbfDataReference output)
        {
            object[] rowData = new object[output.Header.Count];

            rowData[col_outputpersons_personId] = person[col_persons_id];
            rowData[col_outputpersons_hhId] = person[col_persons_hhid];
            rowData[col_outputpersons_hhzon] = person[col_persons_zoneId];
            rowData[col_outputpersons_ptype] = person[col_persons_ptype];
            rowData[col_outputpersons_hhinc5s] = person[col_persons_hhinc5s];
            rowData[col_outputpersons_workZoneId] = -1;
            rowData[col_outputpersons_noRegWkPlc] = chosen.IntrinsicValue;
            rowData[col_outputpersons_hhsize] = person[col_persons_hhsize];
            rowData[col_outputpersons_hworkers] = person[col_persons_hworkers];
            rowData[col_outputpersons_hadults] = person[col_persons_hadults];
            rowData[col_outputpersons_nCars] = person[col_persons_nCars];
            rowData[col_outputpersons_noCarsInHh] = person[col_persons_noCarsInHh];
            rowData[col_outputpersons_wkGtCarGt0] = person[col_persons_wkGtCarGt0];
            rowData[col_outputpersons_hh1Person] = person[col_persons_hh1Person];
            rowData[col_outputpersons_age] = person[col_persons_age];
            rowData[col_outputpersons_female] = person[col_persons_female];
            rowData[col_outputpersons_hchildren] = person[col_persons_hchildren];

            output.WriteRecord(rowData);
        }

        #region ISegmented members

        /// <summary>
        /// Assigned from outside; it must be set before Run, because UpdateSegmentations loops over
        /// it without a null check.
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }

        /// <summary>
        /// For each definition, reads the integer at def.Offset in the row stored under
        /// def.DataRef. If the current segment changed, it pushes the new coefficients to every
        /// alternative, passing each one's index. Returns true when any alternative reports changed
        /// coefficients. It does not stop at the first change, so all alternatives stay in step.
        /// </summary>
        protected bool UpdateSegmentations(Dictionary<string, IList> currentData)
        {
            bool aChanged = false;

            foreach (SegmentDefinition def in SegmentDefinitions)
            {
                int value = Convert.ToInt32(currentData[def.DataRef][def.Offset]);

                var segmentChanged = def.UpdateCurrentCoefficients(value);

                if (segmentChanged)
                {
                    for (int i = 0; i < alternatives.Length; i++)
                    {
                        if (def.UpdateCoefficientsForAlternative(alternatives[i], i))
                            aChanged = true;
                    }
                }
            }

            return aChanged;
        }

        #endregion

        #region Alternative Combinations

        /// <summary>
        /// Built once per run by PrepareAlternativeClasses. Both the choice and the segment updates
        /// use it.
        /// </summary>
        private IAlternative[] alternatives;

        /// <summary>
        /// Builds one alternative per intrinsic value, with the j-th constant and coefficient
        /// arrays plus the shared vectors and flag, and returns how many were built.
        /// </summary>
        private int PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            alternatives = new IAlternative[AlternativeIntrinsicValues.Count];

            for (int j = 0; j < AlternativeIntrinsicValues.Count; j++)
            {
                alternatives[j] = new Alternative(AlternativeIntrinsicValues[j],

                    ModelComponentBase.altSpecificConsts[j],

                    durableValues,
                    mutableValues,
                    ModelComponentBase.durableCoeffs[j],
                    ModelComponentBase.transientCoeffs[j],
                    durablesRecalcFlag);
            }
            return alternatives.Length;
        }
        #endregion

    }
}
