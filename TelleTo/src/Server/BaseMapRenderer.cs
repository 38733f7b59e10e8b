/*
 * Builds one square terrain-and-biome image and exposes it as PNG bytes plus a BinaryRef. Begin
 * first looks for a cached file named after world uid, game version and edge size, and on a miss
 * allocates an RGBA buffer. Each later Tick samples a batch of rows; once the last row is done,
 * the buffer goes to an encoder thread. A later Tick collects the result, sets Ref and writes the
 * cache. The shared fields act as a state machine: _cacheKey null means idle or failed, _rgba set
 * means sampling, _encoder set means encoding, and Ref set means done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TelleTo.Contract;
using UnityEngine;

namespace TelleTo.Server
{
    // Renders the world's base map (terrain + biome, no pins) as one PNG per
    // (world, game version, size): rows are sampled a few per Update tick, the PNG is
    // encoded on a background thread and cached on disk.
    internal sealed class BaseMapRenderer
    {
        /// <summary>
        /// Stays null until a cached or freshly encoded PNG is accepted, and Done is derived from
        /// it.
        /// </summary>
        public BinaryRef Ref { get; private set; }
        public byte[] Png { get; private set; }

        public bool Done => Ref != null;
        public bool Busy => _rgba != null || _encoder != null;   // sampling or encoding right now

        private readonly string _cacheDir;
        private readonly int _size;
        private readonly float _pixel;
        private readonly int _rowsPerTick;

        /// <summary>
        /// The sampling buffer, released as soon as it is handed to the encoder thread, so its
        /// being non-null means sampling is still in progress.
        /// </summary>
        private byte[] _rgba;
        private int _nextRow;
        private Thread _encoder;
        private byte[] _png;
        private Exception _encodeError;
        /// <summary>
        /// While null, Tick does nothing, and only another Begin call restarts work.
        /// </summary>
        private string _cacheKey;
        private Stopwatch _sw;

        // Water surface elevation in world space.
        private const float WaterLevel = 30f;

        public BaseMapRenderer(string cacheDir, int size, float pixelSizeMetres, int rowsPerTick)
        {
            _cacheDir = cacheDir;
            _size = size;
            _pixel = pixelSizeMetres;
            // A zero or negative value would make Tick loop forever without advancing, so at least
            // one row per tick is rendered.
            _rowsPerTick = Math.Max(1, rowsPerTick);
            Directory.CreateDirectory(cacheDir);
        }

        /// <summary>
        /// Call once when WorldGenerator exists. Possibly finishes synchronously from the
        /// on-disk cache. Returns whether Ref is now set.
        /// </summary>
        public bool Begin(string worldUid, string gameVersion)
        {
            // For world uid U, game version V and edge 2048 this yields the file U-V-2048.png, so
            // a change to any of the three renders anew.
            _cacheKey = string.Format("{0}-{1}-{2}", worldUid, gameVersion, _size);
            string cached = Path.Combine(_cacheDir, _cacheKey + ".png");
            if (File.Exists(cached))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(cached);
                    // A file that is not a readable PNG, or whose edge differs from _size, is
                    // ignored and later overwritten by a fresh render.
                    if (Contract.Png.TryReadSize(bytes, out int w, out int h) && w == _size && h == _size)
                    {
                        Png = bytes;
                        Ref = Contract.Png.MakeRef(bytes);
                        Log.Info(string.Format("base map: cached {0}² PNG ({1} bytes) for world {2} @ {3}",
                            _size, bytes.Length, worldUid, gameVersion));
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A read error is only logged; control falls through to a fresh render.
                    Log.Warn("base map cache unreadable: " + e.Message);
                }
            }

            if (WorldGenerator.instance == null)
            {
                Log.Warn("base map: WorldGenerator not ready; will retry");
                // Clearing the key leaves Tick idle, so the caller must call Begin again once the
                // generator exists.
                _cacheKey = null;
                return false;
            }
            // At the vanilla edge of 2048 this is 2048 × 2048 × 4 = 16,777,216 bytes.
            _rgba = new byte[_size * _size * 4];   // top-down, one row per sampled row
            _nextRow = 0;
            _encodeError = null;
            _sw = Stopwatch.StartNew();
            Log.Info(string.Format("base map: rendering {0}² at {1} m/px, {2} rows per tick",
                _size, _pixel, _rowsPerTick));
            return false;
        }

        /// <summary>Advance rendering (call from MonoBehaviour.Update). Returns true only on
        /// the tick the PNG is complete and Ref is set.</summary>
        public bool Tick()
        {
            if (Done || _cacheKey == null)
            {
                return false;
            }

            if (_rgba != null)
            {
                WorldGenerator gen = WorldGenerator.instance;
                if (gen == null)
                {
                    return false;
                }
                // With 2048 rows at 4 per tick, sampling takes 512 ticks; the last batch is cut
                // short by Math.Min when the edge is not a multiple.
                int end = Math.Min(_size, _nextRow + _rowsPerTick);
                for (int r = _nextRow; r < end; r++)
                {
                    RenderRow(gen, r);
                }
                _nextRow = end;
                if (_nextRow < _size)
                {
                    return false;
                }
                // The buffer is captured in a local and the field cleared before the thread
                // starts, so the main thread cannot touch it during encoding and the next Tick
                // goes to the encoder branch.
                byte[] rgba = _rgba;
                _rgba = null;
                Log.Info(string.Format("base map: sampled in {0} ms; encoding PNG", _sw.ElapsedMilliseconds));
                _encoder = new Thread(() =>
                {
                    try
                    {
                        // _png and _encodeError are written by this thread (Begin only clears the
                        // error before a render) and read only after IsAlive turns false.
                        _png = Contract.Png.EncodeRgba(rgba, _size, _size);
                    }
                    catch (Exception e)
                    {
                        _encodeError = e;
                    }
                })
                { IsBackground = true, Name = "RLVL-basemap-png" };
                _encoder.Start();
                return false;
            }

            if (_encoder != null)
            {
                // Polling IsAlive rather than joining keeps Update from blocking while the PNG is
                // encoded.
                if (_encoder.IsAlive)
                {
                    return false;
                }
                _encoder = null;
                if (_encodeError != null)
                {
                    Log.Error("base map: PNG encode failed", _encodeError);
                    // After a failed encode Ref stays null and the key is cleared, so there is no
                    // retry until Begin is called again.
                    _cacheKey = null;
                    return false;
                }
                Png = _png;
                _png = null;
                Ref = Contract.Png.MakeRef(Png);
                // A failed cache write is only logged; Png and Ref are already set, so this render
                // still counts as done.
                try
                {
                    File.WriteAllBytes(Path.Combine(_cacheDir, _cacheKey + ".png"), Png);
                }
                catch (Exception e)
                {
                    Log.Warn("base map: cache write failed: " + e.Message);
                }
                Log.Info(string.Format("base map: ready, {0} bytes, sha256={1}… in {2} ms",
                    Png.Length, Ref.Sha256.Substring(0, 12), _sw.ElapsedMilliseconds));
                return true;
            }
            return false;
        }

        private void RenderRow(WorldGenerator gen, int py)
        {
            // World = (col - size/2)*pixel, row = (py - size/2)*pixel; PNG rows are
            // top-down so they go back into the buffer flipped.
            float worldRow = (py - _size / 2) * _pixel;
            // With edge 2048 and 12 m pixels, py 0 samples world row −12,288 m and is written to
            // buffer row 2047, the bottom of the image.
            int destRow = _size - 1 - py;
            for (int col = 0; col < _size; col++)
            {
                float worldCol = (col - _size / 2) * _pixel;
                Heightmap.Biome biome = gen.GetBiome(worldCol, worldRow, 0.02f, false);
                float height = gen.GetHeight(worldCol, worldRow);
                Color32 c = Shade(biome, height);
                // Example: destRow 1, col 2 on a 2048 edge gives byte offset (2048 + 2) × 4 =
                // 8200.
                int i = (destRow * _size + col) * 4;
                _rgba[i] = c.r;
                _rgba[i + 1] = c.g;
                _rgba[i + 2] = c.b;
                _rgba[i + 3] = 255;
            }
        }

        private static Color32 Shade(Heightmap.Biome biome, float height)
        {
            Color baseCol;
            switch (biome)
            {
                case Heightmap.Biome.Meadows:     baseCol = new Color(0.575f, 0.75f, 0.35f); break;
                case Heightmap.Biome.BlackForest: baseCol = new Color(0.40f, 0.55f, 0.25f); break;
                case Heightmap.Biome.Swamp:       baseCol = new Color(0.60f, 0.50f, 0.40f); break;
                case Heightmap.Biome.Mountain:    baseCol = new Color(1.00f, 1.00f, 1.00f); break;
                case Heightmap.Biome.Plains:      baseCol = new Color(0.90f, 0.80f, 0.50f); break;
                case Heightmap.Biome.Mistlands:   baseCol = new Color(0.50f, 0.50f, 0.55f); break;
                case Heightmap.Biome.AshLands:    baseCol = new Color(0.80f, 0.30f, 0.25f); break;
                case Heightmap.Biome.DeepNorth:   baseCol = new Color(0.85f, 0.90f, 1.00f); break;
                case Heightmap.Biome.Ocean:       baseCol = new Color(0.10f, 0.30f, 0.55f); break;
                // Any biome not listed above, including combined flag values, is drawn grey.
                default:                          baseCol = new Color(0.35f, 0.35f, 0.35f); break;
            }

            // Under water: blend from shallow toward deep blue over 60 m; above water:
            // from darker to lighter biome colour over 160 m.
            if (height < WaterLevel)
            {
                // Height 0 gives d = 30 / 60 = 0.5, halfway between shallow and deep; anything 60
                // m or more below the water level is fully deep.
                float d = Mathf.Clamp01((WaterLevel - height) / 60f);
                Color deep = new Color(0.12f, 0.32f, 0.6f);
                Color shallow = new Color(0.25f, 0.5f, 0.7f);
                baseCol = Color.Lerp(shallow, deep, d);
            }
            else
            {
                // Height 110 gives h = 0.5, which leaves the biome colour unchanged; at 190 m and
                // above the colour is scaled by 1.15.
                float h = Mathf.Clamp01((height - WaterLevel) / 160f);
                baseCol = Color.Lerp(baseCol * 0.85f, baseCol * 1.15f, h);
            }
            // Scaling by 1.15 can push a channel past 1, for example white mountain to about 293,
            // so each channel is clamped to 255 and alpha is always opaque.
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(baseCol.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(baseCol.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(baseCol.b * 255f), 0, 255),
                255);
        }
    }
}
