using System;
using System.Collections.Generic;
using System.Numerics;
using ModelFramework.Extensions;

namespace ModelFramework
{
    /// <summary>
    /// Half-hour period of the model day: 48 values 0..47, slot 0 = 03:00, slot 47 = 02:30 (StopTimeOfDay.cs:442).
    /// Code casts ints 0..47 to TimeSlot and back; only these names are referenced.
    /// </summary>
    public enum TimeSlot
    {
        Slot9 = 9, Slot24 = 24, Slot29 = 29,
        // Representative slots of TourModeChoiceLogit.cs:55-59: AM-peak arrival 07:30, off-peak arrival 09:30,
        // PM-peak departure 17:00, off-peak departure 19:00.
        A = 9, D = 13, J = 28, L = 32
    }

    /// <summary>
    /// Four distinct periods with two naming schemes; ToTravelPeriod's result must be a key in dictionaries
    /// built with {AM,EA,PM,EP} (TourModeChoiceLogit.cs:215) and with {AM_Peak,Midday,PM_Peak,Evening} (StopDestination.cs:340).
    /// </summary>
    public enum TravelPeriod { AM_Peak, Midday, PM_Peak, Evening, AM = AM_Peak, PM = PM_Peak, EA = Midday, EP = Evening }

    /// <summary>
    /// A person's day as three 48-bit masks, bit i for slot i: slots used, slots in which a tour arrives
    /// and slots in which a tour departs. A tour from arrival slot a to departure slot d uses a..d inclusive.
    /// Tours may share their end slots: a new tour may arrive in a slot where another tour only departs,
    /// and depart in a slot where another tour only arrives. A slot is free when no tour uses it.
    /// </summary>
    public class PersonTourDaySlots
    {
        private const ulong AllSlots = (1UL << 48) - 1;

        private ulong slotsUsed;
        private ulong slotsArrival;
        private ulong slotsDeparture;

        public PersonTourDaySlots() { }

        public PersonTourDaySlots(PersonTourDaySlots other)
            : this(other.slotsUsed, other.slotsArrival, other.slotsDeparture) { }

        public PersonTourDaySlots(ulong slotsUsed, ulong slotsArrival, ulong slotsDeparture)
        {
            this.slotsUsed = slotsUsed;
            this.slotsArrival = slotsArrival;
            this.slotsDeparture = slotsDeparture;
        }

        /// <summary>True if nothing is scheduled.</summary>
        public bool NoTimeSlotUsage => slotsUsed == 0;

        public void AddTour(TimeSlot arrival, TimeSlot departure) => AddTour((int)arrival, (int)departure);

        /// <summary>Marks arrival..departure used, without checking for overlaps.</summary>
        public void AddTour(int arrival, int departure)
        {
            CheckArguments(arrival, departure);
            slotsUsed |= Range(arrival, departure);
            slotsArrival |= 1UL << arrival;
            slotsDeparture |= 1UL << departure;
        }

        /// <summary>
        /// Blocks every slot outside the parent work tour's window, so sub-tours can only be placed
        /// within arrival..departure.
        /// </summary>
        public void AddParentWorkTour(TimeSlot arrival, TimeSlot departure)
        {
            CheckArguments((int)arrival, (int)departure);
            slotsUsed |= AllSlots & ~Range((int)arrival, (int)departure);
        }

        public bool CanAddTour(int arrival, int departure)
        {
            CheckArguments(arrival, departure);
            return CanAddTourAssumingValidInputs(arrival, departure);
        }

        /// <summary>
        /// True if no slot of arrival..departure is used, except the arrival slot when another tour only
        /// departs in it and the departure slot when another tour only arrives in it.
        /// </summary>
        public bool CanAddTourAssumingValidInputs(int arrival, int departure)
        {
            ulong conflicts = slotsUsed & Range(arrival, departure);
            conflicts &= ~(1UL << arrival & slotsDeparture & ~slotsArrival);
            conflicts &= ~(1UL << departure & slotsArrival & ~slotsDeparture);
            return conflicts == 0;
        }

