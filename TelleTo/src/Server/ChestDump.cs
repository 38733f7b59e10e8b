/*
 * Counts what every container with a creator holds by reading each container's inventory package
 * straight from the world's ZDOs, and writes the results only to the log. Start arms a schedule,
 * and Tick, called over and over with the current time, turns each due run into a coroutine and
 * steps it once per call, so discovery and decoding are spread over many ticks. A run finds
 * container prefabs in ZNetScene, collects their ZDO ids with one search call per tick, decodes
 * each package with a single Inventory loader, and logs per-prefab counts, material totals and
 * creator details. The first run also tries several decode variants on a few probe containers and
 * keeps the winning loader name in static state for later runs. Each later run compares its
 * container snapshots with those kept from the run before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TelleTo.Server
{
    /**
     * Reads every storage chest straight from the ZDOs and writes a stock count to the log.
     *
     * Runs a configured number of times, a configured number of minutes apart: every run after the first reports what changed since the one before. Only logs; Chests.DiagnosticDump = true turns it on.
     */
    internal static class ChestDump
    {
        /// <summary>
        /// Start schedules run 1 this many seconds after it is called; every later run waits the
        /// configured number of minutes instead.
        /// </summary>
        private const int FirstDelaySeconds = 120;
        /// <summary>
        /// The decode loop yields once the stacks decoded since the last yield reach this; a
        /// container is never split across ticks, so a tick can overshoot by one container, e.g.
        /// 150 stacks and then a container of 80 yields at 230.
        /// </summary>
        private const int StacksPerTick = 200;
        /// <summary>
        /// Row count the tall loaders give their Inventory; Math.Max keeps a prefab's own height
        /// when that is already larger.
        /// </summary>
        private const int TallRows = 64;
        /// <summary>
        /// PickProbes stops once it has this many probes, taking at most one container per prefab.
        /// </summary>
        private const int MaxProbes = 6;
        /// <summary>
        /// Caps how many personal containers, changed containers and top items get their own log
        /// entries.
        /// </summary>
        private const int MaxListed = 10;
        // a prefab the search cannot finish is abandoned after this many calls
        private const int MaxCallsPerPrefab = 100000;

        /// <summary>
        /// The coroutine Tick drives; null means no run is in progress and Tick only checks the
        /// schedule.
        /// </summary>
        private static IEnumerator<object> _run;
        // What the second run compares against.
        private static Dictionary<string, Snapshot> _previous;
        /// <summary>
        /// Material totals of the previous run, indexed like the Materials() array of that run;
        /// Freshness compares them only when the array length still matches.
        /// </summary>
        private static long[] _previousMaterials;
        /// <summary>
        /// UTC time the previous run finished, used only for the "min ago" figure in Freshness.
        /// </summary>
        private static DateTime _previousAt;
        /// <summary>
        /// Loader name voted for by the first run's probes; runs after the first skip the probes
        /// and find the loader again by this name, falling back to the tall loader when nothing
        /// matches.
        /// </summary>
        private static string _chosenLoader;
        /// <summary>
        /// Filled by Header at the start of each run; Mark compares key hashes against it.
        /// </summary>
        private static int _itemsHash;
        /// <summary>
        /// Filled by Header from ZDOVars when that field exists, otherwise the stable hash of the
        /// literal; ReadData looks up the itemData key with it, so Header must run before any
        /// decode.
        /// </summary>
        private static int _itemDataHash;
        /// <summary>
        /// Only grows while the Harmony postfix from Probes is patched in; ProbeDecode reads the
        /// difference across one loader call, so the absolute value carries no meaning.
        /// </summary>
        private static int _itemDropAwakes;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// DateTime.MaxValue means idle: no "now" passed to Tick is ever later, so nothing starts.
        /// </summary>
        private static DateTime _nextRunAt = DateTime.MaxValue;
        private static int _runNumber;
        private static int _runsTotal;
        /// <summary>
        /// Hash-to-name table of ZDO vars for KeyName; it starts empty so key lists print "?" until
        /// Header fills it.
        /// </summary>
        private static Dictionary<int, string> _names = new Dictionary<int, string>();

        /// <summary>
        /// Resets all run state and, when the diagnostic flag is on, schedules run 1. Without a
        /// call here Tick never starts anything, because _nextRunAt keeps its MaxValue default.
        /// </summary>
        public static void Start()
        {
            // Clearing the previous snapshots means the first run after a restart reports no
            // freshness, and clearing the loader makes run 1 probe and choose again.
            _run = null;
            _runNumber = 0;
            _previous = null;
            _previousMaterials = null;
            _chosenLoader = null;

            if (!PluginConfig.ChestsDiagnosticDump.Value)
            {
                // Disabling also cancels any schedule left over from an earlier Start.
                _nextRunAt = DateTime.MaxValue;
                return;
            }

            // The run count is read once here; a config change after Start does not affect the
            // current schedule.
            _runsTotal = PluginConfig.ChestsDumpRuns.Value;
            _nextRunAt = DateTime.UtcNow.AddSeconds(FirstDelaySeconds);
            Log.Info($"chestdump: ON (Chests.DiagnosticDump) — {_runsTotal} run(s), the first in {FirstDelaySeconds} s, then {PluginConfig.ChestsDumpRerunMinutes.Value} min apart; logs only, uploads nothing; materials {string.Join(",", Materials())}");
        }

        /// <summary>
        /// Drops any run in progress mid-way; sections already logged stay in the log, but that
        /// run's totals and snapshots are never produced, and nothing runs again until Start.
        /// </summary>
        public static void Stop()
        {
            _run = null;
            _nextRunAt = DateTime.MaxValue;
        }

        /// <summary>
        /// Advances the active run by one coroutine step per call, or starts the next run once its
        /// time has come. Between runs it schedules the next one from the time of the call that saw
        /// the run end.
        /// </summary>
        public static void Tick(DateTime now)
        {
            if (_run != null)
            {
                bool more;
                // An exception escaping the coroutine ends this run only; the scheduling below
                // still runs, so later runs are unaffected.
                try { more = _run.MoveNext(); }
                catch (Exception e) { Log.Error($"chestdump[r{_runNumber}] aborted", e); more = false; }
                if (more) return;

                _run = null;

                // _runNumber counts runs started, so with ChestsDumpRuns = 3 the runs go 1, 2, 3
                // and the third ends the schedule. Because the check comes only after a run, one
                // run still happens when the configured count is zero or less.
                if (_runNumber < _runsTotal)
                {
                    _nextRunAt = now.AddMinutes(PluginConfig.ChestsDumpRerunMinutes.Value);
                    Log.Info($"chestdump: run {_runNumber + 1} of {_runsTotal} in {PluginConfig.ChestsDumpRerunMinutes.Value} min (reports what changed since this run)");
                }
                else
                {
                    _nextRunAt = DateTime.MaxValue;
                    Log.Info($"chestdump: finished ({_runsTotal} run(s)); it runs again after the next start unless [Chests] DiagnosticDump = false");
                }
                return;
            }

            // Until the time comes this is the only work a tick does.
            if (now < _nextRunAt) return;
            // If the world is not loaded yet, _nextRunAt is left as it is, so every following tick
            // tries again until these instances exist.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return;

            // Numbering starts at 1, and Run(1) is the one that does the one-time scans and
            // probes. The iterator body does not execute here; its first step happens on the next
            // Tick through MoveNext.
            _runNumber++;
            _run = Run(_runNumber).GetEnumerator();
        }

        // ------------------------------------------------------------------
        // The run: discovery by prefab, then decode, as one coroutine every tick of which does its share.
        // ------------------------------------------------------------------
        private static IEnumerable<object> Run(int run)
        {
            // Tag put on every log line of this run, e.g. "r2"; sections add ".c1" to ".c7" and
            // probes add ".pN", so the lines of one step can be found together.
            string r = "r" + run;
            // total times the whole run; c times only the setup tick that ends at the first yield.
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch c = Stopwatch.StartNew();
            int ticks = 0;

            // Header goes first because it fills the key-name table and the items/itemData hashes
            // that discovery logging, probes and decoding rely on.
            Safe(r, "start", () => Header(r, run));

            // The prefab set comes from ZNetScene.m_prefabs, never from a name list.
            List<PrefabInfo> prefabs = null;
            // prefabs stays null if the scan throws inside Safe, and the check below then ends the
            // run.
            Safe(r + ".c5", "prefab scan", () => { prefabs = ContainerPrefabs(r, run == 1); });
            if (prefabs == null || prefabs.Count == 0)
            {
                Log.Warn("chestdump[" + r + "] no prefab with a Container in ZNetScene; nothing to do");
                yield break;
            }

            // Station and field scans describe prefabs that do not change during a session, so
            // only the first run logs them.
            if (run == 1)
            {
                Safe(r + ".c5", "station scan", () => Stations(r));
                Safe(r + ".c7", "1.0.20 fields", () => NewFields(r));
            }
            Log.Info($"chestdump[{r}] setup tick {Ms(c.Elapsed.TotalMilliseconds)} ms");
            // Each yield return null hands control back to Tick, which means one game tick; ticks
            // counts them for the final line.
            yield return null; ticks++;

            // ------- discovery: nothing but ZDO index reads, one search call per tick -------
            int discoveryTicks = 0;
            double discoveryMaxTick = 0;
            Stopwatch discovery = Stopwatch.StartNew();
            // Each pass makes exactly one search call, for the first prefab not yet done, and then
            // yields, so prefabs are searched one after another instead of interleaved.
            while (prefabs.Any(p => !p.Done))
            {
                // The coroutine can resume after the world has unloaded, so each tick checks the
                // manager again before touching it.
                if (ZDOMan.instance == null)
                {
                    Log.Warn("chestdump[" + r + "] ZDOMan went away; stopping");
                    yield break;
                }

                Stopwatch tick = Stopwatch.StartNew();
                foreach (PrefabInfo p in prefabs)
                {
                    if (p.Done) continue;

                    Stopwatch call = Stopwatch.StartNew();
                    // The search's return value is taken as "finished", and p.Index is its cursor
                    // from one call to the next. If the call throws, Safe returns false and the
                    // prefab is closed, so a failing search cannot hold up discovery.
                    if (!Safe(r + ".c3", "discovery " + p.Name, () => p.Done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(p.Name, p.Found, ref p.Index)))
                        p.Done = true;
                    p.DiscoveryMs += call.Elapsed.TotalMilliseconds;

                    // Results are deduplicated by ZDOID across calls: a ZDO returned by two calls
                    // adds 2 to Raw, 1 to Ids and 1 to Duplicates. Ids keeps the order of first
                    // sighting.
                    foreach (ZDO zdo in p.Found)
                    {
                        if (zdo == null) continue;
                        p.Raw++;
                        if (p.Seen.Add(zdo.m_uid)) p.Ids.Add(zdo.m_uid);
                        else p.Duplicates++;
                    }
                    // Found is a scratch buffer the search appends to; clearing it keeps the next
                    // call's results from being counted again.
                    p.Found.Clear();

                    if (++p.Calls >= MaxCallsPerPrefab && !p.Done)
                    {
                        p.Done = true;
                        Log.Warn($"chestdump[{r}.c3] discovery {p.Name}: gave up after {p.Calls} calls");
                    }
                    // Leaves the foreach after the one prefab that was served, which is what
                    // limits a tick to a single search call.
                    break;
                }

                discoveryMaxTick = Math.Max(discoveryMaxTick, tick.Elapsed.TotalMilliseconds);
                discoveryTicks++;
                yield return null; ticks++;
            }

            // prefabs is known to be non-empty here, so the Max over calls cannot fail on an empty
            // sequence.
            Log.Info($"chestdump[{r}.c3] discovery: {prefabs.Count} container prefabs, {prefabs.Sum(p => p.Raw)} returned, {prefabs.Sum(p => p.Ids.Count)} unique, {prefabs.Sum(p => p.Duplicates)} duplicates removed, {Ms(discovery.Elapsed.TotalMilliseconds)} ms over {discoveryTicks} ticks (busiest tick {Ms(discoveryMaxTick)} ms, {prefabs.Max(p => p.Calls)} calls for the largest prefab); zdosResident={GameAccess.ResidentZdoCount()} playersConnected={PeersConnected()}");

            if (run == 1)
            {
                // Visibility and probes run in one tick between discovery and decoding, and only
                // in run 1; later runs reuse _chosenLoader.
                Stopwatch probe = Stopwatch.StartNew();
                Safe(r + ".c2", "member visibility", () => Visibility(r));
                Safe(r + ".c2", "probes", () => Probes(r, prefabs));
                Log.Info($"chestdump[{r}.c2] probe tick {Ms(probe.Elapsed.TotalMilliseconds)} ms");
                yield return null; ticks++;
            }

            // one loader, decided by a few probes
            Loader loader = Loaders().FirstOrDefault(l => l.Name == _chosenLoader) ?? Loaders()[1];

            // Materials are read from config on every run, so a changed list shows up in the next
            // run, and Freshness then skips its material line if the count differs.
            string[] materials = Materials();
            long[] matTotals = new long[materials.Length];
            long[] matShared = new long[materials.Length];
            int[] matChests = new int[materials.Length];
            // Totals per item name across all qualities; the per-quality split is kept only in
            // each Snapshot.
            Dictionary<string, long> itemTotals = new Dictionary<string, long>(StringComparer.Ordinal);
            // Counts containers per data source label, including "none" for containers whose
            // decode returned nothing or had no inventory key.
            SortedDictionary<string, int> sources = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Keyed by SnapshotKey; the next run's Freshness matches containers by this key, not
            // by ZDOID.
            Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>(StringComparer.Ordinal);

            int stacksThisTick = 0;
            int decodeTicks = 0;
            int collisions = 0;
            double decodeMaxTick = 0;
            Stopwatch decodeAll = Stopwatch.StartNew();
            Stopwatch decodeTick = Stopwatch.StartNew();

            // Decoding walks prefabs in scan order and ids in discovery order, yielding only at
            // the stack budget, so a tick covers a variable number of containers.
            foreach (PrefabInfo p in prefabs)
            {
                foreach (ZDOID id in p.Ids)
                {
                    if (ZDOMan.instance == null)
                    {
                        Log.Warn("chestdump[" + r + "] ZDOMan went away; stopping");
                        yield break;
                    }

                    // The id is looked up again because a ZDO found during discovery may have been
                    // destroyed, or its id reused, by the time its turn comes.
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    // a prefab recycled between collection and processing would yield entries from another prefab
                    if (zdo == null || zdo.GetPrefab() != p.Hash) { p.Gone++; continue; }

                    long creator = zdo.GetLong(ZDOVars.s_creator, 0);
                    // Containers with no creator are counted in Creator0 and otherwise skipped:
                    // they are neither decoded nor snapshotted.
                    if (creator == 0) { p.Creator0++; continue; }

                    p.Counted++;
                    Decoded d = null;
                    // d stays null if Decode throws outside its own try; that case is counted as
                    // unreadable below, the same as a decode error.
                    Safe(r + ".c3", "decode " + p.Name, () => d = Decode(zdo, p, loader));

                    // Every counted container gets a snapshot, including empty and unreadable
                    // ones, so Freshness also sees containers that were emptied or became
                    // unreadable.
                    Snapshot snap = new Snapshot { Prefab = p.Name, Pos = zdo.GetPosition(), Creator = creator, Private = p.Privacy == Container.PrivacySetting.Private, Id = id };
                    string source = d?.Source ?? "none";
                    sources[source] = sources.TryGetValue(source, out int s0) ? s0 + 1 : 1;

                    if (d == null || d.Error != null)
                    {
                        p.Unreadable++;
                        snap.Unreadable = true;
                    }
                    else if (d.Source == null)
                    {
                        // No error and no source means the ZDO has no inventory key at all, which
                        // counts as an empty container rather than a failure.
                        p.Empty++;
                    }
                    else
                    {
                        p.DecodeMs += d.Ms;
                        p.Stacks += d.Items.Count;
                        stacksThisTick += d.Items.Count;

                        // how many stacks the header said against how many were decoded
                        if (d.HeaderPlausible)
                        {
                            // Example: a header saying 10 stacks with 8 decoded adds 2 to Dropped;
                            // a header of 6 with 8 decoded, or a header outside the plausible
                            // range, adds 1 to HeaderMismatch instead.
                            if (d.HeaderCount >= d.Items.Count) p.Dropped += d.HeaderCount - d.Items.Count;
                            else p.HeaderMismatch++;
                        }
                        else p.HeaderMismatch++;

                        p.MaxRow = Math.Max(p.MaxRow, d.MaxRow);
                        // Rows are 0-based, so with a prefab height of 4 a stack at row 4 already
                        // lies beyond the prefab's rows.
                        if (d.MaxRow >= p.Height) p.RowsBeyondPrefab++;

                        // Marks materials per container so matChests counts containers holding the
                        // material, not stacks of it.
                        bool[] hasMat = new bool[materials.Length];
                        foreach (ItemDrop.ItemData it in d.Items)
                        {
                            string name = ItemName(it);
                            // Snapshot keys join name and quality, e.g. "Wood q1", so the same
                            // item at two qualities shows up as two entries when runs are
                            // compared.
                            string key = name + " q" + it.m_quality.ToString(Inv);
                            snap.Stacks[key] = snap.Stacks.TryGetValue(key, out int s1) ? s1 + it.m_stack : it.m_stack;
                            itemTotals[name] = itemTotals.TryGetValue(name, out long t0) ? t0 + it.m_stack : it.m_stack;

                            for (int m = 0; m < materials.Length; m++)
                                if (string.Equals(name, materials[m], StringComparison.OrdinalIgnoreCase))
                                {
                                    matTotals[m] += it.m_stack;
                                    hasMat[m] = true;
                                    // Shared means the prefab's privacy setting is not Private;
                                    // MaterialLines gets the personal share as total minus shared.
                                    if (!snap.Private) matShared[m] += it.m_stack;
                                }
                        }
                        for (int m = 0; m < materials.Length; m++) if (hasMat[m]) matChests[m]++;
                    }

                    string key2 = SnapshotKey(snap);
                    // On a key collision the first container keeps the snapshot slot; the later
                    // one is still in every total but takes no part in Freshness.
                    if (snapshots.ContainsKey(key2)) collisions++; else snapshots[key2] = snap;

                    // The budget is checked once per container, after its stacks were added, so
                    // the yield falls between containers.
                    if (stacksThisTick >= StacksPerTick)
                    {
                        decodeMaxTick = Math.Max(decodeMaxTick, decodeTick.Elapsed.TotalMilliseconds);
                        stacksThisTick = 0;
                        decodeTicks++;
                        yield return null; ticks++;
                        decodeTick.Restart();
                    }
                }
            }
            // The last partial tick never reached the budget, so it is measured and counted here.
            decodeMaxTick = Math.Max(decodeMaxTick, decodeTick.Elapsed.TotalMilliseconds);
            decodeTicks++;

            Safe(r + ".c3", "counts", () => Counts(r, prefabs, loader, sources, decodeAll.Elapsed.TotalMilliseconds, decodeTicks, decodeMaxTick, collisions));
            Safe(r + ".c3", "materials", () => MaterialLines(r, materials, matTotals, matShared, matChests, itemTotals));
            Safe(r + ".c4", "creator", () => Creators(r, snapshots));
            // Freshness needs a previous run, so run 1 of each Start never logs it.
            if (_previous != null) Safe(r + ".c6", "freshness", () => Freshness(r, snapshots, materials, matTotals));

            // Saved only when the run reaches its end; a run that stopped early leaves the older
            // snapshots as the comparison base.
            _previous = snapshots;
            _previousMaterials = matTotals;
            _previousAt = DateTime.UtcNow;
            Log.Info($"chestdump[{r}] done in {total.Elapsed.TotalSeconds.ToString("0.0", Inv)} s over {ticks} ticks");
        }

        // ------------------------------------------------------------------
        // Lookups.
        // ------------------------------------------------------------------

        private static void Header(string r, int run)
        {
            // Refreshes the name table and hashes at the start of every run, before anything reads
            // them.
            _names = GameAccess.ZdoVarNames();
            _itemsHash = ZDOVars.s_items;
            int? itemData = GameAccess.ZdoVar("s_itemData");
            int? creatorIndex = GameAccess.ZdoVar("s_creatorIndex");
            // The literal's stable hash stands in when ZDOVars has no s_itemData, so ReadData can
            // still look up that key.
            _itemDataHash = itemData ?? "itemData".GetStableHashCode();
            Log.Info($"chestdump[{r}] start (run {run} of {_runsTotal}): game={TelleTo.Client.GameInfo.GameVersion()} dedicated={ZNet.instance != null && ZNet.instance.IsDedicated()} world={TelleTo.Client.GameInfo.WorldUid()} zdosResident={GameAccess.ResidentZdoCount()} playersConnected={PeersConnected()} zdoVarNames={_names.Count}");

            // Whether the ZDOVars hashes are GetStableHashCode of their names; first run only.
            if (run > 1) return;
            // Each part reads like "items"=hash ZDOVars.s_items=value (same), showing whether the
            // field equals the stable hash of its name.
            Log.Info("chestdump[" + r + ".c1] hashes: " + Compare("items", ZDOVars.s_items) + "; " + Compare("itemData", itemData) + "; " + Compare("creator", ZDOVars.s_creator) + "; " + Compare("creatorIndex", creatorIndex));
        }

        /// <summary>
        /// Sets the literal's GetStableHashCode against a ZDOVars value; a null value prints
        /// "missing", and otherwise the result ends in "same" or "DIFFERENT".
        /// </summary>
        private static string Compare(string literal, int? zdoVar)
        {
            int h = literal.GetStableHashCode();
            return $"\"{literal}\"={h} ZDOVars.s_{literal}={(zdoVar?.ToString(Inv) ?? "missing")} ({(zdoVar == null ? "no such ZDOVars field" : zdoVar.Value == h ? "same" : "DIFFERENT")})";
        }

        /// <summary>
        /// Builds one PrefabInfo per network prefab that has a Container anywhere in its hierarchy,
        /// taking size and privacy from the first Container found. Logging is skipped after run 1
        /// while the list itself is rebuilt on every run.
        /// </summary>
        private static List<PrefabInfo> ContainerPrefabs(string r, bool logIt)
        {
            HashSet<string> buildable = BuildablePieces();
            List<PrefabInfo> list = new List<PrefabInfo>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                // Inactive children are included, so a Container on a disabled child object still
                // marks the prefab; containers[0] is the one whose settings are used.
                Container[] containers = go.GetComponentsInChildren<Container>(true);
                if (containers.Length == 0) continue;
                Container main = containers[0];

                // A prefab counts as a vehicle when its root has a Ship or Vagon component, or
                // when its Container's m_rootObjectOverride reads as a live Unity object; the
                // Unity null check also rejects a destroyed object.
                bool vehicle = go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null ||
                    (GameAccess.TryRead(main, "m_rootObjectOverride", out object over) && over is UnityEngine.Object o && o != null);

                PrefabInfo info = new PrefabInfo
                {
                    Name = go.name, Hash = go.name.GetStableHashCode(), Width = main.m_width, Height = main.m_height,
                    Privacy = main.m_privacy, Buildable = buildable.Contains(go.name), Vehicle = vehicle
                };
                list.Add(info);

                if (logIt)
                    Log.Info($"chestdump[{r}.c5] Container {go.name}: size={main.m_width}x{main.m_height} privacy={main.m_privacy} buildable={info.Buildable} piece={go.GetComponent<Piece>() != null} vehicle={vehicle} on={(main.gameObject == go ? "root" : main.gameObject.name)} containers={containers.Length} {Fields(main, "m_checkGuardStone", "m_autoDestroyEmpty", "m_rootObjectOverride", "m_wagon")}");
            }

            if (logIt)
            {
                // Prefabs without a network view never get ZDOs, so they are only counted here and
                // never searched.
                int nonNet = ZNetScene.instance.m_nonNetViewPrefabs.Count(go => go != null && go.GetComponentsInChildren<Container>(true).Length > 0);
                Log.Info($"chestdump[{r}.c5] containers: {list.Count} prefabs ({list.Count(p => p.Buildable)} buildable, {list.Count(p => p.Vehicle)} vehicles, {list.Count(p => p.Privacy == Container.PrivacySetting.Private)} private); {buildable.Count} buildable pieces from tools; {nonNet} non-netview prefabs with a Container (never ZDOs)");
            }
            return list;
        }

        /// <summary>
        /// Collects the names of pieces that any item's build piece table offers, which is what
        /// "buildable" means in the container logs.
        /// </summary>
        private static HashSet<string> BuildablePieces()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;
                foreach (GameObject piece in table.m_pieces)
                    if (piece != null) set.Add(piece.name);
            }
            return set;
        }

        // ------------------------------------------------------------------
        // Station components. The production scan looks at the component, not at the prefab name.
        // ------------------------------------------------------------------
        private static IEnumerable<(string prefab, Component comp)> StationComponents()
        {
            // Lazy iterator over network and non-network prefabs alike; a prefab with several
            // station components yields one pair per component, each with the root prefab's name.
            foreach (GameObject go in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs))
            {
                if (go == null) continue;
                foreach (Smelter x in go.GetComponentsInChildren<Smelter>(true)) yield return (go.name, x);
                foreach (Fermenter x in go.GetComponentsInChildren<Fermenter>(true)) yield return (go.name, x);
                foreach (CookingStation x in go.GetComponentsInChildren<CookingStation>(true)) yield return (go.name, x);
                foreach (Incinerator x in go.GetComponentsInChildren<Incinerator>(true)) yield return (go.name, x);
                foreach (CraftingStation x in go.GetComponentsInChildren<CraftingStation>(true)) yield return (go.name, x);
            }
        }

        /// <summary>
        /// Logs each station component with its fields read through reflection, then a count per
        /// component type. Fields that do not exist in the running game print "missing" instead of
        /// failing.
        /// </summary>
        private static void Stations(string r)
        {
            SortedDictionary<string, int> tally = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach ((string prefab, Component comp) in StationComponents())
            {
                string type = comp.GetType().Name;
                tally[type] = tally.TryGetValue(type, out int s0) ? s0 + 1 : 1;
                // on= is added only when the component sits on a child rather than on the prefab
                // root.
                string on = comp.gameObject.name == prefab ? "" : " on=" + comp.gameObject.name;

                switch (comp)
                {
                    case Smelter m:
                        Log.Info($"chestdump[{r}.c5] Smelter {prefab}{on}: {Fields(m, "m_name", "m_fuelItem", "m_maxFuel", "m_fuelPerProduct", "m_secPerProduct", "m_maxOre", "m_requiresRoof", "m_windmill", "m_spawnStack")} conversions={List(m, "m_conversion", e => F(e, "m_from") + "→" + F(e, "m_to"))}");
                        break;
                    case Fermenter m:
                        Log.Info($"chestdump[{r}.c5] Fermenter {prefab}{on}: {Fields(m, "m_name", "m_fermentationDuration", "m_tapDelay")} conversions={List(m, "m_conversion", e => $"{F(e, "m_from")}→{F(e, "m_to")}×{F(e, "m_producedItems")}")}");
                        break;
                    case CookingStation m:
                        Log.Info($"chestdump[{r}.c5] CookingStation {prefab}{on}: {Fields(m, "m_name", "m_useFuel", "m_fuelItem", "m_maxFuel", "m_secPerFuel", "m_overCookedItem", "m_slots", "m_requireFire")} conversions={List(m, "m_conversion", e => $"{F(e, "m_from")}→{F(e, "m_to")} {F(e, "m_cookTime")}s")}");
                        break;
                    case Incinerator m:
                        // F formats a bool through ToString, so "True" is the value checked for
                        // the any-one-ingredient flag; requirements are joined with "+".
                        Log.Info($"chestdump[{r}.c5] Incinerator {prefab}{on}: {Fields(m, "m_defaultResult", "m_defaultCost", "m_container")} conversions={List(m, "m_conversions", e => $"p{F(e, "m_priority")} {List(e, "m_requirements", q => F(q, "m_resItem") + "×" + F(q, "m_amount"), "+")}→{F(e, "m_result")}×{F(e, "m_resultAmount")}" + (F(e, "m_requireOnlyOneIngredient") == "True" ? " (any one)" : ""))}");
                        break;
                    case CraftingStation m:
                        Log.Info($"chestdump[{r}.c5] CraftingStation {prefab}{on}: {Fields(m, "m_name", "m_craftRequireRoof", "m_craftRequireFire", "m_showBasicRecipies", "m_rangeBuild")}");
                        break;
                }
            }
            Log.Info($"chestdump[{r}.c5] stations: {string.Join(", ", tally.Select(kv => kv.Key + "=" + kv.Value))}");
        }

        /// <summary>
        /// Reports fields that may or may not exist in the running game; F returns "missing" for
        /// absent members, so this logs either way.
        /// </summary>
        private static void NewFields(string r)
        {
            List<(string, Component)> all = StationComponents().ToList();
            Log.Info($"chestdump[{r}.c7] Smelter.m_noSourceConversion ({GameAccess.MemberVisibility(typeof(Smelter), "m_noSourceConversion")}): {string.Join(" ", all.Where(s => s.Item2 is Smelter).Select(s => s.Item1 + "=" + F(s.Item2, "m_noSourceConversion")))}");
            foreach ((string prefab, Component comp) in all.Where(s => s.Item2 is CookingStation))
                Log.Info($"chestdump[{r}.c7] CookingStation {prefab}: {Fields(comp, "m_canOvercookItems", "m_canGiveBonusYield", "m_useFueldWhileEmpty", "m_spawnFullDurability", "m_recordCrafter", "m_cheapFireCheck")}");
            foreach ((string prefab, Component comp) in all.Where(s => s.Item2 is CraftingStation))
                Log.Info($"chestdump[{r}.c7] CraftingStation {prefab}: {Fields(comp, "m_upgrader", "m_canRepair", "m_hasCraftTab")}");

            List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(x => x != null).ToList();
            // A recipe counts as upgrade-only when the field reads "True"; recipes lacking the
            // field read "missing" and are left out.
            List<string> upgraders = recipes.Where(x => F(x, "m_noCraftOnlyUpgrade") == "True").Select(x => x.name).ToList();
            Log.Info($"chestdump[{r}.c7] Recipe.m_noCraftOnlyUpgrade ({GameAccess.MemberVisibility(typeof(Recipe), "m_noCraftOnlyUpgrade")}): true on {upgraders.Count} of {recipes.Count} recipes{Sample(upgraders)}");

            List<string> reqUpgraders = new List<string>();
            // Lists recipe:item pairs for requirements flagged as upgrader resources; a
            // requirement without an item prints "null".
            foreach (Recipe recipe in recipes)
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement req in recipe.m_resources)
                        if (req != null && F(req, "m_upgraderResource") == "True")
                            reqUpgraders.Add(recipe.name + ":" + (req.m_resItem != null ? req.m_resItem.name : "null"));
            Log.Info($"chestdump[{r}.c7] Piece.Requirement.m_upgraderResource ({GameAccess.MemberVisibility(typeof(Piece.Requirement), "m_upgraderResource")}): true on {reqUpgraders.Count} requirements{Sample(reqUpgraders)}");

            // Recipes are grouped by the crafting station's object name; recipes without a station
            // are counted separately in the same line.
            IEnumerable<string> perStation = recipes.Where(x => x.m_craftingStation != null).GroupBy(x => x.m_craftingStation.name)
                .Select(g => $"{g.Key}={g.Count()}");
            Log.Info($"chestdump[{r}.c7] recipes per crafting station: {string.Join(" ", perStation)}; no station={recipes.Count(x => x.m_craftingStation == null)}");
        }

        /// <summary>
        /// Logs how each listed member of several game types can be reached, as reported by
        /// GameAccess.MemberVisibility, one line per type.
        /// </summary>
        private static void Visibility(string r)
        {
            void Show(Type t, params string[] members)
            {
                Log.Info("chestdump[" + r + ".c2] visibility " + t.Name + ": " + string.Join("  ", members.Select(m => m + "=" + GameAccess.MemberVisibility(t, m))));
            }

            Show(typeof(Inventory), ".ctor", "Load", "LoadOld", "SetHeight", "AddTempItem", "GetAllItems", "m_temoraryInventory");
            Show(typeof(ZDOMan), nameof(ZDOMan.GetAllZDOsWithPrefabIterative), "GetZDO", "m_objectsBySector", "m_objectsByID", "ConvertContainers", "ConvertInventories");
            Show(typeof(ZDOExtraData), "GetData", "GetStrings", "GetByteArrays", "GetAllZDOIDsWithHash");
            Show(typeof(ZDO), "GetString", "GetByteArray", "GetLong", "GetPrefab", nameof(ZDO.GetPosition));
            Show(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), nameof(ZNetScene.FindInstance), "m_prefabs");
            Show(typeof(Container), "m_privacy", "m_width", "m_height", "UpdateRows", "CheckAccess", "GetInventory", "Load", "Save");
            Show(typeof(Piece), "SetCreator", "GetCreator", "GetCreatorPlatformUserIdIndex", "m_creatorPlatformUserIDIndex");
            Show(typeof(ItemDrop.ItemData), "m_cheated", "m_dropPrefab", "m_worldLevel");
            Show(typeof(ZDOVars), nameof(ZDOVars.s_items), "s_itemData", nameof(ZDOVars.s_creator), "s_creatorIndex");
        }

        // ------------------------------------------------------------------
        // The ways of decoding a container's package that the probes compare.
        // ------------------------------------------------------------------
        private static List<Loader> Loaders()
        {
            // Built anew on every call, which is why chosen loaders are found again by Name. Index
            // 1, width × at least TallRows with a plain Load, is the default wherever the probes
            // decide nothing. The variants differ in inventory size (the prefab's own, or at least
            // TallRows high), in a temporary inventory from GameAccess, and in a plain Load
            // against GameAccess.LoadInventory with a true or false flag.
            return new List<Loader>
            {
                new Loader { Name = "Inventory(w,h).Load(pkg)", Make = (w, h) => new Inventory("rlvl", null, w, h), Load = (inv, pkg) => inv.Load(pkg) },
                new Loader { Name = "Inventory(w," + TallRows + ").Load(pkg)", Make = (w, h) => new Inventory("rlvl", null, w, Math.Max(h, TallRows)), Load = (inv, pkg) => inv.Load(pkg) },
                new Loader { Name = "Inventory(true).Load(pkg,true)", Make = (w, h) => GameAccess.NewTemporaryInventory(), Load = (inv, pkg) => GameAccess.LoadInventory(inv, pkg, true) },
                new Loader { Name = "Inventory(true).Load(pkg)", Make = (w, h) => GameAccess.NewTemporaryInventory(), Load = (inv, pkg) => inv.Load(pkg) },
                new Loader { Name = "Inventory(w," + TallRows + ").Load(pkg,true)", Make = (w, h) => new Inventory("rlvl", null, w, Math.Max(h, TallRows)), Load = (inv, pkg) => GameAccess.LoadInventory(inv, pkg, true) },
                new Loader { Name = "Inventory(w," + TallRows + ").Load(pkg,false)", Make = (w, h) => new Inventory("rlvl", null, w, Math.Max(h, TallRows)), Load = (inv, pkg) => GameAccess.LoadInventory(inv, pkg, false) },
            };
        }

        /// <summary>
        /// Runs every decode variant on a few sample containers and keeps the loader name that won
        /// most probes in _chosenLoader. ItemDrop.Awake is counted through a temporary Harmony
        /// postfix, so a variant that instantiates items can be told apart from one that does not.
        /// </summary>
        private static void Probes(string r, List<PrefabInfo> prefabs)
        {
            List<(PrefabInfo, ZDO)> probes = PickProbes(prefabs);
            Log.Info($"chestdump[{r}.c1] probes: {probes.Count} ({string.Join(", ", probes.Select(p => p.Item1.Name))}); one per prefab, the first player-built one with inventory data");

            Dictionary<string, int> votes = new Dictionary<string, int>(StringComparer.Ordinal);
            int probeSeq = 0;

            Harmony harmony = new Harmony("CalreVik.ValheimLink.chestdump");
            System.Reflection.MethodInfo awake = GameAccess.ItemDropAwake();
            bool counting = false;
            try
            {
                try
                {
                    // Without Awake counting, ProbeDecode shows "n/a" for awakes and only the
                    // object count judges instantiation.
                    if (awake != null)
                    {
                        harmony.Patch(awake, postfix: new HarmonyMethod(typeof(ChestDump).GetMethod(nameof(CountItemDropAwake), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                        counting = true;
                    }
                    else Log.Info("chestdump[" + r + ".c2] ItemDrop.Awake not found; instantiation is judged by the object count only");
                }
                catch (Exception e) { Log.Warn("chestdump[" + r + ".c2] could not count ItemDrop.Awake (" + Short(e) + "); instantiation is judged by the object count only"); }

                foreach ((PrefabInfo info, ZDO zdo) in probes)
                {
                    // Key listings get ".c1.pN" tags and decode results ".c2.pN", with the same N
                    // for one probe.
                    string tag = $"{r}.c1.p{++probeSeq}";
                    Safe(tag, "key list", () => ListKeys(tag, zdo, info.Name));
                    string ctag = $"{r}.c2.p{probeSeq}";
                    // A probe votes only when ProbeDecode names a loader, i.e. when at least one
                    // loader decoded a stack.
                    Safe(ctag, "decode variants", () => { string best = ProbeDecode(ctag, zdo, info, counting); if (best != null) votes[best] = votes.TryGetValue(best, out int v) ? v + 1 : 1; });
                }
            }
            finally
            {
                // The patch is removed in finally, so it does not outlive the probes even when one
                // throws.
                harmony.UnpatchSelf();
            }

            // With no votes, FirstOrDefault returns a default pair whose Key is null, and the tall
            // default loader is used.
            KeyValuePair<string, int> winner = votes.OrderByDescending(kv => kv.Value).FirstOrDefault();
            _chosenLoader = winner.Key ?? Loaders()[1].Name;
            Log.Info($"chestdump[{r}.c2] decision: counting with {_chosenLoader} ({(winner.Key == null ? "default: no probe decoded anything" : $"{winner.Value} of {votes.Values.Sum()} probes")}; votes {string.Join(", ", votes.Select(kv => kv.Key + "=" + kv.Value))})");
        }

        /// <summary>
        /// Harmony postfix with no parameters; it only increments the counter ProbeDecode reads.
        /// </summary>
        private static void CountItemDropAwake()
        {
            _itemDropAwakes++;
        }

        /// <summary>
        /// Chooses up to MaxProbes containers, one per prefab. Buildable non-vehicle prefabs come
        /// first, then private ones, then other buildable ones, then those with the most ids.
        /// </summary>
        private static List<(PrefabInfo, ZDO)> PickProbes(List<PrefabInfo> prefabs)
        {
            List<PrefabInfo> order = prefabs.Where(p => p.Ids.Count > 0).OrderByDescending(p => p.Buildable && !p.Vehicle).ThenByDescending(p => p.Privacy == Container.PrivacySetting.Private).ThenByDescending(p => p.Buildable).ThenByDescending(p => p.Ids.Count).ToList();

            List<(PrefabInfo, ZDO)> probes = new List<(PrefabInfo, ZDO)>();
            foreach (PrefabInfo p in order)
            {
                ZDO withData = null, withOwner = null;
                foreach (ZDOID id in p.Ids)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    // Applies the same skips as the decode loop: a missing ZDO, a reused id or no
                    // creator.
                    if (zdo == null || zdo.GetPrefab() != p.Hash || zdo.GetLong(ZDOVars.s_creator, 0) == 0) continue;
                    if (withOwner == null) withOwner = zdo;
                    // The first container with an inventory key ends the search; otherwise the
                    // first one with a creator is kept, so the key listing still has something to
                    // show.
                    if (ReadData(zdo, out _) != null) { withData = zdo; break; }
                }
                ZDO zdo2 = withData ?? withOwner;
                if (zdo2 != null) probes.Add((p, zdo2));
                if (probes.Count >= MaxProbes) break;
            }
            return probes;
        }

        /// <summary>
        /// Logs one ZDO's keys per value type, with names where the table knows them. Strings are
        /// tested as base64 and byte arrays get a header preview when they look like packages or
        /// sit under the items or itemData keys.
        /// </summary>
        private static void ListKeys(string tag, ZDO zdo, string prefab)
        {
            // Keys are read by id through GameAccess rather than through ZDO getters, so every
            // stored key shows up, not only known ones.
            GameAccess.ZdoKeySet keys = GameAccess.ZdoKeys(zdo.m_uid);
            Log.Info($"chestdump[{tag}] keys of {prefab} @{Pos(zdo.GetPosition())} zdoid={zdo.m_uid} owner={zdo.GetOwner()} dataRevision={zdo.DataRevision} persistent={zdo.Persistent} via {keys.Via}: floats={keys.Floats.Count} vec3={keys.Vec3s.Count} quats={keys.Quats.Count} ints={keys.Ints.Count} longs={keys.Longs.Count} strings={keys.Strings.Count} byteArrays={keys.ByteArrays.Count}");

            foreach (KeyValuePair<int, string> kv in keys.Strings)
            {
                byte[] decoded = Base64(kv.Value);
                Log.Info($"chestdump[{tag}]   string {KeyName(kv.Key)}{Mark(kv.Key)} len={kv.Value?.Length ?? 0} base64={(decoded != null ? $"yes ({decoded.Length} bytes{Head(kv.Key, decoded)})" : "no")}");
            }
            foreach (KeyValuePair<int, byte[]> kv in keys.ByteArrays)
                Log.Info($"chestdump[{tag}]   bytes {KeyName(kv.Key)}{Mark(kv.Key)} len={kv.Value?.Length ?? 0}{Head(kv.Key, kv.Value)}");

            foreach (KeyValuePair<int, int> kv in keys.Ints) Log.Info($"chestdump[{tag}]   int {KeyName(kv.Key)}{Mark(kv.Key)} = {kv.Value}");
            foreach (KeyValuePair<int, long> kv in keys.Longs) Log.Info($"chestdump[{tag}]   long {KeyName(kv.Key)}{Mark(kv.Key)} = {kv.Value}");

            if (keys.Floats.Count + keys.Vec3s.Count + keys.Quats.Count > 0)
                Log.Info($"chestdump[{tag}]   floats: {string.Join(" ", keys.Floats.Select(f => KeyName(f.Key)))}; vec3: {string.Join(" ", keys.Vec3s.Select(f => KeyName(f.Key)))}; quats: {string.Join(" ", keys.Quats.Select(f => KeyName(f.Key)))}");
        }

        /// <summary>
        /// Decodes one container with every loader, logs each result, and returns the winning
        /// loader's name, or null when nothing was read or no loader found a stack.
        /// </summary>
        private static string ProbeDecode(string tag, ZDO zdo, PrefabInfo p, bool countingAwakes)
        {
            byte[] data = ReadData(zdo, out string source);
            if (data == null)
            {
                Log.Info($"chestdump[{tag}] no inventory data under items/itemData (source={source ?? "none"}); the key list above shows what is there");
                return null;
            }

            // These are the raw little-endian int32 readings; the log shows them next to NumItems'
            // variable-length count so the two can be compared.
            int version = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : int.MinValue;
            int headerCount = data.Length >= 8 ? BitConverter.ToInt32(data, 4) : -1;
            Log.Info($"chestdump[{tag}] {p.Name} source={source} {data.Length} bytes; header int32 version={version} ({GameAccess.ItemVersionName(version) ?? "not a Version.Item value"}) count={NumItems(data)} (numItems; int32 reading {headerCount}) first16={Hex(data, 16)}");

            List<(Loader, Decoded, int awakes, int itemCount)> results = new List<(Loader, Decoded, int, int)>();
            foreach (Loader loader in Loaders())
            {
                Decoded d = new Decoded { Source = source };
                // Each loader gets a fresh ZPackage over the same bytes, because loading moves the
                // read position that read= then shows as position/size.
                ZPackage pkg = new ZPackage(data);
                Inventory inv = null;
                int awakes = _itemDropAwakes;
                // The awake counter and the ItemDrop object count are both taken before the
                // loader, so the deltas below belong to this loader alone.
                int objectsBefore = CountItemDrops();
                Stopwatch sw = Stopwatch.StartNew();

                try
                {
                    // A loader whose Make returns null is reported as a missing constructor, the
                    // same way in Decode.
                    inv = loader.Make(p.Width, p.Height) ?? throw new MissingMethodException("Inventory", ".ctor(Boolean)");
                    loader.Load(inv, pkg);
                    d.Items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                    foreach (ItemDrop.ItemData it in d.Items) d.MaxRow = Math.Max(d.MaxRow, it.m_gridPos.y);
                }
                catch (Exception e) { d.Error = Short(e); }
                d.Ms = sw.Elapsed.TotalMilliseconds;

                int awakeDelta = _itemDropAwakes - awakes;
                int countDelta = CountItemDrops() - objectsBefore;
                results.Add((loader, d, awakeDelta, countDelta));

                string width = inv != null ? $"{inv.GetWidth()}x{inv.GetHeight()}" : "-";
                // The package may be left in any state after a throwing Load, so even reading its
                // position is guarded.
                string read = SafeString(() => $"{pkg.GetPos()}/{pkg.Size()}");
                Log.Info(d.Error != null
                    ? $"chestdump[{tag}] loader {loader.Name}: threw {d.Error} (read {read} bytes)"
                    : $"chestdump[{tag}] loader {loader.Name}: stacks={d.Items.Count} in {Ms(d.Ms)} ms ({Ms(d.Items.Count > 0 ? d.Ms / d.Items.Count : 0)} ms/stack, first call includes JIT) itemDrop.Awake={(countingAwakes ? awakeDelta.ToString(Inv) : "n/a")} itemDropObjects+={countDelta} inventory={width} maxRow={d.MaxRow} read={read} bytes dropPrefabNull={d.Items.Count(i => i.m_dropPrefab == null)}");
            }

            List<(Loader, Decoded, int awakes, int itemCount)> ok = results.Where(x => x.Item2.Error == null).ToList();
            if (ok.Count == 0) return null;

            // the loader that recovered the most stacks wins; ties go to a temporary Inventory that instantiated nothing, then to the tall one
            int most = ok.Max(x => x.Item2.Items.Count);
            (Loader, Decoded, int awakes, int itemCount) best = ok.FirstOrDefault(x => x.Item1.Name.StartsWith("Inventory(true)", StringComparison.Ordinal) && x.Item2.Items.Count == most && x.awakes == 0 && x.itemCount == 0 && x.Item2.Items.All(i => i.m_dropPrefab != null));
            // Example: four loaders find 12 stacks and another 10; a temporary-inventory loader
            // with 12 stacks, no awakes, no new ItemDrop objects and every drop prefab set wins;
            // failing that the tall default with 12 wins, and failing that the first loader with
            // 12.
            if (best.Item1 == null) best = ok.FirstOrDefault(x => x.Item1.Name == Loaders()[1].Name && x.Item2.Items.Count == most);
            if (best.Item1 == null) best = ok.First(x => x.Item2.Items.Count == most);

            // Only the first eight stacks of the winning decode are listed, with a count of the
            // rest.
            foreach (ItemDrop.ItemData it in best.Item2.Items.Take(8))
                Log.Info($"chestdump[{tag}]   item {ItemName(it)} x{it.m_stack} q{it.m_quality} v{it.m_variant} at ({it.m_gridPos.x},{it.m_gridPos.y}) worldLevel={it.m_worldLevel} cheated={F(it, "m_cheated")} shared={(it.m_shared != null ? it.m_shared.m_name : "null")}");
            if (best.Item2.Items.Count > 8) Log.Info($"chestdump[{tag}]   … {best.Item2.Items.Count - 8} more stacks");

            Log.Info($"chestdump[{tag}] rows: prefab {p.Width}x{p.Height}, decoded maxRow={best.Item2.MaxRow}{(best.Item2.MaxRow >= p.Height ? " → BEYOND the prefab's rows" : "")}; header count {NumItems(data)} vs decoded {best.Item2.Items.Count}; live instance: {LiveInventory(zdo)}; vote {best.Item1.Name}");

            // A best loader that decoded no stacks casts no vote.
            return most > 0 ? best.Item1.Name : null;
        }

        // ------------------------------------------------------------------
        // Collection and decode.
        // ------------------------------------------------------------------

        private static int CountItemDrops()
        {
            // Returns -1 when the call throws, which makes the before/after difference in
            // ProbeDecode meaningless but does not stop the probe.
            try { return Resources.FindObjectsOfTypeAll<ItemDrop>().Length; } catch { return -1; }
        }

        /// <summary>
        /// Reads the container of the scene instance for this ZDO, which only exists while the area
        /// is loaded.
        /// </summary>
        private static string LiveInventory(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) return "not loaded";
            Container c = view.GetComponentInChildren<Container>(true);
            Inventory inv = c != null ? c.GetInventory() : null;
            return inv != null ? $"{inv.GetWidth()}x{inv.GetHeight()} stacks={inv.GetAllItems().Count}" : "loaded, no inventory";
        }

        /// <summary>
        /// Looks for inventory data in a fixed order: items as string, items as bytes, itemData as
        /// bytes, itemData as string; the first non-empty value wins. A string that is present but
        /// not valid base64 returns null with its source still set, which Decode reports as
        /// unreadable.
        /// </summary>
        private static byte[] ReadData(ZDO zdo, out string source)
        {
            string items = zdo.GetString(ZDOVars.s_items, "");
            if (!string.IsNullOrEmpty(items)) { source = "string:items"; return Base64(items); }
            byte[] b = zdo.GetByteArray(ZDOVars.s_items, null);
            if (b != null && b.Length > 0) { source = "bytes:items"; return b; }

            b = zdo.GetByteArray(_itemDataHash, null);
            if (b != null && b.Length > 0) { source = "bytes:itemData"; return b; }
            items = zdo.GetString(_itemDataHash, "");
            if (!string.IsNullOrEmpty(items)) { source = "string:itemData"; return Base64(items); }

            source = null;
            return null;
        }

        // The item count after the int32 version: one byte, or two when the top bit of the first is set.
        private static int NumItems(byte[] data)
        {
            // Returns -1 when the data ends before the count is complete.
            if (data.Length < 5) return -1;
            // Example: byte 4 = 0x05 gives 5.
            if ((data[4] & 0x80) == 0) return data[4];
            if (data.Length < 6) return -1;
            // Example: bytes 4 and 5 = 0x81, 0x2C give (0x01 << 8) | 0x2C = 300.
            return ((data[4] & 0x7f) << 8) | data[5];
        }

        /// <summary>
        /// Decodes one container with the given loader, recording the source, the header version
        /// and count, the stacks, the highest row and the time taken; errors are captured in Error
        /// rather than thrown.
        /// </summary>
        private static Decoded Decode(ZDO zdo, PrefabInfo p, Loader loader)
        {
            Decoded d = new Decoded();
            byte[] data = ReadData(zdo, out d.Source);
            if (data == null)
            {
                // a string value that is present but not base64 is unreadable, not missing
                if (d.Source != null) d.Error = d.Source + " is not base64";
                return d;
            }
            // With fewer than 5 bytes the header stays at its defaults, so HeaderPlausible is
            // false and the container adds to HeaderMismatch.
            if (data.Length >= 5)
            {
                d.HeaderVersion = BitConverter.ToInt32(data, 0);
                d.HeaderCount = NumItems(data);
            }

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The inventory is sized from the prefab, but tall and temporary loaders ignore
                // the height, so stacks beyond the prefab's rows are kept and counted.
                Inventory inv = loader.Make(p.Width, p.Height) ?? throw new MissingMethodException("Inventory", ".ctor(Boolean)");
                loader.Load(inv, new ZPackage(data));
                d.Items = new List<ItemDrop.ItemData>(inv.GetAllItems());
                foreach (ItemDrop.ItemData it in d.Items) d.MaxRow = Math.Max(d.MaxRow, it.m_gridPos.y);
            }
            catch (Exception e) { d.Error = Short(e); }
            d.Ms = sw.Elapsed.TotalMilliseconds;
            return d;
        }

        // ------------------------------------------------------------------
        // Reporting.
        // ------------------------------------------------------------------

        private static void Counts(string r, List<PrefabInfo> prefabs, Loader loader, SortedDictionary<string, int> sources, double decodeMs, int decodeTicks, double decodeMaxTick, int collisions)
        {
            // Prefabs that discovery never returned are left out here and listed together below.
            foreach (PrefabInfo p in prefabs.Where(x => x.Raw > 0).OrderBy(x => x.Name, StringComparer.Ordinal))
                Log.Info($"chestdump[{r}.c3] {p.Name}: found={p.Raw} unique={p.Ids.Count} duplicates={p.Duplicates} gone={p.Gone} creator0={p.Creator0} counted={p.Counted} empty={p.Empty} unreadable={p.Unreadable} stacks={p.Stacks} dropped={p.Dropped} headerMismatch={p.HeaderMismatch} maxRow={p.MaxRow} rowsBeyondPrefab={p.RowsBeyondPrefab} (prefab {p.Width}x{p.Height} {p.Privacy}{(p.Buildable ? " buildable" : "")}{(p.Vehicle ? " vehicle" : "")}) discovery={Ms(p.DiscoveryMs)} ms over {p.Calls} calls decode={Ms(p.DecodeMs)} ms");

            List<string> none = prefabs.Where(x => x.Raw == 0).Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (none.Count > 0) Log.Info($"chestdump[{r}.c3] none in this world: " + string.Join(", ", none));

            int stacks = prefabs.Sum(p => p.Stacks);
            int counted = prefabs.Sum(p => p.Counted);
            // Time per stack sums each decode's own time, so it leaves out the yields counted in
            // the wall-clock figure.
            double perStack = stacks > 0 ? prefabs.Sum(p => p.DecodeMs) / stacks : 0;
            Log.Info($"chestdump[{r}.c3] totals with {loader.Name}: counted={counted} ({prefabs.Where(p => p.Vehicle).Sum(p => p.Counted)} in vehicles, {prefabs.Where(p => p.Privacy == Container.PrivacySetting.Private).Sum(p => p.Counted)} private) creator0={prefabs.Sum(p => p.Creator0)} duplicates={prefabs.Sum(p => p.Duplicates)} gone={prefabs.Sum(p => p.Gone)} empty={prefabs.Sum(p => p.Empty)} unreadable={prefabs.Sum(p => p.Unreadable)} stacks={stacks} dropped={prefabs.Sum(p => p.Dropped)} headerMismatch={prefabs.Sum(p => p.HeaderMismatch)} rowsBeyondPrefab={prefabs.Sum(p => p.RowsBeyondPrefab)} samePositionAndCreator={collisions}; decode {Ms(decodeMs)} ms wall over {decodeTicks} ticks (busiest tick {Ms(decodeMaxTick)} ms), {Ms(perStack)} ms/stack");
            Log.Info($"chestdump[{r}.c3] data sources: " + string.Join(", ", sources.Select(kv => kv.Key + "=" + kv.Value)));
        }

        private static void MaterialLines(string r, string[] materials, long[] totals, long[] shared, int[] chests, Dictionary<string, long> itemTotals)
        {
            // A material name that is not an item prefab still gets its line, with a note, and
            // will show 0 since no stack name matches it.
            for (int i = 0; i < materials.Length; i++)
                Log.Info($"chestdump[{r}.c3] material {materials[i]}{(ObjectDB.instance.GetItemPrefab(materials[i]) != null ? "" : " (NOT an item prefab in ObjectDB — check the spelling)")}: {totals[i]} in {chests[i]} containers (shared {shared[i]}, personal {totals[i] - shared[i]})");

            // Top items by total count, with ties broken by name in ordinal order; the count of
            // distinct names is added.
            Log.Info($"chestdump[{r}.c3] top items: {string.Join(", ", itemTotals.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(MaxListed).Select(kv => kv.Key + "=" + kv.Value))} ({itemTotals.Count} distinct)");
        }

        private static void Creators(string r, Dictionary<string, Snapshot> snapshots)
        {
            // Personal means the prefab's privacy is Private; the list is sorted by prefab name
            // and then by x position so the listing is stable from run to run.
            List<Snapshot> personal = snapshots.Values.Where(s => s.Private).OrderBy(s => s.Prefab, StringComparer.Ordinal).ThenBy(s => s.Pos.x).ToList();
            // Same fallback rule as Header uses for itemData: the literal's stable hash when
            // ZDOVars has no field.
            int creatorIndexHash = GameAccess.ZdoVar("s_creatorIndex") ?? "creatorIndex".GetStableHashCode();

            // only peers known before the loop, matched by playerId
            PeerIdentity.RefreshAll();
            List<PeerFacts> peers = PeerIdentity.Known();
            // Distinct creators counts playerIds, so one player's containers count once.
            Log.Info($"chestdump[{r}.c4] personal (privacy Private) containers with a creator: {personal.Count}; distinct creators {personal.Select(s => s.Creator).Distinct().Count()}; peers known {peers.Count}");

            // Only the first MaxListed personal containers get a line; the summary above covers
            // the rest.
            foreach (Snapshot s in personal.Take(MaxListed))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(s.Id);
                string idx = "absent";
                string piece = "gone";
                if (zdo != null)
                {
                    GameAccess.ZdoKeySet keys = GameAccess.ZdoKeys(s.Id);
                    List<string> hits = new List<string>();
                    // Every value stored under the creatorIndex hash is reported, whatever its
                    // type, since the type is not known in advance.
                    hits.AddRange(keys.Ints.Where(x => x.Key == creatorIndexHash).Select(x => "int:" + x.Value));
                    hits.AddRange(keys.Longs.Where(x => x.Key == creatorIndexHash).Select(x => "long:" + x.Value));
                    hits.AddRange(keys.Strings.Where(x => x.Key == creatorIndexHash).Select(x => "string(len " + (x.Value?.Length ?? 0) + ")"));
                    hits.AddRange(keys.ByteArrays.Where(x => x.Key == creatorIndexHash).Select(x => "bytes(len " + (x.Value?.Length ?? 0) + ")"));
                    if (hits.Count > 0) idx = string.Join(",", hits);
                    piece = LivePiece(zdo);
                }
                // Matches the container's creator against the peers' PlayerId; the peer list was
                // read once before the loop.
                PeerFacts match = peers.FirstOrDefault(f => f.PlayerId == s.Creator);
                string steam = match != null ? $"peer {match.Uid} (playerId matches; steam={match.SteamId ?? "none"})" : "no known peer has this playerId";

                Log.Info($"chestdump[{r}.c4] {s.Prefab} @{Pos(s.Pos)} creator={s.Creator} creatorIndex={idx} placer={steam} livePiece={piece} stacks={s.Stacks.Count}{(s.Unreadable ? " UNREADABLE" : "")}");
            }

            // keys of one personal chest that still exists
            Snapshot first = personal.FirstOrDefault(s => ZDOMan.instance.GetZDO(s.Id) != null);
            // Looked up again by id because the container may have gone between decoding and this
            // report.
            if (first != null)
                Safe(r + ".c4", "key list", () => ListKeys(r + ".c4", ZDOMan.instance.GetZDO(first.Id), first.Prefab));

            // A peer whose PlayerId is null matches no container, so its created counts are 0.
            foreach (PeerFacts f in peers)
                Log.Info($"chestdump[{r}.c4] peer {f.Uid}: playerId={(f.PlayerId.HasValue ? f.PlayerId.Value.ToString(Inv) : "not spawned")} steam={f.SteamId ?? "none"} admin={f.IsAdmin} personalChestsCreated={personal.Count(s => s.Creator == f.PlayerId)} containersCreated={snapshots.Values.Count(s => s.Creator == f.PlayerId)}");
        }

        /// <summary>
        /// Reads creator fields from the live Piece component, which only exists while the area is
        /// loaded.
        /// </summary>
        private static string LivePiece(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view == null) return "not loaded";
            Piece piece = view.GetComponent<Piece>();
            return piece != null ? Fields(piece, "m_creator", "m_creatorPlatformUserIDIndex") : "loaded, no Piece";
        }

        private static void Freshness(string r, Dictionary<string, Snapshot> now, string[] materials, long[] matTotals)
        {
            // Containers are compared by their contents, keyed by prefab, position and creator.
            List<(Snapshot, Snapshot)> changed = new List<(Snapshot, Snapshot)>();
            // Matching by key means a container whose snapshot key changed, such as a moved
            // vehicle, counts as one removed and one added.
            int unchanged = 0, added = 0;
            foreach (KeyValuePair<string, Snapshot> kv in now)
            {
                if (!_previous.TryGetValue(kv.Key, out Snapshot before)) { added++; continue; }
                // Unchanged needs the same number of entries and every earlier entry present with
                // the same count; any other difference counts as changed.
                if (before.Stacks.Count == kv.Value.Stacks.Count && before.Stacks.All(e => kv.Value.Stacks.TryGetValue(e.Key, out int now2) && now2 == e.Value)) { unchanged++; continue; }
                changed.Add((before, kv.Value));
            }
            // Removed are earlier keys missing now, so removed and added together account for
            // every key that did not match.
            int removed = _previous.Keys.Count(k => !now.ContainsKey(k));

            Log.Info($"chestdump[{r}.c6] since the previous run ({(DateTime.UtcNow - _previousAt).TotalMinutes.ToString("0.0", Inv)} min ago): changed={changed.Count} unchanged={unchanged} added={added} removed={removed} (vehicles that moved count as removed + added)");
            foreach ((Snapshot before, Snapshot after) in changed.Take(MaxListed))
            {
                // Entries missing on one side count as 0: before {Wood q1: 20} and after {Wood q1:
                // 5, Stone q1: 10} give "Stone q1 0→10, Wood q1 20→5".
                IEnumerable<string> deltas = before.Stacks.Keys.Union(after.Stacks.Keys).OrderBy(k => k, StringComparer.Ordinal)
                    .Select(k => (k, a: before.Stacks.TryGetValue(k, out int a) ? a : 0, b: after.Stacks.TryGetValue(k, out int b) ? b : 0))
                    .Where(t => t.b != t.a).Select(t => $"{t.k} {t.a}→{t.b}");
                Log.Info($"chestdump[{r}.c6] changed {after.Prefab} @{Pos(after.Pos)}{(after.Private ? " (personal)" : "")}: " + string.Join(", ", deltas));
            }
            // Only when the material list has the same length as last time, since totals are
            // compared by index.
            if (_previousMaterials != null && _previousMaterials.Length == matTotals.Length)
                Log.Info($"chestdump[{r}.c6] materials since the previous run: " + string.Join(", ", materials.Select((m, i) => $"{m} {_previousMaterials[i]}→{matTotals[i]}")));

            // the keys of up to three changed containers
            int probeSeq = 0;
            // Keys are listed for at most three changed containers that still exist; skipped ones
            // do not use up a probe number.
            foreach ((Snapshot _, Snapshot after) in changed.Take(3))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(after.Id);
                if (zdo == null) continue;
                string tag = $"{r}.c6.p{++probeSeq}";
                Safe(tag, "key list", () => ListKeys(tag, zdo, after.Prefab));
            }
        }

        // ------------------------------------------------------------------
        // Helpers.
        // ------------------------------------------------------------------

        private static string[] Materials()
        {
            // Example: "Wood, stone,wood,,Iron" gives ["Wood", "stone", "Iron"]; blank entries are
            // dropped, case-insensitive duplicates keep the first spelling, and at most 5 names
            // are kept.
            return (PluginConfig.ChestsDumpMaterials.Value ?? "").Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToArray();
        }

        private static string SnapshotKey(Snapshot s)
        {
            // Position is rounded to one decimal, e.g. piece at (12.34, 30.06, -5.01) by creator
            // 42 gives "name|12.3|30.1|-5.0|42", so small float noise between runs still matches,
            // but two containers that round alike collide.
            return string.Format(Inv, "{0}|{1:0.0}|{2:0.0}|{3:0.0}|{4}", s.Prefab, s.Pos.x, s.Pos.y, s.Pos.z, s.Creator);
        }

        private static string ItemName(ItemDrop.ItemData it)
        {
            // Falls back to the shared display name with a "shared:" prefix, or "?", so stacks
            // without a drop prefab still get counted under some name.
            if (it.m_dropPrefab != null) return it.m_dropPrefab.name;
            return it.m_shared != null ? "shared:" + it.m_shared.m_name : "?";
        }

        /// <summary>
        /// -1 when there is no ZNet instance, so the log tells "no network" apart from zero peers.
        /// </summary>
        private static int PeersConnected()
        {
            return ZNet.instance != null ? ZNet.instance.GetPeers().Count : -1;
        }

        /// <summary>
        /// Shows both the name and the hash, e.g. "items (hash)", or "? (hash)" for unknown keys.
        /// </summary>
        private static string KeyName(int hash)
        {
            return _names.TryGetValue(hash, out string name) ? $"{name} ({hash})" : $"? ({hash})";
        }

        /// <summary>
        /// Tags keys equal to the hashes Header cached for items or itemData.
        /// </summary>
        private static string Mark(int hash)
        {
            if (hash == _itemsHash) return " [= \"items\"]";
            if (hash == _itemDataHash) return " [= \"itemData\"]";
            return "";
        }

        /// <summary>
        /// One decimal in invariant culture, matching the rounding SnapshotKey uses.
        /// </summary>
        private static string Pos(Vector3 p)
        {
            return string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
        }

        /// <summary>
        /// Three decimals in invariant culture, so the log reads the same on any locale.
        /// </summary>
        private static string Ms(double ms)
        {
            return ms.ToString("0.000", Inv);
        }

        /// <summary>
        /// Rejects null, empty and lengths that are not a multiple of 4 before trying, e.g. a
        /// 10-character value returns null without an exception.
        /// </summary>
        private static byte[] Base64(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length % 4 != 0) return null;
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Gives a header preview for a byte array. An int32 version from 100 to 200 is treated as
        /// package-like; data that is not package-like shows hex only under the items or itemData
        /// keys.
        /// </summary>
        private static string Head(int hash, byte[] data)
        {
            if (data == null) return "";
            int version = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : int.MinValue;
            bool packageLike = version >= 100 && version <= 200;
            if (!packageLike && hash != _itemsHash && hash != _itemDataHash) return ", not package-like";
            return ", first16=" + Hex(data, 16) + (packageLike ? $" (int32 version {version}: {GameAccess.ItemVersionName(version) ?? "not a Version.Item value"})" : "");
        }

        /// <summary>
        /// Lowercase hex of up to max bytes in groups of four, e.g. bytes 01 02 03 04 05 06 give
        /// "01020304 0506".
        /// </summary>
        private static string Hex(byte[] b, int max)
        {
            if (b == null) return "null";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Math.Min(b.Length, max); i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append(' ');
                sb.Append(b[i].ToString("x2", Inv));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shows up to 15 entries and counts the rest; an empty list adds nothing to the line.
        /// </summary>
        private static string Sample(List<string> items)
        {
            if (items.Count == 0) return "";
            return ": " + string.Join(", ", items.Take(15)) + (items.Count > 15 ? $" … {items.Count - 15} more" : "");
        }

        /// <summary>
        /// Joins name=value pairs, each read by F, e.g. "m_name=\"x\" m_maxFuel=10".
        /// </summary>
        private static string Fields(object obj, params string[] names)
        {
            return string.Join(" ", names.Select(n => n + "=" + F(obj, n)));
        }

        /// <summary>
        /// Reads a field or property through GameAccess.TryRead; "missing" means it could not be
        /// read, as opposed to "null" for a value that is null.
        /// </summary>
        private static string F(object obj, string name)
        {
            return GameAccess.TryRead(obj, name, out object value) ? Fmt(value) : "missing";
        }

        /// <summary>
        /// Formats each element of an enumerable field with fmt inside brackets; a value that is
        /// not enumerable falls back to Fmt, and an unreadable field prints "missing".
        /// </summary>
        private static string List(object obj, string field, Func<object, string> fmt, string sep = ", ")
        {
            if (!GameAccess.TryRead(obj, field, out object value)) return "missing";
            if (!(value is IEnumerable items)) return Fmt(value);
            return "[" + string.Join(sep, items.Cast<object>().Select(x => x == null ? "null" : fmt(x))) + "]";
        }

        /// <summary>
        /// Check order matters: Unity objects first, since their overloaded comparison makes
        /// destroyed objects equal null; then strings in quotes, formattable values in invariant
        /// culture, collections as their count, and anything else by ToString.
        /// </summary>
        private static string Fmt(object v)
        {
            if (v == null) return "null";
            if (v is UnityEngine.Object o) return o != null ? o.name : "null";
            if (v is string s) return "\"" + s + "\"";
            if (v is IFormattable f) return f.ToString(null, Inv);
            if (v is ICollection c) return $"[{c.Count}]";
            return v.ToString();
        }

        /// <summary>
        /// Per-prefab state shared by discovery, decoding and Counts; a new list is built on each
        /// run, so counters never carry over.
        /// </summary>
        private sealed class PrefabInfo
        {
            public string Name;
            public int Hash;
            public int Width, Height;
            public Container.PrivacySetting Privacy;
            public bool Buildable, Vehicle;
            /// <summary>
            /// Scratch list the search call fills; it is cleared after every call.
            /// </summary>
            public readonly List<ZDO> Found = new List<ZDO>();
            /// <summary>
            /// Unique ids in order of first sighting; this is what the decode loop and PickProbes
            /// walk.
            /// </summary>
            public readonly List<ZDOID> Ids = new List<ZDOID>();
            /// <summary>
            /// Dedupe set behind Ids; it lives only as long as this run's PrefabInfo.
            /// </summary>
            public readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            /// <summary>
            /// Index is the search cursor passed by ref; Calls counts search calls against
            /// MaxCallsPerPrefab.
            /// </summary>
            public int Index, Calls;
            public bool Done;
            /// <summary>
            /// MaxRow starts at -1 so a prefab with no decoded stack reports -1 rather than row 0.
            /// </summary>
            public int Raw, Duplicates, Gone, Creator0, Counted, Empty, Unreadable, Stacks, Dropped, HeaderMismatch, RowsBeyondPrefab, MaxRow = -1;
            public double DiscoveryMs, DecodeMs;
        }

        /// <summary>
        /// What one container held in one run; Freshness compares these across runs by SnapshotKey.
        /// </summary>
        private sealed class Snapshot
        {
            public string Prefab;
            public Vector3 Pos;
            public long Creator;
            public bool Private;
            /// <summary>
            /// Stack counts keyed "name qQuality", summed over all stacks with that key; ordinal
            /// sorting keeps delta lines in a fixed order.
            /// </summary>
            public readonly SortedDictionary<string, int> Stacks = new SortedDictionary<string, int>(StringComparer.Ordinal);
            public ZDOID Id;
            public bool Unreadable;
        }

        private sealed class Decoded
        {
            public string Source;
            public List<ItemDrop.ItemData> Items;
            public string Error;
            /// <summary>
            /// These defaults stay when the data is shorter than 5 bytes, which makes
            /// HeaderPlausible false.
            /// </summary>
            public int HeaderVersion = int.MinValue, HeaderCount = -1, MaxRow = -1;
            public double Ms;

            /// <summary>
            /// Plausible means a version from 100 to 200, the same range Head treats as
            /// package-like, and a count NumItems could read.
            /// </summary>
            public bool HeaderPlausible => HeaderVersion >= 100 && HeaderVersion <= 200 && HeaderCount >= 0;
        }

        /// <summary>
        /// A named pair of steps: Make builds an Inventory from the prefab's width and height, Load
        /// fills it from a package.
        /// </summary>
        private sealed class Loader
        {
            public string Name;
            /// <summary>
            /// Takes width and height; it may return null, which callers turn into a
            /// MissingMethodException.
            /// </summary>
            public Func<int, int, Inventory> Make;
            public Action<Inventory, ZPackage> Load;
        }

        private static string Short(Exception e)
        {
            // Unwraps a reflection invocation wrapper so the real exception's type and message get
            // logged, cut to 200 characters.
            Exception inner = e is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
            string msg = inner.GetType().Name + ": " + inner.Message;
            return msg.Length > 200 ? msg.Substring(0, 200) + "…" : msg;
        }

        private static string SafeString(Func<string> f)
        {
            // Any exception becomes "?", so a failing diagnostic read cannot end a log line early.
            try { return f(); } catch { return "?"; }
        }

        /// <summary>
        /// Runs one step, logging any exception with its full trace cut to 1500 characters, and
        /// returns false on failure; this keeps one failing section from ending the whole run.
        /// </summary>
        private static bool Safe(string tag, string what, Action a)
        {
            try { a(); return true; }
            catch (Exception e)
            {
                string s = e.ToString();
                Log.Warn("chestdump[" + tag + "] " + what + " failed: " + (s.Length <= 1500 ? s : s.Substring(0, 1500) + "…"));
                return false;
            }
        }
    }
}
