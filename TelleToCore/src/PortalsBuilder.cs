/*
 * Turns a raw portal scan into a PortalsMessage. Each entry's prefab is normalised, its tag
 * clipped and its coordinates rounded. The list is then sorted, entries with the same prefab and
 * rounded position are dropped, and entries past Caps.PortalsMax are cut. PortalsReport counts
 * each stage for the caller, and the header supplies the message's identity fields.
 */
namespace TelleTo.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using TelleTo.Contract;

    /// <summary>The scan as the plugin sees it.</summary>
    public sealed class ScannedPortal
    {
        public string Prefab;
        public double X, Y, Z;
        public string Tag;
    }

    public sealed class PortalsReport
    {
        /// <summary>
        /// Scanned counts non-null inputs and always equals Invalid plus Duplicates plus Omitted
        /// plus Portals.
        /// </summary>
        public int Scanned, Portals, Tagged, Invalid, Duplicates, TagsClipped, Omitted;
    }

    /// <summary>
    /// Portal rows, same discipline as the other dumps: the whole set replaces the previous one,
    /// each entry is validated, and clipping is counted.
    /// </summary>
    public static class PortalsBuilder
    {
        public static PortalsMessage Build(ContainersHeader header,
                                           IEnumerable<ScannedPortal> scanned,
                                           out PortalsReport report)
        {
            report = new PortalsReport();
            List<PortalSnapshot> accepted = new List<PortalSnapshot>();
            // A null scan yields an empty message instead of an exception.
            IEnumerable<ScannedPortal> input = scanned ?? new List<ScannedPortal>();
            foreach (ScannedPortal raw in input)
            {
                if (raw == null) continue;
                report.Scanned++;
                string prefab = Names.Prefab(raw.Prefab);
                if (prefab == null) { report.Invalid++; continue; }
                // Clip returns "" for a null tag, so Tag is never null and Tagged can test its
                // length.
                string tag = Names.Clip(raw.Tag, MapPins.LabelMax);
                // For example, a 70-character tag is cut to 64 characters, or 63 if the cut would
                // split a surrogate pair, and counts once.
                if (raw.Tag != null && tag.Length < raw.Tag.Length) report.TagsClipped++;
                accepted.Add(new PortalSnapshot
                {
                    Prefab = prefab,
                    X = ContainersBuilder.Round(raw.X),
                    Y = ContainersBuilder.Round(raw.Y),
                    Z = ContainersBuilder.Round(raw.Z),
                    Tag = tag
                });
            }
            // Sorting first means that among duplicates the kept entry is the one with the
            // ordinally smallest tag. The cap then drops the entries that sort last.
            accepted.Sort(Compare);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<PortalSnapshot> unique = new List<PortalSnapshot>(accepted.Count);
            foreach (PortalSnapshot p in accepted)
            {
                // The key is built from round-trip text of the rounded coordinates, with a null Y
                // read as 0. The tag is not part of the key.
                if (seen.Add(p.Prefab + "|" + Coord(p.X) + "|" + Coord(p.Y.GetValueOrDefault()) + "|" + Coord(p.Z))) unique.Add(p);
                else report.Duplicates++;
            }
            if (unique.Count > Caps.PortalsMax)
            {
                report.Omitted = unique.Count - Caps.PortalsMax;
                unique.RemoveRange(Caps.PortalsMax, report.Omitted);
            }
            foreach (PortalSnapshot p in unique) if (p.Tag.Length > 0) report.Tagged++;
            report.Portals = unique.Count;
            // The message caps Omitted at one million, while the report keeps the full count.
            return new PortalsMessage
            {
                ServerId = header.ServerId,
                CapturedAt = MessageJson.Timestamp(header.CapturedAtUtc),
                GameVersion = header.GameVersion,
                ModVersion = header.ModVersion,
                WorldUid = header.WorldUid,
                Portals = unique,
                Omitted = Math.Min(report.Omitted, 1000000)
            };
        }

        /// <summary>One dump per world.</summary>
        public static string SpoolKey(string worldUid) => "portals|" + worldUid;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so keys match under any locale.
        /// </summary>
        private static string Coord(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        // Coordinates break ties so the same world queued twice is the same dump.
        private static int Compare(PortalSnapshot a, PortalSnapshot b)
        {
            // Entries are ordered by prefab, then X, then Z, then Y, then tag.
            int c = string.CompareOrdinal(a.Prefab, b.Prefab);
            if (c == 0) c = a.X.CompareTo(b.X);
            if (c == 0) c = a.Z.CompareTo(b.Z);
            if (c == 0) c = a.Y.GetValueOrDefault().CompareTo(b.Y.GetValueOrDefault());
            if (c == 0) c = string.CompareOrdinal(a.Tag, b.Tag);
            return c;
        }
    }
}
