using System;
using System.Collections.Generic;
using TelleTo.Contract;
using UnityEngine;

namespace TelleTo.Client
{
    // Shared atlas machinery: the crop/readback/resample/grid-placement code
    // lives once for every icon export. Names and result assignment stay with
    // the callers (T is their entry type).
    internal static class AtlasBuilder
    {
        // Draws each entry's sprite rect into one `icon`-sized cell (`perRow`
        // cells wide) of a single RGBA image. Each distinct source texture is
        // blitted and read back once, not once per entry. Must run on the
        // game's main thread (RenderTexture state is global). `sprite` and
        // `assign` are the caller's.
        public static byte[] Build<T>(List<T> entries, int icon, int perRow, out int width, out int height,
            out int withIcons, Func<T, Sprite> sprite, Action<T, ItemIcon> assign)
        {
            int count = entries.Count;
            // Rounds up: 70 entries at 32 per row give 3 rows. Zero entries still give 1 row.
            int sheetRows = Math.Max(1, (count + perRow - 1) / perRow);
            width = perRow * icon;
            height = sheetRows * icon;
            // Example: 3 rows at 64 px give 2048x192, so 1,572,864 bytes. Cells left unfilled stay
            // all zero.
            byte[] rgba = new byte[width * height * 4];
            withIcons = 0;

            var groups = new Dictionary<Texture2D, List<int>>();
            for (int i = 0; i < count; i++)
            {
                Sprite s = sprite(entries[i]);
                // An entry with no sprite or texture gets no assign call and keeps its previous
                // icon.
                if (s == null || s.texture == null) continue;
                List<int> list;
                if (!groups.TryGetValue(s.texture, out list)) groups[s.texture] = list = new List<int>();
                list.Add(i);
            }

            // Saved once and restored after each texture and at the end, leaving the global render
            // target as found.
            RenderTexture prevRT = RenderTexture.active;
            foreach (KeyValuePair<Texture2D, List<int>> g in groups)
            {
                Texture2D atlas = g.Key;
                RenderTexture temp = null;
                try
                {
                    // An uncompressed ARGB32 sRGB target for ReadPixels(RGBA32).
                    temp = RenderTexture.GetTemporary(atlas.width, atlas.height, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    Graphics.Blit(atlas, temp); // resolves Crunch/compressed atlases
                    RenderTexture.active = temp;

                    foreach (int idx in g.Value)
                    {
                        Rect r = sprite(entries[idx]).textureRect;                  // floats; may be fractional
                        // Rounded, with at least 1, so a fractional or zero rect still reads one
                        // pixel.
                        int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                        int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                        // ReadPixels reads the active RenderTexture, so it must follow the
                        // assignment to temp.
                        tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0, false);
                        tex.Apply(false);
                        Color32[] src = tex.GetPixels32();                          // row 0 = bottom
                        // Destroyed per entry, so one Texture2D per icon does not pile up.
                        UnityEngine.Object.Destroy(tex);

                        // Example: idx 33, perRow 32, icon 64 gives cx 64 and cy 64, the second
                        // cell of the second row.
                        int cx = (idx % perRow) * icon;
                        int cy = (idx / perRow) * icon;
                        Resample(src, w, h, rgba, width, cx, cy, icon);
                        assign(entries[idx], ItemIcon.Atlas(cx, cy, icon, icon));
                        withIcons++;
                    }
                }
                catch (Exception e)
                {
                    // Entries of this texture after the failing one stay without an icon and are
                    // not counted.
                    Log.Warn("atlas: texture " + atlas.name + " skipped: " + e.Message);
                }
                finally
                {
                    // Reset before release, so a released texture is never left active.
                    RenderTexture.active = prevRT;
                    if (temp != null) RenderTexture.ReleaseTemporary(temp);
                }
            }
            RenderTexture.active = prevRT;
            return rgba;
        }

        // Bilinear resample to icon x icon, written into the atlas image at
        // (ox,oy); source rows are read in reverse order.
        private static void Resample(Color32[] src, int sw, int sh, byte[] dst, int dstWidth, int ox, int oy, int icon)
        {
            for (int y = 0; y < icon; y++)
            {
                // Pixel-centre mapping: with sh 128 and icon 64, y 0 samples source row 0.5.
                float sy = (y + 0.5f) * sh / icon - 0.5f;
                // Unity rows start at the bottom and the atlas is written top-down, so rows are
                // read mirrored.
                float q = sh - 1 - sy;
                int r0 = Mathf.Clamp(Mathf.FloorToInt(q), 0, sh - 1);
                // At the edge, r1 repeats the last row instead of reading past it.
                int r1 = Mathf.Clamp(r0 + 1, 0, sh - 1);
                float ty = Mathf.Clamp01(q - r0);
                for (int x = 0; x < icon; x++)
                {
                    float sx = (x + 0.5f) * sw / icon - 0.5f;
                    int c0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, sw - 1);
                    int c1 = Mathf.Clamp(c0 + 1, 0, sw - 1);
                    float tx = Mathf.Clamp01(sx - c0);

                    Color32 b00 = src[r0 * sw + c0], b01 = src[r0 * sw + c1];
                    Color32 b10 = src[r1 * sw + c0], b11 = src[r1 * sw + c1];

                    int p = ((oy + y) * dstWidth + ox + x) * 4;
                    dst[p + 0] = Lerp(b00.r, b01.r, b10.r, b11.r, tx, ty);
                    dst[p + 1] = Lerp(b00.g, b01.g, b10.g, b11.g, tx, ty);
                    dst[p + 2] = Lerp(b00.b, b01.b, b10.b, b11.b, tx, ty);
                    dst[p + 3] = Lerp(b00.a, b01.a, b10.a, b11.a, tx, ty);
                }
            }
        }

        private static byte Lerp(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float top = a + (b - a) * tx;
            float bot = c + (d - c) * tx;
            // Rounded and clamped so float error cannot wrap past 255.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(top + (bot - top) * ty), 0, 255);
        }
    }
}
