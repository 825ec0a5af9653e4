/*
 * Renders map overlay tiles of speedtrap dots. For a requested x, y, zoom it looks up a prepared
 * list of speedtraps, keyed by x and y packed into one long. It projects each one onto tile pixels
 * with Web Mercator and paints a small square or circle coloured by its alert or type. The result
 * is returned as PNG bytes. Reset drops the groups, after which GetTile answers NoTile.
 */
using Android.Gms.Maps.Model;
using BraveRia.Helpers;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert.Speedtraps;
using AndroidX.Core.Content;
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.IO;

namespace SpeedtrapAlertAndroid.Map
{
    public class SpeedtrapsTileProvider : Java.Lang.Object, ITileProvider
    {
        /// <summary>
        /// Zoom levels within five of this value draw larger anti-aliased circles instead of small
        /// squares.
        /// </summary>
        public int MaxZoom { get; set; }
        /// <summary>
        /// Logical tile edge in dp; multiplied by the pixel density to get the bitmap size, e.g.
        /// 256 × 2.0 = 512 px.
        /// </summary>
        public float TILE_SIZE = 256;
        protected float _PixelDensity = 1;

        /// <summary>
        /// Keeps the dictionary reference given, so entries the caller adds later are drawn on
        /// subsequent tile requests.
        /// </summary>
        public SpeedtrapsTileProvider(IDictionary<long, List<Speedtrap>> speedtrapGroups, float pixelDensity)
        {
            _PixelDensity = pixelDensity;
            SpeedtrapGroups = speedtrapGroups;
        }
        public IDictionary<long, List<Speedtrap>> SpeedtrapGroups { get; set; }
        /// <summary>
        /// Maps a speedtrap type to a long whose low 32 bits are the ARGB colour used when the
        /// speedtrap has no alert. It must be set before tiles are requested whenever a speedtrap
        /// lacks an alert.
        /// </summary>
        public Dictionary<int,long> DefaultPOITypesMarkerKeys { get; set; }
        public Tile GetTile(int x, int y, int zoom)
        {
            // Packs x into the high 32 bits and adds y; for example, x=3, y=5 gives 12884901893.
            // The zoom is not part of the key.
            var overlapTileKey = ((long)x << 32) + y;

            if (SpeedtrapGroups == null || !SpeedtrapGroups.TryGetValue(overlapTileKey, out var speedtraps))   // get cached cameras for this tile
                return TileProvider.NoTile;

            // sizes:
            int tileSize = (int)(TILE_SIZE * _PixelDensity);

            // Close-zoom mode: with MaxZoom 18, zoom 13 and above qualify (13 + 5 >= 18).
            bool noMarkerScale = zoom + 5 >= MaxZoom;
            // Element 0 serves as the tile's left longitude and element 2 as its right, both in
            // radians, since speedtrap longitudes are converted to radians before being compared
            // with them.
            var mercatorRectangle = SphericalExtension.MercatorTileBounds(x, y, zoom);
            var leftX=mercatorRectangle[0];
            var dLon = mercatorRectangle[2]-leftX;  // west delta

            // Converts the latitude in element 1 to fractional tile-row units at this zoom. Each
            // point's own value minus this one, times tileSize, gives its pixel row inside the
            // tile.
            var sinLat = Math.Sin(mercatorRectangle[1]);
            var tileBottomY = (0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI))    // ~ tile top y
            * Math.Pow(2, zoom);

