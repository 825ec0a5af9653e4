using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraveRia.SpeedtrapAlert.Communication;

/// <summary>
/// One request to Url: the body of RequestData goes as JSON, the answer comes back as text
/// through OperationCompleted, raised once, then CommunicationCompleted. The completion runs on
/// the synchronization context of the thread that started the request, if it has one.
/// </summary>
public class SimpleCommClient : ICommunicationClient
{
    protected CancellationTokenSource _Cancellation;

    public event EventHandler<CommunicationCompletedEventArgs> CommunicationCompleted;
    public event EventHandler<CommunicationProgressEventArgs> CommunicationProgress;
    public event EventHandler<WebClientOperationCompletedEventArgs> OperationCompleted;

    public Guid Id { get; set; } = Guid.NewGuid();
    public CommunicationClientType CommClientType { get; set; } = CommunicationClientType.Unknown;
    public ShowCommunicationProgress ShowProgress { get; set; } = ShowCommunicationProgress.Never;
    public WebClientAction Action { get; set; } = WebClientAction.Download;
    public HttpMethod Method { get; set; } = HttpMethod.Get;
    /// <summary>
    /// Sends the API key of the communication system in the Mobile-Auth-Token header.
    /// </summary>
    public bool AuthRequired { get; set; }
    public string Url { get; set; }
    public string RequestData { get; set; }

    public void StartCommunication(HttpClient httpClient, UserAgentFactory userAgentFactory, string apiKey)
    {
        _Cancellation = new CancellationTokenSource();
        _ = Send(httpClient, () =>
        {
            var request = CreateRequest(Method, Url, userAgentFactory, AuthRequired ? apiKey : null);
            if (RequestData != null)
                request.Content = new StringContent(RequestData, Encoding.UTF8, "application/json");
            return request;
        });
    }

    /// <summary>
    /// Harmless once the request has ended.
    /// </summary>
    public bool CancelCommunication()
    {
        _Cancellation?.Cancel();
        return true;
    }

    public string ProgressText(CommunicationStatus status) => null;

    protected async Task Send(HttpClient httpClient, Func<HttpRequestMessage> createRequest)
    {
        var e = await SendAsync(httpClient, createRequest, _Cancellation.Token);

        OperationCompleted?.Invoke(this, e);
        CommunicationCompleted?.Invoke(this, new CommunicationCompletedEventArgs { Status = e.CompleteStatus, DownloadedBytes = e.Result?.Length ?? 0 });
    }

    /// <summary>
    /// The request with the User-Agent of the factory and, when apiKey is given, the auth header.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(HttpMethod method, string url, UserAgentFactory userAgentFactory, string apiKey)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.UserAgent.ParseAdd(userAgentFactory.Create(false));
        if (apiKey != null)
            request.Headers.Add(CommunicationSystemBase.MOB_AUTH_HEADER, apiKey);
        return request;
    }

    /// <summary>
    /// Creates and sends the request. Success carries the body; a status other than 2xx or an
    /// error (a bad URL among them) gives Failed with the message, a cancel Cancelled.
    /// </summary>
    internal static async Task<WebClientOperationCompletedEventArgs> SendAsync(HttpClient httpClient, Func<HttpRequestMessage> createRequest, CancellationToken token)
    {
        var e = new WebClientOperationCompletedEventArgs();
        try
        {
            using var request = createRequest();
            using var response = await httpClient.SendAsync(request, token);
            if (response.IsSuccessStatusCode)
            {
                e.Result = await response.Content.ReadAsStringAsync(token);
                e.CompleteStatus = CommunicationStatus.Success;
            }
            else
            {
                e.ErrorMessage = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                e.CompleteStatus = CommunicationStatus.Failed;
            }
        }
        catch (Exception ex)
        {
            e.Cancelled = token.IsCancellationRequested;
            e.ErrorMessage = ex.Message;
            e.CompleteStatus = e.Cancelled ? CommunicationStatus.Cancelled : CommunicationStatus.Failed;
        }

        return e;
    }
}
