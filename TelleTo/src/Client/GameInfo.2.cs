/*
 * Static helpers that gather per-session client facts and turn raw game strings into bounded
 * values for outgoing messages. GameVersion, LocalSteamId, WorldUid and WorldName read the game or
 * Steam and fall back to fixed strings. Prefab, Identifier, Clip, StripRichText and the Clamp
 * overloads normalise text and numbers, and Sha256Hex hashes byte parts in order. The only state
 * kept between calls is the reflection cache used by LocalSteamId.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelleTo.Client
{
    /// <summary>Client values that never change within a session, computed once.</summary>
    internal static class GameInfo
    {
        /// <summary>
        /// Returned by LocalSteamId whenever no positive id can be read.
        /// </summary>
        public const string PlaceholderSteamId = "76561197960265728";

        // Version.GetVersionString() can prefix a build tag/branch; the contract wants 1-4 numeric dot segments.
        private static readonly Regex GameVersionPattern = new Regex(@"^\d{1,4}(\.\d{1,5}){1,3}$");
        /// <summary>
        /// Matches any character outside letters, digits, underscore, dot and hyphen; Prefab turns
        /// each one into an underscore.
        /// </summary>
        private static readonly Regex PrefabBad = new Regex(@"[^A-Za-z0-9_.-]");
        /// <summary>
        /// A stricter set for Identifier, so dots and hyphens are replaced as well.
        /// </summary>
        private static readonly Regex IdBad = new Regex(@"[^A-Za-z0-9_]");

        private static MethodInfo _getSteamId;   // Steamworks.SteamUser.GetSteamID() — reflection keeps this mod Steam-free
        private static FieldInfo _steamIdField;  // the struct's m_SteamID

        public static string GameVersion()
        {
            string v = null;
            try { v = Version.CurrentVersion.ToString(); } catch (Exception) { }
            // The second source is tried only when the first threw, was null or failed the strict
            // pattern. If this second call throws, v keeps the first value and still goes through
            // the extraction below.
            if (v == null || !GameVersionPattern.IsMatch(v))
                try { v = Version.GetVersionString(false); } catch (Exception) { }
            if (v != null && !GameVersionPattern.IsMatch(v))
            {
                // The unanchored match pulls the first version-like run out of a decorated string,
                // so "branch-0.217.46" gives "0.217.46". When there is no such run, v becomes null
                // and the result falls back to "0.0.0".
                var m = Regex.Match(v, @"\d{1,4}(\.\d{1,5}){1,3}");
                v = m.Success ? m.Value : null;
            }
            return v ?? "0.0.0";
        }

        /// <summary>Resolved by reflection: the mod must load even when the Steam API isn't available.</summary>
        public static string LocalSteamId()
        {
            try
            {
                // Once the method is cached, the assembly scan is not repeated, even if the field
                // lookup came back null.
                if (_getSteamId == null)
                {
                    // Scans every loaded assembly for the Steamworks type. An assembly whose type
                    // lacks a parameterless static GetSteamID is passed over, and the scan
                    // continues.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var t = asm.GetType("Steamworks.SteamUser", false);
                        if (t == null) continue;
                        _getSteamId = t.GetMethod("GetSteamID", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                        if (_getSteamId != null) { _steamIdField = _getSteamId.ReturnType.GetField("m_SteamID"); break; }
                    }
                }
                if (_getSteamId != null && _steamIdField != null)
                {
                    var id = _getSteamId.Invoke(null, null);
                    // Invoke returns the id struct boxed, and its m_SteamID field is read and
                    // converted. A zero value falls through to the placeholder, as does any
                    // exception.
                    var v = Convert.ToUInt64(_steamIdField.GetValue(id));
                    if (v > 0) return v.ToString();
                }
            }
            catch (Exception) { }
            return PlaceholderSteamId;
        }

        public static string WorldUid()
        {
            // Gives "0" until the network instance exists.
            return ZNet.instance == null ? "0" : ZNet.instance.GetWorldUID().ToString();
        }

        public static string WorldName()
        {
            string n = null;
            try { n = ZNet.instance?.GetWorldName(); } catch (Exception) { }
            // A null, empty or throwing read becomes "unknown", and the result is at most 64
            // chars.
            return Clip(string.IsNullOrEmpty(n) ? "unknown" : n, 64);
        }

        /// <summary>A usable prefab string, or null when nothing survives the cleaning.</summary>
        public static string Prefab(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var s = raw.Trim();
            // Trim runs first, so only a suffix at the very end is cut. A space before the suffix
            // survives as an underscore: "Foo (Clone)" becomes "Foo_".
            if (s.EndsWith("(Clone)", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 7);
            s = PrefabBad.Replace(s, "_");
            if (s.Length > 96) s = s.Substring(0, 96);
            // Replacement keeps the length, so null only comes from an all-whitespace input or one
            // that was exactly "(Clone)".
            return s.Length == 0 ? null : s;
        }

        /// <summary>An identifier: null when nothing survives the cleaning.</summary>
        public static string Identifier(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // There is no trimming here, so spaces become underscores too, and a max of zero
            // yields null.
            var s = IdBad.Replace(raw, "_");
            if (s.Length > max) s = s.Substring(0, max);
            return s.Length == 0 ? null : s;
        }

        /// <summary>Bounded string that never ends mid-surrogate (would break the server's UTF-8 decoder).</summary>
        public static string Clip(string s, int max)
        {
            if (s == null) return "";
            if (s.Length <= max) return s;
            int end = max;
            // If the cut would split a surrogate pair, the high half is dropped too, so the result
            // can be max-1 long. With a pair at indexes 2 and 3 and max 3, only the first two
            // chars are kept.
            if (char.IsHighSurrogate(s[end - 1])) end--;
            return s.Substring(0, end);
        }

        /// <summary>Localisation may carry rich-text tags; the contract wants plain names.</summary>
        public static string StripRichText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Removes angle-bracket tags with 1 to 32 inner chars, then trims, so
            // "<color=yellow>Sword</color>" gives "Sword". Null or empty input comes back
            // unchanged.
            return Regex.Replace(s, @"<[^>]{1,32}>", "").Trim();
        }

        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        /// <summary>
        /// NaN maps to min because every comparison with NaN is false, and it would otherwise pass
        /// straight through.
        /// </summary>
        public static double Clamp(double v, double min, double max) { return double.IsNaN(v) ? min : v < min ? min : v > max ? max : v; }

        /// <summary>SHA-256 hex of the given parts, hashed in order.</summary>
        public static string Sha256Hex(params byte[][] parts)
        {
            using (var h = SHA256.Create())
            {
                // Feeding the parts one after another equals hashing their concatenation. The
                // empty final block finishes the hash, and the 32-byte digest becomes 64 lowercase
                // hex chars.
                foreach (var p in parts) h.TransformBlock(p, 0, p.Length, null, 0);
                h.TransformFinalBlock(new byte[0], 0, 0);
                var sb = new StringBuilder(64);
                foreach (var b in h.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