        public void ExportBitwiseEncodedValues(out ulong slotsUsed, out ulong slotsArrival, out ulong slotsDeparture)
        {
            slotsUsed = this.slotsUsed;
            slotsArrival = this.slotsArrival;
            slotsDeparture = this.slotsDeparture;
        }

        /// <summary>Number of slots no tour uses.</summary>
        public int GetAllFreeSlots() => TimeSlotExtensions.NumberOfTimeSlots() - BitOperations.PopCount(slotsUsed);

        /// <summary>Length of the longest run of slots no tour uses.</summary>
        public int GetMaxFreeBlock() => MaxFreeBlock(slotsUsed);

        /// <summary>True if another tour arrives in the slot and none departs in it, so a new tour may depart there.</summary>
        public bool SlotIsAvailableButPartlyUsedForArrival(int slot) => (slotsArrival & ~slotsDeparture & 1UL << slot) != 0;

        /// <summary>True if another tour departs in the slot and none arrives in it, so a new tour may arrive there.</summary>
        public bool SlotIsAvailableButPartlyUsedForDeparture(int slot) => (slotsDeparture & ~slotsArrival & 1UL << slot) != 0;

        /// <summary>Length of the longest run of clear bits among the 48 slots of a used mask.</summary>
        internal static int MaxFreeBlock(ulong used)
        {
            int longest = 0;
            int run = 0;
            for (int slot = 0; slot < TimeSlotExtensions.NumberOfTimeSlots(); slot++)
            {
                run = (used & 1UL << slot) == 0 ? run + 1 : 0;
                longest = Math.Max(longest, run);
            }
            return longest;
        }

        private static ulong Range(int first, int last) => ((1UL << (last - first + 1)) - 1) << first;

        private static void CheckArguments(int arrival, int departure)
        {
            if (arrival < 0 || departure >= TimeSlotExtensions.NumberOfTimeSlots() || departure < arrival)
                throw new ArgumentOutOfRangeException(nameof(departure), $"Tour slots {arrival}..{departure} are not within 0..47 in order.");
        }
    }

    /// <summary>
    /// Collects household members' day schedules and measures the time windows free for all of them
    /// (a window is a run of slots no member uses).
    /// </summary>
    public class HouseholdTimeWindowCalculator
    {
        private readonly List<PersonTourDaySlots> adults = new List<PersonTourDaySlots>();
        private readonly List<PersonTourDaySlots> children = new List<PersonTourDaySlots>();

        public void AddPerson(PersonTourDaySlots slots, bool isAdult) => (isAdult ? adults : children).Add(slots);

        public void AddAdultSchedule(PersonTourDaySlots slots) => AddPerson(slots, true);

        public void AddChildSchedule(PersonTourDaySlots slots) => AddPerson(slots, false);

        /// <summary>
        /// The union of the added schedules: what a tour taken by all of them has to fit around. A
        /// slot can be shared as an end slot only if it is that same kind of end slot for every
        /// member using it; a slot some member is in the middle of a tour (or that is an arrival for
        /// one and a departure for another) is marked as both, so no tour may end in it.
        /// </summary>
        public PersonTourDaySlots GenerateEntourageSlotUsage()
        {
            ulong used = 0, onlyArrival = 0, onlyDeparture = 0, blocked = 0;
            foreach (var person in Everyone())
            {
                person.ExportBitwiseEncodedValues(out ulong u, out ulong a, out ulong d);
                used |= u;
                onlyArrival |= a & ~d;
                onlyDeparture |= d & ~a;
                blocked |= u & ~(a ^ d);
            }
            blocked |= onlyArrival & onlyDeparture;
            return new PersonTourDaySlots(used, onlyArrival | blocked, onlyDeparture | blocked);
        }

        /// <summary>Longest window free for every added member.</summary>
        public int GetMaxFreeTimeWindowAcrossHousehold() => PersonTourDaySlots.MaxFreeBlock(UnionUsed(Everyone()));

        /// <summary>Longest window free for every added member and the given person.</summary>
        public int GetMaxFreeTimeWindowAcrossHouseholdIfParticipating(PersonTourDaySlots slots) =>
            PersonTourDaySlots.MaxFreeBlock(UnionUsed(Everyone()) | Used(slots));

