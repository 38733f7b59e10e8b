namespace TelleTo.Core
{
    using System.Text.RegularExpressions;

    // Identifier hygiene. Prefab names are trimmed, lose the "(Clone)" suffix and keep only a
    // safe character set, so one object cannot survive as several keys.
    public static class Names
    {
        private static readonly Regex PrefabBad = new Regex(@"[^A-Za-z0-9_.-]", RegexOptions.CultureInvariant);
        private static readonly Regex IdBad = new Regex(@"[^A-Za-z0-9_]", RegexOptions.CultureInvariant);
        private static readonly Regex PrefabOk = new Regex(@"^[A-Za-z0-9_.-]{1,96}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Null, empty or all-whitespace input gives null. "(Clone)" is removed once, only at the
        /// end, after trimming. Bad characters become '_', so "Chest (Clone)" gives "Chest_".
        /// </summary>
        public static string Prefab(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string s = raw.Trim();
            if (s.EndsWith("(Clone)", System.StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 7);
            s = PrefabBad.Replace(s, "_");
            if (s.Length > 96) s = s.Substring(0, 96);
            // A non-null result always satisfies IsPrefab: it is 1 to 96 characters from the
            // allowed set.
            return s.Length == 0 ? null : s;
        }

        /// <summary>Recorded names are exactly these — every reader must reject anything else.</summary>
        public static bool IsPrefab(string s) => s != null && PrefabOk.IsMatch(s);

        /// <summary>
        /// Nothing is trimmed here; spaces become '_'. A max of zero yields null.
        /// </summary>
        public static string Identifier(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string s = IdBad.Replace(raw, "_");
            if (s.Length > max) s = s.Substring(0, max);
            return s.Length == 0 ? null : s;
        }

        /// <summary>Free-text cap that never ends a string in a lone high surrogate.</summary>
        public static string Clip(string s, int max)
        {
            if (s == null) return "";
            if (s.Length <= max) return s;
            int cut = max;
            // Needs max of at least 1 whenever s is longer than max. For example, max 64 with a
            // high surrogate at index 63 returns 63 characters.
            if (char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut);
        }

        /// <summary>Bounded before integer conversion.</summary>
        public static int Clamp(long v, int min, int max) => v < min ? min : (v > max ? max : (int)v);
        /// <summary>
        /// NaN maps to min rather than passing through.
        /// </summary>
        public static double Clamp(double v, double min, double max)
            => double.IsNaN(v) ? min : (v < min ? min : (v > max ? max : v));
    }
}
