/*
 * Reads a radar database from a file picked through the Android content system and passes its text
 * to the shared download-completed event. The inherited Context must be set before reading, since
 * the file is opened through its ContentResolver. Binary formats are turned into text lines by
 * helpers in the base class.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content.Res;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RadarSources;

namespace SpeedtrapAlertAndroid.FileRadarSource
{
    public class FileSource : FileSourceBase
    {
        /// <summary>
        /// Defaults for a newly created source; the XElement constructor leaves restoring fields to
        /// the base classes.
        /// </summary>
        public FileSource() : base()
        {
            Id = Guid.NewGuid();
            CommClientType = CommunicationClientType.RadarSource;
            SourceType = RadarSourceType.FileStorage;
            DBFormat = RadarSourceFormat.DefinedBySourceType;
            DefaultRadarType = 1;
            ShowProgress = ShowCommunicationProgress.AlwaysIndeterminate;
        }

        public FileSource(XElement xElement) : base(xElement)
        {
        }

        protected async override Task ReadFileStream(HttpClient client)
        {
            string? result = null;
            string? error = null;
            StreamReader? reader = null;

            try
            {
                var uri = Android.Net.Uri.Parse(SourceUrl);
                // A persistable grant keeps access to the URI after the app restarts. If the URI
                // was not granted that way, an exception is thrown and its message becomes the
                // reported error.
                Context.ContentResolver.TakePersistableUriPermission(uri, Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.GrantWriteUriPermission);

                using var stream = Context.ContentResolver.OpenInputStream(uri);

                // TomTom OV2 and ExCam data are decoded on the thread pool; any other format is
                // read as plain text.
                if (DBFormat == RadarSourceFormat.TomtomOv2)
                    result = await Task.Run(() => BinaryOV2toString(stream));
                else if (DBFormat == RadarSourceFormat.ExCam)
                    result = await Task.Run(() => BinaryExCamToSTring(stream));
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
            }

            // A null result is reported as Failed even without an exception, as when the OV2
            // conversion rejects the data; the error message is then null.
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
    }
}
