/*
 * Classifies DailyActivityPatternEnum values with extension methods: tests for mandatory,
 * non-mandatory, active and work-with-stops patterns, plus counts of tours and of work tours. The
 * mandatory and active tests compare enum values by their order, so they rely on every mandatory
 * pattern being declared before NonMandatoryTravel and on None being excluded by name. The other
 * tests and the two counts list their values one by one, and any unlisted value falls to false or
 * to 0.
 */
namespace ModelComponent.Extensions
{
    public static class DailyActivityPattternEnumExtensions
    {
        /// <summary>
        /// Any value ordered below NonMandatoryTravel counts, except None; NonMandatoryTravel
        /// itself and anything declared after it give false.
        /// </summary>
        public static bool IsMandatoryPattern(this DailyActivityPatternEnum dap)
        {
            return dap < DailyActivityPatternEnum.NonMandatoryTravel
                && dap != DailyActivityPatternEnum.None;
        }

        /// <summary>
        /// Only the single NonMandatoryTravel value gives true; None and every mandatory pattern
        /// give false.
        /// </summary>
        public static bool IsNonmandatoryPattern(this DailyActivityPatternEnum dap)
        {
            return dap == DailyActivityPatternEnum.NonMandatoryTravel;
        }

        /// <summary>
        /// The same range as IsMandatoryPattern widened by one to take in NonMandatoryTravel; None
        /// and values declared after NonMandatoryTravel give false.
        /// </summary>
        public static bool IsActivePattern(this DailyActivityPatternEnum dap)
        {
            return dap <= DailyActivityPatternEnum.NonMandatoryTravel
                && dap != DailyActivityPatternEnum.None;
        }

        /// <summary>
        /// True only for the five listed patterns that put stops on a work tour; patterns without
        /// stops, or with only school or university tours, give false.
        /// </summary>
        public static bool IsWorkPatternWithStops(this DailyActivityPatternEnum dap)
        {
            return dap == DailyActivityPatternEnum.OneSchOneWorkTourStopsOnWorkTour
                || dap == DailyActivityPatternEnum.OneUniOneWorkTourStopsOnWorkTour
                || dap == DailyActivityPatternEnum.OneWorkTourWithStops
                || dap == DailyActivityPatternEnum.TwoWorkToursStopsOnBoth
                || dap == DailyActivityPatternEnum.TwoWorkToursStopsOnOne
                ;
        }

        /// <summary>
        /// Lists the patterns with two mandatory tours, mixing work, university and school;
        /// single-tour patterns, None and NonMandatoryTravel give false.
        /// </summary>
        public static bool HasTwoMandatoryTours(this DailyActivityPatternEnum dap)
        {
            return dap == DailyActivityPatternEnum.TwoWorkToursNoStops
                || dap == DailyActivityPatternEnum.TwoWorkToursStopsOnOne
                || dap == DailyActivityPatternEnum.TwoWorkToursStopsOnBoth
                || dap == DailyActivityPatternEnum.OneUniOneWorkTourNoStops
                || dap == DailyActivityPatternEnum.OneUniOneWorkTourStopsOnWorkTour
                || dap == DailyActivityPatternEnum.OneSchOneWorkTourNoStops
                || dap == DailyActivityPatternEnum.OneSchOneWorkTourStopsOnWorkTour
                || dap == DailyActivityPatternEnum.TwoUniTours
                || dap == DailyActivityPatternEnum.TwoSchoolTours;
        }

        /// <summary>
        /// Maps each pattern to 0, 1 or 2 through the case lists below; the default branch gives 0
        /// for any value not listed, such as NonMandatoryTravel.
        /// </summary>
        public static int NumberOfDapTours(this DailyActivityPatternEnum dap)
        {
            switch (dap)
            {
                case DailyActivityPatternEnum.None:
                    return 0;

                case DailyActivityPatternEnum.OneWorkTourNoStops:
                case DailyActivityPatternEnum.OneWorkTourWithStops:
                case DailyActivityPatternEnum.OneUniOneWorkTourNoStops:
                case DailyActivityPatternEnum.OneUniOneWorkTourStopsOnWorkTour:
                case DailyActivityPatternEnum.OneSchOneWorkTourNoStops:
                case DailyActivityPatternEnum.OneSchOneWorkTourStopsOnWorkTour:
                case DailyActivityPatternEnum.OneUniTour:
                case DailyActivityPatternEnum.OneSchoolTour:
                    return 1;

                case DailyActivityPatternEnum.TwoWorkToursNoStops:
                case DailyActivityPatternEnum.TwoWorkToursStopsOnOne:
                case DailyActivityPatternEnum.TwoWorkToursStopsOnBoth:
                case DailyActivityPatternEnum.TwoUniTours:
                case DailyActivityPatternEnum.TwoSchoolTours:
                    return 2;
                default:
                    return 0;

            }
        }

        /// <summary>
        /// Counts only work tours: a pattern combining a university or school tour with a work tour
        /// gives 1, while school-only and university-only patterns fall to the default and give 0.
        /// </summary>
        public static int NumberDAPWorkTours(this DailyActivityPatternEnum dap)
        {
            switch (dap)
            {
                case DailyActivityPatternEnum.None:
                    return 0;

                case DailyActivityPatternEnum.OneWorkTourNoStops:
                case DailyActivityPatternEnum.OneWorkTourWithStops:
                case DailyActivityPatternEnum.OneUniOneWorkTourNoStops:
                case DailyActivityPatternEnum.OneUniOneWorkTourStopsOnWorkTour:
                case DailyActivityPatternEnum.OneSchOneWorkTourNoStops:
                case DailyActivityPatternEnum.OneSchOneWorkTourStopsOnWorkTour:
                    return 1;

                case DailyActivityPatternEnum.TwoWorkToursNoStops:
                case DailyActivityPatternEnum.TwoWorkToursStopsOnOne:
                case DailyActivityPatternEnum.TwoWorkToursStopsOnBoth:
                    return 2;
                default:
                    return 0;
            }
        }
    }
}
