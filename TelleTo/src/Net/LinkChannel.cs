using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using TelleTo.Contract;

namespace TelleTo.Net {
    /// <summary>
    /// Chunked, back-pressured transfer of gzipped documents from the client to the server
    /// over the routed RPC the game already opens to it. Every transfer is logged when queued
    /// and when complete. The server side reassembles the chunks, checks them against the
    /// per-kind caps, limits open transfers and transfers per minute for each sender, and
    /// drops transfers whose chunks stopped coming.
    /// </summary>
    internal static class LinkChannel {
        public const string RpcChunk = "TORSAVO_Chunk";
        public const string RpcControl = "TORSAVO_Control";

        /// <summary>
        /// A kind with no case returns 0, and OnChunk treats a zero cap as an unknown kind and
        /// rejects every chunk of it.
        /// </summary>
        public static int MaxPayloadBytes(PayloadKind kind) {
            switch (kind) {
                case PayloadKind.Hello: return 4 * 1024;
                case PayloadKind.Character: return Caps.CharacterMaxBytes;
                case PayloadKind.Map: return Caps.MapMaxBytes;
                case PayloadKind.Items: return Caps.ItemsMaxBytes;
                case PayloadKind.Blob: return Caps.BinaryMaxBytes;
                case PayloadKind.PieceIcons: return 1024 * 1024;
                default: return 0;
            }
        }

        /// <summary>Protocol version written at the start of every package.</summary>
        public const int Protocol = 1;
        /// <summary>One chunk's worth of the payload.</summary>
        public const int ChunkSize = 32 * 1024;
        /// <summary>Chunks pushed per Update tick.</summary>
        private const int ChunksPerTick = 8;
        /// <summary>Socket send queue size above which sending waits for the next tick.</summary>
        private const int MaxSendQueueBytes = 256 * 1024;

        /// <summary>
        /// Transfers go out one at a time in queue order; _current is the one part-way through, and
        /// it is not in SendQueue.
        /// </summary>
        static readonly Queue<Outgoing> SendQueue = new Queue<Outgoing>();
        static Outgoing _current;
        /// <summary>
        /// Ids are unique per session only, and the server keys open transfers by sender plus id.
        /// </summary>
        static int _nextId = 1;

        static bool _registered;
        static bool _isServer;

        public static event Action<long, PayloadKind, byte[]> PayloadReceived;
        public static event Action<string, string> ControlReceived;

        /// <summary>
        /// The routed RPCs are registered on both sides; _isServer decides which of the two
        /// handlers acts on what arrives.
        /// </summary>
        public static void Register(bool isServer) {
            _isServer = isServer;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) {
                Log.Error("ZRoutedRpc missing; cannot register RPCs");
                return;
            }
            rpc.Register<ZPackage>(RpcChunk, OnChunk);
            rpc.Register<ZPackage>(RpcControl, OnControl);
            _registered = true;
        }

        /// <summary>
        /// Clears both the client queue and the server state, so nothing half-sent or half-received
        /// carries over into the next connection.
        /// </summary>
        public static void Reset() {
            SendQueue.Clear();
            _current = null;
            Incoming.Clear();
            RateWindow.Clear();
            _registered = false;
        }

        public static int QueuedTransfers { get { return SendQueue.Count + (_current != null ? 1 : 0); } }

        /// <summary>Queue a gzipped payload for the server. Returns the transfer id, or -1 on refusal.</summary>
        public static int Send(PayloadKind kind, byte[] payload, string label) {
            if (!_registered) {
                Log.Warn("not registered; dropping " + label);
                return -1;
            }
            Outgoing o = new Outgoing {
                Id = _nextId++,
                Kind = kind,
                Payload = payload,
                TotalChunks = Math.Max(1, (payload.Length + ChunkSize - 1) / ChunkSize),
                Label = label,
            };
            // No cap is checked here; the caller must keep the payload within
            // MaxPayloadBytes(kind), or the server rejects it on the first chunk.
            SendQueue.Enqueue(o);
            Log.Info(string.Format("queued {0}: transfer #{1} {2} {3} bytes in {4} chunk(s)",
                label, o.Id, kind, payload.Length, o.TotalChunks));
            return o.Id;
        }

        public static void SendControl(long targetPeer, string op, string arg) {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(op);
            pkg.Write(arg ?? "");
            // Sent at once, not queued, so control messages are never held back by back-pressure.
            ZRoutedRpc.instance?.InvokeRoutedRPC(targetPeer, RpcControl, new object[] { pkg });
        }

