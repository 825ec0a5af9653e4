// Stand-in for the Android platform: URIs and the content resolver. A document the user picks is a
// content URI naming a file of this machine; opening it opens that file. The connectivity service
// reports the network the host says the phone is on (Platform.NetworkTransport).
using Android.Content;
using Android.Database;

namespace Android.Net
{
    /// <summary>
    /// Resolves content and file URIs to paths on this machine by slicing strings. The content
    /// resolver then opens such a file or describes it in a one-row cursor. The connectivity
    /// classes build a new Network from Platform.NetworkTransport on each read.
    /// </summary>
    public abstract class Uri : Java.Lang.Object, OS.IParcelable
    {
        public abstract string Scheme { get; }

        public abstract string Host { get; }

        public abstract string Path { get; }

        public abstract string LastPathSegment { get; }

        public static Uri Parse(string uriString) => new StringUri(uriString);

        /// <summary>The content URI under which the document picker hands out a file of this machine.</summary>
        public static Uri FromDocumentFile(string path) => Parse(StringUri.DocumentsPrefix + System.Uri.EscapeDataString(System.IO.Path.GetFullPath(path)));

        private sealed class StringUri : Uri
        {
            internal const string DocumentsPrefix = "content://com.android.externalstorage.documents/document/";

            private readonly string _Text;

            public StringUri(string text)
            {
                _Text = text;
            }

            public override string Scheme
            {
                get
                {
                    var colon = _Text.IndexOf(':');
                    return colon > 0 ? _Text.Substring(0, colon) : null;
                }
            }

            public override string Host
            {
                get
                {
                    var start = _Text.IndexOf("://", StringComparison.Ordinal);
                    if (start < 0)
                    {
                        return null;
                    }

                    start += 3;
                    var end = _Text.IndexOfAny(new[] { '/', '?', '#' }, start);
                    // The host keeps any user info or port, unlike Android's getHost.
                    return end < 0 ? _Text.Substring(start) : _Text.Substring(start, end - start);
                }
            }

            public override string Path
            {
                get
                {
                    var start = _Text.IndexOf("://", StringComparison.Ordinal);
                    // A URI without "//" yields the text after its colon as its path, whereas
                    // Android gives null for such opaque URIs.
                    var rest = start < 0 ? _Text.Substring(_Text.IndexOf(':') + 1) : _Text.Substring(start + 3 + (Host?.Length ?? 0));
                    var end = rest.IndexOfAny(new[] { '?', '#' });
                    return System.Uri.UnescapeDataString(end < 0 ? rest : rest.Substring(0, end));
                }
            }

            public override string LastPathSegment => Path?.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            /// <summary>The file of this machine the URI names, if it names one.</summary>
            internal string LocalFile => _Text.StartsWith(DocumentsPrefix, StringComparison.Ordinal)
                ? System.Uri.UnescapeDataString(_Text.Substring(DocumentsPrefix.Length))
                : Scheme == "file" ? Path : null;

            public override string ToString() => _Text;
        }

        internal string LocalFilePath => (this as StringUri)?.LocalFile;
    }
}

namespace Android.Content
{
    public class ContentResolver : Java.Lang.Object
    {
        internal static ContentResolver Instance { get; } = new ContentResolver();

        public Stream OpenInputStream(Net.Uri uri)
        {
            var path = uri.LocalFilePath ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            return File.OpenRead(path);
        }

        /// <summary>
        /// This is empty here; Android throws SecurityException when no persistable grant was
        /// given.
        /// </summary>
        public void TakePersistableUriPermission(Net.Uri uri, ActivityFlags modeFlags)
        {
        }

        /// <summary>The display name (_display_name) and size (_size) of a picked document.</summary>
        public ICursor Query(Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            // Projection, selection and sort order are ignored here; every answer has the same two
            // columns.
            var path = uri.LocalFilePath;
            if (path == null || !File.Exists(path))
            {
                return null;
            }

            return new RowCursor(new[] { Provider.OpenableColumns.IDisplayName, "_size" }, new[] { System.IO.Path.GetFileName(path), new FileInfo(path).Length.ToString() });
        }

        private sealed class RowCursor : Java.Lang.Object, ICursor
        {
            private readonly string[] _Columns;
            private readonly string[] _Row;
            private bool _OnRow;

            public RowCursor(string[] columns, string[] row)
            {
                _Columns = columns;
                _Row = row;
            }

            public bool MoveToFirst() => _OnRow = true;

            public int GetColumnIndex(string columnName) => Array.IndexOf(_Columns, columnName);

            public string GetString(int columnIndex) => _OnRow ? _Row[columnIndex] : throw new IndexOutOfRangeException("cursor before first row");

            public void Close()
            {
                _OnRow = false;
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : Runtime.IJavaObject
    {
        bool MoveToFirst();

        int GetColumnIndex(string columnName);

        string GetString(int columnIndex);

        void Close();
    }
}

namespace Android.Net
{
    public enum TransportType
    {
        Cellular = 0,
        Wifi = 1,
    }

    public sealed class Network : Java.Lang.Object
    {
        internal Network(TransportType transport) => Transport = transport;

        internal TransportType Transport { get; }
    }

    public sealed class NetworkCapabilities : Java.Lang.Object
    {
        private readonly TransportType _Transport;

        internal NetworkCapabilities(TransportType transport) => _Transport = transport;

        public bool HasTransport(TransportType transportType) => transportType == _Transport;
    }

    /// <summary>The connectivity service: the active network, if the phone is on one.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public Network ActiveNetwork => Android.StandIn.Platform.NetworkTransport is TransportType transport ? new Network(transport) : null;

        public NetworkCapabilities GetNetworkCapabilities(Network network) => network != null ? new NetworkCapabilities(network.Transport) : null;
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        /// <summary>The network the phone is on (Wi-Fi unless the host says otherwise), null for none.</summary>
        public static Net.TransportType? NetworkTransport { get; set; } = Net.TransportType.Wifi;
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string IDisplayName = "_display_name";
    }

    public static class Settings
    {
        /// <summary>The system screen where the user lets an app draw over other apps.</summary>
        public const string ActionManageOverlayPermission = "android.settings.action.MANAGE_OVERLAY_PERMISSION";
    }
}

namespace Java.IO
{
    public class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}
