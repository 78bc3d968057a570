/*
 * Lets a component be given the tour mode choice logit for logsums.
 */
namespace ModelComponent
{
    public interface ILogsumUser
    {
        TourModeChoiceLogit TourModeChoiceLogsum { get; set; }
    }
}
