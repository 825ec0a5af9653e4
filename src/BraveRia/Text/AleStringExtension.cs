using System;

namespace BraveRia.Text;

/// <summary>
/// Some useful string extension methods.
/// </summary>
public static class AleStringExtension
{
    /// <summary>
    /// Skips blanks and, optionally, end of lines.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <param name="pos">Starting position.</param>
    /// <param name="crlf">If <see langword="true"/>, skip end of lines too.</param>
    /// <returns>New position.</returns>
    public static int SkipBlanks(this string text, int pos, bool crlf)
    {
        // Null or empty text gives 0 whatever pos is.
        if (string.IsNullOrEmpty(text))
            return 0;

        int len = text.Length;

        // A position past the end returns the length, and a negative one starts at 0.
        if (pos >= len)
            return len;
        if (pos < 0)
            pos = 0;

        if (crlf)
        {
            while (pos < len && char.IsWhiteSpace(text[pos]))
                pos++;
        }
        else
        {
            // CR and LF stop the scan here, so the caller still sees the line break.
            while (pos < len && char.IsWhiteSpace(text[pos]) && (text[pos] != '\n' && text[pos] != '\r'))
                pos++;
        }

        return pos;
    }

    /// <summary>
    /// Skip to end of the current line.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <param name="pos">Starting position.</param>
    /// <returns>New position.</returns>
    public static int SkipToEoln(this string text, int pos)
    {
        // Returns the index of the first CR or LF, not past it, or the length if there is none.
        // Null text throws here, unlike SkipBlanks.
        int len = text.Length;
        if (pos < 0)
            pos = 0;
        if (pos >= len)
            return len;
        
        int res = text.IndexOfAny(['\r', '\n'], pos);

        if (res < 0)
            res = len;

        return res;
    }

    /// <summary>
    /// Skip to start of next line.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <param name="pos">Starting position.</param>
    /// <param name="skipEmpty">If <see langword="true"/>, skip empty lines.</param>
    /// <returns>New position.</returns>
    public static int ToNextLine(this string text, int pos, bool skipEmpty)
    {
        int len = text.Length;
        
        if (pos < 0)
            pos = 0;
        
        if (pos >= len)
            return len;

        int res;

        // Consumes the whole run of CR and LF characters, so empty lines are skipped. A line
        // holding only spaces still counts as a line.
        if (skipEmpty)
        {
            res = text.IndexOfAny(['\r', '\n'], pos);
            if (res >= 0)
            {
                do
                {
                    res++;
                    if (res >= len)
                        break;
                }
                while (text[res] == '\r' || text[res] == '\n');
            }
            else
            {
                res = len;
            }    
        }
        else if ((res = text.IndexOfAny(['\r', '\n'], pos)) >= 0)
        {
            // Exactly one break is consumed: CR, LF or a CRLF pair. From 0, "a\r\nb" gives 3.
            // "\n\r" counts as two breaks.
            res++;
            if (text[res - 1] == '\r' && res < len && text[res] == '\n')
                res++;
        }
        else
        {
            res = len;
        }

        return res;
    }

    /// <summary>
    /// Skips delimiter, if any.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <param name="pos">Starting position.</param>
    /// <param name="delimiter">Delimiter character.</param>
    /// <returns>New position if found, text length if the end of text is reached, or -(text length) if not found.</returns>
    public static int SkipDelimiter(this string text, int pos, char delimiter)
    {
        // Callers tell the cases apart by sign: a negative result means another character stood
        // where the delimiter was expected. Blanks on both sides of the delimiter are skipped, but
        // line breaks are not.
        int len = text.Length;
        if ((pos = SkipBlanks(text, pos, false)) >= len)
            return len;
        if (text[pos] != delimiter)
            return -len;
        return SkipBlanks(text, pos + 1, false);
    }

    /// <summary>
    /// Escapes string.
    /// </summary>
    /// <param name="text">Source text.</param>
    /// <returns>Escaped text.</returns>
    public static string Escape(this string text)
    {
        // Null or whitespace-only text comes back unchanged. The ampersand is replaced first so
        // the entities added by later replacements are not escaped again.
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;")
                ;
        }
        else return text;
    }

    public static string? TextBefore(this string? text, string beforeWhat)
    {
        // "key=val" with "=" gives "key". The result is null when text is empty, the marker is
        // absent or at index 0. An empty marker returns the whole text.
        int i = !string.IsNullOrEmpty(text)
            ? string.IsNullOrEmpty(beforeWhat) ? text.Length : text.IndexOf(beforeWhat)
            : -1;

        return i > 0 ? text![..i] : null;
    }

    public static string? TextBefore(this string? text, char beforeWhat)
    {
        int i = !string.IsNullOrEmpty(text) 
            ? text.IndexOf(beforeWhat) 
            : -1;
        return i > 0 ? text![..i] : null;
    }

    public static string? TextAfter(this string? text, string afterWhat)
    {
        // "key=val" with "=" gives "val". The result is null when the marker is absent or nothing
        // follows it. An empty marker also yields null because i stays 0.
        int i = -1;
        if (!string.IsNullOrEmpty(text))
        {
            if (string.IsNullOrEmpty(afterWhat))
                i = 0;
            else if ((i = text.IndexOf(afterWhat)) >= 0)
                i += afterWhat.Length;
        }
        return i > 0 && i < text!.Length ? text[i..] : null;
    }

    public static string? TextAfter(this string? text, char afterWhat)
    {
        // A missing character makes IndexOf + 1 equal 0, which the check below turns into null.
        int i = !string.IsNullOrEmpty(text) 
            ? text.IndexOf(afterWhat) + 1
            : -1;
        return i > 0 && i < text!.Length ? text[i..] : null;
    }
}
