/*
 * Fetches a list of road-network files from the server with one HTTP GET and shows them in a
 * dialog, reporting the outcome through the communication-client events. CreateDialog builds the
 * dialog once, putting a view model over the internal manager behind a list adapter.
 * StartCommunication downloads the list text, passes it to the manager, then posts a list refresh
 * to the view's thread and hides the spinner. Picking an item hides the dialog and calls the
 * handler given to CreateDialog. One cancellation source lives for the length of a single download
 * and is shared with CancelCommunication; closing the dialog while no item is loaded cancels the
 * download.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using System;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using System.Collections.Generic;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.ViewModel;
using AndroidX.AppCompat.App;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using SpeedtrapAlertAndroid.RoadNetwork;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RoadNetworkPicker : ICommunicationClient
    {
        public const string MOB_AUTH_HEADER = "Mobile-Auth-Token";
        /// <summary>
        /// Both URLs are built once, from the api host string resource, when the class is first
        /// used; the mirror differs only by its region query.
        /// </summary>
        public static readonly string URL_ROADNETWORK_LIST = $"https://{Application.Context.GetString(Resource.String.api_host)}/v1/rn/list";
        public static readonly string URL_ROADNETWORK_LIST_RU_MIRROR = $"https://{Application.Context.GetString(Resource.String.api_host)}/v1/rn/list?region=ru";

        protected EventHandler<Guid> OnItemClick;
        protected Context _Context;
        protected RecyclerView _Recycler;
        protected ProgressBar _Progress;

        protected RoadNetworkFileListAdapter _Adapter;
        protected AlertDialog _Dialog;
        protected RoadNetworkManagerViewModel _ViewModel;
        protected CancellationTokenSource cancellationToken;

        protected bool _UseRuMirror;
        /// <summary>
        /// Chosen per request from the flag the constructor stores.
        /// </summary>
        private string Url { get => _UseRuMirror ? URL_ROADNETWORK_LIST_RU_MIRROR : URL_ROADNETWORK_LIST; }

        public event EventHandler<CommunicationCompletedEventArgs> CommunicationCompleted;
        public event EventHandler<CommunicationProgressEventArgs> CommunicationProgress;

        public Guid Id { get; set; } = Guid.NewGuid();

        public ShowCommunicationProgress ShowProgress { get; set; }
        public bool CancelFromProgress { get; set; }
        public WebClientAction Action { get; set; }
        public CommunicationClientType CommClientType { get; set; } = CommunicationClientType.RoadNetworkFileList;

        /// <summary>
        /// The manager's file list, or null if the manager has been set to null.
        /// </summary>
        public List<RoadNetworkFile> AvailableRoadNetworks { get => _Manager?.Files; }

        /// <summary>
        /// Filled by the download and read by the dialog's view model through its DataContext.
        /// </summary>
        protected RoadNetworkManager<RoadNetworkFile> _Manager = new RoadNetworkManager<RoadNetworkFile>();
        public RoadNetworkPicker(bool useRuMirror)
        {
            _UseRuMirror = useRuMirror;
        }

        public AlertDialog CreateDialog(Context context, int viewId, int listId, string title, string closeButtonText, EventHandler<Guid> onItemClick)
        {
            // Only the first call builds anything; later calls return that dialog and ignore their
            // new arguments.
            if (_Dialog == null)
            {
                _ViewModel = new RoadNetworkManagerViewModel() { DisplayFormat = RoadNetworkFileDisplayFormat.Both, DataContext = _Manager };
                OnItemClick = onItemClick;
                _Context = context;

                View view = LayoutInflater.From(context).Inflate(viewId, null);
                var builder = new AlertDialog.Builder(context).SetTitle(title).SetView(view).SetNegativeButton(closeButtonText, OnDialogCancel);
                _Recycler = view.FindViewById<RecyclerView>(listId);
                _Recycler.SetLayoutManager(new LinearLayoutManager(view.Context));
                // No item or list change handlers: the download redraws the list once the
                // manager has loaded it.
                _Adapter = new RoadNetworkFileListAdapter(Resource.Layout.SelectRoadNetworkListItem, _ViewModel, null, null);
                _Adapter.ItemClick += OnClick;
                _Recycler.SetAdapter(_Adapter);
                _Progress = view.FindViewById<ProgressBar>(Resource.Id.SelectRoadNetworkProgress);
                // The spinner is hidden here if items already exist, otherwise once they are
                // loaded.
                if (_ViewModel.ItemsCount != 0)
                {
                    _Progress.Visibility = ViewStates.Gone;
                }
                _Dialog = builder.Create();
            }

            return _Dialog;
        }
        public void Show()
        {
            _Dialog?.Show();
        }

        public void StartCommunication(HttpClient client, UserAgentFactory userAgentFactory, string apiKey)
        {
            // The returned task is not awaited, so this returns while the request runs and the
            // result comes only through CommunicationCompleted.
            StartDownload(client, userAgentFactory, apiKey);
        }

        public bool CancelCommunication()
        {
            // A local copy is taken because DisposeCancellationToken may clear the field at any
            // moment; an exception from Cancel, such as on a disposed source, is ignored, and the
            // method returns true in every case.
            var token = cancellationToken;
            if (token != null)
            {
                try 
                {
                    token.Cancel();
                }
                catch { }
            }
            return true;
        }

        public string ProgressText(CommunicationStatus status)
        {
            // Null means this client supplies no progress text of its own.
            return null;
        }

        protected async Task StartDownload(HttpClient client, UserAgentFactory userAgentFactory, string apiKey)
        {
            using var request = new HttpRequestMessage()
            {
                Method = System.Net.Http.HttpMethod.Get,
                RequestUri = new Uri(Url)
            };

            request.Headers.UserAgent.ParseAdd(userAgentFactory.Create(false));
            request.Headers.Add(MOB_AUTH_HEADER, apiKey);

            // A fresh source for each download, which CancelCommunication can reach through the
            // field.
            cancellationToken = new CancellationTokenSource();
            string text;
            CommunicationStatus status;
            try
            {
                using var response = await client.SendAsync(request, cancellationToken.Token);
                if (response.IsSuccessStatusCode)
                {
                    text = await response.Content.ReadAsStringAsync(cancellationToken.Token);
                    status = CommunicationStatus.Success;
                }
                else
                {
                    text = null;
                    status = CommunicationStatus.Failed;
                }
            }
            catch (TaskCanceledException)
            {
                RaiseCommunicationCompletedEvent(CommunicationStatus.Cancelled, 0);
                return;
            }
            catch
            {
                // The finally block has not run yet, so the field still holds the source and its
                // cancel flag decides between Cancelled and Failed.
                RaiseCommunicationCompletedEvent(cancellationToken.IsCancellationRequested ? CommunicationStatus.Cancelled : CommunicationStatus.Failed, 0);
                return;
            }
            finally
            {
                // Runs on every path, so each download's source is disposed and the field cleared
                // before any completion event is raised.
                DisposeCancellationToken();
            }

            // A failed request leaves the manager's list as it was.
            if (status == CommunicationStatus.Success)
            {
                _Manager.LoadRoadNetworksList(text);
                // Post runs the refresh on the UI thread; the null checks skip it when no dialog
                // has been created.
                _Recycler?.Post(() =>
                {
                    _Adapter?.NotifyDataSetChanged();
                    if (_Progress != null)
                    {
                        _Progress.Visibility = ViewStates.Gone;
                    }
                });
            }

            // The reported size is the UTF-8 byte count of the list text, e.g. 3 for "abc";
            // failures report 0.
            RaiseCommunicationCompletedEvent(status, status == CommunicationStatus.Success ? Encoding.UTF8.GetByteCount(text) : 0);
        }

        protected void DisposeCancellationToken()
        {
            // Exchange takes the source and clears the field in one atomic step, so only one
            // caller can dispose a given source.
            Interlocked.Exchange(ref cancellationToken, null)?.Dispose();
        }

        protected void OnDialogCancel(object sender, DialogClickEventArgs e)
        {
            // Only while the list is still empty; once items exist the download has finished and
            // there is nothing to cancel.
            if (_ViewModel.ItemsCount == 0)
            {
                CancelCommunication();
            }
        }

        protected void OnClick(object sender, Guid e)
        {
            // Hide keeps the dialog, so Show can bring it back later.
            _Dialog.Hide();
            OnItemClick?.Invoke(this, e);
        }

        protected void RaiseCommunicationCompletedEvent(CommunicationStatus status, int size)
        {
            CommunicationCompleted?.Invoke(this, new CommunicationCompletedEventArgs() { Status = status, DownloadedBytes = size });
        }
    }
}
