/*
 * Extension methods that sort a PersonType into groups by testing it against fixed lists of enum
 * values, with no shared state. A value missing from both the adult and child lists gets false
 * from both.
 */
namespace ModelComponent.Extensions
{
    /// <summary>
    /// Groups person types into adults, children and workers.
    /// </summary>
    public static class PersonTypeExtensions
    {
        public static bool IsAdult(this PersonType personType)
        {
            // AdultStudent counts as an adult, but IsWorker does not count it as a worker.
            return personType == PersonType.NonWorkingAdult || personType == PersonType.Senior
                || personType == PersonType.PartTimeWorker || personType == PersonType.FullTimeWorker
                || personType == PersonType.AdultStudent;
        }

        public static bool IsChild(this PersonType personType)
        {
            return personType == PersonType.Child1 || personType == PersonType.Child2 || personType == PersonType.Child3;
        }

        public static bool IsFTW(this PersonType personType)
        {
            return personType == PersonType.FullTimeWorker;
        }

        public static bool IsWorker(this PersonType personType)
        {
            // Part-time workers count as workers, unlike IsFTW, which is true only for full-time
            // workers.
            return personType == PersonType.FullTimeWorker || personType == PersonType.PartTimeWorker;
        }
    }
}