            // draw camera icon on bitmap
            Bitmap bitmap = Bitmap.CreateBitmap(tileSize, tileSize, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(bitmap);
            Paint paint = new Paint { AntiAlias = noMarkerScale };

            // style: fill
            paint.SetStyle(Paint.Style.Fill);

            Rect rect = new Rect();
            
            Speedtrap speedtrap;
            uint argbColor;
            int x0, y0;

            // Half of the marker's edge in pixels. At density 2.0 it is 4 in close-zoom mode and 2
            // otherwise, so markers are 8 or 4 px wide.
            var tileMarkerSize = (int)(((noMarkerScale) ? 2 : 1) * _PixelDensity);
            var tileMarkerSize2 = tileMarkerSize * 2;
           
            var gpsCount = speedtraps.Count;

            // Thins dense tiles: above 10000 points only every 4th is drawn, and above 1000 every
            // 2nd. For example, 12000 points produce 3000 dots.
            int step;
            if (gpsCount > 10000)
                step = 4;
            else if (gpsCount > 1000)
                step = 2;
            else step = 1;

            // Reuses one Paint and one Rect for all points, changing only the colour and
            // coordinates each time.
            for (int i = 0; i < gpsCount; i += step)
            {
                // Colour priority: the speedtrap's alert colour, else the low 32 bits of its
                // type's default key, else a fixed fallback ARGB.
                speedtrap = speedtraps[i];
                // camera color
                if(speedtrap.Alert!=null)
                    argbColor = speedtrap.Alert.ColorArgb;
                else if(DefaultPOITypesMarkerKeys.TryGetValue(speedtrap.SpeedtrapType, out var argbKey))
                    argbColor = (uint)(argbKey & 0xffffffff);
                else argbColor= 0xd0d50000; // dark red for unknown

                // Realtime reports with reliability below 0.5 are faded to alpha 64 of 255.
                if (speedtrap.Reliability < 0.5 
                    && speedtrap.IsRealtime)
                    argbColor = ArgbHelper.SetAlpha(argbColor, 64);

                // Splits the packed ARGB value into the channels Android's Color.Argb expects.
                paint.Color = Color.Argb((int)ArgbHelper.Alpha(argbColor), (int)ArgbHelper.Red(argbColor), (int)ArgbHelper.Green(argbColor), (int)ArgbHelper.Blue(argbColor));

                // pixel position in tile
                x0 = (int)Math.Floor(tileSize*Math.Abs((speedtrap.Longitude*Math.PI /180 - leftX) / dLon)) - tileMarkerSize;
                // Longitude maps linearly onto the tile width, but latitude needs the Mercator
                // formula because rows are not evenly spaced in degrees. Both coordinates are
                // shifted back by the half-size so that the marker box starts up-left of the
                // point.
                sinLat = Math.Sin(speedtrap.Latitude * Math.PI / 180);
                y0 = (int)(((0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) 
                    * Math.Pow(2, zoom) - tileBottomY ) *tileSize) - tileMarkerSize;

                // Clamps markers fully inside the tile. With tileSize 512 and an 8 px marker, x0 =
                // 510 becomes 504 and x0 = -3 becomes 0.
                if (x0 < 0)
                    x0 = 0;
                else if (x0 + tileMarkerSize2 > tileSize)
                    x0 = tileSize - tileMarkerSize2;
                if (y0 < 0)
                    y0 = 0;
                else if (y0 + tileMarkerSize2 > tileSize)
                    y0 = tileSize - tileMarkerSize2;

                // DrawCircle takes a centre, so the half-size offset is added back to turn the
                // top-left corner into the centre.
                if (noMarkerScale) //shape = circle
                {
                    x0 += tileMarkerSize;
                    y0 += tileMarkerSize;
                    canvas.DrawCircle(x0, y0, tileMarkerSize, paint);
                }
                else
                {
                    // The square spans the full marker width from the clamped top-left corner.
                    rect.Left = x0;
                    rect.Right = x0 + tileMarkerSize2;
                    rect.Top = y0;
                    rect.Bottom = y0 + tileMarkerSize2;
                    canvas.DrawRect(rect, paint);
                }

            }
            // Convert bitmap to bytes.
            MemoryStream stream = new MemoryStream();
            // The bitmap is encoded before it is recycled, because a recycled bitmap can no longer
            // be read.
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            paint.Dispose();
            canvas.Dispose();
            bitmap.Recycle();
            bitmap.Dispose();
            // The tile reports its size in pixels, matching the density-scaled bitmap, together
            // with the encoded PNG bytes.
            return new Tile(tileSize, tileSize, stream.GetBuffer());
        }

        public void Reset()
        {
            // After this, GetTile finds SpeedtrapGroups null and returns NoTile.
            SpeedtrapGroups.Clear();
            SpeedtrapGroups = null;
        }
    }
}
