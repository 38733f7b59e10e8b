/*
 * Keeps a static cache of per-peer facts keyed by peer uid, filled from three sources. RefreshAll
 * reads host name, Steam id, admin status and player id for ready peers, Self records the local
 * player, and RememberHello stores the versions a peer reported. Entries not refreshed for ten
 * minutes are evicted at the end of RefreshAll. Get returns the cached object itself, so its
 * fields change as later calls update that uid.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelleTo.Client;
using UnityEngine;

namespace TelleTo.Server
{
    // Per-peer facts, never a placeholder in their place: steam id, admin, player id and
    // client versions are not known the same tick a peer becomes ready.
    internal sealed class PeerFacts
    {
        public long Uid;
        public string SteamId;          // 76561197960265728 and up
        public string HostName;
        /// <summary>
        /// Stays null until a character ZDO yields a nonzero id, and a later failed lookup keeps
        /// the old value.
        /// </summary>
        public long? PlayerId;
        public bool IsAdmin;
        public DateTime SeenUtc;
        public string ModSetHash;
        public string GameVersion;
        public string ModVersion;
    }

    internal static class PeerIdentity
    {
        // Host names carry the 17-digit Steam id, optionally behind a Steam_ prefix.
        private static readonly Regex SteamDigits = new Regex(@"^(?:Steam_)?(\d{17})$");
        private static readonly Dictionary<long, PeerFacts> Cache = new Dictionary<long, PeerFacts>();
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

        public static void Reset() { Cache.Clear(); }

        /// <summary>
        /// A failure inside the loop is logged and leaves peers refreshed so far in place; stale
        /// eviction still runs afterwards.
        /// </summary>
        public static void RefreshAll()
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return;
            DateTime now = DateTime.UtcNow;
            try
            {
                foreach (ZNetPeer p in znet.GetPeers())
                {
                    if (p == null || !p.IsReady()) continue;
                    PeerFacts f = Get(p.m_uid) ?? new PeerFacts { Uid = p.m_uid };
                    string name = null;
                    try { name = p.m_socket?.GetHostName(); } catch { }
                    f.HostName = name ?? "";
                    Match m = SteamDigits.Match(f.HostName);
                    // Both strings are 17 digits, so ordinal comparison orders them numerically
                    // and rejects ids below the base value.
                    f.SteamId = m.Success && string.CompareOrdinal(m.Groups[1].Value, "76561197960265728") >= 0
                        ? m.Groups[1].Value : null;
                    try
                    {
                        // Admin requires a parsed Steam id and is checked as the bare id, with the
                        // Steam_ prefix, and as the raw host name.
                        f.IsAdmin = f.SteamId != null && (znet.IsAdmin(f.SteamId)
                            || znet.IsAdmin("Steam_" + f.SteamId) || (f.HostName.Length > 0 && znet.IsAdmin(f.HostName)));
                    }
                    catch { f.IsAdmin = false; }
                    try
                    {
                        if (!p.m_characterID.IsNone())
                        {
                            ZDO z = ZDOMan.instance?.GetZDO(p.m_characterID);
                            long id = z != null ? z.GetLong(ZDOVars.s_playerID, 0) : 0;
                            if (id != 0) f.PlayerId = id;
                        }
                    }
                    catch { }
                    // Only this loop, Self and a new RememberHello entry set SeenUtc, so a peer no
                    // longer ready ages out after Ttl.
                    f.SeenUtc = now;
                    Cache[p.m_uid] = f;
                }
            }
            catch (Exception ex) { Log.Debug("peer refresh failed: " + ex.Message); }

            var stale = new List<long>();
            foreach (KeyValuePair<long, PeerFacts> kv in Cache)
                if (now - kv.Value.SeenUtc > Ttl) stale.Add(kv.Key);
            foreach (long uid in stale) Cache.Remove(uid);
        }

        public static PeerFacts Get(long uid)
        {
            PeerFacts f;
            return Cache.TryGetValue(uid, out f) ? f : null;
        }

        /// <summary>
        /// A snapshot list of the cached entries; adding or removing entries later does not change
        /// it.
        /// </summary>
        public static List<PeerFacts> Known() { return new List<PeerFacts>(Cache.Values); }

        // The local player: always admin, with the locally known Steam id.
        public static PeerFacts Self(long uid)
        {
            // Overwrites host name and admin status each call, so a later RefreshAll of the same
            // uid can replace them.
            PeerFacts f = Get(uid) ?? new PeerFacts { Uid = uid };
            f.SteamId = GameInfo.LocalSteamId();
            // The base Steam id stands for no real account.
            if (f.SteamId == "76561197960265728") f.SteamId = null;
            f.HostName = "self";
            f.IsAdmin = true;
            Player p = Player.m_localPlayer;
            if (p != null && p.GetPlayerID() != 0) f.PlayerId = p.GetPlayerID();
            f.SeenUtc = DateTime.UtcNow;
            Cache[uid] = f;
            return f;
        }

        public static void RememberHello(long uid, string gameVersion, string modSetHash, string modVersion)
        {
            // An existing entry keeps its SeenUtc, so a hello alone does not keep a peer from
            // expiring.
            PeerFacts f = Get(uid) ?? new PeerFacts { Uid = uid, SeenUtc = DateTime.UtcNow };
            f.GameVersion = gameVersion;
            f.ModSetHash = modSetHash;
            f.ModVersion = modVersion;
            Cache[uid] = f;
        }
    }
}
