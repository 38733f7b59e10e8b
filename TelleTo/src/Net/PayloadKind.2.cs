namespace TelleTo.Net
{
    /// <summary>Payload kinds carried over the link.</summary>
    public enum PayloadKind : byte
    {
        Hello      = 0,
        Character  = 1,
        Map        = 2,
        Items      = 3,
        Blob       = 4   // raw bytes: item-icon atlas
    }
}
