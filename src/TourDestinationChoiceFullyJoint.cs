/*
 * Chooses a destination zone for every fully joint tour in the input and writes one output record
 * per tour, plus an optional summary of the choices. Run reads the parameters, loads the
 * time-of-day and stop distribution tables, and resolves column offsets. It then walks the tours
 * in chunks that share a home zone, pairing each chunk with the household rows for that zone. For
 * each tour it simulates arrival and departure times and the stop counts on each half tour, and
 * passes these, with the household rows, to the tour mode choice logsum component, whose per-zone
 * logsums fill one column of a reused zone-by-coefficient array before the Monte Carlo choice.
 * Household, zone and segment data are refreshed only when the household id, home zone or purpose
 * code changes from the previous tour, so the loop carries state from one tour to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modeling=ModelFramework;
using ModelFramework;
using Utils;
using System.Collections;
using ModelFramework.Extensions;
using ModelComponent.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Gets its size function and its mode choice logsum component through the SizeFunction and
    /// TourModeChoiceLogsum properties of the two interfaces. Both must be assigned before Run,
    /// which uses them without a null check: it calls Initialize on the logsum component and sets
    /// TransientValues on the size function.
    /// </summary>
    public class TourDestinationChoiceFullyJoint : ModelComponent, ISizeFunctionConsumer, ILogsumUser
    {
        /// <summary>
        /// Used only in GetOutputColumnSet, to record the column count mismatch before the
        /// exception is thrown.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
             
        /// <summary>
        /// Typed backing field for TourModeChoiceLogsum. Run reaches Initialize and
        /// HouseholdPassData through this field, while most other accesses go through the property.
        /// </summary>
        private TourModeChoiceLogsumFullyJoint tourModeChoiceLogsum;

        /// <summary>
        /// Exposes the tour mode choice logsum
        /// </summary>
        public TourModeChoiceLogit TourModeChoiceLogsum
        {

            get
            {
                return tourModeChoiceLogsum;
            }
            set
            {
                // The getter returns the base TourModeChoiceLogit type, but the setter accepts
                // only the fully joint subtype, so the stored field can always be used as that
                // subtype.
                if (!(value is TourModeChoiceLogsumFullyJoint))
                {
                    throw new System.ArgumentException(string.Format("Fully Joint Tour Destination Choice component uses a TourModeChoiceLogsumFullyJoint, but a {0} was supplied to the TourModeChoiceLogsum property", value.GetType()));
                }
                tourModeChoiceLogsum = value as TourModeChoiceLogsumFullyJoint;
            
                
            }
        }

  
        /// <summary>
        /// this component handles these tour purposes
        /// </summary>
        private HashSet<Int32> tourPurposesToHandle;
        /// <summary>
        /// Set from the 'fullyJoint' parameter in ReadyToRun.
        /// </summary>
        private bool fullyJointModel;
        private bool locationSetIsSegmented;
        /// <summary>
        /// When true, Run casts the size function to SizeFunctionWithSegmentation and pushes the
        /// current segment values into it, so a size function of any other type then fails that
        /// cast.
        /// </summary>
        private bool sizeFunctionIsSegmented;
        private bool usesTransitAccessMatrix;
        /// <summary>
        /// Built in Run from the base component's durable coefficient map for the zones reference,
        /// then passed to SizeFunction.InitializeDurableLocationValues.
        /// </summary>
        List<ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap { get; set; }
        /// <summary>
        /// Starts at Int32.MaxValue and is replaced in the constructor by the base component's zone
        /// count. It sets the number of rows in locationValues and bounds every per-zone loop in
        /// Run.
        /// </summary>
        private readonly int NZONES = Int32.MaxValue;
        /// <summary>
        /// Weights over the three tour duration types, taken from the first data row of
        /// DistributionByTourDuration. The index drawn from it selects both a time-of-day weight
        /// row and a pair table.
        /// </summary>
        private double[] distributionsByTourDuration;
        /// <summary>
        /// One table per tour duration type. Each has 16 cells laid out like the flattened 4 by 4
        /// time-of-day grid (first period times 4 plus second period), and a non-null cell holds an
        /// arrival time slot and a departure time slot.
        /// </summary>
        private int[][][] arrivalDeparturePairsByDurationAndSimulationDistribution = new int[3][][];
        /// <summary>
        /// Three rows of 16 weights, one row per duration type, in the order short, medium and
        /// long, as loaded from the three TimeOfDayArriveReturnDistribution references.
        /// </summary>
        private double[][] timeOfDayProbabilitiesByTourDuration;
        /// <summary>
        /// Sixteen weights over the joint count of stops on the first and second half tours,
        /// flattened as first count times 4 plus second count.
        /// </summary>
        private double[] stopsOnHalfTourProbabilities;
        /// <summary>
        /// Row 0 holds the stop purpose weights for the first half tour and row 1 those for the
        /// second. A drawn column index is turned into a logsum half-tour column through
        /// mapStopPurposeDistributionToLogsumHalfTourColumns.
        /// </summary>
        private double[][] stopPurposeDistributionArray;
        private readonly int N_TOUR_DURATION_TYPES = 3;
        /// <summary>
        /// These sizes fix the 4 by 4 shape of the flattened tables. A stop option index runs from
        /// 0 to 3, so a half tour gets at most three stops.
        /// </summary>
        private readonly int N_SIMULATED_TIME_PERIODS = 4;
        private readonly int N_HALFTOUR_STOP_OPTIONS = 4;
        private Utils.Utils utils = new Utils.Utils();

        /// <summary>
        /// Added to the tour's random index for the destination draw. The simulation draws for the
        /// same tour use indices from one below the tour's index up to six above it (three stops on
        /// each half tour at most), so an offset of 11 keeps the destination draw clear of all of
        /// them.
        /// </summary>
        private int RandomSeedDecouplerOffset = 11;
        private readonly int[] test = new int[] { 1, 2, 3 };

        private string tourPurposeDescription;
        /// <summary>
        /// Handed to the LocationAlternativeSet in Run. Run clears its TransientValues before each
        /// choice.
        /// </summary>
        private ModelFramework.SizeFunction sizeFunction;
        /// <summary>
        /// Takes the zone count from the base component and fills the three arrival/departure pair
        /// tables. The weight tables that pick cells from them are loaded only when Run starts.
        /// </summary>
        public TourDestinationChoiceFullyJoint(ModelFramework.IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
           
            NZONES = modelComponentBase.numberOfZones;

            // Pair table for duration type 0. SimulateArrivalAndDepatureTourPeriods reads it at
            // the cell index drawn from that type's time-of-day weight row.
            arrivalDeparturePairsByDurationAndSimulationDistribution[0] = new int[][] {
                                                                                        new int[] {8, 8},
                                                                                        new int[] {10, 11},
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[] {15, 16},
                                                                                        new int[] {24, 25},
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[] {27, 27},
                                                                                        new int[] {30, 31},
                                                                                        new int[] {5, 6},                                                                                      
                                                                                        null,
                                                                                        null,
                                                                                        new int[] {2, 2}
                                                                                      };

            // Same 16-cell layout, for duration type 1.
            arrivalDeparturePairsByDurationAndSimulationDistribution[1] = new int[][] 
                                                                                      {                                                                                      
                                                                                        new int[]{ 7, 10 },
                                                                                        new int[]{ 8, 13 },
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[]{ 14, 18 },
                                                                                        new int[]{ 22, 28 },
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[]{ 26, 29 },
                                                                                        new int[]{ 28, 32 },
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[]{ 43, 47 }
                                                                                      };

            // Same 16-cell layout, for duration type 2. Here cell 0 holds no pair, while cells 1
            // to 3 do.
            arrivalDeparturePairsByDurationAndSimulationDistribution[2] = new int[][] 
                                                                                     {
                                                                                        null,
                                                                                        new int[]{ 7, 22 },
                                                                                        new int[]{ 8, 27 },
                                                                                        new int[]{ 9, 35 },
                                                                                        null,
                                                                                        new int[]{ 12, 22 },
                                                                                        new int[]{ 16, 25 },
                                                                                        new int[]{ 16, 40 },
                                                                                        null,
                                                                                        null,
                                                                                        null,
                                                                                        new int[]{ 27, 41 },
                                                                                        null,
                                                                                        new int[]{ 1, 21 },
                                                                                        null,
                                                                                        new int[]{ 32, 44 }
                                                                                     };
        }


        #region ModelComponent Members
        /// <summary>
        /// Every column offset starts at -1 and is set by GetColumnOffsets, which Run calls before
        /// the tour loop. Reading any of them earlier would index with -1.
        /// </summary>
        private int col_hhBase_hhId = -1;
        private int col_hhBase_hhzon = -1;
        private int col_hhBase_hhInc5s = -1;
        private int col_hhBase_hWorkers = -1;

        private int col_hhModeled_hhId = -1;
        private int col_hhModeled_homeZoneId = -1;
        private int col_hhModeled_nCars = -1;

        /// <summary>
        /// Offsets into the HouseholdPassModels rows. The hhzon column also keys that reference's
        /// chunker in Run.
        /// </summary>
        private int col_hhPass_hhzon = -1;
        private int col_hhPass_hhId = -1;
        private int col_hhPass_mnPass = -1;
        private int col_hhPass_transPass = -1;

        private int col_tour_person1Id = -1;
        private int col_tour_hhId = -1;
        private int col_tour_Id = -1;
        private int col_tour_tourPurp = -1;
        private int col_tour_homeZoneId = -1;
        private int col_tour_nAdults = -1;
        private int col_tour_nChildren = -1;
        private int col_tour_xFtwInTour = -1;

        /// <summary>
        /// Offsets into the zone rows, read by destination row index in Run and
        /// PrecalcZoneAttributeRelatedLocationData.
        /// </summary>
        private int col_zone_mix_dens = -1;
        private int col_zone_tw_acc = -1;
        private int col_derivedValuesForSizeFn_wrkIncSeg = -1;

        /// <summary>
        /// Offsets into the logsum component's own Tours record. This is a separate layout from the
        /// FullyJointTours input, even where the column names match.
        /// </summary>
        private int col_logsumTour_arrival = -1;
        private int col_logsumTour_departure = -1;
        private int col_logsumTour_nAdults = -1;
        private int col_logsumTour_nChildren = -1; 
        private int col_logsumTour_xFtwInTour = -1;

        /// <summary>
        /// Offsets into the HalfTour1 record of the logsum component. The same offsets also index
        /// the second half tour's counts, because both count arrays are built with HalfTour1's
        /// column count.
        /// </summary>
        private int col_logsumHalfTour_nMeal = -1;
        private int col_logsumHalfTour_nPerBus = -1;
        private int col_logsumHalfTour_nSocial = - 1;
        private int col_logsumHalfTour_nEscort = -1;
        private int col_logsumHalfTour_nSchEsc = -1;
        private int col_logsumHalfTour_nWork = -1;
        private int col_logsumHalfTour_nShop = -1;
        private int col_logsumHalfTour_nSchool = -1;
        private int col_logsumHalfTour_nUniver = -1;
        
        /// <summary>
        /// Positions in the second dimension of locationValues. GetColumnOffsets numbers them 0 to
        /// 19.
        /// </summary>
        private int col_LOCATIONSET_modeLogsum = -1;
        private int col_LOCATIONSET_dist = -1;
        private int col_LOCATIONSET_cubedist = -1;
        private int col_LOCATIONSET_shop_inc75To100 = -1;
        private int col_LOCATIONSET_shop_incGt100 = -1;
        private int col_LOCATIONSET_logRTdist_child_perBus = -1;
        private int col_LOCATIONSET_logRTdist_child_shop = -1;
        private int col_LOCATIONSET_logRTdist_child_meal = -1;
        private int col_LOCATIONSET_logRTdist_child_socRec = -1;
        private int col_LOCATIONSET_logRTdist_partySizeGt2_perBus = -1;
        private int col_LOCATIONSET_logRTdist_partySize2_perBus = -1;
        private int col_LOCATIONSET_logRTdist_partySizeGt2_shop = -1;
        private int col_LOCATIONSET_logRTdist_partySize2_shop = -1;
        private int col_LOCATIONSET_logRTdist_partySizeGt2_meal = -1;
        private int col_LOCATIONSET_logRTdist_partySize2_meal = -1;
        private int col_LOCATIONSET_logRTdist_partySizeGt2_socRec = -1;
        private int col_LOCATIONSET_logRTdist_partySize2_socRec = -1;
        private int col_LOCATIONSET_mix_dens = -1;
        private int col_LOCATIONSET_intrazonal = -1;
        private int col_LOCATIONSET_trAcc_workersGtCars = -1;
        /// <summary>
        /// Position of the Work entry in
        /// DailyActivityPattern.PurposeByRowOffsetInToursBySelectedDAP, or -1 if that array has no
        /// Work entry.
        /// </summary>
        private int workPurposeIndexIntoTourCountsByPurposeBySelectedDAPRow = -1;
        
        /// <summary>
        /// Offsets into the output record array, resolved by name against the output reference.
        /// </summary>
        private int col_output_person1Id = -1;
        private int col_output_tourId = -1;
        private int col_output_tourPurp = -1;
        private int col_output_hhId = -1;
        private int col_output_homeZoneId = -1;
        private int col_output_hhinc5s = -1;
        private int col_output_destZoneId = -1;

        /// <summary>
        /// Resolves every offset by name. It must run after TourModeChoiceLogsum is set, because it
        /// reads that component's Tours and HalfTour1 references, and before any tour is processed.
        /// It also rebuilds the stop purpose map from scratch on each call.
        /// </summary>
        private void GetColumnOffsets(IDataReference hhBaseRef, IDataReference hhModeledRef, IDataReference tours,
                                                               IDataReference zones, IDataReference outputTours)
        {
            // Location-set columns are numbered one after another from 0 in the order below, which
            // gives 20 columns (0 to 19). Moving a line renumbers every later column.
            int offset = 0;

            col_LOCATIONSET_modeLogsum = offset++;
            col_LOCATIONSET_dist = offset++;
            col_LOCATIONSET_cubedist = offset++;
            col_LOCATIONSET_shop_inc75To100 = offset++;
            col_LOCATIONSET_shop_incGt100 = offset++;
            col_LOCATIONSET_logRTdist_child_perBus = offset++;
            col_LOCATIONSET_logRTdist_child_shop = offset++;
            col_LOCATIONSET_logRTdist_child_meal = offset++;
            col_LOCATIONSET_logRTdist_child_socRec = offset++;
            col_LOCATIONSET_logRTdist_partySizeGt2_perBus = offset++;
            col_LOCATIONSET_logRTdist_partySize2_perBus = offset++;
            col_LOCATIONSET_logRTdist_partySizeGt2_shop = offset++;
            col_LOCATIONSET_logRTdist_partySize2_shop = offset++;
            col_LOCATIONSET_logRTdist_partySizeGt2_meal = offset++;
            col_LOCATIONSET_logRTdist_partySize2_meal = offset++;
            col_LOCATIONSET_logRTdist_partySizeGt2_socRec = offset++;
            col_LOCATIONSET_logRTdist_partySize2_socRec = offset++;
            col_LOCATIONSET_mix_dens = offset++;
            col_LOCATIONSET_intrazonal = offset++;
            col_LOCATIONSET_trAcc_workersGtCars = offset++;

            col_hhBase_hhId = hhBaseRef.GetDataOffset("hhId");
            col_hhBase_hhzon = hhBaseRef.GetDataOffset("hhzon");
            col_hhBase_hhInc5s = hhBaseRef.GetDataOffset("hhInc5s");
            col_hhBase_hWorkers = hhBaseRef.GetDataOffset("hworkers");

            col_hhModeled_hhId = hhModeledRef.GetDataOffset("hhId");
            col_hhModeled_homeZoneId = hhModeledRef.GetDataOffset("homeZoneId");
            col_hhModeled_nCars = hhModeledRef.GetDataOffset("nCars");
            
            col_hhPass_hhzon = DataReferences["HouseholdPassModels"].GetDataOffset("hhzon");
            col_hhPass_hhId = DataReferences["HouseholdPassModels"].GetDataOffset("hhId");
            col_hhPass_mnPass = DataReferences["HouseholdPassModels"].GetDataOffset("mnPass");
            col_hhPass_transPass = DataReferences["HouseholdPassModels"].GetDataOffset("transPass");

            col_tour_person1Id = tours.GetDataOffset("person1Id");
            col_tour_Id = tours.GetDataOffset("tourId");
            col_tour_tourPurp = tours.GetDataOffset("tourPurp");
            col_tour_hhId = tours.GetDataOffset("hhId");
            col_tour_homeZoneId = tours.GetDataOffset("homeZoneId");
            col_tour_nAdults = tours.GetDataOffset("nAdults");
            col_tour_nChildren = tours.GetDataOffset("nChildren");
            col_tour_xFtwInTour = tours.GetDataOffset("xFtwInTour");
            
            col_zone_mix_dens = zones.GetDataOffset("mix_dens");
            col_zone_tw_acc = zones.GetDataOffset("tw_acc");

            col_derivedValuesForSizeFn_wrkIncSeg = DataReferences["DerivedValuesForSizeFn"].GetDataOffset("compoundSegment");
 
            // These columns belong to the logsum component's Tours record, not to the
            // FullyJointTours input opened by Run.
            col_logsumTour_arrival = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("arrival");
            col_logsumTour_departure = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("departure");
            col_logsumTour_nAdults = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("nAdults");
            col_logsumTour_nChildren = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("nChildren");
            col_logsumTour_xFtwInTour = TourModeChoiceLogsum.DataReferences["Tours"].GetDataOffset("xFtwInTour");

            // Half-tour columns are resolved on HalfTour1 only.
            // SimulateTourAndHalfTourDataInLogsum uses them to index the count arrays of both half
            // tours.
            col_logsumHalfTour_nMeal = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nMeal");
            col_logsumHalfTour_nPerBus = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nPerBus");
            col_logsumHalfTour_nSocial = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSocial");
            col_logsumHalfTour_nEscort = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nEscort");
            col_logsumHalfTour_nSchEsc = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchEsc");
            col_logsumHalfTour_nWork = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nWork");
            col_logsumHalfTour_nShop = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nShop");
            col_logsumHalfTour_nSchool = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nSchool");
            col_logsumHalfTour_nUniver = TourModeChoiceLogsum.DataReferences["HalfTour1"].GetDataOffset("nUniver");
            
            col_output_person1Id= outputTours.GetDataOffset("person1Id");
            col_output_tourId = outputTours.GetDataOffset("tourId");
            col_output_tourPurp = outputTours.GetDataOffset("tourPurp");
            col_output_hhId = outputTours.GetDataOffset("hhId");
            col_output_homeZoneId = outputTours.GetDataOffset("homeZoneId");
            col_output_hhinc5s = outputTours.GetDataOffset("hhinc5s");
            col_output_destZoneId = outputTours.GetDataOffset("destZoneId");

            int i = 0;
            // Linear search that stops at the first Work entry. The field keeps -1 if no entry is
            // Work.
            for (; i < DailyActivityPattern.PurposeByRowOffsetInToursBySelectedDAP.Length; i++)
            {
                if (DailyActivityPattern.PurposeByRowOffsetInToursBySelectedDAP[i] == OutingPurposes.Work)
                {
                    workPurposeIndexIntoTourCountsByPurposeBySelectedDAPRow = i;
                    break;
                }
            }
            // Keyed by a column position in StopPurposeDistribution, which is the index the
            // weighted stop purpose draw returns, and valued by the matching column of the logsum
            // half-tour record. For example, if 'Meal' were column 3 there, a draw of 3 would add
            // one to the nMeal count. A draw landing on a column not named below has no key, so
            // the lookup would throw KeyNotFoundException.
            mapStopPurposeDistributionToLogsumHalfTourColumns = new Dictionary<int,int>();

            // MapDataOffsets gives name-to-offset pairs. Each of the eight names must be present,
            // and Add throws if two names share an offset.
            Dictionary<string,int> tourStopPurposeOrder = DataReferences["StopPurposeDistribution"].MapDataOffsets();
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Work"], col_logsumHalfTour_nWork);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Univer"], col_logsumHalfTour_nUniver);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["School"], col_logsumHalfTour_nSchool);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Meal"], col_logsumHalfTour_nMeal);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Shop"], col_logsumHalfTour_nShop);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["PerBus"], col_logsumHalfTour_nPerBus);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Social"], col_logsumHalfTour_nSocial);
            mapStopPurposeDistributionToLogsumHalfTourColumns.
                       Add(tourStopPurposeOrder["Escort"], col_logsumHalfTour_nEscort);
        }

        #endregion

        /// <summary>
        /// Filled by GetColumnOffsets and read once for each simulated stop.
        /// </summary>
        private Dictionary<int, int> mapStopPurposeDistributionToLogsumHalfTourColumns;       

        /// <summary>
        /// Reads the tour purposes this component handles and its switches from 'parameters',
        /// as TourDestinationChoiceUniversity does; a missing one throws.
        /// </summary>
        private bool ReadyToRun()
        {
            // Every key is checked before any is read, so a configuration missing any of the three
            // fails with that key named in the message. A null parameters dictionary fails on the
            // first key.
            foreach (var key in new[] { "tourPurposeIds", "fullyJoint", "sizeFunctionIsSegmented" })
            {
                if (this.ModelComponentBase.parameters == null || !this.ModelComponentBase.parameters.ContainsKey(key))
                {
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.JsonConfigurationLacksAppropriateParameters, "Missing parameter '" + key + "' in 'parameters' field of configuration file");
                }
            }
            this.tourPurposesToHandle = new HashSet<int>();
            // Each id is parsed from its string form, so numbers and numeric strings are both
            // accepted, and the HashSet collapses repeats.
            foreach (var id in this.ModelComponentBase.parameters["tourPurposeIds"] as IEnumerable)
            {
                this.tourPurposesToHandle.Add(Int32.Parse(id.ToString()));
            }
            // Direct casts: a value that is not a boxed bool throws InvalidCastException here.
            this.fullyJointModel = (bool)this.ModelComponentBase.parameters["fullyJoint"];
            this.sizeFunctionIsSegmented = (bool)this.ModelComponentBase.parameters["sizeFunctionIsSegmented"];
            return true;
        }

        /// <summary>
        /// The setup steps run in a fixed order: parameters, logsum initialization, distribution
        /// tables, column offsets, durable size function values, and then the per-tour loop. Each
        /// later step reads state set by an earlier one, so reordering them breaks the loop.
        /// </summary>
        public override int Run()
        {
            DateTime startTime = DateTime.Now;

            if (!ReadyToRun())
            {
                return -1;
            }

            // Called once per run, before any of the logsum component's data references are read
            // below.
            tourModeChoiceLogsum.Initialize();

            // Purpose ids are turned into OutingPurposes names only for the start message.
            string tourPurposes = string.Join(",", tourPurposesToHandle.Select(x => Enum.GetName(typeof(OutingPurposes), (OutingPurposes)x)).ToArray());
            /// Start Run
            Console.WriteLine("Tour Destination Choice Run method starting {0} for tour purposes {1} ", startTime, tourPurposes);
            LocationChoiceSummary locationChoiceSummary = new LocationChoiceSummary();

            DbfDataReference hhBaseRef = DataReferences["HouseholdBaseData"] as DbfDataReference;
            DbfDataReference hhModeledRef = DataReferences["HouseholdModeledData"] as DbfDataReference;
            DbfDataReference toursRef = DataReferences["FullyJointTours"] as DbfDataReference;
            DbfDataReference outputToursRef = DataReferences["OutputFullyJointTourDestinations"] as DbfDataReference;
            IDataReference zonesRef = DataReferences["Zones"];
            IDataReference hhPassRef = DataReferences["HouseholdPassModels"] as IDataReference;
            
            IDataReference destinationChoiceStatsRef;
            DataReferences.TryGetValue("OutputDestinationChoiceStats", out destinationChoiceStatsRef);
            // On each change of home zone, the transit access row for that zone is taken from this
            // matrix. Each destination's entry is then tested for a positive value.
            MatrixReaderDataReference TrBkLgsums =  null; 
            double[] AccessMatrixRowData = null;
            TrBkLgsums = MatrixReferences["TransitAccessMatrix"];

            // The 'dapdist' and 'lnrtdist' rows for the home zone supply the distance and log
            // round-trip distance columns. The 'dapdist' row also supplies the distance recorded
            // in the summary.
            MatrixReaderDataReference smo = MatrixReferences["DistanceMatrixOD"];
            double[] DapDist = null;
            double[] logRtdDist = null;
            
            ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(this.ModelComponentBase.sizeFunctionDurableCoeffMap, zonesRef.Name);

            // These must run before GetColumnOffsets and the loop: the stop purpose map is built
            // from the StopPurposeDistribution reference, and the per-tour simulation reads both
            // the loaded tables and that map.
            LoadTimeOfDayDistributionsByTourDuration();
            LoadSimulatedDistributionArrays();

            GetColumnOffsets(hhBaseRef, hhModeledRef, toursRef, zonesRef, outputToursRef);
            // Durable size function values for the zones are set once per run, outside the tour
            // loop.
            SizeFunction.InitializeDurableLocationValues(zonesRef, ZonesSizeFunctionDurableCoeffMap);

            // The choice range runs from the first to the last entry of altIntrinsicValues. Only
            // the first durable coefficient set and the first transient coefficient set are used.
            int firstAlt = Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[0]);
            int lastAlt = Convert.ToInt32(this.ModelComponentBase.altIntrinsicValues[this.ModelComponentBase.altIntrinsicValues.Length - 1]);
            double[] durableCoeffs = this.ModelComponentBase.durableCoeffs[0];
            double[] transientCoeffs = this.ModelComponentBase.transientCoeffs[0];

            // The tick-based seed is masked with int.MaxValue, so it is non-negative and
            // Convert.ToInt32 cannot overflow. When MonteCarlo is the concrete
            // Modeling.MonteCarlo, the set also receives that object's reproducible random source.
            LocationAlternativeSet destinationLocationAlternativeSet = new LocationAlternativeSet(firstAlt, lastAlt, durableCoeffs, transientCoeffs, sizeFunction, new MonteCarloRandomGenerator(Convert.ToInt32( ( DateTime.Now.Ticks & int.MaxValue) )));
            if (MonteCarlo is Modeling.MonteCarlo)
            {
                destinationLocationAlternativeSet.ReproducibleRandom = (MonteCarlo as Modeling.MonteCarlo).reproRandom;
            }
            // One row per zone and one column per location coefficient. The array is allocated
            // once and overwritten tour by tour, so columns that are not rewritten for each tour
            // (mix density and intrazonal) keep their values across tours.
            double[,] locationValues = new double[NZONES, destinationLocationAlternativeSet.LocationCoefficientsLength];
            int nLocationTransientCoefficients = destinationLocationAlternativeSet.TransientCoefficientsLength;
            // Each map relates the columns of a logsum reference to the columns of the matching
            // input reference. CopyMappedDataFromSource then copies a whole input row into row 0
            // of the logsum record by position.
            int?[] tourIndexFullyJointToDestChoice = TourModeChoiceLogsum.DataReferences["Tours"].MapDestinationColumnsFromSource(DataReferences["FullyJointTours"]);
            int?[] householdIndexInFullyJointHouseholdData = TourModeChoiceLogsum.DataReferences["HouseholdBaseData"].MapDestinationColumnsFromSource(DataReferences["HouseholdBaseData"]);
            int?[] householdModeledIndexInFullyJointHouseholdData = TourModeChoiceLogsum.DataReferences["HouseholdModeledData"].MapDestinationColumnsFromSource(DataReferences["HouseholdModeledData"]);
            int?[] hhPassModelsIndexInFullyJointHouseholdData = tourModeChoiceLogsum.HouseholdPassData.MapDestinationColumnsFromSource(hhPassRef);
            Dictionary<string, int> derivedDurableLogsumColumnMap = TourModeChoiceLogsum.DataReferences["DerivedDurableValues"].MapDataOffsets();
            
            // Mix density depends only on the destination zone, so it is filled for all rows once,
            // before the first tour.
            PrecalcZoneAttributeRelatedLocationData(locationValues, zonesRef);

            MemoryDataReference<int> householdBaseData = TourModeChoiceLogsum.DataReferences["HouseholdBaseData"] as MemoryDataReference<int>;
            MemoryDataReference<int> householdModeledData = TourModeChoiceLogsum.DataReferences["HouseholdModeledData"] as MemoryDataReference<int>;

            // Moves both references to their first row. The per-household copies below always
            // write row 0.
            householdBaseData.FirstRow();
            householdModeledData.FirstRow();

            IDataReference Tours = TourModeChoiceLogsum.DataReferences["Tours"];

            DbfDataReference outputDbf = DataReferences["OutputFullyJointTourDestinations"] as DbfDataReference;           
            List<DbfDataReference.ColumnDefinition> outputColumnDefinitions = GetOutputColumnSet(outputToursRef);
            (DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>).AllocateDataRows(1);
            int[] DerivedValuesForSizeFn = (DataReferences["DerivedValuesForSizeFn"] as MemoryDataReference<int>).Data[0];

            // Sentinels that match no real id, so the first tour always triggers the household,
            // zone and segment refreshes. The intrazonal update checks for the zone sentinel
            // before it clears a previous row.
            int previousHhId = int.MinValue;
            int previousHomeZoneId = int.MinValue;
            int previousWrkIncSeg = int.MinValue;

            try
            {
                // The file is opened inside the try, so the finally block closes it whether the
                // loop ends normally or throws.
                outputDbf.OpenFileForWriting(outputColumnDefinitions);
                
                List<IList> toursChunk = null;
                IList hhBaseChunk = null;
                IList hhModeledChunk = null;
                IList hhPassChunk = null;
                int hhinc5s = -1;
                bool medInc = false;
                bool hiInc = false;
                bool manyMoreWorkersThanCars = false;
                Nullable<int> homeZoneId = null;
                IList currentZone = null;

                //Zone data will be sequentially processed - only need to read once
                IList zoneData = zonesRef.AllData;

                // The tours chunker groups tours by home zone. For each tours chunk, the three
                // household chunkers are asked for their rows with that same home zone, and
                // households are then looked up by id only within those rows.
                using (DbfDataChunker toursChunker = new DbfDataChunker(toursRef, col_tour_homeZoneId))
                using (DbfDataChunker hhboseChunker = new DbfDataChunker(hhBaseRef, col_hhBase_hhzon))
                using (DbfDataChunker hhModeledChunker = new DbfDataChunker(hhModeledRef, col_hhModeled_homeZoneId))
                using (DbfDataChunker hhPassChunker = new DbfDataChunker(hhPassRef as DbfDataReference, col_hhPass_hhzon))
                {
                    // homeZoneId is the key of the current chunk. Below it is used as a 1-based
                    // zone id to pick rows from the zone data and the matrices.
                    while (toursChunker.GetNextChunk(ref toursChunk, ref homeZoneId))
                    {          
                  
                        List<IList> hhbaseChunk = hhboseChunker.GetMatchingChunk(homeZoneId.Value);
                        List<IList> hhmodeledChunk = hhModeledChunker.GetMatchingChunk(homeZoneId.Value);
                        List<IList> hhpassChunk = hhPassChunker.GetMatchingChunk(homeZoneId.Value);

                        foreach (IList tour in toursChunk)
                        {                       
                               
                            int tourPurp = Convert.ToInt32(tour[col_tour_tourPurp]);
                            int tourPersonId = Convert.ToInt32(tour[col_tour_person1Id]);

                            OutingPurposes purpose = (OutingPurposes)tourPurp;
                            // Tours whose purpose is not a fully joint purpose are skipped before
                            // they touch any household, zone or segment state, so they never
                            // advance the previous-id trackers.
                            if (!purpose.IsFullyJointPurpose())
                            {
                                continue;
                            }


                            // The switch over purposes below compares this masked value, not the
                            // raw tour purpose.
                            OutingPurposes hhtourstopPurpose = OutingPurposesExtensions.GetStopPurposeMask() & purpose;
                            int hhId = Convert.ToInt32(tour[col_tour_hhId]);

                            //Doing this raw and dirty for performance.  Therefore, there is an implicit assumption that the tour records 
                            //are sorted by household record

                            //re-precalc derived data only on hh change
                            if (previousHhId != hhId)
                            {

                                // Find returns the first row in the zone's chunk with this
                                // household id, or null if there is none.
                                hhBaseChunk = hhbaseChunk.Find(delegate(IList x) { return Convert.ToInt32(x[col_hhBase_hhId]) == hhId; });
                                hhModeledChunk = hhmodeledChunk.Find(delegate(IList x) { return Convert.ToInt32(x[col_hhModeled_hhId]) == hhId; });

                                ///note:  this is actually STORED in the database as Inc5s, but really uses Inc4s
                                hhinc5s = Convert.ToInt32(hhBaseChunk[col_hhBase_hhInc5s]);

                                /// Shop purposes: In the IncShop model there is an attraction for shop trips to medium high and high incomes zone 
                                /// that accounts for income, employment and population, 
                                hiInc = (hhinc5s == 4);
                                // Only income codes 4 and 3 set the two shop income flags, and
                                // every other code leaves both false. For example, code 3 gives
                                // medInc true and hiInc false.
                                medInc = (hhinc5s == 3);

                                /// For transit column
                                int workers = hhBaseChunk.GetInt(col_hhBase_hWorkers);
                                int nCars = hhModeledChunk.GetInt(col_hhModeled_nCars);

                                // For example, 2 workers and 1 car set the flag, while 2 workers
                                // and 2 cars do not.
                                manyMoreWorkersThanCars = workers > nCars;

                                // Household rows are copied into row 0 of the logsum component's
                                // household references only when the household changes, so every
                                // tour of a household reuses the same copy.
                                householdBaseData.CopyMappedDataFromSource(0, householdIndexInFullyJointHouseholdData, hhBaseChunk);
                                householdModeledData.CopyMappedDataFromSource(0, householdModeledIndexInFullyJointHouseholdData, hhModeledChunk);

                                hhPassChunk = hhpassChunk.Find(delegate(IList x) { return (x.GetInt(col_hhPass_hhId) == hhId); });
                                tourModeChoiceLogsum.HouseholdPassData.CopyMappedDataFromSource(0, hhPassModelsIndexInFullyJointHouseholdData, hhPassChunk);
                            }


                            // The size function segment is the raw tour purpose code. It is stored
                            // in the derived-values row, and a segmented size function is told to
                            // re-read that row only when the code differs from the previous
                            // tour's.
                            int compoundSegment = tourPurp;
                            DerivedValuesForSizeFn[col_derivedValuesForSizeFn_wrkIncSeg] = compoundSegment;

                            if (sizeFunctionIsSegmented && previousWrkIncSeg != compoundSegment)
                            {
                                ((SizeFunctionWithSegmentation)sizeFunction).SetCurrentSegmentationValue("DerivedValuesForSizeFn", DerivedValuesForSizeFn, false);
                            }

                            // Copies this tour into the logsum component's Tours record. The
                            // simulation call that follows then writes simulated arrival and
                            // departure times into that record's first row.
                            Tours.CopyMappedDataFromSource(0, tourIndexFullyJointToDestChoice, tour);

                            #region TourModeCHoiceLogsum
                            SimulateTourAndHalfTourDataInLogsum(tour, MonteCarlo);
                            #endregion

                            // Zone ids are 1-based and zone rows are 0-based, so home zone 1 reads
                            // row 0. This relies on the zone data being in zone-id order.
                            int rowIndex = homeZoneId.Value - 1;

                            // Per-zone data (the zone row, its segmentation, the transit access
                            // row and both distance rows) is refreshed only when the home zone
                            // changes, so later tours from the same zone reuse it.
                            if (previousHomeZoneId != homeZoneId)
                            {
                                currentZone = zoneData[rowIndex] as IList;

                                if (sizeFunctionIsSegmented)
                                {
                                    ((SizeFunctionWithSegmentation)sizeFunction).SetCurrentSegmentationValue("Zones", currentZone, false);
                                }

                                /// Derive Zone related data

                                SetDerivedDurableZoneValuesInLogsum(currentZone, derivedDurableLogsumColumnMap);
                                AccessMatrixRowData = TrBkLgsums[homeZoneId.Value];
                                DapDist = smo["dapdist",homeZoneId.Value];
                                logRtdDist = smo["lnrtdist",homeZoneId.Value];
                            }

                            int hhModeledNCars = Convert.ToInt32(hhModeledChunk[col_hhModeled_nCars]);

                            //nAdults and nChildren are fields in the tour record because when the tour modeling loop runs (and Write is called),
                            //they haven't been set on the HouseholdBaseData to retain intermediate data state for any other parallel branches
                            int nAdults = Convert.ToInt32(tour[col_tour_nAdults]);
                            int nChildren = Convert.ToInt32(tour[col_tour_nChildren]);

                            // Party size is adults plus children: 2 adults and 1 child give 3, so
                            // PartyGT2 is true and Party2 is false. A party of 1 sets neither
                            // flag.
                            int xFtwInTour = nAdults + nChildren;
                            bool Party2 = xFtwInTour == 2;
                            bool PartyGT2 = xFtwInTour >= 3;
                            bool noChildren = nChildren == 0;

                            // Builds every destination row for this tour. Columns that depend on
                            // the tour are first reset to 0, so values set for a previous tour's
                            // purpose or party size do not carry over.
                            for (int z = 0; z < NZONES; z++)
                            {
                                double AutoPeakTime = DapDist[z];
                                double AutoOffPkTime = logRtdDist[z];
                                int twAcc = Convert.ToInt32((zoneData[z] as IList)[col_zone_tw_acc]);

                                #region Compute Location Data
                                // The 'dapdist' value fills both the distance column and its cube:
                                // a distance of 2 puts 8 in the cube column.
                                locationValues[z, col_LOCATIONSET_dist] = AutoPeakTime;
                                locationValues[z, col_LOCATIONSET_cubedist] = Math.Pow(AutoPeakTime, 3);

                                locationValues[z, col_LOCATIONSET_shop_inc75To100] = medInc ? 1 : 0;
                                locationValues[z, col_LOCATIONSET_shop_incGt100] = hiInc ? 1 : 0;

                                locationValues[z, col_LOCATIONSET_logRTdist_child_perBus] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_child_shop] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_child_meal] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_child_socRec] = 0;

                                locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_perBus] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_partySize2_perBus] = 0;

                                locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_shop] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_partySize2_shop] = 0;

                                locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_meal] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_partySize2_meal] = 0;

                                locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_socRec] = 0;
                                locationValues[z, col_LOCATIONSET_logRTdist_partySize2_socRec] = 0;

                                // Only Shop, Meal, PersonalBusiness and SocialRecreation fill log
                                // round-trip distance columns, and any other masked purpose leaves
                                // all twelve at 0. Within a purpose, the child column is set
                                // whenever the tour has at least one child, apart from the
                                // party-size columns, of which at most one is set.
                                switch (hhtourstopPurpose)
                                {
                                    case OutingPurposes.Shop:
                                        if (!noChildren)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_child_shop] = AutoOffPkTime;
                                        }
                                        if (PartyGT2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_shop] = AutoOffPkTime;
                                        }
                                        else if (Party2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySize2_shop] = AutoOffPkTime;
                                        }
                                        break;
                                    case OutingPurposes.Meal:
                                        if (!noChildren)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_child_meal] = AutoOffPkTime;
                                        }
                                        if (PartyGT2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_meal] = AutoOffPkTime;
                                        }
                                        else if (Party2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySize2_meal] = AutoOffPkTime;
                                        }
                                        break;
                                    case OutingPurposes.PersonalBusiness:
                                        if (!noChildren)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_child_perBus] = AutoOffPkTime;
                                        }
                                        if (PartyGT2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_perBus] = AutoOffPkTime;
                                        }
                                        else if (Party2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySize2_perBus] = AutoOffPkTime;
                                        }
                                        break;
                                    case OutingPurposes.SocialRecreation:
                                        if (!noChildren)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_child_socRec] = AutoOffPkTime;
                                        }
                                        if (PartyGT2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySizeGt2_socRec] = AutoOffPkTime;
                                        }
                                        else if (Party2)
                                        {
                                            locationValues[z, col_LOCATIONSET_logRTdist_partySize2_socRec] = AutoOffPkTime;
                                        }
                                        break;
                                }

                                // Set to 1 only when the household has more workers than cars and
                                // the transit access value for destination z is positive.
                                locationValues[z, col_LOCATIONSET_trAcc_workersGtCars] = manyMoreWorkersThanCars && (AccessMatrixRowData[z] > 0) ? 1 : 0;
                                #endregion
                            }  // Z

                            // Moves the intrazonal flag: the previous home zone's row is cleared
                            // and the current one is set, so at most one row holds 1 at any time.
                            // On the first tour the sentinel check skips the clear.
                            if (previousHomeZoneId != homeZoneId)
                            {
                                if (previousHomeZoneId != int.MinValue)
                                {
                                    locationValues[previousHomeZoneId - 1, col_LOCATIONSET_intrazonal] = 0;
                                }
                                locationValues[rowIndex, col_LOCATIONSET_intrazonal] = 1;
                            }

                            // Requested for zones 1 through NZONES only after this tour's
                            // household, tour and half-tour records have been written into the
                            // logsum component, because the logsums are computed from those
                            // records.
                            double[] ModeLogsumByTAZ = TourModeChoiceLogsum.ComputeLogsums(1, NZONES);

                            #region Set Location Choice Data
                            /// Because, at this point, every location set alternative has a logsum associated with it                        
                            /// We can take the whole row of the ModeLogsumByTAZ array and copy it into the
                            /// corresponding locationValues array in one operation
                            /// If the results turn out to be something wierd because the ModeLogsumByTAZ and the locationValues arrrays are not
                            /// = lengths, then reexamine this and do something different

                            for (int zoneIndex = 0; zoneIndex < NZONES; zoneIndex++)
                            {
                                locationValues[zoneIndex, col_LOCATIONSET_modeLogsum] = ModeLogsumByTAZ[zoneIndex];
                            }

                            #endregion

                            #region Location Choice
                            // Transient values are cleared on both the size function and the
                            // alternative set, so neither carries transient values into this
                            // choice.
                            sizeFunction.TransientValues = null;
                            destinationLocationAlternativeSet.LocationValues = locationValues;
                            destinationLocationAlternativeSet.TransientValues = null;

                            /// Choose returns the .Id property of a choice, which is +1 the index number
                            int idDest = destinationLocationAlternativeSet.Choose(tour.GetRandomIndex(col_tour_person1Id, col_tour_Id) + RandomSeedDecouplerOffset);
                            int destIndex = idDest - 1;
                            #endregion

                            // A record sized to the output header. Each column is placed by the
                            // offset resolved by name in GetColumnOffsets.
                            object[] outputRecord = new object[outputDbf.Header.Count];
                            outputRecord[col_output_person1Id] = tourPersonId;
                            outputRecord[col_output_tourId] = Convert.ToInt32(tour[col_tour_Id]);
                            outputRecord[col_output_tourPurp] = tourPurp;
                            outputRecord[col_output_hhId] = hhId;
                            outputRecord[col_output_homeZoneId] = Convert.ToInt32(tour[col_tour_homeZoneId]);
                            outputRecord[col_output_hhinc5s] = hhinc5s;
                            outputRecord[col_output_destZoneId] = idDest;

                            outputDbf.WriteRecord(outputRecord);

                            // The summary receives the home zone, the chosen id and the 'dapdist'
                            // distance to the chosen zone. That distance is read at destIndex
                            // because the distance row is 0-based.
                            locationChoiceSummary.AddStat(homeZoneId.Value, idDest, DapDist[destIndex]);

                            // Updated only after a tour is fully processed, so the change checks
                            // above compare against the last tour actually modelled.
                            previousHhId = hhId;
                            previousHomeZoneId = homeZoneId.Value;
                            previousWrkIncSeg = compoundSegment;
                        } // @tours                   
                    } // @ToursChunk
                }
            }
            finally
            {
                outputDbf.CloseFile();
            }

            // The stats reference is optional. TryGetValue leaves it null when the configuration
            // has none, and then no summary is written.
            if (destinationChoiceStatsRef != null)
            {
                locationChoiceSummary.WriteSummary((IOutputDataReference)destinationChoiceStatsRef);
            }

            // Elapsed time is reported in whole hours, minutes and seconds.
            TimeSpan runTime = DateTime.Now - startTime;
            Console.WriteLine("Tour Destination Choice for {0} finished in {1} hr {2} min {3} sec", tourPurposeDescription, runTime.Hours, runTime.Minutes, runTime.Seconds);

            Console.WriteLine("Saving data...");            

            TimeSpan saveTime = (DateTime.Now - startTime);
            TimeSpan saveTimeDiff = saveTime - runTime;
            Console.WriteLine("Tour Destination Choice for {0} wrote data in = {1} hr {2} min {3} sec", tourPurposeDescription, saveTimeDiff.Hours, saveTimeDiff.Minutes, saveTimeDiff.Seconds);
            return 0;
        }

        /// <summary>
        /// Copies each zone's mix density into its row. Row i of locationValues is read from Zones
        /// row i, so both must share the zone order, and Zones needs at least as many rows as
        /// locationValues.
        /// </summary>
        private void PrecalcZoneAttributeRelatedLocationData(double[,] locationValues, IDataReference Zones)
        {
            for (int i = 0; i < locationValues.GetLength(0); i++)
            {
                locationValues[i, col_LOCATIONSET_mix_dens] = Convert.ToDouble((Zones.AllData[i] as IList)[col_zone_mix_dens]);
            }
        }

        /// <summary>
        /// Derives the probability key tables from the input data reference
        /// </summary>
        private void LoadTimeOfDayDistributionsByTourDuration()
        {
            // Only the first data row is used, as the weights over the three duration types.
            ConstantDataReference<double> distributionsByTourDurationDataRef = DataReferences["DistributionByTourDuration"] as ConstantDataReference<double>;
            distributionsByTourDuration = distributionsByTourDurationDataRef.Data[0];

            List<ConstantsGridDataReference<double>> timeOfDayProbabilitiesDataRef = new List<ConstantsGridDataReference<double>>();
            timeOfDayProbabilitiesDataRef.Add(DataReferences["TimeOfDayArriveReturnDistributionShortTours"] as ConstantsGridDataReference<double>);
            timeOfDayProbabilitiesDataRef.Add(DataReferences["TimeOfDayArriveReturnDistributionMediumTours"] as ConstantsGridDataReference<double>);
            timeOfDayProbabilitiesDataRef.Add(DataReferences["TimeOfDayArriveReturnDistributionLongTours"] as ConstantsGridDataReference<double>);

            timeOfDayProbabilitiesByTourDuration = new double[N_TOUR_DURATION_TYPES][];

            int durationIndex = 0;
            // The three grids are flattened in list order, so duration indices 0, 1 and 2 are
            // short, medium and long. Cell (period1, period2) lands at period1 times 4 plus
            // period2, so (2, 3) lands at 11, the same index the pair tables use.
            foreach (ConstantsGridDataReference<double> td in timeOfDayProbabilitiesDataRef)
            {
                timeOfDayProbabilitiesByTourDuration[durationIndex] = new double[N_SIMULATED_TIME_PERIODS * N_SIMULATED_TIME_PERIODS];
                for (int period1 = 0; period1 < N_SIMULATED_TIME_PERIODS; period1++)
                {
                    for (int period2 = 0; period2 < N_SIMULATED_TIME_PERIODS; period2++)
                    {
                        timeOfDayProbabilitiesByTourDuration[durationIndex][period1 * N_SIMULATED_TIME_PERIODS + period2] = td.Data[period1][period2];
                    }
                }
                durationIndex++;
            }

        }

        /// <summary>
        /// Flattens the stop count grid the same way as the time-of-day grids and keeps the stop
        /// purpose rows as two separate weight rows.
        /// </summary>
        private void LoadSimulatedDistributionArrays()
        {
            MemoryDataReference<double> stopsOnHalfTour = DataReferences["StopsOnHalfTourDistribution"] as MemoryDataReference<double>;
            MemoryDataReference<double> stopPurposeDistribution = DataReferences["StopPurposeDistribution"] as MemoryDataReference<double>;

            stopsOnHalfTourProbabilities = new double[N_HALFTOUR_STOP_OPTIONS * N_HALFTOUR_STOP_OPTIONS];

            for (int first = 0; first < N_HALFTOUR_STOP_OPTIONS; first++)
            {
                for (int second = 0; second < N_HALFTOUR_STOP_OPTIONS; second++)
                {
                    // For example, one stop on the first half tour and two on the second land at 1
                    // times 4 plus 2, which is 6.
                    stopsOnHalfTourProbabilities[first * N_HALFTOUR_STOP_OPTIONS + second] = stopsOnHalfTour.Data[first][second];
                }
            }

            stopPurposeDistributionArray = stopPurposeDistribution.Data;
        }
        

        /// <summary>
        /// Assigned through ISizeFunctionConsumer. Run passes it to the location alternative set
        /// and, when the size function is segmented, casts it to SizeFunctionWithSegmentation.
        /// </summary>
        public ModelFramework.SizeFunction SizeFunction
        {
            get
            {
                return sizeFunction;
            }
            set
            {
                sizeFunction = value;
            }
        }

        public ModelFramework.SegmentDefinition[] SegmentDefinitions
        {
            get;
            set;
        }

        /// <summary>
        /// Builds seven character columns, with widths taken by position from changedLengths and 0
        /// decimal places each. Widths follow the order of DataNames, not the name-based offsets. A
        /// reference with any other column count is logged and rejected with a
        /// ModelFrameworkException, and Run calls this before the output file is opened.
        /// </summary>
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference output)
        {
            int[] changedLengths = new int[]{10,3,4, 10,4,1,4};
            int[] decimalPlaces = new int[7];

            List<DbfDataReference.ColumnDefinition> columnDefs = new List<DbfDataReference.ColumnDefinition>();

            if (output.DataNames.Count != changedLengths.Length)
            {
                string msg = string.Format("Number of output columns in output data reference '{0}'  do not match expected number ({1}) in code",
                                                                output.Name, changedLengths.Length);
                log.Error(msg);
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.TemplateFileUnmatchedFields, msg);
            }

            for (int i = 0; i < output.DataNames.Count; i++)
            {
                columnDefs.Add(new DbfDataReference.ColumnDefinition(output.DataNames[i],
                                                                DbfDataReference.ColumnDefinition.DbfDataType.Char,
                                                                changedLengths[i], decimalPlaces[i]));
            }

            return columnDefs;
        }

        /// <summary>
        /// Two weighted draws: the first picks a duration type from distributionsByTourDuration at
        /// randomIndex, and the second picks a cell of that type's 16-entry weight row. That cell's
        /// pair from the matching table is returned as arrival and departure time slots.
        /// </summary>
        public void SimulateArrivalAndDepatureTourPeriods(out double arrival, out double departure, int randomIndex)
        {
            int tourDurationType = MonteCarlo.ChooseAmongWeightedAlternatives(distributionsByTourDuration, 1.0, randomIndex);
            // The cell takes its own draw, the index just below the tour's (the stop draws use the
            // ones above it), so it does not follow from the duration type's draw.
            int arrDepIndex = MonteCarlo.ChooseAmongWeightedAlternatives(timeOfDayProbabilitiesByTourDuration[tourDurationType], 1.0, randomIndex - 1);

            int[] pair = arrivalDeparturePairsByDurationAndSimulationDistribution[tourDurationType][arrDepIndex];
            arrival = pair[0];
            departure = pair[1];
        }

        private void SetDerivedDurableZoneValuesInLogsum(IList currentZoneData, Dictionary<string, int> derivedDurableLogsumColumnMap)
        {
        }

        ///Using the simualtion distribution tables, this method will fill in the fields of the Tours record
        ///and the Half Tour records used by the logsum.
        private void SimulateTourAndHalfTourDataInLogsum(IList tour, IMonteCarlo monteCarlo)
        {
            // Every draw for this tour comes from this one base index: the duration at the base,
            // the time cell one below it, the stop counts at the base, and the stop purposes at
            // consecutive indices above it.
            int randomOffset = tour.GetRandomIndex(col_tour_person1Id, col_tour_Id);
            double[] tourRecord = (TourModeChoiceLogsum.DataReferences["Tours"] as MemoryDataReference<double>).FirstRow();
            double arrival;
            double departure;
            SimulateArrivalAndDepatureTourPeriods(out arrival, out departure, randomOffset);
            // The pairs are time slots; the logsum reads clock times (ToTimeSlotFrom24HrTime).
            tourRecord[col_logsumTour_arrival] = ((TimeSlot)(int)arrival).ToMidnightBased24HrTime();
            tourRecord[col_logsumTour_departure] = ((TimeSlot)(int)departure).ToMidnightBased24HrTime();

            IDataReference HalfTourRef = TourModeChoiceLogsum.DataReferences["HalfTour1"];

            int halfTourLength = HalfTourRef.DataNames.Count;
            // Two count arrays, one per half tour, both sized by HalfTour1's column count so that
            // the HalfTour1 offsets index either one.
            int[][] stopCountsByHalfTour = new int[2][] { new int[halfTourLength], new int[halfTourLength] };

            int stopsFirstSecond = monteCarlo.ChooseAmongWeightedAlternatives(stopsOnHalfTourProbabilities, 1.0, randomOffset);
            // Decodes the flattened draw: 9 gives 2 stops on the first half tour and 1 on the
            // second. With four options, each half tour gets 0 to 3 stops.
            int stops1 = stopsFirstSecond / N_HALFTOUR_STOP_OPTIONS;
            int stops2 = stopsFirstSecond % N_HALFTOUR_STOP_OPTIONS;

            // First-half stop purposes are drawn at base+1 through base+stops1, and second-half
            // ones continue at base+stops1+1, so no two stops of the tour share an index.
            for (int a = 1; a <= stops1; a++)
            {
                int stopOption1 = monteCarlo.ChooseAmongWeightedAlternatives(stopPurposeDistributionArray[0], 1.0, randomOffset + a);
                stopCountsByHalfTour[0][mapStopPurposeDistributionToLogsumHalfTourColumns[stopOption1]]++;
            }

            for (int a = 1; a <= stops2; a++)
            {
                var stopOption2 = monteCarlo.ChooseAmongWeightedAlternatives(stopPurposeDistributionArray[1], 1.0, randomOffset + stops1 + a);
                stopCountsByHalfTour[1][mapStopPurposeDistributionToLogsumHalfTourColumns[stopOption2]]++;
            }

            // Each half tour's record is replaced by its new count array, so counts from the
            // previous tour do not accumulate.
            TourModeChoiceLogsum.DataReferences["HalfTour1"].AllData[0] = stopCountsByHalfTour[0];

            TourModeChoiceLogsum.DataReferences["HalfTour2"].AllData[0] = stopCountsByHalfTour[1];
        }
    }
}
