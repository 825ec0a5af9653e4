using System;
using System.Text;

namespace BraveRia.Text
{
    /// <summary>
    /// Conditional append helpers that return the same builder so calls can be chained.
    /// </summary>
    public static class AleStringBuilderExtension
    {
        /// <summary>
        /// Appends string if condition is true.
        /// </summary>
        /// <param name="builder">StringBuilder.</param>
        /// <param name="condition">Condition.</param>
        /// <param name="arg">Value.</param>
        public static StringBuilder AppendIf(this StringBuilder builder, bool condition, string? arg)
        {
            // A null arg is skipped even when the condition holds.
            if (condition && arg != null)
                builder.Append(arg);
            return builder;
        }

        /// <summary>
        /// Appends formatted string if condition is true.
        /// </summary>
        /// <param name="builder">StringBuilder.</param>
        /// <param name="condition">Condition.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Values.</param>
        public static StringBuilder AppendFormatIf(this StringBuilder builder, bool condition, string format, params string?[]? args)
        {
            // When the condition is false the format string is never parsed, so a malformed format
            // does not throw.
            if (!condition)
                return builder;
            // The string array is passed on as the object array of arguments, so each string fills
            // its own placeholder.
            builder.AppendFormat(format, args!);
            return builder;
        }

        /// <summary>
        /// Appends formatted string if condition is true.
        /// </summary>
        /// <param name="builder">StringBuilder.</param>
        /// <param name="condition">Condition.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Values.</param>
        public static StringBuilder AppendFormatIf(this StringBuilder builder, bool condition, string format, params object?[]? args)
        {
            if (condition)
                builder.AppendFormat(format, args!);
            return builder;
        }

        /// <summary>
        /// Appends formatted string if condition is true.
        /// </summary>
        /// <param name="builder">StringBuilder.</param>
        /// <param name="condition">Condition.</param>
        /// <param name="fmt">Format provider.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Values.</param>
        public static StringBuilder AppendFormatIf(this StringBuilder builder, bool condition, IFormatProvider? fmt, string format, params string?[]? args)
        {
            if (!condition)
                return builder;
            // A null provider makes AppendFormat use the current culture.
            builder.AppendFormat(fmt, format, args!);
            return builder;
        }

        /// <summary>
        /// Appends formatted string if condition is true.
        /// </summary>
        /// <param name="builder">StringBuilder.</param>
        /// <param name="condition">Condition.</param>
        /// <param name="fmt">Format provider.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Values.</param>
        public static StringBuilder AppendFormatIf(this StringBuilder builder, bool condition, IFormatProvider? fmt, string format, params object?[]? args)
        {
            if (condition)
                builder.AppendFormat(fmt, format, args!);
            return builder;
        }
    }
}
