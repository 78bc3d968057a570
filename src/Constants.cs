using System;

namespace ModelComponent
{
    /// <summary>
    /// Single categories are bits, so ranges combine by OR; for example Inc12 is 0x01 | 0x02 = 0x03
    /// and Inc345 is 0x04 | 0x08 | 0x10 = 0x1c.
    /// </summary>
    [Flags]
    public enum IncomeCategory
    {
        None=0x00,
        Inc1 = 0x01,
        Inc2 = 0x02,
        Inc3 = 0x04,
        Inc4 = 0x08,
        Inc5 = 0x10,
        Inc12 = 0x03,
        Inc45 = 0x18,
        Inc345 = 0x1c,
        Inc2345 = 0x1e,
        /// <summary>
        /// All sets bits above Inc5 as well, so it matches any category value.
        /// </summary>
        All = 0xffff
    }

    /// <summary>
    /// Values run in sequence from None = 0, so inserting or reordering members changes every later
    /// code.
    /// </summary>
    public enum TourGenerationEnum
    {
        None=0,
        OneMeal,
        OneShopping,
        OnePersBus,
        OneSocRec,
        OneEscort,
        TwoMeal,
        OneMealOneShopping,
        OneMealOnePersBus,
        OneMealOneSocRec,
        OneMealOneEscort,
        TwoShopping,
        OneShoppingOnePersBus,
        OneShoppingOneSocRec,
        OneShoppingOneEscort,
        TwoPersBus,
        OnePersBusOneSocRec,
        OnePersBusOneEscort,
        TwoSocRec,
        OneSocRecOneEscort,
        TwoEscort,
        ThreeMeal,
        TwoMealOneShopping,
        TwoMealOnePersBus,
        TwoMealOneSocRec,
        TwoMealOneEscort,
        OneMealTwoShopping,
        OneMealOneShoppingOnePersBus,
        OneMealOneShoppingOneSocRec,
        OneMealOneShoppingOneEscort,
        OneMealTwoPersBus,
        OneMealOnePersBusOneSocRec,
        OneMealOnePersBusOneEscort,
        OneMealTwoSocRec,
        OneMealOneSocRecOneEscort,
        OneMealTwoEscort,
        ThreeShopping,
        TwoShoppingOnePersBus,
        TwoShoppingOneSocRec,
        TwoShoppingOneEscort,
        OneShoppingTwoPersBus,
        OneShoppingOnePersBusOneSocRec,
        OneShoppingOnePersBusOneEscort,
        OneShoppingTwoSocRec,
        OneShoppingOneSocRecOneEscort,
        OneShoppingTwoEscort,
        ThreePersBus,
        TwoPersBusOneSocRec,
        TwoPersBusOneEscort,
        OnePersBusTwoSocRec,
        OnePersBusOneSocRecOneEscort,
        OnePersBusTwoEscort,
        ThreeSocRec,
        TwoSocRecOneEscort,
        OneSocRecTwoEscort,
        ThreeEscort,
        OneWork,
        OneWorkOneMeal,
        OneWorkOneShopping,
        OneWorkOnePersBus,
        OneWorkOneEsc,
        TwoWork,
        OneWorkOneSocRec
    }

    /// <summary>
    /// Person type classification.
    /// </summary>
    public enum PersonType
    {
        /// <summary>
        /// Person of undefined type.
        /// </summary>
        None=0,
        /// <summary>
        /// A child between zero and four years of age.
        /// </summary>
        Child1,
        /// <summary>
        /// A child between four and 12 years of age.
        /// </summary>
        Child2,
        /// <summary>
        /// A child between 13 and 15 years of age.
        /// </summary>
        Child3,
        /// <summary>
        /// An adult between 16 and 64 years of age either not employed or employed in a non-existant capacity.
        /// </summary>
        NonWorkingAdult,
        /// <summary>
        /// An adult 65 years of age or greater.
        /// </summary>
        Senior,
        /// <summary>
        /// A part-time employed adult between 16 and 64 years of age.
        /// </summary>
        PartTimeWorker,
        /// <summary>
        /// A full-time employed adult between 16 and 64 years of age.
        /// </summary>
        FullTimeWorker,
        /// <summary>
        /// A student between 16 and 64 years of age.
        /// </summary>
        AdultStudent
    };

    /// <summary>
    /// Describes the mode of travel as measured once a person has arrived at an activity location.
    /// </summary>
    public enum TourMode
    {
        /// <summary>
        /// Tour mode not selected.
        /// </summary>
        None=0,
        /// <summary>
        /// Driver in a single occupant vehicle (SOV).
        /// </summary>
        DriveAlone,
        /// <summary>
        /// Driver or passenger in a 2-occupant vehicle (HOV).
        /// </summary>
        SharedRide2,
        /// <summary>
        /// Driver or passenger in a 3 or more occupant vehicle (HOV).
        /// </summary>
        SharedRide3,
        /// <summary>
        /// Walks to transit stop, bus or rail.
        /// </summary>
        WalkToTransit,
        /// <summary>
        /// Drives to a transit stop, bus or rail.
        /// </summary>
        DriveToTransit,
        /// <summary>
        /// Walks directly to activitity location.
        /// </summary>
        Walk,
        /// <summary>
        /// Rides a bicycle to the activity location.
        /// </summary>
        Bike,
        /// <summary>
        /// Rides a special school bus to the activity location.
        /// </summary>
        SchoolBus
    };

