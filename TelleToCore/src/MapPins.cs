namespace TelleTo.Core
{
    using System.Text.RegularExpressions;

    // Rules a map pin's text must obey: rich-text tags stripped, control characters replaced,
    // whitespace trimmed and the length capped.
    public static class MapPins
    {
        public const int LabelMax = 64;

        private const string TagNames =
            "b|i|u|s|color|size|sprite|mark|sub|sup|font|alpha|material|link|voffset|cspace|mspace"
            + "|pos|indent|line-height|line-indent|margin|align|rotate|noparse|nobr|lowercase|uppercase"
            + "|smallcaps|style|gradient|width";

        // A tag is stripped only when its name is followed by whitespace, '=' or '>', so text
        // such as `x<5>` survives. A tag with no '>' within 127 characters passes through.
        private static readonly Regex Tag = new Regex(
            @"</?(?:" + TagNames + @")(?=[\s=>])[^<>]{0,127}>"
            + @"|<#(?:[0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})>",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Besides Cc, this covers the line and paragraph separators and the bidi embedding,
        /// override and isolate marks.
        /// </summary>
        private static readonly Regex Control =
            new Regex(@"[\p{Cc}\u2028\u2029\u202A-\u202E\u2066-\u2069]+", RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole string must be an optional minus and digits; because of \z, a trailing newline
        /// does not match.
        /// </summary>
        private static readonly Regex Integer = new Regex(@"^-?[0-9]+\z", RegexOptions.CultureInvariant);

        /// <summary>The text a viewer draws: rich-text stripped, whitespace trimmed, capped.</summary>
        public static string Label(string localized)
        {
            if (string.IsNullOrEmpty(localized)) return "";
            string text = Tag.Replace(localized, "");
            // Control characters become spaces, not nothing, so separated words stay separated.
            text = Control.Replace(text, " ").Trim();
            // Clipping can leave a trailing space, hence TrimEnd. The result is at most 64
            // characters, or 63 when a surrogate pair straddles the cut.
            return Names.Clip(text, LabelMax).TrimEnd();
        }

        /// <summary>
        /// Only an owner id of zero counts as unshared; any other value, negative included, is
        /// shared.
        /// </summary>
        public static bool IsShared(long ownerId) => ownerId != 0;

        /// <summary>True when the pin type is known only by its integer value.</summary>
        public static bool IsUnnamedType(string enumName) => enumName != null && Integer.IsMatch(enumName);
    }
}
