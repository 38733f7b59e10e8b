using System;
using System.Collections;
using System.IO;

namespace TelleTo.Contract
{
    /// <summary>
    /// Packs the explored mask into an LSB0 bitset and round-trips it through gzip + base64. On decode, the
    /// compressed size is capped by the grid's dimensions and the gzip trailer (CRC-32, ISIZE) is checked.
    /// </summary>
    public static class Bitset
    {
        /// <summary>Bit i of <paramref name="cells"/> goes to byte i/8, bit i%8 — LSB0. Pad bits above cells.Length end up zero.</summary>
        public static byte[] Pack(bool[] cells, int width, int height)
        {
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            // Computed in long so that a width × height product past int range still compares
            // correctly instead of wrapping.
            long expected = (long)width * height;
            if (cells.Length != expected)
                throw new ArgumentException($"expected {expected} cells, got {cells.Length}");
            // BitmapBytes rounds up, so a 65×64 grid (4160 cells) gets 520 bytes; any pad bits in
            // the last byte are never set.
            var raw = new byte[Caps.BitmapBytes(width, height)];
            for (int i = 0; i < cells.Length; i++)
                if (cells[i]) raw[i >> 3] |= (byte)(1 << (i & 7));
            return raw;
        }

        /// <summary>
        /// Same packing as the bool[] overload, for callers holding a BitArray; the two loops must
        /// stay identical or the two inputs encode differently.
        /// </summary>
        public static byte[] Pack(BitArray cells, int width, int height)
        {
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            long expected = (long)width * height;
            if (cells.Length != expected)
                throw new ArgumentException($"expected {expected} cells, got {cells.Length}");
            var raw = new byte[Caps.BitmapBytes(width, height)];
            for (int i = 0; i < cells.Length; i++)
                if (cells[i]) raw[i >> 3] |= (byte)(1 << (i & 7));
            return raw;
        }

