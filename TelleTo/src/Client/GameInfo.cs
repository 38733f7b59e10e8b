using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;

namespace TelleTo.Client
{
    // The handful of game facts the client half reports: its version, the local
    // SteamID64, the current world's uid and name. Kept in one place so the rest
    // of the plugin never touches the game's Version/Steamworks statics directly.
    internal static class GameInfo
    {
        // Reported when the local SteamID cannot be read.
        public const string PlaceholderSteamId = Caps.SteamId64Min;

        /// <summary>
        /// Matches "0.221.6" or "0.221", not "1.2.3.4.5" or "0.221.6 (release)".
        /// </summary>
        private static readonly Regex GameVersionPattern = new Regex(@"^\d{1,4}(\.\d{1,5}){1,3}$");
        private static readonly Regex PrefabBad = new Regex(@"[^A-Za-z0-9_.-]");
        private static readonly Regex IdBad = new Regex(@"[^A-Za-z0-9_]");

        // `Version.CurrentVersion.ToString()` first; if that fails or does not
        // look like a dotted version, GetVersionString(false), from which only
        // the number is kept.
        public static string GameVersion()
        {
            string s = null;
            // A throwing accessor just falls through to the next source.
            try { s = Version.CurrentVersion.ToString(); } catch { }
            if (s == null || !GameVersionPattern.IsMatch(s))
            {
                try { s = Version.GetVersionString(false); } catch { }
            }
            // Also reached when the first source gave a non-matching string and the second threw;
            // the number is then taken from the first string.
            if (s != null && !GameVersionPattern.IsMatch(s))
            {
                // "Valheim 0.221.6" / "0.221.6 (release)": keep just the number.
                Match m = Regex.Match(s, @"\d{1,4}(\.\d{1,5}){1,3}");
                s = m.Success ? m.Value : null;
            }
            return s ?? "0.0.0";
        }

        // Cached members for the Steamworks.NET bridge. Looking the type up is a
        // linear scan over every loaded assembly, so do it once.
        private static MethodInfo _getSteamId;
        private static FieldInfo _steamIdField;

        // SteamUser.GetSteamID().m_SteamID via reflection. Falls back to the
        // placeholder constant.
        public static string LocalSteamId()
        {
            try
            {
                // Caching happens only when SteamUser is found, so without it the assembly scan
                // repeats on every call.
                if (_getSteamId == null)
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type t = a.GetType("Steamworks.SteamUser", false);
                        if (t == null) continue;
                        _getSteamId = t.GetMethod("GetSteamID", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (_getSteamId != null)
                        {
                            // Without the field, the method stays cached and every later call
                            // returns the placeholder.
                            _steamIdField = _getSteamId.ReturnType.GetField("m_SteamID");
                            break;
                        }
                    }
                }
                if (_getSteamId != null && _steamIdField != null)
                {
                    object steamId = _getSteamId.Invoke(null, null);
                    ulong v = Convert.ToUInt64(_steamIdField.GetValue(steamId));
                    // A zero id counts as unreadable.
                    if (v > 0) return v.ToString();
                }
            }
            catch (Exception) { }
            return PlaceholderSteamId;
        }

        // ZNet.GetWorldUID(), or "0" without a ZNet.
        public static string WorldUid()
        {
            return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0";
        }

        // ZNet.GetWorldName(): the name as typed on the start screen. Display
        // only.
        public static string WorldName()
        {
            string name = null;
            try { name = ZNet.instance?.GetWorldName(); } catch { }
            // An empty or throwing name becomes "unknown"; at most 64 UTF-16 units.
            return Clip(string.IsNullOrEmpty(name) ? "unknown" : name, 64);
        }

        // A prefab name for the wire: "(Clone)" removed, anything outside
        // ASCII letters, digits, '_', '.' and '-' replaced, clipped to 96.
        public static string Prefab(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string s = raw.Trim();
            // Trim first, so trailing spaces do not hide the suffix. 7 is the length of "(Clone)":
            // "Wood(Clone)" becomes "Wood".
            if (s.EndsWith("(Clone)", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 7);
            // For example, "Iron Nails" becomes "Iron_Nails".
            s = PrefabBad.Replace(s, "_");
            if (s.Length > 96) s = s.Substring(0, 96);
            // A raw value of just "(Clone)" ends up empty and yields null.
            return s.Length == 0 ? null : s;
        }

        // A loose vanilla token (category, locale, achievement name): keep the
        // characters that can legitimately appear, clipped to the bound.
        public static string Identifier(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Unlike Prefab, '.' and '-' are replaced too.
            string s = IdBad.Replace(raw, "_");
            if (s.Length > max) s = s.Substring(0, max);
            return s.Length == 0 ? null : s;
        }

        // Clip to a contract field's maximum length. A clipped high surrogate is
        // dropped instead, so the result stays valid UTF-16.
        public static string Clip(string s, int max)
        {
            if (s == null) return "";
            if (s.Length <= max) return s;
            int cut = max;
            // Example: with max 64 and a high surrogate at index 63, 63 units are returned. Needs
            // max >= 1 whenever s is longer than max.
            if (char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut);
        }

        // Removes short rich-text tags from a string.
        public static string StripRichText(string s)
        {
            // "<color=yellow>Bronze</color>" becomes "Bronze". Tags longer than 32 characters are
            // left in place.
            return s == null ? s : Regex.Replace(s, @"<[^>]{1,32}>", "").Trim();
        }

        public static int Clamp(int v, int min, int max)
        {
            return v < min ? min : v > max ? max : v;
        }

        public static double Clamp(double v, double min, double max)
        {
            // NaN fails both comparisons and would pass through unchanged, so it is mapped to min.
            if (double.IsNaN(v)) return min;
            return v < min ? min : v > max ? max : v;
        }

        // SHA-256 of the inputs as raw bytes in the order given, lowercase hex —
        // no separator byte inserted.
        public static string Sha256Hex(params byte[][] parts)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Parts are concatenated: ("ab","c") and ("a","bc") hash alike, so callers add
                // their own separators, as ModSetHash does with "\n".
                foreach (byte[] part in parts) sha.TransformBlock(part, 0, part.Length, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                var sb = new StringBuilder(64);
                foreach (byte b in sha.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
