/*
 * Tests ModelFramework's time handling through its extension methods. It covers converting clock
 * hours to and from half-hour slots counted from 3:00, mapping every slot to a TravelPeriod fare
 * key, and the overlap rules of PersonTourDaySlots.
 */
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using Xunit;

namespace ModelComponent.Tests
{
    public class TimeSlotTests
    {
        [Fact]
        public void ClockHoursAndSlotsConvertBothWays()
        {
            Assert.Equal((TimeSlot)0, 3.0.ToTimeSlotFrom24HrTime());
            Assert.Equal((TimeSlot)47, 2.5.ToTimeSlotFrom24HrTime());
            // 7.75 is 4.75 hours after 3:00, or 9.5 half hours, so a time inside a slot maps down
            // to that slot.
            Assert.Equal((TimeSlot)9, 7.75.ToTimeSlotFrom24HrTime());
            Assert.Equal(3.0, ((TimeSlot)0).ToMidnightBased24HrTime());
            Assert.Equal(2.5, ((TimeSlot)47).ToMidnightBased24HrTime());
        }

        [Fact]
        public void EverySlotHasATravelPeriodKeyInBothNamingSchemes()
        {
            var fares = new Dictionary<TravelPeriod, int> { [TravelPeriod.AM] = 0, [TravelPeriod.EA] = 1, [TravelPeriod.PM] = 2, [TravelPeriod.EP] = 3 };
            // Every slot's period must be one of the four keys, so AM_Peak and PM_Peak below must
            // equal values already present among those keys.
            for (int slot = 0; slot < TimeSlotExtensions.NumberOfTimeSlots(); slot++)
                Assert.True(fares.ContainsKey(((TimeSlot)slot).ToTravelPeriod()));
            Assert.Equal(TravelPeriod.AM_Peak, TimeSlot.A.ToTravelPeriod());
            Assert.Equal(TravelPeriod.PM_Peak, TimeSlot.J.ToTravelPeriod());
        }

        [Fact]
        public void ToursMayShareEndSlotsButNotOverlap()
        {
            var day = new PersonTourDaySlots();
            day.AddTour(10, 14);
            day.AddTour(20, 30);

            // 12..22 overlaps both tours, while 14..20 only touches their end slots.
            Assert.False(day.CanAddTour(12, 22));
            Assert.True(day.CanAddTour(14, 20));
            // After the tour ending at 30, the free block runs 31..47, so 47 - 31 + 1 = 17.
            Assert.Equal(17, day.GetMaxFreeBlock());   // slots 31..47
        }
    }
}
