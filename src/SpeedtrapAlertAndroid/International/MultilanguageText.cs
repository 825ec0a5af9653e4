/*
 * Stores short alert and voice phrases in a two-level table: an integer phrase id, then a
 * two-letter language code. Translate reduces a language tag such as "pt-BR" to its part before
 * the hyphen. It then returns that language's text, or the English text when the language is
 * absent. The delimiter overload does the same lookup but prefixes a separator to non-empty
 * results, so callers can append optional fragments without leaving a dangling separator. Both
 * overloads return an empty string for an unknown id.
 */
using System;
using System.Collections.Generic;

namespace SpeedtrapAlertAndroid.International
{
    /// <summary>
    /// Holds only static members; the table and both lookups are shared process-wide, so a change
    /// to Texts is seen by every caller.
    /// </summary>
    public class MultilanguageText
    {
        /// <summary>
        /// The ids are sparse (1–7, 9–11, then steps of ten and more), so an absent id such as 8
        /// simply yields an empty string from Translate. Some entries hold an empty string for a
        /// language; that string is found and returned as is, with no English fallback. Entries 90
        /// and the "ru" text of 70 carry composite-format placeholders {0} and {1}, which Translate
        /// returns unfilled.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> Texts = new Dictionary<int, Dictionary<string, string>>
        {
            { 1, new Dictionary<string, string>{
                { "en", "Attention!"},
                { "fr", "Attention!" },
                { "hu", "Figyelem!" },
                { "de", "Achtung!" },
                { "es", "Atención!" },
                { "it", "Attenzione!" },
                { "pt", "Atenção!" },
                { "ru", "Внимание!" }
}  },

            { 2, new Dictionary<string, string>{  // speed limit
                { "en", "speed limit"},
                { "fr", "limite" },
                { "hu", "sebességhatár" },
                { "de", "tempolimit" },
                { "es", "límite" },
                { "it", "limite" },
                { "pt", "limite" },
                { "ru", "ограничение" }
                } },
            { 3, new Dictionary<string, string>{
                { "en", "speed limit"},  // speed limit
                { "fr", "limite" },
                { "hu", "sebességhatár" },
                { "de", "tempolimit" },
                { "es", "límite" },
                { "it", "limite" },
                { "pt", "limite" },
                { "ru", "ограничение" } }},
            { 4, new Dictionary<string, string>{
                { "en", "distance"},
                { "fr", "distance" },
                { "hu", "távolság" },
                { "de", "abstand" },
                { "es", "distancia" },
                { "it", "distanza" },
                { "pt", "distância" },
                { "ru", "Дистанция" }
                } },
            { 5, new Dictionary<string, string>{
                { "en", "distance"},  // distance short form
                { "fr", "distance" },
                { "de", "abstand" },
                { "hu", "távolság" },
                { "es", "distancia" },
                { "it", "distanza" },
                { "pt", "distância" },
                { "ru", "через" } }},
            { 6, new Dictionary<string, string>{
                { "en", "Speed camera, speed limit [50], distance [750]"},
                { "fr", "Radar fixe, limite [50], distance [750]"  },
                { "hu", "Sebességmérő kamera, sebességhatár [50], távolság [750]"  },
                { "de", "Feste blitzer, tempolimit [50], abstand [750]"  },
                { "es", "Radar fijo, límite [50], distancia [750]"  },
                { "it", "Autovelox fisso, limite [50], distanza [750]"  },
                { "pt", "Radar fixo, limite [50], distância [750]"  },
                { "ru", "Камера скорости, ограничение [60], дистанция [750]" }
                } },

            { 7, new Dictionary<string, string>{
                { "en", "No GPS signal detected"},  // voice string for immediate speaking
                { "fr", "Absence de signal GPS"  },
                { "hu", "Nincs GPS-jel érzékelés"  },
                { "de", "GPS-signal nicht gefunden"  },
                { "es", "No hay señal GPS detectada"  },
                { "it", "Nessun segnale GPS"  },
                { "pt", "Perda de sinal GP ésse"  },
                { "ru", "Отсутствует сигнал GPS" }
                } },

            { 9, new Dictionary<string, string>{
                { "en", "GPS signal detected again"},  // voice string for immediate speaking
                { "fr", "Signal GPS détecté à nouveau"  },
                { "hu", "A GPS vétel helyreállt"  },
                { "de", "GPS-Signal wieder erkann" },
                { "es", "Señal GPS detectada de nuevo"  },
                { "it", "Segnale GPS rilevato nuovo"  },
                { "pt", "Retorno de sinal GP ésse" },
                { "ru", "Cигнал GPS обнаружен" }
                } },

            { 10, new Dictionary<string, string>{
                { "en", "Average speed is above limit"},  // voice string for immediate speaking
                { "fr", "Vitesse moyenne dépasse la limite"  },
                { "hu", "Az átlagsebesség meghaladta a határértéket"  },
                { "de", "Durchschnittsgeschwindigkeit über limit"  },
                { "es", "Velocidad media está por encima del límite"  },
                { "it", "Velocità media è sopra il limite"  },
                { "pt", "Velocidade média acima do limite"  },
                { "ru", "Превышение средней скорости" }
                } },

            { 11, new Dictionary<string, string>{
                { "en", "Slow down"},  // voice string for immediate speaking
                { "fr", "Ralentissez"  },
                { "hu", "Lassítson"  },
                { "de", "Zu schnell"  },
                { "es", "Demasiado rápido"  },
                { "it", "Troppo veloce"  },
                { "pt", "Muito rápido"  },
                { "ru", "Снизьте скорость" }
                } },

            { 20, new Dictionary<string, string>{
                { "en", "Battery saver has been activated"},  // voice string for immediate speaking
                { "fr", "Économiseur de batterie a été activé"  },
                { "hu", "Akkumulátorkímélő funkció aktiválva"  },
                { "de", "Batteriesparmodus aktiviert wurde"  },
                { "es", "Economizador de batería se ha activado"  },
                { "it", "Battery saver è stato attivato"  },
                { "pt", "Modo de economia de energia" },
                { "ru", "Включен режим сохранения батареи" }
                } },

            { 30, new Dictionary<string, string>{
                { "en", "End of average speed check"},  // voice string for immediate speaking
                { "fr", "Fin de la section de contrôle"  },
                { "hu", "Átlagsebesség mérésnek vége"  },
                { "de", "Ende der Kontrollsektion"  },
                { "es", "Fin de la sección de control"  },
                { "it", "Fine della sezione di controllo"  },
                { "pt", "Fim da seção de controle"  },
                { "ru", "Конец участка контроля" }
                } },

            { 40, new Dictionary<string, string>{
                { "en", "double direction"},  // double direction short form before length
                { "fr", "à double sens" },
                { "hu", "mindkét irányba"  },
                { "de", "beiden Richtungen" },
                { "es", "en ambos sentidos"  },
                { "it", "doppio senso"  },
                { "pt", "sentido duplo"  },
                { "ru", "два направления" }
                } },

            { 50, new Dictionary<string, string>{
                { "en", "rear facing"},
                { "fr", ""  },
                { "hu", "hátrafelé néző"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "в спину" }
                } },

            { 60, new Dictionary<string, string>{
                { "en", "length"},  // length short form before line length
                { "fr", "longueur" },
                { "hu", "hossz"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "участок" }
                } },

            { 70, new Dictionary<string, string>{
                { "en", "No speed cameras ahead"},
                { "fr", "Pas de radars devant"  },
                { "hu", "Nincs sebességellenőrzés a közelben"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "Свободно {0} {1}" }
                } },

            { 80, new Dictionary<string, string>{
                { "en", "Slower"},  // voice string for immediate speaking
                { "fr", "Ralentissez"  },
                { "hu", "Lassítson"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "Здесь помедленнее." }
                } },

            { 90, new Dictionary<string, string>{
                { "en", "Next in {0} {1}"},
                { "fr", "Suivant dans {0} {1}"  },
                { "hu", "A következő {0} {1} múlva"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "Дальше через {0} {1}" }
                } },

            { 100, new Dictionary<string, string>{
                { "en", "Don't accelerate, camera ahead"},  // voice string for immediate speaking
                { "fr", "Ne pas accélérer, plus en avance"  },
                { "hu", "Ne gyorsítson, kamerához közeledik"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "Быстрее не надо, есть еще" }
                } },

            { 110, new Dictionary<string, string>{
                { "en", "less than "},  // part of [length less than xxx]
                { "fr", "moins de " },
                { "hu", "kevesebb mint "  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "менее чем в " }
                } },

            { 200, new Dictionary<string, string>{
                { "en", "Road marking control"},
                { "fr", "Contrôle du marquage routier"  },
                { "hu", "Útburkolati jel tiltások ellenőzése"  },
                { "de", ""  },
                { "es", ""  },
                { "it", ""  },
                { "pt", ""  },
                { "ru", "Контроль разметки" }
                } }
        };