        /// <summary>Largest common free window of any two adults; 0 with fewer than two.</summary>
        public int GetPairwiseMaxFreeTimeOverlapAcrossAdults() => PairwiseMax(adults, adults);

        public int GetPairwiseMaxFreeTimeOverlapAcrossChildren() => PairwiseMax(children, children);

        public int GetPairwiseMaxFreeTimeOverlapAcrossHousehold()
        {
            var everyone = new List<PersonTourDaySlots>(Everyone());
            return PairwiseMax(everyone, everyone);
        }

        /// <summary>Largest common free window of an adult and a child.</summary>
        public int GetPairwiseMaxFreeTimeOverlapAcrossMixedGroup() => PairwiseMax(adults, children);

        private IEnumerable<PersonTourDaySlots> Everyone()
        {
            foreach (var person in adults)
                yield return person;
            foreach (var person in children)
                yield return person;
        }

        /// <summary>Max over distinct pairs (one from each list) of their common free window.</summary>
        private static int PairwiseMax(List<PersonTourDaySlots> first, List<PersonTourDaySlots> second)
        {
            int best = 0;
            foreach (var x in first)
                foreach (var y in second)
                    if (!ReferenceEquals(x, y))
                        best = Math.Max(best, PersonTourDaySlots.MaxFreeBlock(Used(x) | Used(y)));
            return best;
        }

        private static ulong UnionUsed(IEnumerable<PersonTourDaySlots> people)
        {
            ulong used = 0;
            foreach (var person in people)
                used |= Used(person);
            return used;
        }

        private static ulong Used(PersonTourDaySlots slots)
        {
            slots.ExportBitwiseEncodedValues(out ulong used, out _, out _);
            return used;
        }
    }
}

namespace ModelFramework.Extensions
{
    /// <summary>
    /// Conversions between clock hours and the 48 half-hour slots of the model day (slot 0 = 03:00),
    /// and the peak periods: AM peak 07:00-09:00 (slots 8..11) and PM peak 16:00-18:00 (slots 26..29),
    /// the bounds of TourModeChoiceLogit.AM_PEAK_PERIOD_FIRST..PM_PEAK_PERIOD_LAST.
    /// </summary>
    public static class TimeSlotExtensions
    {
        private const int SlotsPerDay = 48;
        private const double DayStartHour = 3.0;

        public static int NumberOfTimeSlots() => SlotsPerDay;

        /// <summary>Clock hours (0..24, or beyond midnight) to the slot containing that time, e.g. 3.0 -> 0, 2.5 -> 47.</summary>
        public static TimeSlot ToTimeSlotFrom24HrTime(this double hoursAfterMidnight)
        {
            int slot = (int)Math.Floor((hoursAfterMidnight - DayStartHour) * 2);
            return (TimeSlot)(((slot % SlotsPerDay) + SlotsPerDay) % SlotsPerDay);
        }

        /// <summary>Slot to the clock hour it starts at (0..23.5), e.g. 0 -> 3.0, 47 -> 2.5.</summary>
        public static double ToMidnightBased24HrTime(this TimeSlot slot) => (DayStartHour + (int)slot / 2.0) % 24;

        public static bool IsAMPeakPeriod(this TimeSlot slot) => slot >= (TimeSlot)8 && slot <= (TimeSlot)11;

        public static bool IsPMPeakPeriod(this TimeSlot slot) => slot >= (TimeSlot)26 && slot <= (TimeSlot)29;

        /// <summary>18:00 up to midnight: slots 30..41.</summary>
        public static bool Is6PmToMidnight(this TimeSlot slot) => slot >= (TimeSlot)30 && slot <= (TimeSlot)41;

        /// <summary>AM and PM peaks, Midday between them, Evening from the end of the PM peak to the next AM peak.</summary>
        public static TravelPeriod ToTravelPeriod(this TimeSlot slot)
        {
            if (slot.IsAMPeakPeriod())
                return TravelPeriod.AM_Peak;
            if (slot.IsPMPeakPeriod())
                return TravelPeriod.PM_Peak;
            if (slot > (TimeSlot)11 && slot < (TimeSlot)26)
                return TravelPeriod.Midday;
            return TravelPeriod.Evening;
        }
    }
}
