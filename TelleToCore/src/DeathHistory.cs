using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;

namespace TelleTo.Core;

/// <summary>Wire-side policy for the per-world death log: recording stays mod-side, where the engine event is.</summary>
public static class DeathHistory
{
    public const string CustomDataKey = "TelleTo.deaths";

    /// <summary>The only spelling of a world uid accepted (no '+' or leading zeros; range checked by long.TryParse).</summary>
    static readonly Regex Int64 = new Regex(@"^(0|-?[1-9]\d{0,18})\z", RegexOptions.CultureInvariant);

    /// <summary>Record one death, with its coordinates rounded to 2 dp. The list is kept newest first and holds at most
    /// 200 records. Returns null when worldUid is not a decimal Int64.</summary>
    public static DeathRecord Record(List<DeathRecord> list, string worldUid, double x, double z, DateTime nowUtc)
    {
        // The regex rejects "+5", "007" and "-0". TryParse then rejects 19-digit values beyond
        // Int64's range.
        if (worldUid == null || !Int64.IsMatch(worldUid)
            || !long.TryParse(worldUid, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) return null;
        // Truncating first makes the collision check compare whole-second timestamps.
        DateTime at = Truncate(nowUtc.ToUniversalTime());
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (DeathRecord d in list) used.Add(d.At);
        while (used.Contains(MessageJson.Timestamp(at))) at = at.AddSeconds(1);            // two deaths must never share an At
        var rec = new DeathRecord { WorldUid = worldUid, X = Coord(x), Z = Coord(z), At = MessageJson.Timestamp(at) };
        // This edits the caller's list in place. Order follows the At text compared ordinally.
        list.Add(rec); SortNewestFirst(list);
        if (list.Count > Caps.DeathsMax) list.RemoveRange(Caps.DeathsMax, list.Count - Caps.DeathsMax);   // keep the newest
        return rec;
    }

    /// <summary>Whether this record is still in the stored list.</summary>
    public static bool Holds(List<DeathRecord> list, DeathRecord rec) => rec != null && list != null && list.Contains(rec);

    /// <summary>The copy sent per capture. It holds records at or before capturedAt, skips unusable rows and is capped as in
    /// storage. Returns null when there is nothing to send.</summary>
    public static List<DeathRecord> ForMessage(List<DeathRecord> stored, string capturedAt)
    {
        if (stored == null || !MessageJson.TryParseTimestamp(capturedAt ?? "", out DateTime cut)) return null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var copies = new List<DeathRecord>();
        foreach (DeathRecord d in stored)
        {
            // A record stamped exactly at capturedAt is kept. Later ones are held back.
            if (!Usable(d) || !MessageJson.TryParseTimestamp(d.At, out DateTime t) || t > cut) continue;
            if (!seen.Add(d.At)) continue;   // one record per At
            // Copies, so later changes to the stored list never reach a built message.
            copies.Add(new DeathRecord { WorldUid = d.WorldUid, X = d.X, Z = d.Z, At = d.At });
        }
        SortNewestFirst(copies);   // the cap drops the oldest, same invariant Record keeps
        if (copies.Count > Caps.DeathsMax) copies.RemoveRange(Caps.DeathsMax, copies.Count - Caps.DeathsMax);
        return copies.Count == 0 ? null : copies;
    }

    /// <summary>Removes deaths newer than capturedAt and returns how many, for logging. The rest of the batch is kept.</summary>
    public static int DropAfter(JArray deaths, string capturedAt)
    {
        if (deaths == null || !MessageJson.TryParseTimestamp(capturedAt ?? "", out DateTime cut)) return 0;
        int removed = 0;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = deaths.Count - 1; i >= 0; i--)
        {
            JValue at = (deaths[i] as JObject)?["at"] as JValue;
            // An entry without a parsable string "at" is kept. Validation decides its fate.
            if (at != null && at.Type == JTokenType.String && MessageJson.TryParseTimestamp((string)at, out DateTime t)
                && t > cut)                  // equal is fine
            { deaths.RemoveAt(i); removed++; }
        }
        return removed;
    }

    /// <summary>Durable form: a bare JSON array.</summary>
    public static string Serialize(List<DeathRecord> list) => JsonConvert.SerializeObject(list ?? new List<DeathRecord>(), Formatting.None);

    /// <summary>Read the stored array back, skipping damaged elements individually.</summary>
    public static List<DeathRecord> Parse(string stored)
    {
        var list = new List<DeathRecord>();
        if (string.IsNullOrEmpty(stored)) return list;
        // Malformed JSON or a non-array value yields an empty list instead of throwing.
        JArray arr; try { arr = MessageJson.Parse(stored) as JArray; } catch (Exception) { return list; }
        if (arr == null) return list;
        foreach (JToken t in arr)
        {
            try
            {
                JObject o = t as JObject;
                if (o == null) continue;
                // The double casts throw on a missing or non-numeric x or z. The catch below skips
                // only that element.
                var rec = new DeathRecord { WorldUid = (string)(o["worldUid"] as JValue), X = (double)o["x"], Z = (double)o["z"],
                                            At = (string)(o["at"] as JValue) };
                if (Usable(rec) && MessageJson.TryParseTimestamp(rec.At, out _)) list.Add(rec);
            }
            catch (Exception) { }
        }
        SortNewestFirst(list);
        return list;
    }

    static bool Usable(DeathRecord d) => d != null && d.WorldUid != null && Int64.IsMatch(d.WorldUid)
        && long.TryParse(d.WorldUid, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
        && d.At != null && !double.IsNaN(d.X) && !double.IsNaN(d.Z)
        && Math.Abs(d.X) <= Caps.WorldCoordMax && Math.Abs(d.Z) <= Caps.WorldCoordMax;   // within the contract's coordinate range

    /// <summary>Round to 2 dp and clamp into the contract's range.</summary>
    static double Coord(double v)
    {
        if (double.IsNaN(v)) v = 0;
        // The value is clamped before rounding, so infinities become ±32768 and NaN becomes 0.
        v = Math.Max(-Caps.WorldCoordMax, Math.Min(Caps.WorldCoordMax, v));
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Drop sub-second ticks, so the stored Timestamp string round-trips to the same DateTime across hosts.</summary>
    static DateTime Truncate(DateTime t) => new DateTime((t.Ticks / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    static void SortNewestFirst(List<DeathRecord> list) => list.Sort((a, b) => string.CompareOrdinal(b.At, a.At));
}
