using BraveRia.SpeedtrapAlert.Speedtraps;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeedtrapAlertAndroid.International
{
    /// <summary>
    /// Map centre and zoom used as the starting camera position for a region, in degrees.
    /// </summary>
    public class DefaultRegionPosition
    {
        public DefaultRegionPosition(float longitude, float latitude, float zoom)
        {
            Longitude = longitude;
            Latitude = latitude;
            Zoom = zoom;
        }
        public float Longitude { get; set; }
        public float Latitude { get; set; }
        public float Zoom { get; set; }
    }
    /// <summary>
    /// Country-specific rules keyed by region code. Most of them are bypassed when the user sets
    /// NoRestrictions.
    /// </summary>
    public static class RegionalPreferences
    {
        /// <summary>
        /// Report type order per region. "*" is the fallback used by SortPOIForReport for any
        /// region without its own list, so "*" must stay present.
        /// </summary>
        public static Dictionary<string, List<int>> POIOrderForReport { get; } = new()
        {
            {"*",new List<int>{(int)PoiTypes.Speedcamera,(int)PoiTypes.Ambush} } ,
            {"FR",new List<int>{(int)PoiTypes.Speedcamera, (int)PoiTypes.RedLightCamera, (int)PoiTypes.Ambush, (int)PoiTypes.RedLightAndSpeedCamera, (int)PoiTypes.AccidentHazardLocation}},
            {"RU",new List<int>{(int)PoiTypes.Speedcamera,(int)PoiTypes.Ambush } }
        };


        public static Dictionary<string, DefaultRegionPosition> DefaultPositions { get; } = new()
        {
            { "FR", new DefaultRegionPosition(2.337111f, 48.846880f, 6) },
            { "RU", new DefaultRegionPosition(37.612164f, 55.746880f, 6) },
            { "GB", new DefaultRegionPosition(-0.124504f, 51.500717f, 6) },
            { "ES", new DefaultRegionPosition(-3.714249f, 40.415707f, 6) },
            { "BR", new DefaultRegionPosition(-47.882748f, -15.793930f, 6) },
            { "BY", new DefaultRegionPosition(27.553564f, 53.905277f, 6) },
            { "KZ", new DefaultRegionPosition(76.916490f, 43.240310f, 6) },
            { "CZ", new DefaultRegionPosition(14.440973f, 50.080246f, 6) },
            { "SK", new DefaultRegionPosition(17.124105f, 48.146515f, 6) }
        };

        /// <summary>
        /// Coordinates are hidden only for "FR" unless NoRestrictions is set.
        /// </summary>
        public static bool DisplayPOICoordinate(string region)
        {
            // if user chose, no restrictions according to regional law
            if (RegionalPreferences.NoRestrictions != 0) return true;

            return (region != "FR") ;
        }

        public static bool DisplayIllegalSpeed(string region)
        {
            // if user chose, no restrictions according to regional law
            if (RegionalPreferences.NoRestrictions != 0) return true;

            return region == "FR" || region == "BE" || region == "RU" || region == "GB" || region == "ES" || region == "BR";
        }

        public static bool AutoSendReport(string region)
        {
            // if user chose, no restrictions according to regional law
            if (RegionalPreferences.NoRestrictions != 0) return true;

            return (region != "FR");
        }

        /// <summary>
        /// The result is inverted compared with the other rules: NoRestrictions makes this false
        /// rather than true.
        /// </summary>
        public static bool NoStrictSpeedLimitControl(string region)
        {
            // if user chose, no restrictions according to regional law
            if (RegionalPreferences.NoRestrictions != 0) return false;

            return region == "FR";
        }

        /// <summary>
        /// Returns 8 for RU, BY and KZ and 3 elsewhere; the unit is hours, going by the comment.
        /// This value is not affected by NoRestrictions.
        /// </summary>
        public static double MobileSpeedtrapLifetime(string region)
        {
            return (region == "RU" || region == "BY" || region == "KZ") ? 8 : 3; // 8 hours
        }

        public static bool SpeedLimitsFreeFeature(string region)
        {
            // road speed limits display and alerts are free in these regions
            return (region == "RU" || region == "KZ");
        }

        /// <summary>
        /// Any non-zero value switches the regional limits off in the methods above that check it.
        /// </summary>
        public static int NoRestrictions = 0;
            //user's choice to use thw app w/o regional restrictions


        /// <summary>
        /// Re-order codes so that the codes of the region's report order come first, in that order.
        /// 
        /// logic: compare what is at the current position with what must be there, 
        ///  and if the must-be code occurs in the list, move it to the current position
        ///  and store the code previously at the current position where the must-be code was
        /// </summary>
        /// <param name="codes"></param>
        /// <param name="region"></param>
        public static void SortPOIForReport(IList<int> codes, string region)
        {
            // Falls back to the "*" order. The indexer throws if "*" is ever removed from
            // POIOrderForReport.
            if(!POIOrderForReport.TryGetValue(region, out var codeOrder))
                codeOrder= POIOrderForReport["*"];
            
            // Stops at the shorter of the two lists, so a short codes list is sorted only as far
            // as it reaches. Codes not in the order keep their relative positions, apart from the
            // swaps. Example: codes [5,1,2] with order [1,2] becomes [1,5,2], then [1,2,5].
            for (int i = 0, ii = codeOrder.Count, j = codes.Count; i< ii && i< j; i++)
            {
                var pt = codeOrder[i];  // order
                int position;
                // A code already placed at an earlier index cannot be found again here only if the
                // order list has no duplicates. A repeated code in the order would swap it away
                // from its earlier slot.
                if (0 <= (position = codes.IndexOf(pt)))  // if poiTypes contains current code value
                {
                    int firstValue = codes[i]; // previous first value
                    codes[i] = pt; // required first
                    codes[position] = firstValue;  // put back previous first value
                }
            }
        }
        
        public static bool NoRedlightSpeedVerification(string region)
        {
            return region == "GB" || region=="US";
        }
    }
}
