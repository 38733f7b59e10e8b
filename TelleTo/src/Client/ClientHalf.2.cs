using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;
using TelleTo.Net;
using UnityEngine;

namespace TelleTo.Client {
    /// <summary>
    /// The client half of the mod (§6). Sends a hello once the player is in game. On profile
    /// save it captures and sends the character document and the map document, one transfer
    /// each and each throttled; at logout it flushes what is queued synchronously. Sends go
    /// over the game's routed RPC. Control messages from the server request an items export,
    /// reject a transfer, or decline this client.
    /// </summary>
    internal static class ClientHalf {
        public const string PendingServerId = "pending";

        static bool _active;
        static bool _helloSent;
        static string _lastMapHash;
        /// <summary>
        /// MinValue makes the first save always pass the throttle.
        /// </summary>
        static DateTime _lastCharacter = DateTime.MinValue;
        static DateTime _lastMap = DateTime.MinValue;

        /// <summary>Once, when the client half starts; registers for server commands.</summary>
        public static void Start() {
            _helloSent = false;
            _lastMapHash = null;
            // Handlers are hooked even when opted out, but OnControl returns at once while the
            // client is inactive.
            _active = !PluginConfig.OptOut.Value;

            // Removing before adding keeps a repeated Start from subscribing twice.
            LinkChannel.ControlReceived -= OnControl;
            LinkChannel.ControlReceived += OnControl;

            if (!_active) {
                Log.Info("client half OFF: Client.OptOut = true (nothing is sent from this game)");
                return;
            }
            Log.Info(string.Format("client half active (sendCharacter={0} sendMap={1} iconSize={2})",
                PluginConfig.SendCharacter.Value, PluginConfig.SendMap.Value, PluginConfig.IconSize.Value));
        }

        /// <summary>Goes inactive, stops listening for server commands and cancels an items export.</summary>
        public static void Stop() {
            _active = false;
            LinkChannel.ControlReceived -= OnControl;
            ItemsCapture.Cancel();
        }

        /// <summary>Sends the hello once the local player and the network exist.</summary>
        public static void Tick() {
            if (!_active || _helloSent) {
                return;
            }
            if (Player.m_localPlayer == null || ZNet.instance == null) {
                return;
            }
            SendHello();
        }

        static void SendHello() {
            // Set before sending, so a refused hello is never retried this session.
            _helloSent = true;
            JObject hello = new JObject {
                ["protocol"] = LinkChannel.Protocol,
                ["modVersion"] = "0.2.3",
                ["gameVersion"] = GameInfo.GameVersion(),
                ["modSetHash"] = ModSetHash(),
            };
            byte[] payload = MessageJson.Utf8NoBom.GetBytes(hello.ToString(Newtonsoft.Json.Formatting.None));
            LinkChannel.Send(PayloadKind.Hello, payload, "hello");
        }

        /// <summary>SHA-256 of the sorted list of plugin IDs + versions</summary>
        public static string ModSetHash() {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos) {
                lines.Add(kv.Key + "@" + kv.Value.Metadata.Version);
            }
            lines.Sort(StringComparer.Ordinal);
            return GameInfo.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        }

