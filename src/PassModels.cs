/*
 * Runs two pass-choice submodels for every household, zone by zone, and writes one output record
 * per household plus a summary table by income segment. Run first maps column offsets and prepares
 * the MnPass and TransitPass submodels. It then gives each submodel input a single in-memory row,
 * and the transit submodel shares those data arrays with the MnPass one. For each zone it copies
 * zone, household, modeled-household, derived workplace and computed values into those rows, runs
 * MnPass and then TransitPass, and records both integer choices. Stats counts the choices by
 * income segment and is written after every zone has been processed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using ModelComponent;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    public class PassModels : MultiModelComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Counts households per income segment: bins 0 and 1 hold the MnPass choice and bins 2 and
        /// 3 the transit choice, so each household adds to two bins of its segment's row.
        /// </summary>
        private class Stats
        {
            private const int N_INCOME_SEGMENTS = 5;
            private const int N_STAT_BINS = 4; // mn no pass/pass, transitNoPass/transitpass
            /// <summary>
            /// Indexed [incomeSegment][bin]: five rows of four counters, all starting at zero.
            /// </summary>
            public int[][] stats;

            public Stats()
            {
                stats = new int[N_INCOME_SEGMENTS][];
                for (int i = 0; i < N_INCOME_SEGMENTS; i++)
                {
                    stats[i] = new int[N_STAT_BINS];
                }
            }

            /// <summary>
            /// incomeSegment must be 0 to 4 and each choice 0 or 1, or the index goes out of range.
            /// Example: segment 2 with mnPass 1 and transitPass 0 increments stats[2][1] and
            /// stats[2][2].
            /// </summary>
            public void AddStat(int incomeSegment, int mnPass, int transitPass)
            {
                stats[incomeSegment][mnPass]++;
                stats[incomeSegment][transitPass + 2]++;
            }

            /// <summary>
            /// Adds one row per income segment, in segment order, to the given output reference.
            /// </summary>
            public void DumpToOutput(IOutputDataReference outputStats)
            {
                for (int i = 0; i < N_INCOME_SEGMENTS; i++)
                {
                    outputStats.AddData(GetRow(i));
                }
            }

            /// <summary>
            /// Slot 0 holds the zero-based segment and slots 1 to 4 hold that segment's four bin
            /// counts, so the five-element array fits one index column plus four bins.
            /// </summary>
            private object[] GetRow(int incomeSegmentZeroBased)
            {
                object[] o = new object[N_INCOME_SEGMENTS];
                o[0] = incomeSegmentZeroBased;
                for (int i = 0; i < N_STAT_BINS; i++)
                {
                    o[i + 1] = stats[incomeSegmentZeroBased][i];
                }
                return o;
            }
        }

        public PassModels(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase) {}

        /// <summary>
        /// Column offsets start at -1 and are filled by the Map methods from column names at the
        /// start of Run, before any row is read.
        /// </summary>
        private int col_hhBase_hhzon = -1;
        private int col_hhBase_hhid = -1;
        private int col_hhBase_hhinc5s = -1;
        private int col_hhBase_hchild1 = -1;
        private int col_hhBase_hchild2 = -1;
        private int col_hhBase_hchild3 = -1;
        private int col_hhBase_hStud = -1;
        private int col_hhBase_hFtw = -1;
        private int col_hhBase_hPtw = -1;
        private int col_hhBase_hWorkers = -1;

        private int col_hhModeled_hhId = -1;
        private int col_hhModeled_homeZoneId = -1;

        private int col_personWorkplace_personId = -1;
        private int col_personWorkplace_hhId = -1;
        private int col_personWorkplace_hhzon = -1;
        private int col_personWorkplace_noRegWkPlc = -1;
        private int col_personWorkplace_workZoneId = -1;
        private int col_personWorkplace_wkPlcInCbd = -1;
        private int col_personWorkplace_wkPlcInSub = -1;

        private int col_derivedValues_nwkPlcInCbd = -1;
        private int col_derivedValues_xwkPlcInSub = -1;

        private int col_outputPass_hhid = -1;
        private int col_outputPass_hhzon = -1;
        private int col_outputPass_mnPass = -1;
        private int col_outputPass_transPass = -1;

        /// <summary>
        /// Widths for the household output columns, in DataNames order; the decimal counts stay
        /// zero, so every column is an integer.
        /// </summary>
        private int[] outputHouseholdPassLengths = new int[] { 10, 4, 1, 1 };
        private int[] outputHouseholdPassColNDecimals = new int[4];
        /// <summary>
        /// Widths for the stats table: a one-digit segment column, then four ten-digit counts,
        /// again with zero decimals.
        /// </summary>
        int[] outputPassStatsLengths = new int[] { 1, 10, 10, 10, 10 };
        int[] outputPassStatsNDecimals = new int[5];
        private DbfDataReference OutputHouseholdPass = null;

        public bool ReadyToRun()
        {
            return true;
        }

        /// <summary>
        /// Returns 0 after every zone the household utility yields has been processed, or -1 when
        /// ReadyToRun reports false.
        /// </summary>
        public override int Run()
        {
            if (!ReadyToRun())
            {
                return -1;
            }
            var u = new Utils.Utils();

            var householdBaseDataRef = DataReferences["HouseholdBaseData"] as DbfDataReference;
            var householdModeledDataRef = DataReferences["HouseholdModeledData"] as DbfDataReference;
            var personWorkplaceDataRef = DataReferences["PersonWorkplaceData"] as DbfDataReference;
            var computedDataRef = DataReferences["computedValues"] as ComputedDataReference;
            var zonesDataRef = DataReferences["Zones"];
            OutputHouseholdPass = (DbfDataReference)DataReferences["OutputHouseholdPass"];
            var outputPassStatsRef = DataReferences["OutputPassStats"] as DbfDataReference;

            // map column offsets
            MapHHColumns(householdBaseDataRef, householdModeledDataRef);
            MapPersonWorkplaceColumns(personWorkplaceDataRef);
            MapOutputColumns(OutputHouseholdPass, outputPassStatsRef);

            // setup submodel input/output references

            MemoryDataReference<int> subModelHouseholdBaseDataRef = null;
            MemoryDataReference<int> subModelHouseholdModeledDataRef = null;
            MemoryDataReference<int> subModelPersonWorkplaceDataRef = null;
            MemoryDataReference<double> subModelZonesDataRef = null;
            MemoryDataReference<int> subModelDerivedValuesRef = null;
            MemoryDataReference<int> subModelComputedValuesRef = null;

            // Both submodels are prepared before their data references are read and rewired below.
            PassSubmodel_MnPass mnSubmodel = ModelComponents["MnPass"] as PassSubmodel_MnPass;
            mnSubmodel.PrepareModel();

			PassSubmodel transitSubmodel = ModelComponents["TransitPass"] as PassSubmodel;
            transitSubmodel.PrepareModel();

            subModelHouseholdBaseDataRef = mnSubmodel.DataReferences["HouseholdBaseData"] as MemoryDataReference<int>;
            subModelHouseholdModeledDataRef = mnSubmodel.DataReferences["HouseholdModeledData"] as MemoryDataReference<int>;
            subModelPersonWorkplaceDataRef = mnSubmodel.DataReferences["PersonWorkplaceData"] as MemoryDataReference<int>;
            subModelZonesDataRef = mnSubmodel.DataReferences["Zones"] as MemoryDataReference<double>;
            subModelDerivedValuesRef = mnSubmodel.DataReferences["DerivedValues"] as MemoryDataReference<int>;
            subModelComputedValuesRef = mnSubmodel.DataReferences["ComputedValues"] as MemoryDataReference<int>;

			// The derived-value offsets come from the submodel's in-memory reference rather than
			// an input file, because the loop writes these values itself.
			MapDerivedColumns(subModelDerivedValuesRef);

            // allocate and store 1 row of data for each subref
            subModelHouseholdBaseDataRef.AllocateDataRows(1);
            subModelHouseholdModeledDataRef.AllocateDataRows(1);
            subModelPersonWorkplaceDataRef.AllocateDataRows(1);
            subModelZonesDataRef.AllocateDataRows(1);
            subModelDerivedValuesRef.AllocateDataRows(1);
            subModelComputedValuesRef.AllocateDataRows(1);

            // model header is attribute/ no-any-join maps (aka implicit joins)
            var householdBaseMap = subModelHouseholdBaseDataRef.MapDestinationColumnsFromSource(householdBaseDataRef);
            var householdModeledMap = subModelHouseholdModeledDataRef.MapDestinationColumnsFromSource(householdModeledDataRef);
            var personWorkplaceMap = subModelPersonWorkplaceDataRef.MapDestinationColumnsFromSource(personWorkplaceDataRef);
            var zonePassMap = subModelZonesDataRef.MapDestinationColumnsFromSource(zonesDataRef);
            // Each map is built once here and reused by CopyMappedDataFromSource for every zone or
            // household row copied into row 0.
            var computedMap = subModelComputedValuesRef.MapDestinationColumnsFromSource(computedDataRef);

            // The transit submodel's references point at the MnPass data arrays, so each copy into
            // the MnPass rows also feeds the transit submodel. This must follow AllocateDataRows
            // so that the shared arrays are the allocated ones.
            var tSubModel = ModelComponents["TransitPass"];
            (tSubModel.DataReferences["HouseholdBaseData"] as MemoryDataReference<int>).Data = subModelHouseholdBaseDataRef.Data;
            (tSubModel.DataReferences["HouseholdModeledData"] as MemoryDataReference<int>).Data = subModelHouseholdModeledDataRef.Data;
            (tSubModel.DataReferences["PersonWorkplaceData"] as MemoryDataReference<int>).Data = subModelPersonWorkplaceDataRef.Data;
            (tSubModel.DataReferences["Zones"] as MemoryDataReference<double>).Data = subModelZonesDataRef.Data;
            (tSubModel.DataReferences["DerivedValues"] as MemoryDataReference<int>).Data = subModelDerivedValuesRef.Data;
            (tSubModel.DataReferences["ComputedValues"] as MemoryDataReference<int>).Data = subModelComputedValuesRef.Data;

            subModelHouseholdBaseDataRef.FirstRow();
            subModelHouseholdModeledDataRef.FirstRow();
            subModelPersonWorkplaceDataRef.FirstRow();
            subModelZonesDataRef.FirstRow();
            // Only the derived-values row is kept, because the loop writes its two columns
            // directly into this row object.
            var subModelDerivedValues = subModelDerivedValuesRef.FirstRow();
            subModelComputedValuesRef.FirstRow();

            // drive
            var stats = new Stats();

            // Each output's columns are defined from its DataNames with the configured widths
            // before any record is written.
            using (OutputHouseholdPass.OpenFileForWriting(ConfigureOutputColumns(OutputHouseholdPass, outputHouseholdPassLengths, outputHouseholdPassColNDecimals)))
            {
                using (outputPassStatsRef.OpenFileForWriting(ConfigureOutputColumns(outputPassStatsRef, outputPassStatsLengths, outputPassStatsNDecimals)))
                {
                    // Supplies base household rows one zone at a time, and the person rows related
                    // to a household id, using the id and zone offsets passed in.
                    using (var householdDataUtiltiy = new HouseholdDataUtility(householdBaseDataRef, personWorkplaceDataRef, col_hhBase_hhid, col_personWorkplace_hhId, col_hhBase_hhzon, col_personWorkplace_hhzon)  as HouseholdDataUtility)
                    {
                        // Returns the modeled-household rows whose home-zone column matches the
                        // requested zone.
                        using (var householdModeledChunker = new DbfDataChunker(householdModeledDataRef, col_hhModeled_homeZoneId) as DbfDataChunker)
                        {
                            int? zoneId = null;
                            List<IList> householdRows = null;
                            // Each call fills householdRows and zoneId with the next zone's
                            // households and returns false when no zone remains.
                            while (householdDataUtiltiy.GetHouseholdDataForNextZone(ref householdRows, ref zoneId))
                            {
                                List< IList> households = householdModeledChunker.GetMatchingChunk(zoneId.Value);
                                // Zone rows are indexed by zone id minus one, so zone 1 is row 0;
                                // zone ids must therefore be 1-based and match row positions.
                                IList zoneData = zonesDataRef.AllData[zoneId.Value - 1] as IList;
                                // Zone attributes are copied once per zone and stay in row 0 for
                                // every household of that zone.
                                subModelZonesDataRef.CopyMappedDataFromSource(0, zonePassMap, zoneData);
                                foreach (var householdData in householdRows)
                                {
                                    int hhId = Convert.ToInt32(householdData[col_hhBase_hhid]);
                                    subModelHouseholdBaseDataRef.CopyMappedDataFromSource(0, householdBaseMap, householdData);
                                    // Null when no modeled row matches hhId; the submodel row and
                                    // the computed-value update then get zeros.
                                    IList modeledHouseholdData = households.Find(x => x.GetInt(col_hhModeled_hhId) == hhId);
                                    subModelHouseholdModeledDataRef.CopyMappedDataFromSource(0, householdModeledMap, modeledHouseholdData ?? new object[householdModeledDataRef.GetRowLength()]);

                                    // Sums each person's workplace flags. For wkPlcInCbd 1,0,1 and
                                    // wkPlcInSub 0,2,0 the household gets nwkPlcInCbd 2 and
                                    // xwkPlcInSub 1; the second value only marks whether its sum
                                    // is positive.
                                    var personRows = householdDataUtiltiy.GetRelatedItemsForHousehold(hhId);
                                    int nplc_in_cbd = 0;
                                    int nplc_in_sub = 0;
                                    foreach (var personRow in personRows)
                                    {
                                        int plcCbd = personRow.GetInt(col_personWorkplace_wkPlcInCbd);
                                        int plcSub = personRow.GetInt(col_personWorkplace_wkPlcInSub);
                                        nplc_in_cbd += plcCbd;
                                        nplc_in_sub += plcSub;
                                    }
                                    subModelDerivedValues[col_derivedValues_nwkPlcInCbd] = nplc_in_cbd;
                                    subModelDerivedValues[col_derivedValues_xwkPlcInSub] = nplc_in_sub > 0 ? 1 : 0;

                                    // Modeled values and then base values are loaded before
                                    // ComputeColumns, and only computed row 0 is copied into the
                                    // submodel.
                                    computedDataRef.UpdateFromDataReference(householdModeledDataRef, modeledHouseholdData);
                                    computedDataRef.UpdateFromDataReference(householdBaseDataRef, householdData);
                                    computedDataRef.ComputeColumns();
                                    subModelComputedValuesRef.CopyMappedDataFromSource(0, computedMap, computedDataRef.Data[0]);

                                    // MnPass runs before TransitPass on the same shared rows, and
                                    // each Choice is converted to an int that Stats uses as a bin
                                    // index.
                                    mnSubmodel.Run(hhId);
                                    var tmpChoice = mnSubmodel.Choice;
                                    int mnPass = Convert.ToInt32(tmpChoice);

                                    transitSubmodel.Run(hhId);
                                    tmpChoice = transitSubmodel.Choice;
                                    int transitPass = Convert.ToInt32(tmpChoice);

                                    WriteOutput(OutputHouseholdPass, mnPass, transitPass, hhId, zoneId.Value);

                                    // hhInc5s is used directly as the zero-based segment index
                                    // into Stats.
                                    stats.AddStat(householdData.GetInt(col_hhBase_hhinc5s), mnPass, transitPass);
                                }
                            }
                        }
                    }
                }
            }

            // Runs after every writing scope has closed and adds the five segment rows; SaveData
            // then stores them.
            stats.DumpToOutput(outputPassStatsRef);

            outputPassStatsRef.SaveData();

            return 0;
        }

        /// <summary>
        /// Builds a row of the output's full length, fills the four mapped columns and leaves any
        /// other column null before writing it.
        /// </summary>
        private void WriteOutput(DbfDataReference outputPassRef, int mnPass, int transitPass, int hhId, int zoneId)
        {
            var row = new object[outputPassRef.GetRowLength()];
            row[col_outputPass_hhid] = hhId;
            row[col_outputPass_hhzon] = zoneId;
            row[col_outputPass_mnPass] = mnPass;
            row[col_outputPass_transPass] = transitPass;
            outputPassRef.WriteRecord(row);
        }


        /// <summary>
        /// Looks up offsets for the person workplace columns; Run reads the household id and the
        /// two workplace flags, and passes the zone offset to the household utility.
        /// </summary>
        private void MapPersonWorkplaceColumns(IDataReference persons)
        {
            col_personWorkplace_personId = persons.GetDataOffset("personId");
            col_personWorkplace_hhId = persons.GetDataOffset("hhId");
            col_personWorkplace_hhzon = persons.GetDataOffset("hhzon");
            col_personWorkplace_noRegWkPlc = persons.GetDataOffset("noRegWkPlc");
            col_personWorkplace_workZoneId = persons.GetDataOffset("workZoneId");
            col_personWorkplace_wkPlcInCbd = persons.GetDataOffset("wkPlcInCbd");
            col_personWorkplace_wkPlcInSub = persons.GetDataOffset("wkPlcInSub");
        }

        /// <summary>
        /// The base and modeled household tables name their zone and id columns differently
        /// (hhZon/hhid versus hhzon/hhId), so each offset is looked up by its own table's name.
        /// </summary>
        private void MapHHColumns(IDataReference householdBaseDataRef, IDataReference householdModeledDataRef)
        {
            col_hhBase_hhzon = householdBaseDataRef.GetDataOffset("hhZon");
            col_hhBase_hhid = householdBaseDataRef.GetDataOffset("hhid");
            col_hhBase_hhinc5s = householdBaseDataRef.GetDataOffset("hhInc5s");
            col_hhBase_hchild1 = householdBaseDataRef.GetDataOffset("hchild1");
            col_hhBase_hchild2 = householdBaseDataRef.GetDataOffset("hchild2");
            col_hhBase_hchild3 = householdBaseDataRef.GetDataOffset("hchild3");
            col_hhBase_hStud = householdBaseDataRef.GetDataOffset("hStud");
            col_hhBase_hFtw = householdBaseDataRef.GetDataOffset("hFtw");
            col_hhBase_hPtw = householdBaseDataRef.GetDataOffset("hPtw");
            col_hhBase_hWorkers = householdBaseDataRef.GetDataOffset("hWorkers");

            col_hhModeled_hhId = householdModeledDataRef.GetDataOffset("hhId");
            col_hhModeled_homeZoneId = householdModeledDataRef.GetDataOffset("hhzon");
        }

        private void MapDerivedColumns(IDataReference submodelDerivedValuesRef)
        {
            col_derivedValues_nwkPlcInCbd = submodelDerivedValuesRef.GetDataOffset("nwkPlcInCbd");
            col_derivedValues_xwkPlcInSub = submodelDerivedValuesRef.GetDataOffset("xwkPlcInSub");
        }

        /// <summary>
        /// Only the household pass output needs named offsets; Stats.GetRow fills the stats table
        /// by position.
        /// </summary>
        private void MapOutputColumns(IDataReference outputHouseholdPass, IDataReference outputPassStats)
        {
            col_outputPass_hhid = outputHouseholdPass.GetDataOffset("hhid");
            col_outputPass_hhzon = outputHouseholdPass.GetDataOffset("hhzon");
            col_outputPass_mnPass = outputHouseholdPass.GetDataOffset("mnPass");
            col_outputPass_transPass = outputHouseholdPass.GetDataOffset("transPass");
        }

        /// <summary>
        /// Creates one numeric column per DataNames entry, taking its width and decimal count from
        /// the arrays at the same position, so the arrays must be at least as long as DataNames.
        /// Example: household pass column 2 gets width 1 and 0 decimals.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> ConfigureOutputColumns(DbfDataReference outputRef, int[] dataLengths, int[] dataNDecimals)
        {
            List<DbfDataReference.ColumnDefinition> outputColumns =
                    new List<DbfDataReference.ColumnDefinition>();
            for (int i = 0; i < outputRef.DataNames.Count; i++)
            {
                var column = new DbfDataReference.ColumnDefinition(outputRef.DataNames[i], DbfDataReference.ColumnDefinition.DbfDataType.Numeric, dataLengths[i], dataNDecimals[i]);
                outputColumns.Add(column);
            }
            return outputColumns;

        }

    }

}
