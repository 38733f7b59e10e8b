/*
 * Declares the JSON contract for the character message and the value types it embeds. LinkMessage
 * holds the envelope fields at Order 0 to 5, and the message subclasses number their own fields
 * from 10. So when MessageJson serializes a message, the envelope comes first, then the body in
 * Order sequence. Lists and nested objects start as empty instances, so a message built without
 * setting them serializes as [] or an object rather than null. Members with no initializer
 * serialize as null, because MessageJson includes nulls, unless a property is marked to be left
 * out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    /// <summary>Common envelope: version fields plus the kind discriminator.</summary>
    public abstract class LinkMessage
    {
        /// <summary>
        /// Defaults to Caps.SchemaVersion, so a new message carries the contract version without
        /// setting it.
        /// </summary>
        [JsonProperty("schemaVersion", Order = 0)]
        public int SchemaVersion { get; set; } = Caps.SchemaVersion;

        [JsonProperty("serverId", Order = 1)]
        public string ServerId { get; set; }

        /// <summary>
        /// Kept as a string. MessageJson.Timestamp writes the matching UTC second-precision 'Z'
        /// form.
        /// </summary>
        [JsonProperty("capturedAt", Order = 2)]
        public string CapturedAt { get; set; }

        [JsonProperty("gameVersion", Order = 3)]
        public string GameVersion { get; set; }

        [JsonProperty("modVersion", Order = 4)]
        public string ModVersion { get; set; }

        /// <summary>
        /// Abstract and get-only: each subclass returns a fixed string. That string is the key
        /// Caps.BodyCapFor maps to a body cap; for example, "character" gives 2 MiB.
        /// </summary>
        [JsonProperty("kind", Order = 5)]
        public abstract string Kind { get; }
    }

    /// <summary>
    /// Character message: identity, equipment, inventory, skills, trophies, known items and
    /// recipes, and deaths.
    /// </summary>
    public sealed class CharacterMessage : LinkMessage
    {
        public override string Kind { get { return "character"; } }

        /// <summary>
        /// Starts non-null, so the identity object is written even when none of its fields are set.
        /// </summary>
        [JsonProperty("character", Order = 10)]
        public CharacterIdentity Character { get; set; } = new CharacterIdentity();

        [JsonProperty("equipment", Order = 11)]
        public List<EquippedItem> Equipment { get; set; } = new List<EquippedItem>();

        [JsonProperty("inventory", Order = 12)]
        public Inventory Inventory { get; set; } = new Inventory();

        [JsonProperty("skills", Order = 13)]
        public List<Skill> Skills { get; set; } = new List<Skill>();

        /// <summary>
        /// Trophies and the known-item and known-recipe lists are plain strings. Caps.TrophiesMax
        /// (1024) and Caps.KnownMax (8192) are the matching limits.
        /// </summary>
        [JsonProperty("trophies", Order = 14)]
        public List<string> Trophies { get; set; } = new List<string>();

        [JsonProperty("knownItems", Order = 15)]
        public List<string> KnownItems { get; set; } = new List<string>();

        [JsonProperty("knownRecipes", Order = 16)]
        public List<string> KnownRecipes { get; set; } = new List<string>();

        // Omitted when null.
        [JsonProperty("deaths", Order = 17, NullValueHandling = NullValueHandling.Ignore)]
        public List<DeathRecord> Deaths { get; set; }

        // null = no count available, omitted from the output.
        [JsonProperty("deathCount", Order = 18, NullValueHandling = NullValueHandling.Ignore)]
        public int? DeathCount { get; set; }
    }

    /// <summary>
    /// One death: the world it happened in, horizontal position x/z as doubles, and At as a
    /// timestamp string.
    /// </summary>
    public sealed class DeathRecord
    {
        [JsonProperty("worldUid", Order = 0)]
        public string WorldUid { get; set; }

        [JsonProperty("x", Order = 1)]
        public double X { get; set; }

        [JsonProperty("z", Order = 2)]
        public double Z { get; set; }

        [JsonProperty("at", Order = 3)]
        public string At { get; set; }
    }

    public sealed class CharacterIdentity
    {
        /// <summary>
        /// SteamId is a decimal string. Caps.SteamId64Min and the Int64 bound strings are also kept
        /// as strings for comparing such values.
        /// </summary>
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
    /// One item stack; durability and maxDurability may be null.
    /// </summary>
    public sealed class ItemStack
    {
        [JsonProperty("prefab", Order = 0)]
        public string Prefab { get; set; }

        [JsonProperty("stack", Order = 1)]
        public int Stack { get; set; }

        [JsonProperty("quality", Order = 2)]
        public int Quality { get; set; }

        [JsonProperty("variant", Order = 3)]
        public int Variant { get; set; }

        /// <summary>
        /// Durability and MaxDurability are nullable. Under MessageJson's settings a null is
        /// written as an explicit null, unlike Deaths and DeathCount, which are left out when null.
        /// </summary>
        [JsonProperty("durability", Order = 4)]
        public double? Durability { get; set; }

        [JsonProperty("maxDurability", Order = 5)]
        public double? MaxDurability { get; set; }
    }

    public static class EquipSlot
    {
        public const string Head = "head";
        public const string Chest = "chest";
        public const string Legs = "legs";
        public const string Shoulder = "shoulder";
        public const string Utility = "utility";
        public const string Trinket = "trinket";
        public const string RightHand = "rightHand";
        public const string LeftHand = "leftHand";
        public const string Ammo = "ammo";

        /// <summary>
        /// All gathers the nine slot strings declared above in one array.
        /// </summary>
        public static readonly string[] All =
        {
            Head, Chest, Legs, Shoulder, Utility, Trinket, RightHand, LeftHand, Ammo
        };
    }

    public sealed class EquippedItem
    {
        [JsonProperty("slot", Order = 0)]
        public string Slot { get; set; }

        [JsonProperty("item", Order = 1)]
        public ItemStack Item { get; set; }
    }

    /// <summary>Grid-row purpose values.</summary>
    public static class RowPurpose
    {
        public const string Equipment = "equipment";
        public const string Quickslot = "quickslot";
        public const string Extended = "extended";
        public const string Other = "other";

        /// <summary>
        /// All gathers the four purpose strings, the values GridExtraRow.Purpose is compared
        /// against.
        /// </summary>
        public static readonly string[] All = { Equipment, Quickslot, Extended, Other };
    }

    public sealed class GridExtraRow
    {
        /// <summary>
        /// Y is a row index of the inventory grid; Purpose labels what that row holds.
        /// </summary>
        [JsonProperty("y", Order = 0)]
        public int Y { get; set; }

        [JsonProperty("purpose", Order = 1)]
        public string Purpose { get; set; }
    }

    public sealed class InventoryGrid
    {
        [JsonProperty("width", Order = 0)]
        public int Width { get; set; }

        [JsonProperty("height", Order = 1)]
        public int Height { get; set; }

        /// <summary>
        /// Starts empty, so a grid with no extra rows serializes "extraRows": [].
        /// </summary>
        [JsonProperty("extraRows", Order = 2)]
        public List<GridExtraRow> ExtraRows { get; set; } = new List<GridExtraRow>();
    }

    /// <summary>
    /// One slot of the flat items list.
    /// </summary>
    public sealed class InventorySlot
    {
        /// <summary>
        /// X and Y place the slot in the grid described by Inventory.Grid; Equipped marks an item
        /// that is also worn.
        /// </summary>
        [JsonProperty("x", Order = 0)]
        public int X { get; set; }

        [JsonProperty("y", Order = 1)]
        public int Y { get; set; }

        [JsonProperty("equipped", Order = 2)]
        public bool Equipped { get; set; }

        [JsonProperty("item", Order = 3)]
        public ItemStack Item { get; set; }
    }

    public sealed class Inventory
    {
        [JsonProperty("grid", Order = 0)]
        public InventoryGrid Grid { get; set; } = new InventoryGrid();

        [JsonProperty("items", Order = 1)]
        public List<InventorySlot> Items { get; set; } = new List<InventorySlot>();
    }

    /// <summary>One skill with its level and accumulator.</summary>
    public sealed class Skill
    {
        [JsonProperty("id", Order = 0)]
        public string Id { get; set; }

        /// <summary>
        /// Level and Accumulator are doubles, so fractional progress survives serialization.
        /// </summary>
        [JsonProperty("level", Order = 1)]
        public double Level { get; set; }

        [JsonProperty("accumulator", Order = 2)]
        public double Accumulator { get; set; }
    }
}
