/*
 * Declares the mod's settings as shared static BepInEx config entries and binds each one, with its
 * section, key, default and description, to the given config file in a single Bind call. Every
 * field stays null until Bind has run, so Bind must come before any code reads a setting; after
 * that, readers use each entry's Value, which BepInEx loads from the file or seeds with the
 * default. Where a ConfigDescription carries an AcceptableValueRange, BepInEx clamps the stored
 * value into that range. The entries fall into server, upload, base map, client, items and
 * chest-dump groups, each in its own section of the file.
 */
using BepInEx.Configuration;

namespace TelleTo
{
    internal static class PluginConfig
    {
        // --- Server only ---
        public static ConfigEntry<string> BaseUrl;
        /// <summary>
        /// Holds a credential; its bound description promises it is never logged, so any code that
        /// prints settings must leave this entry out.
        /// </summary>
        public static ConfigEntry<string> ServerToken;
        public static ConfigEntry<string> ServerId;
        public static ConfigEntry<string> MessagesPath;
        public static ConfigEntry<string> BlobsPath;
        public static ConfigEntry<int> UploadIntervalSeconds;
        /// <summary>
        /// Both per-minute caps default to half the server-side limit (30 of 60, 10 of 20), and
        /// each range stops exactly at that limit, so a larger value in the file is clamped down to
        /// it rather than risking 429 replies.
        /// </summary>
        public static ConfigEntry<int> UploadMaxMessagesPerMinute;
        public static ConfigEntry<int> UploadMaxBlobsPerMinute;
        /// <summary>
        /// The default 10485760 is 10 × 1048576 bytes, i.e. 10 MiB; the range runs from 1 MiB
        /// (1048576) to 16 MiB (16777216). Unlike its neighbours this entry also applies on the
        /// client, through the items atlas.
        /// </summary>
        public static ConfigEntry<int> UploadMaxBlobBytes;
        public static ConfigEntry<bool> UploadGzip;
        public static ConfigEntry<string> SpoolDirectory;
        public static ConfigEntry<bool> TrustClientSteamId;
        public static ConfigEntry<bool> RequireExactModVersion;
        public static ConfigEntry<string> ItemsExportBy;
        public static ConfigEntry<string> WorldAllowlist;
        public static ConfigEntry<bool> BaseMapEnabled;
        /// <summary>
        /// With the default 4 rows per tick, a 2048-row map takes 2048 / 4 = 512 Update ticks to
        /// sample; a higher value shortens the render but puts more work into each tick.
        /// </summary>
        public static ConfigEntry<int> BaseMapRowsPerTick;
        /// <summary>
        /// Texture size and pixel size together fix the area covered: at the defaults, 2048 px × 12
        /// m = 24576 m per edge. Both must match the clients' minimap, so change them as a pair.
        /// </summary>
        public static ConfigEntry<int> BaseMapTextureSize;
        public static ConfigEntry<float> BaseMapPixelSizeMetres;

        // --- Client only ---
        public static ConfigEntry<bool> OptOut;
        public static ConfigEntry<bool> SendCharacter;
        public static ConfigEntry<bool> SendMap;
        /// <summary>
        /// Throttle bounds: character sends range from 5 s to 3600 s (one hour), and map sends from
        /// 30 s to 86400 s (one day).
        /// </summary>
        public static ConfigEntry<int> MinSecondsBetweenCharacter;
        public static ConfigEntry<int> MinSecondsBetweenMap;
        public static ConfigEntry<int> IconSize;
        // --- Dedicated-server-only chest-data dump ---
        public static ConfigEntry<bool> ChestsDumpOnStart;
        /// <summary>
        /// With the defaults, two dumps run: the first two minutes after start, the second 10
        /// minutes after the first one ends.
        /// </summary>
        public static ConfigEntry<int> ChestsDumpRuns;
        public static ConfigEntry<int> ChestsDumpRerunMinutes;
        public static ConfigEntry<string> ChestsDumpMaterials;

