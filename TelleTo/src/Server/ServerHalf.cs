/*
 * Runs the host side of a peer link. Start wires the payload handler and builds the spool, HTTP
 * client, uploader and optional base-map renderer. Tick, called repeatedly, then refreshes peers,
 * advances the base map, drains the spool through the uploader and drives the dedicated-server
 * scans. Peer payloads arrive through OnPayload, are dispatched by kind, decompressed under a size
 * cap, parsed, checked and enriched, then written to the spool and answered with an ack or reject
 * control message. Chest and portal scans run a little each tick on a schedule, while the recipes
 * export runs once per game version and mod set; each is sealed against the contract and spooled
 * the same way. All state is static: Start resets it, Stop drops the objects, and Tick and
 * OnPayload do nothing while inactive or while the world is outside the allowlist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TelleTo.Client;
using TelleTo.Contract;
using TelleTo.Core;
using TelleTo.Net;
using UnityEngine;

namespace TelleTo.Server
{
    /// <summary>
    /// The server half: receives accepted peers' payloads, contract-checks and
    /// spools them, renders the base map, and uploads on an interval.
    /// </summary>
    internal static class ServerHalf
    {
        /// <summary>
        /// Set by Start and cleared by Stop or by a failed start; Tick, OnPayload and Status return
        /// early while it is false.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Created in Start and set to null in Stop. It is the one queue that received messages,
        /// blobs and scan results are written to and that the uploader reads from.
        /// </summary>
        private static Spool _spool;
        /// <summary>
        /// Disposed before it is replaced in Start and again in Stop, so at most one client
        /// instance is held at a time.
        /// </summary>
        private static CalreVikClient _client;
        private static Uploader _uploader;
        /// <summary>
        /// Null when the base map is turned off in config; Tick and Status treat null as "off".
        /// </summary>
        private static BaseMapRenderer _baseMap;

        /// <summary>
        /// MinValue makes the first Tick refresh peers at once; afterwards it advances in 5-second
        /// steps.
        /// </summary>
        private static DateTime _nextPeerRefresh = DateTime.MinValue;
        /// <summary>
        /// MinValue lets the first Tick consider a status line; later ones are at least 5 minutes
        /// apart.
        /// </summary>
        private static DateTime _nextStatus = DateTime.MinValue;

        /// <summary>When the base map was last started; a failure is retried a bit later.</summary>
        private static DateTime _baseMapRetryAt = DateTime.MinValue;

        /// <summary>One items export is asked for at a time, from one peer at a time.</summary>
        private static string _itemsLeasePeer;

        /// <summary>
        /// Together with _itemsLeasePeer this forms a 10-minute lease: while it is unexpired and a
        /// peer is recorded, no other hello triggers a request. An accepted items message clears
        /// the peer early.
        /// </summary>
        private static DateTime _itemsLeaseUntil = DateTime.MinValue;

        /// <summary>
        /// The world identity is captured once per Start and stamped into every server-built
        /// message header and compared against peers' game versions.
        /// </summary>
        private static string _worldUid;
        private static string _gameVersion;
        private static string _worldName;
        /// <summary>
        /// True when the world name fails the allowlist; Start then returns before creating the
        /// spool or client, and every later entry point checks this first.
        /// </summary>
        private static bool _worldIdle;
        /// <summary>
        /// Chest scan, portal scan, recipes export and piece-icon handling all require this to be
        /// true.
        /// </summary>
        private static bool _dedicated;
        /// <summary>
        /// Keeps the "waiting for settings" message to one line per Start.
        /// </summary>
        private static bool _waitingLogged;
        /// <summary>
        /// Null means chest scans are off; TickChests returns immediately.
        /// </summary>
        private static ScanSchedule _chestSchedule;
        /// <summary>
        /// Created lazily at the first due slot and then reused for every later scan until Stop or
        /// Start clears it.
        /// </summary>
        private static ChestScanner _chests;
        private static int _chestScans;
        /// <summary>
        /// Counts consecutive chest scans that had at least one undecodable container; a scan with
        /// none resets it to 0.
        /// </summary>
        private static int _unreadableStreak;
        private static ScanSchedule _portalSchedule;
        private static PortalScanner _portals;
        private static int _portalScans;
        /// <summary>
        /// Set once zero portal prefabs are found, so that warning, and the unknown-extras warning,
        /// are logged only once.
        /// </summary>
        private static bool _portalNoPrefabsWarned;
        /// <summary>
        /// Non-null only while an export is running; it is set back to null when the export
        /// finishes or throws.
        /// </summary>
        private static RecipesExport _recipes;
        /// <summary>
        /// Cached hash of this server's mod set; Start sets it to null so it is computed again per
        /// start.
        /// </summary>
        private static string _serverModSet;
        /// <summary>
        /// Set when a new piece-icon atlas arrives so the next export runs even though one was
        /// already recorded for this game and mod set.
        /// </summary>
        private static bool _recipesForce;
        private static PieceIconMap _pieceIcons;
        /// <summary>
        /// Records the peer that was asked for the atlas; it is cleared once an atlas is stored.
        /// </summary>
        private static string _iconsLeasePeer;

        /// <summary>The server half's own spool: the client half keeps its own, so the two never share files on a machine that runs both.</summary>
        public static string SpoolDirectory
        {
            get
            {
                // A non-empty config value wins; otherwise the spool lives in a folder under the
                // BepInEx root.
                if (!string.IsNullOrEmpty(PluginConfig.SpoolDirectory.Value))
                {
                    return PluginConfig.SpoolDirectory.Value;
                }
                return Path.Combine(BepInEx.Paths.BepInExRootPath, "TelleTo", "spool");
            }
        }

        public static void Start()
        {
            // Set before the idle check, so an idle world still counts as active and Status
            // reports the idle reason instead of "inactive".
            _active = true;
            // Removing before adding keeps exactly one subscription even when Start runs twice
            // without Stop in between.
            LinkChannel.PayloadReceived -= OnPayload;
            LinkChannel.PayloadReceived += OnPayload;
            PeerIdentity.Reset();
            _worldUid = GameInfo.WorldUid();
            _gameVersion = GameInfo.GameVersion();
            _worldName = GameInfo.WorldName();
            // The allowlist is checked against the world name, not the world id; an idle world
            // skips everything from the spool creation onwards.
            _worldIdle = !WorldAllowlist.Allows(PluginConfig.WorldAllowlist.Value, _worldName);
            _dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            // Scan, recipe and icon state is reset here so a restart does not carry over a
            // half-finished scan or an old lease.
            _chestSchedule = null;
            _chests = null;
            _chestScans = 0;
            _unreadableStreak = 0;
            _chestStatus = "off";
            _portalSchedule = null;
            _portals = null;
            _portalScans = 0;
            _portalStatus = "off";
            _portalNoPrefabsWarned = false;
            _recipes = null;
            _recipesAt = DateTime.MaxValue;
            _serverModSet = null;
            _recipesStatus = "off";
            _waitingLogged = false;
            _recipesForce = false;
            _pieceIcons = null;
            _iconsLeasePeer = null;
            _iconsLeaseUntil = DateTime.MinValue;
            if (_worldIdle)
            {
                Log.Info("world '" + _worldName + "' not in Server.WorldAllowlist; link idle");
                return;
            }

            // Missing settings do not stop the start: the spool and uploader are still built and
            // messages queue up, only uploading waits.
            var tokenSet = !string.IsNullOrEmpty(PluginConfig.ServerToken.Value);
            var configured = tokenSet && !string.IsNullOrEmpty(PluginConfig.ServerId.Value) &&
                             !string.IsNullOrEmpty(PluginConfig.BaseUrl.Value);
            try
            {
                // The spool, client and uploader can throw while being built; the catch below
                // leaves the half inactive.
                _spool = new Spool(SpoolDirectory);
                _client?.Dispose();
                // The token is passed as a delegate, not a string, so the client reads the current
                // setting each time it invokes it.
                _client = new CalreVikClient(new ClientSettings
                {
                    BaseUrl = PluginConfig.BaseUrl.Value,
                    MessagesPath = PluginConfig.MessagesPath.Value,
                    BlobsPath = PluginConfig.BlobsPath.Value,
                    Gzip = PluginConfig.UploadGzip.Value,
                    UserAgent = "TelleTo/0.5.0",
                }, () => PluginConfig.ServerToken.Value, null);
                _uploader = new Uploader(_spool, _client, new UploaderSettings
                {
                    MinInterval = TimeSpan.FromSeconds(PluginConfig.UploadIntervalSeconds.Value),
                    MaxMessagesPerMinute = PluginConfig.UploadMaxMessagesPerMinute.Value,
                    MaxBlobsPerMinute = PluginConfig.UploadMaxBlobsPerMinute.Value,
                    MaxBlobBytes = PluginConfig.UploadMaxBlobBytes.Value,
                }, new LogAdapter());
                // The upload target fingerprint is the first 16 hex characters of SHA-256 over
                // "baseUrl|serverId|SHA-256(token)". Trailing slashes are trimmed, so a base URL
                // with or without them gives the same target; changing any of the three values
                // gives a different one.
                var target = Contract.Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(
                    PluginConfig.BaseUrl.Value.TrimEnd('/') + "|" + PluginConfig.ServerId.Value + "|" +
                    // The token is hashed, not logged or kept.
                    Contract.Png.Sha256Hex(MessageJson.Utf8NoBom.GetBytes(PluginConfig.ServerToken.Value ?? "")))).Substring(0, 16);
                // The spool reports how many stale items-export markers it dropped while opening;
                // those game/mod-set pairs are requested again.
                if (_spool.StaleItemsMarkersCleared > 0)
                {
                    Log.Info(string.Format(
                        "{0} items export marker(s) had no accepted upload (set before 0.4.3 when the export was only spooled): the next client allowed to export is asked again",
                        _spool.StaleItemsMarkersCleared));
                }
                // When the fingerprint differs from the one stored in the spool, the spool forgets
                // what was uploaded, so the base map and the items export are sent again to the
                // new target.
                if (_spool.ResetIfTargetChanged(target))
                {
                    Log.Info("upload target changed (instance, server id or token): forgot what was uploaded before — the base map and the items export will be sent again");
                }
                // The renderer writes its cache under the spool's "basemap" folder and renders a
                // configured number of rows per tick.
                _baseMap = PluginConfig.BaseMapEnabled.Value
                    ? new BaseMapRenderer(Path.Combine(SpoolDirectory, "basemap"),
                        PluginConfig.BaseMapTextureSize.Value, PluginConfig.BaseMapPixelSizeMetres.Value,
                        PluginConfig.BaseMapRowsPerTick.Value)
                    : null;
                // The world is often still loading when Start runs, so the
                // first base map attempt waits a little instead of failing
                // on the first tick.
                _baseMapRetryAt = DateTime.UtcNow.AddSeconds(15);
            }
            catch (Exception e)
            {
                // On any failure the half is inactive; objects built before the failure stay
                // assigned until the next Start or Stop.
                Log.Error("server half failed to start", e);
                _active = false;
                return;
            }
            // The token itself is never logged, only whether it is set.
            Log.Info("server half active: serverId='" + PluginConfig.ServerId.Value + "' baseUrl='" +
                     PluginConfig.BaseUrl.Value + "' token=" + (tokenSet ? "set" : "MISSING") + " world=" +
                     _worldUid + " game=" + _gameVersion + " spool=" + SpoolDirectory + " (" + _spool.Summary() + ")");
            if (!configured)
            {
                Log.Warn("CalreVik.BaseUrl, ServerToken and ServerId must all be set in BepInEx/config/CalreVik.ValheimLink.cfg; messages are spooled but NOT uploaded until then");
            }
            // Runs only after a successful start, so the scans can rely on _spool being present.
            StartServerKinds();
        }

        public static void Stop()
        {
            // Clearing _worldIdle lets Status report "inactive" after a stop instead of the idle
            // reason.
            _active = false;
            _worldIdle = false;
            // Running scans are cancelled before being dropped; a running recipes export is simply
            // dropped.
            _chests?.Cancel();
            _chests = null;
            _chestSchedule = null;
            _recipes = null;
            _portals?.Cancel();
            _portals = null;
            _portalSchedule = null;
            // Unsubscribed before the spool is dropped, so later payloads do not reach a null
            // spool.
            LinkChannel.PayloadReceived -= OnPayload;
            _client?.Dispose();
            _client = null;
            _uploader = null;
            _spool = null;
            _baseMap = null;
        }

        public static void Tick()
        {
            // Nothing is built in an idle world, so every step below would fail without this
            // guard.
            if (!_active || _worldIdle)
            {
                return;
            }

            var now = DateTime.UtcNow;
            try
            {
                // Peer facts are refreshed at most every 5 seconds; OnPayload drops payloads from
                // peers not yet known.
                if (now >= _nextPeerRefresh)
                {
                    PeerIdentity.RefreshAll();
                    _nextPeerRefresh = now.AddSeconds(5);
                }
                if (_baseMap != null)
                {
                    // A render starts only when none is done or running and the retry time has
                    // passed; Begin returning false pushes the next try 30 seconds later.
                    if (!_baseMap.Done && !_baseMap.Busy && now >= _baseMapRetryAt)
                    {
                        if (!_baseMap.Begin(_worldUid, _gameVersion))
                        {
                            _baseMapRetryAt = now.AddSeconds(30);
                        }
                        // A fully cached base map finishes in Begin.
                        if (_baseMap.Done)
                        {
                            SpoolBaseMap();
                        }
                    }
                    else if (_baseMap.Tick())
                    {
                        SpoolBaseMap();
                    }
                }

                // Reads the settings live, so uploads start as soon as all three values are set,
                // without a restart.
                if (Configured())
                {
                    _uploader.Tick(now);
                }
                // Scans run even when the uploader is not configured only up to the point
                // TickServerKinds checks the settings itself.
                TickServerKinds(now);

                if (now >= _nextStatus)
                {
                    _nextStatus = now.AddMinutes(5);
                    // A status line appears only while messages are pending or the uploader is not
                    // idle, so a quiet server logs nothing every 5 minutes.
                    if (_spool.PendingCount > 0 || _uploader.State != UploaderState.Idle)
                    {
                        Log.Info(string.Format("status: uploader={0} {1} uploaded={2} failed={3}",
                            _uploader.State, _spool.Summary(), _uploader.Uploaded, _uploader.Failed));
                    }
                }
            }
            catch (Exception e)
            {
                // One failing step ends this tick only; the next Tick starts over from the peer
                // refresh.
                Log.Error("server tick failed", e);
            }
        }

        private static bool Configured()
        {
            // The same three settings Start checks, read again on each call.
            return !string.IsNullOrEmpty(PluginConfig.ServerToken.Value) &&
                   !string.IsNullOrEmpty(PluginConfig.ServerId.Value) &&
                   !string.IsNullOrEmpty(PluginConfig.BaseUrl.Value);
        }

        private static void SpoolBaseMap()
        {
            // The blob is keyed by its SHA-256, so a cached render already in the spool is not
            // written twice; a missing Ref means there is nothing to queue.
            if (_baseMap?.Ref == null || _spool.HasBlob(_baseMap.Ref.Sha256))
            {
                return;
            }
            _spool.PutBlob(_baseMap.Ref.Sha256, _baseMap.Png, _baseMap.Ref.Width, _baseMap.Ref.Height, DateTime.UtcNow);
            Log.Info(string.Format("base map queued for upload ({0} bytes)", _baseMap.Png.Length));
        }

        public static string Status()
        {
            // Checked in this order because an idle world keeps _active true but has no spool or
            // uploader.
            if (!_active)
            {
                return "server half inactive";
            }
            if (_worldIdle)
            {
                return "link idle: world '" + _worldName + "' not in Server.WorldAllowlist";
            }
            // Null-conditional reads keep Status usable even when a failed start left some objects
            // null.
            return string.Format("uploader={0} {1} uploaded={2} failed={3} baseMap={4} chests={5} portals={6} recipes={7}",
                _uploader?.State, _spool?.Summary(), _uploader?.Uploaded, _uploader?.Failed,
                _baseMap == null ? "off" : _baseMap.Done ? "ready" : _baseMap.Busy ? "rendering" : "pending",
                _chestStatus, _portalStatus, _recipesStatus);
        }

        // =====================================================================
        // dedicated-server scans: chest inventory, recipes export
        // =====================================================================

        private static void StartServerKinds()
        {
            // On a self-hosted world every schedule stays null and _recipesAt stays MaxValue,
            // which makes TickServerKinds return at once.
            if (!_dedicated)
            {
                Log.Info("chest scan, portal scan and recipes export: dedicated servers only; off on this self-hosted world");
                return;
            }
            var now = DateTime.UtcNow;
            if (PluginConfig.ChestsEnabled.Value)
            {
                // The first chest scan is due ChestFirstDelay (2 minutes) after start, then once
                // per configured interval.
                _chestSchedule = new ScanSchedule(now, ChestFirstDelay,
                    TimeSpan.FromMinutes(PluginConfig.ChestsIntervalMinutes.Value));
                _chestStatus = "scheduled";
                Log.Info(string.Format("chest scan on: every {0} min, the first in {1:0} s; vehicles {2}; excluded prefabs: {3}",
                    PluginConfig.ChestsIntervalMinutes.Value, ChestFirstDelay.TotalSeconds,
                    PluginConfig.ChestsIncludeVehicles.Value ? "included" : "excluded",
                    Csv(PluginConfig.ChestsExcludePrefabs.Value)));
            }
            else
            {
                Log.Info("chest scan off (Chests.Enabled = false)");
            }
            if (PluginConfig.PortalsEnabled.Value)
            {
                // The portal scan's first delay is derived from the chest delay, and its interval
                // reuses the chest interval setting.
                var delay = PortalDiscovery.FirstDelay(ChestFirstDelay);
                _portalSchedule = new ScanSchedule(now, delay, TimeSpan.FromMinutes(PluginConfig.ChestsIntervalMinutes.Value));
                _portalStatus = "scheduled";
                Log.Info(string.Format("portal scan on: every {0} min (Chests.IntervalMinutes), the first in {1:0} s; extra prefabs: {2}",
                    PluginConfig.ChestsIntervalMinutes.Value, delay.TotalSeconds, Csv(PluginConfig.PortalsExtraPrefabs.Value)));
            }
            else
            {
                Log.Info("portal scan off (Portals.Enabled = false)");
            }
            if (PluginConfig.RecipesEnabled.Value)
            {
                // The export becomes due 90 seconds after start; TickRecipes pushes it back in
                // 30-second steps while the object database is not loaded.
                _recipesAt = now.AddSeconds(90);
                _recipesStatus = "scheduled";
                // An atlas map kept from an earlier run is loaded from the spool; the log notes
                // when its blob is no longer there.
                _pieceIcons = _spool.LoadPieceIcons();
                if (_pieceIcons != null)
                {
                    Log.Info(string.Format("piece icon atlas on file: {0} icons for game {1}, atlas {2}…{3}",
                        _pieceIcons.Icons.Count, _pieceIcons.GameVersion, _pieceIcons.Sha12,
                        _spool.HasBlob(_pieceIcons.Atlas.Sha256) ? "" : " (blob gone: the next admin client is asked again)"));
                }
            }
            else
            {
                Log.Info("recipes export off (Recipes.Enabled = false)");
            }
        }

        /// <summary>The send phase: finish a running scan, start a due one.</summary>
        private static void TickServerKinds(DateTime now)
        {
            // MaxValue in _recipesAt means no export is due, so with no schedules and no running
            // export there is nothing to do.
            if (_chestSchedule == null && _portalSchedule == null && _recipesAt == DateTime.MaxValue &&
                _recipes == null)
            {
                return;
            }
            // Scans and the export wait for the upload settings, so nothing is built or spooled
            // before a target exists.
            if (!Configured())
            {
                if (!_waitingLogged)
                {
                    _waitingLogged = true;
                    Log.Info("chest scan, portal scan and recipes export wait for the [CalreVik] settings");
                }
                return;
            }
            // Each tick first advances running work, then may start due work, in the order chests,
            // portals, recipes.
            TickChests(now);
            TickPortals(now);
            TickRecipes(now);
        }

        private static void TickChests(DateTime now)
        {
            if (_chestSchedule == null)
            {
                return;
            }
            // A running scan is advanced first; a non-null result means it completed during this
            // tick.
            if (_chests != null && _chests.Running)
            {
                ChestScanner.Result res = null;
                try
                {
                    res = _chests.Tick();
                }
                catch (Exception e)
                {
                    // The exception is only logged; the schedule below decides when the next scan
                    // begins.
                    Log.Error("chest scan aborted; the next scan starts on schedule", e);
                    _chestStatus = "aborted";
                }
                if (res != null)
                {
                    FinishChestScan(res);
                }
            }
            DateTime slot;
            int missed;
            // The schedule is told whether a scan is still running and reports how many slots went
            // by without a start.
            if (!_chestSchedule.TryStart(now, _chests != null && _chests.Running, out slot, out missed))
            {
                return;
            }
            if (missed > 0)
            {
                Log.Info(string.Format("chest scan: {0} slot(s) skipped (a scan was still running or the server stalled)", missed));
            }
            // The scanner is created at the first due slot; null means the world is not loaded
            // yet, and that slot is spent, so the next try is the next slot.
            if (_chests == null)
            {
                _chests = ChestScanner.Create(PluginConfig.ChestsStacksPerTick.Value,
                    PluginConfig.ChestsIncludeVehicles.Value,
                    CsvSet(PluginConfig.ChestsExcludePrefabs.Value), CsvSet(PluginConfig.ChestsExtraPrefabs.Value));
                if (_chests == null)
                {
                    Log.Warn("chest scan: the world is not loaded yet; trying at the next slot");
                    return;
                }
                // Vehicles are counted only for the log line describing the discovered container
                // prefabs.
                var found = _chests.Prefabs;
                int vehicles = 0;
                foreach (var p in found)
                {
                    if (p.Vehicle)
                    {
                        vehicles++;
                    }
                }
                Log.Info(string.Format("chest scan: {0} container prefabs ({1} vehicles): {2}", found.Count, vehicles, ChestScanner.Describe(found)));
            }
            // The scan is stamped with its slot time, which becomes the message's capture time.
            _chests.Begin(slot);
            _chestStatus = "scanning";
        }

        private static void FinishChestScan(ChestScanner.Result res)
        {
            // The counter numbers scans in log lines only.
            _chestScans++;
            ContainersReport rep;
            // The builder fills the report with counts that the log and warnings below use.
            var built = ContainersBuilder.Build(new ContainersHeader
            {
                ServerId = PluginConfig.ServerId.Value,
                GameVersion = _gameVersion,
                ModVersion = "0.5.0",
                WorldUid = _worldUid,
                // The slot the scan started at, not the time it finished.
                CapturedAtUtc = res.ScheduledAt,
            }, res.Containers, out rep);
            // Sealing checks the built message against the contract; a failure spools nothing and
            // leaves the status "invalid" until the next scan.
            var sealedMessage = Enricher.Seal(built, PluginConfig.ServerId.Value);
            if (!sealedMessage.Ok)
            {
                Log.Error(string.Format("chest scan {0}: containers message NOT sent, it fails the contract: {1}",
                    _chestScans, Clip(sealedMessage.Reason, 400)));
                _chestStatus = "invalid";
                return;
            }
            // The spool outcome is logged as is; unlike recipes and items, a full spool has no
            // special handling here.
            var outcome = _spool.Put(sealedMessage.Kind, sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes, sealedMessage.BlobRefs, DateTime.UtcNow);
            _chestStatus = "last " + sealedMessage.CapturedAt + " (" + rep.Containers + " containers)";
            Log.Info(string.Format("chest scan {0}: {1} containers ({2} vehicles, {3} personal), {4} stacks in {5} entries, ",
                _chestScans, rep.Containers, rep.Vehicles, rep.Private, rep.Stacks, rep.Entries)
                + string.Format("{0} dropped, {1} duplicates removed, {2} gone mid-scan, {3} not player-built, {4} merged, {5} unreadable, ",
                    res.Dropped, res.Duplicates, res.Gone, res.Creator0, rep.Merged, rep.Unreadable)
                + string.Format("{0} omitted; {1} ms over {2} ticks (busiest {3} ms); ",
                    rep.OmittedShared + rep.OmittedPrivate, ChestScanner.Ms(res.Ms), res.Ticks, ChestScanner.Ms(res.BusiestTickMs))
                + string.Format("{0} capturedAt={1} {2} bytes → {3}",
                    sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes.Length, outcome));
            // The warning appears only when the contract caps actually changed the message.
            if (rep.CapsApplied)
            {
                Log.Warn(string.Format("chest scan {0}: contract caps applied: {1} container(s) clamped to {2} slots, {3} container(s) over {4} entries ({5} entries omitted), {6} container(s) dropped by the message caps",
                    _chestScans, rep.SlotsClamped, Caps.ContainerSlotsMax, rep.ContainersOverEntries,
                    Caps.ContainerItemsMax, rep.EntriesOmitted, rep.OmittedShared + rep.OmittedPrivate));
            }
            if (rep.InvalidStacks > 0)
            {
                Log.Debug(string.Format("chest scan {0}: {1} stack(s) without a prefab skipped", _chestScans, rep.InvalidStacks));
            }
            // With unreadable counts 2, 1 and 4 in three scans in a row the streak reaches 3 and a
            // warning is logged; a following scan with 0 resets it.
            _unreadableStreak = rep.Unreadable > 0 ? _unreadableStreak + 1 : 0;
            var now = DateTime.UtcNow;
            // _unreadableWarnAt limits the warning to once per hour even while the streak keeps
            // growing.
            if (_unreadableStreak >= 3 && now >= _unreadableWarnAt)
            {
                _unreadableWarnAt = now.AddHours(1);
                Log.Warn(string.Format("chest scan: {0} container(s) could not be decoded in {1} scans in a row; they are sent as unreadable (no items). A mod that changes the chest format?",
                    rep.Unreadable, _unreadableStreak));
            }
        }

        private static void TickPortals(DateTime now)
        {
            if (_portalSchedule == null)
            {
                return;
            }
            // Same pattern as chests: advance a running scan, then consult the schedule.
            if (_portals != null && _portals.Running)
            {
                PortalScanner.Result res = null;
                try
                {
                    res = _portals.Tick();
                }
                catch (Exception e)
                {
                    Log.Error("portal scan aborted; the next scan starts on schedule", e);
                    _portalStatus = "aborted";
                }
                if (res != null)
                {
                    FinishPortalScan(res);
                }
                else if (_portals.Stopped)
                {
                    _portalStatus = "stopped";
                    Log.Info("portal scan stopped: the world unloaded mid-scan; nothing sent");
                }
            }
            DateTime slot;
            int missed;
            // Chests and portals keep separate schedules, so one can run while the other waits.
            if (!_portalSchedule.TryStart(now, _portals != null && _portals.Running, out slot, out missed))
            {
                return;
            }
            if (missed > 0)
            {
                Log.Info(string.Format("portal scan: {0} slot(s) skipped (a scan was still running or the server stalled)", missed));
            }
            if (_portals == null)
            {
                // Extra prefab names come from config; the scanner reports which were not found.
                _portals = PortalScanner.Create(CsvSet(PluginConfig.PortalsExtraPrefabs.Value));
                if (_portals == null)
                {
                    Log.Warn("portal scan: the world is not loaded yet; trying at the next slot");
                    return;
                }
                if (_portals.UnknownExtras.Count > 0 && !_portalNoPrefabsWarned)
                {
                    Log.Warn("portal scan: [Portals] ExtraPrefabs not found as prefabs, ignored: " +
                             string.Join(",", _portals.UnknownExtras));
                }
                // No portal prefabs means no snapshot: it is warned about
                // once and tried again at each slot.
                if (!PortalDiscovery.CanSnapshot(_portals.Prefabs.Count))
                {
                    if (!_portalNoPrefabsWarned)
                    {
                        Log.Warn("portal scan: 0 portal prefabs found, so nothing is sent (an empty snapshot would clear every portal on CalreVik); trying again at each slot");
                    }
                    _portalNoPrefabsWarned = true;
                    // Dropping the scanner makes the next due slot create a new one, which
                    // rediscovers prefabs.
                    _portals = null;
                    _portalStatus = "no portal prefabs";
                    return;
                }
                Log.Info(string.Format("portal scan: {0} portal prefabs: {1}", _portals.Prefabs.Count,
                    string.Join(",", _portals.Prefabs)));
            }
            // A scanner with prefabs is kept and reused at every later slot.
            _portals.Begin(slot);
            _portalStatus = "scanning";
        }

        private static void FinishPortalScan(PortalScanner.Result res)
        {
            _portalScans++;
            PortalsReport rep;
            // The portals message reuses the containers header type for its common fields.
            var built = PortalsBuilder.Build(new ContainersHeader
            {
                ServerId = PluginConfig.ServerId.Value,
                GameVersion = _gameVersion,
                ModVersion = "0.5.0",
                WorldUid = _worldUid,
                // The slot the scan started at, not the time it finished.
                CapturedAtUtc = res.ScheduledAt,
            }, res.Portals, out rep);
            // A message failing the contract is not spooled and the status shows "invalid".
            var sealedMessage = Enricher.Seal(built, PluginConfig.ServerId.Value);
            if (!sealedMessage.Ok)
            {
                Log.Error(string.Format("portal scan {0}: portals message NOT sent, it fails the contract: {1}",
                    _portalScans, Clip(sealedMessage.Reason, 400)));
                _portalStatus = "invalid";
                return;
            }
            var outcome = _spool.Put(sealedMessage.Kind, sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes, sealedMessage.BlobRefs, DateTime.UtcNow);
            _portalStatus = "last " + sealedMessage.CapturedAt + " (" + rep.Portals + " portals)";
            // Duplicates are counted in two places, by the scanner and by the builder, and the log
            // shows their sum.
            Log.Info(string.Format("portal scan {0}: {1} portals ({2} tagged), {3} duplicates removed, {4} tags clipped to {5}, ",
                _portalScans, rep.Portals, rep.Tagged, res.Duplicates + rep.Duplicates, rep.TagsClipped, MapPins.LabelMax)
                + string.Format("{0} without a usable prefab, {1} omitted; {2} ms over {3} ticks (busiest {4} ms); ",
                    rep.Invalid, rep.Omitted, ChestScanner.Ms(res.Ms), res.Ticks, ChestScanner.Ms(res.BusiestTickMs))
                + string.Format("{0} capturedAt={1} {2} bytes → {3}",
                    sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes.Length, outcome));
            // Portals beyond the contract's maximum are dropped by the builder and reported here.
            if (rep.Omitted > 0)
            {
                Log.Warn(string.Format("portal scan {0}: {1} portal(s) above the contract's {2} dropped",
                    _portalScans, rep.Omitted, Caps.PortalsMax));
            }
        }

        private static void TickRecipes(DateTime now)
        {
            // While an export runs, each tick only advances it and never starts another.
            if (_recipes != null && _recipes.Running)
            {
                RecipesExport.Result res = null;
                try
                {
                    res = _recipes.Tick();
                }
                catch (Exception e)
                {
                    Log.Error("recipes export aborted; it is tried again after the next start", e);
                    // _recipesAt is still MaxValue from the start, so this export is not
                    // rescheduled here; a later Start or a new atlas starts it again.
                    _recipes = null;
                    _recipesStatus = "aborted";
                    return;
                }
                if (res != null)
                {
                    FinishRecipes(res);
                    _recipes = null;
                }
                return;
            }
            // Before the due time nothing happens; MaxValue means no export is scheduled.
            if (now < _recipesAt)
            {
                return;
            }
            // The definition catalogue (ObjectDB) must be loaded.
            if (ObjectDB.instance == null || ZNetScene.instance == null || ObjectDB.instance.m_recipes == null)
            {
                // The object database or scene is not ready yet; check again in 30 seconds.
                _recipesAt = now.AddSeconds(30);
                return;
            }
            // Clearing the due time makes this a single attempt; the force flag is consumed with
            // it.
            _recipesAt = DateTime.MaxValue;
            var force = _recipesForce;
            _recipesForce = false;
            // Already sent for this game and mod set: nothing changes while
            // both stay the same, so the dump would be wasted work and
            // traffic.
            if (!force && _spool.HasRecipesExport(_gameVersion, ServerModSet()))
            {
                _recipesStatus = "sent";
                Log.Info("recipes export: already sent for game " + _gameVersion + " and this server's mod set (" +
                         ServerModSet().Substring(0, 12) + "…)");
                return;
            }
            // The export runs over several ticks and is advanced by the branch at the top of this
            // method.
            _recipes = new RecipesExport();
            _recipes.Begin(now, _gameVersion);
            _recipesStatus = "exporting";
        }

        private static void FinishRecipes(RecipesExport.Result res)
        {
            RecipesMessage normalised;
            RecipesReport rep;
            // Normalising trims and fixes the raw dump to fit the contract and fills the report
            // used in the logs.
            normalised = RecipesBuilder.Normalise(res.Message, out rep);
            // Piece icons come from the atlas an admin client packed
            // (the PieceIcons feature); nothing waits for them, the export
            // goes out with whatever covers.
            string iconsNote;
            PieceIconMap icons = _pieceIcons;
            // The map is only used when it was made for the running game version and its atlas
            // blob is still in the spool; otherwise the export goes out without icons.
            if (icons == null || icons.GameVersion != _gameVersion)
            {
                iconsNote = "none (no admin client with the piece atlas yet)";
            }
            else if (!_spool.HasBlob(icons.Atlas.Sha256))
            {
                iconsNote = "none (the atlas blob is gone; the next admin client is asked again)";
            }
            else
            {
                int total;
                // Apply returns how many pieces got an icon and gives the total of pieces it
                // considered.
                int applied = PieceIconMap.Apply(normalised, icons, out total);
                iconsNote = string.Format("{0} of {1} (atlas {2}…)", applied, total, icons.Sha12);
            }
            // Icons are applied before sealing, so the contract check covers them.
            var sealedMessage = Enricher.Seal(normalised, PluginConfig.ServerId.Value);
            if (!sealedMessage.Ok)
            {
                Log.Error("recipes export NOT sent, it fails the contract: " + Clip(sealedMessage.Reason, 400));
                _recipesStatus = "invalid";
                return;
            }
            var outcome = _spool.Put(sealedMessage.Kind, sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes,
                sealedMessage.BlobRefs, DateTime.UtcNow);
            // Recorded only when the message will reach CalreVik; a full
            // spool is tried again at the next start.
            if (outcome != PutOutcome.SpoolFull)
            {
                _spool.MarkRecipesExport(_gameVersion, ServerModSet(), sealedMessage.CapturedAt);
            }
            // The status reads "sent" for any spool outcome that got this far, including a full
            // spool.
            _recipesStatus = "sent";
            Log.Info(string.Format("recipes export: {0} recipes, {1} pieces, {2} stations, {3} processors, {4} processes, {5} entries, ",
                rep.Recipes, rep.Pieces, rep.Stations, rep.Processors, rep.Processes, rep.Entries)
                + string.Format("custom formula: {0}, ids renamed: {1}, icons: {2}; {3} ms over {4} ticks (busiest {5} ms); ",
                    rep.CustomFormula, rep.RenamedIds, iconsNote, ChestScanner.Ms(res.Ms), res.Ticks, ChestScanner.Ms(res.BusiestTickMs))
                + string.Format("{0} capturedAt={1} {2} bytes → {3}",
                    sealedMessage.Key, sealedMessage.CapturedAt, sealedMessage.Bytes.Length, outcome));
            // The report counts what normalising removed to fit the contract.
            if (rep.Dropped)
            {
                Log.Warn(string.Format("recipes export: dropped to fit the contract: {0} recipes, {1} pieces, {2} stations, {3} processors (no usable conversion), {4} processes, {5} requirements",
                    rep.DroppedRecipes, rep.DroppedPieces, rep.DroppedStations, rep.DroppedProcessors, rep.DroppedProcesses, rep.DroppedResources));
            }
            if (rep.DanglingStations > 0 || rep.SplitProcesses > 0 || rep.MergedResources > 0)
            {
                Log.Debug(string.Format("recipes export: {0} unknown station reference(s) cleared, {1} obliterator conversion(s) split into groups of {2}, {3} duplicate requirement(s) summed",
                    rep.DanglingStations, rep.SplitProcesses, Caps.ProcessInputsMax, rep.MergedResources));
            }
        }

        /// <summary>The mod set this server's export is stamped with: its own set (admins judge "changed" against their sets).</summary>
        private static string ServerModSet()
        {
            // Computed on first use and cached until the next Start clears it.
            return _serverModSet ?? (_serverModSet = ClientHalf.ModSetHash());
        }

        private static bool HavePieceIcons()
        {
            // All four must hold: a map is loaded, it matches the running game version, it was
            // stamped with this server's mod set, and its atlas blob is still in the spool.
            return _pieceIcons != null && _pieceIcons.GameVersion == _gameVersion && _pieceIcons.ServerModSet == ServerModSet() &&
                   _spool.HasBlob(_pieceIcons.Atlas.Sha256);
        }

        /// <summary>From the hello: an admin client declared PieceIcons and the server still needs the atlas.</summary>
        private static void MaybeRequestPieceIcons(long sender, PeerFacts facts, string gameVersion, JArray features)
        {
            // Icons only feed the recipes export, so they are not asked for where that export
            // cannot run.
            if (!_dedicated || !PluginConfig.RecipesEnabled.Value || features == null)
            {
                return;
            }
            bool offered = false;
            // Only string entries equal to "pieceIcons" count; other tokens in the feature list
            // are ignored.
            foreach (var t in features)
            {
                var v = t as JValue;
                if (v != null && v.Type == JTokenType.String && (string)v == "pieceIcons")
                {
                    offered = true;
                }
            }
            // The peer is asked only if it offers icons, runs the same game version, may export,
            // and the server still lacks a usable atlas.
            if (!offered || gameVersion != _gameVersion || !MayExport(facts) || HavePieceIcons())
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Any unexpired lease blocks the request, whichever peer holds it.
            if (_iconsLeasePeer != null && now < _iconsLeaseUntil)
            {
                return; // someone is already asked
            }
            // The lease lasts 10 minutes; OnPieceIcons clears it once a map is stored.
            _iconsLeasePeer = sender.ToString();
            _iconsLeaseUntil = now.AddMinutes(10);
            Log.Info(string.Format("peer {0}: asking for the piece icon atlas (game {1})", sender, gameVersion));
            LinkChannel.SendControl(sender, "needPieceIcons", "game=" + gameVersion);
        }

        private static bool MayExport(PeerFacts facts)
        {
            // "nobody" allows no one, "admins" allows admins only, and any other value allows
            // every peer.
            string mode = PluginConfig.ItemsExportBy.Value;
            if (mode == "nobody")
            {
                return false;
            }
            return mode != "admins" || facts.IsAdmin;
        }

        private static void OnPieceIcons(long sender, PeerFacts facts, byte[] gz)
        {
            // Icons arriving where no recipes export runs are dropped with only a debug line.
            if (!_dedicated || !PluginConfig.RecipesEnabled.Value)
            {
                Log.Debug(string.Format("peer {0}: piece icons dropped (no recipes export here)", sender));
                return;
            }
            if (!MayExport(facts))
            {
                Log.Warn(string.Format("peer {0}: piece icons dropped, Server.ItemsExportBy does not allow this client", sender));
                return;
            }
            // The JSON is limited to 1 MiB after decompression.
            var json = Inflate(gz, 1024 * 1024);
            if (json == null)
            {
                Log.Warn(string.Format("peer {0}: piece icons gzip invalid or over {1} bytes; dropped", sender, 1024 * 1024));
                return;
            }
            PieceIconMap map;
            string why;
            // A parse failure is reported back to the peer, clipped to 120 characters.
            if (!PieceIconMap.TryParse(json, out map, out why))
            {
                Log.Warn(string.Format("peer {0}: piece icons rejected: {1}", sender, why));
                LinkChannel.SendControl(sender, "reject", "pieceIcons: " + Clip(why, 120));
                return;
            }
            if (map.GameVersion != _gameVersion)
            {
                Log.Warn(string.Format("peer {0}: piece icons for game {1} != server {2}; dropped", sender, map.GameVersion, _gameVersion));
                return;
            }
            // The atlas must already be in the spool as a blob; a map pointing at a missing blob
            // is rejected.
            if (!_spool.HasBlob(map.Atlas.Sha256))
            {
                Log.Warn(string.Format("peer {0}: piece icons reference atlas {1}… which never arrived; dropped", sender, map.Sha12));
                LinkChannel.SendControl(sender, "reject", "pieceIcons: atlas blob missing");
                return;
            }
            // The map is stamped with this server's mod set, which HavePieceIcons later compares.
            map.ServerModSet = ServerModSet();
            _spool.SavePieceIcons(map);
            _pieceIcons = map;
            _iconsLeasePeer = null;
            Log.Info(string.Format("peer {0}: piece icon atlas stored: {1} icons ({2} rejected), atlas {3}… {4}x{5}; the recipes export is sent again with icons",
                sender, map.Icons.Count, map.Rejected, map.Sha12, map.Atlas.Width, map.Atlas.Height));
            LinkChannel.SendControl(sender, "ack", string.Format("pieceIcons {0}", map.Icons.Count));
            // If an export is running it reads _pieceIcons when it finishes and picks up the new
            // map; otherwise an immediate forced export is scheduled.
            if (_recipes == null || !_recipes.Running)
            {
                _recipesForce = true;
                _recipesAt = DateTime.UtcNow;
            }
        }

        private static HashSet<string> CsvSet(string csv)
        {
            // Comparison is ordinal, so names are case-sensitive; " a, b,,a " yields the set {a,
            // b}, and null yields an empty set.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string part in (csv ?? "").Split(','))
            {
                var p = part.Trim();
                if (p.Length > 0)
                {
                    set.Add(p);
                }
            }
            return set;
        }

        private static string Csv(string csv)
        {
            var set = CsvSet(csv);
            // Used only for log lines; an empty list prints "none".
            return set.Count == 0 ? "none" : string.Join(",", set);
        }

        // =====================================================================
        // received payloads
        // =====================================================================

        private static void OnPayload(long sender, PayloadKind kind, byte[] payload)
        {
            // Payloads that arrive while the half is inactive are ignored silently.
            if (!_active)
            {
                return;
            }
            if (_worldIdle)
            {
                // In an idle world only a hello gets a reply, a reject naming the allowlist; every
                // other payload is dropped with a debug line.
                if (kind == PayloadKind.Hello)
                {
                    LinkChannel.SendControl(sender, "reject",
                        "hello: world '" + _worldName + "' is not linked to CalreVik (Server.WorldAllowlist)");
                }
                Log.Debug(string.Format("peer {0}: {1} {2}, link idle", sender, kind, kind == PayloadKind.Hello ? "declined" : "dropped"));
                return;
            }
            try
            {
                // A payload from the host's own routed id, on a machine running both halves, uses
                // the host's own facts instead of a connection lookup.
                bool ownRelay = sender == GameAccess.OwnRoutedId();
                var facts = ownRelay ? PeerIdentity.Self(sender) : PeerIdentity.Get(sender);
                // Facts are filled by the periodic peer refresh; a payload from a peer not seen
                // connected is dropped.
                if (facts == null)
                {
                    Log.Warn(string.Format("peer {0}: {1} dropped, peer unknown (never seen connected)", sender, kind));
                    return;
                }
                // Kinds without a case are ignored without a log line.
                switch (kind)
                {
                    case PayloadKind.Hello:
                        OnHello(sender, facts, payload);
                        break;
                    case PayloadKind.Blob:
                        OnBlob(sender, facts, payload);
                        break;
                    case PayloadKind.Character:
                    case PayloadKind.Map:
                    case PayloadKind.Items:
                        OnMessage(sender, facts, kind, payload);
                        break;
                    case PayloadKind.PieceIcons:
                        OnPieceIcons(sender, facts, payload);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from a handler, such as malformed JSON in a hello, ends here and
                // affects only that payload.
                Log.Error(string.Format("peer {0}: {1} handling failed", sender, kind), e);
            }
        }

        private static void OnHello(long sender, PeerFacts facts, byte[] payload)
        {
            // A payload that is not valid JSON throws here and is logged by OnPayload.
            var hello = JObject.Parse(MessageJson.Utf8NoBom.GetString(payload));
            string gameVersion = (string)hello["gameVersion"];
            string modSetHash = (string)hello["modSetHash"];
            string modVersion = (string)hello["modVersion"];
            // A missing or non-integer protocol becomes -1.
            int protocol = hello["protocol"] is JValue pr && pr.Type == JTokenType.Integer ? (int)pr : -1;
            // The hello is remembered before any check, so game version and mod set are known even
            // for peers that are rejected below.
            PeerIdentity.RememberHello(sender, gameVersion, modSetHash, modVersion);
            // The mod-set hash is shortened to at most 12 characters, and a null hash prints as
            // empty.
            Log.Info(string.Format("peer {0}: hello mod={1} protocol={2} game={3} modSet={4}… steam={5} admin={6}",
                sender, modVersion, protocol, gameVersion, modSetHash?.Substring(0, System.Math.Min(12, modSetHash.Length)),
                facts.SteamId ?? "none", facts.IsAdmin));
            // A protocol mismatch ends the hello: no items or icon request follows.
            if (protocol != LinkChannel.Protocol)
            {
                LinkChannel.SendControl(sender, "reject", string.Format("protocol {0} != server {1}: update the mod", protocol, LinkChannel.Protocol));
                return;
            }
            // When exact versions are required, any other client version is rejected; otherwise it
            // is only logged.
            if (PluginConfig.RequireExactModVersion.Value && modVersion != "0.5.0")
            {
                LinkChannel.SendControl(sender, "reject", "modVersion " + modVersion + " != server 0.5.0");
                return;
            }
            if (modVersion != "0.5.0")
            {
                Log.Info(string.Format("peer {0}: client mod {1} differs from server {2}; same protocol, accepted", sender, modVersion, "0.5.0"));
            }
            // Both requests use the values from this hello, not older remembered ones.
            MaybeRequestItems(sender, facts, gameVersion, modSetHash);
            MaybeRequestPieceIcons(sender, facts, gameVersion, hello["features"] as JArray);
        }

        /// <summary>From the hello: an admin client and nothing spooled for this game+mod set. One asker at a time; the lease expires.</summary>
        private static void MaybeRequestItems(long sender, PeerFacts facts, string gameVersion, string modSetHash)
        {
            // Without both values there is no game/mod-set pair to look up.
            if (string.IsNullOrEmpty(gameVersion) || string.IsNullOrEmpty(modSetHash))
            {
                return;
            }
            var now = DateTime.UtcNow;
            // The spool decides whether this game and mod set still need an export.
            if (!_spool.ShouldRequestItems(gameVersion, modSetHash, now))
            {
                return;
            }
            if (!MayExport(facts))
            {
                return;
            }
            // While another request's lease is unexpired no second peer is asked.
            if (_itemsLeasePeer != null && now < _itemsLeaseUntil)
            {
                return; // someone is already asked
            }
            // The lease lasts 10 minutes; an accepted items message clears it early, otherwise it
            // expires and a later hello may ask another peer.
            _itemsLeasePeer = sender.ToString();
            _itemsLeaseUntil = now.AddMinutes(10);
            Log.Info(string.Format("peer {0}: asking for the items export (game {1}, mod set {2}…)", sender, gameVersion, modSetHash.Substring(0, System.Math.Min(12, modSetHash.Length))));
            LinkChannel.SendControl(sender, "needItems", "game=" + gameVersion);
        }

        private static void OnBlob(long sender, PeerFacts facts, byte[] png)
        {
            int w, h;
            // A blob must parse as a PNG whose size can be read; the width and height are stored
            // with it.
            if (!Contract.Png.TryReadSize(png, out w, out h))
            {
                Log.Warn(string.Format("peer {0}: blob is not a PNG; dropped", sender));
                return;
            }
            // The same limit the uploader uses, so a blob accepted here is not too large to
            // upload.
            if (png.Length > PluginConfig.UploadMaxBlobBytes.Value)
            {
                Log.Warn(string.Format("peer {0}: blob {1} bytes > Upload.MaxBlobBytes; dropped", sender, png.Length));
                return;
            }
            // Blobs are keyed by SHA-256, so the same image sent twice is stored once.
            var blobRef = Contract.Png.MakeRef(png);
            if (_spool.HasBlob(blobRef.Sha256))
            {
                Log.Debug(string.Format("peer {0}: blob {1}… already spooled", sender, blobRef.Sha256.Substring(0, 12)));
                return;
            }
            _spool.PutBlob(blobRef.Sha256, png, w, h, DateTime.UtcNow);
            Log.Info(string.Format("peer {0}: blob {1}… {2}x{3} {4} bytes spooled", sender, blobRef.Sha256.Substring(0, 12), w, h, png.Length));
        }

        private static void OnMessage(long sender, PeerFacts facts, PayloadKind kind, byte[] gz)
        {
            // The enum name lowercased, for example "items" for Items, picks the body size cap and
            // labels logs, rejects and acks.
            string name = kind.ToString().ToLowerInvariant();
            int cap = Caps.BodyCapFor(name);
            var json = Inflate(gz, cap);
            if (json == null)
            {
                Log.Warn(string.Format("peer {0}: {1} gzip invalid or over {2} bytes; dropped", sender, name, cap));
                return;
            }
            JObject msg;
            try
            {
                // Valid JSON that is not an object becomes null here and is passed on to Enrich as
                // null.
                msg = MessageJson.Parse(json) as JObject;
            }
            catch (Exception e)
            {
                Log.Warn(string.Format("peer {0}: {1} is not JSON ({2}); dropped", sender, name, e.Message));
                return;
            }
            // An items export must carry the same game version as the peer's hello; a mismatch is
            // rejected.
            if (kind == PayloadKind.Items && facts.GameVersion != null && msg != null && (string)(msg["gameVersion"] as JValue) != facts.GameVersion)
            {
                Log.Warn(string.Format("peer {0}: items gameVersion differs from its hello's ({1}); dropped", sender, facts.GameVersion));
                LinkChannel.SendControl(sender, "reject", "items: gameVersion differs from hello");
                return;
            }
            // The socket's id and the player id come from the connection facts; the server mod
            // version is set only when exact versions are required.
            var ctx = new EnrichContext
            {
                ServerId = PluginConfig.ServerId.Value,
                SocketSteamId = facts.SteamId,
                TrustClientSteamId = PluginConfig.TrustClientSteamId.Value,
                ZdoPlayerId = facts.PlayerId,
                ServerModVersion = PluginConfig.RequireExactModVersion.Value ? "0.5.0" : null,
                NowUtc = DateTime.UtcNow,
                BaseMap = _baseMap?.Ref,
            };
            // Enrich checks the message against the contract and fills in the server-side fields;
            // a failure is reported to the peer clipped to 120 characters.
            var built = Enricher.Enrich(msg, ctx);
            if (!built.Ok)
            {
                Log.Warn(string.Format("peer {0}: {1} rejected: {2}", sender, name, built.Reason));
                LinkChannel.SendControl(sender, "reject", name + ": " + Clip(built.Reason, 120));
                return;
            }
            foreach (var n in built.Notes)
            {
                Log.Debug(string.Format("peer {0}: {1}", sender, n));
            }
            // The outcome decides the reply: any outcome other than a full spool is acked.
            var outcome = _spool.Put(built.Kind, built.Key, built.CapturedAt, built.Bytes, built.BlobRefs, DateTime.UtcNow);
            Log.Info(string.Format("peer {0}: {1} {2} capturedAt={3} {4} bytes → {5}{6}",
                sender, name, built.Key, built.CapturedAt, built.Bytes.Length, outcome,
                built.BlobRefs.Count > 0 ? string.Format(" refs={0}", built.BlobRefs.Count) : ""));
            if (outcome == PutOutcome.SpoolFull)
            {
                // No ack: the client asks again next session.
                return;
            }
            // Only an accepted items message marks the export as queued and releases the lease, so
            // that pair is not requested again.
            if (kind == PayloadKind.Items && facts.ModSetHash != null && facts.GameVersion != null)
            {
                _spool.MarkItemsExportQueued(facts.GameVersion, facts.ModSetHash, built.CapturedAt);
                _itemsLeasePeer = null;
            }
            // The ack names the payload kind and its capture time.
            LinkChannel.SendControl(sender, "ack", name + " " + built.CapturedAt);
        }

        /// <summary>gzip to UTF-8 JSON, or null when invalid or above the cap.</summary>
        private static byte[] Inflate(byte[] gz, int cap)
        {
            // Any exception, including a corrupt stream or null input, yields null.
            try
            {
                using (var input = new MemoryStream(gz))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    // Data is read in 64 KiB chunks, and reading stops before the output exceeds
                    // the cap. With a cap of 1 MiB, 16 full chunks (1,048,576 bytes) are allowed,
                    // and a 17th would reach 1,114,112 bytes and return null.
                    var buf = new byte[64 * 1024];
                    int n;
                    while ((n = gzip.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (output.Length + n > cap)
                        {
                            return null;
                        }
                        output.Write(buf, 0, n);
                    }
                    return output.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Clip(string s, int max)
        {
            // Null gives an empty string; longer text keeps max characters plus an ellipsis, so
            // "abcdef" clipped to 4 gives "abcd…".
            return s == null ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…");
        }

        // =====================================================================
        // dedicated-server scans: chest inventory, recipes export
        // =====================================================================

        /// <summary>The first chest scan follows the start by this much.</summary>
        private static readonly TimeSpan ChestFirstDelay = TimeSpan.FromMinutes(2);
        /// <summary>
        /// The time after which the unreadable-containers warning may be logged again; it is set
        /// one hour ahead each time the warning is logged.
        /// </summary>
        private static DateTime _unreadableWarnAt = DateTime.MinValue;
        /// <summary>
        /// Status strings are shown by Status; Start sets them back to "off" and the scans update
        /// them.
        /// </summary>
        private static string _chestStatus = "off";
        private static string _portalStatus = "off";
        /// <summary>
        /// MaxValue means no recipes export is due; StartServerKinds and OnPieceIcons set a real
        /// time.
        /// </summary>
        private static DateTime _recipesAt = DateTime.MaxValue;
        /// <summary>
        /// Expiry of the piece-icon request lease; MinValue means no lease.
        /// </summary>
        private static DateTime _iconsLeaseUntil = DateTime.MinValue;
        private static string _recipesStatus = "off";
    }
}