        /// <summary>Called every frame; pushes a few chunks while there are any.</summary>
        public static void Tick() { Pump(ChunksPerTick, false); }

        /// <summary>
        /// Push what is queued synchronously, used at logout when the connection closes right
        /// after. The character goes first, then the map; a transfer larger than
        /// MaxLogoutTransferBytes and any items export are dropped rather than pushed — the
        /// server asks again next session.
        /// </summary>
        public static void FlushForLogout() {
            // Once sorted, a kind of priority 3 or more is always dropped, whatever its size.
            if (QueuedTransfers == 0) {
                return;
            }
            // character first, then the map; items exports are not pushed at logout
            List<Outgoing> pending = new List<Outgoing>();
            if (_current != null) {
                pending.Add(_current);
            }
            pending.AddRange(SendQueue);
            // A transfer that was partly sent is requeued with NextChunk unchanged, so it resumes
            // where it stopped rather than restarting.
            _current = null;
            SendQueue.Clear();
            // List.Sort is not stable, so two transfers of the same kind may swap order.
            pending.Sort((a, b) => Priority(a.Kind).CompareTo(Priority(b.Kind)));
            int kept = 0;
            int dropped = 0;
            foreach (Outgoing o in pending) {
                // too big for a closing connection — the server asks again next session
                if (o.Payload.Length > MaxLogoutTransferBytes || Priority(o.Kind) >= 3) {
                    dropped++;
                    Log.Info(string.Format("logout: {0} ({1} bytes) not sent — too large for a closing connection; the server asks again next session",
                        o.Label, o.Payload.Length));
                    continue;
                }
                SendQueue.Enqueue(o);
                kept++;
            }
            // Back-pressure is ignored so every kept chunk goes out in this one call; Pump still
            // stops early if there is no server connection.
            Pump(int.MaxValue, true);
            try {
                // hand the queued bytes to the socket before the connection closes
                ZNet.instance?.GetServerPeer()?.m_socket?.Flush();
            } catch (Exception ex) {
                Log.Debug("socket flush: " + ex.Message);
            }
            Log.Info(string.Format("logout: flushed {0} transfer(s) synchronously, dropped {1}", kept, dropped));
        }

