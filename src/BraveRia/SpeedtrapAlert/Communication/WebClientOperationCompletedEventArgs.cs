/*
 * Carries a web operation's result text, error message, cancellation flag and completion status.
 */
namespace BraveRia.SpeedtrapAlert.Communication;

public class WebClientOperationCompletedEventArgs
{
    public bool Cancelled { get; set; }
    public string Result { get; set; }
    public string ErrorMessage { get; set; }
    public CommunicationStatus CompleteStatus { get; set; }
}