        /// <summary>
        /// Each section and key pair names the stored value in the file; editing either string
        /// orphans the old value and returns the entry to its default. The fields are reassigned on
        /// every call, so a later call with another file replaces all of them.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            BaseUrl = cfg.Bind("CalreVik", "BaseUrl", "",
                "Server only. Your CalreVik instance's base URL " +
                "(scheme + host, no trailing slash). Empty = uploads off.");
            ServerToken = cfg.Bind("CalreVik", "ServerToken", "",
                "Server only. Per-server bearer token issued by CalreVik " +
                "admin for THIS game server. Never logged.");
            ServerId = cfg.Bind("CalreVik", "ServerId", "",
                "Server only. CalreVik's id for this game server, issued with the token; " +
                "goes into every message.");
            // The default route keeps the {kind} placeholder that the description says is
            // substituted per message kind, so a custom path should keep the same token; BlobsPath
            // does the same with {sha256}.
            MessagesPath = cfg.Bind("CalreVik", "MessagesPath",
                "/api/plugins/valheim/link/messages/{kind}",
                "Server only. POST route for messages; {kind} is replaced by " +
                "character | map | items (ROK-1833). Change only to point at a mock on another path.");
            BlobsPath = cfg.Bind("CalreVik", "BlobsPath", "/api/plugins/valheim/link/blobs/{sha256}",
                "Server only. PUT route for PNG blobs; {sha256} is replaced (ROK-1833).");
            UploadIntervalSeconds = cfg.Bind("Upload", "IntervalSeconds", 5,
                new ConfigDescription(
                    "Server only. Minimum seconds between HTTP requests to CalreVik.",
                    new AcceptableValueRange<int>(1, 600)));
            UploadMaxMessagesPerMinute = cfg.Bind("Upload", "MaxMessagesPerMinute", 30,
                new ConfigDescription(
                    "Server only. Self-imposed message POSTs per minute; CalreVik allows 60 per server before 429.",
                    new AcceptableValueRange<int>(1, 60)));
            UploadMaxBlobsPerMinute = cfg.Bind("Upload", "MaxBlobsPerMinute", 10,
                new ConfigDescription(
                    "Server only. Self-imposed blob PUTs per minute; CalreVik allows 20 per server before 429.",
                    new AcceptableValueRange<int>(1, 20)));
            UploadMaxBlobBytes = cfg.Bind("Upload", "MaxBlobBytes", 10485760,
                new ConfigDescription(
                    "Largest PNG the mod will upload (bytes). 10 MiB while CalreVik's nginx caps bodies there (ROK-1850); the contract allows 16 MiB. Also bounds the client's atlas.",
                    new AcceptableValueRange<int>(1048576, 16777216)));
            UploadGzip = cfg.Bind("Upload", "Gzip", true,
                "Server only. Send message bodies with Content-Encoding: gzip.");
            SpoolDirectory = cfg.Bind("Upload", "SpoolDirectory", "",
                "Server only. Pending uploads + blob cache. Empty = <BepInEx>/TelleTo/spool.");
            TrustClientSteamId = cfg.Bind("Server", "TrustClientSteamId", false,
                "Server only. Accept the client's steamId claim when the peer's socket identity is not a SteamID64 (crossplay/PlayFab). Off = such peers are skipped.");
            RequireExactModVersion = cfg.Bind("Server", "RequireExactModVersion", false,
                "Server only. Reject clients whose mod version differs from the server's. Off (default): any client speaking the same RPC protocol is accepted and its version is logged, so server-side updates never force a modpack update.");
            // The default "admins" is one of the three values in the AcceptableValueList, which
            // BepInEx uses to restrict what this entry accepts.
            ItemsExportBy = cfg.Bind("Server", "ItemsExportBy", "admins",
                new ConfigDescription(
                    "Server only. Which clients may produce the items export when asked: admins | anyone | nobody.",
                    new AcceptableValueList<string>("admins", "anyone", "nobody")));
            WorldAllowlist = cfg.Bind("Server", "WorldAllowlist", "",
                "Server only. Comma-separated world names (case-insensitive) this server links to CalreVik; empty = every world. When the loaded world is not listed the link stays idle: no base map, clients are told the world is not linked, nothing is spooled or uploaded. Set it to your production world when the same server is sometimes booted into a test world.");
            BaseMapEnabled = cfg.Bind("BaseMap", "Enabled", true,
                "Server only. Render the world's base map PNG once per (world, game version).");
            BaseMapRowsPerTick = cfg.Bind("BaseMap", "RowsPerTick", 4,
                new ConfigDescription(
                    "Server only. Rows rendered per Update tick (time-slicing; 2048 rows at 4/tick ≈ 10 s of ticks).",
                    new AcceptableValueRange<int>(1, 256)));
            BaseMapTextureSize = cfg.Bind("BaseMap", "TextureSize", 2048,
                new ConfigDescription(
                    "Server only. Edge of the rendered base map in pixels; must equal the clients' minimap textureSize (vanilla 2048) or the map is sent without a base map.",
                    new AcceptableValueRange<int>(64, 4096)));
            BaseMapPixelSizeMetres = cfg.Bind("BaseMap", "PixelSizeMetres", 12f,
                new ConfigDescription(
                    "Server only. World metres per base-map pixel; must equal the clients' minimap pixel size (vanilla 12).",
                    new AcceptableValueRange<float>(0.5f, 256f)));

