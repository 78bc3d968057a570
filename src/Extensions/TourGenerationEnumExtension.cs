/*
 * Turns each TourGenerationEnum value into a six-slot array of subtour counts, and provides one
 * reader per category that picks a single slot out of that array. A reader calls GetSubTourArray,
 * which builds the array in its switch, and then indexes it with one of the shared static fields
 * iMeal through iWork. Those index fields are the only shared state. The slot order written in
 * every switch case must match their values, or each reader returns another category's count.
 */
using System;

namespace ModelComponent.Extensions
{
    public static class TourGenerationEnumExtension
    {
        /// <summary>
        /// returns an array of the number of [meal][shop][perbus][socrec][escort][work] subtours 
        /// </summary>
        public static int[] GetSubTourArray(this TourGenerationEnum tge)
        {
            // Each case builds a new array, so a caller can change the one it gets without
            // affecting later calls. All counts are zero or more, and no case sums to more than
            // three subtours in total.
            switch (tge)
            {
                // With no subtours, every reader returns 0 for this value.
                case TourGenerationEnum.None:
                    return new[] { 0, 0, 0, 0, 0, 0 };
                case TourGenerationEnum.OneMeal:
                    return new[] { 1, 0, 0, 0, 0, 0 };
                case TourGenerationEnum.OneShopping:
                    return new[] { 0, 1, 0, 0, 0, 0 };
                case TourGenerationEnum.OnePersBus:
                    return new[] { 0, 0, 1, 0, 0, 0 };
                case TourGenerationEnum.OneSocRec:
                    return new[] { 0, 0, 0, 1, 0, 0 };
                case TourGenerationEnum.OneEscort:
                    return new[] { 0, 0, 0, 0, 1, 0 };
                // A "Two" prefix puts 2 in one slot rather than 1 in two slots, so TwoMeal gives
                // {2,0,0,0,0,0} and a meal reader returns 2.
                case TourGenerationEnum.TwoMeal:
                    return new[] { 2, 0, 0, 0, 0, 0 };
                // Combined names add 1 to each named slot. For example, OneMealOneShopping sets
                // slot 0 (meal) and slot 1 (shopping) to 1, a total of two subtours.
                case TourGenerationEnum.OneMealOneShopping:
                    return new[] { 1, 1, 0, 0, 0, 0 };
                case TourGenerationEnum.OneMealOnePersBus:
                    return new[] { 1, 0, 1, 0, 0, 0 };
                case TourGenerationEnum.OneMealOneSocRec:
                    return new[] { 1, 0, 0, 1, 0, 0 };
                case TourGenerationEnum.OneMealOneEscort:
                    return new[] { 1, 0, 0, 0, 1, 0 };
                case TourGenerationEnum.TwoShopping:
                    return new[] { 0, 2, 0, 0, 0, 0 };
                case TourGenerationEnum.OneShoppingOnePersBus:
                    return new[] { 0, 1, 1, 0, 0, 0 };
                case TourGenerationEnum.OneShoppingOneSocRec:
                    return new[] { 0, 1, 0, 1, 0, 0 };
                case TourGenerationEnum.OneShoppingOneEscort:
                    return new[] { 0, 1, 0, 0, 1, 0 };
                case TourGenerationEnum.TwoPersBus:
                    return new[] { 0, 0, 2, 0, 0, 0 };
                case TourGenerationEnum.OnePersBusOneSocRec:    
                    return new[] { 0, 0, 1, 1, 0, 0 };
                case TourGenerationEnum.OnePersBusOneEscort:
                    return new[] { 0, 0, 1, 0, 1, 0 };
                case TourGenerationEnum.TwoSocRec:
                    return new[] { 0, 0, 0, 2, 0, 0 };
                case TourGenerationEnum.OneSocRecOneEscort:
                    return new[] { 0, 0, 0, 1, 1, 0 };
                case TourGenerationEnum.TwoEscort:
                    return new[] { 0, 0, 0, 0, 2, 0 };
                // From here on, the non-work cases hold exactly three subtours. For example,
                // TwoMealOneEscort is {2,0,0,0,1,0}: 2 in slot 0 and 1 in slot 4, summing to 3.
                case TourGenerationEnum.ThreeMeal:
                    return new[] { 3, 0, 0, 0, 0, 0 };
                case TourGenerationEnum.TwoMealOneShopping:
                    return new[] { 2, 1, 0, 0, 0, 0 };
                case TourGenerationEnum.TwoMealOnePersBus:
                    return new[] { 2, 0, 1, 0, 0, 0 };
                case TourGenerationEnum.TwoMealOneSocRec:
                    return new[] { 2, 0, 0, 1, 0, 0 };
                case TourGenerationEnum.TwoMealOneEscort:
                    return new[] { 2, 0, 0, 0, 1, 0 };
                case TourGenerationEnum.OneMealTwoShopping:
                    return new[] { 1, 2, 0, 0, 0, 0 };
                case TourGenerationEnum.OneMealOneShoppingOnePersBus:
                    return new[] { 1, 1, 1, 0, 0, 0 };
                case TourGenerationEnum.OneMealOneShoppingOneSocRec:
                    return new[] { 1, 1, 0, 1, 0, 0 };
                case TourGenerationEnum.OneMealOneShoppingOneEscort:
                    return new[] { 1, 1, 0, 0, 1, 0 };
                case TourGenerationEnum.OneMealTwoPersBus:
                    return new[] { 1, 0, 2, 0, 0, 0 };
                case TourGenerationEnum.OneMealOnePersBusOneSocRec:
                    return new[] { 1, 0, 1, 1, 0, 0 };
                case TourGenerationEnum.OneMealOnePersBusOneEscort:
                    return new[] { 1, 0, 1, 0, 1, 0 };
                case TourGenerationEnum.OneMealTwoSocRec:
                    return new[] { 1, 0, 0, 2, 0, 0 };
                case TourGenerationEnum.OneMealOneSocRecOneEscort:
                    return new[] { 1, 0, 0, 1, 1, 0 };
                case TourGenerationEnum.OneMealTwoEscort:
                    return new[] { 1, 0, 0, 0, 2, 0 };
                case TourGenerationEnum.ThreeShopping:
                    return new[] { 0, 3, 0, 0, 0, 0 };
                case TourGenerationEnum.TwoShoppingOnePersBus:
                    return new[] { 0, 2, 1, 0, 0, 0 };
                case TourGenerationEnum.TwoShoppingOneSocRec:
                    return new[] { 0, 2, 0, 1, 0, 0 };
                case TourGenerationEnum.TwoShoppingOneEscort:
                    return new[] { 0, 2, 0, 0, 1, 0 };
                case TourGenerationEnum.OneShoppingTwoPersBus:
                    return new[] { 0, 1, 2, 0, 0, 0 };
                case TourGenerationEnum.OneShoppingOnePersBusOneSocRec:
                    return new[] { 0, 1, 1, 1, 0, 0 };
                case TourGenerationEnum.OneShoppingOnePersBusOneEscort:
                    return new[] { 0, 1, 1, 0, 1, 0 };
                case TourGenerationEnum.OneShoppingTwoSocRec:
                    return new[] { 0, 1, 0, 2, 0, 0 };
                case TourGenerationEnum.OneShoppingOneSocRecOneEscort:
                    return new[] { 0, 1, 0, 1, 1, 0 };
                case TourGenerationEnum.OneShoppingTwoEscort:
                    return new[] { 0, 1, 0, 0, 2, 0 };
                case TourGenerationEnum.ThreePersBus:
                    return new[] { 0, 0, 3, 0, 0, 0 };
                case TourGenerationEnum.TwoPersBusOneSocRec:
                    return new[] { 0, 0, 2, 1, 0, 0 };
                case TourGenerationEnum.TwoPersBusOneEscort:
                    return new[] { 0, 0, 2, 0, 1, 0 };
                case TourGenerationEnum.OnePersBusTwoSocRec:
                    return new[] { 0, 0, 1, 2, 0, 0 };
                case TourGenerationEnum.OnePersBusOneSocRecOneEscort:
                    return new[] { 0, 0, 1, 1, 1, 0 };
                case TourGenerationEnum.OnePersBusTwoEscort:
                    return new[] { 0, 0, 1, 0, 2, 0 };
                case TourGenerationEnum.ThreeSocRec:
                    return new[] { 0, 0, 0, 3, 0, 0 };
                case TourGenerationEnum.TwoSocRecOneEscort:
                    return new[] { 0, 0, 0, 2, 1, 0 };
                case TourGenerationEnum.OneSocRecTwoEscort:
                    return new[] { 0, 0, 0, 1, 2, 0 };
                case TourGenerationEnum.ThreeEscort:
                    return new[] { 0, 0, 0, 0, 3, 0 };
                // Only these work cases set slot 5. They pair one work tour with at most one other
                // tour, or give two work tours alone, so none of them exceeds two in total.
                case TourGenerationEnum.OneWork:
                    return new[] { 0, 0, 0, 0, 0, 1 };
                case TourGenerationEnum.OneWorkOneMeal:
                    return new[] { 1, 0, 0, 0, 0, 1 };
                case TourGenerationEnum.OneWorkOneShopping:
                    return new[] { 0, 1, 0, 0, 0, 1 };
                case TourGenerationEnum.OneWorkOnePersBus:
                    return new[] { 0, 0, 1, 0, 0, 1 };
                case TourGenerationEnum.OneWorkOneEsc:
                    return new[] { 0, 0, 0, 0, 1, 1 };
                case TourGenerationEnum.TwoWork:
                    return new[] { 0, 0, 0, 0, 0, 2 };
                case TourGenerationEnum.OneWorkOneSocRec:
                    return new[] { 0, 0, 0, 1, 0, 1 };
                // Any value not matched above, such as an integer cast to the enum, throws an
                // exception instead of falling back to an all-zero array. A new enum member
                // therefore needs its own case here before any reader can use it.
                default:
                    throw new ArgumentOutOfRangeException("TourGenerationEnumExtension.GetSubTourArray2(): invalid Enum value supplied");
            }
        }
        /// <summary>
        /// These positions tie each category to its slot in the arrays built above. The fields are
        /// static and shared by every reader, so changing one changes the slot that reader takes
        /// for all callers.
        /// </summary>
        public static int iMeal = 0;
        public static int iShop = 1;
        public static int iPB = 2;
        public static int iSRec = 3;
        public static int iEsc = 4;
        public static int iWork = 5;