    /// <summary>
    /// Test these by bitwise AND; the composite members below overlap with the single bits.
    /// </summary>
    [Flags]
    public enum OutingPurposes
    {
        None=0x0000,
        School=0x0001,
        Work=0x0002,
        University=0x0004,
        Meal=0x0008,
        Shop=0x0010,
        PersonalBusiness=0x0020,
        SocialRecreation=0x0040,
        Escort=0x0080,
        /// <summary>
        /// SchoolEscort is School | Escort, so it matches either bit alone when tested with AND.
        /// </summary>
        SchoolEscort = 0x0081,
        /// <summary>
        /// 0xf8 covers Meal, Shop, PersonalBusiness, SocialRecreation and Escort, the purposes from
        /// 0x08 through 0x80.
        /// </summary>
        IndividualNMT=0xf8,
        FullyJointNMT=0x0100,
        /// <summary>
        /// Mandatory is School | Work | University = 0x7.
        /// </summary>
        Mandatory=0x7,
        WorkBased=0x0200,
        IndNonMnd=0x0400,
        TourReturn=0x0800,
        /// <summary>
        /// NonWork is All with only the Work bit (0x0002) cleared.
        /// </summary>
        NonWork=0xfffd,
        All=0xffff
    }

    [Flags]
    public enum TransponderEnum
    {
        NoXP=0x00,
        XP=0x01,
        All=0x7fffffff
    }

    /// <summary>
    /// Defines the type of observed data. 
    /// Observed data can be made of OD travel drops or aggregate parking arrivals and/or departures (PA).
    /// </summary>
    public enum TripTableDataTypeEnum
    {
        OD,
        PA
    }

    /// <summary>
    /// Daily activity patterns.
    /// </summary>
    public enum DailyActivityPatternEnum
    {
        /// <summary>
        /// Codes are stored as doubles in the person data and cast back here, so member order must
        /// stay the same.
        /// </summary>
        None=0,
        /// <summary>
        /// Works outside the home.
        /// </summary>
        OneWorkTourNoStops,
        OneWorkTourWithStops,
        TwoWorkToursNoStops,
        TwoWorkToursStopsOnOne,
        TwoWorkToursStopsOnBoth,
        /// <summary>
        /// One*School - Usual attends school inside or outside the home area.
        /// OneWorkTourNoStops - Works outside the home.
        /// </summary>
        OneUniOneWorkTourNoStops,
        OneUniOneWorkTourStopsOnWorkTour,
        /// <summary>
        /// Attends school outside the home.
        /// OneWorkTourNoStops - Works outside the home.
        /// </summary>
        OneSchOneWorkTourNoStops,
        OneSchOneWorkTourStopsOnWorkTour,
        OneUniTour,
        TwoUniTours,
        OneSchoolTour,
        TwoSchoolTours,
        NonMandatoryTravel,
        StayAtHome,
        OutOfArea,
        ExternalTravelOnly
    }

    /// <summary>
    /// Age category codes of the persons "age" column, in ascending order of age; the
    /// components compare them with "age > 6" for older than 35.
    /// </summary>
    public enum AgeTypeEnum
    {
        Elementary = 1,
        MiddleSchool = 2,
        Grade10 = 3,
        PostSecondary = 4,
        Between25And34 = 6,
        Age35To44 = 7,
        Age55To64 = 9
    }

    /// <summary>
    /// Intrinsic value of the participation alternative that joins the tour.
    /// </summary>
    public enum ParticipationEnum
    {
        PARTICIPATE = 1
    }

    /// <summary>
    /// Purpose codes of tours and stops: home (no activity) and work, as in <see cref="OutingPurposes"/>.
    /// </summary>
    public enum LANTEBEXModelPurpose
    {
        HomePurpose = OutingPurposes.None,
        WorkPurpose = OutingPurposes.Work
    }

    /// <summary>
    /// Row of the precomputed alternative-specific values: arrival in the AM peak counts 2, departure in the PM peak 1.
    /// </summary>
    public enum ArrAmPeakDepPmPeak
    {
        ArrNotAM_DepNotPM = 0,
        ArrNotAM_DepPM = 1,
        ArrAM_DepNotPM = 2,
        ArrAM_DepPM = 3,
        WorkBasedNTours = 0
    }

    /// <summary>
    /// Column of the precomputed alternative-specific values: a transit pass counts 1, a transponder 2.
    /// </summary>
    public enum PassInformation
    {
        NoTransponderNoTransitPass = 0,
        NotTransponderHasTransitPass = 1,
        HasTransponderNotHasTransitPass = 2,
        HasTransponderHasTransitPass = 3,
        WorkBasedOneTour = 0
    }
}
