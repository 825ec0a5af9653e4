/*
 * Keeps long, region-dependent help texts keyed first by a message id, then by a "REGION,lang"
 * string. GetText picks the most specific text available: the exact region and language, then the
 * region with any language, then the catch-all "*". Unlike MultilanguageText.Translate, an unknown
 * id yields null rather than an empty string, so callers must check for null.
 */
using System.Collections.Generic;

namespace SpeedtrapAlertAndroid.International
{
    /// <summary>
    /// Static and shared; the only message id defined here is CONST_DB_HELLO.
    /// </summary>
    public static class RegionalTexts
    {
        /// <summary>
        /// Id of the text shown when the list of POI databases is empty; callers pass it to
        /// GetText.
        /// </summary>
        public const int CONST_DB_HELLO = 1000;

        /// <summary>
        /// Inner keys are either "REGION,lang", "REGION,*" for any language in that region, or "*"
        /// as the global default. Region codes are upper case and matched case-sensitively.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> Texts = new Dictionary<int, Dictionary<string, string>>
        {
            { CONST_DB_HELLO, new Dictionary<string, string>{
                { "HU,*", "A POI adatbázis lista üres. Így, az alkalmazás nem fog figyelmeztetni a sebességmérő kamerákra.\r\n\r\nA régiójához tartozó adatbázisokat olyan forrásokból szerezheti be, mint az SCDB.info, az OpenSpeedCam.net (ingyenes), a PocketGPSWorld.com (fizetős) vagy a Poiplaza.com (ingyenes). Néhány ingyenes regionális adatbázis: esradar.com (Spanyolország), poigps.com (Olaszország), maparadar.com (Brazília).\r\n\r\nHelyezze el az adatbázist a telefon tárhelyére vagy a Google Drive-ra. Érintse meg a 'Megnyitás' gombot az adatbázis azonnali megnyitásához, vagy később is megteheti az adatbázis beállításainál.\t\t\r\n\r\nA támogatott adatbázis-formátumok: IGO8 (előnyben részesített), Garmin CSV, Tomtom OV2, GPX vagy KML. Az alkalmazás képes megnyitni a zip fájlokat, és megkérdezi, hogy melyik fájlt kell kicsomagolni." },
                { "GB,*", "Your POI database list is empty. So the app will not alert you for speed cameras.\r\n\r\nYou can get speed camera database on PocketGPSWorld.com (subscription) or Poiplaza.com (free).\r\n\r\nSelect 'Speedtrap alert' format (PocketGPSWorld), single file with all cameras, download it, and put it to your phone storage or Google Drive. The app can open zip files, it will ask you which file to extract. Supported formats: IGO (preferred), Tomtom OV2, Garmin CSV, GPX, or KML.\r\n\r\nTap Open button to open database now, or you can do it later in database settings." },
                { "ES,*", "Your POI database list is empty. So the app will not alert you for speed cameras.\r\n\r\nYou can get speed camera database on EsRadar.es (registration required, free).\r\n\r\nSelect database for [IGO8 5 categorias + rumbo], download it, and put it to your phone storage or Google Drive. The app can open zip files, it will ask you which file to extract.\r\n\r\nTap Open button to open database now, or you can do it later in database settings. " },
                { "BR,*", "Your POI database list is empty. So the app will not alert you for radars.\r\n\r\nDownload radar database from maparadar.com (registration required, free). \r\n\r\nSelect [IGO8\\Amigo] format, leave all [tipos de pontos] and [Direção] checked, click [Exportar] to download file. Put it to your phone storage or Google Drive.\r\n\r\nTap Open button to open database now, or you can do it later in database settings."},
                { "CZ,*", "Your POI database list is empty. So the app will not alert you for radars.\r\n\r\nDownload radar database from www.poi.cz (no registration, free). \r\n\r\nSelect menu link Radary, select format iGO TXT (CZ, SK), enter captcha, and download will start. Copy downloaded file speedcameras.txt to your phone storage or Google Drive.\r\n\r\nTap Open button to open database now, or you can do it later in database settings."},
                { "SK,*", "Your POI database list is empty. So the app will not alert you for radars.\r\n\r\nDownload radar database from www.poi.cz (no registration, free). \r\n\r\nSelect menu link Radary, select format iGO TXT (CZ, SK), enter captcha, and download will start. Copy downloaded file speedcameras.txt to your phone storage or Google Drive.\r\n\r\nTap Open button to open database now, or you can do it later in database settings." },
                { "*", "Your POI database list is empty. So the app will not alert you about speed cameras.\r\n\r\nYou can get databases for your region from such resources like SCDB.info, PocketGPSWorld.com (paid), or Poiplaza.com (free). Some free regional databases: esradar.com (Spain), poigps.com (Italy), maparadar.com (Brazil).\r\n\r\nPut database to your phone storage or Google Drive. Tap Open button to open database now, or you can do it later in database settings. \r\n\r\nSupported database formats are: IGO8 (preferred), Garmin CSV, Tomtom OV2, GPX, or KML. The app can open zip files, it will ask you which file to extract."}
} },
        };

        /// <summary>
        /// Tries three keys in order of specificity. For example, GetText(1000, "HU", "de") misses
        /// "HU,de" and returns the "HU,*" text, while GetText(1000, "US", "en") misses both
        /// regional keys and returns the "*" text.
        /// </summary>
        public static string GetText(int id, string region, string lang)
        {
            string found;
            // Each id's entry is expected to contain a "*" key, so a known id always resolves to
            // some text.
            if (Texts.TryGetValue(id, out var textbyid))
            {
                // The short-circuiting || stops at the first key found. A null region concatenates
                // as an empty string, producing ",lang", which misses and falls through to "*".
                if(textbyid.TryGetValue(region + "," + lang, out found)
                || textbyid.TryGetValue(region + ",*", out found)
                || textbyid.TryGetValue("*", out found))
                    return found;
                    
            } 
            // Only an unknown id reaches here.
            return null;
        }


    }
}
