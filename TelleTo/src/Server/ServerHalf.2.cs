/*
 * Runs the host side of the link. Start reads the world and configuration, builds a spool, an HTTP
 * client and an uploader, and subscribes OnPayload to LinkChannel; Stop unsubscribes and drops
 * them. Tick, called repeatedly, refreshes peer facts every five seconds, advances the incremental
 * base-map render, lets the uploader drain the spool when configured and logs status every five
 * minutes. Each inbound payload is first resolved to PeerFacts: hellos are version-checked and may
 * trigger an items-export request, PNG blobs are checked and stored by hash, and gzipped messages
 * are inflated under a per-kind cap, enriched, spooled and answered with an ack or a reject. All
 * state is static and shared by these paths, so nothing is produced until Start has succeeded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using BepInEx;
using Newtonsoft.Json.Linq;
using TelleTo.Client;
using TelleTo.Contract;
using TelleTo.Core;
using TelleTo.Net;

namespace TelleTo.Server
{
    // Server side of the link: receives client payloads, spools them and uploads them.
    internal static class ServerHalf
    {
        /// <summary>
        /// Gate for Tick, OnPayload and Status; set by Start, cleared by Stop or by a start that
        /// throws.
        /// </summary>
        private static bool _active;
        private static Spool _spool;
        private static CalreVikClient _client;
        private static Uploader _uploader;
        private static BaseMapRenderer _baseMap;
        /// <summary>
        /// At MinValue, the first Tick after Start refreshes peers and checks status at once; the
        /// base-map timer is moved 15 seconds ahead by Start instead.
        /// </summary>
        private static DateTime _nextPeerRefresh = DateTime.MinValue;
        private static DateTime _nextStatus = DateTime.MinValue;
        private static DateTime _baseMapRetryAt = DateTime.MinValue;
        /// <summary>
        /// Items lease: while it holds, no further peer is asked for an items export; it lapses
        /// after ten minutes or is cleared when an Items message is spooled.
        /// </summary>
        private static DateTime _itemsLeaseUntil = DateTime.MinValue;
        private static string _itemsLeasePeer;

        private static string _worldUid;
        private static string _gameVersion;
        private static string _worldName;
        /// <summary>
        /// True when the world is not allowlisted; Tick then does nothing and OnPayload only
        /// answers hellos.
        /// </summary>
        private static bool _worldIdle;

        public static string SpoolDirectory
        {
            get
            {
                // An empty setting falls back to TelleTo/spool under the BepInEx root.
                return string.IsNullOrEmpty(PluginConfig.SpoolDirectory.Value)
                    ? Path.Combine(Paths.BepInExRootPath, "TelleTo", "spool")
                    : PluginConfig.SpoolDirectory.Value;
            }
        }

        public static void Start()
        {
            _active = true;
            // Removing before adding keeps a repeated Start from subscribing twice, so each
            // payload is handled once.
            LinkChannel.PayloadReceived -= OnPayload;
            LinkChannel.PayloadReceived += OnPayload;
            // Clears cached peer facts so nothing from an earlier session is treated as a known
            // peer.
            PeerIdentity.Reset();
            _worldUid = GameInfo.WorldUid();
            _gameVersion = GameInfo.GameVersion();
            _worldName = GameInfo.WorldName();

            // Only a listed world produces anything. A hello is still answered so the client
            // learns why the link is idle.
            _worldIdle = !WorldAllowlist.Allows(PluginConfig.WorldAllowlist.Value, _worldName);
            // Returns before the spool and client exist, which is why Tick and OnPayload check the
            // idle flag before touching them.
            if (_worldIdle)
            {
                Log.Info("world '" + _worldName + "' not in Server.WorldAllowlist; link idle");
                return;
            }

            // Missing settings do not stop the start: the spool still fills, and only the uploader
            // is held back by Configured in Tick.
            bool tokenSet = !string.IsNullOrEmpty(PluginConfig.ServerToken.Value);
            bool configured = tokenSet
                && !string.IsNullOrEmpty(PluginConfig.ServerId.Value)
                && !string.IsNullOrEmpty(PluginConfig.BaseUrl.Value);

            try
            {
                _spool = new Spool(SpoolDirectory);
                // Disposes a client left by an earlier Start before replacing it.
                if (_client != null) _client.Dispose();
                // The token is passed as a lambda rather than a copied string, so each time the
                // client invokes it, it reads the current config value.
                _client = new CalreVikClient(
                    new ClientSettings
                    {
                        BaseUrl = PluginConfig.BaseUrl.Value,
                        MessagesPath = PluginConfig.MessagesPath.Value,
                        BlobsPath = PluginConfig.BlobsPath.Value,
                        Gzip = PluginConfig.UploadGzip.Value,
                        UserAgent = "TelleTo/0.2.3"
                    },
                    () => PluginConfig.ServerToken.Value,
                    (HttpMessageHandler)null);
                // The uploader drains the spool through the client, paced by the configured
                // interval in seconds and per-minute message, blob and size limits.
                _uploader = new Uploader(_spool, _client,
                    new UploaderSettings
                    {
                        MinInterval = TimeSpan.FromSeconds(PluginConfig.UploadIntervalSeconds.Value),
                        MaxMessagesPerMinute = PluginConfig.UploadMaxMessagesPerMinute.Value,
                        MaxBlobsPerMinute = PluginConfig.UploadMaxBlobsPerMinute.Value,
                        MaxBlobBytes = PluginConfig.UploadMaxBlobBytes.Value
                    },
                    new LogAdapter());

                // The spool only remembers what it uploaded to ONE CalreVik. When the address,
                // the server id or the token changes, what was uploaded before is forgotten so the
                // base map and the items export are sent again. The fingerprint covers exactly what
                // decides where data goes, including the token.
                // Game and mod versions live in the items key, so a game update still re-uploads by itself.
                string targetFingerprint = Contract.Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(
                    PluginConfig.BaseUrl.Value.TrimEnd('/') + "|" +
                    PluginConfig.ServerId.Value + "|" +
                    Contract.Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(PluginConfig.ServerToken.Value ?? "")))).Substring(0, 16);
                // The fingerprint is the first 16 hex characters of SHA-256 over
                // "baseUrl|serverId|sha256(token)", with trailing slashes trimmed, so a base URL
                // written with or without a final slash yields the same target; a true result
                // means the spool cleared its upload history.
                if (_spool.ResetIfTargetChanged(targetFingerprint))
                    Log.Info("upload target changed (instance, server id or token): forgot what was uploaded "
                        + "before — the base map and the items export will be sent again");

                // Null turns the base map off; Tick, SpoolBaseMap, OnMessage and Status all check
                // for null.
                _baseMap = PluginConfig.BaseMapEnabled.Value
                    ? new BaseMapRenderer(Path.Combine(SpoolDirectory, "basemap"),
                        PluginConfig.BaseMapTextureSize.Value,
                        PluginConfig.BaseMapPixelSizeMetres.Value,
                        PluginConfig.BaseMapRowsPerTick.Value)
                    : null;

                // First base map render attempt shortly after start.
                _baseMapRetryAt = DateTime.UtcNow.AddSeconds(15);
            }
            catch (Exception ex)
            {
                // Objects created before the exception stay assigned, but with _active false Tick
                // and OnPayload return immediately.
                Log.Error("server half failed to start", ex);
                _active = false;
                return;
            }

            Log.Info("server half active: serverId='" + PluginConfig.ServerId.Value
                + "' baseUrl='" + PluginConfig.BaseUrl.Value + "' token="
                + (tokenSet ? "set" : "MISSING")
                + " world=" + _worldUid + " game=" + _gameVersion
                + " spool=" + SpoolDirectory + " (" + _spool.Summary() + ")");

            // The half stays active in this case; payloads are still accepted and spooled.
            if (!configured)
                Log.Warn("CalreVik.BaseUrl, ServerToken and ServerId must all be set in "
                    + "BepInEx/config/CalreVik.ValheimLink.cfg; messages are spooled but NOT uploaded until then");
        }

        public static void Stop()
        {
            _active = false;
            // Clearing the idle flag makes Status report "inactive" rather than "link idle" after
            // Stop.
            _worldIdle = false;
            LinkChannel.PayloadReceived -= OnPayload;
            if (_client != null) _client.Dispose();
            _client = null;
            _uploader = null;
            _spool = null;
            _baseMap = null;
        }

        /// <summary>
        /// Peer refresh runs first so that facts used by later payload handling are at most about
        /// five seconds old.
        /// </summary>
        public static void Tick()
        {
            if (!_active || _worldIdle) return;
            DateTime now = DateTime.UtcNow;

            try
            {
                if (now >= _nextPeerRefresh)
                {
                    PeerIdentity.RefreshAll();
                    _nextPeerRefresh = now.AddSeconds(5);
                }

                if (_baseMap != null)
                {
                    // A new render starts only when none is finished or running and the retry time
                    // has passed; a refused Begin waits 30 seconds. Begin may also finish at once,
                    // so Done is checked straight after.
                    if (!_baseMap.Done && !_baseMap.Busy && now >= _baseMapRetryAt)
                    {
                        if (!_baseMap.Begin(_worldUid, _gameVersion))
                            _baseMapRetryAt = now.AddSeconds(30);
                        if (_baseMap.Done) SpoolBaseMap();
                    }
                    else if (_baseMap.Tick())
                    {
                        SpoolBaseMap();
                    }
                }

                // The uploader exists even when unconfigured, but it is only driven once token,
                // server id and base URL are all set, read afresh on every tick.
                if (Configured()) _uploader.Tick(now);

                if (now >= _nextStatus)
                {
                    _nextStatus = now.AddMinutes(5);
                    // Status is logged only while work is pending or the uploader is not idle, so
                    // a quiet server logs nothing here.
                    if (_spool.PendingCount > 0 || _uploader.State != UploaderState.Idle)
                        Log.Info(string.Format("status: uploader={0} {1} uploaded={2} failed={3}",
                            _uploader.State, _spool.Summary(), _uploader.Uploaded, _uploader.Failed));
                }
            }
            catch (Exception ex)
            {
                // One failing step ends this tick; the remaining steps run again on the next call.
                Log.Error("server tick failed", ex);
            }
        }

        private static bool Configured()
        {
            return !string.IsNullOrEmpty(PluginConfig.ServerToken.Value)
                && !string.IsNullOrEmpty(PluginConfig.ServerId.Value)
                && !string.IsNullOrEmpty(PluginConfig.BaseUrl.Value);
        }

        private static void SpoolBaseMap()
        {
            // Ref stays null until a render has completed.
            if (_baseMap == null || _baseMap.Ref == null) return;
            // Blobs are keyed by SHA-256, so the same PNG is spooled once.
            if (_spool.HasBlob(_baseMap.Ref.Sha256)) return;
            _spool.PutBlob(_baseMap.Ref.Sha256, _baseMap.Png, _baseMap.Ref.Width, _baseMap.Ref.Height, DateTime.UtcNow);
            Log.Info(string.Format("base map queued for upload ({0} bytes)", _baseMap.Png.Length));
        }

        public static string Status()
        {
            if (!_active) return "server half inactive";
            if (_worldIdle) return "link idle: world '" + _worldName + "' not in Server.WorldAllowlist";
            // The null-conditional operators print empty text for any part that is null.
            return string.Format("uploader={0} {1} uploaded={2} failed={3} baseMap={4}",
                _uploader?.State,
                _spool?.Summary(),
                _uploader?.Uploaded,
                _uploader?.Failed,
                _baseMap == null ? "off" : (_baseMap.Done ? "ready" : (_baseMap.Busy ? "rendering" : "pending")));
        }

        // --- inbound ---

        private static void OnPayload(long sender, PayloadKind kind, byte[] payload)
        {
            if (!_active) return;

            // World not linked: nothing is read, spooled or exported. A hello is still answered
            // with the reason; everything else is dropped.
            if (_worldIdle)
            {
                // Only hellos get a reply while idle, so a client learns the reason once instead
                // of being rejected on every payload.
                if (kind == PayloadKind.Hello)
                    LinkChannel.SendControl(sender, "reject",
                        "hello: world '" + _worldName + "' is not linked to CalreVik (Server.WorldAllowlist)");
                Log.Debug(string.Format("peer {0}: {1} {2}, link idle", sender, kind,
                    kind == PayloadKind.Hello ? "declined" : "dropped"));
                return;
            }
            try
            {
                // Unknown peer: never seen connected, so drop it.
                PeerFacts facts = sender == GameAccess.OwnRoutedId() ? PeerIdentity.Self(sender) : PeerIdentity.Get(sender);
                if (facts == null)
                {
                    Log.Warn(string.Format("peer {0}: {1} dropped, peer unknown (never seen connected)", sender, kind));
                    return;
                }

                // Kinds not listed fall through and are ignored without a reply.
                switch (kind)
                {
                    case PayloadKind.Hello: OnHello(sender, facts, payload); break;
                    case PayloadKind.Blob: OnBlob(sender, facts, payload); break;
                    case PayloadKind.Character:
                    case PayloadKind.Map:
                    case PayloadKind.Items:
                        OnMessage(sender, facts, kind, payload); break;
                }
            }
            catch (Exception ex)
            {
                // Parse and handling errors from every handler end here, so one bad payload never
                // escapes to LinkChannel.
                Log.Error(string.Format("peer {0}: {1} handling failed", sender, kind), ex);
            }
        }

        private static void OnHello(long sender, PeerFacts facts, byte[] payload)
        {
            // Invalid JSON throws and is logged by OnPayload; absent fields cast to null.
            JObject hello = JObject.Parse(MessageJson.Utf8NoBom.GetString(payload));
            string game = (string)hello["gameVersion"];
            string modSet = (string)hello["modSetHash"];
            string modVersion = (string)hello["modVersion"];
            // A missing or non-integer protocol becomes -1: a hello with "protocol": "1" as a
            // string is treated as -1 and rejected.
            int protocol = hello["protocol"] is JValue v && v.Type == JTokenType.Integer ? (int)v : -1;
            // The hello is recorded before any check, so even a rejected peer's versions are kept
            // in its facts.
            PeerIdentity.RememberHello(sender, game, modSet, modVersion);
            Log.Info(string.Format("peer {0}: hello mod={1} protocol={2} game={3} modSet={4}… steam={5} admin={6}",
                sender, modVersion, protocol, game,
                modSet?.Substring(0, Math.Min(12, modSet.Length)),
                facts.SteamId ?? "none", facts.IsAdmin));
            string expectedVersion = "0.2.3";

            if (protocol != 1)
            {
                LinkChannel.SendControl(sender, "reject", string.Format(
                    "protocol {0} != server {1}: update the mod", protocol,
                    1));
                return;
            }
            // With exact matching off, any mod version with protocol 1 is accepted and only logged
            // below.
            if (PluginConfig.RequireExactModVersion.Value && modVersion != expectedVersion)
            {
                LinkChannel.SendControl(sender, "reject",
                    "modVersion " + modVersion + " != server " + expectedVersion);
                return;
            }
            if (modVersion != expectedVersion)
                Log.Info(string.Format("peer {0}: client mod {1} differs from server {2}; same protocol, accepted",
                    sender, modVersion, expectedVersion));

            // Reached only by hellos that passed the protocol and version checks.
            MaybeRequestItems(sender, facts, game, modSet);
        }

        private static void MaybeRequestItems(long sender, PeerFacts facts, string gameVersion, string modSetHash)
        {
            // Without both values the export could not be keyed, so no request is made.
            if (string.IsNullOrEmpty(gameVersion) || string.IsNullOrEmpty(modSetHash)) return;
            if (_spool.HasItemsExport(gameVersion, modSetHash)) return;

            string policy = PluginConfig.ItemsExportBy.Value;
            // Policy values other than "nobody" and "admins" let any peer be asked.
            if (policy == "nobody") return;
            if (policy == "admins" && !facts.IsAdmin) return;

            DateTime now = DateTime.UtcNow;
            // The lease is global, not per peer: while it holds, every other hello skips the
            // request until it lapses.
            if (_itemsLeasePeer != null && now < _itemsLeaseUntil) return;

            _itemsLeasePeer = sender.ToString();
            _itemsLeaseUntil = now.AddMinutes(10);
            Log.Info(string.Format("peer {0}: asking for the items export (game {1}, mod set {2}…)",
                sender, gameVersion, modSetHash.Substring(0, Math.Min(12, modSetHash.Length))));
            // The client is told which game version the export is wanted for.
            LinkChannel.SendControl(sender, "needItems", "game=" + gameVersion);
        }

        private static void OnBlob(long sender, PeerFacts facts, byte[] png)
        {
            int w, h;
            // The PNG check runs before the size check, so a large non-PNG is logged as not a PNG.
            if (!Png.TryReadSize(png, out w, out h))
            {
                Log.Warn(string.Format("peer {0}: blob is not a PNG; dropped", sender));
                return;
            }
            // Uses the same byte limit the uploader applies to blobs.
            if (png.Length > PluginConfig.UploadMaxBlobBytes.Value)
            {
                Log.Warn(string.Format("peer {0}: blob {1} bytes > Upload.MaxBlobBytes; dropped", sender, png.Length));
                return;
            }

            // The ref's SHA-256 is the spool key for the blob.
            BinaryRef designated = Png.MakeRef(png);
            if (_spool.HasBlob(designated.Sha256))
            {
                Log.Debug(string.Format("peer {0}: blob {1}… already spooled", sender,
                    designated.Sha256.Substring(0, 12)));
                return;
            }

            _spool.PutBlob(designated.Sha256, png, w, h, DateTime.UtcNow);
            Log.Info(string.Format("peer {0}: blob {1}… {2}x{3} {4} bytes spooled", sender,
                designated.Sha256.Substring(0, 12), w, h, png.Length));
        }

        private static void OnMessage(long sender, PeerFacts facts, PayloadKind kind, byte[] gz)
        {
            // For example, PayloadKind.Character becomes "character", which selects its body cap
            // and appears in logs, rejects and acks.
            string kindName = kind.ToString().ToLowerInvariant();
            int cap = Contract.Caps.BodyCapFor(kindName);

            // Null covers both corrupt gzip and output beyond the cap; the warning cannot tell
            // which.
            byte[] json = Inflate(gz, cap);
            if (json == null)
            {
                Log.Warn(string.Format("peer {0}: {1} gzip invalid or over {2} bytes; dropped", sender, kindName, cap));
                return;
            }

            JObject body;
            try
            {
                body = MessageJson.Parse(json) as JObject;
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("peer {0}: {1} is not JSON ({2}); dropped", sender, kindName, ex.Message));
                return;
            }

            // The socket-derived Steam id and ZDO player id travel with the body so the enricher
            // can compare them with what the client claims.
            EnrichContext context = new EnrichContext
            {
                ServerId = PluginConfig.ServerId.Value,
                SocketSteamId = facts.SteamId,
                TrustClientSteamId = PluginConfig.TrustClientSteamId.Value,
                ZdoPlayerId = facts.PlayerId,
                // Only enforced when the operator said so; otherwise no version recorded.
                ServerModVersion = PluginConfig.RequireExactModVersion.Value
                    ? "0.2.3" : null,
                NowUtc = DateTime.UtcNow,
                BaseMap = _baseMap == null ? null : _baseMap.Ref
            };

            EnrichResult result = Enricher.Enrich(body, context);
            if (!result.Ok)
            {
                Log.Warn(string.Format("peer {0}: {1} rejected: {2}", sender, kindName, result.Reason));
                // The reason sent to the peer is cut to 120 characters; the full reason stays in
                // the log.
                LinkChannel.SendControl(sender, "reject", kindName + ": " + Truncate(result.Reason, 120));
                return;
            }
            foreach (string note in result.Notes)
                Log.Debug(string.Format("peer {0}: {1}", sender, note));

            // The spool keys the message by the enriched kind, key and capture time.
            PutOutcome outcome = _spool.Put(result.Kind, result.Key, result.CapturedAt, result.Bytes, result.BlobRefs, DateTime.UtcNow);
            Log.Info(string.Format("peer {0}: {1} {2} capturedAt={3} {4} bytes → {5}{6}", sender, kindName,
                result.Key, result.CapturedAt, result.Bytes.Length, outcome,
                result.BlobRefs.Count > 0 ? string.Format(" refs={0}", result.BlobRefs.Count) : ""));
            // A duplicate gets no ack and does not mark an items export.
            if (outcome == PutOutcome.Duplicate) return;

            // An items export arrived: record it and release the lease.
            if (kind == PayloadKind.Items && facts.ModSetHash != null && facts.GameVersion != null)
            {
                _spool.MarkItemsExport(facts.GameVersion, facts.ModSetHash, result.CapturedAt);
                _itemsLeasePeer = null;
            }
            // The ack carries the capture time so the client can match it to what it sent.
            LinkChannel.SendControl(sender, "ack", kindName + " " + result.CapturedAt);
        }

        /// <summary>
        /// Returns null instead of throwing, for both corrupt input and over-cap output.
        /// </summary>
        private static byte[] Inflate(byte[] gz, int cap)
        {
            try
            {
                using (MemoryStream input = new MemoryStream(gz))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The cap is checked before each write, so output never exceeds it: with
                        // cap 100000, 90000 bytes written and 20000 more read, 110000 > 100000
                        // returns null.
                        if (output.Length + read > cap) return null;
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns "" for null; a 130-character reason with max 120 becomes the first 120
        /// characters plus "…".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (s == null) return "";
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }

    /// <summary>
    /// Forwards the uploader's ILinkLog calls to the static Log, one method to each level.
    /// </summary>
    internal sealed class LogAdapter : ILinkLog
    {
        public void Debug(string message) { Log.Debug(message); }
        public void Info(string message) { Log.Info(message); }
        public void Warn(string message) { Log.Warn(message); }
        public void Error(string message) { Log.Error(message); }
    }
}
