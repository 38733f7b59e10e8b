using System;

namespace TelleTo.Core;

/// <summary>First-launch policy migration. It rewrites exactly one old value, an older build's admins-only items export,
/// to anyone. Every other choice is left untouched.</summary>
public static class ConfigMigration
{
    public const int CurrentRevision = 1;

    public readonly struct Result
    {
        public Result(string itemsExportBy, int revision, bool itemsExportByChanged)
        {
            ItemsExportBy = itemsExportBy;
            Revision = revision;
            ItemsExportByChanged = itemsExportByChanged;
        }

        public string ItemsExportBy { get; }
        public int Revision { get; }
        public bool ItemsExportByChanged { get; }

        public bool NeedsSave(int previousRevision) => Revision != previousRevision || ItemsExportByChanged;
    }

    /// <summary>.cfg values in, new values out; the caller adopts and saves only what NeedsSave reports.
    /// A revision already stamped is authoritative and passes through.</summary>
    public static Result Migrate(string itemsExportBy, int revision)
    {
        // A revision already stamped returns unchanged and unflagged, so an admin who later picks
        // "admins" keeps that choice on every later launch.
        if (revision >= CurrentRevision) return new Result(itemsExportBy, revision, false);
        // Only "admins" (trimmed, any case) is rewritten. A null or other value keeps its text,
        // but the revision is still stamped so this runs once.
        if (!string.Equals((itemsExportBy ?? "").Trim(), "admins", StringComparison.OrdinalIgnoreCase))
            return new Result(itemsExportBy, CurrentRevision, false);
        return new Result("anyone", CurrentRevision, true);
    }
}