        /// <summary>
        /// Runs when the player profile is saved. Captures and sends at most one character
        /// document and at most one map document, each throttled; an unchanged map is not
        /// re-sent. At logout the queue is flushed.
        /// </summary>
        public static void OnProfileSaved(bool setLogoutPoint) {
            // opted out: no capture, no hash, no send of either document
            if (!_active) {
                return;
            }
            if (Player.m_localPlayer == null) {
                return;
            }
            Player p = Player.m_localPlayer;
            DateTime now = DateTime.UtcNow;
            try {
                if (PluginConfig.SendCharacter.Value
                        && (now - _lastCharacter).TotalSeconds >= PluginConfig.MinSecondsBetweenCharacter.Value) {
                    Stopwatch watch = Stopwatch.StartNew();
                    CharacterMessage doc = CharacterCapture.Capture(p);
                    string summary = string.Format("character (equipment={0} items={1} grid={2}x{3} skills={4} trophies={5} knownItems={6} knownRecipes={7}) captured in {8} ms",
                        doc.Equipment.Count, doc.Inventory.Items.Count, doc.Inventory.Grid.Width,
                        doc.Inventory.Grid.Height, doc.Skills.Count, doc.Trophies.Count,
                        doc.KnownItems.Count, doc.KnownRecipes.Count, watch.ElapsedMilliseconds);
                    if (Dispatch(doc, PayloadKind.Character, summary)) {
                        _lastCharacter = now;
                    }
                }
            }
            catch (Exception ex) {
                Log.Error("character capture failed", ex);
            }
            try {
                if (PluginConfig.SendMap.Value
                        && (now - _lastMap).TotalSeconds >= PluginConfig.MinSecondsBetweenMap.Value) {
                    Stopwatch watch = Stopwatch.StartNew();
                    MapCapture.Result map = MapCapture.Capture(p);
                    if (map != null) {
                        // The hash is stored only after a successful dispatch, so a refused map is
                        // not treated as unchanged.
                        if (map.ContentHash == _lastMapHash) {
                            Log.Debug("map unchanged since last send");
                        } else {
                            MapMessage doc = map.Message;
                            string summary = string.Format("map (size={0} pixel={1}m explored={2}ch shared={3} pins={4}) captured in {5} ms",
                                doc.Grid.TextureSize, doc.Grid.PixelSizeMetres, doc.Explored.Data.Length,
                                doc.SharedExplored == null ? "none" : doc.SharedExplored.Data.Length + "ch",
                                doc.Pins.Count, watch.ElapsedMilliseconds);
                            if (Dispatch(doc, PayloadKind.Map, summary)) {
                                _lastMap = now;
                                _lastMapHash = map.ContentHash;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Error("map capture failed", ex);
            }
            // At logout a running items export is cancelled and what is queued is pushed
            // before the connection closes.
            if (setLogoutPoint) {
                ItemsCapture.Cancel();
                LinkChannel.FlushForLogout();
            }
        }

        /// <summary>Validates, serializes, gzips and queues one document; false when it was refused.</summary>
        public static bool Dispatch(LinkMessage msg, PayloadKind kind, string summary) {
            List<ValidationIssue> issues = Validator.Validate(msg);
            if (issues.Count > 0) {
                Log.Error(string.Format("{0}: NOT sent, {1} contract issue(s): {2}",
                    summary, issues.Count,
                    string.Join("; ", issues.ConvertAll(i => i.ToString()).ToArray())));
                return false;
            }
            byte[] json = MessageJson.SerializeToBytes(msg);
            // The cap applies to the JSON before gzip, which is stricter than the wire cap on the
            // gzipped bytes.
            int cap = Caps.BodyCapFor(msg.Kind);
            if (json.Length > cap) {
                Log.Error(string.Format("{0}: NOT sent, {1} bytes over the §7 cap {2}", summary, json.Length, cap));
                return false;
            }
            byte[] gz = LinkChannel.Gzip(json);
            Log.Info(string.Format("{0}; {1} bytes JSON, {2} bytes gzip", summary, json.Length, gz.Length));
            int id = LinkChannel.Send(kind, gz, msg.Kind);
            // Ids start at 1, so a refusal of -1 is the only value that fails.
            return id > 0;
        }

        /// <summary>Control messages from the server: items requests, rejections and acks.</summary>
        static void OnControl(string op, string arg) {
            if (!_active) {
                return;
            }
            switch (op) {
                case "needItems":
                    Log.Info("server asked for an items export (" + arg + ")");
                    ItemsCapture.Start(arg);
                    break;
                case "reject":
                    if (arg != null && arg.StartsWith("hello: ", StringComparison.Ordinal)) {
                        // the server declined this client: stop sending for this session
                        _active = false;
                        ItemsCapture.Cancel();
                        // Substring(7) drops the "hello: " prefix.
                        Log.Warn("server declined this client; nothing is sent this session: " + arg.Substring(7));
                        break;
                    }
                    Log.Warn("server rejected a transfer: " + arg);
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
