using System;
using System.Collections.Generic;

namespace TelleTo.Core;

// The world allowlist: a server may operate on several worlds
// and `CalreVik.Worlds` restricts the mod to the listed ones.
public static class WorldAllowlist
{
    // CSV of trimmed, non-empty names. Empty input → empty list (meaning "no restriction").
    public static List<string> Parse(string? csv)
    {
        // Duplicates are kept as given; Allows only needs membership, so they are harmless there.
        var list = new List<string>();
        if (string.IsNullOrEmpty(csv))
            return list;
        // Blank entries from ",," or a trailing comma are skipped, so "a,,b," yields two names.
        foreach (var part in csv.Split(','))
        {
            var name = part.Trim();
            if (name.Length > 0)
                list.Add(name);
        }
        return list;
    }

    // The mod uploads for a character on world `worldName` iff the allowlist is empty (no
    // restriction) or contains the world's name (case-insensitive, after trim).
    public static bool Allows(string? csv, string? worldName)
    {
        var list = Parse(csv);
        // An empty or all-blank list means no restriction, so "," allows every world.
        if (list.Count == 0)
            return true;
        // A null world name becomes "" and never matches, since Parse never yields an empty name.
        var name = (worldName ?? "").Trim();
        foreach (var allowed in list)
        {
            if (string.Equals(allowed, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