        /// <summary>
        /// These readers take the enum as a plain parameter, without this, so they are called as
        /// static methods rather than with extension syntax. Each one rebuilds the full array and
        /// keeps a single element. For example, GetNumMealSubtours(TwoMealOneEscort) gets
        /// {2,0,0,0,1,0} and returns element 0, which is 2.
        /// </summary>
        public static int GetNumMealSubtours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iMeal]; // iMeal = 0
        }
        /// <summary>
        /// For example, OneMealTwoShopping gives {1,2,0,0,0,0}, so this returns 2.
        /// </summary>
        public static int GetNumShoppingSubtours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iShop]; // iShop = 1
        }
        /// <summary>
        /// For example, OneShoppingOnePersBusOneEscort gives {0,1,1,0,1,0}, so this returns 1.
        /// </summary>
        public static int GetNumPBSubtours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iPB]; // iPB = 2
        }
        /// <summary>
        /// For example, TwoSocRecOneEscort gives {0,0,0,2,1,0}, so this returns 2. An unmatched
        /// enum value throws here through GetSubTourArray rather than returning 0.
        /// </summary>
        public static int GetNumSocRecSubtours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iSRec]; // iSRec = 3
        }
        /// <summary>
        /// For example, OneWorkOneEsc gives {0,0,0,0,1,1}, so this returns 1 from slot 4 and
        /// ignores the work count in slot 5.
        /// </summary>
        public static int GetNumEscortTours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iEsc]; // iEsc = 4
        }
        /// <summary>
        /// Being private, this can only be called from inside this class. For example, TwoWork
        /// gives {0,0,0,0,0,2}, so it returns 2, while every case that is not a work case returns
        /// 0.
        /// </summary>
        private static int GetNumWorkTours(TourGenerationEnum tge)
        {
            int[] numSubTours = GetSubTourArray(tge);
            return numSubTours[iWork]; // iWork = 5
        }

    }
}
