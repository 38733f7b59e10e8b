/*
 * Turns the local player's minimap state into a MapMessage paired with a content hash. Capture
 * reads the explored array, checks its size against the contract limits and packs it into a
 * gzipped, base64 bitset. It does the same for shared exploration when any of it is set, then
 * collects saved pins through Pins. The hash covers the packed own and shared bitsets and one text
 * line per pin, so capture time and version fields never change it. Capture returns null when the
 * minimap or its explored data is missing or the size checks fail.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using TelleTo.Contract;
using TelleTo.Core;


using UnityEngine;

namespace TelleTo.Client
{
    // Captures exploration + pins from Minimap.instance as read-only reflection.
    internal static class MapCapture
    {
        /// <summary>
        /// The hash covers only map content, not the message's metadata.
        /// </summary>
        public sealed class Result
        {
            public MapMessage Message;
            public string ContentHash;
        }

        public static Result Capture(Player p)
        {
            var mm = Minimap.instance;
            if (mm == null) return null;

            var explored = GameAccess.Explored(mm);
            if (explored == null) return null;

            var size = mm.m_textureSize;
            // Texture size must lie inside the contract bounds before any array length is trusted.
            if (size < Caps.BitmapEdgeMin || size > Caps.BitmapEdgeMax)
            {
                Log.Warn($"minimap textureSize {size} outside the contract range; map not sent");
                return null;
            }
            // Exploration must be a square of size × size cells, for example 4,194,304 entries for
            // a 2048 texture.
            if (explored.Length != size * size)
            {
                Log.Warn($"minimap explored length {explored.Length} != {size}²; map not sent");
                return null;
            }

            var m = new MapMessage
            {
                ServerId = ClientHalf.PendingServerId,
                CapturedAt = MessageJson.Timestamp(DateTime.UtcNow),
                GameVersion = GameInfo.GameVersion(),
                ModVersion = "0.5.0",
                Character = new MapCharacterRef
                {
                    SteamId = GameInfo.LocalSteamId(),
                    PlayerId = p.GetPlayerID().ToString(),
                    WorldUid = GameInfo.WorldUid(),
                },
                Grid = new MapGrid
                {
                    TextureSize = size,
                    PixelSizeMetres = GameInfo.Clamp(mm.m_pixelSize, 0.001, 256),
                },
                BaseMap = null,
            };

            // The packed bytes are kept in raw so that the hash covers the uncompressed bitset
            // rather than the gzip output.
            var raw = Bitset.Pack(explored, size, size);
            m.Explored = new ExploredBitmap
            {
                Width = size,
                Height = size,
                Data = Bitset.GzipBase64(raw),
            };

            // When there is no usable shared exploration, rawOthers stays empty, SharedExplored
            // stays unset and the hash's second part is zero bytes.
            byte[] rawOthers = new byte[0];
            var others = GameAccess.ExploredOthers(mm);
            // Shared exploration is sent only when its length matches the grid and Bitset.Any
            // reports at least one set cell.
            if (others != null && others.Length == size * size && Bitset.Any(others))
            {
                rawOthers = Bitset.Pack(others, size, size);
                m.SharedExplored = new ExploredBitmap
                {
                    Width = size,
                    Height = size,
                    Data = Bitset.GzipBase64(rawOthers),
                };
            }

            var pinsText = new StringBuilder();
            Pins(mm, p, m.Pins, pinsText);

            return new Result
            {
                Message = m,
                ContentHash = GameInfo.Sha256Hex(new[] { raw, rawOthers, Encoding.UTF8.GetBytes(pinsText.ToString()) }),
            };
        }

        // Localize() only translates keys, so player-made names pass through unchanged.
        private static string Localized(string raw)
        {
            // Empty names become "", and any exception from localization falls back to the raw
            // text, so a label can never make the capture fail.
            if (string.IsNullOrEmpty(raw)) return "";
            try { return Localization.instance?.Localize(raw) ?? raw; }
            catch { return raw; }
        }

        // Pin types held only in memory and recreated every run; skipped so they never
        // look like a change and are never sent.
        private static readonly HashSet<string> TransientPinTypes = new HashSet<string>
        {
            "None", "Player", "Ping", "Shout", "RandomEvent", "EventArea",
        };

        /// <summary>
        /// Records which unnamed pin types were already logged, so each is reported once for the
        /// life of the process.
        /// </summary>
        private static readonly HashSet<string> LoggedUnnamedTypes = new HashSet<string>();

        // A pin type outside the vanilla enum (added by a mod) is sent under its own
        // identifier so such a pin is not silently lost.
        private static void Pins(Minimap mm, Player p, List<MapPin> list, StringBuilder hashText)
        {
            var pins = GameAccess.Pins(mm);
            if (pins == null) return;
            var pending = new List<MapPin>();
            var dist = new List<float>();
            var playerPos = p.transform.position;
            foreach (var pin in pins)
            {
                // Pins not marked for saving are skipped.
                if (pin == null || !pin.m_save) continue;
                var typeText = pin.m_type.ToString();
                if (MapPins.IsUnnamedType(typeText) && LoggedUnnamedTypes.Add(typeText))
                    Log.Info($"pins: pin type {typeText} is outside the vanilla Minimap.PinType enum " +
                             $"(added by a mod); sent as \"{GameInfo.Identifier(typeText, 32)}\" (CalreVik shows a generic icon)");
                var typeId = GameInfo.Identifier(typeText, 32);
                // Types that GameInfo.Identifier turns into null are skipped, as are transient
                // types.
                if (typeId == null || TransientPinTypes.Contains(typeId)) continue;
                pending.Add(new MapPin
                {
                    Type = typeId,
                    Label = MapPins.Label(Localized(pin.m_name)),
                    X = GameInfo.Clamp(pin.m_pos.x, -Caps.WorldCoordMax, Caps.WorldCoordMax),
                    Z = GameInfo.Clamp(pin.m_pos.z, -Caps.WorldCoordMax, Caps.WorldCoordMax),
                    Checked = pin.m_checked,
                    Shared = MapPins.IsShared(pin.m_ownerID),
                });
                // Squared distances are kept index-aligned with pending and are used only when the
                // cap is exceeded.
                dist.Add((pin.m_pos - playerPos).sqrMagnitude);
            }
            // Over the cap, indexes are sorted by squared distance and the nearest PinsMax pins
            // are kept; with a cap of 2 and distances 9, 1, 4, the pins at indexes 1 and 2
            // survive.
            if (pending.Count > Caps.PinsMax)
            {
                var indexes = new List<int>();
                for (int i = 0; i < pending.Count; i++) indexes.Add(i);
                indexes.Sort(delegate (int a, int b) { return dist[a].CompareTo(dist[b]); });
                var near = new List<MapPin>(Caps.PinsMax);
                for (int i = 0; i < Caps.PinsMax; i++) near.Add(pending[indexes[i]]);
                Log.Warn($"pins: {pending.Count - Caps.PinsMax} farthest pin(s) dropped over the cap of {Caps.PinsMax}");
                pending = near;
            }
            // Sorting by type, then X, then Z makes the hash text independent of the order of the
            // game's pin list.
            pending.Sort(delegate (MapPin a, MapPin b)
            {
                var c = string.CompareOrdinal(a.Type, b.Type);
                if (c != 0) return c;
                c = a.X.CompareTo(b.X);
                if (c != 0) return c;
                return a.Z.CompareTo(b.Z);
            });
            foreach (var pin in pending)
            {
                list.Add(pin);
                // Each pin adds one newline-terminated line with its fields joined by '|', so a
                // change to its label, position or flags changes the hash.
                hashText.Append(pin.Type).Append('|').Append(pin.X).Append('|').Append(pin.Z).Append('|')
                        .Append(pin.Checked).Append('|').Append(pin.Shared).Append('|').Append(pin.Label).Append('\n');
            }
        }
    }
}
