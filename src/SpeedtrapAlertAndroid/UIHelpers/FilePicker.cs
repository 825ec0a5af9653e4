using Android.App;
using Android.Content;

using static Android.Provider.OpenableColumns;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>Helper for file IO</summary>
    public static class FilePicker
    {
        /// <summary>The state pick update code</summary>
        public const int FILE_UPDATE = 43;

        /// <summary>The new file pick code</summary>
        public const int FILE_NEW = 42;

        /// <summary>Prepares a file picker intent</summary>
        /// <param name="code">Result code to use</param>
        /// <param name="mimeType">MIME type of the picked file or */* for all files</param>
        /// <param name="activity">Activity to invoke the result on</param>
        public static void PerformFileSearch(int code, string mimeType, Activity activity)
        {
            // ActionOpenDocument returns a content URI that the app can read after the picker
            // closes.
            Intent intent = new Intent(Intent.ActionOpenDocument);
            // CategoryOpenable limits results to documents that can be opened as a stream.
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType(mimeType);
            // The result comes back in the activity's OnActivityResult with this code, e.g.
            // FILE_NEW (42) or FILE_UPDATE (43).
            activity.StartActivityForResult(intent, code);
        }

        /// <summary>Retrieves the internal file name and the URI name of a file</summary>
        /// <param name="data">Data retrieved from file selector intent result</param>
        public static (string displayName, string uri) GetFileProperties(Intent data, Context context)
        {
            // Assume error reading the name
            string displayName = default, uri = default;

            // Make sure there is something to work with
            var cursor = context.ContentResolver.Query(data.Data, null, null, null, null);
            // The finally block closes the cursor even if reading the column throws.
            try
            {
                // A null cursor or an empty result leaves displayName null.
                if ((cursor != null) && cursor.MoveToFirst())
                {
                    // GetColumnIndex returns -1 when the provider has no display name column, and
                    // reading that index fails.
                    displayName = cursor.GetString(cursor.GetColumnIndex(IDisplayName));
                }
            }
            finally
            {
                // The null-conditional guards the case where Query returned no cursor.
                cursor?.Close();
            }

            // Simplifiied name
            if (displayName != null)
            {
                // The URI is returned only when a name was read, so callers see both values or
                // both null.
                uri = data.DataString;
            }

            // Return results
            return (displayName, uri);
        }
    }
}
