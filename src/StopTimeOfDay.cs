/*
 * Assigns half-hour times to the intermediate stops of each person's tours and writes out the
 * trips they imply, plus the timed stops. Run reads the person file one zone chunk at a time and
 * pulls the matching tour, mode and stop chunks for that zone. Each person's non-work tours are
 * handled first and then the work-based tours, and each tour is split into an outbound and a
 * return half tour. Two submodels, one per half tour, read a single shared row of person, tour,
 * day, stop and level-of-service variables; the helper methods fill that row before each submodel
 * Run call, and the caller sets the period bounds FirstAvailalable and LastAvailable. Trips are
 * written to the trip DBF as they are produced, while the timed stops gather in OutputStops and
 * are saved once, after every chunk is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using log4net;
using ModelComponent.Extensions;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;


namespace ModelComponent
{
    /// <summary>
    /// Attempts to predict the time of day for the stops on tours.
    /// </summary>

    public class StopTimeOfDay : MultiModelComponent
    {
        /// <summary>
        /// The beginning of the model day, in hours after midnight. This adjustment is made to facilitate modeling because 
        /// nearly all activities assigned to the day occur between 3am (from the viewpoint of transportation/activity modeling,
        /// no activities happen at earlier times) and 2:59am the next morning.
        /// </summary>
        private const double DayStartTimeOffset = 3;

        /// <summary>
        /// Parses raw field values and column-name fragments into the PersonType, OutingPurposes
        /// and TourMode enums throughout the class.
        /// </summary>
        private Utils.Utils utils;

        // INDEX VARIABLES FOR EACH DIFFERENT FILE, TO BE INITIALIZED
        int personIdIdx;
        /// <summary>
        /// Column offsets, filled by InitializeColumnIndexes before any row is read. The tour
        /// offsets come from InputTours and the mode offsets from InputTourModes, but they are also
        /// used on work-based tour and work mode rows, so those files are read with the same column
        /// positions.
        /// </summary>
        int personZoneIdIdx;
        int personTypeIdx;
        int tourZoneIdx;
        int tourHhIdIdx;
        int tourPersonIdIdx;
        int tourPurpIdx;
        int tourTourIdIdx;
        /// <summary>
        /// The tour "arrival" time ends half tour 1: its final trip reaches the tour destination at
        /// this time. The "departure" time starts half tour 2. Both are clock hours, and values
        /// below DayStartTimeOffset belong to the next morning.
        /// </summary>
        int tourArrivalIdx;
        int tourDepartureIdx;
        int tourHomeZoneIdx;
        int tourDestZoneIdx;
        int tourOrigZoneIdx;
        /// <summary>
        /// Offsets of the parent-tour times on work-based tour rows. They give a work-based tour
        /// its default outbound and return period bounds, and they are used to tell whether two
        /// work-based tours share the same parent.
        /// </summary>
        int wbTourParArrive;
        int wbTourParDepart;
        int tourEscortPersonOutIdx;
        int tourEscortPersonInIdx;
        int tourEscortTourOutIdx;
        int tourEscortTourInIdx;
        int modePersonIdx;
        int modeTourIdIdx;
        int modeHhZoneIdx;
        int tourModeIdx;
        int stopHhZoneIdx;
        int stopHhInc5sIdx;
        int stopHhIdIdx;
        int stopPersonIdx;
        int stopPersonTypeIdx;
        int stopTourIdx;
        int stopTourPurpIdx;
        int stopStopIdx;
        int stopHalfTourIdx;
        int stopPurposeIdx;
        int stopDestZoneIdx;
        int stopTimeIdx;
        int stopDistanceIdx;
        int stopRelativeDiffIdx;

        #region Model Components

        /// <summary>
        /// Gets or sets the input person data.
        /// </summary>
        public IDataReference Persons { get; set; }

        /// <summary>
        /// Gets or sets the stops locations.
        /// </summary>
        public IDataReference Stops { get; set; }

        /// <summary>
        /// Gets or sets the school escort stops locations.
        /// </summary>
        public IDataReference SchoolEscortStops { get; set; }

        /// <summary>
        /// Gets or sets the non-work tours that need time of day prediction.
        /// </summary>
        public IDataReference InputTours { get; set; }

        /// <summary>
        /// Gets or sets the mode data for the non-work tours.
        /// </summary>
        public IDataReference InputTourModes { get; set; }

        /// <summary>
        /// Gets or sets the work-based tours that need time of day prediction.
        /// </summary>
        public IDataReference InputWorkBasedTours { get; set; }

        /// <summary>
        /// Gets or sets the mode data for the work-based tours.
        /// </summary>
        public IDataReference InputWorkTourModes { get; set; }

        /// <summary>
        /// Gets or sets the output stops locations.
        /// </summary>
        public IDataReference OutputStops { get; set; }

        /// <summary>
        /// Set in Run from OutputStops. At the end of Run it saves the stop rows that
        /// OutputStopWithTime collected in OutputStops.AllData.
        /// </summary>
        public IOutputDataReference StopsForOutput { get; set; }

        /// <summary>
        /// Gets or sets the output trip table.
        /// </summary>
        public IDataReference OutputTrips { get; set; }

        /// <summary>
        /// Set in Run from OutputTrips. Its DBF form is opened for writing before the chunk loop
        /// and closed in the finally block.
        /// </summary>
        public IOutputDataReference TripsForOutput { get; set; }
        private Dictionary<string, int> TripsOffsetMap { get; set; }

        /// <summary>
        /// Walking-distance matrix. Setting CurrentZone selects an origin row, and
        /// CurrentRows["WALKDIST"][zone - 1] gives the distance to a 1-based destination zone.
        /// Because CurrentZone is shared state, each lookup in this class sets it just before
        /// reading.
        /// </summary>
        public MatrixReaderDataReference NonMotorized
        {
            get { return MatrixReferences["NonMotorized"]; }
        }

        #endregion

        /// <summary>
        /// One-row int table of person variables that both submodels read. PersonOffsetsMap maps
        /// each variable name to its column in that row.
        /// </summary>
        private MemoryDataReference<int> PersonMemRef { get; set; }

        private Dictionary<string, int> PersonOffsetsMap { get; set; }

        /// <summary>
        /// One-row table of tour variables, rewritten by SetUpTourVariables for every tour before
        /// any stop of that tour is timed.
        /// </summary>
        private MemoryDataReference<int> TourMemRef { get; set; }

        private Dictionary<string, int> TourOffsetsMap { get; set; }

        /// <summary>
        /// One-row table of day variables (earlier or later tours and stops still to come),
        /// rewritten for every stop.
        /// </summary>
        private MemoryDataReference<int> DayMemRef { get; set; }

        private Dictionary<string, int> DayOffsetsMap { get; set; }

        /// <summary>
        /// One-row table of stop variables (stop purpose and purpose-combination flags), rewritten
        /// for every stop.
        /// </summary>
        private MemoryDataReference<int> StopMemRef { get; set; }

        private Dictionary<string, int> StopOffsetsMap { get; set; }

        /// <summary>
        /// One-row double table holding the stop distance and the detour distance, rewritten for
        /// every stop.
        /// </summary>
        private MemoryDataReference<double> StopLoSMemRef { get; set; }

        private Dictionary<string, int> StopLoSOffsetsMap { get; set; }

        /// <summary>
        /// The Utils instance is created here because the parsing helpers are needed from the first
        /// row onward.
        /// </summary>
        public StopTimeOfDay(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase)
        {
            utils = new Utils.Utils();
        }

        /// <summary>
        /// Runs the StopTimeOfDay model component.
        /// </summary>
        /// <returns>A status code.</returns>
        public override int Run()
        {
            // The chunkers and the trip writer below work with DBF-backed references, so each
            // input is cast to DbfDataReference.
            DbfDataReference personData = Persons as DbfDataReference;
            DbfDataReference toursData = InputTours as DbfDataReference;
            DbfDataReference tourModesData = InputTourModes as DbfDataReference;
            DbfDataReference workToursData = InputWorkBasedTours as DbfDataReference;
            DbfDataReference workTourModesData = InputWorkTourModes as DbfDataReference;
            DbfDataReference stopsData = Stops as DbfDataReference;
            DbfDataReference schoolStopsData = SchoolEscortStops as DbfDataReference;
            StopsForOutput = OutputStops as IOutputDataReference;
            TripsForOutput = OutputTrips as IOutputDataReference;
            // Column-offset map of the trip output, built once per Run.
            TripsOffsetMap = OutputTrips.MapDataOffsets();

            DbfDataReference outputTripsDbf = TripsForOutput as DbfDataReference;

            // Must run before any row access, because the comparers, predicates and dictionaries
            // below all index rows through these offsets.
            InitializeColumnIndexes();

            // The HalfTour1 submodel owns the memory references that this class writes. Its
            // Person, Tour, Day, Stop and StopLevelOfService references are kept together with
            // their name-to-column maps.
            StopTimeOfDaySubmodel hh1Submodel = ModelComponents["HalfTour1"] as StopTimeOfDaySubmodel;
            hh1Submodel.IsFirstHalfTour = true;
            PersonMemRef = hh1Submodel.Person as MemoryDataReference<int>;
            PersonOffsetsMap = PersonMemRef.MapDataOffsets();
            TourMemRef = hh1Submodel.Tour as MemoryDataReference<int>;
            TourOffsetsMap = TourMemRef.MapDataOffsets();
            DayMemRef = hh1Submodel.Day as MemoryDataReference<int>;
            DayOffsetsMap = DayMemRef.MapDataOffsets();
            StopMemRef = hh1Submodel.Stop as MemoryDataReference<int>;
            StopOffsetsMap = StopMemRef.MapDataOffsets();
            StopLoSMemRef = hh1Submodel.StopLevelOfService as MemoryDataReference<double>;
            StopLoSOffsetsMap = StopLoSMemRef.MapDataOffsets();

            // A single row is allocated in each table. Every write in this class goes to Data[0],
            // and that row is overwritten before each submodel run.
            PersonMemRef.AllocateDataRows(1);
            TourMemRef.AllocateDataRows(1);
            DayMemRef.AllocateDataRows(1);
            StopMemRef.AllocateDataRows(1);
            StopLoSMemRef.AllocateDataRows(1);

            // The HalfTour2 submodel is given the first submodel's Data through AllData. The code
            // below writes only through the first submodel's references, so this hand-off is the
            // only way the second submodel receives the values.
            StopTimeOfDaySubmodel hh2Submodel = ModelComponents["HalfTour2"] as StopTimeOfDaySubmodel;
            hh2Submodel.IsFirstHalfTour = false;
            hh2Submodel.Person.AllData = PersonMemRef.Data;
            hh2Submodel.Tour.AllData = TourMemRef.Data;
            hh2Submodel.Day.AllData = DayMemRef.Data;
            hh2Submodel.Stop.AllData = StopMemRef.Data;
            hh2Submodel.StopLevelOfService.AllData = StopLoSMemRef.Data;

            // Both submodels are prepared only after IsFirstHalfTour and the data wiring are set.
            hh1Submodel.PrepareModel();
            hh2Submodel.PrepareModel();

            // Every chunker splits its file by the home-zone column, so each chunk holds one
            // zone's records. The person chunker drives the loop, and the others return the chunk
            // that matches its zone.
            using (DbfDataChunker nonWorkToursChunker = new DbfDataChunker(toursData, tourZoneIdx))
            using (DbfDataChunker nonWorkModesChunker = new DbfDataChunker(tourModesData, modeHhZoneIdx))
            using (DbfDataChunker personDataChunker = new DbfDataChunker(personData, personZoneIdIdx))
            using (DbfDataChunker workBasedToursChunker = new DbfDataChunker(workToursData, tourZoneIdx))
            using (DbfDataChunker workModesChunker = new DbfDataChunker(workTourModesData, modeHhZoneIdx))
            using (DbfDataChunker stopsChunker = new DbfDataChunker(stopsData, stopHhZoneIdx))
            using (DbfDataChunker schoolStopsChunker = new DbfDataChunker(schoolStopsData, stopHhZoneIdx))
            {
                try
                {
                    // Trip records are written one at a time as each half tour is processed. The
                    // finally block below closes the file even when processing throws.
                    outputTripsDbf.OpenFileForWriting(GetTripOutputColDefs());
                    // Starts as null. GetNextChunk fills it with the zone of the chunk it returns,
                    // and returns false when no chunk is left.
                    int? zone = null;

                    List<IList> personDataChunk = null;
                    // One pass handles one zone. All dictionaries and lists built inside are local
                    // to that zone.
                    while (personDataChunker.GetNextChunk(ref personDataChunk, ref zone))
                    {
                        // Read chunks for each file
                        List<IList> dayNonWorkTourChunk = nonWorkToursChunker.GetMatchingChunk(zone.Value);

                        List<IList> dayNonWorkModesChunk = nonWorkModesChunker.GetMatchingChunk(zone.Value);
                        List<IList> dayWorkBasedToursChunk = workBasedToursChunker.GetMatchingChunk(zone.Value);
                        List<IList> dayWorkModesChunk = workModesChunker.GetMatchingChunk(zone.Value);
                        List<IList> dayStopsChunk = stopsChunker.GetMatchingChunk(zone.Value);
                        List<IList> daySchoolStopsChunk = schoolStopsChunker.GetMatchingChunk(zone.Value);

                        // School tours of the whole zone are kept so that work and university
                        // tours escorting a child can look up the escorted child's school tour,
                        // which belongs to another person in the household.
                        List<IList> allDayWorkTours = dayNonWorkTourChunk.FindAll(x => x.GetInt(tourPurpIdx) == (int)OutingPurposes.School);

                        ////// Organize and Sort Data 

                        // Give each person a list of its tours
                        Dictionary<int, List<IList>> personToursDictionary = new Dictionary<int, List<IList>>();
                        // Tours, modes and stops are grouped by person id once per zone, so the
                        // per-person lookups below are dictionary hits rather than scans.
                        // Work-based tours and modes are instead filtered with FindAll for each
                        // person.
                        foreach (IList tour in dayNonWorkTourChunk)
                        {
                            int tourPersonId = tour.GetInt(tourPersonIdIdx);
                            if (!personToursDictionary.ContainsKey(tourPersonId))
                            {
                                personToursDictionary[tourPersonId] = new List<IList>();
                            }
                            personToursDictionary[tourPersonId].Add(tour);
                        }

                        // Give each person a list of its tour modes
                        Dictionary<int, List<IList>> personToursModesDictionary = new Dictionary<int, List<IList>>();
                        foreach (IList tourMode in dayNonWorkModesChunk)
                        {
                            int tourModePersonId = tourMode.GetInt(modePersonIdx);
                            if (!personToursModesDictionary.ContainsKey(tourModePersonId))
                            {
                                personToursModesDictionary[tourModePersonId] = new List<IList>();
                            }
                            personToursModesDictionary[tourModePersonId].Add(tourMode);
                        }


                        // Give each person a list of its stops
                        Dictionary<int, List<IList>> personStopsDictionary = new Dictionary<int, List<IList>>();
                        foreach (IList stop in dayStopsChunk)
                        {
                            int stopPersonId = stop.GetInt(stopPersonIdx);
                            if (!personStopsDictionary.ContainsKey(stopPersonId))
                            {
                                personStopsDictionary[stopPersonId] = new List<IList>();
                            }
                            personStopsDictionary[stopPersonId].Add(stop);
                        }

                        // go through each person in zone

                        foreach (IList person in personDataChunk)
                        {
                            //person variables
                            int personId = person.GetInt(personIdIdx);
                            // Parsed once per person, and used both for the person variables and
                            // as the person type on nonstop trips.
                            PersonType personType = utils.ParseEnum<PersonType>(person[personTypeIdx]);

                            // Get Person's Non Work Tours, sort them by Time
                            List<IList> personNonWorkTours = personToursDictionary.ContainsKey(personId)
                                                                 ? personToursDictionary[personId]
                                                                 : new List<IList>();

                            // Get Person's Work-Based Tours, sort them by Time
                            List<IList> personWorkBasedTours = dayWorkBasedToursChunk.FindAll(x => x.GetInt(tourPersonIdIdx) == personId);

                            // Get Person's (non-work) Modes
                            List<IList> personModes = personToursModesDictionary.ContainsKey(personId)
                                                          ? personToursModesDictionary[personId]
                                                          : new List<IList>();

                            // Get Person's Work-Based Modes
                            List<IList> personWorkBasedModes = dayWorkModesChunk.FindAll(x => x.GetInt(modePersonIdx) == personId);

                            // Sort the person's tours by time
                            personNonWorkTours.Sort(CompareTimesWithOffset);
                            // Both lists are ordered by arrival and then departure, with times
                            // before DayStartTimeOffset treated as the next day. This order
                            // defines previousTour and nextTour in the loops below.
                            personWorkBasedTours.Sort(CompareTimesWithOffset);

                            // Get Person's Stops by Person
                            List<IList> personStops = personStopsDictionary.ContainsKey(personId)
                                                           ? personStopsDictionary[personId]
                                                           : new List<IList>();

                            // School-escort stops of this person. At most one per half tour is
                            // used later, through Find.
                            List<IList> personSchoolEscortStops = daySchoolStopsChunk.FindAll(x => x.GetInt(stopPersonIdx) == personId);


                            ////// Set Up Person Variables

                            foreach (string dataName in PersonMemRef.DataNames)
                            {
                                // Fills every person variable the submodel declares. "isChild"
                                // uses IsChild(). Every other name must start with "is", and the
                                // rest of the name is parsed as a PersonType and compared with
                                // this person's type. Any other name throws.
                                int val = -1;
                                switch (dataName)
                                {
                                    case "isChild":
                                        val = personType.IsChild() ? 1 : 0;
                                        break;
                                    default:
                                        //Sets "ft", "pt", "nw", "go", "rh", "sc", "pr", "rt" to one value and all others to the other value
                                        if (!dataName.StartsWith("is"))
                                        {
                                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnexpectedValue,
                                                                              "Unexpected DataName.");
                                        }
                                        // For example, a variable named "isft" becomes "ft" after
                                        // the replace; it is 1 only when the person's type parses
                                        // equal to ft, and 0 otherwise.
                                        val = personType == utils.ParseEnum<PersonType>(dataName.Replace("is", "")) ? 1 : 0;
                                        break;
                                }
                                // Writes into the shared row, which the HalfTour2 submodel also
                                // receives through AllData.
                                PersonMemRef.Data[0][PersonOffsetsMap[dataName]] = val;
                            }

                            ////// Half Tours

                            // No Work Tours
                            IList previousTour = null;
                            // previousTour holds the non-work tour processed just before, in
                            // sorted order. It gives the earliest period for outbound stops and
                            // the hasEarlierTour flag.
                            IList tour = null;
                            for (int ht = 0; ht < personNonWorkTours.Count; ht++)
                            {
                                tour = personNonWorkTours[ht];

                                int tourId = tour.GetInt(tourTourIdIdx);
                                OutingPurposes tourPurpose = utils.ParseEnum<OutingPurposes>(tour[tourPurpIdx]);

                                // Derived from the person and tour ids only. Stop s passes
                                // commonRandomDraw + s to the submodel, so stops within a half
                                // tour get different indices, and both half tours use the same
                                // sequence of indices.
                                int commonRandomDraw = ReproducibleRandom.GetRandomIndex(personId, tourId);

                                // The mode row is matched on tour id among this person's modes. If
                                // no row matches, tourMode is null and the indexing on the next
                                // line throws.
                                IList tourMode = personModes.Find(x => x.GetInt(modeTourIdIdx) == tourId);
                                TourMode mode = utils.ParseEnum<TourMode>(tourMode[tourModeIdx]);

                                // Determine household origin/destination
                                int tourOrigin = tourPurpose.IsWorkBasedPurpose()
                                                     ? tour.GetInt(tourOrigZoneIdx)
                                                     : tour.GetInt(tourHomeZoneIdx);

                                // The destination zone is where half tour 1 ends and half tour 2
                                // begins.
                                int tourDest = tour.GetInt(tourDestZoneIdx);

                                // Get list of stops
                                List<IList> stopsForHalfTour1;
                                List<IList> stopsForHalfTour2;
                                // The single school-escort stop of this tour for each half, if
                                // any. Each is placed among the modeled stops by time and then set
                                // to null, so it is written at most once.
                                IList hh1Stop = personSchoolEscortStops.Find(x => x.GetInt(stopTourIdx) == tourId
                                                                           && x.GetInt(stopHalfTourIdx) == 1);

                                IList hh2Stop = personSchoolEscortStops.Find(x => x.GetInt(stopTourIdx) == tourId
                                                                           && x.GetInt(stopHalfTourIdx) == 2);

                                // On SchoolEscort tours the escort stops are never written as
                                // trips, although they still take part in the time comparisons
                                // below.
                                bool escorted = false;

                                if (tourPurpose == OutingPurposes.SchoolEscort)
                                {
                                    escorted = true;
                                }

                                // Tour variables must be set before any stop of this tour runs
                                // through a submodel. The zone's school tours are passed so that
                                // escort periods can be looked up.
                                SetUpTourVariables(TourMemRef, TourOffsetsMap, tour, mode, allDayWorkTours);

                                // Check if there is an upcoming tour
                                IList nextTour = ht + 1 < personNonWorkTours.Count ? personNonWorkTours[ht + 1] : null;
                                // Splits this tour's stops into outbound and return lists, each
                                // ordered by stop id.
                                GetStopsByHalfTour(personStops, tourId, out stopsForHalfTour1, out stopsForHalfTour2);

                                // Default period bounds span the whole model day. Period p starts
                                // at 3 + p/2 hours, so 0 is 3:00 and 47 is 2:30 the next morning
                                // (26.5 % 24).
                                int firstAvailable = 0;
                                int lastAvailable = 47;
                                // The outbound escort person's type is passed as the escort type
                                // on first-half-tour trips, and stays 0 when there is no outbound
                                // escort.
                                int hh1EscPersType = 0;
                                // Stays 0 unless this is a school tour with an inbound escort, in
                                // which case it takes that escort's person type for return trips.
                                int hh2EscPersType = 0;
                                // Only school tours look up their escorts. The escort ids point to
                                // other people in the same zone chunk, whose person type is copied
                                // from the person rows.
                                if (tourPurpose == OutingPurposes.School)
                                {
                                    //check to see if school tour has an escorted person
                                    Predicate<IList> findEscortPredicate = null;
                                    int escortId = 0;
                                    IList escortPerson = null;
                                    if (!tour.IsEmpty(tourEscortPersonOutIdx))
                                    {
                                        escortId = tour.GetInt(tourEscortPersonOutIdx);
                                        findEscortPredicate = x => x.GetInt(personIdIdx) == escortId;
                                        escortPerson = personDataChunk.Find(findEscortPredicate);
                                        hh1EscPersType = escortPerson.GetInt(personTypeIdx);
                                    }
                                    if (!tour.IsEmpty(tourEscortPersonInIdx))
                                    {
                                        int inEscortId = tour.GetInt(tourEscortPersonInIdx);
                                        // When the same person escorts both ways, the row found
                                        // for the outbound escort is reused instead of searching
                                        // again.
                                        escortPerson = (inEscortId == escortId) ? escortPerson : personDataChunk.Find(x => x.GetInt(personIdIdx) == inEscortId);
                                        hh2EscPersType = escortPerson.GetInt(personTypeIdx);
                                    }
                                }

                                // Outbound stops are timed backward. The tour's arrival period is
                                // the upper bound, and each chosen stop period becomes the upper
                                // bound for the next stop in stop-id order.
                                if (stopsForHalfTour1.Count > 0)
                                {
                                    if (previousTour != null)
                                    {
                                        // The earliest period is the previous tour's departure
                                        // period. For example, a departure at 13.0 gives (13 - 3)
                                        // * 2 = 20. A departure at 1.0 is first moved to 25.0,
                                        // which gives period 44.
                                        double prevDepTime = previousTour.GetDouble(tourDepartureIdx);
                                        if (prevDepTime < DayStartTimeOffset)
                                        {
                                            prevDepTime += 24;
                                        }
                                        firstAvailable = (int)((prevDepTime - DayStartTimeOffset) * 2);
                                    }
                                    // The latest period is the tour's arrival period. For example,
                                    // an arrival at 8.5 gives (8.5 - 3) * 2 = 11, and the cast
                                    // truncates, so 8.75 also gives 11.
                                    double mmTime = tour.GetDouble(tourArrivalIdx);
                                    if (mmTime < DayStartTimeOffset)
                                    {
                                        mmTime += 24;
                                    }
                                    lastAvailable = (int)((mmTime - DayStartTimeOffset) * 2);

                                    // The arrival period is kept so that each stop's distance in
                                    // periods before the arrival can be recorded.
                                    int periodStartTime = lastAvailable;

                                    // The lower bound stays fixed for the whole half tour, while
                                    // the upper bound shrinks after each stop.
                                    hh1Submodel.FirstAvailalable = firstAvailable;

                                    // For outbound stops, the main origin stays at the tour origin
                                    // and the main destination starts at the tour destination.
                                    // After each stop it moves to that stop's zone, which feeds
                                    // the detour distance.
                                    int tourOrig = tourOrigin;
                                    int stopOrig = tourDest;
                                    // Stops are pushed in stop-id order, which runs backward in
                                    // time, so popping the stack later yields them from earliest
                                    // to latest for trip output.
                                    var stack = new Stack<IList>();
                                    for (int s = 0; s < stopsForHalfTour1.Count; s++)
                                    {
                                        IList hh1StopInList = stopsForHalfTour1[s];

                                        int intermediateStopDest = hh1StopInList.GetInt(stopDestZoneIdx);

                                        OutingPurposes stopPurpose = utils.ParseEnum<OutingPurposes>(hh1StopInList[stopPurposeIdx]);

                                        // Run stop-tod model 
                                        int stopPeriod = -1;
                                        // The submodel runs only while the window is open. When
                                        // lastAvailable is not above firstAvailable (for example
                                        // both 20), the stop simply takes firstAvailable with no
                                        // draw.
                                        if (lastAvailable > firstAvailable)
                                        {
                                            // Re-set before every run, because the previous stop's
                                            // chosen period has narrowed the window.
                                            hh1Submodel.LastAvailable = lastAvailable;
                                            SetUpDayStopAndStopLoSvariables(previousTour, nextTour, tourPurpose, tourOrig, stopOrig, s, intermediateStopDest, stopPurpose, stopsForHalfTour1.Count, hh1StopInList.GetDouble(stopDistanceIdx));
                                            // Returns the chosen period for this stop.
                                            stopPeriod = hh1Submodel.Run(commonRandomDraw + s);
                                        }
                                        else
                                        {
                                            stopPeriod = firstAvailable;
                                        }

                                        // The escort stop is compared in clock hours, after
                                        // PeriodToTime's modulo, not in periods. If it is later
                                        // than this stop, it is pushed before this stop and so is
                                        // output after it.
                                        if (hh1Stop != null && (hh1Stop.GetDouble(stopTimeIdx) > PeriodToTime(stopPeriod)))
                                        {
                                            if (!escorted)
                                            {
                                                stack.Push(hh1Stop);
                                            }
                                            hh1Stop = null;
                                        }

                                        // The stop row is copied with its chosen time and with
                                        // arrival period minus stop period. For example, arrival
                                        // period 11 and stop period 8 give 3. The copy is what the
                                        // trips are written from.
                                        stack.Push(OutputStopWithTime(hh1StopInList, stopPeriod, periodStartTime - stopPeriod));

                                        // The chosen period caps the next, earlier stop, and that
                                        // stop's detour is measured toward this stop's zone.
                                        lastAvailable = stopPeriod;
                                        stopOrig = intermediateStopDest;

                                    }

                                    // Time to output trips!
                                    // Stop 0: Home; using tour attributes!
                                    // Stops 1+: Using intermediate stop attributes!

                                    int lastOrigin = tourOrigin;

                                    // escorted check
                                    if (!escorted && hh1Stop != null)
                                    {
                                        // An escort stop that is not later than any modeled stop
                                        // goes on top of the stack, so it becomes the first trip
                                        // from the tour origin.
                                        stack.Push(hh1Stop);
                                    }

                                    //output first trip (tour origin - last stop from stack)
                                    IList firstStop = stack.Peek();
                                    // The first trip's origin time is the first stop's own time,
                                    // so its origTime equals its destTime and its duration is 0.
                                    // Each later trip departs at the previous stop's time.
                                    double firstDestTime = firstStop.GetDouble(stopTimeIdx);
                                    int firstTripId = 1;
                                    while (stack.Count > 0)
                                    {
                                        firstStop = stack.Pop();
                                        // A stop whose purpose equals
                                        // LANTEBEXModelPurpose.HomePurpose gets its distance
                                        // recomputed from the walking matrix. Every other stop
                                        // keeps its own distance column.
                                        if (firstStop.GetInt(stopPurposeIdx) == (int)LANTEBEXModelPurpose.HomePurpose)
                                        {
                                            //calculate distance between origin and destination for home trip
                                            OutputTrip(lastOrigin, firstDestTime, hh1EscPersType, (int)mode, firstTripId, firstStop, GetDistance(lastOrigin, firstStop.GetInt(stopDestZoneIdx)));
                                        }
                                        else
                                        {
                                            OutputTrip(lastOrigin, firstDestTime, hh1EscPersType, (int)mode, firstTripId, firstStop);
                                        }
                                        // After each trip, the next trip starts from this stop's
                                        // zone at this stop's time, and stop ids count up from 1.
                                        firstTripId++;
                                        firstDestTime = firstStop.GetDouble(stopTimeIdx);
                                        // When the loop ends, firstStop holds the last popped,
                                        // latest stop. The closing trip runs from its zone to the
                                        // tour destination at the tour arrival time.
                                        lastOrigin = firstStop.GetInt(stopDestZoneIdx);
                                    }
                                    //// Output Final Trip
                                    OutputLastTripForHalfTour(tourDest, tour.GetDouble(tourArrivalIdx), hh1EscPersType, (int)mode, firstTripId, firstStop);

                                }
                                // no stops, covered with else for nonstopHalfTour
                                else if (!escorted && hh1Stop != null)
                                {
                                    // With no modeled outbound stops but an escort stop on a tour
                                    // that is not a SchoolEscort tour, two trips are written:
                                    // origin to escort stop, then escort stop to destination.
                                    OutputTrip(tourOrigin, hh1Stop.GetDouble(stopTimeIdx), 0, (int)mode, 1, hh1Stop, GetDistance(tourOrigin, hh1Stop.GetInt(stopDestZoneIdx)));
                                    // The escort type is 0 here, and the trip ids are fixed at 1
                                    // and 2.
                                    OutputLastTripForHalfTour(tourDest, tour.GetDouble(tourArrivalIdx), 0, (int)mode, 2, hh1Stop);
                                }
                                else if (tourPurpose != OutingPurposes.School || tour.IsEmpty(tourEscortPersonOutIdx))
                                {
                                    // A single direct trip is written unless this is a school tour
                                    // with an outbound escort. That escorted school leg writes no
                                    // half-tour-1 trip here.
                                    OutputNonstopHalfTour(tourArrivalIdx, personType, tour, tourPurpose, mode, tourOrigin, hh1EscPersType, 1);
                                }

                                //Begin HT2
                                lastAvailable = 47;

                                // Return stops are timed forward. The tour's departure period is
                                // the lower bound, and each chosen period becomes the lower bound
                                // for the next stop.
                                if (stopsForHalfTour2.Count > 0)
                                {
                                    IList nextTourObj = null;
                                    int hh2Orig = tourDest;
                                    // -1 marks that no return trip has been written yet. The first
                                    // trip then departs at its own stop's time, as on the outbound
                                    // side.
                                    double hh2PrevDepTime = -1;
                                    int firstTripIdHt2 = 1;
                                    // The upper bound is the next tour's arrival period when there
                                    // is a next tour, and 47 otherwise. For example, a next
                                    // arrival at 18.0 gives 30.
                                    if (nextTour != null)
                                    {
                                        double nextTourArrTime = nextTour.GetDouble(tourArrivalIdx);
                                        if (nextTourArrTime < DayStartTimeOffset)
                                        {
                                            nextTourArrTime += 24;
                                        }
                                        lastAvailable = (int)((nextTourArrTime - DayStartTimeOffset) * 2);
                                    }
                                    // The departure is converted the same way. For example, 14.5
                                    // gives (14.5 - 3) * 2 = 23, and 0.5 first becomes 24.5, which
                                    // gives 43.
                                    double hh2DepTime = tour.GetDouble(tourDepartureIdx);
                                    if (hh2DepTime < DayStartTimeOffset)
                                    {
                                        hh2DepTime += 24;
                                    }
                                    firstAvailable = (int)((hh2DepTime - DayStartTimeOffset) * 2);

                                    // The departure period is kept so that each return stop's
                                    // distance in periods after the departure can be recorded.
                                    int periodEndTime = firstAvailable;

                                    // The upper bound is fixed for the half tour here, while the
                                    // lower bound moves forward after each stop.
                                    hh2Submodel.LastAvailable = lastAvailable;

                                    int tourDest2 = tourDest;
                                    int tourOrigin2 = tourOrigin;

                                    for (int s = 0; s < stopsForHalfTour2.Count; s++)
                                    {
                                        IList hh2StopInList = stopsForHalfTour2[s];

                                        int intermediateStopDest = hh2StopInList.GetInt(stopDestZoneIdx);

                                        OutingPurposes stopPurpose = utils.ParseEnum<OutingPurposes>(hh2StopInList[stopPurposeIdx]);
                                        int stopPeriod = -1;
                                        // When the window has closed, the stop takes lastAvailable
                                        // without a draw. For example, with firstAvailable 30 and
                                        // lastAvailable 30, the stop gets period 30.
                                        if (lastAvailable > firstAvailable)
                                        {
                                            hh2Submodel.FirstAvailalable = firstAvailable;
                                            // For return stops, the main origin starts at the tour
                                            // destination and moves to each stop's zone, and the
                                            // main destination stays at the tour origin.
                                            SetUpDayStopAndStopLoSvariables(previousTour, nextTour, tourPurpose, tourDest2, tourOrigin2, s, intermediateStopDest, stopPurpose, stopsForHalfTour2.Count, hh2StopInList.GetDouble(stopDistanceIdx));
                                            stopPeriod = hh2Submodel.Run(commonRandomDraw + s);
                                        }
                                        else
                                        {
                                            stopPeriod = lastAvailable;
                                        }

                                        // The copied stop row records stop period minus departure
                                        // period. For example, 27 - 23 gives 4. It is written as a
                                        // trip right after any earlier escort stop.
                                        nextTourObj = OutputStopWithTime(hh2StopInList, stopPeriod, stopPeriod - periodEndTime);

                                        // An escort stop earlier (in clock hours) than this stop
                                        // is written first, so the trips stay in time order. A
                                        // SchoolEscort tour only drops it without writing it.
                                        if (hh2Stop != null && hh2Stop.GetDouble(stopTimeIdx) < PeriodToTime(stopPeriod))
                                        {
                                            if (!escorted)
                                            {
                                                if (hh2PrevDepTime == -1)
                                                {
                                                    hh2PrevDepTime = hh2Stop.GetDouble(stopTimeIdx);
                                                }
                                                OutputTrip(hh2Orig, hh2PrevDepTime, 0, (int)mode, firstTripIdHt2, hh2Stop, GetDistance(hh2Orig, hh2Stop.GetInt(stopDestZoneIdx))
);
                                                hh2Orig = hh2Stop.GetInt(stopDestZoneIdx);
                                                hh2PrevDepTime = hh2Stop.GetDouble(stopTimeIdx);
                                                firstTripIdHt2++;
                                            }
                                            hh2Stop = null;
                                        }

                                        // Only the first return trip uses its own stop's time as
                                        // its origin time. After that, hh2PrevDepTime carries the
                                        // previous stop's time.
                                        if (hh2PrevDepTime == -1)
                                        {
                                            hh2PrevDepTime = nextTourObj.GetDouble(stopTimeIdx);
                                        }

                                        // Unlike the outbound side, return trips are written as
                                        // soon as each stop is timed, with the inbound escort's
                                        // person type.
                                        OutputTrip(hh2Orig, hh2PrevDepTime, hh2EscPersType, (int)mode, firstTripIdHt2, nextTourObj);
                                        hh2Orig = nextTourObj.GetInt(stopDestZoneIdx);
                                        hh2PrevDepTime = nextTourObj.GetDouble(stopTimeIdx);
                                        firstTripIdHt2++;

                                        // The chosen period becomes the new lower bound, and the
                                        // stop's zone becomes the detour origin for the next stop.
                                        firstAvailable = stopPeriod;
                                        tourDest2 = intermediateStopDest;

                                    }

                                    // An escort stop later than every chosen stop is written after
                                    // the last one, and the closing trip then departs from it.
                                    if (!escorted && hh2Stop != null)
                                    {
                                        // An escort stop later than every modeled stop adds one
                                        // more trip, from the last stop's zone at its time.
                                        OutputTrip(hh2Orig, hh2PrevDepTime, 0, (int)mode, firstTripIdHt2, hh2Stop, GetDistance(hh2Orig, hh2Stop.GetInt(stopDestZoneIdx)));
                                        hh2PrevDepTime = hh2Stop.GetDouble(stopTimeIdx);
                                        firstTripIdHt2++;
                                        nextTourObj = hh2Stop;
                                    }

                                    // The closing trip returns to the tour origin.
                                    // OutputLastTripForHalfTour marks it with the tour-return
                                    // purpose because the stop row's halfTour is 2.
                                    OutputLastTripForHalfTour(tourOrigin, hh2PrevDepTime, hh2EscPersType, (int)mode, firstTripIdHt2, nextTourObj);

                                }
                                // no stops
                                else if (!escorted && hh2Stop != null)
                                {
                                    // With no modeled return stops, an escort stop on a tour that
                                    // is not a SchoolEscort tour gives two trips. The second trip
                                    // ends at the tour origin with destTime set to the tour
                                    // departure time.
                                    OutputTrip(tourDest, hh2Stop.GetDouble(stopTimeIdx), 0, (int)mode, 1, hh2Stop, GetDistance(tourDest, hh2Stop.GetInt(stopDestZoneIdx)));
                                    OutputLastTripForHalfTour(tourOrigin, tour.GetDouble(tourDepartureIdx), 0, (int)mode, 2, hh2Stop);
                                }
                                else if (tourPurpose != OutingPurposes.School || tour.IsEmpty(tourEscortPersonInIdx))
                                {
                                    // A single direct return trip is written, except for a school
                                    // tour with an inbound escort, whose return leg is left out
                                    // here.
                                    OutputNonstopHalfTour(tourDepartureIdx, personType, tour, tourPurpose, mode, tourOrigin, hh2EscPersType, 2);
                                }

                                // Becomes the earlier tour for the next iteration. It bounds that
                                // tour's outbound stops and sets hasEarlierTour.
                                previousTour = tour;
                            } //end half tour

                            // Work-based tours start a separate chain, so the last non-work tour
                            // does not bound them.
                            previousTour = null;

                            //add work half tour
                            for (int wbTourIndex = 0; wbTourIndex < personWorkBasedTours.Count; wbTourIndex++)
                            {
                                IList tourInList = personWorkBasedTours[wbTourIndex];

                                int tourId = tourInList.GetInt(tourTourIdIdx);
                                OutingPurposes tourPurpose = utils.ParseEnum<OutingPurposes>(tourInList[tourPurpIdx]);

                                // Draw index for this work-based tour. It is built from the same
                                // person id and this tour's id, and stop s uses commonRandomDraw +
                                // s as above.
                                int commonRandomDraw = ReproducibleRandom.GetRandomIndex(personId, tourId);

                                IList tourMode = personWorkBasedModes.Find(x => x.GetInt(modeTourIdIdx) == tourId);
                                TourMode mode = utils.ParseEnum<TourMode>(tourMode[tourModeIdx]);

                                // Determine Work Based tour origin/destination
                                int tourOrigin = tourPurpose.IsWorkBasedPurpose()
                                                     ? tourInList.GetInt(tourOrigZoneIdx)
                                                     : tourInList.GetInt(tourHomeZoneIdx);

                                int tourDest = tourInList.GetInt(tourDestZoneIdx);
                                // The same school-tour list is passed, but escort periods are only
                                // looked up for Work and University purposes.
                                SetUpTourVariables(TourMemRef, TourOffsetsMap, tourInList, mode, allDayWorkTours);

                                //get next worktour to set fake trip up to and past parArrivals
                                IList nextTour = wbTourIndex + 1 < personWorkBasedTours.Count ? personWorkBasedTours[wbTourIndex + 1] : null;

                                //get HT1 and HT2 stops to output them as trips
                                List<IList> stopsForHalfTour1;
                                List<IList> stopsForHalfTour2;
                                GetStopsByHalfTour(personStops, tourId, out stopsForHalfTour1, out stopsForHalfTour2);

                                // Default bounds come from the parent tour, wrapped into the model
                                // day. For example, a parArrive of 8.0 gives ((8 - 3 + 24) % 24) *
                                // 2 = 10, and a parDepart of 2.0 gives 23 * 2 = 46.
                                double parArrive = tourInList.GetDouble(wbTourParArrive);
                                double parDepart = tourInList.GetDouble(wbTourParDepart);
                                int firstAvailable = (int)(((parArrive - DayStartTimeOffset + 24) % 24) * 2);
                                int lastAvailable = (int)(((parDepart - DayStartTimeOffset + 24) % 24) * 2);
                                //check and make sure the worktour is right after/before the other before outputing to what. Some person have worktours in the chunk but not the main worktour file
                                if (previousTour != null && previousTour.GetDouble(wbTourParArrive) != parArrive)
                                {
                                    // Dropping previousTour here keeps the default parent-arrival
                                    // bound and sets hasEarlierTour to 0 for this tour.
                                    previousTour = null;
                                }
                                // Same backward timing as non-work half tour 1, but without
                                // school-escort stops.
                                if (stopsForHalfTour1.Count > 0)
                                {
                                    if (previousTour != null)
                                    {
                                        double prevDepTime = previousTour.GetDouble(tourDepartureIdx);
                                        if (prevDepTime < DayStartTimeOffset)
                                        {
                                            prevDepTime += 24;
                                        }
                                        // A previous work-based tour with the same parent moves
                                        // the lower bound up to its departure period.
                                        firstAvailable = (int)((prevDepTime - DayStartTimeOffset) * 2);
                                    }
                                    double mmTime = tourInList.GetDouble(tourArrivalIdx);

                                    if (mmTime < DayStartTimeOffset)
                                    {
                                        mmTime += 24;
                                    }
                                    // The upper bound is this work-based tour's arrival period,
                                    // not the parent's departure.
                                    lastAvailable = (int)((mmTime - DayStartTimeOffset) * 2);

                                    int periodStartTime = lastAvailable;

                                    hh1Submodel.FirstAvailalable = firstAvailable;
                                    int tourOrig = tourOrigin;
                                    int stopOrig = tourDest;
                                    var stack = new Stack<IList>();
                                    for (int s = 0; s < stopsForHalfTour1.Count; s++)
                                    {
                                        IList hh1StopInList = stopsForHalfTour1[s];

                                        int intermediateStopDest = hh1StopInList.GetInt(stopDestZoneIdx);

                                        OutingPurposes stopPurpose = utils.ParseEnum<OutingPurposes>(hh1StopInList[stopPurposeIdx]);

                                        // Run stop-tod model 
                                        int stopPeriod = -1;
                                        // With the window open the submodel runs, and otherwise
                                        // the stop takes firstAvailable.
                                        if (lastAvailable > firstAvailable)
                                        {
                                            hh1Submodel.LastAvailable = lastAvailable;
                                            SetUpDayStopAndStopLoSvariables(previousTour, nextTour, tourPurpose, tourOrig, stopOrig, s, intermediateStopDest, stopPurpose, stopsForHalfTour1.Count, hh1StopInList.GetDouble(stopDistanceIdx));
                                            stopPeriod = hh1Submodel.Run(commonRandomDraw + s);
                                        }
                                        else
                                        {
                                            stopPeriod = firstAvailable;
                                        }

                                        // As on non-work tours, each stop is recorded with its
                                        // distance in periods before the arrival and pushed so it
                                        // pops in time order.
                                        stack.Push(OutputStopWithTime(hh1StopInList, stopPeriod, periodStartTime - stopPeriod));

                                        lastAvailable = stopPeriod;
                                        stopOrig = intermediateStopDest;

                                    }

                                    // Time to output worktrips!

                                    int lastOrigin = tourOrigin;

                                    //output first trip (tour origin - last stop from stack)
                                    IList firstStop = stack.Peek();
                                    double firstDestTime = firstStop.GetDouble(stopTimeIdx);
                                    int firstTripId = 1;
                                    while (stack.Count > 0)
                                    {
                                        firstStop = stack.Pop();
                                        // Work-based trips are always written with escort person
                                        // type 0 and keep each stop's own distance column.
                                        OutputTrip(lastOrigin, firstDestTime, 0, (int)mode, firstTripId, firstStop);
                                        firstTripId++;
                                        firstDestTime = firstStop.GetDouble(stopTimeIdx);
                                        lastOrigin = firstStop.GetInt(stopDestZoneIdx);
                                    }
                                    ////// Output Final Trip
                                    OutputLastTripForHalfTour(tourDest, tourInList.GetDouble(tourArrivalIdx), 0, (int)mode, firstTripId, firstStop);

                                }
                                else
                                {
                                    // With no outbound stops, one direct trip is written for this
                                    // work-based tour.
                                    OutputNonstopHalfTour(tourArrivalIdx, personType, tourInList, tourPurpose, mode, tourOrigin, 0, 1);
                                }

                                // The return side starts again from the parent-departure bound,
                                // because the outbound loop has overwritten lastAvailable.
                                lastAvailable = (int)(((parDepart - DayStartTimeOffset + 24) % 24) * 2);

                                if (stopsForHalfTour2.Count > 0)
                                {
                                    IList nextTourObj = null;
                                    int hh2Orig = tourDest;
                                    double hh2PrevDepTime = -1;
                                    int firstTripIdHt2 = 1;
                                    // A following work-based tour of this person lowers the return
                                    // upper bound to its arrival period.
                                    if (nextTour != null)
                                    {
                                        double nextTourArrTime = nextTour.GetDouble(tourArrivalIdx);
                                        if (nextTourArrTime < DayStartTimeOffset)
                                        {
                                            nextTourArrTime += 24;
                                        }
                                        lastAvailable = (int)((nextTourArrTime - DayStartTimeOffset) * 2);
                                    }
                                    double hh2DepTime = tourInList.GetDouble(tourDepartureIdx);
                                    if (hh2DepTime < DayStartTimeOffset)
                                    {
                                        hh2DepTime += 24;
                                    }
                                    firstAvailable = (int)((hh2DepTime - DayStartTimeOffset) * 2);

                                    int periodEndTime = firstAvailable;

                                    hh2Submodel.LastAvailable = lastAvailable;

                                    int tourDest2 = tourDest;
                                    int tourOrigin2 = tourOrigin;
                                    for (int s = 0; s < stopsForHalfTour2.Count; s++)
                                    {
                                        IList hh2StopInList = stopsForHalfTour2[s];

                                        int intermediateStopDest = hh2StopInList.GetInt(stopDestZoneIdx);

                                        OutingPurposes stopPurpose = utils.ParseEnum<OutingPurposes>(hh2StopInList[stopPurposeIdx]);
                                        int stopPeriod = -1;
                                        // When the window has closed, the stop takes lastAvailable
                                        // without a draw.
                                        if (lastAvailable > firstAvailable)
                                        {
                                            hh2Submodel.FirstAvailalable = firstAvailable;

                                            SetUpDayStopAndStopLoSvariables(previousTour, nextTour, tourPurpose, tourDest2, tourOrigin2, s, intermediateStopDest, stopPurpose, stopsForHalfTour2.Count, hh2StopInList.GetDouble(stopDistanceIdx));
                                            stopPeriod = hh2Submodel.Run(commonRandomDraw + s);
                                        }
                                        else
                                        {
                                            stopPeriod = lastAvailable;
                                        }

                                        // Return stops of work-based tours are written at once, in
                                        // the order they are timed, with no escort stops.
                                        nextTourObj = OutputStopWithTime(hh2StopInList, stopPeriod, stopPeriod - periodEndTime);
                                        if (hh2PrevDepTime == -1)
                                        {
                                            hh2PrevDepTime = nextTourObj.GetDouble(stopTimeIdx);
                                        }
                                        OutputTrip(hh2Orig, hh2PrevDepTime, 0, (int)mode, firstTripIdHt2, nextTourObj);
                                        hh2Orig = nextTourObj.GetInt(stopDestZoneIdx);
                                        hh2PrevDepTime = nextTourObj.GetDouble(stopTimeIdx);
                                        firstTripIdHt2++;

                                        firstAvailable = stopPeriod;
                                        tourDest2 = intermediateStopDest;
                                    }

                                    // The closing trip goes back to the work-based tour's origin
                                    // zone.
                                    OutputLastTripForHalfTour(tourOrigin, hh2PrevDepTime, 0, (int)mode, firstTripIdHt2, nextTourObj);
                                }
                                else
                                {
                                    OutputNonstopHalfTour(tourDepartureIdx, personType, tourInList, tourPurpose, mode, tourOrigin, 0, 2);
                                }
                                // This becomes the earlier work-based tour for the next one. It is
                                // kept only if the next one has the same parArrive.
                                previousTour = tourInList;
                            } // end work based tour

                        } // end person

                    } // end chunk
                }
                finally
                {
                    // Runs whether or not processing threw, so the trip file is always closed.
                    outputTripsDbf.CloseFile();
                }
            } // end file
            (StopsForOutput as DbfDataReference).SaveData(GetStopsOutputColDefs());
            // Any failure surfaces as an exception, so a normal finish always returns 0.
            return 0;
        }

        /// <summary>
        /// Writes one direct trip for a half tour with no stops. timeIdx picks the arrival or the
        /// departure column, and that single time becomes both the origin and destination time, so
        /// the duration is 0.
        /// </summary>
        private void OutputNonstopHalfTour(int timeIdx, PersonType personType, IList tour, OutingPurposes tourPurpose, TourMode mode, int tourOrigin, int escortPersonType, int halfTour)
        {
            double time = tour.GetDouble(timeIdx);
            NonMotorized.CurrentZone = tourOrigin;
            int tourDest = tour.GetInt(tourDestZoneIdx);
            // The distance is always taken from the tour origin's row to the destination column,
            // so both half tours report the same one-way walking distance.
            double distance = NonMotorized.CurrentRows["WALKDIST"][tourDest - 1];
            // On half tour 2 the trip purpose becomes TourReturn, and the origin and destination
            // zones are swapped.
            var tourPurposeBool = (halfTour == 2) ? OutingPurposes.TourReturn : tourPurpose;
            // The stop id is always 1, and the tour purpose column keeps the tour's own purpose on
            // both halves.
            OutputTrip(tour.GetInt(tourHomeZoneIdx), tour.GetInt(tourHhIdIdx), tour.GetInt(tourPersonIdIdx), (int)personType, escortPersonType, tour.GetInt(tourTourIdIdx), (int)tourPurpose, (int)mode, 1, halfTour, (int)tourPurposeBool, (halfTour == 1) ? tourOrigin : tourDest, (halfTour == 1) ? tourDest : tourOrigin, time, time, distance);
        }

        /// <summary>
        ///  Gets the set of stops for each half tour in a tour
        /// </summary>
        /// <param name="stopsForPerson"></param>
        /// <param name="tourId"></param>
        /// <param name="stopsForHalfTour1"></param>
        /// <param name="stopsForHalfTour2"></param>
        private void GetStopsByHalfTour(List<IList> stopsForPerson, int tourId, out List<IList> stopsForHalfTour1,
                                     out List<IList> stopsForHalfTour2)
        {
            // Filters by tour id and half-tour number 1 or 2. Stops with any other half-tour value
            // fall into neither list.
            stopsForHalfTour1 = stopsForPerson.FindAll(x => x.GetInt(stopTourIdx) == tourId
                                                            && x.GetInt(stopHalfTourIdx) == 1);

            stopsForHalfTour2 = stopsForPerson.FindAll(x => x.GetInt(stopTourIdx) == tourId
                                                            && x.GetInt(stopHalfTourIdx) == 2);

            // Stop-id order decides the processing order. On half tour 1 it runs backward from the
            // destination, and on half tour 2 forward from it.
            stopsForHalfTour1.Sort((x, y) => x.GetInt(stopStopIdx).CompareTo(y.GetInt(stopStopIdx)));
            stopsForHalfTour2.Sort((x, y) => x.GetInt(stopStopIdx).CompareTo(y.GetInt(stopStopIdx)));
        }

        /// <summary>
        /// Returns the walking distance between two 1-based zones. For example, origin 5 to
        /// destination 1 reads row 5 at column index 0.
        /// </summary>
        private double GetDistance(int tourOrigin, int tourDestination)
        {
            NonMotorized.CurrentZone = tourOrigin;
            double distance = NonMotorized.CurrentRows["WALKDIST"][tourDestination - 1];
            return distance;
        }

        /// <summary>
        /// put in function to reduce code so that we write chosenPeriod to every row 
        /// because we just copying array twice and adding the chosenPeriod to the end
        /// </summary>
        /// <param name="stop"></param>
        /// <param name="chosenPeriod"></param>
        /// <param name="tourPeriodDiff">
        /// the period difference in the tour from the beginning of the tour's departure time to the period of the stop
        /// </param>
        /// <returns></returns>
        private IList OutputStopWithTime(IList stop, int chosenPeriod, int tourPeriodDiff)
        {
            // The stop row (StopDestination's output) may have more columns than the output stops;
            // the ones past the output's columns are not written.
            object[] outputStop = new object[Math.Max(OutputStops.DataNames.Count, stop.Count)];
            // All of the stop's columns are copied, then two are overwritten: the time column with
            // the chosen period's clock time, and trToDDiff with the given period difference.
            stop.CopyTo(outputStop, 0);
            outputStop[stopTimeIdx] = PeriodToTime(chosenPeriod);
            outputStop[stopRelativeDiffIdx] = tourPeriodDiff;
            // Collected in memory and saved once at the end of Run. The returned array is also
            // what the trip writers read, so trips carry the modeled time.
            OutputStops.AllData.Add(outputStop);
            return outputStop;
        }



        /// <summary>
        /// Converts a half-hour period back to clock hours. For example, period 11 gives 5.5 + 3 =
        /// 8.5, and period 44 gives 25 % 24 = 1.0.
        /// </summary>
        private static double PeriodToTime(int chosenPeriod)
        {
            return ((chosenPeriod / 2.0) + DayStartTimeOffset) % 24;
        }

        /// <summary>
        /// Outputs the two trips of a tour without stops. For school tours, the leg that has an
        /// escort is left out.
        /// </summary>
        /// <param name="tourOrigin"></param>
        /// <param name="personType"></param>
        /// <param name="escortPersonTypeHt1">0 if tour is not School type, person type of escort if there is an escortee</param>
        /// <param name="escortPersonTypeHt2">0 if tour is not School type, person type of escort if there is an escortee</param>
        /// <param name="tour"></param>
        /// <param name="tourMode"></param>
        private void OutputTripsForNonstopTour(int tourOrigin, int personType, int escortPersonTypeHt1, int escortPersonTypeHt2, int tourMode, IList tour)
        {
            // The purpose is written as an int both as the tour purpose and as the outbound trip
            // purpose.
            OutingPurposes tourPurpose = utils.ParseEnum<OutingPurposes>(tour[tourPurpIdx]);
            int top = (int) tourPurpose;
            double tourArrTime = tour.GetDouble(tourArrivalIdx);
            double tourDepTime = tour.GetDouble(tourDepartureIdx);
            NonMotorized.CurrentZone = tourOrigin;
            int tourDest = tour.GetInt(tourDestZoneIdx);
            double distance = NonMotorized.CurrentRows["WALKDIST"][tourDest - 1];

            // The outbound leg is written unless this is a school tour with an outbound escort.
            // Its origin and destination times are both the tour arrival.
            if (tourPurpose != OutingPurposes.School || tour.IsEmpty(tourEscortPersonOutIdx)) //not a school tour or target of escort
            {
                OutputTrip(tour.GetInt(tourHomeZoneIdx), tour.GetInt(tourHhIdIdx), tour.GetInt(tourPersonIdIdx), personType, escortPersonTypeHt1, tour.GetInt(tourTourIdIdx), top, tourMode, 1, 1, top, tourOrigin, tourDest, tourArrTime, tourArrTime, distance);
            }
            // The return leg is written unless this is a school tour with an inbound escort. It
            // runs from the destination back to the origin at the departure time, with purpose
            // TourReturn.
            if (tourPurpose != OutingPurposes.School || tour.IsEmpty(tourEscortPersonInIdx)) //not a school tour or source of escort
            {
                OutputTrip(tour.GetInt(tourHomeZoneIdx), tour.GetInt(tourHhIdIdx), tour.GetInt(tourPersonIdIdx), personType, escortPersonTypeHt2, tour.GetInt(tourTourIdIdx), top, tourMode, 1, 2, (int)OutingPurposes.TourReturn, tourDest, tourOrigin, tourDepTime, tourDepTime, distance);
            }

        }

        /// <summary>
        /// Outputs a trip ending at the given stop, with the given distance
        /// </summary>
        /// <param name="stop"></param>
        /// <param name="tourMode"></param>
        private void OutputTrip(int originZone, double originTime, int escortPersonType, int tourMode, int tripId,
                                IList stop, double distance)
        {

            // The household, person, tour, half tour, purpose and destination all come from the
            // stop row. Only the origin, origin time, escort type, mode, trip id and distance come
            // from the caller.
            OutputTrip(stop.GetInt(stopHhZoneIdx), stop.GetInt(stopHhIdIdx), stop.GetInt(stopPersonIdx), stop.GetInt(stopPersonTypeIdx), escortPersonType, stop.GetInt(stopTourIdx), stop.GetInt(stopTourPurpIdx), tourMode, tripId, stop.GetInt(stopHalfTourIdx), stop.GetInt(stopPurposeIdx), originZone, stop.GetInt(stopDestZoneIdx), originTime, stop.GetDouble(stopTimeIdx), distance);
        }

        /// <summary>
        /// Outputs a trip ending at the given stop, using the stop's own distance
        /// </summary>
        /// <param name="stop"></param>
        /// <param name="tourMode"></param>
        private void OutputTrip(int originZone, double originTime, int escortPersonType, int tourMode, int tripId, IList stop)
        {
            // Uses the distance stored in the stop row rather than a matrix lookup.
            OutputTrip(originZone, originTime, escortPersonType, tourMode, tripId, stop, stop.GetDouble(stopDistanceIdx));
        }

        /// <summary>
        /// Outputs the final trip of a half tour (on the second half tour the purpose is set to the tour return).
        /// </summary>
        /// <param name="destZone"></param>
        /// <param name="destTime"></param>
        /// <param name="escortPersonType"></param>
        /// <param name="tourMode"></param>
        /// <param name="tripId"></param>
        /// <param name="stop"></param>
        private void OutputLastTripForHalfTour(int destZone, double destTime, int escortPersonType, int tourMode, int tripId, IList stop)
        {
            // The trip starts at the last stop's zone and time, and its distance is read from the
            // walking matrix for that zone.
            int originZone = stop.GetInt(stopDestZoneIdx);
            NonMotorized.CurrentZone = originZone;
            double distance = NonMotorized.CurrentRows["WALKDIST"][destZone - 1];

            int halfTour = stop.GetInt(stopHalfTourIdx);
            // Half tour 1 keeps the tour purpose as the trip purpose. Any other half-tour value
            // gives TourReturn.
            int stopPurpose = (halfTour == 1) ? stop.GetInt(stopTourPurpIdx) : (int)OutingPurposes.TourReturn;
            // if home stop previously on journey back, set tourPurpose to returnHome
            OutputTrip(stop.GetInt(stopHhZoneIdx), stop.GetInt(stopHhIdIdx), stop.GetInt(stopPersonIdx), stop.GetInt(stopPersonTypeIdx), escortPersonType, stop.GetInt(stopTourIdx), stop.GetInt(stopTourPurpIdx), tourMode, tripId, halfTour, stopPurpose, originZone, destZone, stop.GetDouble(stopTimeIdx), destTime, distance);
        }


        /// <summary>
        /// Every trip record goes through this method. The field order matches
        /// GetTripOutputColDefs, with distance before the two times.
        /// </summary>
        private void OutputTrip(int hhZone, int hhid, int personId, int personType, int escortPersonType, int tourId, int tourPurpose, int tourMode, int stopId, int halfTour, int stopPurpose, int origZone, int destZone, double origTime, double destTime, double distance)
        {
            DbfDataReference outputTrips = OutputTrips as DbfDataReference;
            // The duration wraps past midnight. For example, 23.5 to 0.5 gives (0.5 - 23.5 + 24) %
            // 24 = 1.0, and equal times give 0.
            outputTrips.WriteRecord(new object[] { hhZone, hhid, personId, personType, escortPersonType, tourId, tourPurpose, tourMode, stopId, halfTour, stopPurpose, origZone, destZone, distance, origTime, destTime, (destTime - origTime + 24) % 24 });
        }

        private IList<DbfDataReference.ColumnDefinition> GetTripOutputColDefs()
        {
            // These column widths and decimals define the DBF layout, and the record arrays in
            // OutputTrip follow the same order.
            return new List<DbfDataReference.ColumnDefinition>(16)
                       {
                           GetNumberColumn("hhzon", 5, 0),
                           GetNumberColumn("hhid", 8, 0),
                           GetNumberColumn("personId", 16, 0),
                           GetNumberColumn("personType", 1, 0),
                           GetNumberColumn("escPrsType", 1, 0),
                           GetNumberColumn("tourId", 3, 0),
                           GetNumberColumn("tourPurp", 4, 0),
                           GetNumberColumn("tourMode", 1, 0),
                           GetNumberColumn("stopId", 2, 0),
                           GetNumberColumn("halfTour", 1, 0),
                           GetNumberColumn("purpose", 4, 0),
                           GetNumberColumn("origZone", 5, 0),
                           GetNumberColumn("destZone", 5, 0),
                           GetNumberColumn("distance", 7, 3),
                           GetNumberColumn("origTime", 4, 1),
                           GetNumberColumn("destTime", 4, 1),
                           GetNumberColumn("duration", 4, 1)
                       };
        }

        /// <summary>
        /// Every trip column is numeric, so only the name, width and decimals vary.
        /// </summary>
        private DbfDataReference.ColumnDefinition GetNumberColumn(string name, int length, int nDecimals)
        {
            return new DbfDataReference.ColumnDefinition(name, DbfDataReference.ColumnDefinition.DbfDataType.Numeric,
                                                         length, nDecimals);
        }

        /// <summary>
        /// Fills the day, stop and level-of-service rows for one stop, just before a submodel run.
        /// mainOrigin and mainDest are the ends of the path this stop detours from.
        /// </summary>
        private void SetUpDayStopAndStopLoSvariables(IList prevTour, IList nextTour, OutingPurposes tourPurpose,
                                                     int mainOrigin, int mainDest, int stopIndex, int stopDest, OutingPurposes stopPurpose, int stopCount, double stopDistance)
        {
            // first set up day variables
            DayMemRef.Data[0][DayOffsetsMap["hasEarlierTour"]] = prevTour != null ? 1 : 0;
            DayMemRef.Data[0][DayOffsetsMap["hasLaterTour"]] = nextTour != null ? 1 : 0;
            // Each flag is 1 when at least one or two stops of the half tour follow this one (the
            // index counts from 0). For example, stop index 0 of 3 gives 1 for both.
            DayMemRef.Data[0][DayOffsetsMap["1+additionalStops"]] = (stopIndex + 1) < stopCount ? 1 : 0;
            DayMemRef.Data[0][DayOffsetsMap["2additionalStops"]] = (stopIndex + 2) < stopCount ? 1 : 0;
            // now set up stop variables
            foreach (string dataName in StopMemRef.DataNames)
            {
                // Fills every stop variable the submodel declares. Any name that matches no case
                // or known prefix throws.
                int val = -1;
                switch (dataName)
                {
                    case "stopPurpose":
                        val = (int)stopPurpose;
                        break;
                    case "fullyJointEscortStop":
                        // 1 only when the tour purpose is fully joint and the stop purpose is an
                        // escort.
                        val = tourPurpose.IsFullyJointPurpose() && stopPurpose.IsEscort() ? 1 : 0;
                        break;
                    default:
                        val = 0;
                        // A name of the form workTour<X>Stop gives X, which is parsed as an
                        // OutingPurposes. The flag is 1 only on a work tour whose stop purpose
                        // contains X. The schoolUniTour and nonManTour prefixes follow the same
                        // pattern.
                        if (dataName.StartsWith("workTour"))
                        {
                            if (tourPurpose.ContainsPurpose(OutingPurposes.Work))
                            {
                                string pName = dataName.Replace("workTour", "").Replace("Stop", "");

                                val = stopPurpose.ContainsPurpose(utils.ParseEnum<OutingPurposes>(pName)) ? 1 : 0;
                            }
                        }
                        else if (dataName.StartsWith("schoolUniTour"))
                        {
                            if (tourPurpose.ContainsPurpose(OutingPurposes.School | OutingPurposes.University))
                            {
                                string pName = dataName.Replace("schoolUniTour", "").Replace("Stop", "");

                                val = stopPurpose.ContainsPurpose(utils.ParseEnum<OutingPurposes>(pName)) ? 1 : 0;
                            }
                        }
                        else if (dataName.StartsWith("nonManTour"))
                        {
                            if (tourPurpose.ContainsPurpose(OutingPurposes.IndNonMnd))
                            {
                                string pName = dataName.Replace("nonManTour", "").Replace("Stop", "");

                                val = stopPurpose.ContainsPurpose(utils.ParseEnum<OutingPurposes>(pName)) ? 1 : 0;
                            }
                        }
                        else
                        {
                            throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnexpectedValue,
                                                              "Unexpected dataname: " + dataName);
                        }
                        break;
                }
                StopMemRef.Data[0][StopOffsetsMap[dataName]] = val;
            }

            // The detour is the stop distance plus the distance from the stop to mainDest, minus
            // the direct mainOrigin-to-mainDest distance. For example, 2.0 + 1.5 - 3.0 = 0.5.
            NonMotorized.CurrentZone = mainOrigin;
            double origDist = NonMotorized.CurrentRows["WALKDIST"][mainDest - 1];
            double stopVariable = stopDistance;
            NonMotorized.CurrentZone = stopDest;
            double stopDist = NonMotorized.CurrentRows["WALKDIST"][mainDest - 1];

            // "distance" receives the distance from the stop to the main destination, not the stop
            // row's own distance.
            StopLoSMemRef.Data[0][StopLoSOffsetsMap["distance"]] = stopDist;
            StopLoSMemRef.Data[0][StopLoSOffsetsMap["detourDistance"]] = stopVariable + stopDist - origDist;

        }

        /// <summary>
        /// Compares two tours by arrival time, then by departure time, relative to the start of the model day.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private int CompareTimesWithOffset(IList x, IList y)
        {
            // Arrivals before DayStartTimeOffset move to the next day. For example, 2.0 becomes
            // 26.0 and so sorts after 23.0.
            double xTime = x.GetDouble(tourArrivalIdx);
            double yTime = y.GetDouble(tourArrivalIdx);

            if (xTime < DayStartTimeOffset)
            {
                xTime += 24;
            }
            if (yTime < DayStartTimeOffset)
            {
                yTime += 24;
            }

            // Departures, shifted the same way, break ties only when the arrivals are equal.
            int comparison = xTime.CompareTo(yTime);

            if (comparison == 0)
            {    double xDTime = x.GetDouble(tourDepartureIdx);
                 double yDTime = y.GetDouble(tourDepartureIdx);
                 if (xDTime < DayStartTimeOffset)
                 {
                     xDTime += 24;
                 }
                 if (yDTime < DayStartTimeOffset)
                 {
                     yDTime += 24;
                 }
                comparison = xDTime.CompareTo(yDTime);
             }
            return comparison;

        }

        /// <summary>
        /// Writes every tour variable the submodel declares for one tour: purpose, duration bins,
        /// mode groups, escort periods, purpose flags and arrival or departure time windows.
        /// </summary>
        private void SetUpTourVariables(MemoryDataReference<int> tourMemRef, Dictionary<string, int> tourOffsetsMap,
                                        IList tour, TourMode mode, List<IList> schoolToursForZone)
        {
            // Duration variables
            double tourDepTime = tour.GetDouble(tourDepartureIdx);

            double tourArrTime = tour.GetDouble(tourArrivalIdx);

            // Duration is counted in half-hour periods, wrapping past midnight. For example, an
            // arrival at 8.0 and departure at 17.0 give 18, and 22.0 to 1.0 becomes 22.0 to 25.0,
            // giving 6.
            if (tourDepTime < tourArrTime)
            {
                tourDepTime += 24;
            }
            int tourDuration = (int)Math.Round((tourDepTime - tourArrTime) * 2);

            OutingPurposes tourPurpose = utils.ParseEnum<OutingPurposes>(tour[tourPurpIdx]);
            // -1 means no escort period. These stay -1 unless a Work or University tour names an
            // escorted person.
            int arrPeriod = -1;
            int depPeriod = -1;
            if (tourPurpose == OutingPurposes.Work || tourPurpose == OutingPurposes.University)
            {

                if (!tour.IsEmpty(tourEscortPersonOutIdx))
                {
                    int escortedPersonIdOut = tour.GetInt(tourEscortPersonOutIdx);
                    int escortedTourIdOut = tour.GetInt(tourEscortTourOutIdx);
                    // The escorted child's school tour is matched on person id and tour id within
                    // the zone's school tours. Its arrival time sets the drop-off period.
                    IList escortedDropOffTour = schoolToursForZone.Find(x => x.GetInt(tourPersonIdIdx) == escortedPersonIdOut
                                                                        && x.GetInt(tourTourIdIdx) == escortedTourIdOut);
                    double escortedArrTime = escortedDropOffTour.GetDouble(tourArrivalIdx);
                    if (escortedArrTime < DayStartTimeOffset)
                    {
                        escortedArrTime += 24;
                    }

                    // For example, an escorted arrival at 8.0 gives round((8 - 3) * 2) = 10. Here
                    // Math.Round is used, while the stop bounds elsewhere truncate.
                    arrPeriod = (int)Math.Round((escortedArrTime - 3) * 2);
                }
                if (!tour.IsEmpty(tourEscortPersonInIdx))
                {
                    int escortedPersonIdIn = tour.GetInt(tourEscortPersonInIdx);
                    int escortedTourIdIn = tour.GetInt(tourEscortTourInIdx);
                    IList escortedPickUpTour = schoolToursForZone.Find(x => x.GetInt(tourPersonIdIdx) == escortedPersonIdIn
                                                                        && x.GetInt(tourTourIdIdx) == escortedTourIdIn);
                    double escortedDepTime = escortedPickUpTour.GetDouble(tourDepartureIdx);
                    if (escortedDepTime < DayStartTimeOffset)
                    {
                        escortedDepTime += 24;
                    }

                    // The pick-up period comes from the escorted school tour's departure. For
                    // example, 15.25 gives round(24.5), which is 24 under banker's rounding.
                    depPeriod = (int)Math.Round((escortedDepTime - 3) * 2);
                }
            }





            foreach (string dataName in tourMemRef.DataNames)
            {
                int val = -1;
                switch (dataName)
                {
                    case "tourPurpose":
                        val = tour.GetInt(tourPurpIdx);
                        break;
                    // The bins count rounded half-hours: 0–1 is under one hour, 2–3 is one to
                    // under two hours, and 16 or more is eight hours and up.
                    case "tourDuration0to1":
                        val = (tourDuration == 0 || tourDuration == 1) ? 1 : 0;
                        break;
                    case "tourDuration2to3":
                        val = (tourDuration == 2 || tourDuration == 3) ? 1 : 0;
                        break;
                    case "tourDuration16+":
                        val = (tourDuration >= 16) ? 1 : 0;
                        break;
                    case "transitMode":
                        val = mode.IsTransitMode() ? 1 : 0;
                        break;
                    case "sharedRideMode":
                        // Any auto mode other than DriveAlone counts as shared ride.
                        val = (mode.IsAutoMode() && mode != TourMode.DriveAlone) ? 1 : 0;
                        break;
                    case "walkOrBikeMode":
                        val = mode.IsNonMotorizedMode() ? 1 : 0;
                        break;
                    case "escortStopPeriodHalfTour1":
                        val = arrPeriod;
                        break;
                    case "escortStopPeriodHalfTour2":
                        val = depPeriod;
                        break;
                    default:
                        val = 0;
                        // Names starting with "is" must match one of the purpose flags listed
                        // below, and any other "is" name throws.
                        if (dataName.StartsWith("is"))
                        {
                            //tour purpose booleans
                            switch (dataName)
                            {
                                case "isSchoolTour":
                                    val = tourPurpose.ContainsPurpose(OutingPurposes.School) ? 1 : 0;
                                    break;
                                case "isWorkTour":
                                    val = tourPurpose.ContainsPurpose(OutingPurposes.Work) ? 1 : 0;
                                    break;
                                case "isUniversityTour":
                                    val = tourPurpose.ContainsPurpose(OutingPurposes.University) ? 1 : 0;
                                    break;
                                case "isSchoolOrUniTour":
                                    val = tourPurpose.ContainsPurpose(OutingPurposes.School | OutingPurposes.University) ? 1 : 0;
                                    break;
                                case "isNonMandTour":
                                    val = tourPurpose.IsIndNonMndPurpose() ? 1 : 0;
                                    break;
                                case "isSaSchoolEscortTour":
                                    val = tourPurpose.IsEscort() && tourPurpose.ContainsPurpose(OutingPurposes.School) ? 1 : 0;
                                    break;
                                default:
                                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnexpectedValue,
                                                                 "Unexpected column name.");
                            }

                        }
                        else {
                            // Remaining names must start with "arrival" or "departure"; the rest
                            // of the name gives a time window.
                            double timeOfDiff;
                            string timeString;
                            if (dataName.StartsWith("arrival"))
                            {
                                timeOfDiff = tour.GetDouble(tourArrivalIdx);
                                timeString = dataName.Replace("arrival", "");
                            }
                            else if (dataName.StartsWith("departure"))
                            {
                                timeOfDiff = tour.GetDouble(tourDepartureIdx);
                                timeString = dataName.Replace("departure", "");
                            }
                            else
                            {
                                throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnexpectedValue,
                                                                  "Unexpected column name.");
                            }

                            double hours;
                            double dataTimeSet;
                             if (timeString.StartsWith("Before"))
                             {
                                 // For example, "departureBefore7:00" leaves "7:00", which parses
                                 // to 7.0. The raw clock time is compared without the day-start
                                 // shift, so a departure of 1.0 counts as before 7:00.
                                 hours = DateTime.Parse(timeString.Replace("Before", "")).TimeOfDay.TotalHours;
                                 val = (timeOfDiff < hours) ? 1 : 0;
                             }
                             else if (timeString.StartsWith("After"))
                             {
                                 hours = DateTime.Parse(timeString.Replace("After", "")).TimeOfDay.TotalHours;
                                 val = (timeOfDiff > hours) ? 1 : 0;
                             }
                             else if (timeString.Contains("To"))
                             {
                                 // A range such as "arrival7:00To9:00" splits on "To" into 7.0 and
                                 // 9.0, and both ends are inclusive.
                                 string[] times = timeString.Split(TimesSeparator,
                                                                   StringSplitOptions.RemoveEmptyEntries);
                                 dataTimeSet = DateTime.Parse(times[0]).TimeOfDay.TotalHours;
                                 double dataTimeSet2 = DateTime.Parse(times[1]).TimeOfDay.TotalHours;
                                 val = ((dataTimeSet <= timeOfDiff) && (timeOfDiff <= dataTimeSet2)) ? 1 : 0;
                             }
                             else
                             {
                                 throw new ModelFrameworkException(ModelFrameworkException.Subtype.UnexpectedValue,"Unexpected column name.");
                             }
                          }
                        break;
                }
                tourMemRef.Data[0][tourOffsetsMap[dataName]] = val;
            }
        }

        /// <summary>
        /// Separator for the "To" time ranges in tour variable names.
        /// </summary>
        private static readonly string[] TimesSeparator = new[] { "To" };
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Resolves each column name to its offset in the source file. A changed DBF column name
        /// must be changed here too.
        /// </summary>
        private void InitializeColumnIndexes()
        {
            personIdIdx = Persons.GetDataOffset("personId");
            personZoneIdIdx = Persons.GetDataOffset("hhzon");
            personTypeIdx = Persons.GetDataOffset("ptypeDAP");
            tourZoneIdx = InputTours.GetDataOffset("homeZoneId");
            tourHhIdIdx = InputTours.GetDataOffset("hhid");
            tourPersonIdIdx = InputTours.GetDataOffset("personId");
            tourPurpIdx = InputTours.GetDataOffset("tourPurp");
            tourTourIdIdx = InputTours.GetDataOffset("persTourId");
            tourArrivalIdx = InputTours.GetDataOffset("arrival");
            tourDepartureIdx = InputTours.GetDataOffset("departure");
            tourHomeZoneIdx = InputTours.GetDataOffset("homeZoneId");
            tourDestZoneIdx = InputTours.GetDataOffset("destZoneId");
            tourOrigZoneIdx = InputWorkBasedTours.GetDataOffset("origZoneId");
            wbTourParArrive = InputWorkBasedTours.GetDataOffset("parArrive");
            wbTourParDepart = InputWorkBasedTours.GetDataOffset("parDepart");
            tourEscortPersonOutIdx = InputTours.GetDataOffset("esPrsOutId");
            tourEscortPersonInIdx = InputTours.GetDataOffset("esPrsInId");
            tourEscortTourOutIdx = InputTours.GetDataOffset("esTrOutId");
            tourEscortTourInIdx = InputTours.GetDataOffset("esTrinId");
            modePersonIdx = InputTourModes.GetDataOffset("personId");
            modeTourIdIdx = InputTourModes.GetDataOffset("persTourId");
            modeHhZoneIdx = InputTourModes.GetDataOffset("homeZoneId");
            tourModeIdx = InputTourModes.GetDataOffset("tourMode");
            stopHhZoneIdx = Stops.GetDataOffset("hhzon");
            stopHhInc5sIdx = Stops.GetDataOffset("hhinc5s");
            stopHhIdIdx = Stops.GetDataOffset("hhid");
            stopPersonIdx = Stops.GetDataOffset("personId");
            stopPersonTypeIdx = Stops.GetDataOffset("personType");
            stopTourIdx = Stops.GetDataOffset("tourId");
            stopTourPurpIdx = Stops.GetDataOffset("tourPurpose");
            stopStopIdx = Stops.GetDataOffset("stopId");
            stopHalfTourIdx = Stops.GetDataOffset("halfTour");
            stopPurposeIdx = Stops.GetDataOffset("purpose");
            stopDestZoneIdx = Stops.GetDataOffset("destZone");
            stopTimeIdx = Stops.GetDataOffset("time");
            stopDistanceIdx = Stops.GetDataOffset("distance");
            // The relative-difference offset comes from OutputStops, because it is written into
            // the output stop arrays.
            stopRelativeDiffIdx= OutputStops.GetDataOffset("trToDDiff");
        }

        /// <summary>
        /// Column layout used when the collected stop rows are saved at the end of Run. It includes
        /// trToDDiff, the stop's distance in periods from the tour arrival or departure.
        /// </summary>
        private IList<DbfDataReference.ColumnDefinition> GetStopsOutputColDefs()
        {
            IList<DbfDataReference.ColumnDefinition> outputCols = new List<DbfDataReference.ColumnDefinition>();
            outputCols.Add(new DbfDataReference.ColumnDefinition("hhzon", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("hhinc5s", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("hhid", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("personType", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("tourId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("tourPurpose", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("stopId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("halfTour", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 1, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("purpose", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("destZone", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
            outputCols.Add(new DbfDataReference.ColumnDefinition("time", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 1));
            outputCols.Add(new DbfDataReference.ColumnDefinition("distance", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 5));
            outputCols.Add(new DbfDataReference.ColumnDefinition("trToDDiff", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 3, 0));
            return outputCols;
        }
    }
}
