/*
 * Shared base for radar sources that read local files instead of downloading them.
 * GetSourceContent starts the derived class's ReadFileStream without awaiting it, and the derived
 * class reports its outcome through RaiseDownloadCompletedEvent. CompleteCommunication then posts
 * the completion event through Handler. Two static converters turn TomTom OV2 binary data and
 * XZ-compressed ExCam data into text, and SetFormatFromName picks the format from a file
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RadarSources;

namespace SpeedtrapAlertAndroid.FileRadarSource
{
    public abstract class FileSourceBase : RadarSource
    {
        /// <summary>
        /// Android context that derived classes use to open content URIs; it must be assigned
        /// before reading.
        /// </summary>
        public Android.Content.Context Context { get; set; } = null;
        public Android.OS.Handler? Handler { get; set; } = null;

        public FileSourceBase() { }

        public FileSourceBase(System.Xml.Linq.XElement xElement) : base(xElement)
        {
            SourceType = BraveRia.SpeedtrapAlert.RadarSourceType.FileStorage;
        }

        public override bool CancelCommunication() => true;

        /// <summary>
        /// The completion event is raised on the Handler's thread. The Handler is then cleared, so
        /// a later call raises no event until a new Handler is assigned; with no Handler, no
        /// completion event is raised.
        /// </summary>
        public override void CompleteCommunication(CommunicationStatus status, long size)
        {
            UpdateStats();
            UpdateCommunicationState(false);
            Handler?.Post(() => RaiseCommunicationCompletedEvent(status, size));
            Handler = null;
        }

        /// <summary>
        /// Produces one line per point, "longitude,latitude" optionally followed by ,"name", or
        /// returns null when the data is shorter than 5 bytes or the header is rejected. The whole
        /// stream is buffered first so that its length can bound every read.
        /// </summary>
        protected static string? BinaryOV2toString(Stream stream)
        {
            using var bufferStream = new MemoryStream();
            stream.CopyTo(bufferStream);

            int dataCount = (int)bufferStream.Length;
            if (dataCount < 5) return null;

            bufferStream.Seek(0, SeekOrigin.Begin);

            using var BinaryReader = new BinaryReader(bufferStream, Encoding.UTF8);

            char[]? charValue = null;
            int chCount;
            int intLongValue;
            int intLatValue;
            double dblLongValue;
            double dblLatValue;
            int next;
            byte tag;
            var sb = new StringBuilder();
            var numberFormatInfo = new NumberFormatInfo();

            tag = BinaryReader.ReadByte();
            // A leading type 1 record is accepted only if its length equals the whole data and is
            // at least 21 bytes. Its four integers are read past and its 21 bytes dropped from the
            // count. A leading 0, 2 or 3 restarts at position 0, and any larger tag rejects the
            // data.
            if (tag == 1)
            {
                next = BinaryReader.ReadInt32();
                if (next != dataCount || dataCount < 21) return null;
                intLongValue = BinaryReader.ReadInt32();
                intLatValue = BinaryReader.ReadInt32();
                intLongValue = BinaryReader.ReadInt32();
                intLatValue = BinaryReader.ReadInt32();
                dataCount -= 21;
            }
            else if (tag < 4)
            {
                bufferStream.Position = 0;
            }
            else
            {
                return null;
            }

            while (dataCount > 0)
            {
                tag = BinaryReader.ReadByte();
                dataCount--;

                // Type 0 records are skipped by their length minus the 5-byte tag and length
                // header. A negative remainder ends parsing, while a zero remainder or a length
                // past the data skips nothing.
                if ((tag == 0) && (dataCount >= 4))
                {
                    next = BinaryReader.ReadInt32() - 5;
                    dataCount -= 4;

                    if ((next > 0) && (next <= dataCount))
                    {
                        bufferStream.Position += next;
                        dataCount -= next;
                    }
                    else if (next < 0)
                    {
                        break;
                    }

                    continue;
                }

                // Type 1 records are skipped as their fixed 20 bytes after the tag.
                if ((tag == 1) && (dataCount >= 20))
                {
                    bufferStream.Position += 20;
                    dataCount -= 20;
                    continue;
                }


                // Anything other than a type 2 or 3 point record, or fewer than 16 bytes left,
                // ends parsing and keeps the lines built so far.
                if ((tag != 2 && tag != 3) || dataCount < 16)
                {
                    break;
                }
                
                // The record length minus 13 (tag, length, longitude, latitude) is the name size
                // including its terminating byte.
                next = BinaryReader.ReadInt32() - 13;
                intLongValue = BinaryReader.ReadInt32();
                intLatValue = BinaryReader.ReadInt32();

                dataCount -= 12;

                if ((next > 0) && (next <= dataCount))
                {
                    try
                    {
                        if (next > 1)
                        {
                            // Each name byte maps directly to the char with the same code, without
                            // UTF-8 decoding.
                            var buffer = BinaryReader.ReadBytes(next - 1);
                            chCount = buffer.Length;
                            charValue = new char[chCount];
                            for (int i = 0; i < chCount; i++)
                            {
                                charValue[i] = (char)buffer[i];
                            }
                        }
                        else
                        {
                            charValue = null;
                        }
                    }
                    catch
                    {
                        charValue = null;
                    }

                    // Consumes the terminating byte that was left out of the name buffer.
                    BinaryReader.ReadByte();
                    dataCount -= next;
                }
                else if (next < 0)
                {
                    break;
                }

                // Coordinates are stored in hundred-thousandths of a degree, so 1234567 becomes
                // 12.34567. Points outside ±180 longitude or ±90 latitude are dropped; their bytes
                // have already been consumed.
                if (Math.Abs(dblLongValue = intLongValue / 100000.0) > 180.0) continue;
                if (Math.Abs(dblLatValue = intLatValue / 100000.0) > 90.0) continue;

                // A new NumberFormatInfo is culture-invariant, so decimals always use '.' and
                // never clash with the comma separator.
                sb.Append(dblLongValue.ToString(numberFormatInfo)).Append(",").Append(dblLatValue.ToString(numberFormatInfo));

                if (charValue != null)
                {
                    // Type 3 names end at the first NUL character; type 2 names use the full
                    // buffer.
                    if (tag == 3)
                    {
                        chCount = Array.IndexOf(charValue, '\0');
                    }
                    else
                    {
                        chCount = -1;
                    }

                    if (chCount < 0)
                        chCount = charValue.Length;

                    for (int i = 0; i < chCount; i++)
                    {
                        // Double quotes become a double-prime sign and backslashes become a slash,
                        // so the name cannot break the surrounding quotes.
                        switch (charValue[i])
                        {
                            case '"':
                                charValue[i] = '″';
                                continue;
                            case '\\':
                                charValue[i] = '/';
                                continue;
                        }
                    }

                    sb.Append(",\"").Append(charValue, 0, chCount).Append('"');
                }

                sb.AppendLine();

            }

            return sb.ToString();
        }

        /// <summary>
        /// Decompresses the XZ stream into memory and decodes it as UTF-8; any decompression error
        /// returns null.
        /// </summary>
        protected static string? BinaryExCamToSTring(Stream stream)
        {
            using var MemoryStreamOut = new MemoryStream();

            try
            {
                using (var xzStream = new SharpCompress.Compressors.Xz.XZStream(stream))
                {
                    xzStream.CopyTo(MemoryStreamOut);
                }
            }
            catch
            {
                return null;
            }

            MemoryStreamOut.Seek(0, SeekOrigin.Begin);

            // GetBuffer may be longer than the data, so the stream length limits decoding to the
            // bytes actually written.
            return Encoding.UTF8.GetString(MemoryStreamOut.GetBuffer(), 0, (int)MemoryStreamOut.Length);
        }

        /// <summary>
        /// Resets statistics and marks communication as running before the read starts; the result
        /// arrives later through the download-completed event.
        /// </summary>
        protected override void GetSourceContent(
            HttpClient client, 
            UserAgentFactory userAgentFactory, 
            string? apiKey
        )
        {
            UpdateStats(0,0);
            UpdateCommunicationState(true);

            _ = ReadFileStream(client);
        }

        protected abstract Task ReadFileStream(HttpClient client);

        /// <summary>
        /// The extension from the last dot is lowercased, so "cams.OV2" gives TomtomOv2. A name
        /// with no dot or an unknown extension sets Igo8. The chosen format is also stored in
        /// DBFormat.
        /// </summary>
        public RadarSourceFormat SetFormatFromName(string name)
        {
            var i = name.LastIndexOf('.');
            var ext = (i >= 0) ? name.Substring(i).ToLower() : null;

            switch (ext)
            {
                case ".ov2":
                    DBFormat = RadarSourceFormat.TomtomOv2;
                    break;
                case ".csv":
                    DBFormat = RadarSourceFormat.GarminCSV;
                    break;
                case ".gpx":
                    DBFormat = RadarSourceFormat.Gpx;
                    break;
                case ".kml":
                    DBFormat = RadarSourceFormat.Kml;
                    break;
                case ".excam":
                    DBFormat = RadarSourceFormat.ExCam;
                    break;
                default:
                    DBFormat = RadarSourceFormat.Igo8;
                    break;
            }

            return DBFormat;
        }
    }
}
