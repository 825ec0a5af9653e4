/*
 * Holds bitmaps decoded from app resources and builds speedtrap marker images from them. Every
 * Load method reads through Context, so Context must be set first. CreateSpeedtrapMarkers also
 * needs LoadSpeedtrapSmallIcons and LoadMarkerModifiers done, because it indexes
 * SpeedtrapMarkerIcons and MarkerModifiers. GetSpeedLimitIcon needs LoadSpeedLimitIcons for its
 * key-0 template. Markers are cached per color-and-icon key, each with Normal, Small and
 * UltraSmall images plus overlay variants selected by the bit flags from MarkerModification.
 * Additions to the caches are announced through Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.SpeedtrapAlert.Speedtraps;
using Android.Content;
using Android.Graphics;

namespace SpeedtrapAlertAndroid.Graphics
{
    public class GraphicSystem
    {
        /// <summary>
        /// Raised when a pictogram or marker is added, after a full storage pass, and whenever a
        /// caller invokes NotifyChanges.
        /// </summary>
        public event EventHandler<GraphicSystemChange>? Changed;

        public Context Context { get; set; }
        /// <summary>
        /// Typeface that GetSpeedLimitIcon uses to draw the limit number onto the template.
        /// </summary>
        public Typeface DigitsFont { get; set; }
        /// <summary>
        /// Keyed by the pictogram index passed to LoadSpeedtrapsPictograms or
        /// AddSpeedtrapPictogram.
        /// </summary>
        public Dictionary<int, Bitmap> SpeedtrapPictograms { get; protected set; }

        /// <summary>
        /// Keyed by the icon index stored in the upper half of a marker key. CreateSpeedtrapMarker
        /// reads it with the indexer, so every icon index used in a key must be present here.
        /// </summary>
        public Dictionary<int, Bitmap> SpeedtrapMarkerIcons { get; protected set; }
        /// <summary>
        /// Twelve overlay bitmaps whose positions match the MODIFIER_INDEX constants below.
        /// </summary>
        public List<Bitmap> MarkerModifiers { get; protected set; }

        /// <summary>
        /// One blank marker per ARGB color, shared by every marker of that color.
        /// </summary>
        protected Dictionary<uint, BlankSpeedtrapMarker> BlankMarkers { get; set; }
        /// <summary>
        /// Composite markers keyed by IconColorKey(color, iconIndex).
        /// </summary>
        protected Dictionary<long, SpeedtrapMarkerBitmaps> SpeedtrapMarkers { get; set; } 
        /// <summary>
        /// Fallback that GetMarker returns for keys not found in SpeedtrapMarkers.
        /// </summary>
        protected SpeedtrapMarkerBitmaps DefaultSpeedtrapMarker { get; set; }
        /// <summary>
        /// Holds the preloaded -1 and 0 entries plus any numbered icons that GetSpeedLimitIcon has
        /// generated and cached.
        /// </summary>
        protected Dictionary<int, Bitmap> SpeedLimitIcons { get; set; }
        /// <summary>
        /// Filled by LoadPriorityIcons with four bitmaps, read by position.
        /// </summary>
        public Bitmap[] PriorityLevels { get; set; }
        public uint[] StandardColors
        {
            get { return _StandardColors; }
        }

        /// <summary>
        /// These are positions in MarkerModifiers. LoadMarkerModifiers fills its slots in this same
        /// order, and CreateModifications reads them by these positions.
        /// </summary>
        public const int MODIFIER_INDEX_SHARED = 0;
        public const int MODIFIER_INDEX_LIKED = 1;
        public const int MODIFIER_INDEX_DISLIKED = 2;
        public const int MODIFIER_INDEX_STOPWATCH = 3;
        public const int MODIFIER_INDEX_STOPWATCH_FLAG = 4;
        public const int MODIFIER_INDEX_FLAG = 5;
        public const int MODIFIER_INDEX_DOUBLESENS = 6;
        public const int MODIFIER_INDEX_SCHEDULE = 7;
        public const int MODIFIER_INDEX_DISCRIMINANT = 8;
        public const int MODIFIER_INDEX_REARFACING = 9;
        public const int MODIFIER_INDEX_NOSTOP = 10;
        public const int MODIFIER_INDEX_VARSPEED = 11;
        /// <summary>
        /// Returns a single overlay flag, taken from the first test that matches, or 0 when none
        /// applies. Realtime speedtraps are graded by Reliability. Others are tested in a fixed
        /// order. The values are the bits CreateModifications reads, e.g. 16 selects the
        /// SectionStart overlay.
        /// </summary>
        public static int MarkerModification(Speedtrap speedtrap)
        {
            int indx;
            if (speedtrap.IsRealtime)
            {
                // Example: a realtime speedtrap with Reliability 0.6 fails the 0.5 test and passes
                // the 0.75 test, giving 1. CreateModifications draws that as Shared from
                // MarkerModifiers[0].
                if (speedtrap.Reliability < 0.5)
                    indx = 8;
                else if (speedtrap.Reliability < 0.75)
                    indx = 1;
                else
                    indx = 4;
            }
            else
            {
                // The order decides ties. A speedtrap that is both a section start and scheduled
                // gets 16, never 512.
                if (speedtrap.IsSectionCameraStart)
                    indx = 16;
                else if ((speedtrap.SpeedtrapType == 100011) || (speedtrap.SpeedtrapType == 100016))
                    indx = 32;
                else if (speedtrap.SecondDir >= 0)
                    indx = 256;
                else if (speedtrap.IsScheduled)
                    indx = 512;
                else if (speedtrap.SpeedtrapType == 100205)
                    indx = 2048;
                else if (((speedtrap.SpeedtrapType == 4) || (speedtrap.SpeedtrapType == 100014)) && (speedtrap.DirType == 2))
                    indx = 64;
                else if (speedtrap.SpeedtrapType == 100030)
                    indx = 1024;
                else if (speedtrap.SpeedtrapType == 100001)
                    indx = 4096;
                else
                    indx = 0;
            }

            return indx;
        }
        /// <summary>
        /// Follows the same decision order as MarkerModification but returns a position in
        /// MarkerModifiers instead of a flag, or -1 when nothing applies. For example, a section
        /// start gives flag 16 there and MODIFIER_INDEX_STOPWATCH (3) here, and both lead to
        /// MarkerModifiers[3].
        /// </summary>
        public static int MarkerModifierIndex(Speedtrap speedtrap)
        {
            int indx;
            if (speedtrap.IsRealtime)
            {
                if (speedtrap.Reliability < 0.5)
                    indx = MODIFIER_INDEX_DISLIKED;
                else if (speedtrap.Reliability < 0.75)
                    indx = MODIFIER_INDEX_SHARED;
                else
                    indx = MODIFIER_INDEX_LIKED;
            }
            else
            {
                if (speedtrap.IsSectionCameraStart)
                    indx = MODIFIER_INDEX_STOPWATCH;
                else if ((speedtrap.SpeedtrapType == 100011) || (speedtrap.SpeedtrapType == 100016))
                    indx = MODIFIER_INDEX_FLAG;
                else if (speedtrap.SecondDir >= 0)
                    indx = MODIFIER_INDEX_DOUBLESENS;
                else if (speedtrap.IsScheduled)
                    indx = MODIFIER_INDEX_SCHEDULE;
                else if (speedtrap.SpeedtrapType == 100205)
                    indx = MODIFIER_INDEX_NOSTOP;
                else if (((speedtrap.SpeedtrapType == 4) || (speedtrap.SpeedtrapType == 100014)) && (speedtrap.DirType == 2))
                    indx = MODIFIER_INDEX_STOPWATCH_FLAG;
                else if (speedtrap.SpeedtrapType == 100030)
                    indx = MODIFIER_INDEX_DISCRIMINANT;
                else if (speedtrap.SpeedtrapType == 100001)
                    indx = MODIFIER_INDEX_VARSPEED;
                else
                    indx = -1;
            }

            return indx;
        }

        /// <summary>
        /// Packs the icon index into the upper 32 bits and the color into the lower 32. Icon 10
        /// with color 0xD0D50000 gives 0x0000000AD0D50000. CreateSpeedtrapMarkers gets them back
        /// with (uint)key and key &gt;&gt; 32. That also works for a negative index such as -2,
        /// because the added color is below 2^32.
        /// </summary>
        public static long IconColorKey(uint color, int iconIndex)
        {
            return ((long)iconIndex << 32) + color;
        }

        /// <summary>
        /// Rebuilds the pictogram table from the given indexes, reusing the existing dictionary
        /// when there is one.
        /// </summary>
        public void LoadSpeedtrapsPictograms(IEnumerable<int> pictograms)
        {
            if (SpeedtrapPictograms == null)
                SpeedtrapPictograms = [];
            else
                SpeedtrapPictograms.Clear();

            foreach (int indx in pictograms)
            {
                // An index missing from PictogramsIds gets the DefaultIcon bitmap instead. A
                // repeated index throws, because Add rejects duplicate keys.
                if (PictogramsIds.TryGetValue(indx, out int id))
                    SpeedtrapPictograms.Add(indx, BitmapFactory.DecodeResource(Context.Resources, id));
                else
                    SpeedtrapPictograms.Add(indx, BitmapFactory.DecodeResource(Context.Resources, PictogramsIds[DefaultIcon]));
            }
        }
        public void LoadMarkerModifiers()
        {
            if (MarkerModifiers != null)
                MarkerModifiers.Clear();

            // The count is one past the last modifier constant, i.e. 12 slots.
            const int count = MODIFIER_INDEX_VARSPEED + 1;
            List<Bitmap> bmps = new(count);
            // SetCount grows the list to 12 null entries so the span below can write each slot by
            // position. The span stays valid only while the list is not resized.
            CollectionsMarshal.SetCount(bmps, count);
            Span<Bitmap> spn = CollectionsMarshal.AsSpan(bmps);

            // Each slot must hold the overlay for the MODIFIER_INDEX constant with the same
            // number, because CreateModifications reads them by those positions.
            spn[0] = BitmapFactory.DecodeResource(Context.Resources, 2131231117);
            spn[1] = BitmapFactory.DecodeResource(Context.Resources, 2131231113);
            spn[2] = BitmapFactory.DecodeResource(Context.Resources, 2131231110);
            spn[3] = BitmapFactory.DecodeResource(Context.Resources, 2131231118);
            spn[4] = BitmapFactory.DecodeResource(Context.Resources, 2131231119);
            spn[5] = BitmapFactory.DecodeResource(Context.Resources, 2131231112);
            spn[6] = BitmapFactory.DecodeResource(Context.Resources, 2131231111);
            spn[7] = BitmapFactory.DecodeResource(Context.Resources, 2131231116);
            spn[8] = BitmapFactory.DecodeResource(Context.Resources, 2131231109);
            spn[9] = BitmapFactory.DecodeResource(Context.Resources, 2131231115);
            spn[10] = BitmapFactory.DecodeResource(Context.Resources, 2131231114);
            spn[11] = BitmapFactory.DecodeResource(Context.Resources, 2131231120);

            // The new list is published only after all twelve slots are decoded.
            MarkerModifiers = bmps;
        }
        public void LoadSpeedtrapSmallIcons()
        {
            if (SpeedtrapMarkerIcons != null)
                SpeedtrapMarkerIcons.Clear();

            // The old dictionary is cleared and then replaced. Keys are the icon indexes used in
            // marker keys. Entry MODIFIER_INDEX_NOSTOP (10) is the icon the default marker uses.
            SpeedtrapMarkerIcons = new()
            {
                { -2, BitmapFactory.DecodeResource(Context.Resources, 2131231061) },
                { MODIFIER_INDEX_NOSTOP, BitmapFactory.DecodeResource(Context.Resources, 2131231067) },
                { MODIFIER_INDEX_VARSPEED, BitmapFactory.DecodeResource(Context.Resources, 2131231068) },

                { 12, BitmapFactory.DecodeResource(Context.Resources, 2131231069) },
                { 13, BitmapFactory.DecodeResource(Context.Resources, 2131231070) },
                { 14, BitmapFactory.DecodeResource(Context.Resources, 2131231071) },
                { 15, BitmapFactory.DecodeResource(Context.Resources, 2131231072) },

                { 20, BitmapFactory.DecodeResource(Context.Resources, 2131231090) },
                { 21, BitmapFactory.DecodeResource(Context.Resources, 2131231091) },
                { 30, BitmapFactory.DecodeResource(Context.Resources, 2131231092) },
                { 31, BitmapFactory.DecodeResource(Context.Resources, 2131231093) },
                { 200, BitmapFactory.DecodeResource(Context.Resources, 2131231104) },

                { 500, BitmapFactory.DecodeResource(Context.Resources, 2131231081) },
                { 510, BitmapFactory.DecodeResource(Context.Resources, 2131231082) },
                { 511, BitmapFactory.DecodeResource(Context.Resources, 2131231083) },
                { 700, BitmapFactory.DecodeResource(Context.Resources, 2131231100) },
                { 701, BitmapFactory.DecodeResource(Context.Resources, 2131231101) },

                { 2000, BitmapFactory.DecodeResource(Context.Resources, 2131231084) },
                { 2010, BitmapFactory.DecodeResource(Context.Resources, 2131231099) },
                { 2030, BitmapFactory.DecodeResource(Context.Resources, 2131231054) },
                { 2031, BitmapFactory.DecodeResource(Context.Resources, 2131231055) },
                { 2040, BitmapFactory.DecodeResource(Context.Resources, 2131231108) },
                { 2200, BitmapFactory.DecodeResource(Context.Resources, 2131231088) },
                { 2201, BitmapFactory.DecodeResource(Context.Resources, 2131231089) },
                { 2300, BitmapFactory.DecodeResource(Context.Resources, 2131231078) },
                { 2301, BitmapFactory.DecodeResource(Context.Resources, 2131231079) },
                { 2302, BitmapFactory.DecodeResource(Context.Resources, 2131231080) },
                { 2400, BitmapFactory.DecodeResource(Context.Resources, 2131231105) },
                { 2410, BitmapFactory.DecodeResource(Context.Resources, 2131231059) },
                { 2420, BitmapFactory.DecodeResource(Context.Resources, 2131231056) },
                { 2421, BitmapFactory.DecodeResource(Context.Resources, 2131231057) },
                { 2500, BitmapFactory.DecodeResource(Context.Resources, 2131231103) },
                { 2600, BitmapFactory.DecodeResource(Context.Resources, 2131231062) },
                { 3000, BitmapFactory.DecodeResource(Context.Resources, 2131231063) },
                { 3001, BitmapFactory.DecodeResource(Context.Resources, 2131231064) },
                { 3002, BitmapFactory.DecodeResource(Context.Resources, 2131231065) },
                { 3003, BitmapFactory.DecodeResource(Context.Resources, 2131231066) },
                { 4000, BitmapFactory.DecodeResource(Context.Resources, 2131231085) },
                { 4001, BitmapFactory.DecodeResource(Context.Resources, 2131231086) },
                { 4010, BitmapFactory.DecodeResource(Context.Resources, 2131231087) },
                { 4030, BitmapFactory.DecodeResource(Context.Resources, 2131231077) },
                { 4031, BitmapFactory.DecodeResource(Context.Resources, 2131231076) },
                { 5000, BitmapFactory.DecodeResource(Context.Resources, 2131231075) },
                { 5010, BitmapFactory.DecodeResource(Context.Resources, 2131231097) },
                { 5011, BitmapFactory.DecodeResource(Context.Resources, 2131231098) },
                { 5020, BitmapFactory.DecodeResource(Context.Resources, 2131231096) },
                { 5030, BitmapFactory.DecodeResource(Context.Resources, 2131231051) },
                { 5031, BitmapFactory.DecodeResource(Context.Resources, 2131231052) },
                { 5040, BitmapFactory.DecodeResource(Context.Resources, 2131231060) },
                { 5050, BitmapFactory.DecodeResource(Context.Resources, 2131231058) },
                { 5100, BitmapFactory.DecodeResource(Context.Resources, 2131231053) },
                { 5200, BitmapFactory.DecodeResource(Context.Resources, 2131231106) },
                { 5210, BitmapFactory.DecodeResource(Context.Resources, 2131231107) },
                { 5220, BitmapFactory.DecodeResource(Context.Resources, 2131231095) },
                { 5250, BitmapFactory.DecodeResource(Context.Resources, 2131231102) },
                { 5260, BitmapFactory.DecodeResource(Context.Resources, 2131231074) },
                { 5400, BitmapFactory.DecodeResource(Context.Resources, 2131231050) },
                { 6010, BitmapFactory.DecodeResource(Context.Resources, 2131231073) },
                { 6020, BitmapFactory.DecodeResource(Context.Resources, 2131231094) },
            };
        }
        public void LoadSpeedLimitIcons()
        {
            SpeedLimitIcons?.Clear();

#pragma warning disable CA1413,CA1416 // Validate platform compatibility
            // Entry 0 is the template that GetSpeedLimitIcon draws numbers on, so it must exist
            // before that method runs for any other key.
            SpeedLimitIcons = new()
            {
                { -1, BitmapFactory.DecodeResource(Context.Resources, Resource.Drawable.speedlimit0) },
                { 0, BitmapFactory.DecodeResource(Context.Resources, Resource.Drawable.speedlimit) },
            };
#pragma warning restore CA1413,CA1416 // Validate platform compatibility
        }
        public void LoadPriorityIcons()
        {
            // Four bitmaps in a fixed order, which callers read by position.
            PriorityLevels = [
                BitmapFactory.DecodeResource(Context.Resources, 2131230887),
                BitmapFactory.DecodeResource(Context.Resources, 2131230889),
                BitmapFactory.DecodeResource(Context.Resources, 2131230886),
                BitmapFactory.DecodeResource(Context.Resources, 2131230888),
            ];
        }

        /// <summary>
        /// Adds one pictogram on demand and announces it. It does nothing when pictograms haven't
        /// been loaded yet or the index is already present.
        /// </summary>
        public void AddSpeedtrapPictogram(int iconIndex)
        {
            if(SpeedtrapPictograms != null && !SpeedtrapPictograms.ContainsKey(iconIndex))
            {
                // The indexer throws for an index missing from PictogramsIds. This differs from
                // LoadSpeedtrapsPictograms, which falls back to DefaultIcon.
                SpeedtrapPictograms.Add(iconIndex, BitmapFactory.DecodeResource(Context.Resources, PictogramsIds[iconIndex]));
                RaiseChangedEvent(GraphicSystemChange.Pictogram);
            }
        }

        /// <summary>
        /// Returns false without drawing when the marker is null or the mask is 0. Otherwise it
        /// builds one overlay variant for each set bit and returns true. Bits map to slots as 1→0,
        /// 4→1, 8→2, 16→3, 64→4, 32→5, 256→6, 512→7, 1024→8, 2048→10 and 4096→11.
        /// </summary>
        protected bool CreateModifications(SpeedtrapMarkerBitmaps markerBitmaps, int modifications)
        {
            bool b = (markerBitmaps != null) && (modifications != 0);
            if (b)
            {
                if ((modifications & 4) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.Liked, MarkerModifiers[1]);
                if ((modifications & 8) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.Disliked, MarkerModifiers[2]);
                if ((modifications & 1) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.Shared, MarkerModifiers[0]);
                if ((modifications & 16) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.SectionStart, MarkerModifiers[3]);
                if ((modifications & 64) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.SectionStartFinish, MarkerModifiers[4]);
                if ((modifications & 32) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.SectionFinish, MarkerModifiers[5]);
                if ((modifications & 256) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.DoubleSens, MarkerModifiers[6]);
                if ((modifications & 512) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.Scheduled, MarkerModifiers[7]);
                if ((modifications & 1024) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.Discriminant, MarkerModifiers[8]);
                if ((modifications & 2048) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.NoStop, MarkerModifiers[MODIFIER_INDEX_NOSTOP]);
                if ((modifications & 4096) != 0)
                    markerBitmaps.CreateModification(SpeedtrapMarkerModification.VarSpeed, MarkerModifiers[MODIFIER_INDEX_VARSPEED]);
            }

            return b;
        }

        /// <summary>
        /// Composes a marker from the blank for its color and the icon for its index. The normal
        /// image is built first, then the overlay variants for the mask, then the small image.
        /// UltraSmall is the blank's own bitmap, shared by every marker of that color.
        /// </summary>
        protected SpeedtrapMarkerBitmaps CreateSpeedtrapMarker(uint color, int iconIndex, int modifications)
        {
            // A blank is created once per color and reused by later markers of the same color.
            if (!BlankMarkers.TryGetValue(color, out BlankSpeedtrapMarker bl_mrk))
            {
                bl_mrk = new BlankSpeedtrapMarker(color, Context);
                BlankMarkers.Add(color, bl_mrk);
            }

            // Throws KeyNotFoundException when iconIndex has no entry in SpeedtrapMarkerIcons.
            Bitmap ico = SpeedtrapMarkerIcons[iconIndex];

            SpeedtrapMarkerBitmaps mrk = new();
            mrk.CreateNormal(bl_mrk.Normal, ico);
            CreateModifications(mrk, modifications);

            mrk.CreateSmall(bl_mrk.Small, ico);
            mrk.UltraSmall = bl_mrk.UltraSmall;

            return mrk;
        }

        /// <summary>
        /// Makes sure one speedtrap's marker exists with its overlay, creating the caches and
        /// default marker on first use.
        /// </summary>
        public void CreateSpeedtrapMarkers(Speedtrap speedtrap, IDictionary<int, POIType> poiTypes)
        {
            BlankMarkers ??= [];
            SpeedtrapMarkers ??= [];
            // The default marker is built once, with the same color DefaultColor starts with and
            // icon key MODIFIER_INDEX_NOSTOP, and no overlays.
            DefaultSpeedtrapMarker ??= CreateSpeedtrapMarker(0xD0D50000, MODIFIER_INDEX_NOSTOP, 0);

            if (speedtrap != null)
            {
                long key;
                // The key comes from the speedtrap's own Alert first, then from its POI type, and
                // otherwise from the default color and icon.
                if (speedtrap.Alert != null)
                    key = IconColorKey(speedtrap.Alert.ColorArgb, speedtrap.Alert.IconIndex);
                else if (poiTypes.TryGetValue(speedtrap.SpeedtrapType, out POIType typ))
                    key = IconColorKey(typ.ColorArgb, typ.IconIndex);
                else
                    key = IconColorKey(0xD0D50000, MODIFIER_INDEX_NOSTOP);

                int modifier = MarkerModification(speedtrap);

                if (SpeedtrapMarkers.TryGetValue(key, out SpeedtrapMarkerBitmaps mrk))
                {
                    int curmod = 0;

                    if (mrk.Modifications != null)
                        foreach (int val in mrk.Modifications.Keys)
                            curmod |= val;

                    // Existing variant keys are ORed into curmod, and the mask keeps only the bits
                    // of modifier not yet built. For example, with curmod 20 (4|16) and modifier
                    // 16, (20^16)&16 is 0, so nothing is drawn and no event is raised. With
                    // modifier 8, (28)&8 is 8, so Disliked is added.
                    if(CreateModifications(mrk, (curmod ^ modifier) & modifier))
                        RaiseChangedEvent(GraphicSystemChange.Marker);
                }
                else
                {
                    // (uint)key gives back the color and key >> 32 gives back the icon index.
                    SpeedtrapMarkers.Add(key, CreateSpeedtrapMarker((uint)key, (int)(key >> 32), modifier));
                    RaiseChangedEvent(GraphicSystemChange.Marker);
                }
            }
        }
        /// <summary>
        /// Brings the marker cache in line with everything in storage. It first gathers the overlay
        /// flags each key needs, then drops cached markers whose keys no longer occur, then adds
        /// missing overlays or new markers.
        /// </summary>
        public void CreateSpeedtrapMarkers(ISpeedtrapsStorage storage, IDictionary<int, POIType> poiTypes)
        {
            BlankMarkers ??= [];
            SpeedtrapMarkers ??= [];
            DefaultSpeedtrapMarker ??= CreateSpeedtrapMarker(0xD0D50000, MODIFIER_INDEX_NOSTOP, 0);

            if (storage != null)
            {
                // Flags are ORed per key. Two speedtraps sharing a key with flags 4 and 16 leave
                // 20, so one marker gets both variants.
                Dictionary<long, int> extracted = [];
                storage.IterateSpeedtraps(speedtrap => 
                {
                    long key;
                    if (speedtrap.Alert != null)
                        key = IconColorKey(speedtrap.Alert.ColorArgb, speedtrap.Alert.IconIndex);
                    else if (poiTypes.TryGetValue(speedtrap.SpeedtrapType, out POIType typ))
                        key = IconColorKey(typ.ColorArgb, typ.IconIndex);
                    else
                        key = IconColorKey(0xD0D50000, MODIFIER_INDEX_NOSTOP);

                    int modifier = MarkerModification(speedtrap);
                    if (extracted.TryGetValue(key, out int extractedVal))
                        extracted[key] |= modifier;
                    else
                        extracted.Add(key, modifier);

                    return true;
                });

                // The keys are copied to an array first because the dictionary can't be changed
                // while its key collection is being enumerated.
                long[] delKeys = SpeedtrapMarkers.Keys.Except(extracted.Keys).ToArray();
                foreach (long o in delKeys)
                    SpeedtrapMarkers.Remove(o);

                foreach (KeyValuePair<long, int> o in extracted)
                {
                    if (SpeedtrapMarkers.TryGetValue(o.Key, out SpeedtrapMarkerBitmaps mrk))
                    {
                        int curmod = 0;

                        if (mrk.Modifications != null)
                            foreach (int val in mrk.Modifications.Keys)
                                curmod |= val;

                        // Only overlays not yet present are drawn, using the same mask rule as the
                        // single-speedtrap overload.
                        CreateModifications(mrk, (curmod ^ o.Value) & o.Value);
                    }
                    else
                        SpeedtrapMarkers.Add(o.Key, CreateSpeedtrapMarker((uint)o.Key, (int)(o.Key >> 32), o.Value));
                }

                // Changed is raised once per storage pass, whether or not anything was added or
                // removed.
                RaiseChangedEvent(GraphicSystemChange.Marker);
            }
        }

        /// <summary>
        /// Size 0 is the normal image, 1 small and 2 ultra-small. Any other size, or a call before
        /// any marker exists, returns null. An unknown key falls back to DefaultSpeedtrapMarker.
        /// </summary>
        public Bitmap GetMarker(long colorIconKey, int modifiers, int size)
        {
            if (SpeedtrapMarkers != null)
            {
                if (!SpeedtrapMarkers.TryGetValue(colorIconKey, out SpeedtrapMarkerBitmaps markerVal))
                    markerVal = DefaultSpeedtrapMarker;

                switch (size)
                {
                    case 0:
                        // modifiers is used as the exact key into Modifications. A value with no
                        // variant, or 0, gets the plain normal image.
                        if ((modifiers != 0) && (markerVal.Modifications != null) && (markerVal.Modifications.TryGetValue(modifiers, out Bitmap val)))
                            return val;
                        else
                            return markerVal.Normal;

                    case 1:
                        return markerVal.Small;

                    case 2:
                        return markerVal.UltraSmall;
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the cached icon for the key, or draws the number onto a copy of the key-0
        /// template and caches the result. Returns null until LoadSpeedLimitIcons has run.
        /// </summary>
        public Bitmap GetSpeedLimitIcon(int key)
        {
            if (SpeedLimitIcons != null)
            {
                if (SpeedLimitIcons.TryGetValue(key, out Bitmap val))
                    return val;
                else
                {
                    // Throws KeyNotFoundException if entry 0 is missing.
                    Bitmap old = SpeedLimitIcons[0];
                    Bitmap icon = Bitmap.CreateBitmap(old.Width, old.Height, Bitmap.Config.Argb8888);
                    Canvas cnv = new Canvas(icon);
                    cnv.DrawBitmap(old, 0, 0, null);

                    // Keys below 100 are drawn in full. Larger keys keep only their first three
                    // digits, so 130 draws "130" and 1200 draws "120".
                    string speedL = key < 100 ? key.ToString() : key.ToString().Substring(0, 3);
                    // Text size scales with the template width. On a 128-pixel template, one or
                    // two digits get size 72 and three digits get 56.
                    Paint p = new Paint
                    {
                        AntiAlias = true,
                        StrokeWidth = (float)0,
                        Color = Color.Black,
                        TextSize = speedL.Length < 3 ? old.Width * 72.0f / 128.0f : old.Width * 56.0f / 128.0f,
                    };
                    p.SetStyle(Paint.Style.Fill);
                    p.SetTypeface(DigitsFont);
                    Rect backbounds = new Rect();
                    p.GetTextBounds(speedL, 0, speedL.Length, backbounds);
                    float x = p.MeasureText(speedL); ;
                    // The text is centred horizontally by its measured width. The baseline sits at
                    // half of height plus text height, which centres the glyph box vertically.
                    cnv.DrawText(speedL, (old.Width - x) / 2, (old.Height + backbounds.Height()) / 2, p);
                    // The generated icon is cached, so each number is drawn only once.
                    SpeedLimitIcons[key] = icon;
                    return icon;
                }
            }
            return null;
        }

        /// <summary>
        /// Lets callers announce a change made outside this class to the same Changed subscribers.
        /// </summary>
        public void NotifyChanges(GraphicSystemChange change)
        {
            RaiseChangedEvent(change);
        }

        protected void RaiseChangedEvent(GraphicSystemChange change)
        {
            Changed?.Invoke(this, change);
        }

        /// <summary>
        /// The first entry has the same value DefaultColor starts with.
        /// </summary>
        protected uint[] _StandardColors = new uint[]
        {
            0xD0D50000, 0xD0B71C1C, 0xD0FF5722, 0xD0F57C00, 0xD0C51162, 0xD09C27B0,
            0xD0304FFE, 0xD000ACC1, 0xD0388E3C, 0xD08D6E63, 0xD09E9E9E, 0xD0546E7A
        };

        public uint DefaultColor { get; protected set; } = 0xD0D50000;
        /// <summary>
        /// Fallback pictogram key for LoadSpeedtrapsPictograms, so this value must remain a key of
        /// PictogramsIds.
        /// </summary>
        public int DefaultIcon { get; protected set; } = 10;

        /// <summary>
        /// Maps each pictogram index to its drawable resource id. LoadSpeedtrapsPictograms and
        /// AddSpeedtrapPictogram read it.
        /// </summary>
        protected Dictionary<int, int> PictogramsIds { get; set; } = new()
        {
            { 10, 2131231189 },
            { 11, 2131231190 },
            { 12, 2131231191 },
            { 13, 2131231192 },
            { 14, 2131231193 },
            { 15, 2131231194 },
            { 20, 2131231212 },
            { 21, 2131231213 },
            { 30, 2131231214 },
            { 31, 2131231215 },
            { 200, 2131231226 },
            { 500, 2131231203 },
            { 510, 2131231204 },
            { 511, 2131231205 },
            { 700, 2131231222 },
            { 701, 2131231223 },
            { 2000, 2131231206 },
            { 2010, 2131231221 },
            { 2030, 2131231177 },
            { 2031, 2131231178 },
            { 2040, 2131231230 },
            { 2200, 2131231210 },
            { 2201, 2131231211 },
            { 2300, 2131231200 },
            { 2301, 2131231201 },
            { 2302, 2131231202 },
            { 2400, 2131231227 },
            { 2410, 2131231182 },
            { 2420, 2131231179 },
            { 2421, 2131231180 },
            { 2500, 2131231225 },
            { 2600, 2131231184 },
            { 3000, 2131231185 },
            { 3001, 2131231186 },
            { 3002, 2131231187 },
            { 3003, 2131231188 },
            { 4000, 2131231207 },
            { 4001, 2131231208 },
            { 4010, 2131231209 },
            { 4030, 2131231199 },
            { 4031, 2131231198 },
            { 5000, 2131231197 },
            { 5010, 2131231219 },
            { 5011, 2131231220 },
            { 5020, 2131231218 },
            { 5030, 2131231174 },
            { 5031, 2131231175 },
            { 5040, 2131231183 },
            { 5050, 2131231181 },
            { 5100, 2131231176 },
            { 5200, 2131231228 },
            { 5210, 2131231229 },
            { 5220, 2131231217 },
            { 5250, 2131231224 },
            { 5260, 2131231196 },
            { 5400, 2131231173 },
            { 6010, 2131231195 },
            { 6020, 2131231216 },
        };
    }
}
