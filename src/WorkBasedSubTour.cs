// This generate Work subtours.

using log4net;
using ModelFramework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Utils;
using ModelComponent.Extensions;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// For each row of the "Data" reference, runs a nested logit choice of a subtour pattern. It
    /// then writes one output tour row for every subtour in the chosen pattern to the "OutputTours"
    /// file.
    /// </summary>
    public class WorkBasedSubTour : ModelComponent, ISegmented 
    {
        /// <summary>
        /// Created in the constructor with the same Monte Carlo source, then used in Run both to
        /// build the nest structure and to make each choice.
        /// </summary>
        private NestedLogit nestLogit;
        public NestedLogit NestLogit
        {
            get { return nestLogit; } 
            set { nestLogit = value; }
        }

        /// <summary>
        /// Built in Run from the base component's nest list and the alternatives.
        /// </summary>
        private NestAlternative[] nestAlternatives;
        public NestAlternative[] NestAlternatives
        {
            get { return nestAlternatives; }
            set { nestAlternatives = value; }
        }

        /// <summary>
        /// Built once per Run. Segment updates change the coefficients of these alternatives row by
        /// row.
        /// </summary>
        private IAlternative[] alternatives;

        public SegmentDefinition[] SegmentDefinitions { get; set; }

        /// <summary>
        /// One flag instance is passed to every alternative and to each Choose call, and it is
        /// reset for every input row.
        /// </summary>
        private RecalculationFlag sharedRecalcFlagForDurables = new RecalculationFlag();

        /// <summary>
        /// Output tour ids for a person start at this base. For example, a person's first three
        /// subtours get ids 90, 91 and 92.
        /// </summary>
        private int tourBaseID = 90;
        /// <summary>
        /// Added to the row's random index when choosing, so the seed depends on person, tour and
        /// this fixed offset.
        /// </summary>
        private int RandomSeedDecouplerOffset = 27;

        /// <summary>
        /// Position i in the chosen pattern's count list maps to this purpose. A positive count
        /// past position 5 has no entry and throws KeyNotFoundException when its rows are written.
        /// </summary>
        private Dictionary<int, OutingPurposes> indexToTourPurpose = new Dictionary<int, OutingPurposes>
        {
            { 0, OutingPurposes.Meal },
            { 1, OutingPurposes.Shop },
            { 2, OutingPurposes.PersonalBusiness },
            { 3, OutingPurposes.SocialRecreation },
            { 4, OutingPurposes.Escort },
            { 5, OutingPurposes.Work }
        };

        /// <summary>
        /// Sets the Monte Carlo source and base component directly, then builds the nested logit
        /// with the same source.
        /// </summary>
        public WorkBasedSubTour(IMonteCarlo monteCarlo, ModelComponentBase modelcomponentbase)
        {
            this.MonteCarlo = monteCarlo;
            this.ModelComponentBase = modelcomponentbase;
            this.nestLogit = new NestedLogit(monteCarlo);
        }

        /// <summary>
        /// Checks for the "Data" and "Constants" keys. When either is missing, it logs and throws
        /// MissingDataReferenceException, so it either returns true or throws.
        /// </summary>
        public bool ReadyToRun()
        {
            Console.WriteLine("in WorkBasedSubTour.ReadyToRun()");

            // collect any missing requirements
            List<string> missingDataReferences = new List<string>();

            // required DataReferences
            if (!DataReferences.ContainsKey("Data"))
            {
                missingDataReferences.Add("Households");
            }
            if (!DataReferences.ContainsKey("Constants"))
            {
                missingDataReferences.Add("Constants");
            }
            if (missingDataReferences.Count > 0)
            {
                MissingDataReferenceException ex = new MissingDataReferenceException("WBST", missingDataReferences);
                log.Error(ex.Message);
                throw ex;
            }

            // looks OK
            return true;
        }

        /// <summary>
        /// Run has a fixed order. It loads constants into the value arrays, builds the alternatives
        /// and nests, and opens the output file. It then makes one choice per input row and writes
        /// the resulting subtours, and it returns 0 once the file is closed.
        /// </summary>
        public override int Run()
        {
            if (!ReadyToRun())
            {
                return -1;
            }

            // The `as` casts yield null if either reference is not a DbfDataReference.
            DbfDataReference householdReference = DataReferences["Data"] as DbfDataReference;
            DbfDataReference tourReference = DataReferences["OutputTours"] as DbfDataReference;

            // initialize
            Utils.Utils utils = new Utils.Utils();

            int col_tours_personId = tourReference.GetDataOffset("personId");
            int col_tours_persTourId = tourReference.GetDataOffset("persTourId");
            int col_tours_tourPurp = tourReference.GetDataOffset("tourPurp");
            int col_tours_hhId = tourReference.GetDataOffset("hhId");
            int col_tours_homeZoneId = tourReference.GetDataOffset("homeZoneId");
            int col_tours_origZoneId = tourReference.GetDataOffset("origZoneId");
            int col_tours_parentMode = tourReference.GetDataOffset("parentMode");
            int col_tours_parTourId = tourReference.GetDataOffset("parTourId");
            int col_tours_ptArrive = tourReference.GetDataOffset("ptArrive");
            int col_tours_ptDepart = tourReference.GetDataOffset("ptDepart");
            
            int col_tours_destZoneId = tourReference.GetDataOffset("origZoneId");


            int col_inds_personId = householdReference.GetDataOffset("persId");
            int col_inds_persTourId = householdReference.GetDataOffset("persTourId");
            int col_inds_hhId = householdReference.GetDataOffset("hhId");
            int col_inds_homeZoneId = householdReference.GetDataOffset("homeZoneId"); // assuming the same
            int col_inds_destZoneId = householdReference.GetDataOffset("destZoneId");
            int col_inds_mode = householdReference.GetDataOffset("PTMode");
            int col_inds_arrival = householdReference.GetDataOffset("tourArr");
            int col_inds_departure = householdReference.GetDataOffset("tourDep");

            // Vector lengths come from the first coefficient row. Durables start from
            // PrepareInitialValueVector, and transients start as zeros.
            int numDurables = ModelComponentBase.durableCoeffs[0].Length;
            double[] durableValues = utils.PrepareInitialValueVector(numDurables);
            int numTransients = ModelComponentBase.transientCoeffs[0].Length;
            double[] transientValues = new double[numTransients];

            // Each map list selects the coefficient map entries whose source matches the given
            // name.
            List<ArrayToArrayMap> transientMap = utils.GetVectorMap(ModelComponentBase.transientCoeffMap, householdReference.Name);
            List<ArrayToArrayMap> transientConstantMap = utils.GetVectorMap(ModelComponentBase.transientCoeffMap, "Constants");
            List<ArrayToArrayMap> durableConstantMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, "Constants");

            // Constants are copied once before the row loop, so they stay fixed for every row. The
            // per-row copy only writes positions mapped from the household reference.
            foreach (ArrayToArrayMap map in durableConstantMap)
            {
                utils.CopyToDoubleArray(DataReferences["Constants"].AllData[0] as IList, durableValues, map);
            }
            foreach (ArrayToArrayMap map in transientConstantMap)
            {
                utils.CopyToDoubleArray(DataReferences["Constants"].AllData[0] as IList, transientValues, map);
            }


            // Each alternative gets the same durableValues and transientValues arrays.
            alternatives = PrepareAlternativeClasses(durableValues, transientValues, sharedRecalcFlagForDurables);

            nestAlternatives = nestLogit.ConstructNestStructureFromNestNodes(ModelComponentBase.nestList, alternatives);

            // outrow is sized by this list and indexed by the offsets read above, so the column
            // order here must agree with those offsets.
            List<DbfDataReference.ColumnDefinition> outputColumns = GetOutputColumnSet(tourReference);
            int inputPersIdx = householdReference.GetDataOffset("persTourId"); // persons

            // The finally block closes the output file even if a row throws.
            try
            {
                tourReference.OpenFileForWriting(outputColumns);

                int inCount = 0;
                int outCount = 0;

                int lastPersonID = -1;
                int tourCtrForPerson = 0;


                foreach (Object inrow in householdReference)
                {
                    IList inputRow = inrow as IList;

                    double arrival = inputRow.GetDouble(col_inds_arrival);
                    double departure = inputRow.GetDouble(col_inds_departure);

                    // Rows whose arrival equals departure are skipped before counting, so they
                    // neither add to inCount nor produce tours.
                    if (arrival == departure) continue;

                    inCount++;

                    int personId = inputRow.GetInt(inputPersIdx);
                    int zoneId = inputRow.GetInt(col_inds_homeZoneId);

                    bool needsRecalc = false;
                    bool needsRecalcForDurables = false;

                    // Loop through all the segmentations in the segmentDefinition array.
                    // For each segment, update its current coefficient values to the values
                    // corresponding to the current row and also update the coefficient values
                    // of the alternatives corresponding to the current row
                    for (int index = 0; index < SegmentDefinitions.Length; ++index)
                    {
                        SegmentDefinition segDef = SegmentDefinitions[index];
                        int currentGroup = System.Convert.ToInt32(inputRow[segDef.Offset]);
                        // Alternatives are only visited when the segment reports a change for this
                        // row's group value. Any alternative update marks durables for
                        // recalculation.
                        if (segDef.UpdateCurrentCoefficients(currentGroup))
                        {
                            for (int alt = 0; alt < alternatives.Length; alt++)
                            {
                                IAlternative alternative = alternatives[alt];
                                if (segDef.UpdateCoefficientsForAlternative(alternative, alt))
                                {
                                    needsRecalcForDurables = true;
                                }
                            }
                        }
                    }

                    // The flag is true exactly when some alternative's coefficients changed for
                    // this row.
                    sharedRecalcFlagForDurables.NeedsRecalculation = (needsRecalc ? true : needsRecalcForDurables);



                    // Per-row transient inputs overwrite only the positions mapped from the
                    // household reference.
                    foreach (ArrayToArrayMap map in transientMap)
                    {
                        utils.CopyToDoubleArray(inputRow, transientValues, map);
                    }

                    // Choose returns one alternative from the nest structure, using the shared
                    // recalculation flag and the row-derived seed.
                    IAlternative chosenAlternative = nestLogit.Choose(nestAlternatives, sharedRecalcFlagForDurables, inputRow.GetRandomIndex(col_inds_personId, col_inds_persTourId) + this.RandomSeedDecouplerOffset);

                    Int32 chosenAlternativeIntrinsicValue = Convert.ToInt32(chosenAlternative.IntrinsicValue);

                    // Convert the chosen alternative id (int representation) to the corresponding entry in the TourGenerationEnum class.
                    // From this enum, get the string.
                    // Parse this string to get the associated sub tour constellation
                    TourGenerationEnum chosenTourPurposeAsEnum = (TourGenerationEnum)chosenAlternativeIntrinsicValue;

                    // The pattern yields one count per purpose position. Each count is parsed from
                    // its string form, so a non-numeric item throws FormatException.
                    IEnumerable subTourCntEnumerable = chosenTourPurposeAsEnum.GetSubTourArray();
                    List<int> subTourCnt = new List<int>();
                    
                    foreach (var item in subTourCntEnumerable)
                    {
                        subTourCnt.Add(Convert.ToInt32(item.ToString()));
                    }
                    
                    int totalSubTours = subTourCnt.Sum();

                    // Keep track of tour id for a person - store the current id in the output file.
                    int pIdx = (int)inputRow[col_inds_personId];
                    // The counter resets when the person id changes. Rows for one person must
                    // therefore be adjacent for that person's ids to run on without repeats.
                    if (lastPersonID != pIdx)
                    {
                        tourCtrForPerson = 0;
                        lastPersonID = pIdx;
                    }

                    // For example, counts [1, 0, 2] write one row for position 0 and two for
                    // position 2, with ids 90, 91 and 92 for a person's first input row.
                    for (int index = 0; index < subTourCnt.Count; ++index)
                    {
                        for (int toursPerPurpose = 0; toursPerPurpose < subTourCnt[index]; ++toursPerPurpose)
                        {
                            object[] outrow = new object[outputColumns.Count];

                            outrow[col_tours_personId] = inputRow.GetInt(col_inds_personId);
                            outrow[col_tours_persTourId] = this.tourBaseID + tourCtrForPerson;
                            // The purpose written is 512 plus the enum value of the purpose at
                            // this position.
                            outrow[col_tours_tourPurp] = 512 + (int)indexToTourPurpose[index];
                            outrow[col_tours_hhId] = inputRow.GetInt(col_inds_hhId);
                            outrow[col_tours_homeZoneId] = inputRow.GetInt(col_inds_homeZoneId);
                            outrow[col_tours_destZoneId] = inputRow.GetInt(col_inds_destZoneId); // Dest zone from work becomes work zone
                            outrow[col_tours_parentMode] = inputRow.GetInt(col_inds_mode);
                            outrow[col_tours_parTourId] = inputRow.GetInt(col_inds_persTourId);
                            // Each subtour copies the parent tour's arrival and departure periods
                            // unchanged.
                            outrow[col_tours_ptArrive] = inputRow.GetDouble(col_inds_arrival);
                            outrow[col_tours_ptDepart] = inputRow.GetDouble(col_inds_departure);

                            tourReference.WriteRecord(outrow);
                            tourCtrForPerson++;
                            
                            outCount++;
                        }
                    }

                }
                
                // The counts cover only rows that passed the arrival/departure check and every
                // tour row that was written.
                Console.WriteLine(string.Format("Created {0} tours out of {1}", outCount, inCount));
            }
            finally
            {
                tourReference.CloseFile();
            }
            return 0;
        }

        /// <summary>
        /// Defines the ten numeric output columns. The arguments after the type give width and
        /// decimal places, so ptArrive and ptDepart hold four characters with one decimal.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference output)
        {
            return new List<DbfDataReference.ColumnDefinition>
            {
                new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0),
                new DbfDataReference.ColumnDefinition("persTourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0),
                new DbfDataReference.ColumnDefinition("tourPurp", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0),
                new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0),
                new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0),
                new DbfDataReference.ColumnDefinition("origZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0),
                new DbfDataReference.ColumnDefinition("parentMode", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0),
                new DbfDataReference.ColumnDefinition("parTourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0),
                new DbfDataReference.ColumnDefinition("ptArrive", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1),
                new DbfDataReference.ColumnDefinition("ptDepart", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1)
            };
        }

        /// <summary>
        /// Creates one alternative per intrinsic value. A single durable coefficient row is shared
        /// by all of them, otherwise each index takes its own row. Transient coefficients and
        /// constants are always taken per index.
        /// </summary>
        private IAlternative[] PrepareAlternativeClasses(double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag)
        {
            var intrinsicValues = ModelComponentBase.altIntrinsicValues;
            IAlternative[] alternatives = new IAlternative[intrinsicValues.Length];
            for (int index = 0; index < intrinsicValues.Length; index++)
            {
                var durCoeff = ModelComponentBase.durableCoeffs.Length == 1 ? ModelComponentBase.durableCoeffs[0] : ModelComponentBase.durableCoeffs[index];
                alternatives[index] = new Alternative(intrinsicValues[index],
                    ModelComponentBase.altSpecificConsts[index], durableValues,
                    mutableValues,
                    durCoeff,
                    ModelComponentBase.transientCoeffs[index],
                    durablesRecalcFlag);
            }
            return alternatives;
        }

        /// <summary>
        /// One logger is shared by all instances and named after the declaring type.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
