/*
 * Shows a dialog while a zip archive opens in the background, then lists its entries and returns
 * the one the user picks. A TaskCompletionSource gathers the outcome from three places: the cancel
 * button and dismissal complete it with null, and a tap on an entry completes it with that entry.
 * If opening the archive fails or throws, the dialog is hidden and null is returned at once.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using BraveRia.Format;
using SpeedtrapAlertAndroid.FileRadarSource;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public static class ZipEntrySelector
    {
        public static async Task<ZipEntryViewModel> Select(Context context, int layoutId, ZipFileSource zipSource)
        {
            // Cancelled by the cancel button or by dismissal so the archive open can stop early;
            // set to null once disposed, which the handlers' null checks rely on.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            var task = new TaskCompletionSource<ZipEntryViewModel>();
            var view = LayoutInflater.From(context).Inflate(layoutId, null);
            var b = new AlertDialog.Builder(context)
                .SetTitle(context.Resources.GetString(Resource.String.zipfileopendialog_title))
                .SetView(view)
                .SetNegativeButton(context.Resources.GetString(Resource.String.button_cancel), (sender, e) =>
                {
                    tokenSource?.Cancel();
                    task.SetResult(null);
                });
            var dialog = b.Create();
            
            dialog.DismissEvent += (sender, e) => 
            {
                tokenSource?.Cancel();
                // The cancel button or an entry selection may already have set a result, and a
                // second SetResult would throw, so only a task that is still pending is completed
                // here.
                switch (task.Task.Status)
                {
                    case TaskStatus.RanToCompletion:
                    case TaskStatus.Faulted:
                    case TaskStatus.Canceled:
                        break;
                    default:
                        task.SetResult(null);
                        break;
                }              
            };
            
            dialog.Show();
            bool openZipResult;
            try
            {
                // Uses the application context rather than the dialog's; any exception counts as a
                // failed open.
                openZipResult = await zipSource.OpenZipArchiveAsync(App.Context, tokenSource.Token);
            }
            catch
            {
                openZipResult = false;
            }
            finally
            {
                // Disposed here, so later cancellations through the handlers find null and do
                // nothing.
                tokenSource.Dispose();
                tokenSource = null;
            }
            if (openZipResult)
            {
                // The resource string holds comma-separated size unit names for the formatter.
                var sizeFormatter = new FileSizeFormatter(context.GetString(Resource.String.zipfileopendialog_filesize_cat).Split(','));
                var adapter = new ZipEntryListAdapter(zipSource.ZipEntries
                                                              .Select<System.IO.Compression.ZipArchiveEntry, ZipEntryViewModel>(z =>
                                                                  new ZipEntryViewModel(z.FullName, z.Length)
                                                                  {
                                                                      SizeFormatted = string.Format(sizeFormatter, "{0}", z.Length)
                                                                  })
                                                              .ToArray(),
                                                      Resource.Layout.zipfileopendialog);
                adapter.ZipEntrySelection += (sender, e) =>
                {
                    // Hide keeps the dialog alive, so the dismiss handler does not run at this
                    // point.
                    dialog.Hide();
                    task.SetResult(e);
                };

                var mRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.zipDialog_recyclerView);
                mRecyclerView.SetLayoutManager(new LinearLayoutManager(view.Context));
                mRecyclerView.SetAdapter(adapter);
                mRecyclerView.Visibility = ViewStates.Visible;
                view.FindViewById<ProgressBar>(Resource.Id.zipDialog_progressbar).Visibility = ViewStates.Gone;
                // Waits until an entry is chosen, the cancel button is pressed or the dialog is
                // dismissed.
                return await task.Task;
            }
            else
            {
                // The dialog is hidden rather than dismissed, so the task stays pending and null
                // is returned directly.
                dialog.Hide();
                return null;
            }
        }
    }
}
