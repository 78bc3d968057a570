using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using log4net;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// Do usual workplace location choice component
    /// </summary>
    public class UsualWorkplaceLocation : ModelComponent, ISizeFunctionConsumer, ISegmented, ILogsumUser
    {
        #region Class / struct objects
        /// <summary>
        /// Placeholder only; the constructor replaces it with the configured zone count, which
        /// sizes every per-zone array in Run.
        /// </summary>
        private readonly int NZONES = 2147483647;
        private Utils.Utils utils = new Utils.Utils();
        /// <summary>
        /// Added to personId to form the seed for the location draw, so it differs from the
        /// time-of-day and CBD/suburb draws that are seeded with the bare personId.
        /// </summary>
        private int RandomSeedDecouplerOffset = 12;
        /// <summary>
        /// Floor for size terms. Its log stands in for the size term of zones with no employment,
        /// and it also bounds the damping factor from below so that Math.Log stays finite.
        /// </summary>
        private double ZeroTolerance = 1.0e-9;
        /// <summary>
        /// A zone's damping capacity is this scale times its tot_emp. For example, tot_emp 100 at
        /// scale 1.2 gives a capacity of 120 workers; after 60 choices the damping is (120-60)/120
        /// = 0.5, whose log is about -0.693.
        /// </summary>
        private double TotEmpUpperBoundScale = 1.2;
        private SizeFunctionWithSegmentation sizeFunctionWithSegmentation;
        private UsualWorkplaceLocationTourModeChoiceLogsum tourModeChoiceLogsum;

        /// The value of 2D composite segmentation is computed using SegmentationUtil.CompositeSegmentation apriori
        /// The values for illegal combinations of person type and income segmentation are set to -1
        /// The indices of these arrays are person type (dimension 1) and income segment (dimension 2)
        private int[][] compositeSegmentationMap = new int[][] 
            {
                new int[] {-1, -1, -1, -1, -1},
                new int[] {-1, -1, -1, -1, -1},
                new int[] {-1, -1, -1, -1, -1},
                new int[] {-1, -1, -1, -1, -1},
                new int[] {-1, -1, -1, -1, -1},
                new int[] {50, 51, 52, 53, 54},
                new int[] {60, 61, 62, 63, 64},
                new int[] {-1, -1, -1, -1, -1},
                new int[] {-1, -1, -1, -1, -1}
            };

         private List<Utils.ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap
        {
            get;
            set;

        }
        // locationValues references
        private int offset_locationValueIntraz = 1;
        private int offset_locationValueLnDist = 2;
        private int offset_locationValueRtDist = 3;
        private int offset_locationValueMixDen = 4;
        private int offset_locationValueTermT = 5;
        private int offset_locationValueTWACC = 6;
        private int offset_locationValueLogsum;

        // reference to columns in referenced data table "Persons"
        private int col_persons_id = -1;
        private int col_persons_hhId = -1;
        private int col_persons_ptype = -1;
        private int col_persons_hhinc5s = -1;
        private int col_persons_hhzon = -1;
        private int col_persons_noRegWkPlc = -1;
        private int col_persons_hhsize = -1;
        private int col_persons_hworkers = -1;
        private int col_persons_hadults = -1;
        private int col_persons_nCars = -1;
        private int col_persons_noCarsInHh = -1;
        private int col_persons_wkGtCarGt0 = -1;
        private int col_persons_hh1Person = -1;
        private int col_persons_age = -1;
        private int col_persons_female = -1;

        // references columns in referenced data table "Zones"
        private int col_zones_tot_emp = -1;
        private int col_zones_CBD = -1;
        private int col_zones_term = -1;
        private int col_zones_mixdens = -1;

        // reference to columns in referenced data table "HouseholdBaseData"
        private int col_logsumHhBase_hhzon = -1;

        // reference to columns in referenced data table "Persons"
        private int col_logsumPerson_hhinc5s = -1;
        private int col_logsumPerson_hhsize = -1;
        private int col_logsumPerson_hworkers = -1;
        private int col_logsumPerson_hadults = -1;
        private int col_logsumPerson_nCars = -1;
        private int col_logsumPerson_noCarsInHh = -1;
        private int col_logsumPerson_wkGtCarGt0 = -1;
        private int col_logsumPerson_hh1Person = -1;
        private int col_logsumPerson_age = -1;

        // reference to columns in referenced data table "Tours"
        private int col_logsumTours_arrival = -1;
        private int col_logsumTours_departure = -1;

        // reference to columns in referenced data table "DerivedValues" (part of "modelComponentConfig.json")
        private int col_derived_workerXIncomeSegment = -1;

        // reference to columns in referenced data table "OutputWorkplaceLocation"
        private int col_output_personId = -1;
        private int col_output_hhId = -1;
        private int col_output_hhzon = -1;
        private int col_output_noRegWkPlc = -1;
        private int col_output_workzoneId = -1;
        private int col_output_logsum = -1;
        private int col_output_logRtToWk = -1;
        private int col_output_wlkTraccWk = -1;
        private int col_output_wkPlcInCBD = -1;
        private int col_output_wkPlcInSub = -1;

        #endregion Class / struct objects
        /// <summary>
        /// Initializes a new instance of the UsualWorkplaceLocation class.
        /// </summary>
        /// <param name="monteCarlo">
        /// Monte Carlo object
        /// </param>
        /// <param name="modelComponentBase">
        /// Initial values
        /// </param>
        public UsualWorkplaceLocation(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
            // Must be set before Run, because the location, transient and zone-size arrays are all
            // allocated with this length.
            this.NZONES = modelComponentBase.numberOfZones;
            if (modelComponentBase.parameters != null) {
                if (modelComponentBase.parameters.ContainsKey("ZeroTolerance")) {
                    // Parsed with Double.Parse under the current culture; a value that cannot be
                    // parsed throws FormatException and stops construction.
                    this.ZeroTolerance = System.Double.Parse(modelComponentBase.parameters["ZeroTolerance"].ToString());
                }
                if (modelComponentBase.parameters.ContainsKey("TotEmpUpperBoundScale")) {
                    this.TotEmpUpperBoundScale = System.Double.Parse(modelComponentBase.parameters["TotEmpUpperBoundScale"].ToString());
                }
            }
        }

        /// <summary>
        /// Gets/Sets Size Function.
        /// </summary>
        /// <value></value>
        /// <exception cref="ArgumentException">Will throw an exception if the argument is of the wrong type</exception> 
        public SizeFunction SizeFunction
        {
            get { return this.sizeFunctionWithSegmentation; }
            set
            {
                // A null value also fails the is-test, so null is rejected with ArgumentException
                // as well.
                if (!(value is SizeFunctionWithSegmentation))
                {
                    throw new ArgumentException("School Location component uses a SizeFunctionWithSegmentation, but a SizeFunction was supplied", "SizeFunction");
                }

                this.sizeFunctionWithSegmentation = value as SizeFunctionWithSegmentation;
            }
        }

        /// <summary>
        /// Gets/Sets Segment Definitions.
        /// </summary>
        /// <value></value>
        public SegmentDefinition[] SegmentDefinitions
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets Tour Mode Choice Logistic Function.
        /// </summary>
        /// <value></value>
        /// <exception cref="ArgumentException">Will throw an exception if the argument is of the wrong type</exception> 
        public TourModeChoiceLogit TourModeChoiceLogsum
        {
            get { return this.tourModeChoiceLogsum; }
            set
            {
                // Only the workplace-specific logsum type is accepted, because ReadyToRun and Run
                // use its HouseholdBaseData, Tours and Persons references.
                if (!(value is UsualWorkplaceLocationTourModeChoiceLogsum))
                {
                    throw new ArgumentException(String.Format("Workplace Location component uses a UsualWorkplaceLocationTourModeChoiceLogsum, but a {0} was supplied", value.GetType()), "TourModeChoiceLogsum");
                }

                this.tourModeChoiceLogsum = value as UsualWorkplaceLocationTourModeChoiceLogsum;
            }
        }

        #region BoilerPlate

        /// <summary>
        /// Log4net logger for logging.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Validation method for when its ready to run.
        /// </summary>
        /// <returns>
        /// True if its ready to run, throws otherwise.
        /// </returns>
        public bool ReadyToRun()
        {
            //
            // "Persons" reference for "OutputWorkplaceLocation".
            // "Persons" is dynamically added by the JSON depending on the entity we're modeling. It is a table required by the component that
            // attributes of all entities we want to model are sent from the Controller to the component.
            //
            IDataReference pw = this.DataReferences["Persons"];
            // Column offsets must be resolved here before Run reads any row. Run always calls this
            // first.
            this.col_persons_id = pw.GetDataOffset("personId");
            this.col_persons_hhId = pw.GetDataOffset("hhId");
            this.col_persons_ptype = pw.GetDataOffset("ptype");
            this.col_persons_hhinc5s = pw.GetDataOffset("hhinc5s");
            this.col_persons_hhzon = pw.GetDataOffset("hhZon");
            this.col_persons_noRegWkPlc = pw.GetDataOffset("noRegWkPlc");
            this.col_persons_hhsize = pw.GetDataOffset("hhsize");
            this.col_persons_hworkers = pw.GetDataOffset("hworkers");
            this.col_persons_hadults = pw.GetDataOffset("hadults");
            this.col_persons_nCars = pw.GetDataOffset("nCars");
            this.col_persons_noCarsInHh = pw.GetDataOffset("noCarsInHh");
            this.col_persons_wkGtCarGt0 = pw.GetDataOffset("wkGtCarGt0");
            this.col_persons_hh1Person = pw.GetDataOffset("hh1Person");
            this.col_persons_age = pw.GetDataOffset("age");
            this.col_persons_female = pw.GetDataOffset("female");

            //
            // "Zones" reference for "OutputWorkplaceLocation".
            //
            IDataReference z = this.DataReferences["Zones"];
            this.col_zones_tot_emp = z.GetDataOffset("tot_emp");
            this.col_zones_CBD = z.GetDataOffset("CBD");
            this.col_zones_term = z.GetDataOffset("term_time");
            this.col_zones_mixdens = z.GetDataOffset("mix_dens");

            //
            // Logsum definitions for tours, persons, and hh zone.
            //
            IDataReference tmc_pw = this.tourModeChoiceLogsum.DataReferences["Persons"];
            // Requires TourModeChoiceLogsum to have been assigned before this runs.
            this.col_logsumHhBase_hhzon = this.tourModeChoiceLogsum.HouseholdBaseData.GetDataOffset("hhzon");

            this.col_logsumPerson_hhinc5s = tmc_pw.GetDataOffset("hhinc5s");
            this.col_logsumPerson_hhsize = tmc_pw.GetDataOffset("hhsize");
            this.col_logsumPerson_hworkers = tmc_pw.GetDataOffset("hworkers");
            this.col_logsumPerson_hadults = tmc_pw.GetDataOffset("hadults");
            this.col_logsumPerson_nCars = tmc_pw.GetDataOffset("nCars");
            this.col_logsumPerson_noCarsInHh = tmc_pw.GetDataOffset("noCarsInHh");
            this.col_logsumPerson_wkGtCarGt0 = tmc_pw.GetDataOffset("wkGtCarGt0");
            this.col_logsumPerson_hh1Person = tmc_pw.GetDataOffset("hh1Person");
            this.col_logsumPerson_age = tmc_pw.GetDataOffset("age");

            IDataReference tmc_tr = this.tourModeChoiceLogsum.DataReferences["Tours"];
            this.col_logsumTours_arrival = tmc_tr.GetDataOffset("arrival");
            this.col_logsumTours_departure = tmc_tr.GetDataOffset("departure");

            //
            // "DerivedValues" reference for "OutputWorkplaceLocation".
            //
            IDataReference dv = this.DataReferences["DerivedValues"];
            this.col_derived_workerXIncomeSegment = dv.GetDataOffset("workerXIncomeSegment");

            //
            // "OutputWorkplaceLocation" reference for "OutputWorkplaceLocation"
            //
            IDataReference owp = this.DataReferences["OutputWorkplaceLocation"];
            this.col_output_personId = owp.GetDataOffset("personId");
            this.col_output_hhId = owp.GetDataOffset("hhId");
            this.col_output_hhzon = owp.GetDataOffset("hhzon");
            this.col_output_noRegWkPlc = owp.GetDataOffset("noRegWkPlc");
            this.col_output_workzoneId = owp.GetDataOffset("workzoneId");
            this.col_output_logsum = owp.GetDataOffset("logsum");
            this.col_output_logRtToWk = owp.GetDataOffset("logRtToWk");
            this.col_output_wlkTraccWk = owp.GetDataOffset("wlkTraccWk");
            this.col_output_wkPlcInCBD = owp.GetDataOffset("wkPlcInCBD");
            this.col_output_wkPlcInSub = owp.GetDataOffset("wkPlcInSub");

            return true;
        }

        /// <summary>
        /// Component main execution method.
        /// </summary>
        /// <returns>
        /// Zero if successful.
        /// </returns>
        public override int Run()
        {
            if (!this.ReadyToRun())
            {
                return -1;
            }

            // Initialized only after ReadyToRun has resolved the logsum column offsets.
            this.tourModeChoiceLogsum.Initialize();

            LocationChoiceSummary summary = new LocationChoiceSummary();

            //
            // Persons (dynamic)
            //
            ModelFramework.DbfDataReference pwDbf = this.DataReferences["Persons"] as DbfDataReference;

            //
            // Workplace Location
            //
            ModelFramework.DbfDataReference owpDbf = this.DataReferences["OutputWorkplaceLocation"] as DbfDataReference;

            //
            // Zone Attributes
            //
            IDataReference zonesInput = this.DataReferences["Zones"];

            //
            // Derived Values
            //
            IDataReference derivedValues = this.DataReferences["DerivedValues"];

            //
            // District Distance Matrix
            //
            MatrixReaderDataReference distReader = this.MatrixReferences["DistanceMatrixOD"];

            //
            // Transit Access Matrix
            //
            MatrixReaderDataReference transitAccess = this.MatrixReferences["TransitAccessMatrix"];

            //
            // Statistics
            //
            IOutputDataReference statsOutput = this.DataReferences["OutputWorkplaceLocationStats"] as IOutputDataReference;

            //
            // Segmentation/sizeFunctionDurableCoeffMap
            //
            this.ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(this.ModelComponentBase.sizeFunctionDurableCoeffMap, zonesInput.Name);

            //
            // Intitialize the simulated distribution arrays for TOD
            //
            LoadSimulatedDistributionArrays();

            //
            // Initialize the durable values in local storage
            //
            this.SizeFunction.InitializeDurableLocationValues(zonesInput, this.ZonesSizeFunctionDurableCoeffMap);

            //
            // Create an AlternativeSetWithSegmentation. It will be re-used across all persons by
            // notifying it when a segment has changed.
            // MonteCarlo is intentionally excluded here.  One cannot just re-use the same object and expect repro results.
            //
            LocationAlternativeSetWithSegmentation locationSet = new LocationAlternativeSetWithSegmentation(
                Convert.ToInt32(ModelComponentBase.altIntrinsicValues[0]),
                Convert.ToInt32(ModelComponentBase.altIntrinsicValues[ModelComponentBase.altIntrinsicValues.Length - 1]),
                ModelComponentBase.durableCoeffs[0],
                ModelComponentBase.transientCoeffs[0],
                this.sizeFunctionWithSegmentation,
                new MonteCarloRandomGenerator(System.Convert.ToInt32(DateTime.Now.Ticks & int.MaxValue)),
                this.SegmentDefinitions);
            // When the concrete MonteCarlo is used, its reproducible generator replaces the
            // time-seeded one passed above, so the location draws can be repeated.
            if (this.MonteCarlo is MonteCarlo)
                locationSet.ReproducibleRandom = (this.MonteCarlo as MonteCarlo).reproRandom;

            //
            // volume tables
            //
            double[,] locationValuesTables = new double[NZONES, locationSet.LocationCoefficientsLength];
            // Column 0 holds the log of each zone's size damping. It starts at 0 (log of 1,
            // meaning no damping), except for zones with zero employment, which are set below.
            double[,] transientValuesTables = new double[NZONES, locationSet.TransientCoefficientsLength];

            //
            // incrementally maintained zonal sizes
            //
            double[] zonesize = new double[NZONES];

            // With the default 1e-9 this is about -20.72, which effectively rules out a zone
            // unless nothing else is available.
            double lnZeroTolerance = System.Math.Log(ZeroTolerance);
            // Row z of the zone data is taken to be zone z+1; the chosen workId is mapped back the
            // same way with workId - 1.
            for (int z = 0; z < NZONES; ++z)
            {
                IList zoneInput = zonesInput.AllData[z] as IList;

                //
                // Is lack of total employment a problem.  Put in minimal employment level if no employment reported.
                //
                double temp = zoneInput.GetDouble(this.col_zones_tot_emp);
                if (temp == 0.0)
                {
                    transientValuesTables[z, 0] = lnZeroTolerance;
                }

                locationValuesTables[z, this.offset_locationValueMixDen] = zoneInput.GetDouble(this.col_zones_mixdens);
                // The flag is 1 only when term_time is exactly 5.0; any other value gives 0.
                locationValuesTables[z, this.offset_locationValueTermT] = (zoneInput.GetDouble(this.col_zones_term) == 5.0) ? 1.0 : 0.0;
            }

            //
            // Prepare a working buffer
            //
            double[][] derivedDataBuffer = new double[1][];
            // A single-row buffer is installed as AllData, so segmentation reads whatever value is
            // written into this row for each person.
            derivedDataBuffer[0] = utils.PrepareInitialValueVector(derivedValues.DataNames.Count);
            derivedValues.AllData = derivedDataBuffer;

            //
            // Prepare a tour 
            //
            int[] logsumHouseholdBase = (this.tourModeChoiceLogsum.HouseholdBaseData as MemoryDataReference<int>).FirstRow();
            double[] tours = (this.tourModeChoiceLogsum.Tours as MemoryDataReference<double>).FirstRow();

            //
            // and build a reusable person buffer for tour mode choice logsum class
            //
            double[][] tourModeChoicePersonsDataBuffer = new double[1][];
            // This is the same single-row pattern for the logsum's Persons table; every person
            // overwrites row 0.
            tourModeChoicePersonsDataBuffer[0] = utils.PrepareInitialValueVector(this.tourModeChoiceLogsum.Persons.DataNames.Count);
            this.tourModeChoiceLogsum.Persons.AllData = tourModeChoicePersonsDataBuffer;

            //
            // map data columns between Persons and TMCL data reference sets
            //
            int?[] pw2tmclPersonMap = this.tourModeChoiceLogsum.Persons.MapDestinationColumnsFromSource(pwDbf);

            //
            // Write output to DBF
            //
            List<ModelFramework.DbfDataReference.ColumnDefinition> owpDbfColumnList =
                new List<DbfDataReference.ColumnDefinition>(3);
                // These names must match the offsets resolved from OutputWorkplaceLocation in
                // ReadyToRun. The width of 4 on workzoneId limits it to four digits.
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "personId",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    10,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "hhId",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    10,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "hhzon",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    10,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "noRegWkPlc",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    1,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "workzoneId",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    4,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "logsum",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    10,
                    5));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "logRtToWk",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    10,
                    5));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "wlkTraccWk",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    1,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "wkPlcInCBD",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    1,
                    0));
                owpDbfColumnList.Add(new DbfDataReference.ColumnDefinition(
                    "wkPlcInSub",
                    DbfDataReference.ColumnDefinition.DbfDataType.Float,
                    1,
                    0));

            // The finally block closes the output file even if reading persons or choosing a
            // location throws.
            try
            {
                owpDbf.OpenFileForWriting(owpDbfColumnList);

                //
                // Main per-person chunk
                //
                DbfDataChunker pwDbfChunker = new DbfDataChunker(pwDbf, this.col_persons_hhzon);
                try
                {
                    //
                    // previousHhZone tracking used for cache invalidation.  Initial value must ensure that invalidated in the initial case.
                    //
                    int previousZoneId = Int32.MinValue;
                    int previousHhIncomeSegment = Int32.MinValue;
                    double[] rtDistRow = null;
                    object[] owpOutput = null;
                    double[] transitAccessRow = null;
                    List<IList> dataFromDbf = new List<IList>();
                    int? hhZone = Int32.MinValue;

                    while (true)
                    {
                        //
                        // read in one chunk of persons; will temporarily block; batchSize unimportant for TMCL unless huge
                        //
                        if (!pwDbfChunker.GetNextChunk(ref dataFromDbf, ref hhZone))
                        {
                            break;
                        }

                        //
                        // notice we very intentionally ignore member zoneId here
                        //
                        foreach (IList persons in dataFromDbf)
                        {
                            int personId = Convert.ToInt32(persons[this.col_persons_id]);
                            int hhId = persons.GetInt(this.col_persons_hhId);
                            int ptype = Convert.ToInt32(persons[this.col_persons_ptype]);
                            int hhIncomeSeg = Convert.ToInt32(persons[this.col_persons_hhinc5s]);

                            //
                            // hhZone
                            //
                            int currentZoneId = (int)hhZone;

                            // Zone ids are 1-based, while array indices are 0-based.
                            int hhZoneOrigin = currentZoneId - 1;
                            int noRegWkPlc = Convert.ToInt32(persons[this.col_persons_noRegWkPlc]);
                            int workzoneId = -1;

                            // With 0/1 flags this is 1 only when both flags are 0. For example,
                            // 1-0-0 = 1, while 1-1-0 = 0 and 1-0-1 = 0.
                            int FreeCarCondition = 1 - Convert.ToInt32(persons[this.col_persons_wkGtCarGt0]) - Convert.ToInt32(persons[this.col_persons_noCarsInHh]);

                            // Defaults are written as-is for persons without a regular workplace:
                            // workzoneId -1 and all other values 0.
                            owpOutput = new object[owpDbf.DataNames.Count];
                            owpOutput[this.col_output_personId] = personId;
                            owpOutput[this.col_output_hhId] = hhId;
                            owpOutput[this.col_output_hhzon] = currentZoneId;
                            owpOutput[this.col_output_noRegWkPlc] = noRegWkPlc;
                            owpOutput[this.col_output_workzoneId] = workzoneId;
                            owpOutput[this.col_output_logsum] = 0;
                            owpOutput[this.col_output_logRtToWk] = 0;
                            owpOutput[this.col_output_wlkTraccWk] = 0;
                            owpOutput[this.col_output_wkPlcInCBD] = 0;
                            owpOutput[this.col_output_wkPlcInSub] = 0;

                            // These persons are written and skipped before any draw, so they do
                            // not fill any zone or change the cached zone rows.
                            if (1 == noRegWkPlc)
                            {
                                owpDbf.WriteRecord(owpOutput);
                                continue; // this person doesn't have a regular workplace. Go to next person in the list
                            }

                            // Indexed by ptype, then by hhinc5s. Only person-type rows 5 and 6
                            // hold segment values.
                            int compositeSegment = this.compositeSegmentationMap[ptype][hhIncomeSeg];
                            // The size function and alternative set are notified only when the
                            // segment changes between consecutive persons.
                            if (previousHhIncomeSegment != compositeSegment)
                            {
                                // Send notifications that the segment has changed
                                derivedDataBuffer[0][this.col_derived_workerXIncomeSegment] = compositeSegment;
                                this.sizeFunctionWithSegmentation.SetCurrentSegmentationValue("DerivedValues", derivedDataBuffer[0], false);
                                locationSet.SetCurrentSegmentationValue("DerivedValues", derivedDataBuffer[0], false);
                            }

                            //
                            // Copy person attributes relevant to TMCL into the tour mode choice person data buffer.
                            //
                            this.tourModeChoiceLogsum.Persons.CopyMappedDataFromSource(0, pw2tmclPersonMap, persons);

                            //
                            // Simulate Tour Data 
                            //
                            this.SimulateTourDataInLogsum(tours, this.MonteCarlo, personId);


                            //
                            // Set HouseholdBase attributes in TMCL
                            //
                            logsumHouseholdBase[this.col_logsumHhBase_hhzon] = (int)hhZone;

                            //
                            // compute new logsum values
                            //
                            double[] logSum = this.tourModeChoiceLogsum.ComputeLogsums(1, NZONES);
                            for (int d = 0; d < NZONES; ++d)
                            {
                                locationValuesTables[d, this.offset_locationValueLogsum] = logSum[d];
                            }

                            // Distance and transit rows are reloaded only when the home zone
                            // changes. This relies on the input being sorted by home zone; a lower
                            // zone id is only logged.
                            if (currentZoneId != previousZoneId)
                            {
                                if (currentZoneId < previousZoneId)
                                {
                                    System.Console.WriteLine(String.Format("current zone id {0} is less than previous zone id {1}, indicating bad incoming sort", currentZoneId, previousZoneId));
                                }
                                rtDistRow = distReader["dapdist", currentZoneId];
                                double[] rtLnDistRow = distReader["lnrtdist", currentZoneId];

                                transitAccessRow = transitAccess[currentZoneId];

                                for (int d = 0; d < NZONES; ++d)
                                {
                                    locationValuesTables[d, this.offset_locationValueLnDist] = rtLnDistRow[d];
                                    // The one-way distance is doubled to give a round trip.
                                    locationValuesTables[d, this.offset_locationValueRtDist] = rtDistRow[d] * 2.0;
                                }
                                // Clears the previous origin's intrazonal flag, so only the
                                // current home zone carries a 1.
                                if (previousZoneId != Int32.MinValue)
                                {
                                    locationValuesTables[previousZoneId - 1, this.offset_locationValueIntraz] = 0;
                                }

                                // notice that we always set the intracounty/local value even if the highway path artificially disallowed intracounty travel.
                                locationValuesTables[hhZoneOrigin, this.offset_locationValueIntraz] = 1;
                            }
                            // Transit access counts only where the household has a free car; that
                            // differs between households of one zone, so it is set for each person.
                            for (int d = 0; d < NZONES; ++d)
                            {
                                locationValuesTables[d, this.offset_locationValueTWACC] = FreeCarCondition == 1 ? transitAccessRow[d] : 0.0;
                            }

                            //
                            // Clear out the stashed transient values of the size function
                            //
                            this.sizeFunctionWithSegmentation.TransientValues = null;

                            //
                            // now do location choice on the incrementally updated zonal size
                            //
                            locationSet.LocationValues = locationValuesTables;
                            locationSet.TransientValues = transientValuesTables;

                            // Returns a 1-based zone id, converted to a row index on the next
                            // line.
                            int workId = locationSet.Choose(personId + this.RandomSeedDecouplerOffset);
                            int chosenAltIndex = workId - 1;

                            owpOutput[this.col_output_workzoneId] = workId;
                            owpOutput[this.col_output_logsum] = logSum[chosenAltIndex];
                            owpOutput[this.col_output_logRtToWk] = locationValuesTables[chosenAltIndex, 2];

                            // Walk transit access to work requires a positive transit access value
                            // at both the work end and the home end.
                            bool workBelowCong = transitAccessRow[chosenAltIndex] > 0.0;
                            double[] workIncActivity = transitAccess[workId];
                            bool HomeBelowCong = workIncActivity[hhZoneOrigin] > 0.0;
                            // Working in the home zone always counts as walk access.
                            if (workId == currentZoneId)
                            {
                                owpOutput[this.col_output_wlkTraccWk] = 1;
                            }
                            else
                            {
                                owpOutput[this.col_output_wlkTraccWk] = ((HomeBelowCong && workBelowCong) ? 1 : 0);
                            }

                            // The count is incremented first, so the damping includes this worker.
                            // For example, with tot_emp 10 and scale 1.2 the first choice gives
                            // (12-1)/12 ≈ 0.917.
                            double chosenZoneSize = ++zonesize[chosenAltIndex];
                            IList workZoneInput = zonesInput.AllData[workId - 1] as IList;
                            double temp = workZoneInput.GetDouble(this.col_zones_tot_emp);
                            double dampingFactor = ZeroTolerance;
                            if ( temp > 0.0)
                            {
                                // Clamped at ZeroTolerance, so that once the count exceeds the
                                // capacity the log stays finite at about -20.72.
                                dampingFactor = Math.Max(ZeroTolerance, (TotEmpUpperBoundScale * temp - chosenZoneSize) / (TotEmpUpperBoundScale * temp));
                            }
                            // Three equally likely outcomes: 0 marks CBD, 1 marks suburb, and 2
                            // leaves both flags at 0.
                            int k = this.MonteCarlo.ChooseAmongEquallyWeightedAlternatives(3, personId);
                            if ( k == 0)
                            {
                                owpOutput[this.col_output_wkPlcInCBD] = 1;
                            }
                            else
                            {
                                if (k == 1)
                                {
                                    owpOutput[this.col_output_wkPlcInSub] = 1;
                                }
                            }
                            // Only later persons see this damping; the current choice has already
                            // been made.
                            transientValuesTables[workId - 1, 0] = Math.Log(dampingFactor); // Set the size term of the chosen destination

                            owpDbf.WriteRecord(owpOutput);

                            // Uses the one-way distance row of the home zone, not the doubled
                            // round-trip value.
                            summary.AddStat(currentZoneId, workId, rtDistRow[workId - 1]);

                            previousZoneId = currentZoneId;
                            previousHhIncomeSegment = compositeSegment;
                        }
                    }
                }
                finally
                {
                    if (pwDbfChunker != null)
                    {
                        ((IDisposable)pwDbfChunker).Dispose();
                    }
                }
            }
            finally
            {
                owpDbf.CloseFile();
            }

            //
            // save summary statistics
            //
            summary.WriteSummary(statsOutput);

            return 0;
        }
        #endregion BoilerPlate

        #region Simulate Tour Data
        /// <summary>
        /// The number of simulated time periods
        /// </summary>
        private readonly int N_SIMULATED_TIME_PERIODS = 4;

        /// <summary>
        /// Matches time period values from Vision 1.0 
        /// </summary>
        private readonly int[] timePeriodBySimulationSegment =
            {
                8,
                16,
                28,
                36
            };

        /// <summary>
        /// Distribution of arrival and departure times
        /// </summary>
        private double[] timeOfDayProbabilities
        {
            get;
            set;
        }

        /// <summary>
        /// Reads the distribution arrays from local storage.
        /// </summary>
        private void LoadSimulatedDistributionArrays()
        {
            MemoryDataReference<double> consumerReferences = this.DataReferences["TimeOfDayArriveReturnDistribution"] as MemoryDataReference<double>;
            // The 4x4 arrival-by-departure table is flattened row-major into 16 weights.
            this.timeOfDayProbabilities = new double[N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS];

            for (int arrivalSegment = 0; arrivalSegment < N_SIMULATED_TIME_PERIODS; arrivalSegment++)
            {
                for (int departureSegment = 0; departureSegment < N_SIMULATED_TIME_PERIODS; departureSegment++)
                {
                    this.timeOfDayProbabilities[arrivalSegment * N_SIMULATED_TIME_PERIODS + departureSegment] = consumerReferences.Data[arrivalSegment][departureSegment];
                }
            }
        }

        /// <summary>
        /// Gets the time periods for tour arrival and departure.
        /// </summary>
        /// <param name="monteCarlo">
        /// Random number interface.
        /// </param>
        /// <param name="arrival">
        /// Left to set.
        /// </param>
        /// <param name="departure">
        /// Left to set.
        /// </param>
        private void SimulateArrivalAndDepatureTourPeriods(IMonteCarlo monteCarlo, int personId, out double arrival, out double departure)
        {
            // Returns a flat index from 0 to 15 into the flattened table.
            int simulatedArrivalDepartureSegment = monteCarlo.ChooseAmongWeightedAlternatives(this.timeOfDayProbabilities, 1.0, personId);

            // The arrival period is the row (index / 4) and the departure period is the column
            // (index % 4). For example, index 6 gives row 1 and column 2, so arrival is 16 and
            // departure is 28.
            arrival = this.timePeriodBySimulationSegment[simulatedArrivalDepartureSegment / N_SIMULATED_TIME_PERIODS];
            departure = this.timePeriodBySimulationSegment[simulatedArrivalDepartureSegment % N_SIMULATED_TIME_PERIODS];
        }

        /// <summary>
        /// Simulate the Tour Data.
        /// </summary>
        /// <param name="logsumTour">
        /// IList of tours data.
        /// </param>
        /// <param name="monteCarlo">
        /// Random number interface
        /// </param>
        private void SimulateTourDataInLogsum(IList logsumTour, IMonteCarlo monteCarlo, int personId)
        {
            double arrival;
            double departure;

            this.SimulateArrivalAndDepatureTourPeriods(monteCarlo, personId, out arrival, out departure);

            logsumTour[this.col_logsumTours_arrival] = arrival;
            logsumTour[this.col_logsumTours_departure] = departure;
        }

        #endregion Simulate Tour Data
    }
}