        /// <summary>Kind priority at logout: character, then map, then hello, then everything else.</summary>
        static int Priority(PayloadKind k) {
            switch (k) {
                case PayloadKind.Character: return 0;
                case PayloadKind.Map: return 1;
                case PayloadKind.Hello: return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Also prunes stale incoming transfers, so the timeout runs on the server only as long as
        /// Tick keeps being called.
        /// </summary>
        static void Pump(int maxChunks, bool ignoreBackPressure) {
            if (!_registered) {
                return;
            }
            PruneIncoming();
            if (_current == null && SendQueue.Count == 0) {
                return;
            }

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet net = ZNet.instance;
            if (rpc == null || net == null) {
                return;
            }
            // A transfer stays in _current across a reconnect, so the rest of its chunks may reach
            // a server that never saw chunk 0 and will ignore them.
            long server = GameAccess.ServerRoutedId();
            if (server == 0) {
                return;  // no server connection right now; the queue waits for the next one
            }

            for (int i = 0; i < maxChunks; i++) {
                if (_current == null) {
                    if (SendQueue.Count == 0) {
                        return;
                    }
                    _current = SendQueue.Dequeue();
                }

                // back-pressure: never let the socket's send queue grow without bound. A
                // logout flush ignores it, since the connection closes right after
                ZNetPeer peer = net.GetServerPeer();
                if (!ignoreBackPressure && peer != null && peer.m_socket != null && peer.m_socket.GetSendQueueSize() > MaxSendQueueBytes) {
                    return;  // try again next tick
                }

                // With a zero-length payload the only chunk has length 0; Math.Max keeps the array
                // from getting a negative size.
                int offset = _current.NextChunk * ChunkSize;
                int length = Math.Min(ChunkSize, _current.Payload.Length - offset);
                byte[] chunk = new byte[Math.Max(0, length)];
                if (length > 0) {
                    Buffer.BlockCopy(_current.Payload, offset, chunk, 0, length);
                }

                ZPackage pkg = new ZPackage();
                // This field order must match the reads in OnChunk exactly.
                pkg.Write(Protocol);
                pkg.Write(_current.Id);
                pkg.Write((byte)_current.Kind);
                pkg.Write(_current.TotalChunks);
                pkg.Write(_current.NextChunk);
                pkg.Write(_current.Payload.Length);
                pkg.Write(chunk);
                rpc.InvokeRoutedRPC(server, RpcChunk, new object[] { pkg });

                _current.NextChunk++;
                // progress roughly every 25% on a long transfer; short ones only log completion
                if (_current.TotalChunks >= 40 && _current.NextChunk < _current.TotalChunks && _current.NextChunk * 4 % _current.TotalChunks < 4) {
                    Log.Info(string.Format("sending {0}: {1}% ({2}/{3} chunks)", _current.Label, _current.NextChunk * 100 / _current.TotalChunks, _current.NextChunk, _current.TotalChunks));
                }
                if (_current.NextChunk >= _current.TotalChunks) {
                    Log.Info(string.Format("sent {0}: transfer #{1} complete ({2} chunk(s), {3} bytes)", _current.Label, _current.Id, _current.TotalChunks, _current.Payload.Length));
                    _current = null;
                }
            }
        }

        sealed class Outgoing {
            public int Id;
            public PayloadKind Kind;
            public byte[] Payload;
            public int NextChunk;
            public int TotalChunks;
            public string Label;
        }

        /// <summary>A transfer the server is receiving.</summary>
        sealed class IncomingTransfer {
            public PayloadKind Kind;
            public int TotalChunks;
            public int Received;
            public byte[] Buffer;
            public float LastAt;
        }
        /// <summary>
        /// Keyed by sender, then by transfer id, so ids from different peers never collide.
        /// </summary>
        static readonly Dictionary<long, Dictionary<int, IncomingTransfer>> Incoming =
            new Dictionary<long, Dictionary<int, IncomingTransfer>>();

        /// <summary>Start times of recent transfers per sender, for the per-minute limit.</summary>
        static readonly Dictionary<long, List<float>> RateWindow = new Dictionary<long, List<float>>();
        /// <summary>
        /// Also used as the rate-limit window, which makes "per minute" mean 60 seconds.
        /// </summary>
        const float IncomingTimeoutSeconds = 60f;
        const int MaxOpenPerSender = 4;
        const int MaxTransfersPerMinutePerSender = 8;

        static float Now { get { return UnityEngine.Time.realtimeSinceStartup; } }

        static void OnChunk(long sender, ZPackage pkg) {
            if (!_isServer) {
                return;
            }
            try {
                int protocol = pkg.ReadInt();
                if (protocol != Protocol) {
                    Log.Warn(string.Format("peer {0}: protocol {1} != {2}; dropped", sender, protocol, Protocol));
                    return;
                }
                int id = pkg.ReadInt();
                // The cast accepts any byte; an undefined kind gets a cap of 0 and is rejected
                // below.
                PayloadKind kind = (PayloadKind)pkg.ReadByte();
                int totalChunks = pkg.ReadInt();
                int index = pkg.ReadInt();
                int totalBytes = pkg.ReadInt();
                byte[] chunk = pkg.ReadByteArray();

                int cap = MaxPayloadBytes(kind);
                if (cap == 0 || totalBytes < 0 || totalBytes > cap
                        || totalChunks <= 0 || totalChunks > (cap + ChunkSize - 1) / ChunkSize + 1
                        || index < 0 || index >= totalChunks || chunk.Length > ChunkSize) {
                    Log.Warn(string.Format("peer {0}: transfer #{1} {2} rejected (totalBytes={3}, chunks={4}, index={5}, chunk={6})",
                        sender, id, kind, totalBytes, totalChunks, index, chunk.Length));
                    return;
                }

                Dictionary<int, IncomingTransfer> perSender;
                if (!Incoming.TryGetValue(sender, out perSender)) {
                    Incoming[sender] = perSender = new Dictionary<int, IncomingTransfer>();
                }
                IncomingTransfer t;
                if (!perSender.TryGetValue(id, out t)) {
                    // The buffer is sized from chunk 0 only, so later chunks cannot start or
                    // resize a transfer.
                    if (index != 0) {
                        // late start (timed out or dropped earlier) — ignore the rest of it
                        return;
                    }
                    if (perSender.Count >= MaxOpenPerSender) {
                        Log.Warn(string.Format("peer {0}: too many open transfers; #{1} dropped", sender, id));
                        return;
                    }
                    if (!AllowTransfer(sender)) {
                        Log.Warn(string.Format("peer {0}: transfer rate limit; #{1} dropped", sender, id));
                        return;
                    }
                    // Allocates the full declared size up front, up to 16 MiB for Blob, bounded by
                    // MaxOpenPerSender.
                    perSender[id] = t = new IncomingTransfer {
                        Kind = kind,
                        TotalChunks = totalChunks,
                        Buffer = new byte[totalBytes],
                        LastAt = Now,
                    };
                }

                // Chunks must arrive strictly in sequence; a resend or a gap drops the whole
                // transfer and does not wait for it.
                if (t.Kind != kind || t.TotalChunks != totalChunks || index != t.Received) {
                    perSender.Remove(id);
                    Log.Warn(string.Format("peer {0}: transfer #{1} out of order; dropped", sender, id));
                    return;
                }

                int copyAt = index * ChunkSize;
                // Every chunk before the last is expected to be full; a short early chunk only
                // shows up as the length mismatch at the end.
                if (copyAt + chunk.Length > t.Buffer.Length) {
                    perSender.Remove(id);
                    Log.Warn(string.Format("peer {0}: transfer #{1} overflow; dropped", sender, id));
                    return;
                }
                Buffer.BlockCopy(chunk, 0, t.Buffer, copyAt, chunk.Length);
                t.Received++;
                t.LastAt = Now;

                if (t.Received < t.TotalChunks) {
                    return;
                }

                perSender.Remove(id);
                // Last chunk size: 70,000 bytes in 3 chunks leaves 70,000 - 65,536 = 4,464.
                int last = t.Buffer.Length - (t.TotalChunks - 1) * ChunkSize;
                if (chunk.Length != last) {
                    Log.Warn(string.Format("peer {0}: transfer #{1} length mismatch; dropped", sender, id));
                    return;
                }

                Log.Info(string.Format("received transfer #{0} {1} from peer {2}: {3} bytes",
                    id, kind, sender, t.Buffer.Length));
                // Handlers receive the gzipped bytes exactly as sent; nothing here decompresses
                // them.
                PayloadReceived?.Invoke(sender, kind, t.Buffer);
            }
            catch (Exception ex) {
                Log.Error(string.Format("peer {0}: bad chunk", sender), ex);
            }
        }

        static bool AllowTransfer(long sender) {
            List<float> recent;
            if (!RateWindow.TryGetValue(sender, out recent)) {
                RateWindow[sender] = recent = new List<float>();
            }
            float now = Now;
            // Start times older than 60 s fall out, so at most 8 transfers may begin in any
            // 60-second span.
            recent.RemoveAll(ts => now - ts > IncomingTimeoutSeconds);
            if (recent.Count >= MaxTransfersPerMinutePerSender) {
                return false;
            }
            recent.Add(now);
            return true;
        }

        /// <summary>Drops partly received transfers whose chunks stopped coming.</summary>
        static void PruneIncoming() {
            if (Incoming.Count == 0) {
                return;
            }
            float now = Now;
            // Only entries of the inner dictionaries are removed, so iterating the outer one stays
            // valid; empty sender entries are kept.
            foreach (KeyValuePair<long, Dictionary<int, IncomingTransfer>> kv in Incoming) {
                List<int> stale = null;
                foreach (KeyValuePair<int, IncomingTransfer> t in kv.Value) {
                    if (now - t.Value.LastAt > IncomingTimeoutSeconds) {
                        (stale ?? (stale = new List<int>())).Add(t.Key);
                    }
                }
                if (stale != null) {
                    foreach (int id in stale) {
                        kv.Value.Remove(id);
                        Log.Warn(string.Format("peer {0}: transfer #{1} timed out", kv.Key, id));
                    }
                }
            }
        }

        static void OnControl(long sender, ZPackage pkg) {
            try {
                // only the server talks control; a client ignores control from anyone else. On a
                // listen host the server is this process, so its own client hears it too.
                if (!Roles.IsClient || sender != GameAccess.ServerRoutedId()) {
                    return;
                }
                int protocol = pkg.ReadInt();
                if (protocol != Protocol) {
                    return;
                }
                string op = pkg.ReadString();
                string arg = pkg.ReadString();
                ControlReceived?.Invoke(op, arg);
            }
            catch (Exception ex) {
                Log.Error("bad control message", ex);
            }
        }

        /// <summary>Gzip a document.</summary>
        public static byte[] Gzip(byte[] raw) {
            using (MemoryStream ms = new MemoryStream()) {
                // leaveOpen is true, and the gzip stream must be disposed before ToArray so its
                // trailer is written.
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true)) {
                    gz.Write(raw, 0, raw.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>Largest transfer still pushed at logout.</summary>
        const int MaxLogoutTransferBytes = 256 * 1024;
    }
}
