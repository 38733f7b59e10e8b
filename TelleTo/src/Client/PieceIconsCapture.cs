/*
 * Builds a single atlas of piece and crafting station icons and sends it with a map from prefab
 * name to icon rectangle. Start launches Run as a coroutine on the plugin and refuses a second run
 * while one is active, and Cancel stops it. Run gathers sprites, lays them out with AtlasBuilder
 * and encodes the PNG on a background thread while yielding frames. When the PNG is over the
 * upload cap, Run retries at a smaller icon size. It sends the PNG as a Blob payload, then the
 * gzipped icon map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TelleTo.Contract;
using TelleTo.Core;
using TelleTo.Net;
using UnityEngine;

namespace TelleTo.Client
{
    internal static class PieceIconsCapture
    {
        /// <summary>
        /// Non-null only while Run is active, and each exit path of Run sets it back to null so
        /// Start can run again.
        /// </summary>
        private static Coroutine _running;

        private const int PerRow = 32;

        public static bool IsRunning => _running != null;

        public static void Start(string reason)
        {
            if (_running != null) { Log.Warn("piece icon export already running"); return; }
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            { Log.Warn("ObjectDB not ready; piece icon export skipped"); return; }
            _running = Plugin.Instance.StartCoroutine(Run(PluginConfig.IconSize.Value, reason));
        }

        public static void Cancel()
        {
            // The plugin is checked before stopping the coroutine, and the handle is cleared
            // either way.
            if (_running != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_running);
            _running = null;
        }

        private sealed class Entry
        {
            public string Prefab;
            public Sprite Sprite;
            public ItemIcon Icon;
        }

        private static IEnumerator Run(int iconSize, string reason)
        {
            var sw = Stopwatch.StartNew();
            var entries = new List<Entry>();
            try
            {
                foreach (var kv in RecipeSources.Icons())
                {
                    entries.Add(new Entry { Prefab = kv.Key, Sprite = kv.Value });
                    // At most PieceIconMap.MaxIcons icons go into one atlas.
                    if (entries.Count >= PieceIconMap.MaxIcons)
                    { Log.Warn($"piece icons: more than {PieceIconMap.MaxIcons}; the rest are left out"); break; }
                }
            }
            catch (Exception e) { Log.Error("piece icon export: reading pieces and stations failed", e); _running = null; yield break; }
            Log.Info($"piece icon export: {entries.Count} piece and station icon(s), reason {reason}");
            if (entries.Count == 0) { _running = null; yield break; }

            byte[] png = null;
            BinaryRef atlasRef = null;
            var size = iconSize;
            while (size >= 16)
            {
                int width, height, withIcons;
                var rgba = AtlasBuilder.Build(entries, size, PerRow,
                    out width, out height, out withIcons,
                    e => e.Sprite, (e, icon) => e.Icon = icon);
                yield return null;
                // If no entry received an icon there is nothing to encode, and the loop ends with
                // png still null.
                if (withIcons == 0) break;
                byte[] encoded = null;
                Exception err = null;
                // The coroutine polls IsAlive once per frame, and encoded and err are read only
                // after the thread has finished.
                var t = new Thread(delegate ()
                {
                    try { encoded = Png.EncodeRgba(rgba, width, height); }
                    catch (Exception e) { err = e; }
                })
                { IsBackground = true, Name = "RLVL-piece-atlas-png" };
                t.Start();
                while (t.IsAlive) yield return null;
                if (err != null) { Log.Error("piece atlas PNG encode failed", err); break; }
                // The effective limit is the smaller of the contract maximum and the configured
                // upload limit.
                var cap = Math.Min(Caps.BinaryMaxBytes, PluginConfig.UploadMaxBlobBytes.Value);
                if (encoded.Length <= cap) { png = encoded; atlasRef = Png.MakeRef(png); break; }
                Log.Warn($"piece atlas at {size} px is {encoded.Length} bytes (> Upload.MaxBlobBytes {cap}); retrying smaller");
                // Rectangles from the rejected pass are cleared so that entries left out of a
                // smaller pass do not keep stale positions.
                foreach (var e in entries) e.Icon = null;
                // The size steps down 64 or more → 48, 48 to 63 → 32, 32 to 47 → 16, and below 32
                // → 0, which ends the loop; for example 128 → 48 → 32 → 16 → 0.
                size = size >= 64 ? 48 : size >= 48 ? 32 : size >= 32 ? 16 : 0;
            }
            if (png == null) { Log.Warn("piece icon export: no atlas could be built; nothing sent"); _running = null; yield break; }

            var map = new PieceIconMap { GameVersion = GameInfo.GameVersion(), Atlas = atlasRef };
            // Only entries that were placed become [x, y, w, h] arrays keyed by prefab name.
            foreach (var e in entries)
                if (e.Icon != null && e.Icon.X != null) map.Icons[e.Prefab] = new[] { e.Icon.X.Value, e.Icon.Y.Value, e.Icon.W.Value, e.Icon.H.Value };

            var gz = LinkChannel.Gzip(MessageJson.Utf8NoBom.GetBytes(map.ToJson()));
            // The map's size is checked before anything is sent, so the atlas never goes out
            // without its map.
            if (gz.Length > LinkChannel.MaxPayloadBytes(PayloadKind.PieceIcons))
            { Log.Error($"piece icon map is {gz.Length} bytes gzip (> {LinkChannel.MaxPayloadBytes(PayloadKind.PieceIcons)}); nothing sent"); _running = null; yield break; }
            LinkChannel.Send(PayloadKind.Blob, png,
                $"piece atlas {atlasRef.Width}x{atlasRef.Height} sha256={atlasRef.Sha256.Substring(0, 12)}…");
            LinkChannel.Send(PayloadKind.PieceIcons, gz,
                $"piece icons (count={map.Icons.Count} atlas={png.Length} bytes at {size} px) exported in {sw.ElapsedMilliseconds} ms");
            _running = null;
        }
    }
}
