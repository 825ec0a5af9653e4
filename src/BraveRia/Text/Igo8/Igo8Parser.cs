/*
 * Parses one delimited camera record per call from Text into the public properties and returns the
 * offset for the next call, or -1 when only whitespace remains. The scan splits the line into up
 * to eight column ranges in _Items. It stops at a line break or a comment token, and text after
 * ExtraDataMarker becomes the current column. The column count then decides whether the first
 * column is an id and how many optional fields follow. Callers set Text, then call ParseNext
 * repeatedly, feeding back each result until -1, and check Error after each call.
 */
using System;
using System.Globalization;

namespace BraveRia.Text.Igo8;

public class Igo8Parser
{
    /// <summary>
    /// Written through Text, which also clears Error.
    /// </summary>
    protected string _Text = null!;
    /// <summary>
    /// One column as a start offset and length into _Text, so no substring is made until a field is
    /// parsed.
    /// </summary>
    protected struct TextRange
    {
        public int Index;
        public int Length;

        public readonly string GetSpanText(string text) =>
            text.Substring(Index, Length);

        public readonly ReadOnlySpan<char> AsSpan(string text) =>
            text.AsSpan(Index, Length);

        /// <summary>
        /// -1 marks a column that the current line never reached.
        /// </summary>
        public void Reset()
        {
            Index = -1;
            Length = -1;
        }
    }

    /// <summary>
    /// Eight slots cap a line at eight columns; a ninth sets Error 1.
    /// </summary>
    protected TextRange[] _Items = new TextRange[8];
    /// <summary>
    /// A fresh NumberFormatInfo is culture-independent, so numbers always use '.' as decimal
    /// separator.
    /// </summary>
    protected NumberFormatInfo _NumFormat = new NumberFormatInfo();

    #region Output fields

    /// <summary>
    /// Speed camera id
    /// </summary>
    public string Id { get; protected set; } = null!;

    /// <summary>
    /// Longitude
    /// </summary>
    public double Longitude { get; protected set; }

    /// <summary>
    /// Latitude
    /// </summary>
    public double Latitude { get; protected set; }

    /// <summary>
    /// POI type according to internal iGO key
    /// </summary>
    public int CamType { get; protected set; }

    /// <summary>
    /// Speed limit (in kph)
    /// </summary>
    public double SpeedLimit { get; protected set; }

    /// <summary>
    /// Direction type (0 - omni, 1 - one, 2 - two)
    /// </summary>
    public int DirectionType { get; protected set; }

    /// <summary>
    /// Camera/measure direction
    /// </summary>
    public double Direction { get; protected set; }

    /// <summary>
    /// Extra description (if any)
    /// </summary>
    public string? ExtraData { get; protected set; }

    /// <summary>
    /// Parsing error or zero on success
    /// </summary>
    public int Error { get; protected set; }
    #endregion

    /// <summary>
    /// Text to process.
    /// </summary>
    public string Text
    {
        get => _Text;
        set 
        { 
            _Text = value;
            Error = 0;
        }
    }

    /// <summary>
    /// Camera properties delimiter
    /// </summary>
    public char Delimiter { get; set; } = ',';

    /// <summary>
    /// Extra data description marker.
    /// </summary>
    public char ExtraDataMarker { get; set; } = '#';

    /// <summary>
    /// Comments token.
    /// </summary>
    public string[] Comments { get; set; } = ["//", "%"];

    /// <summary>
    /// Returns the offset of the first '\r' or '\n' at or after index, or len if there is none.
    /// </summary>
    protected int SkipToEOLN(int index, int len)
    {
        while (index < len && _Text[index] != '\r' && _Text[index] != '\n')
            index++;
        return index;
    }

