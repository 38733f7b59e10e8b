using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using TelleTo.Contract;

namespace TelleTo.Server
{
    // Server-side base map renderer. Once per (world, game version) it samples
    // WorldGenerator on a square grid at the client minimap's pixel size, shades
    // biomes + bathymetry, and caches the resulting PNG on disk. The sample loop is
    // time-sliced over many Update ticks and the PNG encode runs on a worker thread.
    internal sealed class BaseMapRenderer
    {
        // Vanilla's ocean water level, used for the colouring only.
        private const float WaterLevel = 30f;

        /// <summary>
        /// Every field is set once in the constructor, so changing a config value does not affect a
        /// renderer that already exists.
        /// </summary>
        private readonly string _cacheDir;
        private readonly int _size;
        private readonly float _pixel;
        private readonly int _rowsPerTick;

        /// <summary>
        /// The state runs sampling (_rgba set), then encoding (_encoder set), then done (Ref set).
        /// Busy is true during the first two; a null _cacheKey means idle or failed.
        /// </summary>
        private byte[] _rgba;       // non-null while sampling
        private int _nextRow;
        /// <summary>
        /// The encoder thread writes _png and _encodeError (Begin clears the error before a render),
        /// and the main thread reads them only after IsAlive turns false.
        /// </summary>
        private Thread _encoder;    // non-null while encoding the finished buffer
        private byte[] _png;
        private Exception _encodeError;
        /// <summary>
        /// Because the size is part of the key, changing TextureSize renders a new file instead of
        /// reusing a cached file of the wrong size.
        /// </summary>
        private string _cacheKey;   // worldUid-version-size
        private Stopwatch _sw;

        public BinaryRef Ref { get; private set; }  // non-null once Png is on disk (cached or rendered)
        public byte[] Png { get; private set; }     // the bytes Ref describes

        public bool Done { get { return Ref != null; } }
        public bool Busy { get { return _rgba != null || _encoder != null; } }

        public BaseMapRenderer(string cacheDir, int size, float pixelSizeMetres, int rowsPerTick)
        {
            _cacheDir = cacheDir;
            _size = size;
            _pixel = pixelSizeMetres;
            // Clamped to at least 1 so that each Tick always moves forward by at least one row.
            _rowsPerTick = Math.Max(1, rowsPerTick);
            // Creates the cache folder up front, so the later File.Exists and WriteAllBytes calls
            // find it in place.
            Directory.CreateDirectory(cacheDir);
        }

        /// True if a cached PNG for (world, version) is found and loaded. Otherwise it
        /// returns false and the caller should pump Tick() on subsequent ticks until
        /// Done (rendering + PNG encode).
        public bool Begin(string worldUid, string gameVersion)
        {
            _cacheKey = worldUid + "-" + gameVersion + "-" + _size;
            string path = Path.Combine(_cacheDir, _cacheKey + ".png");
            if (File.Exists(path))
            {
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    int w, h;
                    // A cached file is used only if its PNG header gives exactly _size by _size. A
                    // damaged or wrong-sized file falls through and is rendered again.
                    if (Contract.Png.TryReadSize(bytes, out w, out h) && w == _size && h == _size)
                    {
                        Png = bytes;
                        Ref = Contract.Png.MakeRef(bytes);
                        Log.Info("base map: cached " + _size + "² PNG (" + bytes.Length +
                                 " bytes) for world " + worldUid + " @ " + gameVersion);
                        return true;
                    }
                }
                catch (Exception e) { Log.Warn("base map cache unreadable: " + e.Message); }
            }
            if (WorldGenerator.instance == null)
            {
                // The generator is not there yet. The caller retries on a later
                // Update tick.
                Log.Warn("base map: WorldGenerator not ready; will retry");
                // Clearing the key makes Tick do nothing until Begin is called again; the caller
                // has to retry Begin rather than Tick.
                _cacheKey = null;
                return false;
            }
            // Four bytes per pixel for RGBA; at the default 2048, that is 16 MiB (16777216 bytes).
            _rgba = new byte[_size * _size * 4];
            _nextRow = 0;
            _encodeError = null;
            _sw = Stopwatch.StartNew();
            Log.Info("base map: rendering " + _size + "² at " + _pixel + " m/px, " +
                     _rowsPerTick + " rows per tick");
            return false;
        }

