namespace TelleTo.Core;

public enum PutOutcome
{
    /// <summary>
    /// The item was written to the spool as new.
    /// </summary>
    Accepted,

    // A newer one for the same key arrived before upload, so the spooled file for that key was replaced.
    ReplacedPending,

    // The new one was older than what was already spooled; nothing to do.
    DroppedOlder,

    // The write failed (disk full): nothing was spooled.
    SpoolFull,
}
