/*
 * Generates fully joint tours for households, zone by zone. For each household with at least two
 * persons on active daily activity patterns, a generation submodel picks how many meal, shopping,
 * personal-business and social-recreation joint tours the household makes. Per-person
 * participation submodels, selected by person type and by nonmandatory versus other pattern, then
 * decide who joins each tour. Run maps column offsets, copies source rows into the in-memory rows
 * of the submodels, and points every participation submodel at one shared set of rows, so each
 * value written for the current person is what the next submodel run reads.
 * RunParticipationSubModels repeats the whole household's assignment until every tour has at least
 * two members or the retry limit is reached. Results go to three DBF outputs: a tour table, a
 * person-to-tour link table, and a per-household summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;
using ModelComponent.Extensions;
using System.Collections;

namespace ModelComponent
{
    /// <summary>
    /// Column offsets are instance fields that start at -1 and are filled by the Map* and
    /// Get*ColumnDefs methods during Run. Every other method indexes rows with them, so none may be
    /// called before Run has done that mapping.
    /// </summary>
    public class FullyJointTour : MultiModelComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Helper used to copy mapped columns from a source row into the shared participation rows;
        /// one instance is reused for every copy.
        /// </summary>
        Utils.Utils utils;
        /// <summary>
        /// Read from the required FirstAssignedTourId parameter in Run. GenerateOutputData casts it
        /// to int, which throws if Run has not set it, and each household's tours are numbered from
        /// this value.
        /// </summary>
        int? FIRST_ASSIGNED_TOUR_ID_FROM_CONFIG = null;

        /// <summary>
        /// Indexed by person type value (0 to 8), it gives the rank used to order a household's
        /// active persons before both submodels run. Types 4 and 5 rank 2 and 3, so they are placed
        /// before types 2 and 3 (ranks 4 and 5); every other type keeps its own value. A person
        /// type outside 0 to 8 would index past the array.
        /// </summary>
        int[] mapPersonTypeToParticipationSortOrder = { 0, 1, 4, 5, 2, 3, 6, 7, 8 };

        /*
         * Form: (base|modeled)_(tablename)_(datayearfield)
         * */
        //HouseholdBaseData
        private int col_hhBase_hhid = -1;
        /// <summary>
        /// Household base offsets, -1 until MapHHColumns runs; the hhid offset is also handed to
        /// the household utility that groups households by zone.
        /// </summary>
        private int col_hhBase_hhinc5s = -1;
        private int col_hhBase_hchild1 = -1;
        private int col_hhBase_hchild3 = -1;
        private int col_hhBase_numworkers = -1;
        //HouseholdModeledData
        private int col_hhModeled_nCars = -1;

        //PersonBaseData
        private int col_personBase_hhId = -1;
        /// <summary>
        /// Person base offsets; hhinc5s and hhId also form the key the person comparer is
        /// initialized with, and ptype2 is read from the column named ptypeDAP.
        /// </summary>
        private int col_personBase_hhinc5s = -1;
        private int col_personBase_personId = -1;
        private int col_personBase_ptype2 = -1;
        private int col_personBase_gender = -1;

        //PersonModeledData
        private int col_personModeled_personId = -1;
        /// <summary>
        /// Person modeled offsets; the three slot columns are converted to unsigned 64-bit values
        /// and become the person's used, arrival and departure slots.
        /// </summary>
        private int col_personModeled_dapId = -1;
        private int col_personModeled_slotsArriv = -1;
        private int col_personModeled_slotsDeprt = -1;
        private int col_personModeled_slotsUsed = -1;

        //Participation ModelResults
        private int col_modelResults_nOtherChild1Candidates = -1;
        /// <summary>
        /// Offsets into the ModelResults row shared by all participation submodels;
        /// UpdateParticipationModelResults writes them before and after each person's choice.
        /// </summary>
        private int col_modelResults_nChild1_onTour = -1;
        private int col_modelResults_xChild1_onTour = -1;
        private int col_modelResults_nNWA_onTour = -1;
        private int col_modelResults_nSen_onTour = -1;
        private int col_modelResults_nChild2_onTour = -1;
        private int col_modelResults_nChild3_onTour = -1;
        private int col_modelResults_nPTW_onTour = -1;
        private int col_modelResults_nFTW_onTour = -1;
        private int col_modelResults_nStud_onTour = -1;
        private int col_modelResults_xChild1_NoAdultsOnTour = -1;
        private int col_modelResults_nAdultsLeft_xChild1_NoAdultsOnTour = -1;
        private int col_modelResults_OnlyNonMandOnTour = -1;
        private int col_modelResults_OnlyMandOnTour = -1;
        private int col_modelResults_jointTourSizeRatio = -1;
        private int col_modelResults_logMaxTimeAssumingParticipating = -1;
        private int col_modelResults_logTimeWindowReductionAssumingParticipating = -1;
        private int col_modelResults_xChild23_NoAdultsOnTour = -1;
        private int col_modelResults_nAdultsLeft_xChild23_NoAdultsOnTour = -1;
        private int col_modelResults_xAdults_NoChildOnTour = -1;

        //OutputTours (tableName = outputTours)
        private int col_outputTours_person1Id = -1;
        /// <summary>
        /// Output tour offsets are assigned in the order columns are added in
        /// GetTourOutputColumnDefs, so reordering there shifts them too.
        /// </summary>
        private int col_outputTours_tourId = -1;
        private int col_outputTours_tourPurp = -1;
        private int col_outputTours_hhId = -1;
        private int col_outputTours_homeZoneId = -1;
        private int col_outputTours_nAdults = -1;
        private int col_outputTours_nChildren = -1;
        private int col_outputTours_xFtwInTour = -1;
        private int col_outputTours_TourGen = -1;
        private int col_outputTours_hhSize = -1;
        private int col_outputTours_partySize = -1;
        private int col_outputTours_nMndHh = -1;
        private int col_outputTours_nMndOnTour = -1;

        //OutputLinkTable (tableName = outputLinkTable)
        private int col_outputLinkTable_persTourId = -1;
        /// <summary>
        /// Person-tour link offsets, looked up by column name in GetPersonTourOutputColumnDefs.
        /// </summary>
        private int col_outputLinkTable_tourId = -1;
        private int col_outputLinkTable_personId = -1;
        private int col_outputLinkTable_homeZoneId = -1;
        private int col_outputLinkTable_ptype2 = -1;
        private int col_outputLinkTable_female = -1;
        private int col_outputLinkTable_xC123_SAH = -1;

        //Output Summary By HH (tableName = outputSummaryByHh)
        private int col_outputSummaryByHh_hhId = -1;
        /// <summary>
        /// Household summary offsets, looked up by column name in GetOutputSummaryByHhColumnDefs.
        /// </summary>
        private int col_outputSummaryByHh_hhinc5s = -1;
        private int col_outputSummaryByHh_nFjToursHh = -1;
        private int col_outputSummaryByHh_nMndHh = -1;
        private int col_outputSummaryByHh_nNmdHh = -1;
        private int col_outputSummaryByHh_nInactiveHh = -1;
        private int col_outputSummaryByHh_nFjHhMixed = -1;
        private int col_outputSummaryByHh_nFjHhMnd = -1;
        private int col_outputSummaryByHh_nFjHhNmd = -1;
        private int col_outputSummaryByHh_isEligible = -1;

        /*
         Participation Derived Values
         */
        private int col_participation_derivedValues_noCarsInHh = -1;
        /// <summary>
        /// Offsets into the shared DerivedValues row. The car flags are set once per household and
        /// the gender and pattern flags once per person in RunParticipationSubModels.
        /// </summary>
        private int col_participation_derivedValues_twoMand = -1;
        private int col_participation_derivedValues_workWStops = -1;
        private int col_participation_derivedValues_female = -1;
        private int col_participation_derivedValues_wkGTcarGt0 = -1;
        private int col_participation_derivedValues_male = -1;

        /// <summary>
        ///  Constructor.
        /// </summary>
        ///    
        /// <param name="monteCarlo"> MonteCarlo</param>
        /// <param name="mmcBase"> MultiModelComponentBase</param>
       public FullyJointTour(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase)
        {
            utils = new Utils.Utils();
        }

                  
        /// <summary>
        /// Runs the whole component and returns 0. Households missing modeled data, and households
        /// whose participation never succeeds, are counted and printed to the console rather than
        /// stopping the run.
        /// </summary>
        public override int Run()
        {
            // Number of whole-household attempts RunParticipationSubModels makes. The parameter
            // overrides the default of 4, and a value of 0 or less makes every participation call
            // return null.
            int numberOfRetriesForParticipationSubmodel = 4;
            if (Parameters.ContainsKey("NumberOfRetriesForParticipationSubmodel"))
            {
                numberOfRetriesForParticipationSubmodel = Convert.ToInt32(Parameters["NumberOfRetriesForParticipationSubmodel"].ToString());
            }
            // FirstAssignedTourId is required; without it the run stops with an exception before
            // any output file is opened.
            if (!Parameters.ContainsKey("FirstAssignedTourId")) { throw new ModelFrameworkException(ModelFrameworkException.Subtype.IncorrectValueTypeFromConfigurationFile, "Parameter 'FirstAssignedTourId' was not found"); }
                FIRST_ASSIGNED_TOUR_ID_FROM_CONFIG = Convert.ToInt32(Parameters["FirstAssignedTourId"].ToString());

            // Get Data References
            DbfDataReference householdBaseDataRef = DataReferences["HouseholdBaseData"] as DbfDataReference;
            // The as casts give null when a configured reference is of another type, and later
            // calls on it would then throw.
            DbfDataReference personBaseDataRef = DataReferences["PersonBaseData"] as DbfDataReference;
            DbfDataReference householdModeledDataRef = DataReferences["HouseholdModeledData"] as DbfDataReference;
            DbfDataReference personModeledDataRef = DataReferences["PersonModeledData"] as DbfDataReference;
            DbfDataReference outputTours = DataReferences["OutputTours"] as DbfDataReference;
            DbfDataReference outputPersonToursLinkTable = DataReferences["OutputPersonTourLinkTable"] as DbfDataReference;
            DbfDataReference outputSummaryByHh = DataReferences["OutputFJToursByHh"] as DbfDataReference;
            IDataReference zonesDataReference = DataReferences["Zones"];

            // Column offsets must be mapped before the utilities and the main loop below, which
            // index rows with them.
            MapHHColumns(householdBaseDataRef, householdModeledDataRef);
            MapPersonColumns(personBaseDataRef, personModeledDataRef);

            //  FIND GENERATION SUBMODEL
            FullyJointTourSubmodelGeneration tourGenerationChoiceModel = ModelComponents["FullyJointTourGeneration"] as FullyJointTourSubmodelGeneration;
            ((ISubmodel)tourGenerationChoiceModel).PrepareModel();

            /*  Utilities to assist in determining joint tour eligibility */
            HouseholdDataUtility hhDataUtility = new HouseholdDataUtility(householdBaseDataRef, personBaseDataRef, col_hhBase_hhid, personBaseDataRef.GetDataOffset("hhid"), householdBaseDataRef.GetDataOffset("hhzon"), personBaseDataRef.GetDataOffset("hhzon"));
            // The person lookup key is income group plus household id, which is why
            // GetPersonsForHousehold is later called with both values.
            hhDataUtility.InitializeComparer(col_personBase_hhinc5s, col_personBase_hhId);
            // A second utility over the modeled tables, keyed on homeZoneId, finds modeled
            // households and persons by zone and household id.
            HouseholdDataUtility hhModeledDataUtility = new HouseholdDataUtility(householdModeledDataRef, personModeledDataRef, householdModeledDataRef.GetDataOffset("hhid"), personModeledDataRef.GetDataOffset("hhid"), householdModeledDataRef.GetDataOffset("homeZoneId"), personModeledDataRef.GetDataOffset("homeZoneId"));

            //Pass data from the real data reference to the submodel's data references as ample memory data
            //MAP HS base to Submodel generation base:
            IDataReference dstdataref = tourGenerationChoiceModel.DataReferences["HouseholdBaseData"];
            // Each map gives, for every destination column, the source column it is filled from.
            // These maps are reused by every later CopyMappedDataFromSource call for the
            // generation submodel.
            int?[] destColOfHouseholdBase = dstdataref.MapDestinationColumnsFromSource(householdBaseDataRef);
            MemoryDataReference<int> pbDataRef = tourGenerationChoiceModel.DataReferences["PersonBaseData"] as MemoryDataReference<int>;
            pbDataRef.AllocateDataRows(2); // 2, because 2 persons are needed to get the generation.
            int?[] destColOfPersonBase = pbDataRef.MapDestinationColumnsFromSource(personBaseDataRef);
            //MAP Zones
            IDataReference zonesDstDataRef = tourGenerationChoiceModel.DataReferences["Zones"];
            int?[] destColOfZones = zonesDstDataRef.MapDestinationColumnsFromSource(zonesDataReference);
            //MAP HS modeled to submodel generation modeled
            IDataReference hhModeledDstDataRef = tourGenerationChoiceModel.DataReferences["HouseholdModeledData"];
            int?[] destColOfHouseholdModeled = hhModeledDstDataRef.MapDestinationColumnsFromSource(householdModeledDataRef);
            MemoryDataReference<double> pmDataRef = tourGenerationChoiceModel.DataReferences["PersonModeledData"] as MemoryDataReference<double>;
            pmDataRef.AllocateDataRows(2); //Two because generation calcs need all members of joint tour yet do not matter.  Without this line, results in an exception from computing.
            int?[] destColOfPersonModeled = pmDataRef.MapDestinationColumnsFromSource(personModeledDataRef);

            //Map data refs for participation
            FullyJointTourSubmodelParticipation[,] participationSubmodels = MapParticipationModelComponentsByPersonTypeAndDAPType(ModelComponents);
            // Submodel [1,0] owns the shared rows: its references get one allocated row each, and
            // the loop below points every other participation submodel at the same arrays. A
            // configuration with no submodel at that index would throw here.
            MemoryDataReference<int> participationHouseholdBaseDataRef = participationSubmodels[1, 0].DataReferences["HouseholdBaseData"] as MemoryDataReference<int>;
            int?[] participationHhBaseDataMap = participationHouseholdBaseDataRef.MapDestinationColumnsFromSource(householdBaseDataRef);
            participationHouseholdBaseDataRef.AllocateDataRows(1);
            // The row array is kept so RunParticipationSubModels can write into it directly.
            // Because all participation submodels share the Data arrays, those writes are seen by
            // whichever one runs next.
            int[] participationHouseholdBaseDataRow = participationHouseholdBaseDataRef.Data[0];

            MemoryDataReference<int> participationPersonBaseDataRef = participationSubmodels[1, 0].DataReferences["PersonBaseData"] as MemoryDataReference<int>;
            int?[] participationPsnBaseDataMap = participationPersonBaseDataRef.MapDestinationColumnsFromSource(personBaseDataRef);
            participationPersonBaseDataRef.AllocateDataRows(1);
            int[] participationPersonBaseDataRow = participationPersonBaseDataRef.Data[0];

            MemoryDataReference<int> participationHouseholdModeledDataRef = participationSubmodels[1, 0].DataReferences["HouseholdModeledData"] as MemoryDataReference<int>;
            int?[] participationHhModeledDataMap = participationHouseholdModeledDataRef.MapDestinationColumnsFromSource(householdModeledDataRef);
            participationHouseholdModeledDataRef.AllocateDataRows(1);
            int[] participationHouseholdModeledDataRow = participationHouseholdModeledDataRef.Data[0];

            MemoryDataReference<double> participationPersonModeledDataRef = participationSubmodels[1, 0].DataReferences["PersonModeledData"] as MemoryDataReference<double>;
            int?[] participationPsnModeledDataMap = participationPersonModeledDataRef.MapDestinationColumnsFromSource(personModeledDataRef);
            participationPersonModeledDataRef.AllocateDataRows(1);
            double[] participationPsnModeledDataRow = participationPersonModeledDataRef.Data[0];

            MemoryDataReference<int> participationDerivedValuesRef = participationSubmodels[1, 0].DataReferences["DerivedValues"] as MemoryDataReference<int>;
            participationDerivedValuesRef.AllocateDataRows(1);
            int[] participationDerivedValuesRow = participationDerivedValuesRef.Data[0];
            // DerivedValues are computed in code rather than copied from a source table, so they
            // get no column map; only their offsets are looked up.
            MapParticipationSubmodelsDerivedValueColumns(participationDerivedValuesRef);

            // Map ModelResults
            MemoryDataReference<double> participationModelResultsRef = participationSubmodels[1, 0].DataReferences["ModelResults"] as MemoryDataReference<double>;
            // Offsets are taken before the single row is allocated; the row is then cleared and
            // rewritten per tour in RunParticipationSubModels.
            MapModelResultsColumns(participationModelResultsRef);
            participationModelResultsRef.AllocateDataRows(1);
            double[] participationModelResultsRow = participationModelResultsRef.Data[0];

            // Slots for person type and pattern combinations with no configured submodel are null
            // and are skipped.
            foreach (FullyJointTourSubmodelParticipation s in participationSubmodels)
            {
                if (s != null)
                {
                    // PrepareModel runs before the Data arrays are replaced, so the shared arrays
                    // from [1,0] are the ones in place whenever a submodel later runs.
                    s.PrepareModel();

                    //Pass HouseholdBaseData into each participation model:
                    (s.DataReferences["HouseholdBaseData"] as MemoryDataReference<int>).Data = (participationSubmodels[1, 0].DataReferences["HouseholdBaseData"] as MemoryDataReference<int>).Data;
                    (s.DataReferences["PersonBaseData"] as MemoryDataReference<int>).Data = (participationSubmodels[1, 0].DataReferences["PersonBaseData"] as MemoryDataReference<int>).Data;
                    (s.DataReferences["HouseholdModeledData"] as MemoryDataReference<int>).Data = (participationSubmodels[1, 0].DataReferences["HouseholdModeledData"] as MemoryDataReference<int>).Data;
                    (s.DataReferences["PersonModeledData"] as MemoryDataReference<double>).Data = (participationSubmodels[1, 0].DataReferences["PersonModeledData"] as MemoryDataReference<double>).Data;
                    (s.DataReferences["DerivedValues"] as MemoryDataReference<int>).Data = (participationSubmodels[1, 0].DataReferences["DerivedValues"] as MemoryDataReference<int>).Data;
                    (s.DataReferences["ModelResults"] as MemoryDataReference<double>).Data = (participationSubmodels[1, 0].DataReferences["ModelResults"] as MemoryDataReference<double>).Data;
                }
            }
                
            int hhId;

            int? zoneId = null;

            // Reported after the loop; cntFailures counts households whose participation attempts
            // all failed.
            int cntFailures = 0;
            int cntSkippedMissingHhModeledData = 0;
            int cntSkippedMissingPersonModeledData = 0;

            // Filled by GetHouseholdDataForNextZone with the base household rows of one zone at a
            // time. The outputs opened below get their column definitions from methods that also
            // set the output offset fields, and this happens before any record is written. The
            // using blocks close the outputs and dispose the utilities when the loop ends or
            // throws.
            List<IList> householdsInZone = null;

            // MAIN LOOP OVER ALL HOUSEHOLDS IN ZONES
            using (outputTours.OpenFileForWriting(GetTourOutputColumnDefs(outputTours)))
            using (outputPersonToursLinkTable.OpenFileForWriting(GetPersonTourOutputColumnDefs(outputPersonToursLinkTable)))
            using(hhDataUtility)
            using (hhModeledDataUtility)
            using (outputSummaryByHh.OpenFileForWriting(GetOutputSummaryByHhColumnDefs(outputSummaryByHh)))
            {
                // zoneId comes back set to the zone whose households were just loaded, and the
                // loop ends when the utility returns false.
                while (hhDataUtility.GetHouseholdDataForNextZone(ref householdsInZone, ref zoneId))
                {
                    // Zone ids are used as 1-based row numbers into the zone table; for example,
                    // zone 5 reads row 4. The zone row is copied once per zone into row 0 of the
                    // generation submodel's Zones.
                    IList zone = zonesDataReference.AllData[(int)zoneId - 1] as IList;
                    zonesDstDataRef.CopyMappedDataFromSource(0, destColOfZones, zone);

                    foreach (IList householdBase in householdsInZone)
                    {
                        hhId = Convert.ToInt32(householdBase[col_hhBase_hhid]);
                        int hinc5 = householdBase.GetInt(col_hhBase_hhinc5s);

                        // The generation submodel has a single household row, overwritten for each
                        // household.
                        dstdataref.CopyMappedDataFromSource(0, destColOfHouseholdBase, householdBase);

                        // A household missing from the modeled table is skipped and gets no
                        // summary row.
                        IList householdModeled = hhModeledDataUtility.GetHouseholdData(zoneId.Value, hhId);
                        if (householdModeled == null)
                        {
                            log.DebugFormat("Found no modeled household data for hhId {0}; skipping household", hhId);
                            cntSkippedMissingHhModeledData++;
                            continue;
                        }
                        hhModeledDstDataRef.CopyMappedDataFromSource(0, destColOfHouseholdModeled, householdModeled);

                        // Base persons are looked up by income group and id, matching the comparer
                        // set by InitializeComparer.
                        List<IList> personsInHhBase = hhDataUtility.GetPersonsForHousehold(hinc5, hhId);
                        List<IList> personsInHhModeled = hhModeledDataUtility.GetPersonsForHousehold(hhId);
                        if (personsInHhModeled.Count == 0)
                        {
                            log.DebugFormat("Found no modeled person data for hhId {0}; skipping household", hhId);
                            cntSkippedMissingPersonModeledData++;
                            continue;
                        }

                        /* At this point, we can expect to process households for joint tour generation.  The vast majority of households will involve skipping this logic and simply moving on to making indivdual tours. */
                        int numberInHhInActivePatterns = NumberInHouseholdEligibleForJointTourGeneration(personsInHhModeled);
                        // Fewer than two active persons means no joint tour is possible. The
                        // summary row is still written, with isEligible 0.
                        if (numberInHhInActivePatterns < 2)
                        {
                            // no joint tour generation, "household is not eligible", but we need summary table from the hh, so we have to generate now.
                            GenerateHouseholdSummaryData(null, personsInHhBase, personsInHhModeled, outputSummaryByHh, false);
                            continue;
                        }

                        // The generation submodel's person rows are resized only when the count
                        // changes. Either way, every row from 0 to numberInHhInActivePatterns-1 is
                        // overwritten below, so no person from the previous household remains.
                        if (pbDataRef.Data.GetLength(0) != numberInHhInActivePatterns)
                        {
                            pbDataRef.AllocateDataRows(numberInHhInActivePatterns);
                            pmDataRef.AllocateDataRows(numberInHhInActivePatterns);
                        }

                        /*  Only IN household persons with IN DAPs are sorted.
                         */
                        List<Pair<IList, IList>> personsInHhModeledSorted = SortPersonBaseAndModeledDataSimultaneouslyByParticipationSortOrder(personsInHhBase, personsInHhModeled, mapPersonTypeToParticipationSortOrder);

                        // The pairs are split into two parallel lists with the same order, so
                        // index i refers to the same person in both.
                        List<IList> personsInHhBaseSorted = new List<IList>();
                        List<IList> personsInHhModeledSortedList = new List<IList>();
                        foreach (Pair<IList, IList> p in personsInHhModeledSorted)
                        {
                            personsInHhBaseSorted.Add(p.A);
                            personsInHhModeledSortedList.Add(p.B);
                        }

                        // Adults and Child1 persons are counted among the active persons only, and
                        // both counts are passed to the participation step.
                        int nAdults = 0;
                        int nChildrenCapableofActingAsAdults = 0;
                        for (int personIdx = 0; personIdx < numberInHhInActivePatterns; personIdx++)
                        {
                            pbDataRef.CopyMappedDataFromSource(personIdx, destColOfPersonBase, personsInHhBaseSorted[personIdx]);
                            PersonType ptype = (PersonType)personsInHhBaseSorted[personIdx][col_personBase_ptype2];
                            if (ptype.IsAdult())
                            {
                                nAdults++;
                            }
                            else if (ptype == PersonType.Child1)
                            {
                                nChildrenCapableofActingAsAdults++;
                            }
                            pmDataRef.CopyMappedDataFromSource(personIdx, destColOfPersonModeled, personsInHhModeledSortedList[personIdx]);
                        }

                        //  get generation
                        tourGenerationChoiceModel.Run();
                        var modelResults = ((ISubmodel)tourGenerationChoiceModel).Choice;
                        TourGenerationEnum chosenTourGeneration = (TourGenerationEnum)Convert.ToInt32(modelResults);
                        int[] toursByType = chosenTourGeneration.GetSubTourArray();
                        NToursByType ntours = new NToursByType(toursByType);

                        // A generation with no tours still counts as eligible, so the summary is
                        // written with isEligible 1 and zero tours.
                        if (ntours.totalTours == 0)
                        {
                            GenerateHouseholdSummaryData(null, personsInHhBase, personsInHhModeled, outputSummaryByHh, true);
                            continue;
                        }

                        // The counts are expanded into one purpose per tour in a fixed order, and
                        // participation runs once per entry.
                        List<OutingPurposes> tourPurposesForHh = ntours.GetTourList();

                        // Run participation submodels.  For now, we will only rerun the participation submodels (number of attempts) times if we cannot find 2 people who participate.
                        List<Pair<OutingPurposes, List<IList>>> toursWithParticipants = RunParticipationSubModels(numberOfRetriesForParticipationSubmodel, tourPurposesForHh, nAdults, nChildrenCapableofActingAsAdults, personsInHhBaseSorted, personsInHhModeledSortedList, participationHouseholdBaseDataRow, participationHouseholdModeledDataRow, participationHhBaseDataMap, participationHhModeledDataMap, householdBase, householdModeled, participationPersonBaseDataRow, participationPsnModeledDataRow, participationPsnBaseDataMap, participationPsnModeledDataMap, participationModelResultsRow, participationDerivedValuesRow, participationSubmodels);

                        // All attempts failed, so the household gets neither tours nor a summary
                        // row.
                        if (toursWithParticipants == null)
                        {
                            cntFailures++;
                            continue;
                        }

                        // With joint tours, there are a number of outputs to generate.
                        GenerateOutputData(toursWithParticipants, outputTours, personsInHhModeledSorted, outputPersonToursLinkTable, hhId, (int)zoneId, modelResults, personsInHhBase, personsInHhModeled);

                        // The summary classifies each written tour as all-mandatory,
                        // all-nonmandatory or mixed by its members' patterns.
                        GenerateHouseholdSummaryData(toursWithParticipants, personsInHhBase, personsInHhModeled, outputSummaryByHh, true);

                    } // for each household in this zone

                }// while hhs to process

            }// using

            // Counts are printed only after every zone has been processed.
            Console.WriteLine("Number of times that generated tours could not be assigned in a household= {0}", cntFailures);
            Console.WriteLine("Number of households skipped due to missing modeled data = {0}", cntSkippedMissingHhModeledData);
            Console.WriteLine("Number of households skipped due to missing person modeled data = {0}", cntSkippedMissingPersonModeledData);

            return 0;
        } // run


        // Produces the summary table without joint tour details.
        private void GenerateHouseholdSummaryData(List<Pair<OutingPurposes, List<IList>>> toursWithParticipants, List<IList> activePersonsInHhBase, List<IList> activePersonsInHhModeled, DbfDataReference outputSummaryByHh, bool hhIsEligible)
        {
            // Counts the household's modeled persons by pattern class and the tours by the make-up
            // of their members, then writes one summary row. toursWithParticipants is null for
            // households with no tours, which gives nFjToursHh 0 and zero tour counts. The
            // household id and income are read from the first base person, so that list must not
            // be empty.
            int nMndHh = 0;
            int nNmdHh = 0;
            int nInactiveHh = 0;
            int nFjHhMixed = 0;
            int nFjHhMnd = 0;
            int nFjHhNmd = 0;
            //assumption is activePersonsInHhBase.Count = toursWithParticipants.Sum(t => t.B.Count)

            Dictionary<int, bool> personIdIsMandatory = new Dictionary<int,bool>();
            // Only persons with mandatory or nonmandatory patterns enter the dictionary, and a
            // duplicate person id would make Add throw.
            foreach (IList ipm in activePersonsInHhModeled)
            {
                int pid = ipm.GetInt(col_personModeled_personId);
                DailyActivityPatternEnum dap = (DailyActivityPatternEnum)ipm[col_personModeled_dapId];
                if (dap.IsMandatoryPattern())
                {
                    personIdIsMandatory.Add(pid, true);
                    nMndHh++;
                }
                else if (dap.IsNonmandatoryPattern())
                {
                    personIdIsMandatory.Add(pid, false);
                    nNmdHh++;
                }
                else
                {
                    // Any other pattern counts as inactive; this loop covers all modeled persons,
                    // not just the active ones.
                    nInactiveHh++;
                }
            }

            // A fresh row is made per call, so no value carries over from the previous household.
            object[] row = new object[outputSummaryByHh.GetRowLength()];
            row[col_outputSummaryByHh_nFjToursHh] = 0;
            if (toursWithParticipants != null)
            {
                row[col_outputSummaryByHh_nFjToursHh] = toursWithParticipants.Count;
                foreach (Pair<OutingPurposes, List<IList>> tour in toursWithParticipants)
                {
                    int tourMndCnt = 0;
                    int tourNmdCnt = 0;
                    // Party members are base rows, so the id comes from the base column and must
                    // be present in the dictionary built above.
                    foreach (IList personInHh in tour.B)
                    {
                        int pid = personInHh.GetInt(col_personBase_personId);
                        bool isMandatory = personIdIsMandatory[pid];
                        if (isMandatory) tourMndCnt++;
                        else tourNmdCnt++;
                    }
                    // For example, a tour of two mandatory persons counts in nFjHhMnd, two
                    // nonmandatory persons in nFjHhNmd, and one of each in nFjHhMixed.
                    if (tourMndCnt == tour.B.Count)
                        nFjHhMnd++;
                    else if (tourNmdCnt == tour.B.Count)
                        nFjHhNmd++;
                    else
                        nFjHhMixed++;
                }
            }

            row[col_outputSummaryByHh_hhId] = activePersonsInHhBase[0][col_personBase_hhId];
            row[col_outputSummaryByHh_hhinc5s] = activePersonsInHhBase[0][col_personBase_hhinc5s];

            row[col_outputSummaryByHh_nMndHh] = nMndHh;
            row[col_outputSummaryByHh_nNmdHh] = nNmdHh;
            row[col_outputSummaryByHh_nInactiveHh] = nInactiveHh;
            row[col_outputSummaryByHh_nFjHhMixed] = nFjHhMixed;
            row[col_outputSummaryByHh_nFjHhMnd] = nFjHhMnd;
            row[col_outputSummaryByHh_nFjHhNmd] = nFjHhNmd;

            row[col_outputSummaryByHh_isEligible] = hhIsEligible ? 1 : 0;

            outputSummaryByHh.WriteRecord(row);
        }

        /// <summary>
        /// Pairs each active modeled person with the base row of the same person id, then orders
        /// the pairs by the participation rank of the base person type. With the rank map, types 1,
        /// 2 and 4 come out as 1, 4, 2, since type 4 ranks 2 and type 2 ranks 4. Inactive modeled
        /// persons are dropped, so the result is shorter than the household when anyone has an
        /// inactive pattern.
        /// </summary>
        private List<Pair<IList, IList>> SortPersonBaseAndModeledDataSimultaneouslyByParticipationSortOrder(List<IList> personsInHhBase, List<IList> personsInHhModeled, int[] mapPersonTypeToParticipationSortOrder)
        {
            List<Pair<IList, IList>> personsInHhSorted = new List<Pair<IList, IList>>();
            for (int i = 0; i < personsInHhModeled.Count; i++)
            {
                DailyActivityPatternEnum dap = (DailyActivityPatternEnum)personsInHhModeled[i].GetInt(col_personModeled_dapId);
                if (dap.IsActivePattern())
                {
                    // Find scans the whole base list for each active modeled person to get the
                    // matching base row.
                    personsInHhSorted.Add(new Pair<IList, IList>( personsInHhBase.Find( x => { return x.GetInt(col_personBase_personId) == personsInHhModeled[i].GetInt(col_personModeled_personId); }), personsInHhModeled[i]));
                }
                
            }
            //sorting the person base data just sorts all the base and modeled to the same order.  
            personsInHhSorted.Sort((x, y) =>
            {
                // The difference of the ranks is the comparison. List.Sort is not stable, so
                // persons of the same type can come out in any order.
                return mapPersonTypeToParticipationSortOrder[Convert.ToInt32(x.A[col_personBase_ptype2])] - mapPersonTypeToParticipationSortOrder[Convert.ToInt32(y.A[col_personBase_ptype2])];
            });
            return personsInHhSorted;
        }

        /// <summary>
        /// Holds the four tour counts from the generation choice in a fixed order: meal, shopping,
        /// personal business, social recreation.
        /// </summary>
        protected struct NToursByType
        {
            public int nMeal;
            public int nShopping;
            public int nPersonalBusiness;
            public int nSocialRec;
            public int totalTours;

            /// <summary>
            /// The array needs at least four entries. totalTours is their sum; for example,
            /// {1,0,2,0} gives 3.
            /// </summary>
            public NToursByType(int[] toursByType)
            {
                nMeal = toursByType[0];
                nShopping = toursByType[1];
                nPersonalBusiness = toursByType[2];
                nSocialRec = toursByType[3];
                totalTours = nMeal + nShopping + nPersonalBusiness + nSocialRec;
            }

            /// <summary>
            /// Lists purposes in count order; for example, {1,0,2,0} gives Meal, PersonalBusiness,
            /// PersonalBusiness.
            /// </summary>
            public List<OutingPurposes> GetTourList()
            {
                List<OutingPurposes> tourList = new List<OutingPurposes>();
                for (int i = 0; i < nMeal; i++)
                    tourList.Add(OutingPurposes.Meal);
                for (int i = 0; i < nShopping; i++)
                    tourList.Add(OutingPurposes.Shop);
                for (int i = 0; i < nPersonalBusiness; i++)
                    tourList.Add(OutingPurposes.PersonalBusiness);
                for (int i = 0; i < nSocialRec; i++)
                    tourList.Add(OutingPurposes.SocialRecreation);
                return tourList;
            }
        }

        // given the list of tours to be generated, run participation logic.
        private List<Pair<OutingPurposes, List<IList>>> RunParticipationSubModels(int numberOfRetriesForParticipationSubmodel, List<OutingPurposes> tourPurposesForHh, int nActiveAdults, int nActiveChild1, List<IList> activePersonsInHhBaseSorted, List<IList> activePersonsInHhModeledSorted, int[] participSharedHouseholdBaseRow, int[] participSharedHouseholdModeledRow, int?[] participHouseholdBaseMap, int?[] participHouseholdModeledMap, IList hhBaseData, IList hhModeledData, int[] participSharedPersonBaseRow, double[] participSharedPersonModeledRow, int?[] participPersonBaseMap, int?[] participPersonModeledMap, double[] participSharedModelResultsRow, int[] participSharedDerivedValuesRow, FullyJointTourSubmodelParticipation[,] submodelMap)
        {
            // repeat retry times participation is not 2, then perhaps fail?
            // inner loop is the tours for this hh.
            // for each person, get their participation model that matches their type and dap, copy data amongst all submodels being used:
            // then subtract from nAdult if they are an adult, then choose the mode,  then goto next person.  
            // if they choose... add to array that now starts a new tuple of tour purpose and person... so do not stay at home
            // continue until no persons remain.  if none participate or only 1 person participates, return to the call loop with retry.
            bool goodSubmodelRun = false;
            // Counts completed attempts, and each failed attempt starts the household over from
            // the first tour.
            int retry = 0;
            List<Pair<OutingPurposes, List<IList>>> toursWithParticipants = null;
            // The two household-level flags below stay in the shared DerivedValues row for the
            // whole household, since the person loop rewrites only the per-person flags. For
            // example, 1 car and 2 workers give noCarsInHh 0 and wkGTcarGt0 1, while 0 cars give 1
            // and 0.
            int nCars = Convert.ToInt32(hhModeledData[col_hhModeled_nCars]);
            participSharedDerivedValuesRow[col_participation_derivedValues_noCarsInHh] = (nCars == 0 ? 1 : 0); //this does not have to be computed within the person loop, so put it here.
            int numWorkers = Convert.ToInt32(hhBaseData[col_hhBase_numworkers]); 
            participSharedDerivedValuesRow[col_participation_derivedValues_wkGTcarGt0] = (nCars > 0 && numWorkers > nCars ? 1 : 0); //this does not have to be computed within the person loop, so put it here.

            // Ends on the first attempt in which every tour got at least two members, or after
            // numberOfRetriesForParticipationSubmodel attempts. With a limit of 0 the body never
            // runs and null is returned.
            while (goodSubmodelRun == false && retry < numberOfRetriesForParticipationSubmodel)  
            {
                toursWithParticipants = new List<Pair<OutingPurposes, List<IList>>>();

                // One calculator per attempt, shared by all of its tours, so persons who joined an
                // earlier tour are still counted when later tours are evaluated.
                HouseholdTimeWindowCalculator hhTWCalc = new HouseholdTimeWindowCalculator();

                foreach (OutingPurposes tp in tourPurposesForHh)
                {
                    List<IList> partyMembers = new List<IList>();
                    // The party is added to the result before it is filled, and members are
                    // appended to it in place.
                    toursWithParticipants.Add(new Pair<OutingPurposes, List<IList>>(tp, partyMembers));

                    // Reset for each tour. It still includes the current person until after their
                    // choice, which is why UpdateParticipationModelResults subtracts the current
                    // adult.
                    int remainingAdultsInParty = nActiveAdults;
                    int nActPatternMandatoryOnLastTour = 0;
                    int nActPatternNONMandatoryOnLastTour = 0;

                    // With exactly two active persons, both join every tour and no participation
                    // submodel runs.
                    if (activePersonsInHhBaseSorted.Count == 2)
                    {
                        partyMembers.AddRange(activePersonsInHhBaseSorted);
                        goodSubmodelRun = true;
                        continue; // avoid at-least-two-members-in-party logic for N=2 households
                    }
                    
                    for (int i = 0; i < activePersonsInHhBaseSorted.Count; i++)
                    {
                        IList personBase = activePersonsInHhBaseSorted[i];
                        IList personModeled = activePersonsInHhModeledSorted[i];

                        PersonType ptype = (PersonType)personBase[col_personBase_ptype2];
                        int personId = personBase.GetInt(col_personBase_personId);
                        DailyActivityPatternEnum dap = (DailyActivityPatternEnum)personModeled[col_personModeled_dapId];
                        // Index 0 selects the nonmandatory submodel and 1 is used for every other
                        // pattern, matching the DAPType mapping in
                        // MapParticipationModelComponentsByPersonTypeAndDAPType.
                        int mandatoryFlag = dap.IsNonmandatoryPattern() ? 0 : 1;
                        FullyJointTourSubmodelParticipation participationSubmodelForThisTypeAndDAP = submodelMap[(int)ptype, mandatoryFlag];

                        int genderId = Convert.ToInt32(personBase[col_personBase_gender]);

                        // Gender code 2 sets female 1 and male 0, and any other code gives male 1.
                        participSharedDerivedValuesRow[col_participation_derivedValues_female] = (genderId == 2) ? 1 : 0;
                        participSharedDerivedValuesRow[col_participation_derivedValues_twoMand] = dap.HasTwoMandatoryTours() ? 1 : 0;
                        participSharedDerivedValuesRow[col_participation_derivedValues_workWStops] = dap.IsWorkPatternWithStops() ? 1 : 0;
                        participSharedDerivedValuesRow[col_participation_derivedValues_male] = (genderId == 2) ? 0 : 1;

                        // Household rows are copied only during the first attempt; later attempts
                        // reuse what is left in the shared rows.
                        if (retry == 0)
                        {//then data is good and then can set the person's specific data.
                            utils.CopyMappedDataFromSource(participSharedHouseholdBaseRow, participHouseholdBaseMap, hhBaseData);
                            utils.CopyMappedDataFromSource(participSharedHouseholdModeledRow, participHouseholdModeledMap, hhModeledData);
                        }

                        // Person rows are rewritten for every person before their submodel runs,
                        // since all submodels read the same row.
                        utils.CopyMappedDataFromSource(participSharedPersonBaseRow, participPersonBaseMap, personBase);
                        utils.CopyMappedDataFromSource(participSharedPersonModeledRow, participPersonModeledMap, personModeled);

                        PersonTourDaySlots personSlots = new PersonTourDaySlots(Convert.ToUInt64(personModeled[col_personModeled_slotsUsed]), Convert.ToUInt64(personModeled[col_personModeled_slotsArriv]), Convert.ToUInt64(personModeled[col_personModeled_slotsDeprt]));

                        if (i == 0) //Zero out all model results once per tour on the first person, then update the model results so that they contain information on this tour.
                            Array.Clear(participSharedModelResultsRow, 0, participSharedModelResultsRow.Length);

                        // The pre-choice update sets the per-person values (adults left,
                        // time-window logs, size ratio) from the counts of persons chosen so far
                        // on this tour.
                        UpdateParticipationModelResults(participSharedModelResultsRow, hhTWCalc, ptype, dap, personSlots, nActiveChild1, partyMembers.Count, activePersonsInHhBaseSorted.Count, i, remainingAdultsInParty, nActPatternNONMandatoryOnLastTour, nActPatternMandatoryOnLastTour, false);//postchoice = false

                        // Run reads the shared rows written above, and its Choice is compared with
                        // ParticipationEnum.PARTICIPATE.
                        participationSubmodelForThisTypeAndDAP.Run(personId);

                        int modelResults = Convert.ToInt32(participationSubmodelForThisTypeAndDAP.Choice);

                        // An adult leaves the remaining count whether or not they join.
                        if (ptype.IsAdult()) remainingAdultsInParty--;

                        if (modelResults == (int)ParticipationEnum.PARTICIPATE)
                        {
                            if (dap.IsNonmandatoryPattern())
                                nActPatternNONMandatoryOnLastTour++;
                            else if (dap.IsMandatoryPattern())
                                nActPatternMandatoryOnLastTour++;
                            // Only joiners are added to the calculator and the party. The
                            // post-choice update then refreshes the tour-level counts and flags
                            // that the next person's submodel sees.
                            hhTWCalc.AddPerson(personSlots, ptype.IsAdult());
                            partyMembers.Add(personBase);
                            UpdateParticipationModelResults(participSharedModelResultsRow, hhTWCalc, ptype, dap, personSlots, nActiveChild1, partyMembers.Count, activePersonsInHhBaseSorted.Count, i, remainingAdultsInParty, nActPatternNONMandatoryOnLastTour, nActPatternMandatoryOnLastTour, true);//postchoice = true
                        }
                        //  In this conception, we only generate tours if we have a joint tour.  Under a different scenario, we would generate all tours and a stay-at-home for participation < 2.
                    } // for each participant
                    // A tour with fewer than two members fails the entire attempt: the result is
                    // discarded, the attempt counter rises, and the loop over purposes stops.
                    if (partyMembers.Count < 2) // Failure to generate any joint tour would not necessarily lead to this behavior.   
                    {
                        //if two or more tours, then ...remaining tours will all still become SAH
                        //we want to retry is a subsequent remaining tour can generate joint tours...  
                        //otherwise we let this one fail, 
                        goodSubmodelRun = false;
                        toursWithParticipants = null;
                        retry++;
                        break;
                    }
                    goodSubmodelRun = true; // good run w/2 participants in at least one tour
                } // for each tour purpose
            } // while submodel has not been put through enough times to successfully find 2 in one joint tour.
            return toursWithParticipants; // null implies that we could not find person-tour assignment that satisfied 2 people per joint tour
        }

        /*
         * For every joint tour, will generate an output table for tour by hhId by tourPurpose (tourId)
         * and then another output table for tourParticty (pk1) by personId by hhId by tourId (fk1 relation to tour) and person attributes that are of interest to join
         */
        private void GenerateOutputData(List<Pair<OutingPurposes, List<IList>>> toursWithParticipants, DbfDataReference outputTours, List<Pair<IList, IList>> sortedPersonsInHh, DbfDataReference outputPersonToursLinkTable, int hhId, int zoneId, object chosenAlternative, List<IList> personsInHhBase, List<IList> personsInHhModeled)
        {
            // The two row arrays are reused for every record, and every field is set before each
            // write.
            object[] tourRow = new object[outputTours.GetRowLength()];
            object[] personInTourRow = new object[outputPersonToursLinkTable.GetRowLength()];

            // Maps person id to its index in sortedPersonsInHh; Add throws on a duplicate id.
            Dictionary<int, int> personId2OffsetInSortedPersonList = new Dictionary<int, int>();

            // Stay-at-home children are inactive and so not in the sorted list; all members are searched.
            int anySah = personsInHhModeled.Any(pm => (DailyActivityPatternEnum)pm[col_personModeled_dapId] == DailyActivityPatternEnum.StayAtHome
                && ((PersonType)personsInHhBase.Find(pb => pb.GetInt(col_personBase_personId) == pm.GetInt(col_personModeled_personId))[col_personBase_ptype2]).IsChild()) ? 1 : 0;
            // The hhSize output is the count of active persons in the sorted list, not of all
            // household members.
            int sortedCnt = sortedPersonsInHh.Count;
            // Counts mandatory patterns among the sorted active persons; the same value is written
            // on every tour row of the household.
            int nPatternMandInFullHousehold = 0;
            int offset = 0;
            foreach (Pair<IList, IList> pr in sortedPersonsInHh)
            {
                int personId = Convert.ToInt32(pr.A[col_personBase_personId]);
                PersonType ptype = (PersonType)pr.A[col_personBase_ptype2];
                DailyActivityPatternEnum dap = (DailyActivityPatternEnum)pr.B[col_personModeled_dapId];
                if (dap.IsMandatoryPattern())
                    nPatternMandInFullHousehold++;
                personId2OffsetInSortedPersonList.Add(personId, offset++);
            }

            // Tour ids restart from the configured first id for each household; with 1, a
            // household's three tours get 1, 2 and 3. A tour is therefore identified by hhId
            // together with tourId, and the tourId column is two digits wide.
            int tourId = (int)FIRST_ASSIGNED_TOUR_ID_FROM_CONFIG;

            foreach (Pair<OutingPurposes, List<IList>> tourWithParticipants in toursWithParticipants)
            {
                // The first party member in sorted order names the tour, and the same id is
                // written as persTourId on each link row.
                tourRow[col_outputTours_person1Id] = tourWithParticipants.B[0][col_personBase_personId];
                tourRow[col_outputTours_tourId] = tourId;
                // For example, a purpose value of 2 becomes 258, which fits the three-digit
                // tourPurp column.
                tourRow[col_outputTours_tourPurp] = (int)tourWithParticipants.A | 0x100; // Joint tour !
                tourRow[col_outputTours_hhId] = hhId;
                tourRow[col_outputTours_homeZoneId] = zoneId;

                int nAdults = 0;
                int nChildren = 0;
                int containsFTW = 0;
                int tourMndCnt = 0;
                foreach (IList personInHhTourParty in tourWithParticipants.B)
                {
                    int personId = Convert.ToInt32(personInHhTourParty[col_personBase_personId]);
                    personInTourRow[col_outputLinkTable_personId] = personId;
                    personInTourRow[col_outputLinkTable_persTourId] = tourWithParticipants.B[0][col_personBase_personId];
                    personInTourRow[col_outputLinkTable_tourId] = tourId;
                    personInTourRow[col_outputLinkTable_homeZoneId] = zoneId;

                    // The offset map finds the person's pair, whose modeled row supplies the
                    // pattern check below.
                    Pair<IList, IList> personBaseModeledPairData = sortedPersonsInHh[personId2OffsetInSortedPersonList[personId]];

                    PersonType ptype = (PersonType)personBaseModeledPairData.A.GetInt(col_personBase_ptype2);
                    // Any person type that is not adult counts as a child.
                    if (ptype.IsAdult())
                        nAdults++;
                    else
                        nChildren++;
                    if (ptype == PersonType.FullTimeWorker)
                        containsFTW = 1;

                    personInTourRow[col_outputLinkTable_ptype2] = (int)ptype;
                    personInTourRow[col_outputLinkTable_female] = personBaseModeledPairData.A.GetInt(col_personBase_gender) == 2 ? 1 : 0;
                    // The same household-wide value goes on every link row: 1 if any child in the
                    // whole household, active or not, has a stay-at-home pattern.
                    personInTourRow[col_outputLinkTable_xC123_SAH] = anySah;

                    // One link row per tour member, written before the tour row.
                    outputPersonToursLinkTable.WriteRecord(personInTourRow);
                    DailyActivityPatternEnum dap = (DailyActivityPatternEnum)personBaseModeledPairData.B.GetInt(col_personModeled_dapId);
                    if (dap.IsMandatoryPattern())
                        tourMndCnt++;
                }
                tourRow[col_outputTours_nAdults] = nAdults;
                tourRow[col_outputTours_nChildren] = nChildren;
                tourRow[col_outputTours_xFtwInTour] = containsFTW;
                // The generation choice is written unchanged to TourGenEnum and is the same for
                // every tour of the household.
                tourRow[col_outputTours_TourGen] = chosenAlternative;
                tourRow[col_outputTours_hhSize] = sortedCnt;
                // partySize equals the number of link rows just written for this tour.
                tourRow[col_outputTours_partySize] = nAdults + nChildren;
                tourRow[col_outputTours_nMndHh] = nPatternMandInFullHousehold;
                tourRow[col_outputTours_nMndOnTour] = tourMndCnt;

                outputTours.WriteRecord(tourRow);
                tourId++;
            }
        }

        // update any model's results so that they are made tour-specific in this method.
        // for example, for each tour, we want to know the maximum number of additional free time slots across the entire household, as this should help to determine who participates.
        private void UpdateParticipationModelResults(double[] participSharedModelResultsRow, HouseholdTimeWindowCalculator hhWindowCalc, PersonType ptype, DailyActivityPatternEnum dap, PersonTourDaySlots personSlots, int nChild1InHh, int participantsSoFar, int hhsize, int zeroBasedHhPersonOrdinal, int nAdultsRemaining, int nNMTOnTour, int nMANDOnTour, Boolean postChoice)
        {
            // Writes the shared ModelResults row. With postChoice false it sets the values about
            // the current person; with true it adds the person who just joined to the tour counts
            // and recomputes the make-up flags. The row is cleared only for the first person of
            // each tour, so counts from earlier joiners stay for later persons.
            // nOtherChild1Candidates is set in both phases and counts the other Child1 persons;
            // for example, it is 2 when the household has 3.
            participSharedModelResultsRow[col_modelResults_nOtherChild1Candidates] = (ptype == PersonType.Child1 ? nChild1InHh - 1 : 0);
            if (postChoice)
            {
                // update tourSpecific-PartyMemberCounts 

                if (ptype == PersonType.Child1)
                {
                    // Once any Child1 joins, xChild1_onTour stays 1 for the rest of the tour.
                    participSharedModelResultsRow[col_modelResults_nChild1_onTour]++;
                    participSharedModelResultsRow[col_modelResults_xChild1_onTour] = 1.0;
                }

                participSharedModelResultsRow[col_modelResults_nNWA_onTour] += (ptype == PersonType.NonWorkingAdult ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nSen_onTour] += (ptype == PersonType.Senior ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nChild2_onTour] += (ptype == PersonType.Child2 ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nChild3_onTour] += (ptype == PersonType.Child3 ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nPTW_onTour] += (ptype == PersonType.PartTimeWorker ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nFTW_onTour] += (ptype == PersonType.FullTimeWorker ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_nStud_onTour] += (ptype == PersonType.AdultStudent ? 1 : 0);

                // Adults here are the five counted adult types. The flag is 1 when a Child1 is on
                // the tour and none of them is.
                participSharedModelResultsRow[col_modelResults_xChild1_NoAdultsOnTour] = ((participSharedModelResultsRow[col_modelResults_xChild1_onTour] > 0 &&
                (participSharedModelResultsRow[col_modelResults_nNWA_onTour] + participSharedModelResultsRow[col_modelResults_nSen_onTour] +
                participSharedModelResultsRow[col_modelResults_nPTW_onTour] + participSharedModelResultsRow[col_modelResults_nFTW_onTour] +
                participSharedModelResultsRow[col_modelResults_nStud_onTour]) == 0) ? 1 : 0);   

                participSharedModelResultsRow[col_modelResults_xChild23_NoAdultsOnTour] = (((participSharedModelResultsRow[col_modelResults_nChild2_onTour] +
                    participSharedModelResultsRow[col_modelResults_nChild3_onTour]) > 0 &&
                (participSharedModelResultsRow[col_modelResults_nNWA_onTour] + participSharedModelResultsRow[col_modelResults_nSen_onTour] +
                participSharedModelResultsRow[col_modelResults_nPTW_onTour] + participSharedModelResultsRow[col_modelResults_nFTW_onTour] +
                participSharedModelResultsRow[col_modelResults_nStud_onTour]) == 0) ? 1 : 0);  

                // Child1 members are not counted here. The flag is 1 when at least one adult and
                // no Child2 or Child3 is on the tour.
                participSharedModelResultsRow[col_modelResults_xAdults_NoChildOnTour] = ((participSharedModelResultsRow[col_modelResults_nChild2_onTour] +
                    participSharedModelResultsRow[col_modelResults_nChild3_onTour] == 0
                && (participSharedModelResultsRow[col_modelResults_nNWA_onTour] + participSharedModelResultsRow[col_modelResults_nSen_onTour] +
                participSharedModelResultsRow[col_modelResults_nPTW_onTour] + participSharedModelResultsRow[col_modelResults_nFTW_onTour] +
                participSharedModelResultsRow[col_modelResults_nStud_onTour]) > 0) ? 1 : 0);

                // Based on the counts of joiners with nonmandatory and with mandatory patterns;
                // both flags are 0 when the tour is mixed.
                participSharedModelResultsRow[col_modelResults_OnlyNonMandOnTour] = (((nNMTOnTour > 0 && nMANDOnTour == 0)) ? 1 : 0);
                participSharedModelResultsRow[col_modelResults_OnlyMandOnTour] = (((nNMTOnTour == 0 && nMANDOnTour > 0)) ? 1 : 0);

            }
            else
            {
                // update personSpecific- ModelResults

                participSharedModelResultsRow[col_modelResults_nAdultsLeft_xChild1_NoAdultsOnTour] = 0.0; //clear every time...

                // The flag comes from earlier joiners' post-choice updates. nAdultsRemaining still
                // includes the current person, so an adult subtracts one; for example, 3 remaining
                // and an adult current person give 2 adults after them.
                if (participSharedModelResultsRow[col_modelResults_xChild1_NoAdultsOnTour] == 1.0)
                {
                    participSharedModelResultsRow[col_modelResults_nAdultsLeft_xChild1_NoAdultsOnTour] = nAdultsRemaining - ((ptype.IsAdult()) ? 1 : 0);
                }

                participSharedModelResultsRow[col_modelResults_nAdultsLeft_xChild23_NoAdultsOnTour] = 0.0; //clear every time...

                if (participSharedModelResultsRow[col_modelResults_xChild23_NoAdultsOnTour] == 1.0)
                {
                    participSharedModelResultsRow[col_modelResults_nAdultsLeft_xChild23_NoAdultsOnTour] = nAdultsRemaining - ((ptype.IsAdult()) ? 1 : 0);
                }


                // The calculator holds only persons who have joined so far in this attempt; the
                // ifParticipating value adds this person's slots to them.
                int householdFreeTimeWindowSlots = hhWindowCalc.GetMaxFreeTimeWindowAcrossHousehold();
                int householdTimeWindowSlotsIfParticipating = hhWindowCalc.GetMaxFreeTimeWindowAcrossHouseholdIfParticipating(personSlots);

                // Adding 1 keeps the log defined at zero slots. For example, 10 free slots now and
                // 6 if participating give log 7 and log 5.
                participSharedModelResultsRow[col_modelResults_logMaxTimeAssumingParticipating] = Math.Log(1 + householdTimeWindowSlotsIfParticipating);
                participSharedModelResultsRow[col_modelResults_logTimeWindowReductionAssumingParticipating] = Math.Log(1 + Math.Max(0,householdFreeTimeWindowSlots - householdTimeWindowSlotsIfParticipating));
                // The number of members still needed to reach two, divided by the persons left
                // including the current one. In a household of 4, the second person (ordinal 1)
                // with nobody joined yet gets 2/3, and once two have joined the ratio is clipped
                // to 0. The denominator is at least 1 because the ordinal is always below hhsize.
                participSharedModelResultsRow[col_modelResults_jointTourSizeRatio] = Math.Max(0, (2 - participantsSoFar) / (double)(hhsize - zeroBasedHhPersonOrdinal));
            }
        }

        /// <summary>
        /// Looks up household offsets by column name; the numworkers offset comes from the hworkers
        /// column.
        /// </summary>
        private void MapHHColumns(IDataReference householdBaseDataRef, IDataReference householdModeledDataRef)
        {
            col_hhBase_hhid = householdBaseDataRef.GetDataOffset("hhid");
            col_hhBase_hhinc5s = householdBaseDataRef.GetDataOffset("hhinc5s");
            col_hhBase_hchild1 = householdBaseDataRef.GetDataOffset("hchild1");
            col_hhBase_hchild3 = householdBaseDataRef.GetDataOffset("hchild3");
            col_hhBase_numworkers = householdBaseDataRef.GetDataOffset("hworkers");

            col_hhModeled_nCars = householdModeledDataRef.GetDataOffset("nCars");
        }

        /// <summary>
        /// Looks up person offsets by column name in both the base and the modeled person tables.
        /// </summary>
        private void MapPersonColumns(IDataReference personBaseDataRef, IDataReference personModeledDataRef)
        {
            col_personModeled_personId = personModeledDataRef.GetDataOffset("personId");
            col_personModeled_dapId = personModeledDataRef.GetDataOffset("dapId");
            col_personModeled_slotsArriv = personModeledDataRef.GetDataOffset("slotsArriv");
            col_personModeled_slotsDeprt = personModeledDataRef.GetDataOffset("slotsDeprt");
            col_personModeled_slotsUsed = personModeledDataRef.GetDataOffset("slotsUsed");

            col_personBase_hhId = personBaseDataRef.GetDataOffset("hhId");
            col_personBase_hhinc5s = personBaseDataRef.GetDataOffset("hhinc5s");
            col_personBase_personId = personBaseDataRef.GetDataOffset("personId");
            col_personBase_ptype2 = personBaseDataRef.GetDataOffset("ptypeDAP");
            col_personBase_gender = personBaseDataRef.GetDataOffset("gender");
        }

        /// <summary>
        /// Derived values have no source table, and these offsets address the shared DerivedValues
        /// row.
        /// </summary>
        private void MapParticipationSubmodelsDerivedValueColumns(IDataReference derivedValuesRef)
        {
            col_participation_derivedValues_noCarsInHh = derivedValuesRef.GetDataOffset("noCarsInHh");
            col_participation_derivedValues_twoMand = derivedValuesRef.GetDataOffset("twoMand");
            col_participation_derivedValues_workWStops = derivedValuesRef.GetDataOffset("workWStops");
            col_participation_derivedValues_female = derivedValuesRef.GetDataOffset("female");
            col_participation_derivedValues_wkGTcarGt0 = derivedValuesRef.GetDataOffset("wkGTcarGt0");
            col_participation_derivedValues_male = derivedValuesRef.GetDataOffset("male");
        }

        /// <summary>
        /// Looks up the ModelResults offsets by name on the reference owned by submodel [1,0].
        /// </summary>
        private void MapModelResultsColumns(IDataReference modelResults)
        {
            col_modelResults_nOtherChild1Candidates = modelResults.GetDataOffset("nOtherChild1Candidates");
            col_modelResults_nChild1_onTour = modelResults.GetDataOffset("nChild1_onTour");
            col_modelResults_xChild1_onTour = modelResults.GetDataOffset("xChild1_onTour");
            col_modelResults_nNWA_onTour = modelResults.GetDataOffset("nNWA_onTour");
            col_modelResults_nSen_onTour = modelResults.GetDataOffset("nSen_onTour");
            col_modelResults_nChild2_onTour = modelResults.GetDataOffset("nChild2_onTour");
            col_modelResults_nChild3_onTour = modelResults.GetDataOffset("nChild3_onTour");
            col_modelResults_nPTW_onTour = modelResults.GetDataOffset("nPTW_onTour");
            col_modelResults_nFTW_onTour = modelResults.GetDataOffset("nFTW_onTour");
            col_modelResults_nStud_onTour = modelResults.GetDataOffset("nStud_onTour");
            col_modelResults_xChild1_NoAdultsOnTour = modelResults.GetDataOffset("xChild1_NoAdultsOnTour");
            col_modelResults_nAdultsLeft_xChild1_NoAdultsOnTour = modelResults.GetDataOffset("nAdultsLeft_xChild1_NoAdultsOnTour");
            col_modelResults_OnlyNonMandOnTour = modelResults.GetDataOffset("OnlyNonMandOnTour");
            col_modelResults_OnlyMandOnTour = modelResults.GetDataOffset("OnlyMandOnTour");
            col_modelResults_logMaxTimeAssumingParticipating = modelResults.GetDataOffset("logMaxTimeAssumingParticipating");
            col_modelResults_logTimeWindowReductionAssumingParticipating = modelResults.GetDataOffset("logTimeWindowReductionAssumingParticipating");
            col_modelResults_jointTourSizeRatio = modelResults.GetDataOffset("jointTourSizeRatio");
            col_modelResults_xChild23_NoAdultsOnTour = modelResults.GetDataOffset("xChild23_NoAdultsOnTour");
            col_modelResults_nAdultsLeft_xChild23_NoAdultsOnTour = modelResults.GetDataOffset("nAdultsLeft_xChild23_NoAdultsOnTour");
            col_modelResults_xAdults_NoChildOnTour = modelResults.GetDataOffset("xAdults_NoChildOnTour");
            
        }

        /// <summary>
        /// Builds the tour output columns and sets each offset from a counter in the same order, so
        /// each Add must stay paired with its offset assignment. Widths are digit counts with no
        /// decimals.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetTourOutputColumnDefs(DbfDataReference outputTours)
        {
            List<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();
            int i = 0;
            colDefs.Add(new DbfDataReference.ColumnDefinition("person1Id", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            col_outputTours_person1Id = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_tourId = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourPurp", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));
            col_outputTours_tourPurp = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            col_outputTours_hhId = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            col_outputTours_homeZoneId = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("nAdults", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_nAdults = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("nChildren", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_nChildren = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("xFtwInTour", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            col_outputTours_xFtwInTour = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("TourGenEnum", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_TourGen = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhSize", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_hhSize = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("partySize", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_partySize = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("nMndHh", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_nMndHh = i++;
            colDefs.Add(new DbfDataReference.ColumnDefinition("nMndOnTour", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            col_outputTours_nMndOnTour = i++;
            return colDefs;
        }

        /// <summary>
        /// Defines the link table columns, then reads each offset by name from the output
        /// reference.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetPersonTourOutputColumnDefs(DbfDataReference outputPersonTours)
        {
            List<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();
            colDefs.Add(new DbfDataReference.ColumnDefinition("persTourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("tourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("ptypeDAP", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("female", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("xC123_SAH", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            col_outputLinkTable_persTourId = outputPersonTours.GetDataOffset("persTourId");
            col_outputLinkTable_tourId = outputPersonTours.GetDataOffset("tourId");
            col_outputLinkTable_personId = outputPersonTours.GetDataOffset("personId");
            col_outputLinkTable_homeZoneId = outputPersonTours.GetDataOffset("homeZoneId");
            col_outputLinkTable_ptype2 = outputPersonTours.GetDataOffset("ptypeDAP");
            col_outputLinkTable_female = outputPersonTours.GetDataOffset("female");
            col_outputLinkTable_xC123_SAH = outputPersonTours.GetDataOffset("xC123_SAH");
            return colDefs;
        }

        /// <summary>
        /// Defines the household summary columns, then reads each offset by name; the inactive
        /// count is stored under the name nInactHh.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputSummaryByHhColumnDefs(DbfDataReference outputSummaryByHh)
        {
            List<DbfDataReference.ColumnDefinition> colDefs = new List<DbfDataReference.ColumnDefinition>();
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("hhinc5s", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nFjToursHh", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nMndHh", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nNmdHh", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nInactHh", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nFjHhMixed", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nFjHhMnd", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("nFjHhNmd", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
            colDefs.Add(new DbfDataReference.ColumnDefinition("isEligible", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            col_outputSummaryByHh_hhId = outputSummaryByHh.GetDataOffset("hhId");
            col_outputSummaryByHh_hhinc5s = outputSummaryByHh.GetDataOffset("hhinc5s");
            col_outputSummaryByHh_nFjToursHh = outputSummaryByHh.GetDataOffset("nFjToursHh");
            col_outputSummaryByHh_nMndHh = outputSummaryByHh.GetDataOffset("nMndHh");
            col_outputSummaryByHh_nNmdHh = outputSummaryByHh.GetDataOffset("nNmdHh");
            col_outputSummaryByHh_nInactiveHh = outputSummaryByHh.GetDataOffset("nInactHh");
            col_outputSummaryByHh_nFjHhMixed = outputSummaryByHh.GetDataOffset("nFjHhMixed");
            col_outputSummaryByHh_nFjHhMnd = outputSummaryByHh.GetDataOffset("nFjHhMnd");
            col_outputSummaryByHh_nFjHhNmd = outputSummaryByHh.GetDataOffset("nFjHhNmd");
            col_outputSummaryByHh_isEligible = outputSummaryByHh.GetDataOffset("isEligible");
            return colDefs;
        }

        /// <summary>
        /// Builds a 9 by 2 table of participation submodels indexed by person type and pattern
        /// class. Only components with a PersonType parameter are placed, and those must also carry
        /// DAPType. Slots with no matching component stay null.
        /// </summary>
        private FullyJointTourSubmodelParticipation[,] MapParticipationModelComponentsByPersonTypeAndDAPType(Dictionary<string, ModelComponent> submodels)
        {
            FullyJointTourSubmodelParticipation[,] result = new FullyJointTourSubmodelParticipation[9, 2];
            foreach (ModelComponent component in submodels.Values)
            {
                if (component.Parameters != null && component.Parameters.ContainsKey("PersonType"))
                {
                    PersonType pType = (PersonType)Enum.Parse(typeof(PersonType), component.Parameters["PersonType"].ToString());
                    // A case-insensitive match to Nonmandatory gives 0. Any other string gives the
                    // absolute comparison result, and a value other than 1 would fall outside the
                    // second dimension.
                    int dapType = Math.Abs(String.Compare(component.Parameters["DAPType"].ToString(), "Nonmandatory", true));

                    FullyJointTourSubmodelParticipation candidate = component as FullyJointTourSubmodelParticipation;
                    // A later component with the same type and class replaces an earlier one, and
                    // a component of another class is stored as null by the as cast.
                    result[(int)pType, dapType] = candidate;
                }
            }
            return result;
        }

        /*
         * A person without an active DAP (i.e. Stay at home Children and StayAtHomeNM) cannot possibly generate a joint tour.  
         * They may, however, have an adult within their household who still makes make such a generation.  Children w/SAH are excluded from all components of this model.
         * 
         * A one-person household cannot involve joint tours, so we removed hhs with one person or with all-SAH persons from this approach.
         */
        private int NumberInHouseholdEligibleForJointTourGeneration(List<IList> personsInHhModeled)
        {
            // Returns 1 for fewer than two modeled persons, so the caller treats those households
            // as ineligible. Otherwise it counts active patterns; for example, three persons with
            // one stay-at-home give 2.
            if (personsInHhModeled.Count < 2)
                return 1;
            int outCount = 0;
            foreach (IList person in personsInHhModeled)
            {
                DailyActivityPatternEnum dap = (DailyActivityPatternEnum)person[col_personModeled_dapId];
                if (dap.IsActivePattern())
                    outCount++;
            }
            return outCount;
        }
    }
}
