/*
 * Reports download progress as bytes received so far against the expected total.
 */
namespace BraveRia.SpeedtrapAlert.Communication;

public class CommunicationProgressEventArgs
{
    public long BytesReceived { get; set; }
    public long BytesTotal { get; set; }
}
