using System;

namespace TelleTo.Core;

/// <summary>The game's own per-quality rule for a recipe: the station level and the amount of each
/// resource at a quality level. A recipe that gives something else was changed by a mod.</summary>
public static class UpgradeFormula
{
    /// <summary>Level 1 needs the recipe's minimum station level (at least 1); each quality above it one more.</summary>
    public static int StationLevel(int minStationLevel, int level) => Math.Max(1, minStationLevel) + level - 1;

    /// <summary>Level 1 takes the base amount (none of an upgrader-only resource); each upgrade takes
    /// perLevel times the levels gained. The rule is the same in every game version read so far.</summary>
    public static int Amount(string gameVersion, int amount, int perLevel, bool upgrader, int level)
        => level <= 1 ? (upgrader ? 0 : amount) : (level - 1) * perLevel;
}
