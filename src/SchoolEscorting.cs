using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModelComponent.Extensions;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
    /// <summary>
    /// School escorting. For each household whose children have school tours, one multinomial logit
    /// chooses whether and by which adult the children are taken to school (outbound) and fetched
    /// home (inbound). The alternatives are the pairs (outbound escort, inbound escort), escort 0
    /// meaning none and escort k the k-th adult of the household in the Persons file. An adult
    /// takes the children along on a work or university tour that fits (arriving at work at or after
    /// the school start, leaving work at or before the school end), otherwise on a new school-escort
    /// tour. Writes the escort tours, the mandatory and escort tours with their escort links, and
    /// the escort stops on the work and university tours.
    /// </summary>
    public class SchoolEscorting : ModelComponent
    {
        private const int RandomSeedDecouplerOffset = 13;

        /// <summary>
        /// Columns of MandatoryAndSchoolEscortTours, in the order StopGeneration copies them; the
        /// first nine are read from the input tours.
        /// </summary>
        private static readonly (string Name, int Width, int Decimals)[] TourColumns =
        {
            ("personId", 10, 0), ("hhId", 10, 0), ("persTourId", 3, 0), ("tourPurp", 4, 0), ("arrival", 4, 1),
            ("departure", 4, 1), ("homeZoneId", 4, 0), ("destZoneId", 4, 0), ("noStopTour", 1, 0), ("esPrsOutId", 10, 0),
            ("esTrOutId", 10, 0), ("esPrsInId", 10, 0), ("esTrInId", 10, 0), ("nEscOut", 2, 0), ("nEscIn", 2, 0)
        };
        private const int PersonId = 0, HhId = 1, TourId = 2, Purpose = 3, Arrival = 4, Departure = 5, HomeZone = 6, DestZone = 7;
        private const int InputTourColumns = 9;
        /// <summary>esPrsOutId, esTrOutId, nEscOut; the inbound ones are 2, 2 and 1 further on.</summary>
        private const int EscortPersonOut = 9, EscortTourOut = 10, NumberEscortedOut = 13;

        /// <summary>The columns of the tour rows written to SchoolEscortTours.</summary>
        private static readonly int[] SchoolEscortTourColumns = { PersonId, TourId, HomeZone, Purpose, Arrival, Departure, NumberEscortedOut, NumberEscortedOut + 1 };

        /// <summary>Columns of SchoolEscortStops: the stop layout StopTimeOfDay reads its Stops with.</summary>
        private static readonly (string Name, int Width, int Decimals)[] StopColumns =
        {
            ("hhzon", 4, 0), ("hhinc5s", 1, 0), ("hhid", 10, 0), ("personId", 10, 0), ("personType", 1, 0),
            ("tourId", 10, 0), ("tourPurpose", 4, 0), ("stopId", 3, 0), ("halfTour", 1, 0), ("purpose", 4, 0),
            ("destZone", 4, 0), ("time", 4, 1), ("distance", 10, 5)
        };

        private readonly SchoolEscortComponentBase escortBase;
        private readonly Utils.Utils utils = new Utils.Utils();

        // input: persons (personId, hhId, hhzon, ptypeDAP, hhinc5s; the coefficient maps read further
        // columns) and the mandatory tours with their times (personId, hhId, persTourId, tourPurp,
        // arrival, departure, homeZoneId, destZoneId, noStopTour), both sorted by home zone
        public DbfDataReference Persons { get; set; }
        public DbfDataReference FirstTours { get; set; }
        public DbfDataReference SecondTours { get; set; }

        // output
        public DbfDataReference SchoolEscortTours { get; set; }
        public DbfDataReference MandatoryAndSchoolEscortTours { get; set; }
        public DbfDataReference SchoolEscortStops { get; set; }

        private int col_person_personId, col_person_hhId, col_person_hhzon, col_person_ptype, col_person_hhinc5s;

        public SchoolEscorting(IMonteCarlo monteCarlo, SchoolEscortComponentBase escortBase)
            : base(monteCarlo, escortBase)
        {
            this.escortBase = escortBase;
        }

        /// <summary>
        /// Checks the three coefficient maps instead of the durable and transient ones of a plain
        /// logit component, which this configuration does not have.
        /// </summary>
        public override IList<string> Validate()
        {
            var errors = new List<string>();
            ValidateCoefficientMap("outbound", escortBase.outboundCoeffMap, escortBase.outboundCoeffs[0].Length, errors);
            ValidateCoefficientMap("inbound", escortBase.inboundCoeffMap, escortBase.inboundCoeffs[0].Length, errors);
            ValidateCoefficientMap("outIn", escortBase.outInCoeffMap, escortBase.outInCoeffs[0].Length, errors);
            return errors.Count > 0 ? errors : null;
        }

        /// <summary>
        /// Utility of alternative (o, i) = altSpecificConsts[o·K + i] + outboundCoeffs[o] · (columns
        /// of escort o's Persons row) + inboundCoeffs[i] · (columns of escort i's Persons row) +
        /// outInCoeffs[o·K + i] · (columns of the first school child's Persons row), each map
        /// naming the Persons columns. K = outboundCoeffs.Length; an escort that is not in the
        /// household or is at a mandatory activity at the school start (outbound) or end (inbound)
        /// is unavailable.
        /// </summary>
        public override int Run()
        {
            int K = escortBase.outboundCoeffs.Length;
            int firstEscortTourId = Convert.ToInt32(Parameters["FirstAssignedTourId"]);
            col_person_personId = Persons.GetDataOffset("personId");
            col_person_hhId = Persons.GetDataOffset("hhId");
            col_person_hhzon = Persons.GetDataOffset("hhzon");
            col_person_ptype = Persons.GetDataOffset("ptypeDAP");
            col_person_hhinc5s = Persons.GetDataOffset("hhinc5s");
            int[] firstTourColumns = TourColumns.Take(InputTourColumns).Select(c => FirstTours.GetDataOffset(c.Name)).ToArray();
            int[] secondTourColumns = TourColumns.Take(InputTourColumns).Select(c => SecondTours.GetDataOffset(c.Name)).ToArray();

            // One value vector per alternative: the outbound, inbound and out-in parts one after another.
            int nOut = escortBase.outboundCoeffs[0].Length, nIn = escortBase.inboundCoeffs[0].Length;
            List<ArrayToArrayMap> outboundMaps = utils.GetVectorMap(escortBase.outboundCoeffMap, Persons.Name);
            List<ArrayToArrayMap> inboundMaps = Shift(utils.GetVectorMap(escortBase.inboundCoeffMap, Persons.Name), nOut);
            List<ArrayToArrayMap> outInMaps = Shift(utils.GetVectorMap(escortBase.outInCoeffMap, Persons.Name), nOut + nIn);
            var recalculate = new RecalculationFlag { NeedsRecalculation = true };
            var values = new double[K * K][];
            var alternatives = new IAlternative[K * K];
            for (int k = 0; k < K * K; k++)
            {
                values[k] = new double[nOut + nIn + escortBase.outInCoeffs[k].Length];
                double[] coefficients = escortBase.outboundCoeffs[k / K].Concat(escortBase.inboundCoeffs[k % K]).Concat(escortBase.outInCoeffs[k]).ToArray();
                alternatives[k] = new Alternative(k, escortBase.altSpecificConsts[k], values[k], new double[0], coefficients, new double[0], recalculate);
            }
            var logit = new MultinomialLogit(MonteCarlo);
            MatrixReaderDataReference distances = MatrixReferences["DistanceMatrixOD"];

            SchoolEscortTours.OpenFileForWriting(Numbers(SchoolEscortTourColumns.Select(c => TourColumns[c])));
            MandatoryAndSchoolEscortTours.OpenFileForWriting(Numbers(TourColumns));
            SchoolEscortStops.OpenFileForWriting(Numbers(StopColumns));
            try
            {
                using (var personChunker = new DbfDataChunker(Persons, col_person_hhzon))
                using (var firstTourChunker = new DbfDataChunker(FirstTours, firstTourColumns[HomeZone]))
                using (var secondTourChunker = new DbfDataChunker(SecondTours, secondTourColumns[HomeZone]))
                {
                    List<IList> zonePersons = null;
                    int? zone = null;
                    while (personChunker.GetNextChunk(ref zonePersons, ref zone))
                    {
                        ILookup<int, object[]> zoneTours = firstTourChunker.GetMatchingChunk(zone.Value).Select(t => ToTourRow(t, firstTourColumns))
                            .Concat(secondTourChunker.GetMatchingChunk(zone.Value).Select(t => ToTourRow(t, secondTourColumns)))
                            .ToLookup(t => Convert.ToInt32(t[HhId]));
                        foreach (var household in zonePersons.GroupBy(p => p.GetInt(col_person_hhId)))
                        {
                            var tours = zoneTours[household.Key].ToList();
                            var escortTours = new List<object[]>();
                            // a child with two school tours is escorted on the first
                            var schoolTours = tours.Where(t => Convert.ToInt32(t[Purpose]) == (int)OutingPurposes.School)
                                .GroupBy(t => Convert.ToInt32(t[PersonId])).Select(g => g.First()).ToList();
                            if (schoolTours.Count > 0)
                            {
                                List<IList> adults = household.Where(p => ((PersonType)p.GetInt(col_person_ptype)).IsAdult()).ToList();
                                IList child = household.First(p => p.GetInt(col_person_personId) == Convert.ToInt32(schoolTours[0][PersonId]));
                                double start = Convert.ToDouble(schoolTours[0][Arrival]), end = Convert.ToDouble(schoolTours[0][Departure]);
                                for (int k = 0; k < K * K; k++)
                                {
                                    int o = k / K, i = k % K;
                                    alternatives[k].IsEligible = IsAvailable(o, adults, tours, start) && IsAvailable(i, adults, tours, end);
                                    if (!alternatives[k].IsEligible) continue;
                                    Array.Clear(values[k], 0, values[k].Length);
                                    if (o > 0) outboundMaps.ForEach(m => utils.CopyArrayRange(adults[o - 1], values[k], m));
                                    if (i > 0) inboundMaps.ForEach(m => utils.CopyArrayRange(adults[i - 1], values[k], m));
                                    outInMaps.ForEach(m => utils.CopyArrayRange(child, values[k], m));
                                }
                                int choice = (int)logit.Choose(alternatives, ReproducibleRandom.GetRandomIndex(household.Key, zone.Value) + RandomSeedDecouplerOffset).IntrinsicValue;
                                if (choice / K > 0)
                                    Escort(adults[choice / K - 1], true, schoolTours, tours, escortTours, firstEscortTourId, distances);
                                if (choice % K > 0)
                                    Escort(adults[choice % K - 1], false, schoolTours, tours, escortTours, firstEscortTourId, distances);
                            }
                            foreach (object[] tour in escortTours)
                            {
                                SchoolEscortTours.WriteRecord(SchoolEscortTourColumns.Select(c => tour[c]).ToArray());
                            }
                            foreach (object[] tour in tours.Concat(escortTours).OrderBy(t => Convert.ToInt32(t[PersonId])).ThenBy(t => Convert.ToInt32(t[TourId])))
                            {
                                MandatoryAndSchoolEscortTours.WriteRecord(tour);
                            }
                        }
                    }
                }
            }
            finally
            {
                SchoolEscortTours.CloseFile();
                MandatoryAndSchoolEscortTours.CloseFile();
                SchoolEscortStops.CloseFile();
            }
            return 0;
        }

        /// <summary>
        /// Escort 0 (none) is always available; escort k is available when the household has a
        /// k-th adult who is not at a mandatory activity (arrival to departure) at the given time.
        /// </summary>
        private bool IsAvailable(int escort, List<IList> adults, List<object[]> tours, double time)
        {
            if (escort == 0) return true;
            if (escort > adults.Count) return false;
            int adultId = adults[escort - 1].GetInt(col_person_personId);
            return !tours.Any(t => Convert.ToInt32(t[PersonId]) == adultId
                && Convert.ToDouble(t[Arrival]) <= time && time <= Convert.ToDouble(t[Departure]));
        }

        /// <summary>
        /// Links the school tours to the adult's tour that carries the children one way: the
        /// adult's first work or university tour arriving at or after the school start (outbound),
        /// or the last one leaving at or before the school end (inbound), which gets an escort stop
        /// at the first child's school; without such a tour, a new school-escort tour to that school
        /// that arrives and leaves at the school start (outbound) or end (inbound).
        /// </summary>
        private void Escort(IList adult, bool outbound, List<object[]> schoolTours, List<object[]> tours, List<object[]> escortTours,
            int firstEscortTourId, MatrixReaderDataReference distances)
        {
            int adultId = adult.GetInt(col_person_personId);
            object[] school = schoolTours[0];
            int schoolZone = Convert.ToInt32(school[DestZone]);
            double time = Convert.ToDouble(outbound ? school[Arrival] : school[Departure]);
            var fitting = tours.Where(t => Convert.ToInt32(t[PersonId]) == adultId
                && (Convert.ToInt32(t[Purpose]) == (int)OutingPurposes.Work || Convert.ToInt32(t[Purpose]) == (int)OutingPurposes.University)
                && (outbound ? Convert.ToDouble(t[Arrival]) >= time : Convert.ToDouble(t[Departure]) <= time));
            object[] carrier = outbound ? fitting.OrderBy(t => Convert.ToDouble(t[Arrival])).FirstOrDefault()
                                        : fitting.OrderBy(t => Convert.ToDouble(t[Departure])).LastOrDefault();
            if (carrier == null)
            {
                carrier = new object[TourColumns.Length];
                carrier[PersonId] = adultId;
                carrier[HhId] = school[HhId];
                carrier[TourId] = firstEscortTourId + escortTours.Count(t => Convert.ToInt32(t[PersonId]) == adultId);
                carrier[Purpose] = (int)OutingPurposes.SchoolEscort;
                carrier[Arrival] = carrier[Departure] = time;
                carrier[HomeZone] = school[HomeZone];
                carrier[DestZone] = schoolZone;
                for (int c = DestZone + 1; c < TourColumns.Length; c++) carrier[c] = 0;
                escortTours.Add(carrier);
            }
            else
            {
                // the stop is reached from home on the way out and from work on the way back
                int origin = Convert.ToInt32(carrier[outbound ? HomeZone : DestZone]);
                SchoolEscortStops.WriteRecord(new object[] { carrier[HomeZone], adult.GetInt(col_person_hhinc5s), carrier[HhId], adultId,
                    adult.GetInt(col_person_ptype), carrier[TourId], carrier[Purpose], 1, outbound ? 1 : 2, (int)OutingPurposes.SchoolEscort,
                    schoolZone, time, distances["dapdist", origin][schoolZone - 1] });
            }
            int shift = outbound ? 0 : 2;
            carrier[EscortPersonOut + shift] = school[PersonId];
            carrier[EscortTourOut + shift] = school[TourId];
            carrier[NumberEscortedOut + shift / 2] = schoolTours.Count;
            foreach (object[] schoolTour in schoolTours)
            {
                schoolTour[EscortPersonOut + shift] = adultId;
                schoolTour[EscortTourOut + shift] = carrier[TourId];
            }
        }

        /// <summary>An output tour row: the input tour columns, then the escort links (none yet).</summary>
        private static object[] ToTourRow(IList tour, int[] inputColumns)
        {
            var row = new object[TourColumns.Length];
            for (int c = 0; c < row.Length; c++)
            {
                row[c] = c < InputTourColumns ? tour[inputColumns[c]] : 0;
            }
            return row;
        }

        /// <summary>The maps with their destination indices moved on by offset.</summary>
        private static List<ArrayToArrayMap> Shift(List<ArrayToArrayMap> maps, int offset)
        {
            return maps.Select(m => new ArrayToArrayMap(m.SourceIndex, m.DestinationIndex + offset, m.CopyCount)).ToList();
        }

        private static List<DbfDataReference.ColumnDefinition> Numbers(IEnumerable<(string Name, int Width, int Decimals)> columns)
        {
            return columns.Select(c => new DbfDataReference.ColumnDefinition(c.Name, DbfDataReference.ColumnDefinition.DbfDataType.Numeric, c.Width, c.Decimals)).ToList();
        }
    }
}
