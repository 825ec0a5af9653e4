/*
 * Holds two fixed color tables and builds flat lists of colors from them with a caller-chosen
 * alpha. FluentColors is a flat list of 48 RGB values. MaterialColors groups 19 hue families: the
 * first 16 have 14 shades each, and Brown, Grey and Blue Grey have 10. Both builder methods walk
 * these tables in their declared order. They split each stored value into red, green and blue
 * through ArgbHelper and recombine it with the alpha, so output order follows table order.
 * OnlyMaterialDarks lays out nine entries per family with zero padding, while
 * OnlyMaterialDarksAndFluents takes six shades per family and then appends every Fluent value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveRia.Helpers
{
    /// <summary>
    /// Nothing is cached here: each builder call allocates and fills a new list, so a caller can
    /// change its result without touching the tables, while the tables themselves are read as they
    /// stand at call time.
    /// </summary>
    public static class ArgbPalettes
    {
        /// <summary>
        /// Values are stored as 0xRRGGBB with no alpha byte, 48 in all; in this file only
        /// OnlyMaterialDarksAndFluents reads them, sizing its result from FluentColors.Count, so
        /// adding or removing values here changes that method's output length.
        /// </summary>
        public static List<uint> FluentColors = [ 0xFFB900, 0xE74856, 0x0078D7, 0x0099BC, 0x7A7574, 0x767676, 0xFF8C00, 0xE81123,
            0x0063B1, 0x2D7D9A, 0x5D5A58, 0x4C4A48, 0xF7630C, 0xEA005E, 0x8E8CD8, 0x00B7C3, 0x68768A, 0x69797E, 0xCA5010, 
            0xC30052, 0x6B69D6, 0x038387, 0x515C6B, 0x4A5459, 0xDA3B01, 0xE3008C, 0x8764B8, 0x00B294, 0x567C73, 0x647C64, 
            0xEF6950, 0xBF0077, 0x744DA9, 0x018574, 0x486860, 0x525E54, 0xD13438, 0xC239B3, 0xB146C2, 0x00CC6A, 0x498205, 
            0x847545, 0xFF4343, 0x9A0089, 0x881798, 0x10893E, 0x107C10, 0x7E735F ];

        /// <summary>
        /// Each family's Variants are positional: indices 0 to 9 are shades "50" to "900", and
        /// indices 10 to 13, where present, are "a100", "a200", "a400" and "a700". Both builders
        /// pick shades by index, not by Name, so inserting or reordering entries changes which
        /// colors they emit; for example, index 4 is "400" and index 9 is "900", the span both
        /// builders take.
        /// </summary>
        public static List<MaterialColor> MaterialColors = [new MaterialColor
        {
            // PresentationColorIndex is 5 in every family, which is the position of the "500"
            // entry in each Variants list.
            Name = "Red",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFFEBEE },
                new () { Name = "100", Color = 0xFFCDD2 },
                new () { Name = "200", Color = 0xEF9A9A },
                new () { Name = "300", Color = 0xE57373 },
                new () { Name = "400", Color = 0xEF5350 },
                new () { Name = "500", Color = 0xF44336 },
                new () { Name = "600", Color = 0xE53935 },
                new () { Name = "700", Color = 0xD32F2F },
                new () { Name = "800", Color = 0xC62828 },
                new () { Name = "900", Color = 0xB71C1C },
                new () { Name = "a100", Color = 0xFF8A80 },
                new () { Name = "a200", Color = 0xFF5252 },
                new () { Name = "a400", Color = 0xFF1744 },
                new () { Name = "a700", Color = 0xD50000 }
            ]
        },
        new MaterialColor
        {
            Name = "Pink",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFCE4EC },
                new () { Name = "100", Color = 0xF8BBD0 },
                new () { Name = "200", Color = 0xF48FB1 },
                new () { Name = "300", Color = 0xF06292 },
                new () { Name = "400", Color = 0xEC407A },
                new () { Name = "500", Color = 0xE91E63 },
                new () { Name = "600", Color = 0xD81B60 },
                new () { Name = "700", Color = 0xC2185B },
                new () { Name = "800", Color = 0xAD1457 },
                new () { Name = "900", Color = 0x880E4F },
                new () { Name = "a100", Color = 0xFF80AB },
                new () { Name = "a200", Color = 0xFF4081 },
                new () { Name = "a400", Color = 0xF50057 },
                new () { Name = "a700", Color = 0xC51162 }
            ]
        },
        new MaterialColor
        {
            Name = "Purple",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xF3E5F5 },
                new () { Name = "100", Color = 0xE1BEE7 },
                new () { Name = "200", Color = 0xCE93D8 },
                new () { Name = "300", Color = 0xBA68C8 },
                new () { Name = "400", Color = 0xAB47BC },
                new () { Name = "500", Color = 0x9C27B0 },
                new () { Name = "600", Color = 0x8E24AA },
                new () { Name = "700", Color = 0x7B1FA2 },
                new () { Name = "800", Color = 0x6A1B9A },
                new () { Name = "900", Color = 0x4A148C },
                new () { Name = "a100", Color = 0xEA80FC },
                new () { Name = "a200", Color = 0xE040FB },
                new () { Name = "a400", Color = 0xD500F9 },
                new () { Name = "a700", Color = 0xAA00FF }
            ]
        }, 
        new MaterialColor
        {
            Name = "Deep Purple",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xEDE7F6 },
                new () { Name = "100", Color = 0xD1C4E9 },
                new () { Name = "200", Color = 0xB39DDB },
                new () { Name = "300", Color = 0x9575CD },
                new () { Name = "400", Color = 0x7E57C2 },
                new () { Name = "500", Color = 0x673AB7 },
                new () { Name = "600", Color = 0x5E35B1 },
                new () { Name = "700", Color = 0x512DA8 },
                new () { Name = "800", Color = 0x4527A0 },
                new () { Name = "900", Color = 0x311B92 },
                new () { Name = "a100", Color = 0xB388FF },
                new () { Name = "a200", Color = 0x7C4DFF },
                new () { Name = "a400", Color = 0x651FFF },
                new () { Name = "a700", Color = 0x6200EA }
            ]
        },
        new MaterialColor
        {
            Name = "Indigo",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE8EAF6 },
                new () { Name = "100", Color = 0xC5CAE9 },
                new () { Name = "200", Color = 0x9FA8DA },
                new () { Name = "300", Color = 0x7986CB },
                new () { Name = "400", Color = 0x5C6BC0 },
                new () { Name = "500", Color = 0x3F51B5 },
                new () { Name = "600", Color = 0x3949AB },
                new () { Name = "700", Color = 0x303F9F },
                new () { Name = "800", Color = 0x283593 },
                new () { Name = "900", Color = 0x1A237E },
                new () { Name = "a100", Color = 0x8C9EFF },
                new () { Name = "a200", Color = 0x536DFE },
                new () { Name = "a400", Color = 0x3D5AFE },
                new () { Name = "a700", Color = 0x304FFE }
            ]
        },
        new MaterialColor
        {
            Name = "Blue",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE3F2FD },
                new () { Name = "100", Color = 0xBBDEFB },
                new () { Name = "200", Color = 0x90CAF9 },
                new () { Name = "300", Color = 0x64B5F6 },
                new () { Name = "400", Color = 0x42A5F5 },
                new () { Name = "500", Color = 0x2196F3 },
                new () { Name = "600", Color = 0x1E88E5 },
                new () { Name = "700", Color = 0x1976D2 },
                new () { Name = "800", Color = 0x1565C0 },
                new () { Name = "900", Color = 0x0D47A1 },
                new () { Name = "a100", Color = 0x82B1FF },
                new () { Name = "a200", Color = 0x448AFF },
                new () { Name = "a400", Color = 0x2979FF },
                new () { Name = "a700", Color = 0x2962FF }
            ]
        },
        new MaterialColor
        {
            Name = "Light Blue",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE1F5FE },
                new () { Name = "100", Color = 0xB3E5FC },
                new () { Name = "200", Color = 0x81D4FA },
                new () { Name = "300", Color = 0x4FC3F7 },
                new () { Name = "400", Color = 0x29B6F6 },
                new () { Name = "500", Color = 0x03A9F4 },
                new () { Name = "600", Color = 0x039BE5 },
                new () { Name = "700", Color = 0x0288D1 },
                new () { Name = "800", Color = 0x0277BD },
                new () { Name = "900", Color = 0x01579B },
                new () { Name = "a100", Color = 0x80D8FF },
                new () { Name = "a200", Color = 0x40C4FF },
                new () { Name = "a400", Color = 0x00B0FF },
                new () { Name = "a700", Color = 0x0091EA }
            ]
        },
        new MaterialColor
        {
            Name = "Cyan",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE0F7FA },
                new () { Name = "100", Color = 0xB2EBF2 },
                new () { Name = "200", Color = 0x80DEEA },
                new () { Name = "300", Color = 0x4DD0E1 },
                new () { Name = "400", Color = 0x26C6DA },
                new () { Name = "500", Color = 0x00BCD4 },
                new () { Name = "600", Color = 0x00ACC1 },
                new () { Name = "700", Color = 0x0097A7 },
                new () { Name = "800", Color = 0x00838F },
                new () { Name = "900", Color = 0x006064 },
                new () { Name = "a100", Color = 0x84FFFF },
                new () { Name = "a200", Color = 0x18FFFF },
                new () { Name = "a400", Color = 0x00E5FF },
                new () { Name = "a700", Color = 0x00B8D4 }
            ]
        },
        new MaterialColor
        {
            Name = "Teal",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE0F2F1 },
                new () { Name = "100", Color = 0xB2DFDB },
                new () { Name = "200", Color = 0x80CBC4 },
                new () { Name = "300", Color = 0x4DB6AC },
                new () { Name = "400", Color = 0x26A69A },
                new () { Name = "500", Color = 0x009688 },
                new () { Name = "600", Color = 0x00897B },
                new () { Name = "700", Color = 0x00796B },
                new () { Name = "800", Color = 0x00695C },
                new () { Name = "900", Color = 0x004D40 },
                new () { Name = "a100", Color = 0xA7FFEB },
                new () { Name = "a200", Color = 0x64FFDA },
                new () { Name = "a400", Color = 0x1DE9B6 },
                new () { Name = "a700", Color = 0x00BFA5 }
            ]
        },
        new MaterialColor
        {
            Name = "Green",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xE8F5E9 },
                new () { Name = "100", Color = 0xC8E6C9 },
                new () { Name = "200", Color = 0xA5D6A7 },
                new () { Name = "300", Color = 0x81C784 },
                new () { Name = "400", Color = 0x66BB6A },
                new () { Name = "500", Color = 0x4CAF50 },
                new () { Name = "600", Color = 0x43A047 },
                new () { Name = "700", Color = 0x388E3C },
                new () { Name = "800", Color = 0x2E7D32 },
                new () { Name = "900", Color = 0x1B5E20 },
                new () { Name = "a100", Color = 0xB9F6CA },
                new () { Name = "a200", Color = 0x69F0AE },
                new () { Name = "a400", Color = 0x00E676 },
                new () { Name = "a700", Color = 0x00C853 }
            ]
        },
        new MaterialColor
        {
            Name = "Light Green",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xF1F8E9 },
                new () { Name = "100", Color = 0xDCEDC8 },
                new () { Name = "200", Color = 0xC5E1A5 },
                new () { Name = "300", Color = 0xAED581 },
                new () { Name = "400", Color = 0x9CCC65 },
                new () { Name = "500", Color = 0x8BC34A },
                new () { Name = "600", Color = 0x7CB342 },
                new () { Name = "700", Color = 0x689F38 },
                new () { Name = "800", Color = 0x558B2F },
                new () { Name = "900", Color = 0x33691E },
                new () { Name = "a100", Color = 0xCCFF90 },
                new () { Name = "a200", Color = 0xB2FF59 },
                new () { Name = "a400", Color = 0x76FF03 },
                new () { Name = "a700", Color = 0x64DD17 }
            ]
        },
        new MaterialColor
        {
            Name = "Lime",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xF9FBE7 },
                new () { Name = "100", Color = 0xF0F4C3 },
                new () { Name = "200", Color = 0xE6EE9C },
                new () { Name = "300", Color = 0xDCE775 },
                new () { Name = "400", Color = 0xD4E157 },
                new () { Name = "500", Color = 0xCDDC39 },
                new () { Name = "600", Color = 0xC0CA33 },
                new () { Name = "700", Color = 0xAFB42B },
                new () { Name = "800", Color = 0x9E9D24 },
                new () { Name = "900", Color = 0x827717 },
                new () { Name = "a100", Color = 0xF4FF81 },
                new () { Name = "a200", Color = 0xEEFF41 },
                new () { Name = "a400", Color = 0xC6FF00 },
                new () { Name = "a700", Color = 0xAEEA00 }
            ]
        },
        new MaterialColor
        {
            Name = "Yellow",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFFFDE7 },
                new () { Name = "100", Color = 0xFFF9C4 },
                new () { Name = "200", Color = 0xFFF59D },
                new () { Name = "300", Color = 0xFFF176 },
                new () { Name = "400", Color = 0xFFEE58 },
                new () { Name = "500", Color = 0xFFEB3B },
                new () { Name = "600", Color = 0xFDD835 },
                new () { Name = "700", Color = 0xFBC02D },
                new () { Name = "800", Color = 0xF9A825 },
                new () { Name = "900", Color = 0xF57F17 },
                new () { Name = "a100", Color = 0xFFFF8D },
                new () { Name = "a200", Color = 0xFFFF00 },
                new () { Name = "a400", Color = 0xFFEA00 },
                new () { Name = "a700", Color = 0xFFD600 }
            ]
        },
        new MaterialColor
        {
            Name = "Amber",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFFF8E1 },
                new () { Name = "100", Color = 0xFFECB3 },
                new () { Name = "200", Color = 0xFFE082 },
                new () { Name = "300", Color = 0xFFD54F },
                new () { Name = "400", Color = 0xFFCA28 },
                new () { Name = "500", Color = 0xFFC107 },
                new () { Name = "600", Color = 0xFFB300 },
                new () { Name = "700", Color = 0xFFA000 },
                new () { Name = "800", Color = 0xFF8F00 },
                new () { Name = "900", Color = 0xFF6F00 },
                new () { Name = "a100", Color = 0xFFE57F },
                new () { Name = "a200", Color = 0xFFD740 },
                new () { Name = "a400", Color = 0xFFC400 },
                new () { Name = "a700", Color = 0xFFAB00 }
            ]
        },
        new MaterialColor
        {
            Name = "Orange",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFFF3E0 },
                new () { Name = "100", Color = 0xFFE0B2 },
                new () { Name = "200", Color = 0xFFCC80 },
                new () { Name = "300", Color = 0xFFB74D },
                new () { Name = "400", Color = 0xFFA726 },
                new () { Name = "500", Color = 0xFF9800 },
                new () { Name = "600", Color = 0xFB8C00 },
                new () { Name = "700", Color = 0xF57C00 },
                new () { Name = "800", Color = 0xEF6C00 },
                new () { Name = "900", Color = 0xE65100 },
                new () { Name = "a100", Color = 0xFFD180 },
                new () { Name = "a200", Color = 0xFFAB40 },
                new () { Name = "a400", Color = 0xFF9100 },
                new () { Name = "a700", Color = 0xFF6D00 }
            ]
        },
        new MaterialColor
        {
            Name = "Deep Orange",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFBE9E7 },
                new () { Name = "100", Color = 0xFFCCBC },
                new () { Name = "200", Color = 0xFFAB91 },
                new () { Name = "300", Color = 0xFF8A65 },
                new () { Name = "400", Color = 0xFF7043 },
                new () { Name = "500", Color = 0xFF5722 },
                new () { Name = "600", Color = 0xF4511E },
                new () { Name = "700", Color = 0xE64A19 },
                new () { Name = "800", Color = 0xD84315 },
                new () { Name = "900", Color = 0xBF360C },
                new () { Name = "a100", Color = 0xFF9E80 },
                new () { Name = "a200", Color = 0xFF6E40 },
                new () { Name = "a400", Color = 0xFF3D00 },
                new () { Name = "a700", Color = 0xDD2C00 }
            ]
        },
        new MaterialColor
        {
            Name = "Brown",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xEFEBE9 },
                new () { Name = "100", Color = 0xD7CCC8 },
                new () { Name = "200", Color = 0xBCAAA4 },
                new () { Name = "300", Color = 0xA1887F },
                new () { Name = "400", Color = 0x8D6E63 },
                new () { Name = "500", Color = 0x795548 },
                new () { Name = "600", Color = 0x6D4C41 },
                new () { Name = "700", Color = 0x5D4037 },
                new () { Name = "800", Color = 0x4E342E },
                new () { Name = "900", Color = 0x3E2723 }
            ]
        },
        new MaterialColor
        {
            Name = "Grey",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xFAFAFA },
                new () { Name = "100", Color = 0xF5F5F5 },
                new () { Name = "200", Color = 0xEEEEEE },
                new () { Name = "300", Color = 0xE0E0E0 },
                new () { Name = "400", Color = 0xBDBDBD },
                new () { Name = "500", Color = 0x9E9E9E },
                new () { Name = "600", Color = 0x757575 },
                new () { Name = "700", Color = 0x616161 },
                new () { Name = "800", Color = 0x424242 },
                new () { Name = "900", Color = 0x212121 }
            ]
        },
        new MaterialColor
        {
            Name = "Blue Grey",
            PresentationColorIndex = 5,
            Variants =
            [
                new () { Name = "50", Color = 0xECEFF1 },
                new () { Name = "100", Color = 0xCFD8DC },
                new () { Name = "200", Color = 0xB0BEC5 },
                new () { Name = "300", Color = 0x90A4AE },
                new () { Name = "400", Color = 0x78909C },
                new () { Name = "500", Color = 0x607D8B },
                new () { Name = "600", Color = 0x546E7A },
                new () { Name = "700", Color = 0x455A64 },
                new () { Name = "800", Color = 0x37474F },
                new () { Name = "900", Color = 0x263238 }
            ]
        }];

        /// <summary>
        /// Material colors darks
        /// </summary>
        public static List<uint> OnlyMaterialDarks(byte alpha, bool pures)
        {
            // Layout: an optional leading group of nine entries, then exactly nine entries per
            // family, made up of shades 400 to 900 and then either three accent shades or three
            // zeros. With 19 families that gives 171 entries, or 180 with pures, so family k
            // starts at index 9k, or 9(k+1) when pures is true.
            List<uint> palette;
            
            // The number passed to the constructor is only an initial capacity, not a count; the
            // list starts empty in both branches.
            if (!pures)
                palette = new(MaterialColors.Count * 6);
            else
            {
                // Six extra slots are reserved for the pure channel colors that head the list when
                // pures is true.
                palette = new(MaterialColors.Count * 6 + 6);
                // Pure colors come in pairs per channel, a full 255 value and then a darker 192
                // value, ordered red, green, blue, and all take the caller's alpha.
                palette.Add(ArgbHelper.CreateColor(alpha, 255, 0, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 192, 0, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 255, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 192, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 0, 255));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 0, 192));
                // Three literal zeros pad the pure group to nine entries, matching the per-family
                // width; they bypass CreateColor, so they stay 0 whatever alpha is passed.
                palette.Add(0);
                palette.Add(0);
                palette.Add(0);
            }

            // Families are visited in list order, so the output groups run Red, Pink, Purple and
            // so on through Blue Grey.
            foreach (MaterialColor c in MaterialColors)
            {
                // Indices 4 through 9 are shades 400 to 900, six per family; every family needs at
                // least ten variants, or the indexer throws ArgumentOutOfRangeException. For Red
                // this adds 0xEF5350 down to 0xB71C1C.
                for (int i = 4; i < 10; i++)
                {
                    uint colorValue = c.Variants [i].Color;
                    // Only the RGB channels of the stored value survive, and the alpha always
                    // comes from the parameter, because the tables carry no alpha byte of their
                    // own.
                    palette.Add(ArgbHelper.CreateColor(alpha, ArgbHelper.Red(colorValue), ArgbHelper.Green(colorValue), ArgbHelper.Blue(colorValue)));
                }
                // Families with accent shades (14 variants) take the first branch; Brown, Grey and
                // Blue Grey have exactly ten and get three zeros instead, which keeps every family
                // at nine entries.
                if (c.Variants.Count > 10)
                {
                    // Starting at 11 leaves out index 10 ("a100"), so a 14-variant family adds
                    // "a200", "a400" and "a700", three entries; for Red these are 0xFF5252,
                    // 0xFF1744 and 0xD50000. A family holding more than 14 variants would add more
                    // than three here and break the nine-wide layout.
                    for (int i = 11; i < c.Variants.Count; i++)
                    {
                        // The channel split works as in the shade loop above, so each accent is
                        // rebuilt with the caller's alpha.
                        uint colorValue = c.Variants [i].Color;
                        palette.Add(ArgbHelper.CreateColor(alpha, ArgbHelper.Red(colorValue), ArgbHelper.Green(colorValue), ArgbHelper.Blue(colorValue)));
                    }
                }
                else
                    for (int i = 0; i < 3; i++)
                        palette.Add(0);
            }

            return palette;
        }

        /// <summary>
        /// Material colors darks and fluent colors
        /// </summary>
        public static List<uint> OnlyMaterialDarksAndFluents(byte alpha, bool pures)
        {
            // Layout: six optional pure colors, then six shades (400 to 900) per family with no
            // accents or padding, then every Fluent color in list order. The current tables give
            // 19 × 6 + 48 = 162 entries, or 168 with pures, which equals the capacity reserved
            // below.
            List<uint> palette;

            if (!pures)
                palette = new(MaterialColors.Count * 6 + FluentColors.Count);
            else
            {
                // No zero padding follows the pure colors here, unlike OnlyMaterialDarks, so the
                // first Material shade sits right at index 6.
                palette = new(MaterialColors.Count * 6 + 6 + FluentColors.Count);
                // The pure colors use the same order as in OnlyMaterialDarks: red 255, red 192,
                // green 255, green 192, blue 255, blue 192.
                palette.Add(ArgbHelper.CreateColor(alpha, 255, 0, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 192, 0, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 255, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 192, 0));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 0, 255));
                palette.Add(ArgbHelper.CreateColor(alpha, 0, 0, 192));
            }

            // Skip(4).Take(6) selects positions 4 to 9, the same shades as the index loop in
            // OnlyMaterialDarks, and it never includes accents. Take stops at the end of the
            // sequence, so a family with fewer than ten variants would add fewer entries here
            // instead of throwing, shifting every later entry.
            foreach (MaterialColor c in MaterialColors)
                palette.AddRange(c.Variants.Skip(4).Take(6).Select(v => ArgbHelper.CreateColor(alpha, ArgbHelper.Red(v.Color), ArgbHelper.Green(v.Color), ArgbHelper.Blue(v.Color))));

            // Fluent colors are appended after the last family (Blue Grey) and take the same
            // alpha. With pures on, the first Fluent value, 0xFFB900, lands at index 6 + 114 =
            // 120; without pures it lands at 114.
            palette.AddRange(FluentColors.Select((rgb) => ArgbHelper.CreateColor(alpha, ArgbHelper.Red(rgb), ArgbHelper.Green(rgb), ArgbHelper.Blue(rgb))));

            return palette;
        }
    }
}