        /// <summary>
        /// Returns the phrase for the language part of the tag, falling back to English. It returns
        /// string.Empty when the id is unknown or when neither the language nor "en" is present.
        /// language must not be null, because IndexOf is called on it directly.
        /// </summary>
        public static string Translate(int phraseId, string language)
        {
            if (Texts.TryGetValue(phraseId, out var texts))
            {
                // The short code is used as a dictionary key with the default ordinal comparer, so
                // it is case-sensitive: "EN" finds nothing and falls through to the English entry.
                string shortLang;

                // Only '-' splits the tag. "pt-BR" gives index 2 and the key "pt". "fr" gives -1
                // and is used whole. A tag starting with '-' gives 0 and is forced to "en".
                // "en_US" is not split, misses, and ends up on the English fallback.
                int langStop = language.IndexOf('-');
                if (0 > langStop)
                    shortLang = language;
                else if (0 < langStop) shortLang = language.Substring(0, langStop);
                else
                    shortLang = "en";

                // The English lookup runs only when the short code is missing, not when its stored
                // text is empty. For example, id 60 with "de-DE" returns "" rather than "length".
                if (texts.TryGetValue(shortLang, out var t)
                    || texts.TryGetValue("en", out t))
                    return t;
            }
            // Reached only for an unknown id, or an entry lacking both the requested language and
            // "en".
            return string.Empty;
        }

        /// <summary>
        /// Same resolution as the two-argument overload. The difference is that a found, non-empty
        /// phrase is returned with delimiter in front, ready to concatenate after other text.
        /// </summary>
        public static string Translate(int phraseId, string language, string delimiter)
        {
            if (Texts.TryGetValue(phraseId, out var texts))
            {
                string shortLang;

                int langStop = language.IndexOf('-');
                if (0 > langStop)
                    shortLang = language;
                else if (0 < langStop) shortLang = language.Substring(0, langStop);
                else
                    shortLang = "en";

                if (texts.TryGetValue(shortLang, out var t)
                    || texts.TryGetValue("en", out t))
                {
                    // An empty translation yields an empty string without the delimiter. With
                    // delimiter ", ", id 50 gives ", rear facing" for "en" but "" for "de", so the
                    // caller's sentence stays well formed.
                    if (!string.IsNullOrEmpty(t))
                        return delimiter + t;
                    else return string.Empty;
                }
            }
            // An unknown id also returns empty, never the bare delimiter.
            return string.Empty;
        }


    }
}
