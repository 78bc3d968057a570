/*
 * Assigns a mode to every tour, one home zone at a time. Eight chunkers read the household,
 * person, tour, stop and fully joint link files by zone, and HouseholdDataUtility yields each
 * zone's household rows and the tours of each household. For each tour, Run picks a submodel by
 * masking the tour purpose against the purposes parsed from the submodel keys. It then counts the
 * tour's stops per half tour and purpose and fills the single-row HalfTour and DerivedTour
 * references. Next it copies the rows into that submodel's inputs through column maps built once,
 * and calls ChooseMode. GetColumnIndices must run before the maps and helpers are built, since
 * they read the col_ fields it sets, and each chosen mode goes to a per-tour DBF output and a
 * summary DBF output.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// For each tour, this aggregates information assembled and derived in other model components, prepares data
    /// needed by the submodel choosers, calls those submodels, and writes the selected mode to an output file.
    /// </summary>
    public class TourModeChoice : MultiModelComponent
    {
        /// <summary>
        /// Added to the reproducible random index of each person and tour, so this component's
        /// stream index is shifted by a fixed 6 from the plain index for the same person and tour.
        /// </summary>
        int RandomSeedDecouplerOffset = 6;

        #region // helpful definitions
        /// <summary>
        /// Column offsets into each input reference, all -1 until GetColumnIndices fills them by
        /// column name; Run and every helper index rows with them, so they are only meaningful
        /// after that call.
        /// </summary>
        int
            col_hhBase_hhId        = -1,
            col_hhBase_hhsize      = -1,
            col_hhBase_hhinc5s     = -1,
            col_hhBase_hhzon       = -1,
            col_hhBase_hstud       = -1,
            col_hhBase_hh1Person   = -1,
            col_hhBase_hchildren   = -1,
            col_hhBase_nKidsGT2    = -1,
            col_hhBase_hWorkers    = -1;

        int col_hhModeled_hhId = -1,
            col_hhModeled_hhzon = -1,
            col_hhModeled_nCars = -1,
            col_hhModeled_noCarsInHh = -1;

        int col_hhPass_hhzon = -1,
            col_hhPass_hhId = -1;

        int col_personBase_personId = -1,
            col_personBase_hhId     = -1,
            col_personBase_hhzon    = -1,
            col_personBase_ptype2   = -1,
            col_personBase_age      = -1,
            col_personBase_female   = -1;

        int col_personModeled_personId   = -1,
            col_personModeled_hhId       = -1,
            col_personModeled_homeZoneId = -1,
            col_personModeled_dapId      = -1;

        /// <summary>
        /// esPrsOutId and esPrsInId stay at -1 when the Tours file lacks those columns, and
        /// IsEscortedSchoolTour treats -1 as not an escorted school tour.
        /// </summary>
        int    col_tour_personId             = -1,
               col_tour_persTourId           = -1,
               col_tour_hhId                 = -1,
               col_tour_homeZoneId           = -1,
               col_tour_destZoneId           = -1,
               col_tour_tourPurp             = -1,
               col_tour_arrival              = -1,
               col_tour_departure            = -1,
               col_tour_esPrsOutId           = -1,
               col_tour_esPrsInId            = -1;

        int col_fjLinkTable_persTourId = -1,
            col_fjLinkTable_tourId = -1,
            col_fjLinkTable_personId = -1,
            col_fjLinkTable_homeZoneId = -1,
            col_fjLinkTable_ptype2 = -1,
            col_fjLinkTable_female = -1;

        int col_stop_hhzon          = -1,
            col_stop_hhinc5s        = -1,
            col_stop_hhId           = -1,
            col_stop_personId       = -1,
            col_stop_tourId         = -1,
            col_stop_stopId         = -1,
            col_stop_halfTour       = -1,
            col_stop_purpose        = -1,
            col_stop_destZone       = -1,
            col_stop_time           = -1;

        int col_halfTour_nMeal = -1,
            col_halfTour_nPerBus = -1,
            col_halfTour_nSocial = -1,
            col_halfTour_nEscort = -1,
            col_halfTour_nSchEsc = -1,
            col_halfTour_nWork = -1,
            col_halfTour_nShop = -1,
            col_halfTour_nSchool = -1,
            col_halfTour_nUniver = -1;

        /// <summary>
        /// Offsets into the in-memory DerivedTour row that Run fills per tour and copies into the
        /// fully joint and work submodels.
        /// </summary>
        int col_derivedTour_nAdults = -1,
            col_derivedTour_nChildren = -1,
            col_derivedTour_xFtwInTour  = -1,
            col_derivedTour_nTours      = -1,
            col_derivedTour_nWorkTours  = -1;

        /// <summary>
        /// Resolves every offset by name from this component's own data references, one block per
        /// reference; only the two Tours escort columns are looked up conditionally, through
        /// MapDataOffsets, so their absence leaves them at -1.
        /// </summary>
        private void GetColumnIndices()
        {
            // hh base data columns
            IDataReference inputRef = DataReferences["HouseholdBaseData"];
            col_hhBase_hhId = inputRef.GetDataOffset("hhId");
            col_hhBase_hhsize = inputRef.GetDataOffset("hhsize");
            col_hhBase_hhinc5s = inputRef.GetDataOffset("hhinc5s");
            col_hhBase_hhzon = inputRef.GetDataOffset("hhzon");
            col_hhBase_hstud = inputRef.GetDataOffset("hstud");
            col_hhBase_hh1Person = inputRef.GetDataOffset("hh1Person");
            col_hhBase_hchildren = inputRef.GetDataOffset("hchildren");
            col_hhBase_nKidsGT2 = inputRef.GetDataOffset("nKidsGT2");
            col_hhBase_hWorkers = inputRef.GetDataOffset("hWorkers");

            inputRef = DataReferences["HouseholdModeledData"];
            col_hhModeled_hhId = inputRef.GetDataOffset("hhId");
            col_hhModeled_hhzon = inputRef.GetDataOffset("hhzon");
            col_hhModeled_nCars = inputRef.GetDataOffset("nCars");
            col_hhModeled_noCarsInHh = inputRef.GetDataOffset("noCarsInHh");

            inputRef = DataReferences["HouseholdPassData"];
            col_hhPass_hhzon = inputRef.GetDataOffset("hhzon");
            col_hhPass_hhId = inputRef.GetDataOffset("hhId");

            // person base data columns
            inputRef = DataReferences["PersonBaseData"];
            col_personBase_personId = inputRef.GetDataOffset("personId");
            col_personBase_hhId = inputRef.GetDataOffset("hhId");
            col_personBase_hhzon = inputRef.GetDataOffset("hhzon");
            // The ptype2 field is filled from the ptypeDAP column and female from gender, so field
            // names and column names differ here.
            col_personBase_ptype2 = inputRef.GetDataOffset("ptypeDAP");
            col_personBase_age = inputRef.GetDataOffset("age");
            col_personBase_female = inputRef.GetDataOffset("gender");

            inputRef = DataReferences["PersonModeledData"];
            col_personModeled_personId = inputRef.GetDataOffset("personId");
            col_personModeled_hhId = inputRef.GetDataOffset("hhId");
            col_personModeled_homeZoneId = inputRef.GetDataOffset("homeZoneId");
            col_personModeled_dapId = inputRef.GetDataOffset("dapId");

            // tour data columns
            inputRef = DataReferences["Tours"];
            col_tour_personId = inputRef.GetDataOffset("personId");
            col_tour_persTourId = inputRef.GetDataOffset("persTourId");
            col_tour_hhId = inputRef.GetDataOffset("hhId");
            col_tour_homeZoneId = inputRef.GetDataOffset("homeZoneId");
            col_tour_destZoneId = inputRef.GetDataOffset("destZoneId");
            col_tour_tourPurp = inputRef.GetDataOffset("tourPurp");
            col_tour_arrival = inputRef.GetDataOffset("arrival");
            col_tour_departure = inputRef.GetDataOffset("departure");
            IDictionary<string, int> columnDictionary = inputRef.MapDataOffsets();
            // Only esPrsOutId is tested before both columns are read, so the two columns are
            // expected to be present together.
            if (columnDictionary.ContainsKey("esPrsOutId")) // only for mixed ESC/SCH tours
            {
                col_tour_esPrsOutId = columnDictionary["esPrsOutId"];
                col_tour_esPrsInId = columnDictionary["esPrsInId"];
            }

            // fully joint person/tour link table columns
            inputRef = DataReferences["FullyJointPersonTourLinkTable"];
            col_fjLinkTable_persTourId = inputRef.GetDataOffset("persTourId");
            col_fjLinkTable_tourId = inputRef.GetDataOffset("tourId");
            col_fjLinkTable_personId = inputRef.GetDataOffset("personId");
            col_fjLinkTable_homeZoneId = inputRef.GetDataOffset("homeZoneId");
            col_fjLinkTable_ptype2 = inputRef.GetDataOffset("ptypeDAP");
            col_fjLinkTable_female = inputRef.GetDataOffset("female");

            // stop data columns
            inputRef = DataReferences["Stops"];
            col_stop_hhzon = inputRef.GetDataOffset("hhzon");
            col_stop_hhinc5s = inputRef.GetDataOffset("hhinc5s");
            col_stop_hhId = inputRef.GetDataOffset("hhId");
            col_stop_personId = inputRef.GetDataOffset("personId");
            col_stop_tourId = inputRef.GetDataOffset("tourId");
            col_stop_stopId = inputRef.GetDataOffset("stopId");
            col_stop_halfTour = inputRef.GetDataOffset("halfTour");
            col_stop_purpose = inputRef.GetDataOffset("purpose");
            col_stop_destZone = inputRef.GetDataOffset("destZone");
            col_stop_time = inputRef.GetDataOffset("time");

            // derived tour data columns
            inputRef = DataReferences["DerivedTour"];
            col_derivedTour_nAdults = inputRef.GetDataOffset("nAdults");
            col_derivedTour_nChildren = inputRef.GetDataOffset("nChildren");
            col_derivedTour_xFtwInTour = inputRef.GetDataOffset("xFtwInTour");
            col_derivedTour_nTours = inputRef.GetDataOffset("nTours");
            col_derivedTour_nWorkTours = inputRef.GetDataOffset("nWorkTours");

            // "half tour" data columns
            inputRef = DataReferences["HalfTour1"];
            // Half tour offsets are read from HalfTour1 only and reused for HalfTour2 in every
            // helper, so both references must share one column layout.
            col_halfTour_nMeal = inputRef.GetDataOffset("nMeal");
            col_halfTour_nPerBus = inputRef.GetDataOffset("nPerBus");
            col_halfTour_nSocial = inputRef.GetDataOffset("nSocial");
            col_halfTour_nEscort = inputRef.GetDataOffset("nEscort");
            col_halfTour_nSchEsc = inputRef.GetDataOffset("nSchEsc");
            col_halfTour_nWork = inputRef.GetDataOffset("nWork");
            col_halfTour_nShop = inputRef.GetDataOffset("nShop");
            col_halfTour_nSchool = inputRef.GetDataOffset("nSchool");
            col_halfTour_nUniver = inputRef.GetDataOffset("nUniver");
        }
        #endregion

        public TourModeChoice(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase) { }

        /// <summary>
        /// Drives the whole pass and returns 0; submodels receive the shared matrix references and
        /// are initialized before any tour is read, and GetColumnIndices runs before any map or
        /// chunker that needs an offset.
        /// </summary>
        public override int Run()
        {
            // Every entry of ModelComponents is cast to TourModeChoiceLogit here and in
            // MapSubmodels, so every submodel is expected to derive from it.
            foreach (var model in ModelComponents.Values)
            {
                (model as TourModeChoiceLogit).SetSharedMatrixReferences(this.MatrixReferences, this.HighwayMatricesByTimeSlot);
                (model as TourModeChoiceLogit).Initialize();
            }
            
            GetColumnIndices();

            // get the operational data references
            DbfDataReference hhbase         = DataReferences["HouseholdBaseData"] as DbfDataReference;
            DbfDataReference hhmod          = DataReferences["HouseholdModeledData"] as DbfDataReference;
            DbfDataReference hhpass         = DataReferences["HouseholdPassData"] as DbfDataReference;
            DbfDataReference personBase     = DataReferences["PersonBaseData"] as DbfDataReference;
            DbfDataReference personMod      = DataReferences["PersonModeledData"] as DbfDataReference;
            DbfDataReference tours          = DataReferences["Tours"] as DbfDataReference;      // must be sorted by hhId,persId,persTourId
            DbfDataReference stops          = DataReferences["Stops"] as DbfDataReference;      // must be sorted in same order as tours
            DbfDataReference fjLinkTable    = DataReferences["FullyJointPersonTourLinkTable"] as DbfDataReference;

            DbfDataReference outputMode     = DataReferences["OutputModeChoice"] as DbfDataReference;
            DbfDataReference outputModeStats = DataReferences["OutputModeChoiceForStats"] as DbfDataReference;

            // DerivedTour, HalfTour1 and HalfTour2 each hold one reusable row; Run overwrites
            // these rows for every tour instead of allocating new ones, and the submodel input
            // maps copy from them.
            MemoryDataReference<int> derivedTour = DataReferences["DerivedTour"] as MemoryDataReference<int>;
            derivedTour.AllocateDataRows(1);
            int[] derivedTourRow = derivedTour.FirstRow();

            MemoryDataReference<int> halfTour1 = DataReferences["HalfTour1"] as MemoryDataReference<int>;
            // Half tour rows start at the int default of zero; CompileHalfTourInfoFromStops zeroes
            // them again before counting each tour.
            halfTour1.AllocateDataRowsWithDefaultValueForType(1);
            int[] halfTour1Row = halfTour1.FirstRow();

            MemoryDataReference<int> halfTour2 = DataReferences["HalfTour2"] as MemoryDataReference<int>;
            halfTour2.AllocateDataRowsWithDefaultValueForType(1);
            int[] halfTour2Row = halfTour2.FirstRow();

            // maps to hold supporting records
            var personBaseRowsByPersonId          = new Dictionary<int, IList>();
            // The two person maps are cleared at the start of every zone, while the two household
            // maps are never cleared and are only overwritten by household id.
            var personModeledRowsByPersonId       = new Dictionary<int, IList>();
            var householdBaseRowsByHhId           = new Dictionary<int, IList>();
            var householdPassRowsByHhId           = new Dictionary<int, IList>();

            // we mask out the submodel purpose classification bits for only the purposes not represented elsewhere
            // some purposes like drop-off/pick-up are part of multiple NORSAVAN purposes and so left outside that mask, too
            OutingPurposes outingPurposeMaskForSubmodelSelection;
            // The out mask is the OR of every purpose named in the submodel keys; the tour loop
            // ANDs each tour purpose with it to form the lookup key.
            var submodelsBySubmodelPurpose = MapSubmodels(this.ModelComponents, out outingPurposeMaskForSubmodelSelection);
            var inputsBySubmodel           = MapInputReferencesToAllSubmodelInputs();
            // Built once per run after GetColumnIndices; the purpose-to-column map stores the
            // offset values as they are at this moment, so it must not be built earlier.
            var stopPurposeToHalfTourMap   = GetStopPurposeToHalfTourColumnMap();
            var outputColumnDefinitions    = GetOutputColDefs();
            var outputStatColumnDefinitions = GetOutputStatColDefs();

            // open the file containing all our non-JTF tours for this simulation run and all the output files
            using (outputMode.OpenFileForWriting(outputColumnDefinitions))
            using (outputModeStats.OpenFileForWriting(outputStatColumnDefinitions))
            {
                // Each chunker is built on the home zone column of its own file, and inside the
                // loop GetMatchingChunk is called with the same zone for every file.
                using (var inputChunkerByHH = new DbfDataChunker(hhbase, col_hhBase_hhzon))
                using (var modeledHhChunker = new DbfDataChunker(hhmod, col_hhModeled_hhzon))
                using (var passHhChunker = new DbfDataChunker(hhpass, col_hhPass_hhzon))
                using (var personBaseChunker = new DbfDataChunker(personBase, col_personBase_hhzon))
                using (var personModeledChunker = new DbfDataChunker(personMod, col_personModeled_homeZoneId))
                using (var tourChunker = new DbfDataChunker(tours, col_tour_homeZoneId))
                using (var stopsChunker = new DbfDataChunker(stops, col_stop_hhzon))
                using (var fjLinkTableChunker = new DbfDataChunker(fjLinkTable, col_fjLinkTable_homeZoneId))
                {
                    // Starts at -1 and is advanced through ref by GetHouseholdDataForNextZone,
                    // which also refills hhBaseRows; the loop ends when that call returns false.
                    var nextZone = new Nullable<int>(-1);
                    var hhUtility = new HouseholdDataUtility(inputChunkerByHH, tourChunker, col_hhBase_hhId, col_tour_hhId, col_hhBase_hhzon, col_tour_homeZoneId);
                    List<IList> hhBaseRows = null;
                    // Declared outside the loops so fully joint tours can reset them to null;
                    // other tours refill them from the per-zone person maps.
                    IList persInTour18Row = null,
                          persMod18Row    = null;
                    while (hhUtility.GetHouseholdDataForNextZone(ref hhBaseRows, ref nextZone))
                    {
                        // All six chunk reads happen for each zone before any household is
                        // processed, so every file advances in step with the household zone.
                        var stopRows        = stopsChunker.GetMatchingChunk(nextZone.Value);
                        var fjLinkTableRows = fjLinkTableChunker.GetMatchingChunk(nextZone.Value);
                        var personBaseRowsOfZone = personBaseChunker.GetMatchingChunk(nextZone.Value);
                        var personModRowsOfZone = personModeledChunker.GetMatchingChunk(nextZone.Value);
                        var hhModRowsOfZone = modeledHhChunker.GetMatchingChunk(nextZone.Value);
                        var hhPassRowsByHhId = passHhChunker.GetMatchingChunk(nextZone.Value);

                        // Rebuilt for each zone; if a person id repeats, the last row read wins.
                        personBaseRowsByPersonId.Clear();
                        foreach (IList personRow in personBaseRowsOfZone)
                        {
                            int personId = personRow.GetInt(col_personBase_personId);
                            personBaseRowsByPersonId[personId] = personRow;
                        }
                        personModeledRowsByPersonId.Clear();
                        foreach (IList personRow in personModRowsOfZone)
                        {
                            int personId = personRow.GetInt(col_personModeled_personId);
                            personModeledRowsByPersonId[personId] = personRow;
                        }
                        // Modeled household rows are stored in householdBaseRowsByHhId, and are
                        // read back below as inputHhModRow.
                        foreach (IList hhRow in hhModRowsOfZone)
                        {
                            int hhId = hhRow.GetInt(col_hhModeled_hhId);
                            householdBaseRowsByHhId[hhId] = hhRow;
                        }
                        foreach (IList hhRow in hhPassRowsByHhId)
                        {
                            int hhId = hhRow.GetInt(col_hhPass_hhId);
                            householdPassRowsByHhId[hhId] = hhRow;
                        }
                        // Households are taken in hhBaseRows order; the modeled and pass maps must
                        // hold every household id, otherwise the indexer throws
                        // KeyNotFoundException.
                        foreach (IList HHBaseRow in hhBaseRows)
                        {
                            int hhId = Convert.ToInt32(HHBaseRow[col_hhBase_hhId]);
                            
                            var inputHhModRow         = householdBaseRowsByHhId[hhId];
                            var AssignmentsRow        = householdPassRowsByHhId[hhId];
                            var relatedItems          = hhUtility.GetRelatedItemsForHousehold(hhId);
                            // Narrows the zone's stops to this household once, so each per-tour
                            // filter below scans fewer rows.
                            var stopRowsForThisHh     = stopRows.FindAll(x => x.GetInt(col_stop_hhId) == hhId);
                            List<IList> stopRowsForTour;

                            foreach (IList tour in relatedItems)
                            {
                                int personId    = tour.GetInt(col_tour_personId);
                                int persTourId  = tour.GetInt(col_tour_persTourId);
                                // Depends only on the two ids and the fixed offset, so a given
                                // person and tour always get the same stream index.
                                int return_mc_stream = ReproducibleRandom.GetRandomIndex(personId, persTourId) + RandomSeedDecouplerOffset;
                                int destZone    = tour.GetInt(col_tour_destZoneId);
                                PersonType personType = PersonType.None;

                                // see which submodel handles its purpose
                                OutingPurposes tourPurpose = (OutingPurposes)tour.GetInt(col_tour_tourPurp);
                                // Example: with submodel keys Work and Shop|Meal, the mask is
                                // Work|Shop|Meal, so a tour whose purpose bits are Shop|Meal
                                // selects the second submodel and any bits outside the mask are
                                // dropped. A masked purpose that is not exactly a key throws
                                // KeyNotFoundException.
                                TourModeChoiceLogit submodel = submodelsBySubmodelPurpose[tourPurpose & outingPurposeMaskForSubmodelSelection];

                                // Stops match on the tour's person id and the person's tour id; a
                                // tour without stops leaves both half tour rows all zero.
                                stopRowsForTour = stopRowsForThisHh.FindAll(x => Convert.ToInt32(x[col_stop_personId]) == personId 
                                                                              && Convert.ToInt32(x[col_stop_tourId]) == persTourId);

                                // Must run before HalfTour1 and HalfTour2 are copied into the
                                // submodel, since it overwrites the shared half tour rows for this
                                // tour.
                                CompileHalfTourInfoFromStops(stopRowsForTour, halfTour1Row, halfTour2Row, stopPurposeToHalfTourMap);

                                Dictionary<string, InputToSubmodelInputMap> inputs = inputsBySubmodel[submodel];

                                // For NF tours, we need to know if the person was on an escorted school tour
                                bool isEscSchTour = false;

                                // Fully joint tours skip the per-person lookups and summarize
                                // everyone on the tour into the derived tour row instead;
                                // personType stays None, which is also what the stats record
                                // receives.
                                if ((tourPurpose & OutingPurposes.FullyJointNMT) > 0)
                                {
                                    persInTour18Row = null;
                                    persMod18Row    = null;
                                    personType = PersonType.None;
                                    List<IList> personsOnTour = fjLinkTableRows.FindAll(x => x.GetInt(col_fjLinkTable_persTourId) == personId
                                                                                          && x.GetInt(col_fjLinkTable_tourId) == persTourId);
                                    // For FJ tours, derived tour gets the population data of the persons on the tour

                                    ComputeDerivedTourInfoForFullyJointTour(personsOnTour, derivedTourRow);

                                    // Needs a DerivedTour map for this submodel, which
                                    // MapInputReferencesToAllSubmodelInputs creates only for the
                                    // FullyJointNMT and Work keys.
                                    inputs["DerivedTour"].CopyData(derivedTourRow);
                                }
                                else
                                {
                                    personBaseRowsByPersonId.TryGetValue(personId, out persInTour18Row);
                                    personModeledRowsByPersonId.TryGetValue(personId, out persMod18Row);

                                    // school escorting check
                                    personType = (PersonType)persInTour18Row.GetInt(col_personBase_ptype2);
                                    // Work-based tours never count as escorted school tours, so
                                    // isEscSchTour stays false for them.
                                    if ( !( tourPurpose.IsWorkBasedPurpose()))
                                    {
                                        isEscSchTour = IsEscortedSchoolTour(tour, personType);

                                        // for work tours, derived tour continues to get save population data for B200
                                        if (tourPurpose.IsWorkPurpose())
                                        {
                                            // Only nTours and nWorkTours are written here; the
                                            // adult, child and full-time worker columns of the
                                            // shared row keep whatever the last fully joint tour
                                            // wrote.
                                            DailyActivityPatternEnum dapOfPerson = (DailyActivityPatternEnum)persMod18Row.GetInt(col_personModeled_dapId);
                                            derivedTourRow[col_derivedTour_nTours]     = dapOfPerson.NumberOfDapTours();
                                            derivedTourRow[col_derivedTour_nWorkTours] = dapOfPerson.NumberDAPWorkTours();
                                            inputs["DerivedTour"].CopyData(derivedTourRow);
                                        }
                                    }
                                }

                                TourMode selectedTourMode = TourMode.None;
                                // Escorted school tours get SharedRide3 directly and never reach a
                                // submodel, so no input rows are copied for them.
                                if (isEscSchTour)
                                {
                                    selectedTourMode = TourMode.SharedRide3;
                                }
                                else
                                {
                                    // all tours get the structure needed by the escorted sampler
                                    inputs["HouseholdBaseData"].CopyData(HHBaseRow);
                                    // only modeled HH data gets nCar values for B200
                                    if (inputs["HouseholdModeledData"] != null) { 
                                        inputs["HouseholdModeledData"].CopyData(inputHhModRow);
                                    }
                                    // A null map means the submodel has no such reference and the
                                    // copy is skipped; household base, tour and half tour data are
                                    // copied unconditionally.
                                    if (inputs["PersonBaseData"] != null) { 
                                        inputs["PersonBaseData"].CopyData(persInTour18Row); 
                                    }
                                    if (inputs["PersonModeledData"] != null) { 
                                        inputs["PersonModeledData"].CopyData(persMod18Row); 
                                    }
                                    if (inputs["HouseholdPassData"] != null) {
                                        inputs["HouseholdPassData"].CopyData(AssignmentsRow);
                                    }
                                    // Tour rows go through the submodel's own CopyTourData with
                                    // the Tours column map and target reference, rather than
                                    // through CopyData.
                                    submodel.CopyTourData(inputs["Tours"].columnMap, inputs["Tours"].TargetSubmodelRef, tour);
                                    inputs["HalfTour1"].CopyData(halfTour1Row);
                                    inputs["HalfTour2"].CopyData(halfTour2Row);
                                    int randomSeed = return_mc_stream;
                                    // ChooseMode receives the destination zone and the per-tour
                                    // stream index; every copy above must already be in place when
                                    // it runs.
                                    selectedTourMode = submodel.ChooseMode(destZone, randomSeed);
                                }

                                // One record per tour with the home zone, whichever branch picked
                                // the mode.
                                outputMode.WriteRecord(personId, persTourId, nextZone, (int)selectedTourMode);
                                int modeledZone = nextZone.Value;
                                // Stats records of fully joint tours carry origin zone 0 instead
                                // of the home zone.
                                if ((tourPurpose & OutingPurposes.FullyJointNMT) > 0)
                                {
                                    modeledZone = 0;
                                }
                                outputModeStats.WriteRecord((int)personType, (int)tourPurpose, (int)selectedTourMode, tour.GetDouble(col_tour_arrival), tour.GetDouble(col_tour_departure), modeledZone, destZone);
                            }
                        }
                    }
                }
                // Closes the mode file before the using blocks dispose both writers.
                outputMode.CloseFile();
            }

            return 0;
        }

        /// <summary>
        /// Returns true only for a child whose tour file has both escort columns and whose inbound
        /// and outbound escort ids sum above zero. Example: inbound 0 and outbound 12 give 12 &gt;
        /// 0, so true; both 0 gives false.
        /// </summary>
        private bool IsEscortedSchoolTour(IList tour, PersonType tourPersonType)
        {
            // since school can be a mandatory purpose, we're OK checking the persType
            if (!tourPersonType.IsChild())
            {
                return false;
            }
            if (col_tour_esPrsInId < 0 || col_tour_esPrsOutId < 0)
            {
                return false;
            }
            // mixed work escort/school tours can exist
            int? escortSchoolInbound = tour.GetInt(col_tour_esPrsInId);
            int? escortSchoolOutbound = tour.GetInt(col_tour_esPrsOutId);
            // A null id counts as 0 in the sum.
            bool youAreAnEscortSchoolTour = (escortSchoolInbound ?? 0) + (escortSchoolOutbound ?? 0) > 0;
            return youAreAnEscortSchoolTour;
        }

        /// <summary>
        /// this component assembles an output record that we truncate down to a tour mode
        /// choice for mass assignment
        /// </summary>
        /// <returns></returns>
        private List<ModelFramework.DbfDataReference.ColumnDefinition> GetOutputColDefs()
        {
            // Column widths allow three digits for persTourId and one digit for tourMode.
            return new List<ModelFramework.DbfDataReference.ColumnDefinition>() {
                new ModelFramework.DbfDataReference.ColumnDefinition("personId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 10, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("persTourId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 3, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("homeZoneId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 10, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourMode", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 1, 0)
            };
        }

        /// <summary>
        /// for the mode choice summarizer rollup
        /// </summary>
        /// <returns></returns>
        private List<ModelFramework.DbfDataReference.ColumnDefinition> GetOutputStatColDefs()
        {
            // Column order matches the argument order of the stats WriteRecord call in Run;
            // arrival and departure keep one decimal place.
            return new List<ModelFramework.DbfDataReference.ColumnDefinition>() {
                new ModelFramework.DbfDataReference.ColumnDefinition("ptypeDAP", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 1, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourPurp", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 4, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("tourMode", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 1, 0),
                new ModelFramework.DbfDataReference.ColumnDefinition("arrival", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 4, 1), 
                new ModelFramework.DbfDataReference.ColumnDefinition("departure", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 4, 1), 
                new ModelFramework.DbfDataReference.ColumnDefinition("origZoneId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 4, 0), 
                new ModelFramework.DbfDataReference.ColumnDefinition("destZoneId", ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.NUMERIC, 4, 0)
            };
        }

        /// <summary>
        /// Counts children and adults among the link rows and sets xFtwInTour to 1 if any adult is
        /// a full-time worker, writing only those three columns of the shared row. Example: a
        /// full-time worker, a senior and a child give nAdults 2, nChildren 1, xFtwInTour 1; an
        /// empty list writes three zeros.
        /// </summary>
        private void ComputeDerivedTourInfoForFullyJointTour(List<IList> personsOnTour,
                                                             int[]       derivedTourRow)
        {
            int nAdults    = 0,
                nChildren  = 0,
                xFTWInTours= 0;

            foreach (var personOnTourRow in personsOnTour)
            {
                var personType = (PersonType)personOnTourRow.GetInt(col_fjLinkTable_ptype2);
                if (personType.IsChild())
                {
                    nChildren += 1;
                }
                else
                {
                    nAdults += 1;
                    // any one of the adults can be an FTW
                    if (personType == PersonType.FullTimeWorker)
                    {
                        xFTWInTours = 1;
                    }
                }
            }
            derivedTourRow[col_derivedTour_nAdults] = nAdults;
            derivedTourRow[col_derivedTour_nChildren] = nChildren;
            derivedTourRow[col_derivedTour_xFtwInTour] = xFTWInTours;
        }

        /// <summary>
        /// Maps each stop purpose to its count column; a masked stop purpose missing from this map
        /// makes CompileHalfTourInfoFromStops throw KeyNotFoundException.
        /// </summary>
        private Dictionary<OutingPurposes, int> GetStopPurposeToHalfTourColumnMap()
        {
            return new Dictionary<OutingPurposes, int>()
            {
                {OutingPurposes.School, col_halfTour_nSchool},
                {OutingPurposes.Work, col_halfTour_nWork},
                {OutingPurposes.University, col_halfTour_nUniver},
                {OutingPurposes.Meal, col_halfTour_nMeal},
                {OutingPurposes.Shop, col_halfTour_nShop},
                {OutingPurposes.PersonalBusiness, col_halfTour_nPerBus},
                {OutingPurposes.SocialRecreation, col_halfTour_nSocial},
                {OutingPurposes.Escort, col_halfTour_nEscort},
                {OutingPurposes.SchoolEscort, col_halfTour_nSchEsc}
            };
        }

        /// <summary>
        /// Zeroes both half tour rows and counts the stops of the tour by half tour and stop purpose.
        /// </summary>
        /// <param name="stopRows"></param>
        /// <param name="halfTour1Row"></param>
        /// <param name="halfTour2Row"></param>
        /// <param name="stopPurposeToHalfTourColumnMap"></param>
        private void CompileHalfTourInfoFromStops(
            List<IList> stopRows,
            int[] halfTour1Row,
            int[] halfTour2Row,
            Dictionary<OutingPurposes, int> stopPurposeToHalfTourColumnMap
            )
        {
            // Index 0 receives stops with halfTour 1 and index 1 those with halfTour 2; any other
            // halfTour value falls outside the list and throws.
            List<int[]> halfTourRows = new List<int[]> { halfTour1Row, halfTour2Row };
            // zero out the half tour
            for (int i = 0; i < halfTour1Row.Length; i++)
            {
                    // Both rows are cleared using the HalfTour1 length, so HalfTour2 must be at
                    // least as long.
                    halfTour1Row[i] = 0; halfTour2Row[i] = 0;
            }

            var stopPurposeMask = OutingPurposesExtensions.GetStopPurposeMask();
            foreach (var stop in stopRows)
            {
                int halfTourId = stop.GetInt(col_stop_halfTour) - 1;
                // Only the bits inside the stop purpose mask pick the column. Example: a stop with
                // halfTour 2 and purpose Shop adds 1 to halfTour2Row at the nShop offset.
                var stopPurose = (OutingPurposes)((int)stopPurposeMask & stop.GetInt(col_stop_purpose));
                halfTourRows[halfTourId][stopPurposeToHalfTourColumnMap[stopPurose]]++;
            }
        }

        /// <summary>
        /// returns a mapping between the outing purpose used to choose which submodel to use and the model that we use for non-mandatory purposes.
        /// The idea here is that we may have different submodels for submodel-worthy non-mandatory purposes. Mandatory tours (work and school)
        /// must be handled by their own logit model.
        /// </summary>
        /// <param name="ModelComponents"></param>
        /// <param name="outingPurposeMaskForSubmodelSelection"></param>
        /// <returns></returns>
        private Dictionary<OutingPurposes, TourModeChoiceLogit> MapSubmodels(
            Dictionary<string, ModelComponent> ModelComponents,
            out OutingPurposes outingPurposeMaskForSubmodelSelection
            )
        {
            // Parses keys such as Shop|Meal;SocialRecreation: ';' separates groups that each
            // become a key for the same submodel, and '|' joins names that are OR'd into one
            // group. Enum.Parse throws on an unknown name, and Dictionary.Add throws if two groups
            // produce the same combined purpose.
            outingPurposeMaskForSubmodelSelection = OutingPurposes.None;
            var output = new Dictionary<OutingPurposes, TourModeChoiceLogit>();
            foreach (var model in ModelComponents)
            {
                string[] componentPurposesList = model.Key.Split(';');
                foreach (var componentPurposes in componentPurposesList)
                {
                    string[] purposes = componentPurposes.Split('|');
                    OutingPurposes purpose = OutingPurposes.None;
                    foreach (string p in purposes)
                    {
                        OutingPurposes thisPurpose = (OutingPurposes)(Enum.Parse(typeof(OutingPurposes), p));
                        purpose |= thisPurpose;
                    }
                    outingPurposeMaskForSubmodelSelection |= purpose;
                    output.Add(purpose, model.Value as TourModeChoiceLogit);
                }
            }
            return output;
        }

        private Dictionary<ModelComponent, Dictionary<string, InputToSubmodelInputMap>> MapInputReferencesToAllSubmodelInputs()
        {
            // For each submodel, keys its input maps by the names Run uses; optional references
            // are stored as null so Run can test for them, and the submodel's Persons and
            // PersonsModeledData references are fed from PersonBaseData and PersonModeledData.
            var out1 = new Dictionary<ModelComponent, Dictionary<string, InputToSubmodelInputMap>>();
            foreach (var model in ModelComponents.Values)
            {
                var out2 = new Dictionary<string, InputToSubmodelInputMap>();
                out1.Add(model, out2);
                out2.Add("HouseholdBaseData",     new InputToSubmodelInputMap(DataReferences["HouseholdBaseData"], model.DataReferences["HouseholdBaseData"]));
                if (model.DataReferences.ContainsKey("HouseholdModeledData"))
                {
                      out2.Add("HouseholdModeledData",  new InputToSubmodelInputMap(DataReferences["HouseholdModeledData"], model.DataReferences["HouseholdModeledData"]));
                }
                else
                {
                    out2.Add("HouseholdModeledData", null);
                }
                if (model.DataReferences.ContainsKey("HouseholdPassData"))
                {
                    out2.Add("HouseholdPassData", new InputToSubmodelInputMap(DataReferences["HouseholdPassData"], model.DataReferences["HouseholdPassData"]));
                }
                else
                {
                    out2.Add("HouseholdPassData", null);
                }
                if (model.DataReferences.ContainsKey("Persons"))
                {
                    out2.Add("PersonBaseData",        new InputToSubmodelInputMap(DataReferences["PersonBaseData"], model.DataReferences["Persons"]));
                }
                else
                {
                    out2.Add("PersonBaseData", null);
                }
                if (model.DataReferences.ContainsKey("PersonsModeledData"))
                {
                    out2.Add("PersonModeledData",     new InputToSubmodelInputMap(DataReferences["PersonModeledData"], model.DataReferences["PersonsModeledData"]));
                }
                else
                {
                    out2.Add("PersonModeledData", null);
                }
                out2.Add("Tours", new InputToSubmodelInputMap(DataReferences["Tours"], model.DataReferences["Tours"]));
                out2.Add("HalfTour1", new InputToSubmodelInputMap(DataReferences["HalfTour1"], model.DataReferences["HalfTour1"]));
                out2.Add("HalfTour2", new InputToSubmodelInputMap(DataReferences["HalfTour2"], model.DataReferences["HalfTour2"]));
            }
            // DerivedTour columns are mapped onto the Tours reference of the FullyJointNMT and
            // Work submodels; no other submodel gets a DerivedTour entry.
            if (ModelComponents.ContainsKey("FullyJointNMT"))
            {
                out1[ModelComponents["FullyJointNMT"]].Add("DerivedTour", new InputToSubmodelInputMap(DataReferences["DerivedTour"], ModelComponents["FullyJointNMT"].DataReferences["Tours"]));
            }
            if (ModelComponents.ContainsKey("Work"))
            {
                out1[ModelComponents["Work"]].Add("DerivedTour", new InputToSubmodelInputMap(DataReferences["DerivedTour"], ModelComponents["Work"].DataReferences["Tours"]));
            }
            return out1;
        }

        /// <summary>
        /// Remembers the src ref -> target submodel ref column map and copies rows through it.
        /// </summary>
        private class InputToSubmodelInputMap
        {
            public IDataReference InputRef;
            public IDataReference TargetSubmodelRef;
            /// <summary>
            /// Computed once in the constructor and reused for every copy, so column matching is
            /// not repeated per tour.
            /// </summary>
            public Nullable<int>[] columnMap;
            public InputToSubmodelInputMap(IDataReference inputRef, IDataReference targetRef)
            {
                this.InputRef = inputRef;
                this.TargetSubmodelRef = targetRef;
                this.columnMap = targetRef.MapDestinationColumnsFromSource(inputRef);
            }
            public InputToSubmodelInputMap(IDataReference inputRef, IDataReference targetRef, Dictionary<string, string> destinationAliases)
            {
                this.InputRef = inputRef;
                this.TargetSubmodelRef = targetRef;
                this.columnMap = targetRef.MapDestinationColumnsFromSource(inputRef, destinationAliases);
            }
            /// <summary>
            /// Writes into row 0 of the target reference, the single row each submodel allocates.
            /// </summary>
            public void CopyData(IList inputRow)
            {
                this.TargetSubmodelRef.CopyMappedDataFromSource(0, this.columnMap, inputRow);
            }
        }
    }
}
