/*
 * Turns the minimap's explored grid and saved pins into a MapMessage with a content hash. Capture
 * checks the grid and packs the local explored bits. It also packs the others' explored bits when
 * any are set. Pins then filters, caps and sorts the pins into the message, writing one text line
 * per pin. The hash covers the packed bits, the shared bits and that pin text in order, so two
 * captures of the same map state produce the same hash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelleTo.Contract;

namespace TelleTo.Client
{
    /// <summary>Reads the minimap into a MapMessage.</summary>
    internal static class MapCapture
    {
        /// <summary>Pin types that are not sent: transient player/ping/shout markers and event areas. "None" is an unnamed type.</summary>
        private static readonly HashSet<string> TransientPinTypes = new HashSet<string> { "None", "Player", "Ping", "Shout", "RandomEvent", "EventArea" };

        /// <summary>
        /// Holds the message together with its hash, which is computed from the same packed bytes
        /// that went into the message.
        /// </summary>
        public sealed class Result
        {
            public MapMessage Message;
            public string ContentHash;   // dup-suppression input: bitmaps + normalised pin set, never the timestamp
        }

        /// <summary>Null when there's nothing to send yet (no local grid, or a grid of an unexpected size).</summary>
        public static Result Capture(Player p)
        {
            var mm = Minimap.instance;
            if (mm == null) return null;
            var explored = GameAccess.Explored(mm);
            if (explored == null) return null;
            // The grid must be square, with a side from 64 to 4096. A side of 2048 needs exactly
            // 4,194,304 explored entries.
            int T = mm.m_textureSize;
            if (T < 64 || T > 4096) { Log.Warn($"minimap textureSize {T} outside the contract range; map not sent"); return null; }
            if (explored.Length != T * T) { Log.Warn($"minimap explored length {explored.Length} != {T}²; map not sent"); return null; }

            var msg = new MapMessage
            {
                ServerId = "pending",
                CapturedAt = MessageJson.Timestamp(DateTime.UtcNow),
                GameVersion = GameInfo.GameVersion(),
                ModVersion = "0.2.3",
                Character = new MapCharacterRef { SteamId = GameInfo.LocalSteamId(), PlayerId = p.GetPlayerID().ToString(), WorldUid = GameInfo.WorldUid() },
                Grid = new MapGrid { TextureSize = T, PixelSizeMetres = GameInfo.Clamp(mm.m_pixelSize, 0.001, 256) },
                BaseMap = null   // no base map is sent
            };

            var packed = Bitset.Pack(explored, T, T);
            msg.Explored = new ExploredBitmap { Width = T, Height = T, Data = Bitset.GzipBase64(packed) };

            // Stays empty unless the others' grid is present, has the right size and has a set
            // cell. In that case SharedExplored stays unset, and the empty array still enters the
            // hash.
            byte[] sharedBits = new byte[0];
            var others = GameAccess.ExploredOthers(mm);
            if (others != null && others.Length == T * T && Bitset.Any(others))
            {
                sharedBits = Bitset.Pack(others, T, T);
                msg.SharedExplored = new ExploredBitmap { Width = T, Height = T, Data = Bitset.GzipBase64(sharedBits) };
            }

            var hashText = new StringBuilder();
            Pins(mm, p, msg.Pins, hashText);
            // The three parts are hashed back to back in a fixed order.
            return new Result { Message = msg, ContentHash = GameInfo.Sha256Hex(packed, sharedBits, Encoding.UTF8.GetBytes(hashText.ToString())) };
        }

        /// <summary>
        /// Fills list with the kept pins and hashText with their normalised form, both in the same
        /// order.
        /// </summary>
        private static void Pins(Minimap mm, Player p, List<MapPin> list, StringBuilder hashText)
        {
            var src = GameAccess.Pins(mm);
            if (src == null) return;   // m_pins unreachable on this build
            var pins = new List<MapPin>();
            var dist = new List<float>();
            var me = p.transform.position;
            foreach (var d in src)
            {
                // Only pins flagged for saving are considered.
                if (d == null || !d.m_save) continue;
                // Transient and unnamed pin types are dropped.
                string type = GameInfo.Identifier(d.m_type.ToString(), 32);
                // The type is the cleaned enum name; a name that cleans to nothing or is in the
                // transient set is dropped.
                if (type == null || TransientPinTypes.Contains(type)) continue;
                var mp = new MapPin
                {
                    Type = type,
                    Label = GameInfo.Clip(d.m_name ?? "", 64),
                    X = GameInfo.Clamp(d.m_pos.x, -32768, 32768),
                    Z = GameInfo.Clamp(d.m_pos.z, -32768, 32768),
                    Checked = d.m_checked,
                    Shared = d.m_ownerID != 0
                };
                pins.Add(mp);
                // The squared distance from the player orders the pins for the cap without needing
                // a square root.
                dist.Add((d.m_pos - me).sqrMagnitude);
            }
            // More than 2000 pins keeps only the 2000 nearest, so 2300 pins drop the 300 farthest.
            if (pins.Count > 2000)
            {
                var idx = new List<int>();
                for (int i = 0; i < pins.Count; i++) idx.Add(i);
                idx.Sort(delegate (int a, int b) { return dist[a].CompareTo(dist[b]); });
                var kept = new List<MapPin>(2000);
                for (int i = 0; i < 2000; i++) kept.Add(pins[idx[i]]);
                Log.Warn($"pins: {pins.Count - 2000} farthest pin(s) dropped over the cap of {2000}");
                pins = kept;
            }
            // Stable order for the content hash.
            pins.Sort(delegate (MapPin a, MapPin b)
            {
                // Orders by type, then X, then Z, so the same pin set yields the same text
                // whatever order the minimap held the pins in.
                int c = string.CompareOrdinal(a.Type, b.Type);
                if (c != 0) return c;
                c = a.X.CompareTo(b.X);
                return c != 0 ? c : a.Z.CompareTo(b.Z);
            });
            foreach (var mp in pins)
            {
                list.Add(mp);
                // Writes one line per pin with its fields joined by pipes: type, X, Z, checked,
                // shared and label. X and Z are the values clamped to the range -32768 to 32768.
                hashText.Append(mp.Type).Append('|').Append(mp.X).Append('|').Append(mp.Z).Append('|')
                        .Append(mp.Checked).Append('|').Append(mp.Shared).Append('|').Append(mp.Label).Append('\n');
            }
        }
    }
}
