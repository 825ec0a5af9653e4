/*
 * Tracks the communication clients currently in flight. Each client is started with a shared
 * HttpClient, the user agent factory and the API key when it is added, and it is dropped when it
 * reports completion. One lock object guards the client list and the counters for requests,
 * failures and downloaded bytes, and each change calls UpdateViewModels. Start, progress and
 * completion are passed to the virtual Visualize hook according to each client's ShowProgress
 * setting. The Idle event fires when the last client completes, or when ForceIdleIfPossible finds
 * nothing pending.
 */
using BraveRia.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace BraveRia.SpeedtrapAlert.Communication
{
    public class CommunicationSystemBase : ModelDataContext
    {
        public event EventHandler<EventArgs> Idle;

        public UserAgentFactory UserAgentFactory { get; set; }
        public string APIKey { get; set; }
        public int WebRequests { get; protected set; }
        public int WebRequestFails { get; protected set; }
        public long DownloadedBytes { get; protected set; }
        public const string MOB_AUTH_HEADER = "Mobile-Auth-Token";

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while clients complete
        /// and are removed on other threads.
        /// </summary>
        public ICommunicationClient[] ActiveClients
        {
            get
            {
                ICommunicationClient[] ac;
                lock (_LockObject)
                {
                    ac = _Clients.ToArray();
                }
                return ac;
            }
        }
        public Guid[] ActiveClientsId
        {
            get
            {
                Guid[] acid;
                lock (_LockObject)
                {
                    acid = _Clients.Select(c => c.Id).ToArray();
                }
                return acid;
            }
        }
        public CommunicationClientType[] ActiveClientTypes
        {
            get
            {
                CommunicationClientType[] act;
                lock (_LockObject)
                {
                    act = _Clients.Select(c => c.CommClientType).ToArray();
                }
                return act;
            }
        }

        /// <summary>
        /// Hook for derived classes; the base shows nothing. It is called outside the lock, with
        /// received and total both 0 for start and completion notices.
        /// </summary>
        public virtual int Visualize(ICommunicationClient client, CommunicationStatus status, WebClientAction action, long received, long total)
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 when the client is started and -2 if it is already tracked. Handlers are
        /// attached before StartCommunication so that events the client raises once started reach
        /// this object.
        /// </summary>
        public int AddClient(ICommunicationClient client)
        {
            int res = 0;

            lock (_LockObject)
            {
                if (!_Clients.Contains(client))
                {
                    client.CommunicationCompleted += OnCommunicationCompleted;
                    client.CommunicationProgress += OnCommunicationProgress;
                    _Clients.Add(client);
                    client.StartCommunication(_httpClient, UserAgentFactory, APIKey);
                    WebRequests++;
                    UpdateViewModels();
                }
                else
                    res = -2;
            }

            // Runs after the lock is released, so a Visualize override cannot block other threads
            // adding or completing clients.
            if ((res >= 0) && (client.ShowProgress != ShowCommunicationProgress.Never))
                Visualize(client, CommunicationStatus.Started, client.Action, 0, 0);

            return res;
        }
        /// <summary>
        /// Adds each client in turn and ignores the individual results, so a duplicate in the batch
        /// is skipped and 0 is returned; a null sequence adds nothing.
        /// </summary>
        public int AddClient(IEnumerable<ICommunicationClient> clients)
        {
            int res = 0;
            if (clients != null)
                foreach (var client in clients)
                    AddClient(client);
            return res;
        }
        public int CancelCommunication()
        {
            lock (_LockObject)
            {
                // Here cancellation runs under the lock, relying on reentrancy if a client
                // completes synchronously; such a completion removes it from _Clients, so a copy
                // is enumerated.
                foreach (var client in _Clients.ToArray())
                    client.CancelCommunication();
            }
            return 0;
        }
        /// <summary>
        /// Returns -1 if the client is not tracked. Cancellation runs outside the lock, so the
        /// client may complete between the check and the cancel call.
        /// </summary>
        public int CancelCommunication(ICommunicationClient client)
        {
            int res = 0;

            bool contains;
            lock (_LockObject)
            {
                contains = _Clients.Contains(client);
            }

            if (contains)
                client.CancelCommunication();
            else
                res = -1;

            return res;
        }
        /// <summary>
        /// Looks the client up by Id, taking the first match, and returns -1 when none matches.
        /// </summary>
        public int CancelCommunication(Guid clientId)
        {
            int res = 0;
            ICommunicationClient client;

            lock (_LockObject)
            {
                client = _Clients.FirstOrDefault(c => c.Id == clientId);
            }

            if (client != null)
                client.CancelCommunication();
            else
                res = -1;

            return res;
        }
        /// <summary>
        /// Returns the number of pending clients and raises Idle only when that number is 0.
        /// </summary>
        public int ForceIdleIfPossible()
        {
            int pending;
            lock (_LockObject)
                pending = _Clients.Count;

            if (pending == 0)
                RaiseIdleEvent();

            return pending;
        }

        /// <summary>
        /// The handlers are detached first so that a repeated event from this client does not run
        /// again. If the sender was not in the list, comleft is -1, which suppresses both the
        /// completion notice and Idle. The counters are still updated. For example, with two
        /// clients pending, the first completion leaves 1 and the second leaves 0, which raises
        /// Idle.
        /// </summary>
        protected void OnCommunicationCompleted(object sender, CommunicationCompletedEventArgs e)
        {
            var clt = sender as ICommunicationClient;
            clt.CommunicationCompleted -= OnCommunicationCompleted;
            clt.CommunicationProgress -= OnCommunicationProgress;

            int comleft;
            lock (_LockObject)
            {
                if (_Clients.Remove(clt))
                    comleft = _Clients.Count;
                else
                    comleft = -1;

                if (e.Status == CommunicationStatus.Failed)
                    WebRequestFails++;

                DownloadedBytes += e.DownloadedBytes;

                UpdateViewModels();
            }

            if ((comleft >= 0) && (clt.ShowProgress != ShowCommunicationProgress.Never))
                Visualize(clt, e.Status, clt.Action, 0, 0);

            // Once-only settings drop to Never after the first completion, so a reused client is
            // not visualized again.
            if ((clt.ShowProgress == ShowCommunicationProgress.OnceIndeterminate) || (clt.ShowProgress == ShowCommunicationProgress.Once))
                clt.ShowProgress = ShowCommunicationProgress.Never;

            if (comleft == 0)
                RaiseIdleEvent();
        }
        /// <summary>
        /// Forwards byte progress only for clients whose ShowProgress is not Never.
        /// </summary>
        protected void OnCommunicationProgress(object sender, CommunicationProgressEventArgs e)
        {
            var clt = sender as ICommunicationClient;
            if (clt.ShowProgress != ShowCommunicationProgress.Never)
                Visualize(clt, CommunicationStatus.Progress, clt.Action, e.BytesReceived, e.BytesTotal);
        }
        protected void RaiseIdleEvent()
        {
            Idle?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Zeroes the counters and leaves the tracked clients untouched.
        /// </summary>
        public void ResetStatistics()
        {
            WebRequests = 0;
            WebRequestFails = 0;
            DownloadedBytes = 0;
        }
        /// <summary>
        /// The completion handler is detached before each cancel, so cancelled clients are not
        /// removed one by one and Idle is not raised. Instead the list is cleared directly and the
        /// counters are zeroed.
        /// </summary>
        public void ResetState()
        {
            if (_Clients != null)
                lock (_LockObject)
                {
                    foreach (var cln in _Clients)
                    {
                        cln.CommunicationCompleted -= OnCommunicationCompleted;
                        cln.CancelCommunication();
                    }
                    _Clients.Clear();
                    WebRequests = 0;
                    WebRequestFails = 0;
                    DownloadedBytes = 0;
                }
        }

        protected List<ICommunicationClient> _Clients = new List<ICommunicationClient>();
        protected object _LockObject = new object();
        /// <summary>
        /// A single instance is shared by every client started through AddClient.
        /// </summary>
        protected HttpClient _httpClient = new HttpClient();
    }
}
