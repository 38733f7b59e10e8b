namespace TelleTo.Contract
{
    /// <summary>
    /// CRC-32, IEEE 802.3 (the zlib / gzip polynomial, reflected: 0xEDB88320, initial value
    /// all-ones, final complement). Used for gzip trailer verification.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// Entry n is the register after byte n has been shifted through eight polynomial steps.
        /// </summary>
        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        public static uint Compute(byte[] data)
        {
            // An empty array gives 0, because the all-ones start is complemented back.
            return Update(0xFFFFFFFFu, data, 0, data.Length) ^ 0xFFFFFFFFu;
        }

        /// <summary>Continue a running (pre-final-XOR) CRC over a range.</summary>
        public static uint Update(uint crc, byte[] data, int offset, int count)
        {
            // Runs chain: Update over a, then over b, then XOR with all-ones equals Compute of a
            // followed by b.
            for (int i = offset; i < offset + count; i++)
            {
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
