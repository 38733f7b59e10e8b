/*
 * Declares the wire bodies for three kinds of message: character, map and items. Each sealed
 * message class derives from LinkMessage, fixes its Kind string and adds its own body properties.
 * All properties are Newtonsoft.Json-mapped with explicit names and Order values. Header fields
 * take Order 0–5 and body fields start at 10, so the shared header is always emitted ahead of the
 * body. Lists and most nested objects start non-null, so a freshly built message serializes them
 * as [] or {} instead of null. Only ItemIcon has factory methods.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    /// <summary>
    /// Base of every envelope; JSON order is schemaVersion, serverId, capturedAt, gameVersion,
    /// modVersion, then kind, because Order decides placement rather than declaration order.
    /// </summary>
    public abstract class LinkMessage
    {
        /// <summary>Revision = <see cref="Caps.SchemaVersion"/> (1).</summary>
        [JsonProperty("schemaVersion", Order = 0)]
        public int SchemaVersion { get; set; } = Caps.SchemaVersion;

        /// <summary>Discriminator: character | map | items.</summary>
        [JsonProperty("kind", Order = 5)]
        public abstract string Kind { get; }

        /// <summary>The key of the configured server; null when unset.</summary>
        [JsonProperty("serverId", Order = 1)]
        public string ServerId { get; set; }

        /// <summary>When the mod captured this body (UTC, wire timestamp form).</summary>
        [JsonProperty("capturedAt", Order = 2)]
        public string CapturedAt { get; set; }

        /// <summary>
        /// A free string; nothing in these types constrains its format.
        /// </summary>
        [JsonProperty("gameVersion", Order = 3)]
        public string GameVersion { get; set; }

        /// <summary>Which build of the mod produced this body.</summary>
        [JsonProperty("modVersion", Order = 4)]
        public string ModVersion { get; set; }
    }

    // ---------------------------------------------------------------------- character

    public sealed class CharacterMessage : LinkMessage
    {
        /// <summary>
        /// Matches the "character" case of Caps.BodyCapFor, so these bodies get the 2 MiB cap.
        /// </summary>
        public override string Kind => "character";

        /// <summary>
        /// Starts as an empty identity rather than null, so the "character" object is always
        /// present on the wire.
        /// </summary>
        [JsonProperty("character", Order = 10)]
        public CharacterIdentity Character { get; set; } = new CharacterIdentity();

        /// <summary>One entry per slot of <see cref="EquipSlot.All"/>, in that order.</summary>
        [JsonProperty("equipment", Order = 11)]
        public List<EquippedItem> Equipment { get; set; } = new List<EquippedItem>();

        /// <summary>
        /// Starts with an empty grid and item list, so "inventory" is never null unless replaced.
        /// </summary>
        [JsonProperty("inventory", Order = 12)]
        public Inventory Inventory { get; set; } = new Inventory();

        /// <summary>
        /// Caps.SkillsMax (128) names the bound for this list.
        /// </summary>
        [JsonProperty("skills", Order = 13)]
        public List<Skill> Skills { get; set; } = new List<Skill>();

        /// <summary>
        /// Caps.TrophiesMax (1024) names the bound for this list.
        /// </summary>
        [JsonProperty("trophies", Order = 14)]
        public List<string> Trophies { get; set; } = new List<string>();

        /// <summary>
        /// Caps.KnownMax (8192) names the bound for known lists.
        /// </summary>
        [JsonProperty("knownItems", Order = 15)]
        public List<string> KnownItems { get; set; } = new List<string>();

        /// <summary>
        /// Shares Caps.KnownMax (8192) with KnownItems.
        /// </summary>
        [JsonProperty("knownRecipes", Order = 16)]
        public List<string> KnownRecipes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Every identifier is a string. Caps.SteamId64Min is likewise a decimal string for range
    /// checks on SteamId.
    /// </summary>
    public sealed class CharacterIdentity
    {
        [JsonProperty("steamId", Order = 0)]
        public string SteamId { get; set; }
        [JsonProperty("playerId", Order = 1)]
        public string PlayerId { get; set; }
        [JsonProperty("name", Order = 2)]
        public string Name { get; set; }
        [JsonProperty("worldUid", Order = 3)]
        public string WorldUid { get; set; }
        [JsonProperty("worldName", Order = 4)]
        public string WorldName { get; set; }
    }

    /// <summary>
    /// An item instance.
    /// </summary>
    public sealed class ItemStack
    {
        /// <summary>The item's prefab name.</summary>
        [JsonProperty("prefab", Order = 0)]
        public string Prefab { get; set; }
        /// <summary>
        /// Count of items in this stack.
        /// </summary>
        [JsonProperty("stack", Order = 1)]
        public int Stack { get; set; }
        /// <summary>
        /// Item quality level as an int.
        /// </summary>
        [JsonProperty("quality", Order = 2)]
        public int Quality { get; set; }
        /// <summary>
        /// Variant index as an int.
        /// </summary>
        [JsonProperty("variant", Order = 3)]
        public int Variant { get; set; }
        /// <summary>
        /// Nullable, so an item without durability can carry null instead of a fake 0.
        /// </summary>
        [JsonProperty("durability", Order = 4)]
        public double? Durability { get; set; }
        [JsonProperty("maxDurability", Order = 5)]
        public double? MaxDurability { get; set; }
    }

    /// <summary>
    /// Holds the slot names used on the wire. All gives the canonical order that
    /// CharacterMessage.Equipment follows.
    /// </summary>
    public static class EquipSlot
    {
        /// <summary>
        /// Two-word slots use camelCase ("rightHand", "leftHand"); single-word slots are lowercase.
        /// </summary>
        public const string Head = "head";
        public const string Chest = "chest";
        public const string Legs = "legs";
        public const string Shoulder = "shoulder";
        public const string Utility = "utility";
        public const string Trinket = "trinket";
        public const string RightHand = "rightHand";
        public const string LeftHand = "leftHand";
        public const string Ammo = "ammo";

        /// <summary>The fixed canonical slot order.</summary>
        public static readonly string[] All =
        {
            Head, Chest, Legs, Shoulder, Utility, Trinket, RightHand, LeftHand, Ammo,
        };
    }

    /// <summary>
    /// Pairs a slot name with whatever occupies it.
    /// </summary>
    public sealed class EquippedItem
    {
        /// <summary>
        /// Expected to be one of the EquipSlot constants.
        /// </summary>
        [JsonProperty("slot", Order = 0)]
        public string Slot { get; set; }
        /// <summary>Null = empty slot.</summary>
        [JsonProperty("item", Order = 1)]
        public ItemStack Item { get; set; }
    }

    /// <summary>What an extra grid row is.</summary>
    public static class RowPurpose
    {
        public const string Equipment = "equipment";
        public const string Quickslot = "quickslot";
        public const string Extended = "extended";
        public const string Other = "other";
        /// <summary>
        /// Lists the four legal purpose strings.
        /// </summary>
        public static readonly string[] All = { Equipment, Quickslot, Extended, Other };
    }

    /// <summary>
    /// Tags one grid row beyond the main inventory with its purpose.
    /// </summary>
    public sealed class GridExtraRow
    {
        /// <summary>
        /// Caps.GridEdgeMax (32) bounds this row index.
        /// </summary>
        [JsonProperty("y", Order = 0)]
        public int Y { get; set; }
        /// <summary>One of <see cref="RowPurpose.All"/> — never inferred from y.</summary>
        [JsonProperty("purpose", Order = 1)]
        public string Purpose { get; set; }
    }

    /// <summary>
    /// Describes the size of the inventory grid.
    /// </summary>
    public sealed class InventoryGrid
    {
        /// <summary>
        /// Caps.GridEdgeMax (32) bounds width and height.
        /// </summary>
        [JsonProperty("width", Order = 0)]
        public int Width { get; set; }
        [JsonProperty("height", Order = 1)]
        public int Height { get; set; }
        /// <summary>Present and empty when there are no extra rows.</summary>
        [JsonProperty("extraRows", Order = 2)]
        public List<GridExtraRow> ExtraRows { get; set; } = new List<GridExtraRow>();
    }

    /// <summary>
    /// One grid cell; X and Y are also bounded by Caps.GridEdgeMax.
    /// </summary>
    public sealed class InventorySlot
    {
        /// <summary>Column, 0 .. width-1.</summary>
        [JsonProperty("x", Order = 0)]
        public int X { get; set; }

        /// <summary>Row: y=0 top … y=height-1 bottom.</summary>
        [JsonProperty("y", Order = 1)]
        public int Y { get; set; }
        /// <summary>
        /// Marks a cell whose item is currently equipped.
        /// </summary>
        [JsonProperty("equipped", Order = 2)]
        public bool Equipped { get; set; }
        /// <summary>Null = empty cell.</summary>
        [JsonProperty("item", Order = 3)]
        public ItemStack Item { get; set; }
    }

    /// <summary>
    /// Grid layout plus the items positioned in it.
    /// </summary>
    public sealed class Inventory
    {
        /// <summary>The grid space the items list is positioned in.</summary>
        [JsonProperty("grid", Order = 0)]
        public InventoryGrid Grid { get; set; } = new InventoryGrid();

        /// <summary>
        /// Caps.InventoryItemsMax (512) names the bound for this list.
        /// </summary>
        [JsonProperty("items", Order = 1)]
        public List<InventorySlot> Items { get; set; } = new List<InventorySlot>();
    }

    /// <summary>
    /// A single skill entry.
    /// </summary>
    public sealed class Skill
    {
        /// <summary>The engine skill name ("Swords").</summary>
        [JsonProperty("id", Order = 0)]
        public string Id { get; set; }
        /// <summary>Skill level; may be fractional.</summary>
        [JsonProperty("level", Order = 1)]
        public double Level { get; set; }
        /// <summary>Progress toward the next level, kept separate from the level.</summary>
        [JsonProperty("accumulator", Order = 2)]
        public double Accumulator { get; set; }
    }

    // ---------------------------------------------------------------------- map

    public sealed class MapMessage : LinkMessage
    {
        /// <summary>
        /// Matches the "map" case of Caps.BodyCapFor, so these bodies get the 8 MiB cap.
        /// </summary>
        public override string Kind => "map";

        /// <summary>
        /// Just the three identifiers that tie a map to a character and world.
        /// </summary>
        [JsonProperty("character", Order = 10)]
        public MapCharacterRef Character { get; set; } = new MapCharacterRef();

        /// <summary>
        /// Starts as an empty grid object rather than null.
        /// </summary>
        [JsonProperty("grid", Order = 11)]
        public MapGrid Grid { get; set; } = new MapGrid();

        /// <summary>
        /// Not initialized, so it stays null until set. Bitset.Encode builds one: a 100×100 mask
        /// packs to ceil(10000/8) = 1250 bytes before gzip.
        /// </summary>
        [JsonProperty("explored", Order = 12)]
        public ExploredBitmap Explored { get; set; }

        /// <summary>
        /// Same bitmap form as Explored; also null until set.
        /// </summary>
        [JsonProperty("sharedExplored", Order = 13)]
        public ExploredBitmap SharedExplored { get; set; }

        /// <summary>
        /// Caps.PinsMax (2000) names the bound for this list.
        /// </summary>
        [JsonProperty("pins", Order = 14)]
        public List<MapPin> Pins { get; set; } = new List<MapPin>();

        /// <summary>
        /// Optional reference to a binary image; null when unset.
        /// </summary>
        [JsonProperty("baseMap", Order = 15)]
        public BinaryRef BaseMap { get; set; }
    }

    /// <summary>
    /// Smaller identity than CharacterIdentity: it has no name or world name.
    /// </summary>
    public sealed class MapCharacterRef
    {
        /// <summary>
        /// Same string form as CharacterIdentity.SteamId.
        /// </summary>
        [JsonProperty("steamId", Order = 0)]
        public string SteamId { get; set; }
        [JsonProperty("playerId", Order = 1)]
        public string PlayerId { get; set; }
        [JsonProperty("worldUid", Order = 2)]
        public string WorldUid { get; set; }
    }

    /// <summary>
    /// Scale information for the map texture.
    /// </summary>
    public sealed class MapGrid
    {
        /// <summary>
        /// Texture size in pixels.
        /// </summary>
        [JsonProperty("textureSize", Order = 0)]
        public int TextureSize { get; set; }

        /// <summary>
        /// Map metres covered by one pixel.
        /// </summary>
        [JsonProperty("pixelSizeMetres", Order = 1)]
        public double PixelSizeMetres { get; set; }
    }

    /// <summary>
    /// The packed LSB0 bitmap, gzipped then base64-encoded.
    /// <c>encoding</c> is a stored label, not a free mode; a consumer must reject unknown encodings.
    /// </summary>
    public sealed class ExploredBitmap
    {
        /// <summary>
        /// The only encoding label this contract defines; Bitset.Encode's objects inherit it
        /// through the property default.
        /// </summary>
        public const string EncodingName = "gzip+base64-bitset-lsb0";

        /// <summary>
        /// Defaults to EncodingName. A reader comparing against that constant can reject anything
        /// else.
        /// </summary>
        [JsonProperty("encoding", Order = 0)]
        public string Encoding { get; set; } = EncodingName;
        /// <summary>
        /// Caps bounds each edge to 64..4096, and there is no area cap. Data must unpack to exactly
        /// Caps.BitmapBytes(width, height) bytes.
        /// </summary>
        [JsonProperty("width", Order = 1)]
        public int Width { get; set; }
        [JsonProperty("height", Order = 2)]
        public int Height { get; set; }
        /// <summary>
        /// Base64 text of a gzip member. For 100×100 the raw data is 1250 bytes.
        /// Caps.BitmapMaxGzipBytes then gives 1250+157+20+64 = 1491. Caps.BitmapMaxDataChars gives
        /// 4*((1491+2)/3) = 1988 characters.
        /// </summary>
        [JsonProperty("data", Order = 3)]
        public string Data { get; set; }
    }

    /// <summary>
    /// Order puts "type" before "label" in the JSON, even though Label is declared first.
    /// </summary>
    public sealed class MapPin
    {
        /// <summary>Human name — may be "".</summary>
        [JsonProperty("label", Order = 1)]
        public string Label { get; set; } = "";
        /// <summary>The pin's icon type.</summary>
        [JsonProperty("type", Order = 0)]
        public string Type { get; set; }
        /// <summary>World-space coordinates.</summary>
        [JsonProperty("x", Order = 2)]
        public double X { get; set; }
        /// <summary>
        /// X and Z are world-space coordinates; Caps.WorldCoordMax (32768) names their bound.
        /// </summary>
        [JsonProperty("z", Order = 3)]
        public double Z { get; set; }
        /// <summary>
        /// The pin's checked flag.
        /// </summary>
        [JsonProperty("checked", Order = 4)]
        public bool Checked { get; set; }
        /// <summary>
        /// The pin's shared flag.
        /// </summary>
        [JsonProperty("shared", Order = 5)]
        public bool Shared { get; set; }
    }

    /// <summary>
    /// Emitted as sha256, byteLength, contentType, width, height, which is the Order sequence, not
    /// declaration order.
    /// </summary>
    public sealed class BinaryRef
    {
        [JsonProperty("contentType", Order = 2)]
        public string ContentType { get; set; } = "image/png";
        /// <summary>
        /// An int is enough here, since Caps.BinaryMaxBytes (16 MiB) is far below int.MaxValue.
        /// </summary>
        [JsonProperty("byteLength", Order = 1)]
        public int ByteLength { get; set; }
        /// <summary>SHA-256 of the blob.</summary>
        [JsonProperty("sha256", Order = 0)]
        public string Sha256 { get; set; }
        /// <summary>Image size in pixels.</summary>
        [JsonProperty("width", Order = 3)]
        public int Width { get; set; }
        /// <summary>
        /// Caps.BinaryEdgeMax (16384) names the bound for Width and Height.
        /// </summary>
        [JsonProperty("height", Order = 4)]
        public int Height { get; set; }
    }

    // ---------------------------------------------------------------------- items

    public sealed class ItemsMessage : LinkMessage
    {
        /// <summary>
        /// Matches the "items" case of Caps.BodyCapFor, so these bodies get the 12 MiB cap.
        /// </summary>
        public override string Kind => "items";

        /// <summary>The capture locale's language tag (<c>en</c>, <c>de</c>, …) — it
        /// labels the localized <c>name</c> strings.</summary>
        [JsonProperty("locale", Order = 10)]
        public string Locale { get; set; }

        /// <summary>The item sprite sheet.</summary>
        [JsonProperty("atlas", Order = 11)]
        public BinaryRef Atlas { get; set; }

        /// <summary>
        /// Caps.ItemExportMin (1) and ItemExportMax (10000) bound the entry count; an empty export
        /// is outside them.
        /// </summary>
        [JsonProperty("items", Order = 12)]
        public List<ItemDefinition> Items { get; set; } = new List<ItemDefinition>();
    }

    /// <summary>One item definition.</summary>
    public sealed class ItemDefinition
    {
        /// <summary>The catalog key.</summary>
        [JsonProperty("prefab", Order = 0)]
        public string Prefab { get; set; }

        /// <summary>The localized display name.</summary>
        [JsonProperty("name", Order = 1)]
        public string Name { get; set; }

        /// <summary>The game's item type name.</summary>
        [JsonProperty("category", Order = 2)]
        public string Category { get; set; }

        /// <summary>
        /// Largest stack this item allows.
        /// </summary>
        [JsonProperty("maxStack", Order = 3)]
        public int MaxStack { get; set; }

        /// <summary>
        /// Highest quality this item reaches.
        /// </summary>
        [JsonProperty("maxQuality", Order = 4)]
        public int MaxQuality { get; set; }

        /// <summary>
        /// Number of variants this item has.
        /// </summary>
        [JsonProperty("variants", Order = 5)]
        public int Variants { get; set; }

        /// <summary>Where this item's sprite lives.</summary>
        [JsonProperty("icon", Order = 6)]
        public ItemIcon Icon { get; set; }
    }

    /// <summary>
    /// Where an item's sprite lives: a region of the atlas, or a file.
    /// </summary>
    public sealed class ItemIcon
    {
        /// <summary>"atlas" or "file".</summary>
        [JsonProperty("kind", Order = 0)]
        public string Kind { get; set; }

        /// <summary>Atlas region (x, y, w, h).</summary>
        [JsonProperty("x", Order = 1, NullValueHandling = NullValueHandling.Ignore)]
        public int? X { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore on each icon field overrides any serializer-wide Include. An
        /// unset field is therefore left out rather than written as null.
        /// </summary>
        [JsonProperty("y", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public int? Y { get; set; }

        /// <summary>
        /// Width of the atlas region; omitted when null.
        /// </summary>
        [JsonProperty("w", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public int? W { get; set; }

        /// <summary>
        /// Height of the atlas region; omitted when null.
        /// </summary>
        [JsonProperty("h", Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public int? H { get; set; }

        /// <summary>Runtime-loaded file path.</summary>
        [JsonProperty("file", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public string File { get; set; }

        /// <summary>Reference to the icon's image blob.</summary>
        [JsonProperty("blob", Order = 6, NullValueHandling = NullValueHandling.Ignore)]
        public BinaryRef Blob { get; set; }

        /// <summary>
        /// Leaves File and Blob null, so an atlas icon serializes with only kind, x, y, w and h.
        /// </summary>
        public static ItemIcon Atlas(int x, int y, int w, int h) => new ItemIcon { Kind = "atlas", X = x, Y = y, W = w, H = h };

        /// <summary>
        /// Leaves X, Y, W and H null, so a file icon has no atlas fields. With the default blob
        /// argument, "blob" is omitted too.
        /// </summary>
        public static ItemIcon FromFile(string file, BinaryRef blob = null) => new ItemIcon { Kind = "file", File = file, Blob = blob };
    }
}