    /// <summary>
    /// Parses next camera description.
    /// </summary>
    /// <param name="index">Starting position.</param>
    /// <returns>Next parse start position.</returns>
    /// <remarks>Result of parsing is stored in the properties starting with a capital letter.</remarks>
    public int ParseNext(int index)
    {
        Error = 0;

        if (index < 0)
            index = 0;

        if (string.IsNullOrEmpty(_Text) || index >= _Text.Length)
            return -1;

        int len = _Text.Length;

        int i = index;

        // Leading whitespace, blank lines included, is skipped; this also consumes the terminator
        // left by the previous call.
        while (i < len && char.IsWhiteSpace(_Text[i]))
            i++;

        if (i >= len)
            return -1;

        // Clears ranges so lengths from the previous line cannot leak into this one.
        for (int k=0; k<_Items.Length; k++)
            _Items[k].Reset();

        int itemIndex = 0;
        bool extraData = false;
        bool eofound = false;
        char ch;

        _Items[0].Index = i;

        while (i < len && !eofound)
        {
            // A delimiter closes the current column; the following blanks, but not line breaks,
            // are skipped so the next column starts at its content.
            if ((ch = _Text[i]) == Delimiter)
            {
                _Items[itemIndex].Length = i - _Items[itemIndex].Index;

                itemIndex++;
                // On a ninth column, the rest of the line is discarded and no fields are parsed.
                if (itemIndex >= _Items.Length)
                {
                    Error = 1; // too many columns
                    itemIndex--;
                    i = SkipToEOLN(i, len);
                    break;
                }

                i++;
                while (i < len && char.IsWhiteSpace(_Text[i]) && (ch = _Text[i]) != '\r' && ch != '\n')
                    i++;
                _Items[itemIndex].Index = i;
                continue;
            }

            // Everything after the marker up to the line end, delimiters and comment tokens
            // included, becomes the current column's text.
            if (ch == ExtraDataMarker)
            {
                _Items[itemIndex].Index = ++i;
                i = SkipToEOLN(i, len);
                _Items[itemIndex].Length = i - _Items[itemIndex].Index;
                extraData = true;
                continue;
            }

            if (ch != '\r' && ch != '\n')
            {
                bool prefixFound = false;
                // Each Comments entry must be non-empty, since its first character is read. A
                // match ends the column before the token and drops the rest of the line.
                for (int prefixIndex = 0; prefixIndex < Comments.Length; prefixIndex++)
                {
                    if (ch != Comments[prefixIndex][0])
                        continue;

                    if (string.Compare(_Text, i, Comments[prefixIndex], 0, Comments[prefixIndex].Length) != 0)
                        continue;

                    _Items[itemIndex].Length = i - _Items[itemIndex].Index;
                    i = SkipToEOLN(i + Comments[prefixIndex].Length, len);
                    prefixFound = true;
                    eofound = true;
                    break;
                }

                if (!prefixFound)
                    i++;
                continue;
            }

            // A line break closes the column; i stays on the terminator, which is what gets
            // returned.
            _Items[itemIndex].Length = i - _Items[itemIndex].Index;
            eofound = true;
        }

        // The text ended without a terminator, so the last column runs to the end.
        if (!eofound)
            _Items[itemIndex].Length = i - _Items[itemIndex].Index;

        if (itemIndex != 0 && _Items[itemIndex].Length < 0)
            _Items[itemIndex].Length = 0;

        // itemIndex turns from last slot into column count.
        itemIndex++;
        index = i;

        if (Error == 0)
        {
            // A single column (no delimiter) is Error 1. Eight columns, or seven without extra
            // data, mean the first column is an id (delim 1); otherwise fields start at longitude,
            // so "16.01496,48.541883,1,50" reads as longitude, latitude, type 1, speed 50.
            if (itemIndex > 1)
            {
                int delim = 0;

                if (itemIndex > 7)
                    delim = 1;
                else if (itemIndex > 6)
                    delim = !extraData ? 1 : 0;
                else
                    delim = 0;

                try
                {
                    // Without an id column a new random GUID is made, so parsing the same line
                    // twice gives different ids.
                    if (delim > 0)
                    {
                        // Guid.Parse accepts the braced form and ToString rewrites it without
                        // braces; a malformed GUID throws and sets Error 2.
                        if (_Text[_Items[0].Index] == '{')            // id is enclosed in braces - remove them
                            Id = Guid.Parse(_Items[0].AsSpan(_Text)).ToString();
                        else
                            Id = _Items[0].GetSpanText(_Text).Trim();
                    }
                    else
                    {
                        // TomTom
                        Id = Guid.NewGuid().ToString();
                    }

                    // Out-of-range coordinates throw into the catch below, giving Error 2.
                    Longitude = double.Parse(_Items[delim].AsSpan(_Text), _NumFormat);
                    if (Math.Abs(Longitude) > 180)
                        throw new ArgumentOutOfRangeException(nameof(Longitude));

                    Latitude = double.Parse(_Items[delim + 1].AsSpan(_Text), _NumFormat);
                    if (Math.Abs(Latitude) > 90)
                        throw new ArgumentOutOfRangeException(nameof(Latitude));

                    // id;16.01496;48.541883;1;0

                    if (itemIndex > 5)
                    {
                        // file contains extended info

                        CamType = int.Parse(_Items[delim + 2].AsSpan(_Text));

                        // An empty speed column reads as 0 instead of failing the parse.
                        SpeedLimit = _Items[delim + 3].Length != 0 ? double.Parse(_Items[delim + 3].AsSpan(_Text), _NumFormat) : 0;

                        DirectionType = _Items[delim + 4].Length != 0 ? int.Parse(_Items[delim + 4].AsSpan(_Text)) : 0;

                        if (itemIndex > 6)
                        {
                            // Direction is read only when DirectionType is nonzero; otherwise it
                            // is 0.
                            Direction = (DirectionType != 0 && _Items[delim + 5].Length != 0) 
                                ? double.Parse(_Items[delim + 5].AsSpan(_Text), _NumFormat) 
                                : 0;

                            // C# % keeps the sign: 370 becomes 10, -370 becomes -10, 360 becomes
                            // 0.
                            if (Math.Abs(Direction) >= 360)
                                Direction %= 360;

                            // With eight columns and no marker, ExtraData stays null.
                            ExtraData = extraData ? _Items[delim + 6].GetSpanText(_Text).Trim() : null;
                        }
                        else
                        {
                            // Exactly six columns: longitude, latitude, type, speed, direction
                            // type and direction, with no id.
                            if (delim == 0)
                            {
                                // TomTom
                                Direction = (DirectionType != 0 && _Items[delim + 5].Length != 0)
                                    ? double.Parse(_Items[delim + 5].AsSpan(_Text), _NumFormat)
                                    : 0;
                                if (Math.Abs(Direction) >= 360)
                                    Direction %= 360;
                                ExtraData = null;
                            }
                            else
                            {
                                Direction = 0;
                                DirectionType = 0;
                                ExtraData = null;
                            }
                        }
                    }
                    else
                    {
                        // file contains only basic info

                        CamType = itemIndex > 2 ? int.Parse(_Items[delim + 2].AsSpan(_Text)) : 1;
                        // Two columns give CamType 1 and speed 0; three read the type; four also
                        // read the speed.
                        SpeedLimit = itemIndex > 3 && _Items[delim + 3].Length != 0 
                            ? double.Parse(_Items[delim + 3].AsSpan(_Text), _NumFormat) 
                            : 0;

                        // Basic records clear direction fields so a previous record's values do
                        // not carry over.
                        DirectionType = 0;
                        Direction = 0;
                        ExtraData = null;
                    }
                }
                catch
                {
                    // Properties set earlier in this call keep their new values after the failure.
                    Error = 2;
                }
            }
            else Error = 1;
        }

        // The offset is returned even after an error, so the caller can go on with the next line.
        return index;
    }
}
