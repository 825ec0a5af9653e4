// Stand-in for the Android platform: Android.Text (text with spans, HTML text, text-change events).
using System.Net;
using System.Text.RegularExpressions;
using Java.Lang;

namespace Android.Text
{
    public interface ISpanned : ICharSequence
    {
    }

    public interface ISpannable : ISpanned
    {
        void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags);
    }

    public interface IEditable : ISpannable
    {
    }

    [Flags]
    public enum SpanTypes
    {
        InclusiveExclusive = 0x11,
        ExclusiveExclusive = 0x21,
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0,
        ModeCompact = 63,
    }

    /// <summary>Text with spans (size, style...) over ranges of it; the spans are kept, not drawn.</summary>
    public class SpannableString : Java.Lang.Object, ISpannable
    {
        private readonly List<(Java.Lang.Object What, int Start, int End)> _Spans = new();

        public SpannableString(string source) : base(source)
        {
        }

        internal IReadOnlyList<(Java.Lang.Object What, int Start, int End)> Spans => _Spans;

        /// <summary>
        /// Flags are ignored, and setting a span that is already attached adds a second entry;
        /// Android keeps the flags and moves an attached span to its new range.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            var length = ToString().Length;
            if (start < 0 || end > length || start > end)
            {
                throw new IndexOutOfBoundsException($"setSpan ({start} ... {end}) ends beyond length {length}");
            }

            _Spans.Add((what, start, end));
        }
    }

    internal sealed class Editable : SpannableString, IEditable
    {
        public Editable(string text) : base(text)
        {
        }
    }

    public static class Html
    {
        private static readonly Regex _Break = new(@"<br\s*/?>|</p>", RegexOptions.IgnoreCase);
        private static readonly Regex _Tag = new(@"<[^>]+>");

        /// <summary>The text of an HTML fragment: line breaks kept, tags dropped, entities decoded.</summary>
        public static ISpanned FromHtml(string source, FromHtmlOptions flags)
        {
            // No spans are made and the flags are ignored: every tag, bold and links included, is
            // dropped to plain text, whereas Android turns them into styled spans.
            var text = _Break.Replace(source ?? "", "\n");
            text = WebUtility.HtmlDecode(_Tag.Replace(text, ""));
            return new SpannableString(text);
        }
    }

    public static class TextUtils
    {
        public static bool IsEmpty(ICharSequence str) => str == null || str.ToString().Length == 0;

        public static bool IsEmpty(string str) => string.IsNullOrEmpty(str);
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(ICharSequence text, int start, int beforeCount, int afterCount)
        {
            Text = text?.ToString().Select(c => c) ?? Enumerable.Empty<char>();
            Start = start;
            BeforeCount = beforeCount;
            AfterCount = afterCount;
        }

        public IEnumerable<char> Text { get; }

        public int Start { get; }

        public int BeforeCount { get; }

        public int AfterCount { get; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(IEditable editable)
        {
            Editable = editable;
        }

        public IEditable Editable { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod : Runtime.IJavaObject
    {
    }

    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
    {
        private static readonly LinkMovementMethod _Instance = new();

        public static IMovementMethod Instance => _Instance;
    }
}

namespace Android.Text.Style
{
    public abstract class CharacterStyle : Java.Lang.Object
    {
    }

    public abstract class MetricAffectingSpan : CharacterStyle
    {
    }

    public class RelativeSizeSpan : MetricAffectingSpan
    {
        public RelativeSizeSpan(float proportion)
        {
            SizeChange = proportion;
        }

        public float SizeChange { get; }
    }
}
