/*
 * Carries the outcome of a communication: bytes downloaded and final status.
 */
namespace BraveRia.SpeedtrapAlert.Communication;

public class CommunicationCompletedEventArgs
{
    public long DownloadedBytes { get; set; }
    public CommunicationStatus Status { get; set; }
}