            // OptOut is separate from SendCharacter and SendMap; per its description, true
            // suppresses every client send whatever those two are set to.
            OptOut = cfg.Bind("Client", "OptOut", false,
                "Client only. PER-PLAYER OPT-OUT: when true this game client sends nothing " +
                "to the server (no character, map or items data).");
            SendCharacter = cfg.Bind("Client", "SendCharacter", true,
                "Client only. Send the character summary on save/logout/quit.");
            SendMap = cfg.Bind("Client", "SendMap", true,
                "Client only. Send explored map + pins on save/logout/quit when they changed.");
            MinSecondsBetweenCharacter = cfg.Bind("Client", "MinSecondsBetweenCharacter", 30,
                new ConfigDescription("Client only. Throttle for character sends.", new AcceptableValueRange<int>(5, 3600)));
            MinSecondsBetweenMap = cfg.Bind("Client", "MinSecondsBetweenMap", 300,
                new ConfigDescription("Client only. Throttle for map sends.", new AcceptableValueRange<int>(30, 86400)));
            // The atlas grows with the square of this edge: 128 px icons take four times the
            // pixels of the default 64, which is why the size limit from UploadMaxBlobBytes can
            // come into play.
            IconSize = cfg.Bind("Items", "IconSize", 64,
                new ConfigDescription(
                    "Client only. Icon edge in pixels for the items atlas (reduced automatically if the PNG would exceed 16 MiB).",
                    new AcceptableValueRange<int>(16, 128)));
            ChestsDumpOnStart = cfg.Bind("Chests", "Dump", true,
                "Dedicated server only (not single-player or self-hosted worlds). DIAGNOSTIC for the planned chest-inventory capture (docs/design-chests.md §7), on by default: 2 minutes after every start, log what the server can read from every container (lines start 'RLVL: chestdump'). Logs only; uploads nothing, so it also runs on a world that is not in [Server] WorldAllowlist. Set false to skip it. (Replaces DumpOnStart, which is ignored.)");
            ChestsDumpRuns = cfg.Bind("Chests", "DumpRuns", 2,
                new ConfigDescription(
                    "Dedicated server only. How many dumps to run after each start when Dump is on; every dump after the first also reports what changed since the previous one.",
                    new AcceptableValueRange<int>(1, 6)));
            ChestsDumpRerunMinutes = cfg.Bind("Chests", "DumpRerunMinutes", 10,
                new ConfigDescription(
                    "Dedicated server only. Minutes between dumps (from the end of one to the start of the next).",
                    new AcceptableValueRange<int>(1, 120)));
            // Stored as one plain string with no acceptable-value check, so splitting on commas
            // and keeping to the five-name limit are left to whatever code reads this entry.
            ChestsDumpMaterials = cfg.Bind("Chests", "DumpMaterials", "Wood,Stone,Resin",
                "Dedicated server only. Comma-separated item prefab names (up to 5) whose totals over all player-built containers each dump prints, to compare with what you see in the chests.");
        }
    }
}
