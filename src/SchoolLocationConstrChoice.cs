/*
 * Assigns each child record a school zone by drawing from a multinomial logit over zone
 * alternatives. An alternative is eligible only where the home zone's SCH{type}NUM{zone} value is
 * positive for the child's school type. Run first calls PrepareModel, which builds the coefficient
 * maps and the alternatives; the alternatives all share the durable and transient value vectors
 * and the recalculation flag. Run then reads the Children table in chunks keyed on the hhzon
 * column and writes one OutputSchoolLocation record per child. A child in the same household and
 * age group as the record just before it reuses that record's school zone instead of a new draw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// The number of zones equals alternatives.Length, so the Zones table needs SCH1NUM1 through
    /// SCH3NUM{n} columns for n alternatives.
    /// </summary>
    public class SchoolLocationConstrChoice : ModelComponent
    {
        /// <summary>
        /// Built by PrepareModel with one entry per altIntrinsicValues item. Every entry holds the
        /// same durableValues, transientValues and flag objects, so refilling those arrays affects
        /// all alternatives at once.
        /// </summary>
        public IAlternative[] alternatives;
        /// <summary>
        /// Both vectors are sized from row 0 of the matching coefficient table and refilled from
        /// the coefficient data references before each draw.
        /// </summary>
        protected double[] durableValues;
        protected double[] transientValues;
        protected MultinomialLogit mnl;
        /// <summary>
        /// Set before each draw to whether any durable value changed during that refill.
        /// </summary>
        public RecalculationFlag flag;
        protected Utils.Utils utils;

        /// <summary>
        /// Keyed by coefficient data reference name; each list holds the ranges that CopyArrayRange
        /// copies into the shared vectors.
        /// </summary>
        public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }

        public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }

        public SchoolLocationConstrChoice(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            this.utils = new Utils.Utils();
            this.mnl = new MultinomialLogit(monteCarlo);
            this.DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
            this.TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();



        }

        /// <summary>
        /// Dictionary.Add rejects a key that is already present, so both maps must be empty when
        /// this runs. The value vectors and the flag are created before the alternatives so that
        /// every alternative receives the same instances.
        /// </summary>
        public void PrepareModel()
        {
            if (this.ModelComponentBase.durableCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.durableCoeffMap.Keys)
                {
                    this.DurableValueMaps.Add(key, this.utils.GetVectorMap(this.ModelComponentBase.durableCoeffMap, key));
                }
            }

            if (this.ModelComponentBase.transientCoeffMap != null)
            {
                foreach (string key in this.ModelComponentBase.transientCoeffMap.Keys)
                {
                    this.TransientValueMaps.Add(key, this.utils.GetVectorMap(this.ModelComponentBase.transientCoeffMap, key));
                }
            }

            // Requires durableCoeffs and transientCoeffs to have at least one row; the width of
            // row 0 sets the vector length.
            this.durableValues = new double[this.ModelComponentBase.durableCoeffs[0].Length];
            this.transientValues = new double[this.ModelComponentBase.transientCoeffs[0].Length];
            this.flag = new RecalculationFlag();
            this.alternatives = PrepareAlternativeClasses(this.durableValues, this.transientValues, this.flag);
        }

        public bool ReadyToRun()
        {
            return true;
        }

        /// <summary>
        /// Returns -1 if the model is not ready or a SCH column is missing, and 0 after all rows
        /// have been written.
        /// </summary>
        public override int Run()
        {
            
            if (!ReadyToRun())
            {
                return -1;
            }
            
            Utils.Utils utils = new Utils.Utils();
            
            this.PrepareModel();

            DbfDataReference zones = this.DataReferences["Zones"] as DbfDataReference; ;
            DbfDataReference household = DataReferences["Children"] as DbfDataReference;
            ComputedDataReference computedVals = DataReferences["computedValues"] as ComputedDataReference;
            DbfDataReference results = DataReferences["OutputSchoolLocation"] as DbfDataReference;
            IDataReference constants = DataReferences["Constants"];

            // Column offsets are looked up once and then used to index every row of each chunk.
            int idOffset = household.GetDataOffset("personid");
            int hhIdOffset = household.GetDataOffset("hhid");
            int hhZonOffset = household.GetDataOffset("hhzon");
            int ageOffset = household.GetDataOffset("age");

            int zoneIdOffset = zones.GetDataOffset("zoneId");                   // not used

            // Holds column offsets indexed by [school type - 1, zone - 1]. For example, school
            // type 2 and zone 5 store the offset of column "SCH2NUM5" at [1,4].
            int[,] schDistsOffset = new int[3, this.alternatives.Length];
            int schType = -1;
            int zone = -1;
            // schType and zone are declared outside the loop so the catch can report which column
            // lookup failed.
            try
            {
                for (schType = 1; schType < 4; schType++)
                {
                    for (zone = 1; zone < this.alternatives.Length + 1; zone++)
                    {
                        schDistsOffset[schType-1, zone-1] = zones.GetDataOffset("SCH" + schType.ToString() + "NUM" + zone.ToString());
                    }
                }
            }
            catch (Exception e1)
            {
                Console.WriteLine("INPUT ERROR: Zones file does not have defined alternative for school type {0}, alternative {1}", schType, zone);
                return -1;
            }


            int? startSegmentRow = null;  //THIS IS A FLAG TO USE TO STORE THE SEGMENT STARTING ROW SO WHEN COMPUTING VALUES WE NEED TO DO THAT ONLY ONCE PER SEGMENT

            // Output layout: a numeric person id, household id, home zone, chosen school zone and
            // school type (age group).
            List<DbfDataReference.ColumnDefinition> columnsToKeep = new List<DbfDataReference.ColumnDefinition>();
            columnsToKeep.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.kNumeric, 10, 0));
            columnsToKeep.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.kNumeric, 10, 0));
            columnsToKeep.Add(new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.kNumeric, 4, 0));
            columnsToKeep.Add(new DbfDataReference.ColumnDefinition("schZoneId", DbfDataReference.ColumnDefinition.DbfDataType.kNumeric, 4, 0));
            columnsToKeep.Add(new DbfDataReference.ColumnDefinition("schType", DbfDataReference.ColumnDefinition.DbfDataType.kNumeric, 4, 0));

            // Refilled for each chunk from its home zone's Zones row: the raw SCH value and
            // whether that value is positive.
            int[,] schDists = new int[3, this.alternatives.Length];
            
            bool[,] eligibleAlts = new bool[3, this.alternatives.Length];

            // These values carry across rows and chunks. schType1 holds the age group written for
            // the previous record, and priorZone holds that record's school zone.
            int ageGroup = 0;
            int schType1 = -1;
            int priorHhId = -1, priorZone = -1;
            
            // The using blocks dispose the output file and then the chunker when all chunks are
            // done or an exception leaves the loop.
            using (IDisposable csvChunker = new DbfDataChunker(household, hhZonOffset))
            {
                using (results.OpenFileForWriting(columnsToKeep))
                {
                    int outputZoneOffset = results.GetDataOffset("personId");
                    int outputHhZoneOffset = results.GetDataOffset("hhId");
                    int outHhZonOffset = results.GetDataOffset("homeZoneId");
                    int outputZonAltOffset = results.GetDataOffset("schZoneId");
                    int outputSchTypeOffset = results.GetDataOffset("schType");
                    int hhZone = -1;

                    List<IList> dataChunk = new List<IList>();

                    DbfDataChunker dataChunker = csvChunker as DbfDataChunker;
                    while (dataChunker.GetNextChunk(ref dataChunk, ref startSegmentRow))
                    {
                        // A single row buffer serves the whole chunk: homeZoneId is set once, and
                        // the other fields are overwritten for every record.
                        object[] outputTourRow = new object[results.GetRowLength()];
                        // The chunk's segment value is treated as a 1-based home zone id. For home
                        // zone 7, Zones row 6 is read.
                        hhZone = startSegmentRow.Value;
                        hhZone--;

                        IList zoneRow = zones.AllData[hhZone] as IList;
                        for (schType = 1; schType < 4; schType++)
                        {
                            for (zone = 1; zone < this.alternatives.Length + 1; zone++)
                            {
                                // The value read here is what is later written as schZoneId, and a
                                // value of 0 or less makes that zone ineligible for the school
                                // type.
                                int dist = zoneRow.GetInt(schDistsOffset[schType-1, zone-1]);
                                schDists[schType - 1, zone - 1] = dist;
                                eligibleAlts[schType - 1, zone - 1] = dist > 0;
                            } // end looping over zones
                        }   // end looping over school types


                        outputTourRow[outHhZonOffset] = startSegmentRow.Value;

                        
                        foreach (IList  currentRow in dataChunk)
                        {
                            int schZone = -1;

                            int hhId = currentRow.GetInt(hhIdOffset);
                            // A new household clears the reuse state, so its first eligible child
                            // always gets a fresh draw.
                            if (hhId != priorHhId)
                            {
                                schType1 = -1;
                                priorZone = -1;
                            }

                            int age = currentRow.GetInt(ageOffset);
                            // The age column is cast directly to AgeTypeEnum. Any value that does
                            // not match one of the four listed cases falls to ageGroup -1.
                            AgeTypeEnum ageType = (AgeTypeEnum)age;

                            switch (ageType)
                            {
                                case AgeTypeEnum.Elementary: ageGroup = 1; break;
                                case AgeTypeEnum.MiddleSchool: ageGroup = 2; break;
                                // Grade10 and PostSecondary both use school type 3, so the age
                                // groups line up with the three SCH types.
                                case AgeTypeEnum.Grade10: 
                                case AgeTypeEnum.PostSecondary: 
                                    ageGroup = 3; break;
                                default: ageGroup = -1; break;
                            }

                            // For ageGroup -1, no choice is made, and the record is written with
                            // schZoneId -1 and schType -1.
                            if (ageGroup != -1)
                            {
                                // Two consecutive elementary children of one household get the
                                // same zone; an elementary child followed by a middle-school child
                                // triggers a second draw.
                                if (ageGroup != schType1)
                                {

                                    bool hasDurableChanged = false;
                                    
                                    // Computed values are refreshed from the current child row
                                    // before the coefficient data references are read.
                                    computedVals.UpdateFromDataReference(household, currentRow);
                                    computedVals.ComputeColumns();
                                    
                                    // Durable ranges are copied from row 0 of each named table,
                                    // and the OR keeps track of whether any range changed. A null
                                    // table is skipped.
                                    foreach (string coefTableName in this.DurableValueMaps.Keys)
                                    {
                                        IDataReference coefTable = this.DataReferences[coefTableName];
                                        if (coefTable != null)
                                        {
                                            foreach (ArrayToArrayMap durableValueMap in this.DurableValueMaps[coefTableName])
                                            {
                                                hasDurableChanged |=
                                                    utils.CopyArrayRange(coefTable.AllData[0] as IList, this.durableValues, durableValueMap);
                                            }
                                        }
                                    }
                                    // Transient copies do not affect the recalculation flag.
                                    foreach (string coefTableName in this.TransientValueMaps.Keys)
                                    {
                                        IDataReference coefTable = this.DataReferences[coefTableName];
                                        if (coefTable != null)
                                        {
                                            foreach (ArrayToArrayMap transientValueMap in this.TransientValueMaps[coefTableName])
                                            {
                                                utils.CopyArrayRange(coefTable.AllData[0] as IList, this.transientValues, transientValueMap);
                                            }
                                        }
                                    }
                                 
                                    this.flag.NeedsRecalculation = hasDurableChanged;
                                        for (zone = 1; zone <this.alternatives.Length +1; zone++)
                                        {
                                        // Eligibility is taken from the row of the current age
                                        // group, so each school type can allow a different set of
                                        // zones.
                                        alternatives[zone-1].IsEligible = eligibleAlts[ageGroup-1, zone-1];
                                        }
                                        // The second argument is hhId + 7, so it depends only on
                                        // the household.
                                        IAlternative chosen = mnl.Choose(this.alternatives, (currentRow.GetInt(hhIdOffset)+7));  //want it to be haphazard, so need a new seed

                                        // The chosen alternative's intrinsic value is treated as a
                                        // 1-based zone. An intrinsic value of 4 with age group 2
                                        // writes the home zone's SCH2NUM4 value.
                                        schZone = schDists[ageGroup - 1, Convert.ToInt32(chosen.IntrinsicValue) - 1];

                                        priorZone = schZone;
                                    }
                                    else
                                    {
                                        schZone = priorZone;
                                    }
                            }


                            outputTourRow[outputHhZoneOffset] = hhId;
                            outputTourRow[outputZoneOffset] = currentRow.GetInt(idOffset);
                            outputTourRow[outputZonAltOffset] = schZone;
                            outputTourRow[outputSchTypeOffset] = ageGroup;
                            results.WriteRecord(outputTourRow);
                            // These values are updated only after writing, so the next record
                            // compares itself with this one.
                            schType1 = ageGroup;
                            priorHhId = hhId;


                        } // end looping over rows in data chunk
                    } // end looping over home zone groups
                } // end using results
            } // end using dataChunker
            return (0);
        }

        //********************* Prepare the alternative array***************************
        IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            // Alternative i takes intVals[i], altSpecificConsts[i] and coefficient row i, so those
            // arrays need at least intVals.Length entries.
            Utils.Utils utils = new Utils.Utils();

            object[] intVals = this.ModelComponentBase.altIntrinsicValues;

            IAlternative[] alternatives = new IAlternative[intVals.Length];
            for (int i = 0; i < intVals.Length; i++)
            {
                alternatives[i] = new Alternative(intVals[i], this.ModelComponentBase.altSpecificConsts[i],
                    durableValues, mutableValues,
                    this.ModelComponentBase.durableCoeffs[i], this.ModelComponentBase.transientCoeffs[i], durablesRecalcFlag);
            }
            return alternatives;
        }
    }
}
