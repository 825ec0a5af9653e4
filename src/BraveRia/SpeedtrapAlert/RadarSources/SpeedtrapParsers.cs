/*
 * Parse picks a reader by format: iGO lines through Igo8Parser, comma-separated lines, GPX or KML
 * elements of an XML document, or the features of GeoJSON. Each reader returns the speedtraps it
 * could read and counts each unreadable record in skipped. XML or JSON text that fails to parse as
 * a whole, or GeoJSON with no features array, counts as one skipped record. CSV, GPX and KML
 * positions are checked and given a new id by TryCreate, and their names and limits are set by
 * SetName, while GeoJSON features are checked in ReadFeature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.Text;
using BraveRia.Text.Igo8;

namespace BraveRia.SpeedtrapAlert.RadarSources
{
    /// <summary>
    /// Turns the text of a database into speedtraps. A record that can't be read (bad or missing
    /// coordinates, too many columns) is skipped and counted in skipped; comments and blank lines
    /// are not records. A speedtrap type or speed limit the format does not give stays 0, for the
    /// source's defaults.
    /// </summary>
    public static class SpeedtrapParsers
    {
        /// <summary>
        /// "@50" in a name or description gives the speed limit.
        /// </summary>
        static readonly Regex LimitInName = new Regex(@"@\s*(\d+)");
        /// <summary>
        /// Used to tell a header line, which has no digit, from a malformed record.
        /// </summary>
        static readonly char[] Digits = "0123456789".ToCharArray();

        public static List<Speedtrap> Parse(RadarSourceFormat format, string text, out int skipped)
        {
            switch (format)
            {
                case RadarSourceFormat.GarminCSV:
                case RadarSourceFormat.TomtomOv2:
                    return ParseCsv(text, out skipped);
                case RadarSourceFormat.Gpx:
                    return ParseXml(text, "wpt", ReadGpxPoint, out skipped);
                case RadarSourceFormat.Kml:
                    return ParseXml(text, "Placemark", ReadKmlPoint, out skipped);
                case RadarSourceFormat.GeoJson:
                    return ParseGeoJson(text, out skipped);
                default:
                    // Igo8, Navitel and the text of ExCam are iGO lines.
                    return ParseIgo8(text, out skipped);
            }
        }

        /// <summary>
        /// [id,]lon,lat,type,speed,dirtype,direction[,#description] lines.
        /// </summary>
        static List<Speedtrap> ParseIgo8(string text, out int skipped)
        {
            var speedtraps = new List<Speedtrap>();
            var parser = new Igo8Parser { Text = text };
            skipped = 0;

            // start is set to the previous result before each call, so inside the body start is
            // where the record just read begins and next is where the following one begins. The
            // loop ends when ParseNext returns a negative value.
            int start = 0;
            for (int next = parser.ParseNext(start); next >= 0; next = parser.ParseNext(start = next))
            {
                if (parser.Error == 0)
                {
                    speedtraps.Add(new Speedtrap
                    {
                        Id = parser.Id,
                        Longitude = parser.Longitude,
                        Latitude = parser.Latitude,
                        SpeedtrapType = parser.CamType,
                        SpeedLimit = parser.SpeedLimit,
                        DirType = parser.DirectionType,
                        Direction = parser.Direction,
                        Description = parser.ExtraData
                    });
                }
                else
                {
                    // Neither a comment line nor a first line without digits (the column header)
                    // is a malformed record.
                    int pos = text.SkipBlanks(start, true);
                    // Example: if the text opens with "X,Y,TYPE,SPEED" the first record fails, but
                    // start is 0 and no digit lies between pos and next, so skipped stays 0 and
                    // the database is not rejected for its header.
                    if (!parser.Comments.Any(c => string.CompareOrdinal(text, pos, c, 0, c.Length) == 0) &&
                        !(start == 0 && text.IndexOfAny(Digits, pos, next - pos) < 0))
                        skipped++;
                }
            }

            return speedtraps;
        }

        /// <summary>
        /// lon,lat,"name"[,"comment"] lines of Garmin CSV and of converted OV2.
        /// </summary>
        static List<Speedtrap> ParseCsv(string text, out int skipped)
        {
            var speedtraps = new List<Speedtrap>();
            skipped = 0;

            // TrimEntries removes the '\r' of CRLF line ends and RemoveEmptyEntries drops blank
            // and whitespace-only lines, so neither counts as skipped.
            foreach (var line in text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines that start with "//" or ";" are comments and are not counted.
                if (line.StartsWith("//") || line.StartsWith(';'))
                    continue;

                // A limit of 3 parts keeps any commas of the name in the third column. The columns
                // are longitude then latitude, while TryCreate takes latitude first.
                var columns = line.Split(',', 3);
                if (columns.Length < 2 || !TryCreate(columns[1], columns[0], out var speedtrap))
                {
                    skipped++;
                    continue;
                }

                if (columns.Length > 2)
                {
                    var name = columns[2].TrimStart();
                    // A quoted name runs to its closing quote; when TextBefore finds none, only
                    // trailing quotes are cut. An unquoted name runs to the next comma. Example:
                    // -0.1,51.5,"A40 @40","note" gives longitude -0.1, latitude 51.5, description
                    // "A40 @40" and limit 40.
                    name = name.StartsWith('"') ? name[1..].TextBefore('"') ?? name[1..].TrimEnd('"') : name.TextBefore(',') ?? name;
                    SetName(speedtrap, name);
                }
                speedtraps.Add(speedtrap);
            }

            return speedtraps;
        }

        static List<Speedtrap> ParseXml(string text, string element, Func<XElement, Speedtrap> read, out int skipped)
        {
            var speedtraps = new List<Speedtrap>();
            skipped = 0;

            XDocument doc;
            try
            {
                doc = XDocument.Parse(text);
            }
            catch (System.Xml.XmlException)
            {
                // The whole document is unreadable, so it counts as one malformed record and the
                // caller sees a failed format.
                skipped = 1;
                return speedtraps;
            }

            // Matching on the local name finds elements under a default namespace, and Descendants
            // also reaches placemarks nested in folders.
            foreach (var item in doc.Descendants().Where(x => x.Name.LocalName == element))
            {
                var speedtrap = read(item);
                if (speedtrap != null)
                    speedtraps.Add(speedtrap);
                else
                    skipped++;
            }

            return speedtraps;
        }

        /// <summary>
        /// GPX waypoint: lat and lon attributes, name and desc.
        /// </summary>
        static Speedtrap ReadGpxPoint(XElement wpt)
        {
            if (!TryCreate((string)wpt.Attribute("lat"), (string)wpt.Attribute("lon"), out var speedtrap))
                return null;

            SetName(speedtrap, (string)Child(wpt, "name"), (string)Child(wpt, "desc"));
            return speedtrap;
        }

        /// <summary>
        /// KML placemark with a Point of "lon,lat[,alt]" coordinates, name and description.
        /// </summary>
        static Speedtrap ReadKmlPoint(XElement placemark)
        {
            // Child returns null for a null parent, so a placemark without Point or coordinates
            // ends with null here and is skipped. The altitude, if any, is ignored.
            var coordinates = ((string)Child(Child(placemark, "Point"), "coordinates"))?.Trim().Split(',');
            if (coordinates == null || coordinates.Length < 2 || !TryCreate(coordinates[1], coordinates[0], out var speedtrap))
                return null;

            SetName(speedtrap, (string)Child(placemark, "name"), (string)Child(placemark, "description"));
            return speedtrap;
        }

        /// <summary>
        /// Names are compared without their namespace. Only direct children are searched, and only
        /// the first match is taken.
        /// </summary>
        static XElement Child(XElement element, string name) => element?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

        /// <summary>
        /// FeatureCollection of Point features. The feature's id and the properties speedtrapType,
        /// limit, dir, dirType and description, as a realtime report posts them, and for realtime
        /// POIs time (UTC, ISO 8601), likes and dislikes.
        /// </summary>
        static List<Speedtrap> ParseGeoJson(string text, out int skipped)
        {
            var speedtraps = new List<Speedtrap>();
            skipped = 0;

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                skipped = 1;
                return speedtraps;
            }

            using (doc)
            {
                // A root without a features array counts as one skipped record, for example a
                // single Feature object or an error object.
                if (!doc.RootElement.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
                {
                    skipped = 1;
                    return speedtraps;
                }

                foreach (var feature in features.EnumerateArray())
                {
                    var speedtrap = ReadFeature(feature);
                    if (speedtrap != null)
                        speedtraps.Add(speedtrap);
                    else
                        skipped++;
                }
            }

            return speedtraps;
        }

        static Speedtrap ReadFeature(JsonElement feature)
        {
            try
            {
                // A missing geometry or coordinates throws KeyNotFoundException, a short array
                // throws IndexOutOfRangeException, and a non-numeric value throws
                // InvalidOperationException. The filter below catches these, and the feature is
                // skipped.
                var coordinates = feature.GetProperty("geometry").GetProperty("coordinates");
                var speedtrap = new Speedtrap
                {
                    Longitude = coordinates[0].GetDouble(),
                    Latitude = coordinates[1].GetDouble()
                };
                // Same bounds as TryCreate.
                if (Math.Abs(speedtrap.Longitude) > 180 || Math.Abs(speedtrap.Latitude) > 90)
                    return null;

                // A numeric id keeps its JSON text, so 123 becomes "123". A feature without an id
                // gets a new Guid.
                if (feature.TryGetProperty("id", out var id))
                    speedtrap.Id = id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText();
                else
                    speedtrap.Id = Guid.NewGuid().ToString();

                if (feature.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in properties.EnumerateObject())
                    {
                        // Unknown properties are ignored. A known property of the wrong kind
                        // throws, and the whole feature is dropped.
                        switch (p.Name)
                        {
                            case "speedtrapType": speedtrap.SpeedtrapType = p.Value.GetInt32(); break;
                            case "limit": speedtrap.SpeedLimit = p.Value.GetDouble(); break;
                            case "dir": speedtrap.Direction = p.Value.GetDouble(); break;
                            case "dirType": speedtrap.DirType = p.Value.GetInt32(); break;
                            case "description": speedtrap.Description = p.Value.GetString(); break;
                            // The offset is applied, so "2020-01-01T03:00:00+03:00" is stored as
                            // midnight UTC.
                            case "time": speedtrap.Lifetime = p.Value.GetDateTimeOffset().UtcDateTime; break;
                            case "likes": speedtrap.Likes = p.Value.GetInt32(); break;
                            case "dislikes": speedtrap.Dislikes = p.Value.GetInt32(); break;
                        }
                    }
                }

                // Reliability runs from -1 to 1. Example: 3 likes and 1 dislike give (3 - 1) / 4 =
                // 0.5. With no votes it is 0.
                int votes = speedtrap.Likes + speedtrap.Dislikes;
                speedtrap.Reliability = votes > 0 ? (double)(speedtrap.Likes - speedtrap.Dislikes) / votes : 0;
                return speedtrap;
            }
            catch (Exception ex) when (ex is KeyNotFoundException || ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// A speedtrap at the given position with a new id, or false when the numbers are not
        /// coordinates.
        /// </summary>
        static bool TryCreate(string latitude, string longitude, out Speedtrap speedtrap)
        {
            speedtrap = null;
            // The invariant culture makes the decimal separator a dot whatever the device locale.
            // A latitude beyond ±90 or a longitude beyond ±180 rejects the record.
            if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) || Math.Abs(lat) > 90 ||
                !double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) || Math.Abs(lon) > 180)
                return false;

            // The id is new on every parse, so the same record gets a different id after each
            // download.
            speedtrap = new Speedtrap { Id = Guid.NewGuid().ToString(), Latitude = lat, Longitude = lon };
            return true;
        }

        /// <summary>
        /// The first non-empty text is the description; the speed limit comes from an "@50" in any.
        /// </summary>
        static void SetName(Speedtrap speedtrap, params string[] texts)
        {
            // texts are checked in order, so a GPX name wins over its desc.
            speedtrap.Description = texts.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim();
            // The limit comes from the first text that contains one, and whitespace after the '@'
            // is allowed. Example: name "Cam" and desc "limit @ 60" give description "Cam" and
            // limit 60.
            var match = texts.Where(t => t != null).Select(t => LimitInName.Match(t)).FirstOrDefault(m => m.Success);
            if (match != null)
                speedtrap.SpeedLimit = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }
}
