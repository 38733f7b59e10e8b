/*
 * Builds a PNG image from a raw RGBA buffer and reads the width and height back out of a PNG
 * header. EncodeRgba filters the rows, compresses them with ZlibCompress, then writes the
 * signature followed by IHDR, IDAT and IEND chunks through WriteChunk, with every multi-byte field
 * big-endian via WriteBE. TryReadSize checks only the signature and the IHDR chunk, and MakeRef
 * uses it to reject non-PNG input before it builds a BinaryRef carrying the SHA-256 hash, byte
 * length and size. ValidationIssue is a separate immutable path, code and message record.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    /// <summary>Minimal RGBA PNG encoder and header reader.</summary>
    public static class Png
    {
        public static byte[] EncodeRgba(byte[] rgba, int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            // The product is computed as long so that large dimensions cannot overflow int before
            // the comparison.
            if (rgba.Length != (long)width * height * 4) throw new ArgumentException("rgba length must be width*height*4");

            int stride = width * 4;
            // Each scanline takes one filter-type byte plus stride bytes; for width 3 the stride
            // is 12, so each raw row is 13 bytes.
            var raw = new byte[(stride + 1) * height];
            for (int row = 0; row < height; row++)
            {
                int src = row * stride;
                int dst = row * (stride + 1);
                raw[dst] = 2; // "Up" filter; the first row's predecessor is all zeros
                if (row == 0)
                {
                    Buffer.BlockCopy(rgba, src, raw, dst + 1, stride);
                }
                else
                {
                    for (int i = 0; i < stride; i++)
                        raw[dst + 1 + i] = (byte)(rgba[src + i] - rgba[src - stride + i]);
                }
            }
            byte[] idat = ZlibCompress(raw);

            using (var output = new MemoryStream())
            {
                output.Write(Signature, 0, Signature.Length);
                var header = new byte[13];
                WriteBE(header, 0, (uint)width);
                WriteBE(header, 4, (uint)height);
                header[8] = 8;  // bit depth
                header[9] = 6;  // colour type: RGBA
                header[10] = 0; // compression
                header[11] = 0; // filter method
                header[12] = 0; // no interlace
                WriteChunk(output, "IHDR", header);
                WriteChunk(output, "IDAT", idat);
                WriteChunk(output, "IEND", new byte[0]);
                return output.ToArray();
            }
        }

        public static bool TryReadSize(byte[] png, out int width, out int height)
        {
            width = height = 0;
            // 33 bytes is the smallest input that can hold the 8-byte signature and a full IHDR
            // chunk: 4 length bytes, 4 type bytes, 13 data bytes and a 4-byte CRC.
            if (png == null || png.Length < 33) return false;
            for (int i = 0; i < Signature.Length; i++)
                if (png[i] != Signature[i]) return false;
            // The IHDR data must be exactly 13 bytes long; the chunk CRC is not checked.
            if (ReadBE(png, 8) != 13u) return false;
            if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R') return false;

            uint w = ReadBE(png, 16);
            uint h = ReadBE(png, 20);
            // Zero sizes are rejected, as are values above int.MaxValue, because they would not
            // fit the int out parameters.
            if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) return false;
            width = (int)w;
            height = (int)h;
            return true;
        }

        public static BinaryRef MakeRef(byte[] png)
        {
            if (!TryReadSize(png, out int width, out int height))
                throw new InvalidDataException("not a PNG");
            return new BinaryRef
            {
                Sha256 = Sha256Hex(png),
                ByteLength = png.Length,
                ContentType = "image/png",
                Width = width,
                Height = height,
            };
        }

        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                var sb = new StringBuilder(64);
                // Writes lowercase hex, two characters per byte, which gives 64 characters for a
                // SHA-256 digest.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static byte[] ZlibCompress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // These two bytes form the zlib stream header, which DeflateStream does not write
                // because it produces raw deflate.
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                // leaveOpen is true so that disposing the DeflateStream flushes the compressed
                // data without closing output, which must still receive the trailer.
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    deflate.Write(data, 0, data.Length);

                // Adler-32 trailer
                uint s1 = 1, s2 = 0;
                // Adler-32 is computed over the uncompressed data; for example, the input {1, 2}
                // gives s1 = 4 and s2 = 6, so the trailer is 0x00060004.
                foreach (byte b in data)
                {
                    s1 = (s1 + b) % 65521u;
                    s2 = (s2 + s1) % 65521u;
                }
                var trailer = new byte[4];
                WriteBE(trailer, 0, (s2 << 16) | s1);
                output.Write(trailer, 0, 4);
                return output.ToArray();
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBE(length, 0, (uint)data.Length);
            s.Write(length, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);

            // The CRC covers the type bytes and the data, but not the length field; it starts at
            // all ones and the result is inverted.
            uint crc = Crc32.Update(uint.MaxValue, typeBytes, 0, 4);
            crc = Crc32.Update(crc, data, 0, data.Length) ^ uint.MaxValue;
            var crcBytes = new byte[4];
            WriteBE(crcBytes, 0, crc);
            s.Write(crcBytes, 0, 4);
        }

        private static void WriteBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        private static uint ReadBE(byte[] b, int o)
            => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    }

    public sealed class ValidationIssue
    {
        public string Path { get; }
        public string Code { get; }
        public string Message { get; }
        public ValidationIssue(string path, string code, string message)
        { Path = path; Code = code; Message = message; }
        /// <summary>
        /// An empty path is shown as "&lt;root&gt;".
        /// </summary>
        public override string ToString() => (Path.Length == 0 ? "<root>" : Path) + ": " + Code + " (" + Message + ")";
    }
}
