using System;
using System.Collections.Generic;
using System.Globalization;
using TelleTo.Contract;

namespace TelleTo.Core;

public sealed class ScannedStack
{
    public string Prefab;
    public int Quality;
    public int Stack;
}

/// <summary>A loaded container with its world position, privacy and stacks. The builder drops a container whose
/// <see cref="Creator"/> is 0.</summary>
public sealed class ScannedContainer
{
    public string Prefab;
    public double X, Y, Z;
    public long Creator;                       // 0: never claimed; dropped outright
    public string Privacy = "public";
    public bool Vehicle;
    public int Width, Height, MaxRow = -1;     // grid area and deepest occupied slot; the larger sizes it
    public bool Unreadable;                    // sized only, no items
    public List<ScannedStack> Stacks = new List<ScannedStack>();
}

public sealed class ContainersHeader
{
    public string ServerId;
    public string GameVersion;
    public string ModVersion;
    public string WorldUid;
    public DateTime CapturedAtUtc;
}

/// <summary>Counts of what the scan kept, merged and dropped, for the mod's log line.</summary>
public sealed class ContainersReport
{
    public int Scanned, Creator0, Containers, Vehicles, Private, Unreadable, Stacks;
    public int Entries, Merged, SlotsClamped, ContainersOverEntries, EntriesOmitted;
    public int InvalidStacks, OmittedShared, OmittedPrivate;

    /// <summary>True when any cap clipped the message: slots clamped, entries omitted or containers dropped.</summary>
    public bool CapsApplied => SlotsClamped > 0 || ContainersOverEntries > 0 || OmittedShared + OmittedPrivate > 0;
}

/// <summary>Turns the loaded containers into the contract message. Containers with the same prefab, position and creator
/// merge into one. Their stacks are summed per prefab and quality, and the contract's caps are applied.</summary>
public static class ContainersBuilder
{
    /// <param name="scanned">The loaded containers.</param>
    /// <param name="header">Server, world and version labels for the message.</param>
    /// <param name="report">What was kept, merged and dropped, for the caller's log line.</param>
    public static ContainersMessage Build(ContainersHeader header, IEnumerable<ScannedContainer> scanned, out ContainersReport report)
    {
        report = new ContainersReport();
        var accs = new Dictionary<string, Acc>(StringComparer.Ordinal);
        var order = new List<Acc>();
        foreach (ScannedContainer c in scanned)
        {
            if (c == null) continue;
            report.Scanned++;
            // Checked before the prefab, so a never-claimed container's stacks are not also
            // counted as invalid.
            if (c.Creator == 0) { report.Creator0++; continue; }
            string prefab = Names.Prefab(c.Prefab);
            // An unknown container prefab drops the whole container, and each of its stacks counts
            // as invalid.
            if (prefab == null) { report.InvalidStacks += c.Stacks?.Count ?? 0; continue; }
            // Rounding before keying merges near-identical positions: 2.25 and 2.26 both become
            // 2.3 and share a key.
            double x = Round(c.X), y = Round(c.Y), z = Round(c.Z);
            string creator = c.Creator.ToString(CultureInfo.InvariantCulture);
            // Round-trip invariant text, so the key does not depend on the host culture's decimal
            // separator.
            string key = prefab + "|" + Coord(x) + "|" + Coord(y) + "|" + Coord(z) + "|" + creator;
            if (!accs.TryGetValue(key, out Acc a))
            {
                a = new Acc { Prefab = prefab, X = x, Y = y, Z = z, Creator = c.Creator, CreatorText = creator,
                              Privacy = Privacy(c.Privacy), AllUnreadable = true };
                accs[key] = a;
                order.Add(a);
            }
            else report.Merged++;
            a.Parts++;
            a.Vehicle |= c.Vehicle;
            // Otherwise the first part's privacy stays, so "group" can survive a merge with
            // "public".
            if (Privacy(c.Privacy) == "private") a.Privacy = "private";   // private wins over a merge
            a.Slots += SlotsOf(c);
            // An unreadable part still adds its slots and its Parts count before being skipped.
            if (c.Unreadable) continue;           // sizing-only: nothing readable to add
            a.AllUnreadable = false;
            foreach (ScannedStack s in c.Stacks ?? new List<ScannedStack>())
            {
                string item = s == null ? null : Names.Prefab(s.Prefab);
                if (item == null || s.Stack <= 0) { report.InvalidStacks++; continue; }
                // Used counts valid stacks, not buckets. It is capped to the slot count later.
                a.Used++;
                int q = Names.Clamp(s.Quality, 1, 10);
                string bucket = item + "@" + q.ToString(CultureInfo.InvariantCulture);
                if (!a.Sums.TryGetValue(bucket, out var cell)) cell = (item, q, 0);
                // Sums are long so merged stacks cannot overflow. They are clamped to
                // 1..1000000000 on output.
                a.Sums[bucket] = (cell.Item1 ?? item, q, cell.Item3 + s.Stack);
            }
        }
        var snaps = new List<ContainerSnapshot>(order.Count);
        var vehicles = new List<bool>(order.Count);
        // Sorting by prefab, X, Z, Y, then creator makes the output independent of scan order.
        order.Sort(CompareAcc);       // deterministic order
        foreach (Acc a in order)
        {
            var snap = new ContainerSnapshot { Prefab = a.Prefab, X = a.X, Y = a.Y, Z = a.Z, CreatorPlayerId = a.CreatorText,
                                               Privacy = a.Privacy, Vehicle = a.Vehicle, Unreadable = a.AllUnreadable };
            long slots = a.Slots;
            if (slots > Caps.ContainerSlotsMax) { slots = Caps.ContainerSlotsMax; report.SlotsClamped++; }
            // A clamped total of 0 or less still reports at least one slot.
            snap.Slots = (int)Math.Max(1, slots);
            if (!snap.Unreadable)
            {
                var items = new List<ContainerStack>(a.Sums.Count);
                foreach (var cell in a.Sums.Values)
                    items.Add(new ContainerStack { Prefab = cell.Item1, Quality = cell.Item2,
                                                   Stack = Names.Clamp(cell.Item3, 1, 1000000000) });
                // With 300 buckets, the 256 largest amounts are kept (ties by prefab, then
                // quality) and OmittedEntries is 44.
                if (items.Count > Caps.ContainerItemsMax)    // rank by amount, prefab, quality, keep the heaviest
                {
                    items.Sort((p, q) => q.Stack != p.Stack ? q.Stack.CompareTo(p.Stack) : CompareStack(p, q));
                    snap.OmittedEntries = items.Count - Caps.ContainerItemsMax;
                    report.ContainersOverEntries++;
                    report.EntriesOmitted += snap.OmittedEntries;
                    items.RemoveRange(Caps.ContainerItemsMax, items.Count - Caps.ContainerItemsMax);
                }
                // The re-sort runs after trimming, so the sent order never reflects the ranking by
                // amount.
                items.Sort(CompareStack);             // prefab, then quality
                snap.Items = items;
                // For example, 30 valid stacks in a 24-slot container report 24 used.
                snap.UsedSlots = Math.Min(a.Used, snap.Slots);
            }
            snaps.Add(snap);
            vehicles.Add(a.Vehicle);
        }
        int total = 0;
        foreach (ContainerSnapshot c in snaps) total += c.Items.Count;
        // Each removal subtracts its entries, so the loop ends once both caps hold. Vehicles later
        // in sort order go before any fixed container.
        while (snaps.Count > Caps.ContainersMax || total > Caps.ContainerEntriesMax)   // over the caps: the last vehicle goes first,
        {                                            // then the last container
            // vehicles runs parallel to snaps. Both must lose the same index.
            int drop = vehicles.LastIndexOf(true);
            if (drop < 0) drop = snaps.Count - 1;
            total -= snaps[drop].Items.Count;
            if (snaps[drop].Privacy == "private") report.OmittedPrivate++; else report.OmittedShared++;
            snaps.RemoveAt(drop);
            vehicles.RemoveAt(drop);
        }
        var msg = new ContainersMessage { ServerId = header.ServerId,
                                          CapturedAt = MessageJson.Timestamp(header.CapturedAtUtc),
                                          GameVersion = header.GameVersion, ModVersion = header.ModVersion,
                                          WorldUid = header.WorldUid, Containers = snaps,
                                          OmittedShared = Math.Min(report.OmittedShared, 1000000),
                                          OmittedPrivate = Math.Min(report.OmittedPrivate, 1000000) };
        // Tallied after the cap loop, so the report describes only what is sent.
        foreach (ContainerSnapshot c in snaps)
        {
            report.Containers++;
            if (c.Vehicle) report.Vehicles++;
            if (c.Privacy == "private") report.Private++;
            if (c.Unreadable) report.Unreadable++;
            report.Stacks += c.UsedSlots;
            report.Entries += c.Items.Count;
        }
        return msg;
    }

