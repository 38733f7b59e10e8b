using System;
using System.Collections.Generic;
using TelleTo.Contract;
using TelleTo.Core;

namespace TelleTo.Client
{
    // The game deletes the character file at death, so the client keeps the
    // death record in the character's custom data (DeathHistory).
    internal static class DeathRecorder
    {
        /// <summary>
        /// Existing histories live under this key; renaming it orphans them.
        /// </summary>
        private const string DeathsKey = DeathHistory.CustomDataKey;
        private const int HistoryCap = Caps.DeathsMax;

        // From Player.OnDeath. Runs on the game's main thread inside the game's
        // own death handling, so it must not let an exception through and must
        // stay cheap.
        public static void OnLocalDeath(Player p)
        {
            try
            {
                // Reads the config, not ClientHalf's session state, so deaths are still recorded
                // after the server declined the hello.
                if (p == null || PluginConfig.OptOut.Value) return;
                var cd = p.m_customData;
                if (cd == null)
                {
                    // Creating custom data here could overwrite what other
                    // code keeps in it, so the death is only logged.
                    Log.Warn("death not recorded: the player has no custom data");
                    return;
                }
                string raw;
                // When the key is absent, raw stays null and Parse receives null for a character's
                // first death.
                cd.TryGetValue(DeathsKey, out raw);
                var all = DeathHistory.Parse(raw);
                // Only x and z are kept, the horizontal plane in Unity, where y is up.
                var position = p.transform.position;
                var rec = DeathHistory.Record(all, GameInfo.WorldUid(), position.x, position.z, DateTime.UtcNow);
                if (rec == null)
                {
                    Log.Warn("death not recorded: no usable world uid");
                    return;
                }
                // Holds → false: the history is full and this death is older
                // than every stored one.
                if (!DeathHistory.Holds(all, rec))
                {
                    Log.Warn(string.Format(
                        "death not kept: the history is full ({0}) and this death ({1}) is older than every stored one (PC clock behind?)",
                        HistoryCap, rec.At));
                    return;
                }
                // The full history is rewritten under the one key, and only when the death is
                // kept.
                cd[DeathsKey] = DeathHistory.Serialize(all);
                Log.Info(string.Format("death recorded ({0} in this character's history, cap {1})", all.Count, HistoryCap));
            }
            catch (Exception e)
            {
                Log.Error("death record failed", e);
            }
        }

        // The custom-data history shaped for the wire. Null when this character
        // has no recorded deaths.
        public static List<DeathRecord> ForMessage(Player p, string capturedAt)
        {
            var cd = p.m_customData;
            string raw;
            // Null both when custom data is missing and when no death was ever stored.
            if (cd == null || !cd.TryGetValue(DeathsKey, out raw)) return null;
            return DeathHistory.ForMessage(DeathHistory.Parse(raw), capturedAt);
        }

        // The profile's deaths stat, rounded and clamped; null when unavailable.
        public static int? DeathCount()
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) return null;
            float? v = GameAccess.DeathsStat(profile);
            if (!v.HasValue || float.IsNaN(v.Value) || float.IsInfinity(v.Value)) return null;
            // Math.Round rounds half to even: 2.5 gives 2 and 3.6 gives 4. Min before the cast
            // keeps huge values in int range (2e9 becomes 1000000), and Clamp turns negatives into
            // 0.
            return GameInfo.Clamp((int)Math.Min(Math.Round(v.Value), Caps.DeathCountMax), 0, Caps.DeathCountMax);
        }
    }
}
