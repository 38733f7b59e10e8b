namespace TelleTo.Core
{
    using System;
    using System.Collections.Generic;

    // Choices the plugin makes about portal discovery — when to scan and which prefabs count —
    // kept here where they can be tested.
    public static class PortalDiscovery
    {
        /// <summary>The first portal scan runs this long after the first chest scan.</summary>
        public static readonly TimeSpan OffsetFromChestScan = TimeSpan.FromSeconds(60);
        /// <summary>
        /// For example, a first chest scan at 30 s puts the first portal scan at 90 s.
        /// </summary>
        public static TimeSpan FirstDelay(TimeSpan chestFirstDelay) => chestFirstDelay + OffsetFromChestScan;

        /// <summary>Zero means no portal prefab resolved, so there is nothing to snapshot.</summary>
        public static bool CanSnapshot(int portalPrefabCount) => portalPrefabCount > 0;

        /// <param name="networkPrefabs">Every network prefab currently present, with whether the
        /// game's own rule registers it.</param>
        /// <param name="extra">Additional prefab names to include.</param>
        /// <param name="unknownExtras">Names from <paramref name="extra"/> with no network prefab.</param>
        public static List<string> Select(IEnumerable<KeyValuePair<string, bool>> networkPrefabs,
                                          ICollection<string> extra,
                                          out List<string> unknownExtras)
        {
            // Output is ordinal-sorted and does not depend on enumeration order. Both arguments
            // must be non-null.
            SortedSet<string> selected = new SortedSet<string>(StringComparer.Ordinal);
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, bool> entry in networkPrefabs)
            {
                if (entry.Key == null) continue;
                known.Add(entry.Key);
                // An extra name is selected only if a network prefab of that name is present. The
                // game's own rule selects the rest.
                if (entry.Value || extra.Contains(entry.Key)) selected.Add(entry.Key);
            }
            SortedSet<string> unknown = new SortedSet<string>(StringComparer.Ordinal);
            // Null extras are ignored, and an unknown name listed twice is reported once.
            foreach (string name in extra)
                if (name != null && !known.Contains(name)) unknown.Add(name);
            unknownExtras = new List<string>(unknown);
            return new List<string>(selected);
        }
    }
}
