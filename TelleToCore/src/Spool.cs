/*
 * Keeps a durable on-disk queue of outgoing messages and a cache of PNG blobs, with one JSON state
 * object holding queue order, blob upload flags, items export markers, rejections and recipes
 * export marks. Mutating methods write the body file first, then change the in-memory state and
 * save state.json through a temp file and move. Put keeps one pending message per key and replaces
 * it unless the new capture is older. Items markers follow an export through its life: queued when
 * marked, accepted on upload, and turned into a timed rejection on drop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TelleTo.Contract;

namespace TelleTo.Core
{
    /// <summary>A queued message waiting for upload.</summary>
    public sealed class PendingMessage
    {
        /// <summary>
        /// Compared with "items" in MarkUploaded and Drop to decide whether items markers change.
        /// </summary>
        public string Kind;
        public string Key;
        public string CapturedAt;
        /// <summary>
        /// File name under messages/, unique per Put because it ends in the sequence number.
        /// </summary>
        public string File;
        /// <summary>
        /// Pending orders messages by this, oldest first.
        /// </summary>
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
        /// <summary>
        /// Reset for every blob when the target changes, so all blobs are uploaded again.
        /// </summary>
        public bool Uploaded;
        public DateTime StoredUtc;
    }

    /// <summary>A recorded rejection: how many there were and until when it holds.</summary>
    public sealed class ItemsRejection
    {
        public int Count;
        /// <summary>
        /// ShouldRequestItems refuses the key until this time; Drop sets it Count hours ahead, so a
        /// third rejection blocks for 3 hours.
        /// </summary>
        public DateTime UntilUtc;
    }
}

namespace TelleTo.Core
{
    /// <summary>Settings of the <see cref="Uploader"/>; the last four have defaults nothing overrides.</summary>
    public sealed class UploaderSettings
    {
        public TimeSpan MinInterval;
        public int MaxMessagesPerMinute;
        public int MaxBlobsPerMinute;
        public int MaxBlobBytes;
        public TimeSpan BackoffBase = TimeSpan.FromSeconds(5);
        public TimeSpan BackoffMax = TimeSpan.FromMinutes(10);
        public TimeSpan HaltRetry = TimeSpan.FromMinutes(30);
        public TimeSpan QuotaRetry = TimeSpan.FromMinutes(60);
    }

    /// <summary>
    /// Durable upload queue and blob cache. The state lives in state.json, message bodies under
    /// messages/ and blobs under blobs/, all in the directory given; file names are hashes, never
    /// strings a client sent. basemap/ in the same directory belongs to BaseMapRenderer.
    /// </summary>
    public sealed class Spool
    {
        private sealed class ItemsMarker
        {
            public string State; // "queued" | "accepted"; null: written by an older layout
            public string CapturedAt;
        }

        private sealed class State
        {
            public string Target;
            /// <summary>
            /// Incremented on every Put and saved with the state, so message file names stay
            /// distinct across restarts.
            /// </summary>
            public long Sequence;
            public List<PendingMessage> Messages = new List<PendingMessage>();
            public Dictionary<string, SpoolBlob> Blobs = new Dictionary<string, SpoolBlob>();
            /// <summary>
            /// Keyed by game version and mod set joined with "|"; any marker present makes
            /// ShouldRequestItems return false.
            /// </summary>
            public Dictionary<string, ItemsMarker> ItemsMarkers = new Dictionary<string, ItemsMarker>();
            public Dictionary<string, ItemsRejection> ItemsRejections = new Dictionary<string, ItemsRejection>();
            /// <summary>
            /// Same key form as the markers, mapped to the capture time of the recorded recipes
            /// export.
            /// </summary>
            public Dictionary<string, string> RecipesExports = new Dictionary<string, string>();
        }

        private readonly string _dir;
        private readonly State _state;

        public Spool(string directory)
        {
            _dir = directory;
            Directory.CreateDirectory(Path.Combine(_dir, "messages"));
            Directory.CreateDirectory(Path.Combine(_dir, "blobs"));
            string path = Path.Combine(_dir, "state.json");
            // A missing file, or one that deserialises to null, gives a fresh empty state.
            _state = File.Exists(path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(path)) ?? new State() : new State();
            // ToList copies the keys first because removing from the dictionary while enumerating
            // it would throw; state is saved only if something was removed.
            foreach (var key in _state.ItemsMarkers.Where(kv => kv.Value.State == null).Select(kv => kv.Key).ToList())
            {
                _state.ItemsMarkers.Remove(key);
                StaleItemsMarkersCleared++;
            }
            if (StaleItemsMarkersCleared > 0) Save();
        }

        public int StaleItemsMarkersCleared { get; }

        public int PendingCount => _state.Messages.Count + _state.Blobs.Count(b => !b.Value.Uploaded);

        public string Summary()
            => string.Format("{0} message(s) pending, blobs {1} pending/{2} stored",
                _state.Messages.Count, _state.Blobs.Count(b => !b.Value.Uploaded), _state.Blobs.Count);

        public bool ResetIfTargetChanged(string target)
        {
            string before = _state.Target;
            _state.Target = target;
            // The first target ever recorded counts as no change; a real change resets blob upload
            // flags and clears markers so everything goes to the new target, and the target is
            // saved either way.
            bool changed = before != null && before != target;
            if (changed)
            {
                foreach (var b in _state.Blobs.Values) b.Uploaded = false;
                _state.ItemsMarkers.Clear();
            }
            Save();
            return changed;
        }

        // ------------------------------------------------------------------ messages

        public static string ItemsKey(string gameVersion) => "items|" + gameVersion;

        public PutOutcome Put(string kind, string key, string capturedAt, byte[] bytes, List<string> blobRefs, DateTime nowUtc)
        {
            var old = _state.Messages.FirstOrDefault(m => m.Key == key);
            // A replacement captured earlier than the pending one is refused; if either timestamp
            // fails to parse, the new message replaces the old.
            if (old != null && MessageJson.TryParseTimestamp(old.CapturedAt ?? "", out DateTime oldAt)
                && MessageJson.TryParseTimestamp(capturedAt ?? "", out DateTime newAt) && newAt < oldAt)
                return PutOutcome.DroppedOlder;
            var entry = new PendingMessage
            {
                Kind = kind, Key = key, CapturedAt = capturedAt, QueuedUtc = nowUtc,
                File = Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(key)).Substring(0, 32) + "-" + (++_state.Sequence) + ".json",
                BlobRefs = new List<string>(blobRefs ?? new List<string>()),
            };
            try
            {
                File.WriteAllBytes(MessagePath(entry), bytes);
                if (old != null) _state.Messages.Remove(old);
                _state.Messages.Add(entry);
                Save();
            }
            catch (IOException)
            {
                // An IOException while writing the body or saving state removes the new body and
                // reports SpoolFull.
                TryDelete(MessagePath(entry));
                return PutOutcome.SpoolFull;
            }
            // The old body is deleted only after the state no longer lists it.
            if (old != null) TryDelete(MessagePath(old));
            return old != null ? PutOutcome.ReplacedPending : PutOutcome.Accepted;
        }

        /// <summary>
        /// Returns a copy, so callers can call MarkUploaded or Drop while iterating.
        /// </summary>
        public IEnumerable<PendingMessage> Pending() => _state.Messages.OrderBy(m => m.QueuedUtc).ToList();

        public byte[] Read(PendingMessage m) => File.ReadAllBytes(MessagePath(m));

        public void MarkUploaded(PendingMessage m)
        {
            // Every queued marker with the same capture time becomes accepted; accepted markers
            // keep blocking ShouldRequestItems.
            if (m.Kind == "items")
                foreach (var marker in _state.ItemsMarkers.Values)
                    if (marker.State == "queued" && marker.CapturedAt == m.CapturedAt) marker.State = "accepted";
            Remove(m);
        }

        public void Drop(PendingMessage m)
        {
            if (m.Kind == "items")
            {
                // Markers of the dropped items message are removed and each key's rejection count
                // grows; the first drop blocks requests for 1 hour, the second for 2.
                foreach (var key in _state.ItemsMarkers.Where(kv => kv.Value.CapturedAt == m.CapturedAt).Select(kv => kv.Key).ToList())
                {
                    _state.ItemsMarkers.Remove(key);
                    if (!_state.ItemsRejections.TryGetValue(key, out var rejection))
                        _state.ItemsRejections[key] = rejection = new ItemsRejection();
                    rejection.Count++;
                    rejection.UntilUtc = DateTime.UtcNow.AddHours(rejection.Count);
                }
            }
            Remove(m);
        }

        // Only the version that was sent leaves: a replacement spooled meanwhile has another file.
        private void Remove(PendingMessage m)
        {
            _state.Messages.RemoveAll(e => e.Key == m.Key && e.File == m.File);
            // Saving before deleting means a crash in between leaves an unlisted file rather than
            // a listed message without a body.
            Save();
            TryDelete(MessagePath(m));
        }

        // ------------------------------------------------------------------ blobs

        public void PutBlob(string sha, byte[] png, int width, int height, DateTime nowUtc)
        {
            // Storing the same sha again overwrites the file and records a fresh entry with
            // Uploaded false.
            File.WriteAllBytes(BlobPath(sha), png);
            _state.Blobs[sha] = new SpoolBlob { ByteLength = png.Length, Width = width, Height = height, StoredUtc = nowUtc };
            Save();
        }

        /// <summary>
        /// A null sha counts as absent instead of throwing.
        /// </summary>
        public bool HasBlob(string sha) => sha != null && _state.Blobs.ContainsKey(sha);

        public IEnumerable<string> PendingBlobs()
            => _state.Blobs.Where(b => !b.Value.Uploaded).OrderBy(b => b.Value.StoredUtc).Select(b => b.Key).ToList();

        /// <summary>
        /// Throws for a sha that is not stored.
        /// </summary>
        public SpoolBlob Blob(string sha) => _state.Blobs[sha];

        public byte[] ReadBlob(string sha) => File.ReadAllBytes(BlobPath(sha));

        public void DropBlob(string sha)
        {
            _state.Blobs.Remove(sha);
            Save();
            TryDelete(BlobPath(sha));
        }

        public void MarkBlobUploaded(string sha)
        {
            // An unknown sha is ignored, but the state is still saved.
            if (_state.Blobs.TryGetValue(sha, out var blob)) blob.Uploaded = true;
            Save();
        }

        // ------------------------------------------------------------------ export marks

        public void MarkItemsExportQueued(string gameVersion, string modSet, string capturedAt)
        {
            _state.ItemsMarkers[gameVersion + "|" + modSet] = new ItemsMarker { State = "queued", CapturedAt = capturedAt };
            Save();
        }

        public bool ShouldRequestItems(string gameVersion, string modSet, DateTime now)
        {
            string key = gameVersion + "|" + modSet;
            // True only when no marker exists for the key and any recorded rejection has expired.
            return !_state.ItemsMarkers.ContainsKey(key)
                   && !(_state.ItemsRejections.TryGetValue(key, out var rejection) && now < rejection.UntilUtc);
        }

        public bool HasRecipesExport(string gameVersion, string serverModSet)
            => _state.RecipesExports.ContainsKey(gameVersion + "|" + serverModSet);

        public void MarkRecipesExport(string gameVersion, string serverModSet, string capturedAt)
        {
            _state.RecipesExports[gameVersion + "|" + serverModSet] = capturedAt;
            Save();
        }

        public PieceIconMap LoadPieceIcons()
        {
            string path = Path.Combine(_dir, "pieceicons.json");
            // A missing or unparsable file gives null.
            return File.Exists(path) && PieceIconMap.TryParse(File.ReadAllText(path), out var map, out _) ? map : null;
        }

        public void SavePieceIcons(PieceIconMap map) => WriteAtomic(Path.Combine(_dir, "pieceicons.json"), map.ToJson());

        // ------------------------------------------------------------------ files

        private string MessagePath(PendingMessage m) => Path.Combine(_dir, "messages", m.File);

        private string BlobPath(string sha)
            => Path.Combine(_dir, "blobs", Regex.IsMatch(sha, "^[0-9a-f]{64}$") ? sha : Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(sha))) + ".png";

        private void Save() => WriteAtomic(Path.Combine(_dir, "state.json"), JsonConvert.SerializeObject(_state, Formatting.Indented));

        private static void WriteAtomic(string path, string text)
        {
            File.WriteAllText(path + ".tmp", text);
            // The text goes to a .tmp file that is then moved over the target, so an interrupted
            // write leaves the previous file in place.
            File.Move(path + ".tmp", path, true);
        }

        private static void TryDelete(string path)
        {
            // Only IOException is swallowed; other failures still propagate.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
