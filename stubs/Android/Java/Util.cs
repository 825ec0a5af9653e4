// Stand-in for the Android platform: the Java.Util, Java.Util.Zip and Java.IO types the app calls (a list
// handed to the map, the device locale, and unzipping with Java's stream contract: Read gives -1 at the end
// of each entry).
using System.Collections;
using System.Globalization;
using System.IO.Compression;

namespace Java.Lang
{
    public interface IIterable : Android.Runtime.IJavaObject, IEnumerable
    {
    }
}

namespace Java.Util
{
    public class ArrayList : Lang.Object, Lang.IIterable
    {
        private readonly List<Lang.Object> _Items;

        public ArrayList()
        {
            _Items = new List<Lang.Object>();
        }

        public ArrayList(int capacity)
        {
            _Items = new List<Lang.Object>(capacity);
        }

        public bool Add(Lang.Object item)
        {
            _Items.Add(item);
            return true;
        }

        public IEnumerator GetEnumerator() => _Items.GetEnumerator();
    }

    /// <summary>A language and country.</summary>
    public sealed class Locale : Lang.Object
    {
        public Locale(string language, string country = "")
        {
            Language = (language ?? string.Empty).ToLowerInvariant();
            Country = (country ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>The current culture's language and country (a device always has both: en-US stands for the invariant culture).</summary>
        public static Locale Default
        {
            get
            {
                var culture = CultureInfo.CurrentCulture;
                if (culture.Equals(CultureInfo.InvariantCulture))
                {
                    return new Locale("en", "US");
                }

                var region = culture.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(culture.Name) : culture;
                var dash = region.Name.IndexOf('-');
                return new Locale(culture.TwoLetterISOLanguageName, dash > 0 ? region.Name.Substring(dash + 1) : string.Empty);
            }
        }

        public string Language { get; }

        public string Country { get; }

        /// <summary>The name shown to the user, such as "English (United States)".</summary>
        public string DisplayName
        {
            get
            {
                try
                {
                    return new CultureInfo(Country.Length > 0 ? Language + "-" + Country : Language).EnglishName;
                }
                catch (CultureNotFoundException)
                {
                    return Country.Length > 0 ? Language + " (" + Country + ")" : Language;
                }
            }
        }

        public override string ToString() => Country.Length > 0 ? Language + "_" + Country : Language;
    }
}

namespace Java.IO
{
    public abstract class InputStream : Lang.Object, IDisposable
    {
        /// <summary>Reads up to the buffer's length; -1 at the end of the stream.</summary>
        public abstract int Read(byte[] buffer);

        public virtual void Close()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }

            base.Dispose(disposing);
        }
    }
}

namespace Java.Util.Zip
{
    public class ZipEntry : Lang.Object
    {
        public ZipEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public long Size { get; internal set; } = -1;

        public bool IsDirectory => Name.EndsWith('/');

        public override string ToString() => Name;
    }

    /// <summary>Reads a zip archive entry by entry from a stream: NextEntry moves on, Read gives the entry's bytes.</summary>
    public class ZipInputStream : IO.InputStream
    {
        private readonly ZipArchive _Archive;
        private readonly IEnumerator<ZipArchiveEntry> _Entries;
        private Stream _Current;

        public ZipInputStream(Stream stream)
        {
            _Archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            _Entries = _Archive.Entries.ToList().GetEnumerator();
        }

        /// <summary>Opens the next entry; null after the last one.</summary>
        public ZipEntry NextEntry
        {
            get
            {
                CloseEntry();
                if (!_Entries.MoveNext())
                {
                    return null;
                }

                var entry = _Entries.Current;
                _Current = entry.FullName.EndsWith('/') ? Stream.Null : entry.Open();
                return new ZipEntry(entry.FullName) { Size = entry.Length };
            }
        }

        public override int Read(byte[] buffer)
        {
            if (_Current == null || buffer.Length == 0)
            {
                return _Current == null ? -1 : 0;
            }

            var read = _Current.Read(buffer, 0, buffer.Length);
            return read == 0 ? -1 : read;
        }

        public void CloseEntry()
        {
            _Current?.Dispose();
            _Current = null;
        }

        public override void Close()
        {
            CloseEntry();
            _Archive.Dispose();
        }
    }
}
