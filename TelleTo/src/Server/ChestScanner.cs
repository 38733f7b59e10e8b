/*
 * Builds a sorted list of buildable container prefabs once, then scans the world's ZDOs for them
 * over many game ticks and reports each container's position, creator and decoded stacks. Create
 * filters prefabs, Begin starts a pass, and the caller keeps calling Tick until it returns a
 * Result. The pass has two phases: discovery collects ZDO ids prefab by prefab, with one yield per
 * engine call, and decoding then reads each ZDO's inventory bytes, yielding by a stack budget.
 * Running, _run, _result and _finished are shared between Tick and the iterator, and Cancel drops
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using TelleTo.Core;
using UnityEngine;

namespace TelleTo.Server
{
    // Hand-rolled cooperative iterator: both the prefab discovery and the per-ZDO decode
    // are spread over ticks.
    internal sealed class ChestScanner
    {
        /// <summary>
        /// Per-prefab facts captured at Create time and copied into every ScannedContainer of that
        /// prefab. Width, Height and Privacy come from the first Container found in the prefab's
        /// children.
        /// </summary>
        public sealed class PrefabInfo
        {
            public string Name;
            public int Hash;
            public int Width;
            public int Height;
            public string Privacy;
            public bool Vehicle;
        }

        /// <summary>
        /// Output of one completed pass; the counters explain why discovered ZDOs did not become
        /// containers.
        /// </summary>
        public sealed class Result
        {
            public DateTime ScheduledAt;
            public List<ScannedContainer> Containers = new List<ScannedContainer>();
            /// <summary>
            /// Incremented when a ZDO id was already collected, including under an earlier prefab,
            /// so each ZDO is decoded at most once.
            /// </summary>
            public int Duplicates;
            // Listed by the last discovery batch but the ZDO is gone or repurposed.
            public int Gone;
            public int Creator0;                // creator not yet replicated
            /// <summary>
            /// Sum of the per-container dropped counts that Decode derives from the item header.
            /// </summary>
            public int Dropped;
            /// <summary>
            /// Counts every yield plus the final partial slice, so it is the number of Tick calls
            /// the pass took.
            /// </summary>
            public int Ticks;
            public double Ms;
            public double BusiestTickMs;
        }

        /// <summary>
        /// Minimum row count of the fallback inventory, so bytes with rows beyond the prefab's
        /// nominal height still load.
        /// </summary>
        private const int TallRows = 64;
        /// <summary>
        /// Upper bound on iterative discovery calls for one prefab; hitting it logs a warning and
        /// moves on with what was found.
        /// </summary>
        private const int MaxCallsPerPrefab = 100000;

        /// <summary>
        /// Returns null when any of ZNetScene, ObjectDB or ZDOMan is missing. A prefab qualifies
        /// when it is a build piece of some item or is in extra, is not in exclude, has a
        /// Container, and is not a vehicle unless includeVehicles is set.
        /// </summary>
        public static ChestScanner Create(int stacksPerTick, bool includeVehicles,
            ICollection<string> exclude, ICollection<string> extra)
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null || ZDOMan.instance == null)
                return null;

            // The filter walks every recipe of every build tool, so it is computed once and
            // asks which prefabs can be built rather than searching pieces per prefab.
            var pieceTables = new HashSet<string>(StringComparer.Ordinal);
            // Collects the names of every piece reachable from any item's build piece table.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable pieces = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (pieces == null || pieces.m_pieces == null) continue;
                foreach (GameObject piece in pieces.m_pieces)
                    if (piece != null) pieceTables.Add(piece.name);
            }

            var list = new List<PrefabInfo>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                bool extraHit = extra.Contains(prefab.name);
                // Exclude wins over both the build-table rule and a configured extra.
                if (exclude.Contains(prefab.name)) continue;
                if (!pieceTables.Contains(prefab.name) && !extraHit) continue;

                // Inactive children are included, and only the first container is used.
                Container[] containers = prefab.GetComponentsInChildren<Container>(true);
                if (containers.Length == 0) continue;
                var c = containers[0];

                bool vehicle = prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null;
                // A non-null root override on the container also marks it as a vehicle; Unity's
                // null comparison makes a destroyed object count as none.
                if (!vehicle && GameAccess.TryRead(c, "m_rootObjectOverride", out object root))
                {
                    var obj = root as UnityEngine.Object;
                    vehicle = obj != null;
                }
                if (vehicle && !includeVehicles) continue;

                list.Add(new PrefabInfo
                {
                    Name = prefab.name,
                    Hash = prefab.name.GetStableHashCode(),
                    Width = c.m_width, Height = c.m_height, Vehicle = vehicle,
                    Privacy = c.m_privacy == Container.PrivacySetting.Private ? "private"
                        : (c.m_privacy == Container.PrivacySetting.Group ? "group" : "public")
                });
            }
            // Ordinal name order makes the scan order and Describe output the same from run to
            // run.
            list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return new ChestScanner(list, stacksPerTick);
        }

        private ChestScanner(List<PrefabInfo> prefabs, int stacksPerTick)
        {
            _prefabs = prefabs;
            // A zero or negative budget becomes 1, so decoding yields after every container.
            _stacksPerTick = Math.Max(1, stacksPerTick);
        }

        private readonly List<PrefabInfo> _prefabs;
        private readonly int _stacksPerTick;
        private IEnumerator<object> _run;
        private Result _result;
        private bool _finished;
        /// <summary>
        /// Key for the secondary item field, resolved in Begin; Run and ReadData rely on Begin
        /// having set it.
        /// </summary>
        private int _itemDataHash;

        public IReadOnlyList<PrefabInfo> Prefabs { get { return _prefabs; } }
        public bool Running { get { return _run != null; } }

        /// <summary>
        /// Replaces any pass in progress; the previous iterator and result are dropped without
        /// being returned.
        /// </summary>
        public void Begin(DateTime scheduledAt)
        {
            _result = new Result { ScheduledAt = scheduledAt };
            _finished = false;
            _itemDataHash = GameAccess.ZdoVar("s_itemData") ?? "itemData".GetStableHashCode();
            _run = Run(_result).GetEnumerator();
        }

        /// <summary>
        /// After this, Tick returns null and Running is false until the next Begin.
        /// </summary>
        public void Cancel()
        {
            _run = null;
            _result = null;
        }

        // Null until a completed pass is ready.
        public Result Tick()
        {
            // Returns null while work remains, when nothing is running, and when the pass stopped
            // early because ZDOMan disappeared. An exception from the iterator clears the state
            // before it is rethrown, so the next Tick returns null.
            if (_run == null) return null;
            bool more;
            try { more = _run.MoveNext(); }
            catch { _run = null; _result = null; throw; }
            if (more) return null;
            _run = null;
            var r = _result;
            _result = null;
            // Run sets _finished only as its last step, so a yield break leaves r unreturned.
            return _finished ? r : null;
        }

        /// <summary>
        /// Iterator body driven by Tick; each yield ends one tick's worth of work.
        /// </summary>
        private IEnumerable<object> Run(Result r)
        {
            var total = Stopwatch.StartNew();
            var entries = new List<Tuple<PrefabInfo, ZDOID>>();
            var seen = new HashSet<ZDOID>();
            var found = new List<ZDO>();
            foreach (PrefabInfo p in _prefabs)
            {
                int index = 0;
                int calls = 0;
                bool done = false;
                while (!done)
                {
                    if (ZDOMan.instance == null) yield break;
                    var slice = Stopwatch.StartNew();
                    // Fills found with a slice of matching ZDOs, advances index by reference, and
                    // reports whether the prefab is exhausted.
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(p.Name, found, ref index);
                    foreach (ZDO z in found)
                    {
                        if (z == null) continue;
                        // Only ids are kept here; ZDOs are fetched again in the decode phase
                        // because they may change between ticks.
                        if (seen.Add(z.m_uid)) entries.Add(Tuple.Create(p, z.m_uid));
                        else r.Duplicates++;
                    }
                    found.Clear();
                    if (++calls >= MaxCallsPerPrefab && !done)
                    {
                        Log.Warn("chest scan: discovery of " + p.Name + " gave up after " + calls + " calls");
                        done = true;
                    }
                    r.BusiestTickMs = Math.Max(r.BusiestTickMs, slice.Elapsed.TotalMilliseconds);
                    r.Ticks++;
                    // Discovery yields after every call, so each prefab costs at least one tick
                    // even when it has no ZDOs.
                    yield return null;
                }
            }

            // Timer for the current decode slice; it is restarted after each yield.
            var tickWatch = Stopwatch.StartNew();
            int budget = 0;
            foreach (Tuple<PrefabInfo, ZDOID> e in entries)
            {
                PrefabInfo p = e.Item1;
                if (ZDOMan.instance == null) yield break;   // left the world mid-scan
                ZDO z = ZDOMan.instance.GetZDO(e.Item2);
                // A ZDO that vanished or now carries a different prefab hash is counted as Gone
                // and skipped.
                if (z == null || z.GetPrefab() != p.Hash) { r.Gone++; continue; }
                long creator = z.GetLong(ZDOVars.s_creator, 0);
                // Skipped ZDOs produce no container entry at all.
                if (creator == 0) { r.Creator0++; continue; }  // creator may not be replicated yet
                Vector3 pos = z.GetPosition();
                var sc = new ScannedContainer
                {
                    Prefab = p.Name, X = pos.x, Y = pos.y, Z = pos.z,
                    Creator = creator, Privacy = p.Privacy, Vehicle = p.Vehicle,
                    Width = p.Width, Height = p.Height
                };
                int stacks = Decode(z, p, sc, out int dropped);
                r.Dropped += dropped;
                r.Containers.Add(sc);

                // Example with a budget of 50: three empty chests add 1 each and a chest with 48
                // stacks adds 48, giving 51, so the pass yields after that chest.
                budget += Math.Max(1, stacks);
                // The budget is on decoded stacks, not ZDOs, so a row of empty chests costs
                // almost nothing and a pile of far-tier full ones does not blow the tick.
                if (budget >= _stacksPerTick)
                {
                    r.BusiestTickMs = Math.Max(r.BusiestTickMs, tickWatch.Elapsed.TotalMilliseconds);
                    r.Ticks++;
                    budget = 0;
                    yield return null;
                    tickWatch.Restart();
                }
            }
            r.BusiestTickMs = Math.Max(r.BusiestTickMs, tickWatch.Elapsed.TotalMilliseconds);
            r.Ticks++;
            r.Ms = total.Elapsed.TotalMilliseconds;
            // Reached only when both phases complete, which is what lets Tick hand over the
            // result.
            _finished = true;
        }

        /// <summary>
        /// Returns the number of stacks loaded, which Run uses as the budget cost. Unreadable marks
        /// bad base64 or a failed load, while missing data is reported as an empty chest.
        /// </summary>
        private int Decode(ZDO zdo, PrefabInfo p, ScannedContainer sc, out int dropped)
        {
            dropped = 0;
            byte[] data;
            try
            {
                data = ReadData(zdo, out bool badBase64);
                // Bad base64 is treated as unreadable, unlike absent data.
                if (badBase64) { sc.Unreadable = true; return 0; }
            }
            catch (Exception)
            {
                // Nothing heals a corrupt stash; the count says plainly that it is unread.
                sc.Unreadable = true;
                return 0;
            }
            if (data == null) return 0;   // a genuinely empty chest parses to nothing

            try
            {
                // Loaded into a temporary inventory so the live chest is never touched;
                // without one, a tall stand-in inventory takes the bytes.
                Inventory inv = GameAccess.NewTemporaryInventory();
                if (inv != null)
                    GameAccess.LoadInventory(inv, new ZPackage(data), true);
                else
                {
                    // Example: a 5x2 prefab gets a 5x64 inventory, so rows up to 63 can load.
                    inv = new Inventory("rlvl", null, Math.Max(1, p.Width), Math.Max(p.Height, TallRows));
                    inv.Load(new ZPackage(data));
                }
                var items = inv.GetAllItems();

                foreach (ItemDrop.ItemData it in items)
                {
                    if (it == null) continue;
                    // MaxRow tracks the highest grid row used, and the catch below resets it to
                    // -1.
                    sc.MaxRow = Math.Max(sc.MaxRow, it.m_gridPos.y);
                    sc.Stacks.Add(new ScannedStack
                    {
                        Prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null,
                        Quality = it.m_quality,
                        Stack = it.m_stack
                    });
                }

                // The first four bytes are read as an Int32; fewer than four bytes gives 0, which
                // disables the dropped check.
                int claimed = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                int numItems = NumItems(data);
                // Example: a claimed value of 103 with a header count of 12 and 10 loaded items
                // reports 2 dropped. Outside the 100..200 range, or when the header count is -1,
                // nothing is reported.
                if (claimed >= 100 && claimed <= 200 && numItems > items.Count)
                    dropped = numItems - items.Count;
                return items.Count;
            }
            catch (Exception)
            {
                // Corrupt bytes leave no trustworthy rows.
                sc.Unreadable = true;
                sc.Stacks.Clear();
                sc.MaxRow = -1;
                return 0;
            }
        }

        /// <summary>
        /// Tries four sources in order: a base64 string under s_items, bytes under s_items, then
        /// bytes and a base64 string under _itemDataHash. It returns null when all four are empty,
        /// and badBase64 is set only when a string fails to decode.
        /// </summary>
        private byte[] ReadData(ZDO zdo, out bool badBase64)
        {
            badBase64 = false;
            string encoded = zdo.GetString(ZDOVars.s_items, "");
            if (!string.IsNullOrEmpty(encoded)) return Base64(encoded, ref badBase64);
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes != null && bytes.Length > 0) return bytes;
            bytes = zdo.GetByteArray(_itemDataHash, null);
            if (bytes != null && bytes.Length > 0) return bytes;
            encoded = zdo.GetString(_itemDataHash, "");
            return string.IsNullOrEmpty(encoded) ? null : Base64(encoded, ref badBase64);
        }

        /// <summary>
        /// Converts a FormatException into the bad flag and a null result, so callers see no
        /// exception.
        /// </summary>
        private static byte[] Base64(string s, ref bool bad)
        {
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { bad = true; return null; }
        }

        // Header only, for dropped-stack detection.
        private static int NumItems(byte[] data)
        {
            // A one- or two-byte count at offset 4: high bit clear means a single byte, as in 0x05
            // giving 5. High bit set combines the low 7 bits with the next byte, as in 0x81 0x02
            // giving 258. Data too short gives -1.
            if (data.Length < 5) return -1;
            return (data[4] & 0x80) == 0 ? data[4] : (data.Length < 6 ? -1 : ((data[4] & 0x7f) << 8 | data[5]));
        }

        /// <summary>
        /// Example: a private vehicle named boat yields "boat(vehicle)(personal)"; entries are
        /// joined with commas.
        /// </summary>
        public static string Describe(IEnumerable<PrefabInfo> prefabs)
        {
            return string.Join(",", System.Linq.Enumerable.Select(prefabs, p => p.Name + (p.Vehicle ? "(vehicle)" : "") + (p.Privacy == "private" ? "(personal)" : "")));
        }

        /// <summary>
        /// One decimal in invariant culture, for example 12.345 becomes "12.3".
        /// </summary>
        public static string Ms(double ms) { return ms.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
