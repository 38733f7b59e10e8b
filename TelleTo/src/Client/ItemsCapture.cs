/*
 * Builds the items export when the server asks for one. It walks ObjectDB's item prefabs into
 * deduplicated definitions sorted by prefab, packs each first icon sprite into one atlas,
 * PNG-encodes it on a background thread, then sends the blob followed by the items message. Start
 * launches Run as a coroutine on the plugin instance, and _running keeps a second one from
 * starting. Cancel stops the coroutine, and Run clears _running itself when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TelleTo.Contract;
using TelleTo.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TelleTo.Client
{
    // Items export: ObjectDB.m_items names + the icon atlas.
    // At most one export (sprite readback + PNG encode) runs at a time; requests
    // while one is running are dropped, never queued. Runs only on an explicit
    // `needItems` — the client never pushes one unprompted.
    internal static class ItemsCapture
    {
        /// <summary>
        /// Cells per atlas row; with 64 px icons the atlas is 2048 px wide.
        /// </summary>
        private const int PerRow = 32;

        private static Coroutine _running;
        public static bool IsRunning { get { return _running != null; } }

        public static void Start(string reason)
        {
            if (_running != null)
            {
                Log.Warn("items export already running");
                return;
            }
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                Log.Warn("ObjectDB not ready; items export skipped");
                return;
            }
            _running = Plugin.Instance.StartCoroutine(Run(PluginConfig.IconSize.Value, reason));
        }

        public static void Cancel()
        {
            // _running is cleared even when the plugin instance is gone, so a later Start can run.
            if (_running != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_running);
            _running = null;
        }

        private static IEnumerator Run(int iconSize, string reason)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var entries = new List<Entry>();

            // The selected language goes through Identifier (at most 32 chars, other characters
            // turned into '_'). Null, an exception or a one-char result all fall back to
            // "English".
            string locale = "English";
            try { locale = GameInfo.Identifier(Localization.instance?.GetSelectedLanguage(), 32) ?? "English"; } catch { }
            if (locale.Length < 2) locale = "English";

            var seen = new HashSet<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                string prefab = GameInfo.Prefab(go.name);
                // Deduplication uses the cleaned name. Prefabs that differ only in replaced
                // characters, such as "a b" and "a_b", keep only the first one seen.
                if (prefab == null || !seen.Add(prefab)) continue;

                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                string name = null;
                try { name = GameInfo.StripRichText(Localization.instance?.Localize(s.m_name)); }
                catch { }
                // An unresolved or missing name falls back to the prefab.
                if (string.IsNullOrEmpty(name) || name.StartsWith("[", StringComparison.Ordinal)) name = prefab;

                // Icon stays null here; AtlasBuilder's assign callback sets it only for entries
                // whose sprite was drawn into a cell.
                entries.Add(new Entry
                {
                    Def = new ItemDefinition
                    {
                        Prefab = prefab,
                        Name = GameInfo.Clip(name, 96),
                        Category = GameInfo.Identifier(s.m_itemType.ToString(), 48) ?? "Misc",
                        MaxStack = GameInfo.Clamp(s.m_maxStackSize, 1, 100000),
                        MaxQuality = GameInfo.Clamp(s.m_maxQuality, 1, 10),
                        Variants = GameInfo.Clamp(s.m_variants, 0, 64),
                        Icon = null,
                    },
                    Sprite = s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null,
                });
                // Hard limit of Caps.ItemExportMax entries; the rest of ObjectDB is ignored.
                if (entries.Count >= Caps.ItemExportMax)
                {
                    // The check follows the add, so exactly ItemExportMax entries are kept.
                    Log.Warn(string.Format("items: ObjectDB has more than {0} items; the rest are dropped", Caps.ItemExportMax));
                    break;
                }
            }
            // Sorting before the atlas build fixes each item's cell by ordinal prefab order: index
            // i lands in column i % 32, row i / 32.
            entries.Sort((a, b) => string.CompareOrdinal(a.Def.Prefab, b.Def.Prefab));

            Log.Info(string.Format("items export: {0} item(s) from ObjectDB, locale {1}, reason {2}", entries.Count, locale, reason));
            // Nothing is sent for an empty list, and _running must be cleared here because yield
            // break skips the end.
            if (entries.Count == 0) { _running = null; yield break; }

            // Readback is cheap, PNG encoding is not, so it runs on a thread while
            // the game stays interactive. Unity touches stay on this coroutine's
            // steps; the thread only sees byte buffers.
            int size = iconSize;
            byte[] png = null;
            BinaryRef atlasRef = null;
            // Each pass rebuilds the whole atlas at the current size. A configured 128 tries 128,
            // then 48, 32 and 16; below 16 no atlas is built and png stays null.
            while (size >= 16)
            {
                int width, height, withIcons;
                byte[] rgba = AtlasBuilder.Build(entries, size, PerRow, out width, out height, out withIcons,
                    e => e.Sprite,
                    delegate (Entry e, ItemIcon icon) { e.Def.Icon = icon; });
                yield return null;

                // No sprite could be read back, so there is no atlas and no point retrying
                // smaller.
                if (withIcons == 0) { png = null; break; }

                byte[] encoded = null;
                Exception error = null;
                // encoded and error are written by the thread and read only after IsAlive turns
                // false, which is polled once per frame.
                var encoder = new Thread(() => { try { encoded = Png.EncodeRgba(rgba, width, height); } catch (Exception e) { error = e; } });
                encoder.IsBackground = true;
                encoder.Name = "RLVL-atlas-png";
                encoder.Start();
                while (encoder.IsAlive) yield return null;
                // An encode failure ends the loop with png null; the items are still sent, without
                // icons.
                if (error != null) { Log.Error("atlas PNG encode failed", error); break; }

                // The atlas goes up whole or not at all, so one over the blob
                // ceiling is retried at a smaller icon size.
                int max = Math.Min(Caps.BinaryMaxBytes, PluginConfig.UploadMaxBlobBytes.Value);
                // The limit is the smaller of the contract's blob cap and the configured upload
                // limit.
                if (encoded.Length <= max) { png = encoded; atlasRef = Png.MakeRef(png); break; }

                Log.Warn(string.Format("atlas at {0} px is {1} bytes (> Upload.MaxBlobBytes {2}); retrying smaller", size, encoded.Length, max));
                size = size >= 64 ? 48 : size >= 48 ? 32 : size >= 32 ? 16 : 0;
            }
            // Without a PNG, the icon refs AtlasBuilder assigned are cleared so no item points
            // into an atlas that is never sent.
            if (png == null)
                foreach (Entry e in entries) e.Def.Icon = null;

            var msg = new ItemsMessage
            {
                ServerId = ClientHalf.PendingServerId,
                CapturedAt = MessageJson.Timestamp(DateTime.UtcNow),
                GameVersion = GameInfo.GameVersion(),
                ModVersion = "0.5.0",
                Locale = locale,
                Atlas = atlasRef,
            };
            foreach (Entry e in entries) msg.Items.Add(e.Def);

            // The blob goes out before the items message that refers to it through Atlas.
            if (png != null)
                LinkChannel.Send(PayloadKind.Blob, png, string.Format("atlas {0}x{1} sha256={2}…", atlasRef.Width, atlasRef.Height, atlasRef.Sha256.Substring(0, 12)));
            // Dispatch's result is not checked; _running is cleared whether or not the message was
            // accepted.
            ClientHalf.Dispatch(msg, PayloadKind.Items, string.Format("items (count={0} atlas={1}) exported in {2} ms", msg.Items.Count, png == null ? "none" : png.Length + " bytes", sw.ElapsedMilliseconds));
            _running = null;
        }

        /// <summary>
        /// Pairs a wire definition with its sprite, keeping the sprite off the message type.
        /// </summary>
        private sealed class Entry
        {
            public ItemDefinition Def;
            public Sprite Sprite;
        }
    }
}
