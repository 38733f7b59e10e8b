/*
 * Holds an atlas descriptor and a table of icon rectangles keyed by prefab. It reads that table
 * from JSON, writes it back, and copies matching rectangles onto a recipes message. TryParse fails
 * the whole map for a bad header, atlas descriptor or icon count, or when no icon survives; a bad
 * icon entry is only counted in Rejected and skipped. ToJson writes icons in the ordinal order of
 * the sorted dictionary. Apply looks up every station and piece prefab and stamps the atlas
 * descriptor on the message only when at least one matched.
 */
namespace TelleTo.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TelleTo.Contract;

    /// <summary>
    /// The tool's half of the atlas exchange: publishes it for the mod, reads it back, and merges
    /// it into a pieces message from the atlas coordinates.
    /// </summary>
    public sealed class PieceIconMap
    {
        /// <summary>
        /// This limit is checked before any entry is read, so an oversized map is refused as a
        /// whole rather than truncated.
        /// </summary>
        public const int MaxIcons = 8192;

        public string GameVersion;
        public BinaryRef Atlas;
        public string ServerModSet;
        /// <summary>Entries dropped by the reader's own rules — never the whole file, by design.</summary>
        public int Rejected;
        /// <summary>
        /// Gives the first 12 characters of the hash, or fewer if it is shorter, and "?" when there
        /// is no hash.
        /// </summary>
        public string Sha12 => Atlas?.Sha256 != null ? Atlas.Sha256.Substring(0, System.Math.Min(12, Atlas.Sha256.Length)) : "?";
        /// <summary>Prefab → (x, y, w, h), ordinal-sorted so a file is comparable run to run.</summary>
        public SortedDictionary<string, int[]> Icons = new SortedDictionary<string, int[]>(System.StringComparer.Ordinal);

        /// <summary>
        /// Needs two to four dot-separated numeric parts, so "1" fails and "1.2.3" passes.
        /// </summary>
        private static readonly Regex GameVersionPattern = new Regex(@"^\d{1,4}(\.\d{1,5}){1,3}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only lowercase hex is accepted, so an uppercase hash fails the whole map.
        /// </summary>
        private static readonly Regex Sha256 = new Regex("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);

        public static bool TryParse(string json, out PieceIconMap map, out string error)
        {
            map = null; error = null;
            JObject root;
            try { root = MessageJson.Parse(json) as JObject; }
            catch (System.Exception e) { error = "not JSON: " + e.Message; return false; }
            // A JSON array or scalar at the root fails the cast to JObject and gives null.
            if (root == null) { error = "not a JSON object"; return false; }
            PieceIconMap m = new PieceIconMap { GameVersion = Str(root["gameVersion"]), ServerModSet = Str(root["serverModSet"]) };
            if (m.GameVersion == null || !GameVersionPattern.IsMatch(m.GameVersion)) { error = "gameVersion missing or malformed"; return false; }
            JObject atlas = root["atlas"] as JObject;
            if (atlas == null) { error = "atlas missing"; return false; }
            // Numeric fields that are absent or not integers become 0, which the range checks
            // below then reject.
            m.Atlas = new BinaryRef { Sha256 = Str(atlas["sha256"]), ByteLength = (int)(Int(atlas["byteLength"]) ?? 0), ContentType = Str(atlas["contentType"]), Width = (int)(Int(atlas["width"]) ?? 0), Height = (int)(Int(atlas["height"]) ?? 0) };
            if (m.Atlas.Sha256 == null || !Sha256.IsMatch(m.Atlas.Sha256)) { error = "atlas.sha256 is not 64 lowercase hex"; return false; }
            if (m.Atlas.ContentType != "image/png") { error = "atlas.contentType is not image/png"; return false; }
            if (m.Atlas.ByteLength < 1 || m.Atlas.ByteLength > Caps.BinaryMaxBytes) { error = "atlas.byteLength out of range"; return false; }
            if (m.Atlas.Width < 1 || m.Atlas.Width > Caps.BinaryEdgeMax || m.Atlas.Height < 1 || m.Atlas.Height > Caps.BinaryEdgeMax) { error = "atlas size out of range"; return false; }
            JObject icons = root["icons"] as JObject;
            if (icons == null) { error = "icons missing"; return false; }
            if (icons.Count > MaxIcons) { error = "more than " + MaxIcons + " icons"; return false; }
            // A malformed entry costs that icon only.
            foreach (JProperty p in icons.Properties())
            {
                JArray r = p.Value as JArray;
                // An entry must be an array of exactly four integers inside Int32 range; anything
                // else makes v or one of its elements null.
                int?[] v = r != null && r.Count == 4 ? new[] { Int(r[0]), Int(r[1]), Int(r[2]), Int(r[3]) } : null;
                // x and y must be 0 to 16383 and w and h 1 to 512, and the rectangle must fit
                // inside the atlas. For example, in a 1024-wide atlas, x 1000 with w 32 reaches
                // 1032 and is rejected.
                if (!Names.IsPrefab(p.Name) || v == null || v[0] == null || v[1] == null || v[2] == null || v[3] == null
                    || v[0] < 0 || v[0] > 16383 || v[1] < 0 || v[1] > 16383 || v[2] < 1 || v[2] > 512 || v[3] < 1 || v[3] > 512
                    || v[0] + v[2] > m.Atlas.Width || v[1] + v[3] > m.Atlas.Height)
                { m.Rejected++; continue; }
                m.Icons[p.Name] = new[] { (int)v[0], (int)v[1], (int)v[2], (int)v[3] };
            }
            // A map whose every entry was rejected is refused, since Apply would have nothing to
            // stamp.
            if (m.Icons.Count == 0) { error = "no usable icon"; return false; }
            map = m; return true;
        }

        public static bool TryParse(byte[] utf8, out PieceIconMap map, out string error)
        {
            // An exception while decoding the bytes is reported as "not UTF-8" instead of being
            // thrown.
            try { return TryParse(MessageJson.Utf8NoBom.GetString(utf8), out map, out error); }
            catch (System.Exception e) { map = null; error = "not UTF-8: " + e.Message; return false; }
        }

        public string ToJson()
        {
            JObject icons = new JObject();
            foreach (KeyValuePair<string, int[]> kv in Icons) icons[kv.Key] = new JArray(kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3]);
            JObject root = new JObject { ["gameVersion"] = GameVersion, ["atlas"] = JObject.FromObject(Atlas), ["icons"] = icons };
            // serverModSet is written only when set, so a map read back from this output still has
            // it null.
            if (ServerModSet != null) root["serverModSet"] = ServerModSet;
            return root.ToString(Formatting.None);
        }

        /// <summary>Stamps the atlas descriptor onto the message and each mapped piece or station.
        /// Returns how many were mapped.</summary>
        public static int Apply(RecipesMessage msg, PieceIconMap map, out int candidates)
        {
            // candidates is set before the early return, so callers get the total even when
            // nothing is mapped.
            candidates = msg.Stations.Count + msg.Pieces.Count;
            if (map == null || map.Atlas == null || map.Icons.Count == 0) return 0;
            int mapped = 0;
            foreach (CraftingStationDef s in msg.Stations) { AtlasIcon ic; if (Lookup(map, s.Prefab, out ic)) { s.Icon = ic; mapped++; } }
            foreach (PieceDef d in msg.Pieces) { AtlasIcon ic; if (Lookup(map, d.Prefab, out ic)) { d.Icon = ic; mapped++; } }
            // A fresh descriptor is built with a fixed content type instead of sharing the map's
            // instance.
            if (mapped > 0) msg.Atlas = new BinaryRef { Sha256 = map.Atlas.Sha256, ByteLength = map.Atlas.ByteLength, ContentType = "image/png", Width = map.Atlas.Width, Height = map.Atlas.Height };
            return mapped;
        }

        private static bool Lookup(PieceIconMap map, string prefab, out AtlasIcon icon)
        {
            icon = null; int[] v;
            // Lookup is exact and ordinal, and a null prefab never matches.
            if (prefab == null || !map.Icons.TryGetValue(prefab, out v)) return false;
            icon = new AtlasIcon { X = v[0], Y = v[1], W = v[2], H = v[3] }; return true;
        }

        /// <summary>
        /// Only string tokens count, so a number in a text field reads as null.
        /// </summary>
        private static string Str(JToken t) { JValue v = t as JValue; return v != null && v.Type == JTokenType.String ? (string)v : null; }
        // Integral and inside Int32; anything else is null.
        private static int? Int(JToken t) { JValue v = t as JValue; return v?.Value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : (int?)null; }
    }
}
