/*
 * Contract for one network job: the caller starts it with a shared HttpClient, user-agent factory
 * and API key, may cancel it, and hears progress and completion through its two events;
 * ProgressText gives wording for each CommunicationStatus.
 */
using System;
using System.Net.Http;

namespace BraveRia.SpeedtrapAlert.Communication
{
    /// <summary>
    /// Communication client object
    /// </summary>
    public interface ICommunicationClient
    {
        event EventHandler<CommunicationCompletedEventArgs> CommunicationCompleted;
        event EventHandler<CommunicationProgressEventArgs> CommunicationProgress;

        Guid Id { get; set; }
        CommunicationClientType CommClientType { get; set; }
        ShowCommunicationProgress ShowProgress { get; set; }
        WebClientAction Action { get; set; }

        void StartCommunication(HttpClient httpClient, UserAgentFactory userAgentFactory, string apiKey);
        bool CancelCommunication();
        string ProgressText(CommunicationStatus status);
    }
}
