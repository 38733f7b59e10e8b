using System;

namespace TelleTo.Contract
{
    /// <summary>
    /// Per-kind inbound body caps and content limits.
    /// </summary>
    public static class Caps
    {
        /// <summary>
        /// Default value of every LinkMessage.SchemaVersion.
        /// </summary>
        public const int SchemaVersion = 1;

        // Per-kind body caps.
        public const int CharacterMaxBytes = 2 * 1024 * 1024;
        public const int MapMaxBytes = 8 * 1024 * 1024;
        public const int ItemsMaxBytes = 12 * 1024 * 1024;
        public const int ContainersMaxBytes = 10 * 1024 * 1024;
        public const int RecipesMaxBytes = 12 * 1024 * 1024;
        public const int PortalsMaxBytes = 4 * 1024 * 1024;
        public const int BinaryMaxBytes = 16 * 1024 * 1024;

        // Bitmap limits.
        public const int BitmapDataMaxChars = 3_000_000;
        public const int BitmapDataMinChars = 28;
        public const int BitmapEdgeMin = 64;
        public const int BitmapEdgeMax = 4096;

        // Character and map limits.
        public const int EquipmentMax = 32;
        public const int InventoryItemsMax = 512;
        public const int GridEdgeMax = 32;
        public const int VanillaRows = 4;
        public const int SkillsMax = 128;
        public const int TrophiesMax = 1024;
        public const int KnownMax = 8192;
        public const int PinsMax = 2000;

        // Item and container entry counts.
        public const int ItemExportMax = 10_000;
        public const int ItemExportMin = 1;
        public const int ContainersMax = 4096;
        public const int ContainerItemsMax = 256;
        public const int ContainerSlotsMax = 4096;
        public const int ContainerEntriesMax = 50_000;

        public const int RecipesMax = 4096;
        public const int PiecesMax = 4096;
        public const int StationsMax = 256;
        public const int ProcessorsMax = 256;
        public const int ProcessesMax = 2048;
        public const int RequirementsMax = 16;
        public const int ProcessInputsMax = 8;
        public const int RecipeEntriesMax = 12_000;
        public const int StationLevelMax = 20;

        public const int PortalsMax = 4096;
        public const int PortalTagMaxChars = 64;
        public const int DeathsMax = 200;
        public const int DeathCountMax = 1_000_000;
        public const int TimestampMaxChars = 24;
        public const int WorldCoordMax = 32_768;
        public const int BinaryEdgeMax = 16_384;

        // Lowest SteamID64 of an individual account.
        public const string SteamId64Min = "76561197960265728";

        // Int64 bounds as decimal strings.
        public const string Int64Min = "-9223372036854775808";
        public const string Int64Max = "9223372036854775807";

        /// <summary>Decoded one-bit-per-cell mask size: ceil(w * h / 8).</summary>
        public static int BitmapBytes(int width, int height)
        {
            // Rounds up, so 100x3 = 300 cells takes 38 bytes. The long product cannot wrap before
            // the divide.
            return (int)(((long)width * height + 7) / 8);
        }

        /// <summary>
        /// Upper bound on a valid gzip member's total size for a mask of the given size.
        /// </summary>
        public static int BitmapMaxGzipBytes(int width, int height)
        {
            int raw = BitmapBytes(width, height);
            // Raw size plus one byte per 8, plus one per 64, plus 64. For 64x64: 512 + 64 + 8 + 64
            // = 648.
            return raw + (raw + 7) / 8 + (raw + 63) / 64 + 64;
        }

        /// <summary>
        /// The base64 length of the largest valid gzip member (4 * ceil(n / 3)).
        /// </summary>
        public static int BitmapMaxDataChars(int width, int height)
        {
            int gz = BitmapMaxGzipBytes(width, height);
            // For 64x64, 648 bytes gives 4 * 216 = 864 chars.
            return 4 * ((gz + 2) / 3);
        }

        /// <summary>Body cap for a message kind, or 0 for an unknown kind.</summary>
        public static int BodyCapFor(string kind)
        {
            // An unknown or null kind falls through to 0. BinaryMaxBytes has no kind here.
            switch (kind)
            {
                case "character": return CharacterMaxBytes;
                case "map": return MapMaxBytes;
                case "items": return ItemsMaxBytes;
                case "containers": return ContainersMaxBytes;
                case "recipes": return RecipesMaxBytes;
                case "portals": return PortalsMaxBytes;
                default: return 0;
            }
        }
    }
}
