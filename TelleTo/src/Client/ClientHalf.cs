using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;
using TelleTo.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TelleTo.Client
{
    // The plugin side: everything the client half initiates. It only reads
    // in-memory state and hands the relay a hello plus the captured messages.
    internal static class ClientHalf
    {
        /// <summary>
        /// Filled into the items export's ServerId in place of a real server id.
        /// </summary>
        public const string PendingServerId = "pending";

        // Capability tokens a hello advertises.
        public static readonly string[] Features = { "pieceIcons" };

        /// <summary>
        /// MinValue makes the first save of a session always pass the throttle, since now minus
        /// MinValue is far larger than any configured interval.
        /// </summary>
        private static DateTime _lastCharacter = DateTime.MinValue;
        private static DateTime _lastMap = DateTime.MinValue;
        private static bool _active;
        private static bool _helloSent;
        /// <summary>
        /// Cleared on Start, so the first map of a new session is sent even if its content matches
        /// the last one sent.
        /// </summary>
        private static string _lastMapHash;

        public static void Start()
        {
            _helloSent = false;
            _lastMapHash = null;
            // OptOut is read only here, so a change takes effect at the next Start.
            _active = !PluginConfig.OptOut.Value;
            // Removing before adding leaves exactly one handler however often Start runs; removing
            // an absent handler does nothing.
            LinkChannel.ControlReceived -= OnControl;
            LinkChannel.ControlReceived += OnControl;
            if (!_active)
            {
                Log.Info("client half OFF: Client.OptOut = true (nothing is sent from this game)");
                return;
            }
            Log.Info(string.Format("client half active (sendCharacter={0} sendMap={1} iconSize={2})",
                PluginConfig.SendCharacter.Value, PluginConfig.SendMap.Value, PluginConfig.IconSize.Value));
        }

        public static void Stop()
        {
            _active = false;
            LinkChannel.ControlReceived -= OnControl;
            ItemsCapture.Cancel();
            PieceIconsCapture.Cancel();
        }

        // Waits for the first frame with a player and a ZNet to send the hello,
        // and only sends once per session.
        public static void Tick()
        {
            if (!_active || _helloSent) return;
            if (Player.m_localPlayer == null || ZNet.instance == null) return;
            SendHello();
        }

        // The hello: version handshake data the relay needs before it stores
        // anything at all.
        private static void SendHello()
        {
            // Set before sending, so a failed send is not retried every frame: one hello attempt
            // per session.
            _helloSent = true;
            var obj = new JObject
            {
                ["protocol"] = LinkChannel.Protocol,
                ["modVersion"] = "0.5.0",
                ["gameVersion"] = GameInfo.GameVersion(),
                ["modSetHash"] = ModSetHash(),
                ["features"] = new JArray(Features),
            };
            // The hello goes out as plain UTF-8 JSON, without the gzip step that Dispatch applies.
            LinkChannel.Send(PayloadKind.Hello, MessageJson.Utf8NoBom.GetBytes(obj.ToString(Newtonsoft.Json.Formatting.None)), "hello");
        }

        // sha256 over the sorted "guid@version" lines of every loaded plugin.
        // Plugin GUIDs only, never assembly paths.
        public static string ModSetHash()
        {
            var lines = new List<string>();
            foreach (var kv in Chainloader.PluginInfos)
                lines.Add(kv.Key + "@" + kv.Value.Metadata.Version);
            // Ordinal sort makes the hash independent of plugin load order and of culture
            // settings.
            lines.Sort(StringComparer.Ordinal);
            return GameInfo.Sha256Hex(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        }

        // From the save intercept. Runs on the game's main thread; everything here
        // must stay cheap and must never let an exception into the game's own save.
        public static void OnProfileSaved(bool setLogoutPoint)
        {
            if (!_active) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // One timestamp serves both throttles and the stored send times.
            DateTime now = DateTime.UtcNow;

            // Separate try blocks, so a failing character capture still lets the map and the
            // logout steps run.
            try
            {
                // With MinSecondsBetweenCharacter at 60, a save 30 s after the last accepted send
                // is skipped. A failed dispatch leaves _lastCharacter unchanged, so the next save
                // tries again.
                if (PluginConfig.SendCharacter.Value && (now - _lastCharacter).TotalSeconds >= PluginConfig.MinSecondsBetweenCharacter.Value)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    CharacterMessage msg = CharacterCapture.Capture(player);
                    string deaths = msg.Deaths == null ? "0" : msg.Deaths.Count.ToString();
                    string count = msg.DeathCount.HasValue ? msg.DeathCount.Value.ToString() : "none";
                    string summary = string.Format("character (equipment={0} items={1} grid={2}x{3} skills={4} trophies={5} knownItems={6} knownRecipes={7} deaths={8} deathCount={9}) captured in {10} ms",
                        msg.Equipment.Count, msg.Inventory.Items.Count, msg.Inventory.Grid.Width, msg.Inventory.Grid.Height, msg.Skills.Count, msg.Trophies.Count, msg.KnownItems.Count, msg.KnownRecipes.Count, deaths, count, sw.ElapsedMilliseconds);
                    if (Dispatch(msg, PayloadKind.Character, summary)) _lastCharacter = now;
                }
            }
            catch (Exception e)
            {
                Log.Error("character capture failed", e);
            }

            try
            {
                if (PluginConfig.SendMap.Value && (now - _lastMap).TotalSeconds >= PluginConfig.MinSecondsBetweenMap.Value)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    MapCapture.Result result = MapCapture.Capture(player);
                    if (result != null)
                    {
                        // An unchanged map is skipped without touching _lastMap, so the throttle
                        // does not hold back the next changed map.
                        if (result.ContentHash == _lastMapHash)
                            Log.Debug("map unchanged since last send");
                        else
                        {
                            MapMessage msg = result.Message;
                            string shared = msg.SharedExplored == null ? "none" : msg.SharedExplored.Data.Length + "ch";
                            string summary = string.Format("map (size={0} pixel={1}m explored={2}ch shared={3} pins={4}) captured in {5} ms",
                                msg.Grid.TextureSize, msg.Grid.PixelSizeMetres, msg.Explored.Data.Length, shared, msg.Pins.Count, sw.ElapsedMilliseconds);
                            if (Dispatch(msg, PayloadKind.Map, summary))
                            {
                                // Time and hash move together and only on acceptance, so a
                                // rejected map is compared and sent again later.
                                _lastMap = now;
                                _lastMapHash = result.ContentHash;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("map capture failed", e);
            }

            // The save that ends the session also closes the session's transfers.
            if (setLogoutPoint)
            {
                // Kept after both captures, so the flush follows this save's own messages.
                ItemsCapture.Cancel();
                PieceIconsCapture.Cancel();
                LinkChannel.FlushForLogout();
            }
        }

        // Validate, size-check (the body cap) and hand one message to the channel.
        // Returns true only once the envelope has been accepted by the relay.
        public static bool Dispatch(LinkMessage msg, PayloadKind kind, string summary)
        {
            // An invalid message is never serialized or sent.
            List<ValidationIssue> issues = Validator.Validate(msg);
            if (issues.Count > 0)
            {
                Log.Error(string.Format("{0}: NOT sent, {1} contract issue(s): {2}", summary, issues.Count, string.Join("; ", issues.ConvertAll(i => i.ToString()).ToArray())));
                return false;
            }
            byte[] json = MessageJson.SerializeToBytes(msg);
            // The cap applies to the uncompressed JSON, not to the gzip size.
            int cap = Caps.BodyCapFor(msg.Kind);
            if (json.Length > cap)
            {
                Log.Error(string.Format("{0}: NOT sent, {1} bytes over the §7 cap {2}", summary, json.Length, cap));
                return false;
            }
            byte[] gzip = LinkChannel.Gzip(json);
            Log.Info(string.Format("{0}; {1} bytes JSON, {2} bytes gzip", summary, json.Length, gzip.Length));
            return LinkChannel.Send(kind, gzip, msg.Kind) > 0;
        }

        // CONTROL from the server: an export request, a rejection or an ack.
        private static void OnControl(string op, string arg)
        {
            // After Stop or a declined hello, every control op is ignored until the next Start.
            if (!_active) return;
            switch (op)
            {
                case "needItems":
                    Log.Info("server asked for an items export (" + arg + ")");
                    ItemsCapture.Start(arg);
                    break;
                case "needPieceIcons":
                    Log.Info("server asked for the piece icon atlas (" + arg + ")");
                    PieceIconsCapture.Start(arg);
                    break;
                case "reject":
                    // The "hello: " prefix marks a rejection of the hello itself. Substring(7)
                    // drops exactly that prefix.
                    if (arg != null && arg.StartsWith("hello: ", StringComparison.Ordinal))
                    {
                        // The hello itself was declined: stop sending for this
                        // session instead of hammering the relay with rejected data.
                        _active = false;
                        // Clearing _active also silences OnProfileSaved and Tick for the rest of
                        // the session.
                        ItemsCapture.Cancel();
                        PieceIconsCapture.Cancel();
                        Log.Warn("server declined this client; nothing is sent this session: " + arg.Substring(7));
                    }
                    else Log.Warn("server rejected a transfer: " + arg);
                    break;
                case "ack":
                    Log.Debug("server ack: " + arg);
                    break;
                default:
                    Log.Debug("unknown control op " + op);
                    break;
            }
        }
    }
}
