namespace TelleTo.Core
{
    using System.Collections.Generic;

    // Maps one player's known identifiers to prefab names. An identifier counts as matched when
    // any of its looked-up names normalises to a valid prefab; the result is capped at `cap`.
    public static class KnownNameMapper
    {
        public const int MaxExamples = 5;

        /// <summary>
        /// A null raw gives an empty result. A null lookup leaves every non-empty id unmatched.
        /// Empty ids are skipped and are not counted as unmatched.
        /// </summary>
        public static KnownNameResult Map(IEnumerable<string> raw,
                                          IReadOnlyDictionary<string, List<string>> lookup,
                                          int cap)
        {
            var result = new KnownNameResult();
            // Dedup after normalisation: two spellings of one prefab ship once.
            var set = new SortedSet<string>(System.StringComparer.Ordinal);
            if (raw != null)
            {
                foreach (string id in raw)
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    bool mapped = false;
                    List<string> prefabs;
                    if (lookup != null && lookup.TryGetValue(id, out prefabs) && prefabs != null)
                    {
                        foreach (string announced in prefabs)
                        {
                            // Normalise here anyway: a looked-up name must not carry whitespace
                            // or stray characters into the result.
                            string clean = Names.Prefab(announced);
                            if (clean != null && Names.IsPrefab(clean))
                            {
                                set.Add(clean);
                                mapped = true;
                            }
                        }
                    }
                    // An id is unmatched only when none of its looked-up names survived
                    // normalisation. Unmatched counts every such id, while the examples keep only
                    // the first five in input order.
                    if (!mapped)
                    {
                        result.Unmatched++;
                        if (result.UnmatchedExamples.Count < MaxExamples)
                            result.UnmatchedExamples.Add(id);
                    }
                }
            }
            result.Prefabs = new List<string>(set);
            // The cap is applied after the ordinal sort, so the names kept are the first `cap` in
            // ordinal order, not the first seen. For example, 7 names with cap 5 give OverCap 2.
            if (result.Prefabs.Count > cap)
            {
                result.OverCap = result.Prefabs.Count - cap;
                result.Prefabs.RemoveRange(cap, result.OverCap);
            }
            return result;
        }

        // Recorder helper: the key list, in first-seen order.
        public static void Add(Dictionary<string, List<string>> lookup, string key, string prefab)
        {
            // An empty key or prefab is ignored. Adding the same prefab twice under one key stores
            // it once.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(prefab)) return;
            List<string> list;
            if (!lookup.TryGetValue(key, out list))
                lookup[key] = list = new List<string>(1);
            if (!list.Contains(prefab)) list.Add(prefab);
        }
    }
}
