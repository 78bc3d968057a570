/*
 * Sorts TourMode values into auto, transit, non-motorized and non-auto groups through extension
 * methods, each of which compares the value against a fixed set of enum members.
 */
namespace ModelComponent.Extensions
{
    public static class TourModeEnumExtensions
    {
        public static bool IsAutoMode(this TourMode tourMode)
        {
            return tourMode == TourMode.DriveAlone || tourMode == TourMode.SharedRide2 || tourMode == TourMode.SharedRide3;
        }

        public static bool IsTransitMode(this TourMode tourMode)
        {
            return tourMode == TourMode.DriveToTransit
                || tourMode == TourMode.WalkToTransit;
        }

        public static bool IsNonMotorizedMode(this TourMode tourMode)
        {
            return tourMode == TourMode.Walk
                || tourMode == TourMode.Bike;
        }

        /// <summary>
        /// Equals IsTransitMode or IsNonMotorizedMode; it is not the negation of IsAutoMode, so any
        /// member outside the six listed yields false here.
        /// </summary>
        public static bool IsNonAutoMode(this TourMode tourMode)
        {
            return tourMode == TourMode.DriveToTransit
                || tourMode == TourMode.WalkToTransit
                || tourMode == TourMode.Walk
                || tourMode == TourMode.Bike;
        }
    }
}