        /// Advance sampling (a few rows per call) or finish the PNG encode. Returns
        /// true exactly once, on the call where Png/Ref become available after
        /// rendering. Steps for one Update tick each.
        public bool Tick()
        {
            if (Ref != null) return false;
            if (_cacheKey == null) return false;

            if (_rgba != null)
            {
                var gen = WorldGenerator.instance;
                // Pauses sampling, without losing progress, if the generator goes away mid-render;
                // _nextRow is kept for the next tick.
                if (gen == null) return false;
                int end = Math.Min(_size, _nextRow + _rowsPerTick);
                for (int py = _nextRow; py < end; py++) RenderRow(gen, py);
                _nextRow = end;
                if (_nextRow < _size) return false;
                // Clearing _rgba before the thread starts hands the buffer over to the encoder
                // alone, and it makes the next Tick go to the encode-wait branch.
                var buf = _rgba;
                _rgba = null;
                Log.Info("base map: sampled in " + _sw.ElapsedMilliseconds + " ms; encoding PNG");
                _encoder = new Thread(() =>
                {
                    try { _png = Contract.Png.EncodeRgba(buf, _size, _size); }
                    catch (Exception e) { _encodeError = e; }
                })
                { IsBackground = true, Name = "RLVL-basemap-png" };
                _encoder.Start();
                return false;
            }
            if (_encoder != null)
            {
                if (_encoder.IsAlive) return false;
                _encoder = null;
                if (_encodeError != null)
                {
                    Log.Error("base map: PNG encode failed", _encodeError);
                    // After a failed encode the renderer is idle and Done stays false; only a new
                    // Begin call starts over.
                    _cacheKey = null;
                    return false;
                }
                Png = _png;
                _png = null;
                Ref = Contract.Png.MakeRef(Png);
                // Ref and Png are set before the write, so a failed cache write still leaves the
                // map usable for this session; it only means rendering again on the next start.
                try { File.WriteAllBytes(Path.Combine(_cacheDir, _cacheKey + ".png"), Png); }
                catch (Exception e) { Log.Warn("base map: cache write failed: " + e.Message); }
                Log.Info("base map: ready, " + Png.Length + " bytes, sha256=" +
                         Ref.Sha256.Substring(0, 12) + "… in " + _sw.ElapsedMilliseconds + " ms");
                return true;
            }
            return false;
        }

        // One world row. Column 0 and sample row 0 lie _size/2 pixels west and
        // south of the world centre.
        private void RenderRow(WorldGenerator gen, int py)
        {
            // The world is centred on the origin. With size 2048 and 12 m/px, row 0 is at z =
            // -12288 and row 2047 is at z = +12276.
            float wz = (py - _size / 2) * _pixel;
            // Sample rows run south to north, but PNG row 0 is the top, so rows are flipped to put
            // north at the top.
            int ty = _size - 1 - py;   // row 0 = world north (+z)
            for (int px = 0; px < _size; px++)
            {
                float wx = (px - _size / 2) * _pixel;
                var b = gen.GetBiome(wx, wz, 0.02f, false);
                float h = gen.GetHeight(wx, wz);
                var c = Shade(b, h);
                int i = (ty * _size + px) * 4;
                _rgba[i] = c.r; _rgba[i + 1] = c.g; _rgba[i + 2] = c.b; _rgba[i + 3] = 255;
            }
        }

        // Display-only approximation of the minimap colouring (in Color, converted
        // to Color32 for the PNG).
        private static Color32 Shade(Heightmap.Biome biome, float height)
        {
            Color c;
            switch (biome)
            {
                case Heightmap.Biome.Meadows: c = new Color(0.575f, 0.75f, 0.35f); break;
                case Heightmap.Biome.BlackForest: c = new Color(0.4f, 0.55f, 0.25f); break;
                case Heightmap.Biome.Swamp: c = new Color(0.6f, 0.5f, 0.4f); break;
                case Heightmap.Biome.Mountain: c = new Color(1f, 1f, 1f); break;
                case Heightmap.Biome.Plains: c = new Color(0.9f, 0.8f, 0.5f); break;
                case Heightmap.Biome.Mistlands: c = new Color(0.5f, 0.5f, 0.55f); break;
                case Heightmap.Biome.AshLands: c = new Color(0.8f, 0.3f, 0.25f); break;
                case Heightmap.Biome.DeepNorth: c = new Color(0.85f, 0.9f, 1.0f); break;
                case Heightmap.Biome.Ocean: c = new Color(0.1f, 0.3f, 0.55f); break;
                default: c = new Color(0.35f, 0.35f, 0.35f); break; // unknown
            }
            // Below water the biome colour is replaced completely by a blue that depends on depth.
            // For example, a height of 0 gives d = 0.5, halfway between the shallow and deep
            // blues.
            if (height < WaterLevel)
            {
                // Bathymetry: bluer where deeper (clamped over 60 m).
                float d = Mathf.Clamp01((WaterLevel - height) / 60f);
                var deep = new Color(0.12f, 0.32f, 0.6f);
                c = Color.Lerp(new Color(0.25f, 0.5f, 0.7f), deep, d);
            }
            else
            {
                // A little hill shade by elevation (clamped over 160 m).
                float t = Mathf.Clamp01((height - WaterLevel) / 160f);
                // Scales the colour from 85% at the water line to 115% at 160 m above it, so light
                // colours such as Mountain go past 1; the clamp below keeps each channel within 0
                // to 255.
                c = Color.Lerp(c * 0.85f, c * 1.15f, t);
            }
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255),
                255);
        }
    }
}
