/*
 * Chooses a destination zone for each university tour and writes one output record per handled
 * tour. Run first loads and checks the configuration parameters, then the time-of-day tables and
 * column offsets. It then reads the first-tour file and the second-tour file in turn, and skips
 * tours whose purpose is not configured. For each remaining tour it picks a simulated arrival and
 * departure pair and feeds person, household, household-pass and tour values into the mode choice
 * logsum model. It then fills a shared per-zone matrix: logsum in column 0, distance in column 1
 * and a work-zone flag in column 2. A segmented location alternative set draws the destination
 * from that matrix. Household, home-zone and work-zone trackers let consecutive tours reuse
 * lookups, so the input order of households and tours matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// Destination Choice for University Tours
    /// Destination choice model for obligatory tours: adding work-interaction dummy variables.
    /// See: 
    /// \abmodelh\resources\prototype\B01_TourDC\TourDCWorkTourDestinationModel.xlsx
    /// sheets: TourDC-Univ, TourDCSummary-Univ
    /// </summary>
    public class TourDestinationChoiceUniversity : ModelComponent, ISizeFunctionConsumer, ISegmented, ILogsumUser
    {

        #region Member Variables

        /// <summary>
        /// log4net logger for this type; within this class it only records the output column count
        /// mismatch in GetOutputColumnSet.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Helper instance used to build the zone map for durable size-function coefficients and to
        /// copy mapped tour columns into the person row.
        /// </summary>
        private Utils.Utils utils = new Utils.Utils();

        /// <summary>
        /// Concretely typed logsum model; it is only assigned through the TourModeChoiceLogsum
        /// property, whose setter enforces this type.
        /// </summary>
        private SchoolLocationTourModeChoiceLogsum tourModeChoiceLogsum;

        /// <summary>
        /// Flattened 4x4 table of weights for the time-of-day pick, indexed arrive * 4 + return and
        /// filled by LoadSimulatedDistributionArrays.
        /// </summary>
        private double[] timeOfDayDistributions;
        /// <summary>
        /// Arrival value for each flattened time-of-day index; the same index chosen from
        /// timeOfDayDistributions selects the entry here and in the departures array.
        /// </summary>
        private double[] simulatedArrivalsForTODDistributionPick;
        private double[] simulatedDeparturesForTODDistributionPick;

        // Destination choice model will get the seed for every person by adding this offset to personTourId
        private int RandomSeedDecouplerOffset = 11;

        /// <summary>
        /// Starts at int.MaxValue and is replaced in the constructor by the model's zone count. It
        /// sizes locationValues and the logsum request, so it must hold the real count before Run.
        /// </summary>
        private readonly int NZONES = int.MaxValue;
        /// <summary>
        /// Sentinel for "no work zone". The work-zone flag code compares both the remembered and
        /// the new work zone against it before indexing.
        /// </summary>
        private readonly int NO_ZONE = -1;
        /// <summary>
        /// Number of arrival periods and of return periods; the flattened tables hold 4 * 4 = 16
        /// entries.
        /// </summary>
        private readonly int N_SIMULATED_TIME_PERIODS = 4;




        //  List of tour categories to handle (categories are explicit tour purposes, and not a hierarchical classification)
        private HashSet<int> tourPurposesToHandle;

        private bool fullyJointModel;
        /// <summary>
        /// These defaults never reach Run, because ReadyToRun throws unless each key is present and
        /// then overwrites the flag.
        /// </summary>
        private bool locationSetIsSegmented = false;
        private bool sizeFunctionIsSegmented = false;
        private bool usesTransitAccessMatrix = false;

        /// <summary>
        /// Text naming the tour purpose, used only in the console timing messages at the end of
        /// Run.
        /// </summary>
        private string tourPurposeDescription;


        //  Destination Choice components use a utility function called a location function to define utility for each alternative destination
        private ModelFramework.SizeFunction sizeFunction;

        /// <summary>
        /// Mapping of durable size-function coefficients onto zone columns, rebuilt on each Run and
        /// passed to SizeFunction.InitializeDurableLocationValues.
        /// </summary>
        private List<ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap { get; set; }

        /// <summary>
        /// Exposes the logsum model through its base type. Callers read Persons, Tours and the
        /// household references through it while Run maps columns.
        /// </summary>
        public TourModeChoiceLogit TourModeChoiceLogsum
        {
            get { return this.tourModeChoiceLogsum; }
            set
            {
                // The as-cast yields null for any other model type, so anything but a
                // SchoolLocationTourModeChoiceLogsum throws ArgumentException naming the supplied
                // type.
                if (value as SchoolLocationTourModeChoiceLogsum == null)
                {
                    throw new System.ArgumentException(String.Format("University Tour Destination Choice component uses a SchoolLocationTourModeChoiceLogsum, but a {0} was supplied to the TourModeChoiceLogsum property", value.GetType()));
                }
                this.tourModeChoiceLogsum = value as SchoolLocationTourModeChoiceLogsum;
            }
        }

        #endregion Member Variables

        /// <summary>
        /// Columns and references used in Run()
        /// </summary>
        int col_households_hhsize = -1;
        /// <summary>
        /// Each offset stays -1 until GetColumnOffsets resolves it by column name. Run must call
        /// that method before any of them index a row.
        /// </summary>
        int col_hhPass_hhId = -1;
        int col_hhPass_hhzon = -1;
        int col_hhPass_mnPass = -1;
        int col_hhPass_transPass = -1;
        int col_logsum_person_gender = -1;
        int col_logsum_person_ptype2 = -1;
        int col_tour_personId = -1;
        int col_tour_hhId = -1;
        int col_tour_persTourId = -1;
        int col_tour_tourPurp = -1;
        int col_tour_personType = -1;
        int col_tour_cType1 = -1;
        int col_tour_cType5 = -1;
        int col_tour_age = -1;
        int col_tour_male = -1;
        int col_tour_workZoneId = -1;
        int col_tour_homeZoneId = -1;
        int col_tour_nCars = -1;
        int col_tour_noCarsInHh = -1;
        int col_output_personId = -1;
        int col_output_persTourId = -1;
        int col_output_destZoneId = -1;
        int col_output_homeZoneId = -1;
        int col_halfTour_nMeal = -1;
        int col_simTour_arrival = -1;
        int col_simTour_departure = -1;
        int col_derivedValues_hhSizeLt3 = -1;

        /// <summary>
        /// Passes the Monte Carlo service and shared configuration to the base, then takes the zone
        /// count that sizes every per-zone array.
        /// </summary>
        public TourDestinationChoiceUniversity(ModelFramework.IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase):
            base(monteCarlo, modelComponentBase)
        {
            this.NZONES = modelComponentBase.numberOfZones;
        }

        /// <summary>
        /// Loads tourPurposeIds, fullyJoint, usesTransitAccessMatrix, locationSetIsSegmented,
        /// sizeFunctionIsSegmented and tourPurposeDescription into fields. It either throws
        /// ModelFrameworkException for a missing required key or returns true; it never returns
        /// false.
        /// </summary>
        private bool ReadyToRun()
        {
            if (this.ModelComponentBase.parameters == null ||
                !this.ModelComponentBase.parameters.ContainsKey("tourPurposeIds") ||
                !this.ModelComponentBase.parameters.ContainsKey("fullyJoint"))
            {
                System.Console.WriteLine("TourDestinationChoiceUniversity configuration is missing 'parameters' for tour purpose and/or fullyJoint. Include a line like e.g.: \n{0}", @"parameters = {'tourPurposeIds': [8,16,32,64], 'fullyJoint': false}");
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameters; tour purpose id and joint tour boolean are required in 'parameters' field of configuration file");
            }

            this.tourPurposesToHandle = new HashSet<int>();
            // Each entry is turned into text and parsed, so integers and numeric strings are both
            // accepted. Text that is not an integer makes Int32.Parse throw, and repeated ids
            // collapse in the HashSet.
            foreach (var id in this.ModelComponentBase.parameters["tourPurposeIds"] as IEnumerable)
            {
                Int32 id_int = Int32.Parse(id.ToString());
                this.tourPurposesToHandle.Add(id_int);
            }

            // Direct unboxing cast, so the stored parameter value must be a boxed bool.
            this.fullyJointModel = (bool)this.ModelComponentBase.parameters["fullyJoint"];

            if (!this.ModelComponentBase.parameters.ContainsKey("usesTransitAccessMatrix"))
            {
                System.Console.WriteLine("TourDestinationChoiceUniversity configuration is missing a parameter usesTransitAccessMatrix Include a line like e.g.: \n{0}", @"parameters = {'usesTransitAccessMatrix': false}");
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameters; usesTransitAccessMatrix is required in 'parameters' field of configuration file");
            }
            this.usesTransitAccessMatrix = (bool)this.ModelComponentBase.parameters["usesTransitAccessMatrix"];
            if (!this.ModelComponentBase.parameters.ContainsKey("locationSetIsSegmented"))
            {
                System.Console.WriteLine("TourDestinationChoiceUniversity configuration is missing a parameter locationSetIsSegmented Include a line like e.g.: \n{0}", @"parameters = {'locationSetIsSegmented': false}");
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameters; locationSetIsSegmented is required in 'parameters' field of configuration file");
            }
            this.locationSetIsSegmented = (bool)this.ModelComponentBase.parameters["locationSetIsSegmented"];

            if (!this.ModelComponentBase.parameters.ContainsKey("sizeFunctionIsSegmented"))
            {
                System.Console.WriteLine("TourDestinationChoiceUniversity configuration is missing a parameter sizeFunctionIsSegmented Include a line like e.g.: \n{0}", @"parameters = {'sizeFunctionIsSegmented': false}");
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameters; sizeFunctionIsSegmented is required in 'parameters' field of configuration file");
            }
            this.sizeFunctionIsSegmented = (bool)this.ModelComponentBase.parameters["sizeFunctionIsSegmented"];

            this.tourPurposeDescription = this.ModelComponentBase.parameters["tourPurposeDescription"].ToString();

            return true;
        }

        /// <summary>
        /// Resolves column offsets by name in the household, household-pass, logsum person, tour,
        /// output, half-tour, simulated-time and derived-segmentation references. Run passes only
        /// the first tour file and first output file, and reuses these offsets for the second files
        /// too, so both pairs must share a column layout.
        /// </summary>
        private void GetColumnOffsets(IDataReference tours, IDataReference zones, IDataReference outputTours, IDataReference halfTour)
        {
            this.col_households_hhsize = this.DataReferences["Households"].GetDataOffset("hhsize");

            this.col_hhPass_hhId = this.DataReferences["HouseholdPassModels"].GetDataOffset("hhId");
            this.col_hhPass_hhzon = this.DataReferences["HouseholdPassModels"].GetDataOffset("hhzon");
            this.col_hhPass_mnPass = this.DataReferences["HouseholdPassModels"].GetDataOffset("mnPass");
            this.col_hhPass_transPass = this.DataReferences["HouseholdPassModels"].GetDataOffset("transPass");

            // These offsets index the logsum model's own person row, so TourModeChoiceLogsum must
            // already be assigned.
            this.col_logsum_person_gender = this.tourModeChoiceLogsum.Persons.GetDataOffset("gender");
            this.col_logsum_person_ptype2 = this.tourModeChoiceLogsum.Persons.GetDataOffset("ptype2");

            this.col_tour_personId = tours.GetDataOffset("personId");
            this.col_tour_hhId = tours.GetDataOffset("hhId");
            this.col_tour_persTourId = tours.GetDataOffset("persTourId");
            this.col_tour_tourPurp = tours.GetDataOffset("tourPurp");
            this.col_tour_personType = tours.GetDataOffset("personType");
            this.col_tour_cType1 = tours.GetDataOffset("cType1");
            this.col_tour_cType5 = tours.GetDataOffset("cType5");
            this.col_tour_age = tours.GetDataOffset("age");
            this.col_tour_male = tours.GetDataOffset("male");
            this.col_tour_workZoneId = tours.GetDataOffset("workZoneId");
            this.col_tour_homeZoneId = tours.GetDataOffset("homeZoneId");
            this.col_tour_nCars = tours.GetDataOffset("nCars");
            this.col_tour_noCarsInHh = tours.GetDataOffset("noCarsInHh");

            this.col_output_personId = outputTours.GetDataOffset("personId");
            this.col_output_persTourId = outputTours.GetDataOffset("persTourId");
            this.col_output_destZoneId = outputTours.GetDataOffset("destZoneId");
            this.col_output_homeZoneId = outputTours.GetDataOffset("homeZoneId");

            // Offset of the meal count in a half-tour row; Run uses it to build the two fixed
            // half-tour rows.
            this.col_halfTour_nMeal = halfTour.GetDataOffset("nMeal");
            this.col_simTour_arrival = this.DataReferences["SimulatedTourArrDep"].GetDataOffset("arrival");
            this.col_simTour_departure = this.DataReferences["SimulatedTourArrDep"].GetDataOffset("departure");
            this.col_derivedValues_hhSizeLt3 = this.DataReferences["DerivedValueForHhSizeSegmentation"].GetDataOffset("hhSizeLt3");


            return;
        }

        /// <summary>
        /// Runs the whole destination choice for both tour files. Returns 0 on completion;
        /// configuration problems surface as exceptions from ReadyToRun.
        /// </summary>
        public override int Run()
        {
            DateTime tic = DateTime.Now;


            if (!ReadyToRun())
            {
                return -1;
            }

            // The logsum model is initialized before its references are mapped and filled below.
            TourModeChoiceLogsum.Initialize();

            // Enum.GetName returns null for an id not defined in OutingPurposes, and String.Join
            // prints that entry as empty text.
            var tourpurps = String.Join(",", tourPurposesToHandle.Select(x => Enum.GetName(typeof(OutingPurposes), x)).ToArray());
            System.Console.WriteLine("Tour Destination Choice Run method starting {0} for tour purposes {1} ", tic, tourpurps);


            //  Accumulate stats for verification
            LocationChoiceSummary unprintedStats = new LocationChoiceSummary();

            // Set up references used in Run()
            var firstToursDbfReference = (ModelFramework.DbfDataReference)DataReferences["FirstTours"];
            var secondToursDbfReference = (ModelFramework.DbfDataReference)DataReferences["SecondTours"];
            // The two tour files are processed in this order; each index pairs with the same index
            // in outputTours.
            DbfDataReference[] tours = new DbfDataReference[]
            {
                firstToursDbfReference, // mandatory
                secondToursDbfReference // non-mandatory
            };

            var outputFirstToursDbfReference = (ModelFramework.DbfDataReference)DataReferences["OutputFirstTours"];
            var outputSecondToursDbfReference = (ModelFramework.DbfDataReference)DataReferences["OutputSecondTours"];
            DbfDataReference[] outputTours = new DbfDataReference[]
            {
                outputFirstToursDbfReference, // mandatory
                outputSecondToursDbfReference // non-mandatory
            };

            // Single-row buffers: one receives the simulated arrival and departure for each tour,
            // the other the household-size segmentation flag.
            MemoryDataReference<double> simulatedTourArrDep = (ModelFramework.MemoryDataReference<double>)DataReferences["SimulatedTourArrDep"];
            MemoryDataReference<Int32> derivedSegmentationValues = (ModelFramework.MemoryDataReference<Int32>)DataReferences["DerivedValueForHhSizeSegmentation"];

            IDataReference zones = DataReferences["Zones"];
            IDataReference households = DataReferences["Households"];
            IDataReference householdPass = DataReferences["HouseholdPassModels"];
            IDataReference outputDestinationChoiceStats;
            // The statistics output is optional; when it is absent the reference stays null and
            // the summary is not written.
            DataReferences.TryGetValue("OutputDestinationChoiceStats", out outputDestinationChoiceStats);

            if (usesTransitAccessMatrix)
            {
                var transitAccessMatrix = this.MatrixReferences["TransitAccessMatrix"];
            }
            // Distance matrix; Run reads two of its tables by name, each as a row for the current
            // home zone.
            var distanceMatrix = this.MatrixReferences["DistanceMatrixOD"];

            ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(this.ModelComponentBase.sizeFunctionDurableCoeffMap, zones.Name);

            LoadSimulatedDistributionArrays();

            // Offsets are resolved after the time-of-day tables load and before the durable
            // size-function values and per-tour loop use them.
            GetColumnOffsets(tours[0], zones, outputTours[0], this.DataReferences["HalfTour"]);

            SizeFunction.InitializeDurableLocationValues(zones, ZonesSizeFunctionDurableCoeffMap);

            // The first and last intrinsic alternative values give the lowest and highest zone ids
            // handed to the choice set.
            int minZone = Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[0]), maxZone = Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[this.ModelComponentBase.altIntrinsicValues.Length - 1]);

            // Built from the first durable and transient coefficient rows, the size function and
            // the segment definitions. The generator seed keeps only the low 31 bits of
            // DateTime.Now.Ticks, so Convert.ToInt32 never overflows.
            LocationAlternativeSetWithSegmentation choices = new LocationAlternativeSetWithSegmentation(
                                    minZone,
                                    maxZone,
                                    this.ModelComponentBase.durableCoeffs[0],
                                    this.ModelComponentBase.transientCoeffs[0],
                                    this.SizeFunction,
                                    new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & 0x7fffffff)),
                                    this.SegmentDefinitions
                                );
            // When the Monte Carlo service is the concrete MonteCarlo type, its reproRandom is
            // given to the choice set as its reproducible random source.
            if (this.MonteCarlo is MonteCarlo) 
            {
                choices.ReproducibleRandom = (this.MonteCarlo as MonteCarlo).reproRandom;
            }

            // Shared per-zone matrix with row = zone id - 1. Column 0 holds the logsum, column 1
            // the home-zone distance and column 2 the work-zone flag, so
            // LocationCoefficientsLength must be at least 3. It is allocated once and carried
            // across tours and both files.
            double[,] locationValues = new double[NZONES, choices.LocationCoefficientsLength];

            int numberOfTransientFeatures = choices.TransientCoefficientsLength;



            // Column maps from source rows into the logsum model's references are built once here
            // and applied to every tour.
            var personToLogsum = tourModeChoiceLogsum.Persons.MapDestinationColumnsFromSource(tours[0]);
            // The logsum model's person row, edited in place for each tour.
            var personValues = (tourModeChoiceLogsum.Persons as MemoryDataReference<Int32>).FirstRow();
            var tourToLogsum = tourModeChoiceLogsum.Tours.MapDestinationColumnsFromSource(tours[0]);
            var householdBaseToLogsum = tourModeChoiceLogsum.HouseholdBaseData.MapDestinationColumnsFromSource(households);
            var householdModeledToLogsum = tourModeChoiceLogsum.HouseholdModeledData.MapDestinationColumnsFromSource(tours[0]);
            var householdPassToHousehold = tourModeChoiceLogsum.HouseholdPassData.MapDestinationColumnsFromSource(householdPass);
            var tourToSimulatedTour = tourModeChoiceLogsum.Tours.MapDestinationColumnsFromSource(DataReferences["SimulatedTourArrDep"]);

            // One row is allocated so that FirstRow returns a buffer that each tour overwrites and
            // copies into the logsum tour row.
            simulatedTourArrDep.AllocateDataRows(1);
            Double[] simulatedTourValues = simulatedTourArrDep.FirstRow();

            // Two half-tour rows that are all zero except nMeal = 1 in the second. They are copied
            // once into HalfTour1 and HalfTour2 and stay fixed for every tour.
            double[] halfTourMeal1 = new double[this.DataReferences["HalfTour"].GetRowLength()];
            double[] halfTourMeal2 = new double[this.DataReferences["HalfTour"].GetRowLength()];
            halfTourMeal2[col_halfTour_nMeal] = 1;
            var mealToHalfTourMap = ((IDataReference)tourModeChoiceLogsum.HalfTour1).MapDestinationColumnsFromSource(this.DataReferences["HalfTour"]);
            tourModeChoiceLogsum.HalfTour1.CopyMappedDataFromSource(0, mealToHalfTourMap, halfTourMeal1);
            tourModeChoiceLogsum.HalfTour2.CopyMappedDataFromSource(0, mealToHalfTourMap, halfTourMeal2);

            // The hhSizeLt3 flag in this row is set whenever the household changes and then handed
            // to the choice set as a segmentation value.
            derivedSegmentationValues.AllocateDataRows(1);
            Int32[] derivedSegmentationValueRow = derivedSegmentationValues.FirstRow();


            // The following are reset inside the loops as needed
            IList household = null;
            // Both arrays are the distance rows for the current home zone, replaced only when the
            // home zone changes.
            double[] currentAltOnPaAsIvt = null;
            double[] currentAltOnPaAsTime = null;
            // Household cursor for the forward scan; it is not reset between the two tour files.
            int householdIndex = 0;
            int numHouseholds = households.AllData.Count;

            // Built from the first output reference and used to open both output files, so both
            // must have the same four columns.
            var outputColumnSet = this.GetOutputColumnSet(outputTours[0]);
            // The work-zone flag in locationValues outlives a file, so its zone is kept across both.
            Int32 currentWorkZoneId = NO_ZONE;

            // Loop over tour categories, and do TDC for each
            for (int tourIndex = 0; tourIndex < tours.Length; tourIndex++)

            {
                // Each tour file is paired with the output file at the same index.
                var toursDbfReference = tours[tourIndex];
                var outputToursDbfReference = outputTours[tourIndex];

                // These trackers start with values that no real id can equal, so the first tour of
                // each file always triggers the household and home-zone lookups.
                Int32 currentHouseholdId = Int32.MinValue;
                Int32 currentHomeZoneId = Int32.MinValue;

                // The finally block closes the output file even when a tour throws part-way
                // through.
                try
                {
                    outputToursDbfReference.OpenFileForWriting(outputColumnSet);

                    // A tour enumerator and a household-pass chunker keyed on the home zone column
                    // are created per file and disposed when that file ends.
                    using (var chooseLocationRecords = toursDbfReference.GetEnumerator())
                    using (var zoneByHomes = new DbfDataChunker(householdPass as DbfDataReference, col_hhPass_hhzon))
                    {
                        var zoneByHomeChunker = zoneByHomes as DbfDataChunker;
                        List<IList> zoneData = null;
                        while (chooseLocationRecords.MoveNext())
                        {
                            var tour = (chooseLocationRecords.Current as IList);
                            // The tour is copied into the logsum model before the purpose check,
                            // so skipped tours still overwrite that row.
                            this.tourModeChoiceLogsum.Tours.CopyMappedDataFromSource(0, tourToLogsum, tour);
                            Int32 tourPurpose = Convert.ToInt32(tour[this.col_tour_tourPurp]);

                            // Tours with other purposes write no output and leave the household,
                            // home-zone and work-zone trackers untouched.
                            if (!tourPurposesToHandle.Contains(tourPurpose))
                            {
                                continue;
                            }

                            //  Update TOD tour variables

                            int todChoice = this.MonteCarlo.ChooseAmongWeightedAlternatives(timeOfDayDistributions, 1.0, tour.GetRandomIndex(this.col_tour_personId, this.col_tour_persTourId));
                            // The time-of-day draw is seeded from the person and person-tour ids,
                            // so each tour gets its own draw. Index k maps to arrival period k / 4
                            // and return period k % 4; for example, k = 6 gives arrival 1 and
                            // return 2.
                            simulatedTourValues[this.col_simTour_arrival] = simulatedArrivalsForTODDistributionPick[todChoice];
                            simulatedTourValues[this.col_simTour_departure] = simulatedDeparturesForTODDistributionPick[todChoice];

                            // Copies the simulated arrival and departure into the logsum model's
                            // tour row.
                            this.tourModeChoiceLogsum.Tours.CopyMappedDataFromSource(0, tourToSimulatedTour, simulatedTourValues);

                            Int32 personId = Convert.ToInt32(tour[this.col_tour_personId]);

                            // With a segmented size function, the tour row selects the active
                            // segment.
                            if (this.sizeFunctionIsSegmented)
                            {
                                (this.sizeFunction as SizeFunctionWithSegmentation).SetCurrentSegmentationValue("Tours", tour);
                            };

                            // update influencers
                            utils.CopyMappedDataFromSource(personValues, personToLogsum, tour);
                            // Gender is recoded as 1 when male is 1 and as 2 for any other value;
                            // the person type fills ptype2.
                            var gender = Convert.ToInt32(tour[this.col_tour_male]);
                            personValues[this.col_logsum_person_gender] = (gender == 1) ? 1 : 2;
                            personValues[this.col_logsum_person_ptype2] = tour.GetInt(this.col_tour_personType);

                            var householdId = Convert.ToInt32(tour[this.col_tour_hhId]);
                            // The household is looked up only when it differs from the last
                            // handled tour's household.
                            if (currentHouseholdId != householdId)
                            {
                                //  Possible that we have hit the end of the households array - reset and try again (this time failing if we don't find it)
                                int hasLooped = 0;
                                // Scans forward from the cursor and matches column 0 of each
                                // household row. When the end is reached once, the cursor wraps to
                                // 0; reaching the end a second time throws. For example, with 100
                                // households, the cursor at 50 and the id at index 10, the scan
                                // covers 50 to 99, wraps, then stops at 10. If tours follow
                                // household order, most lookups move only a few rows.
                                while (Convert.ToInt32((households.AllData[householdIndex] as IList)[0]) != householdId)
                                {
                                    Int32 foundHouseholdId = Convert.ToInt32((households.AllData[householdIndex] as IList)[0]);
                                    householdIndex++;
                                    if (householdIndex >= numHouseholds)
                                    {
                                        if (hasLooped > 0)
                                        {
                                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidRecord, String.Format("Households data is sorted improperly or does not contain household ID {0}", householdId));
                                        }
                                        hasLooped++;
                                        householdIndex = 0;
                                    }
                                }

                                // Household base data comes from the household row, while the
                                // modeled household data is mapped from the tour row itself.
                                household = households.AllData[householdIndex] as IList;
                                this.tourModeChoiceLogsum.HouseholdBaseData.CopyMappedDataFromSource(0, householdBaseToLogsum, household);
                                this.tourModeChoiceLogsum.HouseholdModeledData.CopyMappedDataFromSource(0, householdModeledToLogsum, tour);

                                // Flag is 1 for households of fewer than 3 persons; hhsize 2 gives
                                // 1 and hhsize 3 gives 0.
                                derivedSegmentationValueRow[col_derivedValues_hhSizeLt3] = (household.GetInt(col_households_hhsize) < 3) ? 1 : 0;

                                (choices as LocationAlternativeSetWithSegmentation).SetCurrentSegmentationValue("DerivedValueForHhSizeSegmentation", (IList)derivedSegmentationValueRow);
                            }

                            int homeZoneId = Convert.ToInt32(tour[this.col_tour_homeZoneId]);

                            // The home zone's household-pass records are fetched only on a
                            // home-zone change; otherwise zoneData from the previous tour is
                            // reused.
                            if (currentHomeZoneId != homeZoneId)
                            {
                                zoneData = zoneByHomeChunker.GetMatchingChunk(homeZoneId);
                            }

                            if (currentHouseholdId != householdId)
                            {
                                // Finds this household's pass record within the home zone's chunk;
                                // List.Find returns null when no record matches.
                                var zoneByHome = zoneData.Find(x => x.GetInt(this.col_hhPass_hhId) == householdId);
                                this.tourModeChoiceLogsum.HouseholdPassData.CopyMappedDataFromSource(0, householdPassToHousehold, zoneByHome);
                            }

                            // Zone ids are 1-based, while zone rows and distance arrays are
                            // 0-based.
                            int homeZoneIndex = homeZoneId - 1;
                            // Logsums are recomputed for every tour and every zone, because they
                            // depend on the person, household and simulated times just loaded.
                            double[] vars = tourModeChoiceLogsum.ComputeLogsums(1, NZONES);

                            for (int destZone = 0; destZone < NZONES; ++destZone)
                            {
                                double logsum = vars[destZone];
                                {
                                    locationValues[destZone, 0] = vars[destZone];

                                }
                            }

                            // Distances depend only on the home zone, so column 1 is refreshed
                            // only when it changes; the trackers reset per file, so each file's
                            // first tour refreshes it.
                            if (currentHomeZoneId != homeZoneId)
                            {
                                if (this.sizeFunctionIsSegmented)
                                {
                                    (this.sizeFunction as SizeFunctionWithSegmentation).SetCurrentSegmentationValue("Zones", (IList)zones.AllData[homeZoneIndex]);
                                }

                                var zoneToZone = zones.AllData[homeZoneIndex];

                                // The dapdist row is kept for the statistics, and the lnrtdist row
                                // fills column 1.
                                currentAltOnPaAsIvt = distanceMatrix["dapdist", homeZoneId];
                                currentAltOnPaAsTime = distanceMatrix["lnrtdist", homeZoneId];
                                for (int destZone = 0; destZone < NZONES; destZone++)
                                {
                                    double travelTime = currentAltOnPaAsTime[destZone];

                                    locationValues[destZone, 1] = travelTime;

                                }
                            }

                            int currentWorkZoneIdCandi;

                            currentWorkZoneIdCandi = Convert.ToInt32(tour[this.col_tour_workZoneId]);


                            // The previous work zone's flag is cleared before the new one is set,
                            // so a repeated zone ends at 1. For example, previous zone 12 and new
                            // zone 7 set row 11 to 0 and row 6 to 1. Either step is skipped when
                            // its zone is NO_ZONE.
                            bool resetLocationValues = true;
                            if (currentWorkZoneId != NO_ZONE)
                            {
                                locationValues[currentWorkZoneId - 1, 2] = 0;
                            }
                            if (currentWorkZoneIdCandi != NO_ZONE)
                            {
                                locationValues[currentWorkZoneIdCandi - 1, 2] = 1;
                            }


                            // Transient size-function values are cleared for each tour.
                            SizeFunction.TransientValues = null;

                            // resetLocationValues is true, so this is true for every tour and the
                            // choice set receives the matrix and null transient values each time.
                            bool newSkimValuesProvided = resetLocationValues || currentHomeZoneId != homeZoneId;

                            if (newSkimValuesProvided)
                            {
                                choices.LocationValues = locationValues;
                                choices.TransientValues = null;

                            }

                            // The destination draw is seeded like the time-of-day draw plus the
                            // decoupling offset. The result is a 1-based zone id, written as
                            // destZoneId; the id minus 1 indexes the distance row.
                            int tourModeChoice = choices.Choose(tour.GetRandomIndex(this.col_tour_personId, this.col_tour_persTourId) + RandomSeedDecouplerOffset);
                            int tourModeChoiceIndex = tourModeChoice - 1;

                            // Row sized to the output header; only the four offset columns are
                            // filled.
                            object[] row = new object[outputToursDbfReference.Header.Count];
                            row[this.col_output_personId] = personId;
                            row[this.col_output_persTourId] = Convert.ToInt32(tour[this.col_tour_persTourId]); // for output only
                            row[this.col_output_homeZoneId] = Convert.ToInt32(tour[this.col_tour_homeZoneId]); // for output only
                            row[this.col_output_destZoneId] = tourModeChoice;
                            outputToursDbfReference.WriteRecord(row);

                            // Records the home zone, the chosen zone and the dapdist distance to
                            // the chosen zone for the summary.
                            unprintedStats.AddStat(homeZoneId, tourModeChoice, currentAltOnPaAsIvt[tourModeChoiceIndex]);

                            // Remember home and work zones for any duplicate tours in a household (save creating new LC functions)
                            currentHouseholdId = householdId;
                            currentHomeZoneId = homeZoneId;
                            currentWorkZoneId = currentWorkZoneIdCandi;
                        }
                    }
                }
                finally
                {
                    // Closing happens per file, before the second file's output is opened.
                    outputToursDbfReference.CloseFile();
                }
            }


            // The summary covers tours from both files and is written once, after the loop.
            if (outputDestinationChoiceStats != null)
                unprintedStats.WriteSummary((IOutputDataReference)outputDestinationChoiceStats);

            DateTime toc = DateTime.Now;
            TimeSpan duration = toc - tic;
            System.Console.WriteLine("Tour Destination Choice for {0} finished in {1} hr {2} min {3} sec",
                this.tourPurposeDescription, duration.Hours, duration.Minutes, duration.Seconds);

            System.Console.WriteLine("Saving data...");
            // This span is measured from tic again, so subtracting duration leaves only the time
            // between the two clock readings after the loop.
            var durationWriteData = DateTime.Now - tic;
            var durWriteFinal = durationWriteData - duration;
            System.Console.WriteLine("Tour Destination Choice for {0} wrote data in = {1} hr {2} min {3} sec",
                this.tourPurposeDescription, durWriteFinal.Hours, durWriteFinal.Minutes, durWriteFinal.Seconds);
            return 0;
        }

        /// <summary>
        /// Builds the numeric column definitions for the output file: widths 10, 1, 4 and 4 in
        /// DataNames order, all with zero decimals. The output reference must name exactly four
        /// columns; otherwise the mismatch is logged and thrown.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference output)
        {
            var outputColumns = new int[] {
                10,
                1,
                4,
                4
            };

            // Left at its default, so every output column has zero decimal places.
            var outputColumnDecimals = new int[output.DataNames.Count];

            var outputColumnSet = new List<DbfDataReference.ColumnDefinition>();

            if (output.DataNames.Count != outputColumns.Length)
            {
                var msg = string.Format("Number of output columns in output data reference '{0}'  do not match expected number ({1}) in code", 
                                                            output.Name, outputColumns.Length);
                log.Error(msg);
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, msg);

            }
            for (int i = 0; i < output.DataNames.Count; i++)
            {
                outputColumnSet.Add(new DbfDataReference.ColumnDefinition(output.DataNames[i], DbfDataReference.ColumnDefinition.DbfDataType.Numeric, outputColumns[i], outputColumnDecimals[i]));
            }

            return outputColumnSet;
        }

        /// <summary>
        /// Flattens the 4x4 distribution, arrival and departure tables in row-major order, so entry
        /// [a][r] lands at a * 4 + r; for example, [2][3] lands at 11. Each table must have at
        /// least 4 rows of at least 4 values.
        /// </summary>
        private void LoadSimulatedDistributionArrays()
        {
            MemoryDataReference<double> distributionMemDataRef = (ModelFramework.MemoryDataReference<double>)DataReferences["TimeOfDayArriveReturnDistribution"];
            MemoryDataReference<double> arrivalMemDataRef = (ModelFramework.MemoryDataReference<double>)DataReferences["ArrivalTimes"];
            MemoryDataReference<double> departureMemDataRef = (ModelFramework.MemoryDataReference<double>)DataReferences["DepartureTimes"];

            this.timeOfDayDistributions = new Double[N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS];
            this.simulatedArrivalsForTODDistributionPick = new Double[N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS];
            this.simulatedDeparturesForTODDistributionPick = new Double[N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS];
            for (int arrive_index = 0; arrive_index < N_SIMULATED_TIME_PERIODS; arrive_index++)
            {
                for (int return_index = 0; return_index < N_SIMULATED_TIME_PERIODS; return_index++)
                {
                    this.timeOfDayDistributions[arrive_index * N_SIMULATED_TIME_PERIODS + return_index] = distributionMemDataRef.Data[arrive_index][return_index];
                    this.simulatedArrivalsForTODDistributionPick[arrive_index * N_SIMULATED_TIME_PERIODS + return_index] = arrivalMemDataRef.Data[arrive_index][return_index];
                    this.simulatedDeparturesForTODDistributionPick[arrive_index * N_SIMULATED_TIME_PERIODS + return_index] = departureMemDataRef.Data[arrive_index][return_index];
                }
            }
            return;
        }

        /// <summary>
        /// Size function shared with the choice set. Run initializes its durable values and, when
        /// segmented, sets its segment per tour and per home zone.
        /// </summary>
        public ModelFramework.SizeFunction SizeFunction
        {
            get
            {
                return sizeFunction;
            }
            set
            {
                sizeFunction = (ModelFramework.SizeFunction)value;
            }
        }

        /// <summary>
        /// Segment definitions passed to the location alternative set when Run creates it, so they
        /// must be assigned before Run.
        /// </summary>
        public SegmentDefinition[] SegmentDefinitions { get; set; }
    }

}
