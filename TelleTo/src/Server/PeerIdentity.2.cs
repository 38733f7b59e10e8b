using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelleTo.Server
{
    // Socket-derived facts about an authenticated peer.
    internal sealed class PeerFacts
    {
        public long Uid;
        public string SteamId;          // from HostName, when it is a 17-digit Steam id
        public string HostName;
        public long? PlayerId;          // from the character ZDO, for cross-check
        public bool IsAdmin;
        public DateTime SeenUtc;
        public string ModSetHash;       // from the peer's hello
        public string GameVersion;
        public string ModVersion;       // reported by the peer
    }

    internal static class PeerIdentity
    {
        /// <summary>
        /// The optional "Steam_" prefix is accepted and only the 17 digits are captured as the id.
        /// </summary>
        private static readonly Regex SteamDigits = new Regex(@"^(?:Steam_)?(\d{17})$");

        private static readonly Dictionary<long, PeerFacts> Cache = new Dictionary<long, PeerFacts>();
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

        public static void Reset()
        {
            Cache.Clear();
        }

        // Refreshes the facts from ZNet's live peer list; entries not seen within the TTL are dropped.
        public static void RefreshAll()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;

            DateTime now = DateTime.UtcNow;
            try
            {
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (peer == null || !peer.IsReady()) continue;
                    // Existing facts are updated in place, so hello data stored by RememberHello
                    // survives a refresh.
                    PeerFacts f = Get(peer.m_uid) ?? new PeerFacts { Uid = peer.m_uid };

                    string host = null;
                    try { if (peer.m_socket != null) host = peer.m_socket.GetHostName(); } catch { }
                    f.HostName = host ?? "";

                    Match m = SteamDigits.Match(f.HostName);
                    // The ordinal comparison is valid only because both strings have 17 digits;
                    // ids below the given threshold are not kept as Steam ids.
                    f.SteamId = m.Success && string.CompareOrdinal(m.Groups[1].Value, "76561197960265728") >= 0
                        ? m.Groups[1].Value : null;

                    try
                    {
                        // Admin status needs a Steam id, and all three spellings of the id are
                        // checked against the admin list.
                        f.IsAdmin = f.SteamId != null && (
                            net.IsAdmin(f.SteamId) || net.IsAdmin("Steam_" + f.SteamId)
                            || (f.HostName.Length > 0 && net.IsAdmin(f.HostName)));
                    }
                    catch { f.IsAdmin = false; }

                    try
                    {
                        if (!peer.m_characterID.IsNone())
                        {
                            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                            long pid = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                            // A zero player id leaves any earlier value in place.
                            if (pid != 0L) f.PlayerId = pid;
                        }
                    }
                    catch { }

                    f.SeenUtc = now;
                    Cache[peer.m_uid] = f;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("peer refresh failed: " + ex.Message);
            }

            // Stale keys are gathered first because removing entries while enumerating a
            // Dictionary throws.
            List<long> stale = new List<long>();
            foreach (KeyValuePair<long, PeerFacts> kv in Cache)
                if (now - kv.Value.SeenUtc > Ttl) stale.Add(kv.Key);
            foreach (long id in stale) Cache.Remove(id);
        }

        public static PeerFacts Get(long uid)
        {
            PeerFacts f;
            return Cache.TryGetValue(uid, out f) ? f : null;
        }

        public static List<PeerFacts> Known() { return new List<PeerFacts>(Cache.Values); }

        // Our own peer, for payloads the host routes to itself. Keep this narrow — a self-entry is
        // not a verified peer and must never be treated as one anywhere else.
        public static PeerFacts Self(long uid)
        {
            PeerFacts f = Get(uid) ?? new PeerFacts { Uid = uid };
            f.SteamId = Client.GameInfo.LocalSteamId();
            // This value counts as no Steam id, the same as in RefreshAll.
            if (f.SteamId == "76561197960265728") f.SteamId = null;
            f.HostName = "self";
            // This peer is us — the host administers its own server by definition, and this is what
            // authorises the host's own items-export exchange.
            f.IsAdmin = true;
            Player me = Player.m_localPlayer;
            if (me != null && me.GetPlayerID() != 0) f.PlayerId = me.GetPlayerID();
            f.SeenUtc = DateTime.UtcNow;
            // The self entry is refreshed on every call, so its SeenUtc never goes stale while the
            // host keeps sending.
            Cache[uid] = f;
            return f;
        }

        public static void RememberHello(long uid, string gameVersion, string modSetHash, string modVersion)
        {
            PeerFacts f = Get(uid);
            // A hello from a peer that RefreshAll has not seen creates an entry with no Steam id
            // or admin flag.
            if (f == null) f = new PeerFacts { Uid = uid, SeenUtc = DateTime.UtcNow };
            f.GameVersion = gameVersion;
            f.ModSetHash = modSetHash;
            f.ModVersion = modVersion;
            Cache[uid] = f;
        }
    }
}
