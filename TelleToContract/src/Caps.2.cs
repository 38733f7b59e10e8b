namespace TelleTo.Contract
{
    /// <summary>
    /// The envelope caps — the wire contract's size and count limits.
    /// A body over its kind's cap is REJECTED, never truncated.
    /// </summary>
    public static class Caps
    {
        /// <summary>The contract revision both ends must agree on.</summary>
        public const int SchemaVersion = 1;

        // ---- body caps ---------------------------------------------------------------------------------------

        public const int CharacterMaxBytes = 2 * 1024 * 1024;   // 2 MiB
        /// <summary>
        /// Each cap is in bytes of the envelope body; BodyCapFor is the lookup that applies them by
        /// kind.
        /// </summary>
        public const int MapMaxBytes = 8 * 1024 * 1024;         // 8 MiB
        public const int ItemsMaxBytes = 12 * 1024 * 1024;      // 12 MiB
        public const int ContainersMaxBytes = 10 * 1024 * 1024; // 10 MiB
        public const int RecipesMaxBytes = 12 * 1024 * 1024;    // 12 MiB
        /// <summary>
        /// BodyCapFor never returns this; it is not a message kind.
        /// </summary>
        public const int BinaryMaxBytes = 16 * 1024 * 1024;     // 16 MiB, binary blobs

        // ---- structural caps ---------------------------------------------------------------------------------

        /// <summary>base64 character cap on the map bitmap text — a cheap gate before any byte conversion.</summary>
        public const int BitmapDataMaxChars = 3_000_000;

        /// <summary>
        /// Just above the base64 length of an 18-byte minimal gzip member (24 chars).
        /// </summary>
        public const int BitmapDataMinChars = 28; // anything shorter is truncation/garbage

        /// <summary>Per-edge dimension bounds of the explored bitmap; there is no area cap.</summary>
        public const int BitmapEdgeMin = 64;
        /// <summary>
        /// At 4096×4096 the raw mask is 2 MiB, well under MapMaxBytes once compressed and
        /// base64-encoded.
        /// </summary>
        public const int BitmapEdgeMax = 4096;

        public const int EquipmentMax = 32;
        public const int InventoryItemsMax = 512;
        public const int GridEdgeMax = 32;   // inventory.grid.width/height + inventory.grid.extraRows[].y; also bounds InventorySlot.X/Y
        /// <summary>
        /// Rows at y ≥ VanillaRows are the ones GridExtraRow describes.
        /// </summary>
        public const int VanillaRows = 4;    // rows of the fixed main inventory grid; every extra row past this is something else
        public const int SkillsMax = 128;
        public const int TrophiesMax = 1024;
        public const int KnownMax = 8192;
        public const int PinsMax = 2000;
        public const int ItemExportMax = 10_000;  // entries in an items export
        public const int ItemExportMin = 1;       // an empty export is rejected

        public const int ContainersMax = 4096;     // captured containers
        public const int ContainerItemsMax = 256;  // items per container
        public const int ContainerSlotsMax = 4096;
		/// <summary>
		/// Caps the total across containers, which is far below ContainersMax × ContainerItemsMax.
		/// </summary>
		public const int ContainerEntriesMax = 50_000; // containers × their items
        public const int RecipesMax = 4096;        // captured pieces
        public const int PiecesMax = 4096;
        public const int StationsMax = 256;        // per piece
        public const int ProcessorsMax = 256;      // per piece
        public const int ProcessesMax = 2048;      // per piece
        public const int RequirementsMax = 16;
        public const int ProcessInputsMax = 8;
        public const int RecipeEntriesMax = 12_000;
        /// <summary>
        /// 0 is a sentinel, not a level, so a validator must allow 0 and 1..20.
        /// </summary>
        public const int StationLevelMax = 20;     // legal station level 1..this, plus the 0 sentinel
        public const int TimestampMaxChars = 24;   // pre-parse cheap gate on timestamp length
        public const int WorldCoordMax = 32768;    // bound on MapPin.X/Z
        public const int BinaryEdgeMax = 16384;    // edge bound for binary images

        /// <summary>
        /// Kept as a string so it can be compared digit-wise against a wire value without parsing
        /// it.
        /// </summary>
        public const string SteamId64Min = "76561197960265728"; // lowest individual-account Steam64

        /// <summary>
        /// Range checks compare decimal text against these bounds, so an out-of-range number is
        /// caught before it can overflow a long.
        /// </summary>
        public const string Int64Min = "-9223372036854775808";  // decimal bounds of a wire long, for overflow-safe range checks
        public const string Int64Max = "9223372036854775807";

        /// <summary>LSB0 bitmap byte count for a grid: ceil(w*h/8).</summary>
        public static int BitmapBytes(int width, int height) => (int)(((long)width * height + 7) / 8);

        /// <summary>
        /// The size-tied compressed cap: the raw byte count plus deflate and gzip overhead. The decompression-bomb bound
        /// comes from the header's dimensions, not from an unrelated hard-coded number.
        /// </summary>
        public static int BitmapMaxGzipBytes(int width, int height)
        {
            int raw = BitmapBytes(width, height);
            // For 64×64: raw 512, plus 64 + 9 + 64 gives 649 bytes; the raw / 8 term covers
            // deflate's stored-block worst case.
            return raw + (raw + 7) / 8 + (raw + 63) / BitmapEdgeMin + BitmapEdgeMin;
        }

        /// <summary>The base64-text cap that admits every payload under <see cref="BitmapMaxGzipBytes"/>.</summary>
        public static int BitmapMaxDataChars(int width, int height)
        {
            int gz = BitmapMaxGzipBytes(width, height);
            // The base64 length with padding: 649 bytes gives 4 × 217 = 868 chars.
            return 4 * ((gz + 2) / 3);
        }

        /// <summary>
        /// The envelope cap for a kind.
        /// </summary>
        /// <returns>Bytes of cap, or 0 for a kind this revision doesn't ingest.</returns>
        public static int BodyCapFor(string kind)
        {
            // Returning 0 means the kind is unknown; a caller must treat 0 as a rejection, not as
            // no limit.
            switch (kind)
            {
                case "character": return CharacterMaxBytes;
                case "map": return MapMaxBytes;
                case "items": return ItemsMaxBytes;
                case "containers": return ContainersMaxBytes;
                case "recipes": return RecipesMaxBytes;
                default: return 0;
            }
        }
    }
}
