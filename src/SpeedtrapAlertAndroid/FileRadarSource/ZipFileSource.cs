/*
 * Reads a radar database from one entry of a ZIP archive picked through the Android content
 * system. OpenZipArchive opens the URI and keeps the input stream, the archive and a filtered
 * entry list in properties, which callers can inspect before choosing an entry. ReadFileStream
 * opens the archive if needed, finds the entry named by Path, converts it and reports the outcome
 * through the download-completed event. Every path after a successful open ends by calling Close,
 * which releases the entry list, archive and stream in that order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content.Res;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RadarSources;

namespace SpeedtrapAlertAndroid.FileRadarSource
{
    public class ZipFileSource : FileSourceBase, IDisposable
    {
        /// <summary>
        /// Stream, archive and entry list belong together: OpenZipArchive sets them and Close
        /// clears them together.
        /// </summary>
        public Stream? InputStream { get; protected set; } = null;
        public ZipArchive? Zip { get; protected set; } = null;
        public List<ZipArchiveEntry>? ZipEntries { get; protected set; } = null;

        protected bool IsDisposed = false;

        public ZipFileSource() : base()
        {
            Id = Guid.NewGuid();
            CommClientType = CommunicationClientType.RadarSource;
            SourceType = RadarSourceType.FileStorageZip;
            DBFormat = RadarSourceFormat.DefinedBySourceType;
            DefaultRadarType = 1;
            ShowProgress = ShowCommunicationProgress.AlwaysIndeterminate;
        }

        public ZipFileSource(XElement xElement) : base(xElement)
        {
            SourceType = RadarSourceType.FileStorageZip;
        }

        protected bool OpenZipArchive(Android.Content.Context context)
        {
            try
            {
                // Releases any archive opened earlier before opening a new one.
                Close();

                var uri = Android.Net.Uri.Parse(SourceUrl);
                context.ContentResolver.TakePersistableUriPermission(uri, Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.GrantWriteUriPermission);

                InputStream = context.ContentResolver.OpenInputStream(uri);
                Zip = new ZipArchive(InputStream);
                ZipEntries = new List<ZipArchiveEntry>(Zip.Entries);
                // Zero-length entries, such as directories, and entries with no name are left out
                // of the list.
                ZipEntries.RemoveAll(z => (z.Length == 0) || string.IsNullOrEmpty(z.FullName));

                return true;
            }
            catch
            {
                // On any failure the partly opened resources are released and false is returned.
                Close();
                return false;
            }
        }

        /// <summary>
        /// Runs the open on the thread pool; the token only stops the task if it is cancelled
        /// before the task starts.
        /// </summary>
        public Task<bool> OpenZipArchiveAsync(Android.Content.Context context, CancellationToken token)
        {
            return Task.Run(() => OpenZipArchive(context), token);
        }

        protected async override Task ReadFileStream(HttpClient client)
        {
            if (Zip == null)
            {
                // The archive is opened here, with the inherited Context, only when it is not
                // already open.
                var r = OpenZipArchive(Context);
                if (!r)
                {
                    RaiseDownloadCompletedEvent(
                        new WebClientOperationCompletedEventArgs
                        {
                            Cancelled = false,
                            ErrorMessage = "Failed to open archive.",
                            Result = null,
                            CompleteStatus = CommunicationStatus.Failed
                        }
                    );

                    return;
                }
            }

            // Entry names are compared with Path ignoring case.
            var file = ZipEntries.Find(z => string.Compare(z.FullName, Path, true) == 0);

            if (file == null)
            {
                RaiseDownloadCompletedEvent(
                    new WebClientOperationCompletedEventArgs
                    {
                        Cancelled = false,
                        ErrorMessage = "File not found.",
                        Result = null,
                        CompleteStatus = CommunicationStatus.Failed
                    }
                );

                Close();

                return;
            }

            string? result = null;
            string? error = null;
            StreamReader? reader = null;

            try
            {
                using var stream = file.Open();

                // Only OV2 entries get the binary conversion; every other format is read as text.
                if (DBFormat == RadarSourceFormat.TomtomOv2)
                    result = await Task.Run(() => BinaryOV2toString(stream));
                else
                {
                    reader = new StreamReader(stream);
                    result = await reader.ReadToEndAsync();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                result = null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                // The archive is closed whether the read succeeded or not, so a later read opens
                // it again.
                Close();
            }

            RaiseDownloadCompletedEvent(
                new WebClientOperationCompletedEventArgs
                {
                    Cancelled = false,
                    ErrorMessage = (result == null) ? error : null,
                    Result = result,
                    CompleteStatus = (result == null) ? CommunicationStatus.Failed : CommunicationStatus.Success
                }
            );
        }

        public void Close()
        {
            if (ZipEntries != null)
            {
                ZipEntries.Clear();
                ZipEntries = null;
            }

            if (Zip != null)
            {
                Zip.Dispose();
                Zip = null;
            }

            if (InputStream != null)
            {
                InputStream.Close();
                InputStream = null;
            }
        }

        ~ZipFileSource()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs at most once; later calls only keep IsDisposed set.
        /// </summary>
        protected virtual void Dispose(bool beingDisposed)
        {
            if (!IsDisposed)
            {
                Close();
            }

            IsDisposed = true;
        }
    }
}
