/*
 * Exports each usable ObjectDB item as an item definition, packs their icons into one PNG atlas
 * and sends both over the link. Start launches Run as a coroutine on the plugin, and _running both
 * blocks a second start and lets Cancel stop the run. Run collects and sorts the entries, then
 * asks AtlasBuilder to draw the icons at shrinking sizes until the PNG, encoded on a background
 * thread, fits the upload cap. The atlas blob is sent before the items message, whose definitions
 * carry the cell offsets that AtlasBuilder wrote into them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using TelleTo.Contract;
using TelleTo.Net;
using UnityEngine;

namespace TelleTo.Client
{
    /// <summary>ObjectDB export + icon atlas. Items with no icon get no atlas ref.</summary>
    internal static class ItemsCapture
    {
        /// <summary>
        /// Pairs a definition with its first icon sprite; AtlasBuilder fills Def.Icon through the
        /// assign callback.
        /// </summary>
        private sealed class Entry
        {
            public ItemDefinition Def;
            public Sprite Sprite;
        }

        /// <summary>
        /// Sets the number of atlas cells per row. Run also reuses it as the 32-char cap for the
        /// locale identifier.
        /// </summary>
        private const int PerRow = 32;

        /// <summary>
        /// Non-null while a run is in flight. Run clears it when it finishes, and Cancel clears it
        /// when it stops a run.
        /// </summary>
        private static Coroutine _running;

        public static bool IsRunning { get { return _running != null; } }

        public static void Start(string reason)
        {
            if (_running != null) { Log.Warn("items export already running"); return; }
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                Log.Warn("ObjectDB not ready; items export skipped");
                return;
            }
            // The icon size is read once here, so config changes take effect on the next run.
            _running = Plugin.Instance.StartCoroutine(Run(PluginConfig.IconSize.Value, reason));
        }

        public static void Cancel()
        {
            // Stopping the coroutine does not stop an encoder thread that has already started.
            // That thread runs in the background, and its result is never read.
            if (_running != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_running);
            _running = null;
        }

        private static IEnumerator Run(int iconSize, string reason)
        {
            var sw = Stopwatch.StartNew();
            var entries = new List<Entry>();
            string locale = "English";
            // A missing, throwing or fully stripped language name falls back to English, and so
            // does a one-char name on the next line.
            try { locale = GameInfo.Identifier(Localization.instance?.GetSelectedLanguage(), PerRow) ?? "English"; } catch (Exception) { }
            if (locale.Length < 2) locale = "English";

            // The first ObjectDB object with a given cleaned prefab wins. Later ones are skipped,
            // including names that clean to the same string.
            var seen = new HashSet<string>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                // Objects without an ItemDrop or shared item data are skipped.
                var shared = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null) continue;
                var prefab = GameInfo.Prefab(go.name);
                if (prefab == null || !seen.Add(prefab)) continue;   // duplicate prefab names would collide in the accumulator's by_prefab index

                string name = null;
                try { name = GameInfo.StripRichText(Localization.instance?.Localize(shared.m_name)); } catch (Exception) { }
                if (string.IsNullOrEmpty(name) || name.StartsWith("[", StringComparison.Ordinal)) name = prefab;   // "$item_foo" not found

                // Values are clamped into fixed ranges, so a stack size of 0 becomes 1 and a
                // quality of 12 becomes 10. A type name that cleans to nothing becomes Misc.
                entries.Add(new Entry
                {
                    Def = new ItemDefinition
                    {
                        Prefab = prefab,
                        Name = GameInfo.Clip(name, 96),
                        Category = GameInfo.Identifier(shared.m_itemType.ToString(), 48) ?? "Misc",
                        MaxStack = GameInfo.Clamp(shared.m_maxStackSize, 1, 100000),
                        MaxQuality = GameInfo.Clamp(shared.m_maxQuality, 1, 10),
                        Variants = GameInfo.Clamp(shared.m_variants, 0, 64),
                        Icon = null
                    },
                    Sprite = (shared.m_icons != null && shared.m_icons.Length > 0) ? shared.m_icons[0] : null
                });
                // The 10000th entry is kept before the loop stops.
                if (entries.Count >= 10000)
                {
                    Log.Warn("items: ObjectDB has more than 10000 items; the rest are dropped");
                    break;
                }
            }
            // Deterministic atlas cells — iteration order of ObjectDB is allocation order.
            entries.Sort(delegate (Entry a, Entry b) { return string.CompareOrdinal(a.Def.Prefab, b.Def.Prefab); });

            Log.Info($"items export: {entries.Count} item(s) from ObjectDB, locale {locale}, reason {reason}");
            // Nothing is sent when ObjectDB yields no usable item.
            if (entries.Count == 0) { _running = null; yield break; }

            // Icons at the requested size first. If the PNG comes out over the cap, encode again at the next size down.
            byte[] png = null;
            BinaryRef atlasRef = null;
            // Each step takes a size of 64 or more down to 48, then to 32, then 16, and 0 ends the
            // loop. So 128 tries 128, 48, 32 and 16, while 40 tries 40 then 16. A requested size
            // below 16 runs no attempt and sends no atlas.
            for (int size = iconSize; size >= 16; size = size >= 64 ? 48 : size >= 48 ? 32 : size >= 32 ? 16 : 0)
            {
                int w, h, withIcons = 0;
                // Each attempt rebuilds the whole atlas and overwrites the icon refs from the
                // previous attempt for every item drawn again.
                var rgba = AtlasBuilder.Build(entries, size, PerRow, out w, out h, out withIcons,
                    e => e.Sprite, (e, icon) => e.Def.Icon = icon);
                // One frame passes between the atlas pass and the encode.
                yield return null;

                // No sprite could be drawn at all, so smaller sizes would not help.
                if (withIcons == 0) { png = null; break; }   // nothing to draw at any size

                // PNG encoder on a thread (zlib over several MB between frames is the avoidable cost).
                byte[] encoded = null;
                Exception err = null;
                var t = new System.Threading.Thread(() => { try { encoded = Png.EncodeRgba(rgba, w, h); } catch (Exception x) { err = x; } }) { IsBackground = true, Name = "RLVL-atlas-png" };
                t.Start();
                while (t.IsAlive) yield return null;
                // An encode failure abandons the atlas instead of trying smaller sizes, and the
                // icons are cleared below.
                if (err != null) { Log.Error("atlas PNG encode failed", err); break; }
                // The cap never exceeds 16 MiB, whatever the config says.
                int max = Math.Min(16 * 1024 * 1024, PluginConfig.UploadMaxBlobBytes.Value);
                // For example, 500 items at 64 px give 16 rows, a 2048 by 1024 atlas and 8 MiB of
                // raw RGBA. Only the encoded length is checked against the cap.
                if (encoded.Length <= max)
                {
                    png = encoded;
                    atlasRef = Png.MakeRef(png);
                    break;
                }
                Log.Warn($"atlas at {size} px is {encoded.Length} bytes (> Upload.MaxBlobBytes {max}); retrying smaller");
            }
            // When no atlas is accepted, every icon ref is cleared, so no definition points into
            // an atlas that was not sent.
            if (png == null)
                foreach (var e in entries) e.Def.Icon = null;

            var msg = new ItemsMessage
            {
                ServerId = "pending",
                CapturedAt = MessageJson.Timestamp(DateTime.UtcNow),
                GameVersion = GameInfo.GameVersion(),
                ModVersion = "0.2.3",
                Locale = locale,
                Atlas = atlasRef
            };
            // Definitions go out in sorted prefab order, which matches their atlas cells.
            foreach (var e in entries) msg.Items.Add(e.Def);

            // The atlas goes out as a blob before the items message, which refers to it by hash
            // and size. The log label carries only the first 12 hex chars of the hash.
            if (png != null) LinkChannel.Send(PayloadKind.Blob, png, $"atlas {atlasRef.Width}x{atlasRef.Height} sha256={atlasRef.Sha256.Substring(0, 12)}…");
            ClientHalf.Dispatch(msg, PayloadKind.Items, $"items (count={msg.Items.Count} atlas={(png == null ? "none" : png.Length + " bytes")}) exported in {sw.ElapsedMilliseconds} ms");
            _running = null;
        }
    }

    /// <summary>Packs the item sprites into one atlas of perRow cells per row (icon px each, in list order) and hands each item its cell offset. Icon-less items stay null.</summary>
    internal static class AtlasBuilder
    {
        /// <summary>
        /// Cells are laid out by list index, so the caller's order decides the positions. Items
        /// with no sprite leave their cell empty, and assign is never called for them.
        /// </summary>
        public static byte[] Build<T>(List<T> entries, int icon, int perRow, out int width, out int height, out int withIcons,
                                      Func<T, Sprite> sprite, Action<T, ItemIcon> assign)
        {
            int count = entries.Count;
            // There is at least one row even for an empty list; 33 items at 32 per row need 2
            // rows.
            int rows = Math.Max(1, (count + perRow - 1) / perRow);
            width = perRow * icon;
            height = rows * icon;
            // A fresh array is all zeros, so undrawn cells are transparent black.
            var rgba = new byte[width * height * 4];
            withIcons = 0;

            // Blit each distinct atlas texture to a readable target once; slice its sprites on the CPU.
            var bySource = new Dictionary<Texture2D, List<int>>();
            for (int i = 0; i < count; i++)
            {
                var sp = sprite(entries[i]);
                if (sp == null || sp.texture == null) continue;
                List<int> list;
                if (!bySource.TryGetValue(sp.texture, out list)) bySource[sp.texture] = list = new List<int>();
                list.Add(i);
            }

            // Saved so the active render target can be restored after each texture and at the end.
            var previous = RenderTexture.active;
            foreach (var kv in bySource)
            {
                var src = kv.Key;
                RenderTexture blit = null;
                try
                {
                    // Blitting into a temporary ARGB32 target gives ReadPixels a render target to
                    // copy the sprite's pixels from.
                    blit = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    Graphics.Blit(src, blit);
                    RenderTexture.active = blit;
                    foreach (int idx in kv.Value)
                    {
                        var rect = sprite(entries[idx]).textureRect;
                        // The sprite rect is rounded to whole pixels, with at least one pixel in
                        // each direction.
                        int cw = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                        int ch = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                        var tex = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
                        tex.ReadPixels(new Rect(rect.x, rect.y, cw, ch), 0, 0, false);
                        tex.Apply(false);
                        var pixels = tex.GetPixels32();   // sRGB bytes, bottom row first
                        // The pixels have already been copied out, so the scratch texture is
                        // destroyed right away.
                        UnityEngine.Object.Destroy(tex);

                        // Computes the row-major cell offset: index 33, with 32 per row and 64 px
                        // icons, lands at x0 64, y0 64.
                        int x0 = (idx % perRow) * icon, y0 = (idx / perRow) * icon;
                        Resample(pixels, cw, ch, rgba, width, x0, y0, icon);
                        assign(entries[idx], ItemIcon.Atlas(x0, y0, icon, icon));
                        withIcons++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing texture skips its remaining sprites, while sprites it drew earlier
                    // keep their cells and their count.
                    Log.Warn($"atlas: texture {src.name} skipped: {ex.Message}");
                }
                finally
                {
                    RenderTexture.active = previous;
                    if (blit != null) RenderTexture.ReleaseTemporary(blit);
                }
            }
            RenderTexture.active = previous;
            return rgba;
        }

        /// <summary>Bilinear resample into one cell of the atlas. Source pixels are bottom-up; the output rows are written top-down.</summary>
        private static void Resample(Color32[] src, int sw, int sh, byte[] dst, int dstWidth, int ox, int oy, int icon)
        {
            // Cell centres map to source centres. For a 32 px source drawn into 64 px, row 0 gives
            // sy -0.25 and flipped 31.25, then ya and yb both 31 after clamping and ty 0.25. So
            // the top output row reads the source's top row.
            for (int y = 0; y < icon; y++)
            {
                float sy = (y + 0.5f) * sh / icon - 0.5f;
                float flipped = sh - 1 - sy;   // map to the source's bottom-up rows
                int ya = Mathf.Clamp(Mathf.FloorToInt(flipped), 0, sh - 1);
                int yb = Mathf.Clamp(ya + 1, 0, sh - 1);
                float ty = Mathf.Clamp01(flipped - ya);
                for (int x = 0; x < icon; x++)
                {
                    float sx = (x + 0.5f) * sw / icon - 0.5f;
                    int xa = Mathf.Clamp(Mathf.FloorToInt(sx), 0, sw - 1), xb = Mathf.Clamp(xa + 1, 0, sw - 1);
                    float tx = Mathf.Clamp01(sx - xa);
                    var c00 = src[ya * sw + xa]; var c10 = src[ya * sw + xb];
                    var c01 = src[yb * sw + xa]; var c11 = src[yb * sw + xb];
                    // Byte offset of the RGBA pixel at the cell's row y and column x, with the top
                    // row first.
                    int d = ((oy + y) * dstWidth + ox + x) * 4;
                    dst[d] = Lerp(c00.r, c10.r, c01.r, c11.r, tx, ty);
                    dst[d + 1] = Lerp(c00.g, c10.g, c01.g, c11.g, tx, ty);
                    dst[d + 2] = Lerp(c00.b, c10.b, c01.b, c11.b, tx, ty);
                    dst[d + 3] = Lerp(c00.a, c10.a, c01.a, c11.a, tx, ty);
                }
            }
        }

        private static byte Lerp(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float top = a + (b - a) * tx;
            float bottom = c + (d - c) * tx;
            // Interpolates along x on both rows, then between the rows along y, rounding and
            // clamping the result to a byte.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(top + (bottom - top) * ty), 0, 255);
        }
    }
}
