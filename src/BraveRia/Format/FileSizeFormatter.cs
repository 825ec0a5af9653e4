/*
 * Formats integer values as readable file sizes with labels from a four-entry unit table. The
 * class is its own IFormatProvider, so passing an instance to string.Format routes each argument
 * through GetFormat to Format. A format letter B, K, M or G forces a unit. Without one, the unit
 * is picked by magnitude. Non-integer arguments go to HandleOtherFormats.
 */
using System;
using System.Globalization;

namespace BraveRia.Format;

class FileSizeFormatter : IFormatProvider, ICustomFormatter
{
    /// <summary>
    /// Labels for bytes, kilo, mega and giga at indexes 0 to 3; both constructors guarantee at
    /// least four entries.
    /// </summary>
    private string[] SizeUnits;

    public FileSizeFormatter()
    {
        SizeUnits = ["bytes", "KB", "MB", "GB"];
    }

    public FileSizeFormatter(string[] sizeUnits)
    {
        // Formatting reads indexes 0 to 3, so shorter arrays are rejected here rather than failing
        // later in Format.
        if (sizeUnits == null || sizeUnits.Length < 4)
            throw new ArgumentException();
        SizeUnits = sizeUnits;
    }

    string ICustomFormatter.Format(string? format, object? arg, IFormatProvider? formatProvider)
    {
        // A null return lets the calling formatter fall back to its default formatting of the
        // argument.
        if (!Equals(formatProvider))
            return null!;

        // ulong, float, decimal and every other type yield null here and are not size-formatted.
        long? value = arg switch
        {
            byte v => v,
            sbyte v => v,
            short v => v,
            ushort v => v,
            int v => v,
            uint v => v,
            long v => v,
            _ => null
        };

        if (value == null)
            return HandleOtherFormats(format!, arg!);

        long size = value.Value;

        // The letter is case-insensitive; a null, empty or unknown format falls through to the
        // automatic choice.
        switch (string.IsNullOrEmpty(format) ? null : format!.ToUpper())
        {
            case "B":
                return size.ToString() + " " + SizeUnits[0];
            case "K":
                return (size / (float)1024).ToString("F2") + " " + SizeUnits[1];
            case "M":
                return (size / (float)1048576).ToString("F1") + " " + SizeUnits[2];
            case "G":
                return (size / (float)1048576000).ToString("F3") + " " + SizeUnits[3];
        }

        // Worked case: 5000000 is at least 1048576 but below 1048576000, so fs is 4.768 and the
        // result is "4.77 MB" (separator per current culture).
        if (size < 1024)
        {
            return size.ToString() + " " + SizeUnits[0];
        }
        if (size < 1048576)
        {
            return (size / (float)1024).ToString("F2") + " " + SizeUnits[1];
        }
        if (size < 1048576000) // 1048576 * 1000
        {
            float fs = size / (float)1048576;

            // Decimals shrink as fs grows, keeping about three significant digits.
            if (fs < 10)
                return fs.ToString("F2") + " " + SizeUnits[2];
            if (fs < 100)
                return fs.ToString("F1") + " " + SizeUnits[2];

            return fs.ToString("F0") + " " + SizeUnits[2];
        }

        // For example, 5000000000 / 1048576000 is 4.77, printed as "5 GB".
        return (size / (float)1048576000).ToString("F0") + " " + SizeUnits[3];
    }

    object IFormatProvider.GetFormat(Type? formatType)
    {
        if (formatType == typeof(ICustomFormatter))
            return this;

        return null!;
    }

    private static string HandleOtherFormats(string format, object arg)
    {
        // The requested format is applied under the current culture, not the caller's provider.
        if (arg is IFormattable)
            return ((IFormattable)arg).ToString(format, CultureInfo.CurrentCulture);
        if (arg != null)
            return arg.ToString();

        return string.Empty;
    }
}