    /// <summary>One spool key per world.</summary>
    public static string SpoolKey(string worldUid) => "containers|" + worldUid;

    private static long SlotsOf(ScannedContainer c)
    {
        long a = Math.Max(1, c.Width), b = Math.Max(1, c.Height);
        // For example, width 8, height 4, MaxRow 5 gives max(32, 48) = 48. MaxRow -1 gives 0, so
        // the grid area wins.
        return Math.Max(a * b, a * (c.MaxRow + 1L));   // never less than what is used
    }
    private static string Privacy(string p) => p == "private" || p == "group" ? p : "public";

    /// <summary>Rounds to 0.1, clamps to the coordinate range and collapses -0 to 0, so the same position always lands
    /// on the same key.</summary>
    public static double Round(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
        // Midpoints go away from zero: 2.25 becomes 2.3 and -2.25 becomes -2.3.
        double r = Math.Round(v * 10, MidpointRounding.AwayFromZero) / 10;
        if (r > Caps.WorldCoordMax) r = Caps.WorldCoordMax;
        if (r < -Caps.WorldCoordMax) r = -Caps.WorldCoordMax;
        // -0.0 equals 0.0, so this returns +0.0. Otherwise "R" would print "-0" and split a key.
        return r == 0.0 ? 0.0 : r;
    }
    private static string Coord(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static int CompareStack(ContainerStack a, ContainerStack b)
    {
        int c = string.CompareOrdinal(a.Prefab, b.Prefab);
        return c != 0 ? c : a.Quality.CompareTo(b.Quality);
    }
    private static int CompareAcc(Acc a, Acc b)
    {
        int c = string.CompareOrdinal(a.Prefab, b.Prefab);
        if (c == 0) c = a.X.CompareTo(b.X);
        if (c == 0) c = a.Z.CompareTo(b.Z);
        if (c == 0) c = a.Y.CompareTo(b.Y);
        if (c == 0) c = a.Creator.CompareTo(b.Creator);
        return c;
    }

    private sealed class Acc
    {
        public string Prefab, CreatorText, Privacy;
        public double X, Y, Z;
        public long Creator, Slots;                      // slots sum across merged containers
        public int Parts, Used;
        public bool Vehicle, AllUnreadable;
        public readonly Dictionary<string, (string Prefab, int Quality, long Stack)> Sums
            = new Dictionary<string, (string, int, long)>(StringComparer.Ordinal);
    }
}