        /// <summary>True when any cell is set.</summary>
        public static bool Any(BitArray cells)
        {
            // A null mask counts as nothing explored rather than an error.
            if (cells == null) return false;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i]) return true;
            return false;
        }

        /// <summary>The inverse of <see cref="Pack(bool[], int, int)"/>: one bool per cell, LSB0.</summary>
        public static bool[] Unpack(byte[] bytes, int width, int height)
        {
            // Unlike Pack, a null byte array is not checked here; the length check below is what
            // guards the indexing.
            long n = (long)width * height;
            if (bytes.Length != Caps.BitmapBytes(width, height)) throw new ArgumentException("wrong byte count for the mask");
            var cells = new bool[n];
            // The long index reads bit i & 7 of byte i >> 3, mirroring Pack exactly.
            for (long i = 0; i < n; i++) cells[i] = (bytes[i >> 3] & (1 << (int)(i & 7))) != 0;
            return cells;
        }

        public static string GzipBase64(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen: the GZipStream's Dispose writes the trailer into ms before ToArray reads it.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    gz.Write(raw, 0, raw.Length);

                // Read only after the GZipStream has been disposed, because its trailer is written
                // on dispose.
                var blob = ms.ToArray();

                // Normalize the mutable header bytes so encoders with different MTIME/XFL/OS choices produce the same bytes.
                if (blob.Length >= 10 && blob[0] == 0x1F && blob[1] == 0x8B && blob[2] == 0x08 && blob[3] == 0)
                {
                    // Bytes 4–7 are MTIME; zeroing them keeps the output identical for the same
                    // input regardless of when it was encoded.
                    blob[4] = blob[5] = blob[6] = blob[7] = 0;
                    blob[8] = 0;   // XFL
                    blob[9] = 3;   // OS: Unix
				}

				// The guard above leaves any blob not starting with a plain deflate gzip header
				// untouched.
				return Convert.ToBase64String(blob);
            }
        }

        /// <summary>
        /// Pack throws ArgumentException when cells.Length is not width × height, so no mismatched
        /// bitmap is ever built.
        /// </summary>
        public static ExploredBitmap Encode(bool[] cells, int width, int height) =>
            new ExploredBitmap { Width = width, Height = height, Data = GzipBase64(Pack(cells, width, height)) };

        /// <summary>
        /// base64 → gzip header/trailer (FLG 0, CRC, ISIZE) → DeflateStream with a hard output cap
        /// → verify. Returns the raw packed bytes; throws <see cref="InvalidDataException"/> on anything off.
        /// </summary>
        public static byte[] Decode(string base64, int width, int height)
        {
            byte[] gz;
            // Only FormatException is mapped; a null string is not caught here and propagates as
            // whatever Convert throws.
            try { gz = Convert.FromBase64String(base64); }
            catch (FormatException e) { throw new InvalidDataException("bad base64", e); }

            int raw = Caps.BitmapBytes(width, height);
            // 18 is the smallest gzip member: a 10-byte header plus an 8-byte trailer with an
            // empty deflate body.
            if (gz.Length < 18) throw new InvalidDataException("gzip too short");
            if (gz[0] != 0x1F || gz[1] != 0x8B || gz[2] != 8) throw new InvalidDataException("not a gzip member");
            // FLG 0 means no FEXTRA, FNAME or FCOMMENT, so the deflate data always starts at
            // offset 10.
            if (gz[3] != 0) throw new InvalidDataException("gzip FLG must be 0");
            // Checked before allocating or inflating, so a payload whose size doesn't fit the
            // claimed dimensions is rejected cheaply.
            if (gz.Length > Caps.BitmapMaxGzipBytes(width, height)) throw new InvalidDataException("compressed bitmap over the size-tied cap");

            // The 8-byte trailer is checked here: CRC must match and ISIZE must equal the raw length.
            var imageText = new byte[raw]; // allocated only after the header + size pre-checks above pass
            // This window is the deflate body only, bytes 10 through length − 9; the trailer
            // itself is read from gz below.
            Stream trailer = new MemoryStream(gz, 10, gz.Length - 18, false);
            try
            {
                using (var inflater = new System.IO.Compression.DeflateStream(trailer, System.IO.Compression.CompressionMode.Decompress))
                {
                    // The output buffer is exactly raw bytes long, so inflation can never write
                    // past the size the dimensions imply.
                    int got = ReadFully(inflater, imageText);
                    if (got != raw) throw new InvalidDataException($"inflated {got} bytes, expected {raw}");
                    // A further byte after the full buffer means the stream decodes to more than
                    // the grid holds.
                    if (inflater.Read(new byte[1], 0, 1) != 0) throw new InvalidDataException("inflated output over the limit");
                    // The deflate body must use up its whole window; leftover bytes would be data
                    // the CRC and ISIZE do not cover.
                    if (trailer.Position != trailer.Length) throw new InvalidDataException("trailing bytes after the deflate stream (second gzip member?)");
                }
            }
            finally { trailer.Dispose(); }

            // BitConverter follows host byte order, and gzip stores these fields little-endian, so
            // this relies on a little-endian host.
            uint crc = BitConverter.ToUInt32(gz, gz.Length - 8);
            uint isize = BitConverter.ToUInt32(gz, gz.Length - 4);
            // ISIZE is the uncompressed length mod 2^32, per the gzip trailer.
            if (isize != (uint)(raw % (1L << 32))) throw new InvalidDataException("gzip ISIZE trailer mismatch");
            // Runs last, over the full inflated buffer, after the length checks have already
            // passed.
            if (crc != Crc32.Compute(imageText)) throw new InvalidDataException("gzip CRC mismatch");
            return imageText;
        }

        /// <summary>Loops Read until the buffer is full or the stream ends — a single Read may return fewer bytes than asked.</summary>
        private static int ReadFully(Stream s, byte[] buf)
        {
            int done = 0;
            while (done < buf.Length)
            {
                int n = s.Read(buf, done, buf.Length - done);
                // A return of 0 or less means the stream has ended; the caller decides whether a
                // short count is an error.
                if (n <= 0) break;
                done += n;
            }
            return done;
        }
    }

    /// <summary>Table-driven CRC-32 (reflected 0xEDB88320) — the same polynomial the gzip trailer carries (RFC 1952).</summary>
    public static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        /// <summary>
        /// Starts at all ones and ends with a final XOR, as the gzip CRC-32 requires; an empty
        /// array gives 0.
        /// </summary>
        public static uint Compute(byte[] data) => Update(0xFFFFFFFFu, data, 0, data.Length) ^ 0xFFFFFFFFu;

        public static uint Update(uint crc, byte[] data, int offset, int count)
        {
            // The caller must keep offset and count inside data; nothing here checks the range.
            for (int i = offset; i < offset + count; i++)
                crc = Table[(int)((crc ^ data[i]) & 0xFF)] ^ (crc >> 8);
            return crc;
        }
    }
}
