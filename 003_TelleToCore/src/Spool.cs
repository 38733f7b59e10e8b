using System;
using System.Collections.Generic;

namespace TelleTo.Core
{
    /// <summary>A queued message waiting for upload.</summary>
    public sealed class PendingMessage
    {
        public string Kind;
        public string Key;
        public string CapturedAt;
        public string File;
        public DateTime QueuedUtc;
        /// <summary>
        /// Starts empty rather than null, so a message without blobs can be enumerated directly.
        /// </summary>
        public List<string> BlobRefs = new List<string>();
    }

    /// <summary>A stored blob with its size, dimensions and upload state.</summary>
    public sealed class SpoolBlob
    {
        public int ByteLength;
        public int Width;
        public int Height;
        public bool Uploaded;
        public DateTime StoredUtc;
    }

    /// <summary>A recorded rejection: how many there were and until when it holds.</summary>
    public sealed class ItemsRejection
    {
        public int Count;
        public DateTime UntilUtc;
    }
}
