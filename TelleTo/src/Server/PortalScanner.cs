/*
 * Finds every portal ZDO across ticks and records its prefab, position and tag. Create marks each
 * scene prefab as a candidate if it is in extra or has a TeleportWorld in its children, and
 * PortalDiscovery.Select picks the prefabs and returns unmatched extras. After Begin, each Tick
 * runs one iterative ZDO query, and the final Tick returns the Result. Unlike ChestScanner,
 * entries are built during discovery, with no second phase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TelleTo.Client;
using TelleTo.Core;
using UnityEngine;

namespace TelleTo.Server
{
    // Discovery mirrors ChestScanner; each portal keeps its position and tag.
    internal sealed class PortalScanner
    {
        public sealed class Result
        {
            public DateTime ScheduledAt;
            public double Ms;
            public double BusiestTickMs;
            public int Ticks;
            public int Duplicates;
            public List<ScannedPortal> Portals = new List<ScannedPortal>();
        }

        private const int MaxCallsPerPrefab = 100000;

        public IReadOnlyList<string> Prefabs { get { return _prefabs; } }
        /// <summary>
        /// Extras PortalDiscovery.Select reported as unknown, kept for the caller to report.
        /// </summary>
        public IReadOnlyList<string> UnknownExtras { get; }
        public bool Running { get { return _run != null; } }
        /// <summary>
        /// Set when the last pass ended through a yield break without finishing, so the caller can
        /// tell an early stop from a cancel.
        /// </summary>
        public bool Stopped { get; private set; }

        private readonly List<string> _prefabs;
        private IEnumerator<object> _run;
        private Result _result;
        private bool _finished;

        public static PortalScanner Create(ICollection<string> extra)
        {
            // Null when the scene or ZDO manager is not available yet.
            if (ZNetScene.instance == null || ZDOMan.instance == null) return null;
            var names = new List<KeyValuePair<string, bool>>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab != null)
                    names.Add(new KeyValuePair<string, bool>(
                        prefab.name, extra.Contains(prefab.name) || prefab.GetComponentInChildren<TeleportWorld>(true) != null));
            List<string> unknown;
            List<string> selected = PortalDiscovery.Select(names, extra, out unknown);
            return new PortalScanner(selected, unknown);
        }

        private PortalScanner(List<string> prefabs, List<string> unknownExtras)
        {
            _prefabs = prefabs;
            UnknownExtras = unknownExtras;
        }

        public void Begin(DateTime scheduledAt)
        {
            _result = new Result { ScheduledAt = scheduledAt };
            _finished = false;
            Stopped = false;
            _run = Run(_result).GetEnumerator();
        }

        /// <summary>
        /// Stopped keeps its previous value.
        /// </summary>
        public void Cancel() { _run = null; _result = null; }

        public Result Tick()
        {
            if (_run == null) return null;
            bool more;
            try { more = _run.MoveNext(); }
            catch { _run = null; _result = null; throw; }
            if (more) return null;
            _run = null;
            Result r = _result;
            _result = null;
            // Read before returning, so a null return with Stopped true means the pass ended early
            // and its result was dropped.
            Stopped = !_finished;
            return _finished ? r : null;
        }

        private IEnumerable<object> Run(Result r)
        {
            var total = Stopwatch.StartNew();
            var seen = new HashSet<ZDOID>();
            var found = new List<ZDO>();
            foreach (string name in _prefabs)
            {
                int index = 0;
                int calls = 0;
                bool done = false;
                while (!done)
                {
                    if (ZDOMan.instance == null) yield break;
                    var slice = Stopwatch.StartNew();
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index);
                    foreach (ZDO z in found)
                    {
                        if (z == null) continue;
                        // A ZDO id already recorded under another prefab name is counted once and
                        // not listed again.
                        if (!seen.Add(z.m_uid)) { r.Duplicates++; continue; }
                        Vector3 pos = z.GetPosition();
                        r.Portals.Add(new ScannedPortal
                        {
                            Prefab = name,
                            X = pos.x, Y = pos.y, Z = pos.z,
                            Tag = z.GetString(ZDOVars.s_tag, "")
                        });
                    }
                    found.Clear();
                    if (++calls >= MaxCallsPerPrefab && !done)
                    {
                        Log.Warn("portal scan: discovery of " + name + " gave up after " + calls + " calls");
                        done = true;
                    }
                    r.BusiestTickMs = Math.Max(r.BusiestTickMs, slice.Elapsed.TotalMilliseconds);
                    r.Ticks++;
                    // One yield per query call, so the pass takes at least one tick per selected
                    // prefab.
                    yield return null;
                }
            }
            r.Ms = total.Elapsed.TotalMilliseconds;
            _finished = true;
        }
    }
}
