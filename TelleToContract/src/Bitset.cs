/*
 * Converts exploration masks between one bool per cell, a packed bitset and a gzip-plus-base64
 * string. Encode runs Pack, then GzipBase64, and wraps the text with its dimensions. Decode undoes
 * the outer layers: it checks the gzip header, a size cap tied to width and height, the exact
 * inflated length and the CRC and ISIZE trailer. It returns packed bytes, which Unpack turns back
 * into cells. Every step takes its byte count from Caps.BitmapBytes, so packing and unpacking
 * agree on size.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;

namespace TelleTo.Contract
{
    /// <summary>
    /// Exploration bitmap: bit `y * width + x` of the row-major mask, least significant bit
    /// first within a byte.
    /// </summary>
    public static class Bitset
    {
        /// <summary>
        /// Cell i goes to byte i &gt;&gt; 3 at bit i &amp; 7. Take a 3 x 3 mask: it packs into 2
        /// bytes, and cell 8 (x 2, y 2) sets bit 0 of byte 1, while that byte's other seven bits
        /// stay zero as padding.
        /// </summary>
        public static byte[] Pack(bool[] cells, int width, int height)
        {
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            long expected = (long)width * height;
            if (cells.Length != expected)
                throw new ArgumentException($"expected {expected} cells, got {cells.Length}");
            var bytes = new byte[Caps.BitmapBytes(width, height)];
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
            }
            return bytes;
        }

        /// <summary>Packs a BitArray with the same row-major layout.</summary>
        public static byte[] Pack(BitArray cells, int width, int height)
        {
            if (cells == null) throw new ArgumentNullException(nameof(cells));
            long expected = (long)width * height;
            if (cells.Length != expected)
                throw new ArgumentException($"expected {expected} cells, got {cells.Length}");
            var bytes = new byte[Caps.BitmapBytes(width, height)];
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
            }
            return bytes;
        }

        /// <summary>Whether any bit is set.</summary>
        public static bool Any(BitArray cells)
        {
            // A null array counts as empty and gives false rather than throwing.
            if (cells == null) return false;
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// Inverse of Pack. Only the first width * height bits are read, so padding bits in the
        /// last byte are ignored.
        /// </summary>
        public static bool[] Unpack(byte[] bytes, int width, int height)
        {
            long cells = (long)width * height;
            if (bytes.Length != Caps.BitmapBytes(width, height))
                throw new ArgumentException("wrong byte count for the mask");
            var unpacked = new bool[cells];
            for (int i = 0; i < unpacked.Length; i++)
                unpacked[i] = (bytes[i >> 3] & (1 << (i & 7))) != 0;
            return unpacked;
        }

        /// <summary>Gzip with MTIME and XFL zeroed and OS set to 3, then base64.</summary>
        public static string GzipBase64(byte[] raw)
        {
            using (var s = new MemoryStream())
            {
                byte[] gz;
                // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed.
                // Disposing writes the final deflate data and the trailer, so ToArray has to come
                // after this block.
                using (var gzip = new GZipStream(s, CompressionLevel.Optimal, leaveOpen: true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                // The patch runs only on a plain member with FLG 0, the only form Decode accepts.
                // The fixed header fields are then overwritten with constant values.
                gz = s.ToArray();
                // Header: ID1 31, ID2 139, CM 8, FLG 0; MTIME and XFL zeroed, OS set to 3.
                if (gz.Length >= 10 && gz[0] == 31 && gz[1] == 139 && gz[2] == 8 && gz[3] == 0) { gz[4] = gz[5] = gz[6] = gz[7] = 0; gz[8] = 0; gz[9] = 3; }
                return Convert.ToBase64String(gz);
            }
        }

        public static ExploredBitmap Encode(bool[] cells, int width, int height)
        {
            return new ExploredBitmap
            {
                Width = width,
                Height = height,
                Data = GzipBase64(Pack(cells, width, height))
            };
        }

        /// <summary>Decode with the size-tied caps.</summary>
        public static byte[] Decode(string base64, int width, int height)
        {
            byte[] gz;
            try
            {
                gz = Convert.FromBase64String(base64);
            }
            catch (FormatException e)
            {
                throw new InvalidDataException("bad base64", e);
            }
            int expected = Caps.BitmapBytes(width, height);
            // 18 bytes is the 10-byte fixed header plus the 8-byte CRC and ISIZE trailer, so
            // anything shorter can't hold both.
            if (gz.Length < 18) throw new InvalidDataException("gzip too short");
            if (gz[0] != 31 || gz[1] != 139 || gz[2] != 8)
                throw new InvalidDataException("not a gzip member");
            if (gz[3] != 0) throw new InvalidDataException("gzip FLG must be 0");
            // The cap is checked before inflating. This bounds the work done on input larger than
            // any valid encoding for this width and height.
            if (gz.Length > Caps.BitmapMaxGzipBytes(width, height))
                throw new InvalidDataException("compressed bitmap over the size-tied cap");
            var raw = new byte[expected];
            // The slice starts after the 10-byte header and stops before the 8-byte trailer, so
            // DeflateStream sees only the raw deflate data.
            using (var body = new MemoryStream(gz, 10, gz.Length - 18, writable: false))
            {
                using (var inflate = new DeflateStream(body, CompressionMode.Decompress))
                {
                    // Exact-size read, then an EOF poll to reject over-long output.
                    int got = ReadFully(inflate, raw);
                    if (got != expected)
                        throw new InvalidDataException($"inflated {got} bytes, expected {expected}");
                    // One extra read tells output that ends at exactly expected bytes apart from
                    // output that keeps going.
                    if (inflate.Read(new byte[1], 0, 1) != 0)
                        throw new InvalidDataException("inflated output over the limit");
                    // Exactly one member: no bytes may follow the deflate stream.
                    if (body.Position != body.Length)
                        throw new InvalidDataException("trailing bytes after the deflate stream (second gzip member?)");
                }
            }
            // Trailer: CRC32 and ISIZE of the decompressed data.
            uint trailerIsize = BitConverter.ToUInt32(gz, gz.Length - 4);
            if (trailerIsize != (uint)expected)
                throw new InvalidDataException("gzip ISIZE trailer mismatch");
            if (BitConverter.ToUInt32(gz, gz.Length - 8) != Crc32.Compute(raw))
                throw new InvalidDataException("gzip CRC mismatch");
            return raw;
        }

        // Reads until the buffer is full or the stream ends.
        private static int ReadFully(Stream s, byte[] buf)
        {
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading. A short
            // total means the stream ended early, which Decode reports as an error.
            int total = 0;
            while (total < buf.Length)
            {
                int n = s.Read(buf, total, buf.Length - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }
    }
}
