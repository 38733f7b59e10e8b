using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    // ---------------------------------------------------------------
    // Recipes (state family, versioned, events-only)
    // ---------------------------------------------------------------

    /// <summary>
    /// Complete crafting catalogue of one Valheim install: crafting stations, recipes,
    /// buildable pieces, and production stations with their processes. Send values as-is;
    /// unknown JSON fields must be ignored by consumers.
    /// </summary>
    public sealed class RecipesMessage : LinkMessage
    {
        public override string Kind => "recipes";

        /// <summary>Current Localization language ("en", "de", ...) used for translated names.</summary>
        [JsonProperty("locale", Order = 10)] public string Locale { get; set; }

        /// <summary>The shared icon sheet: one PNG holding every icon in the catalogue. Icons
        /// reference it by rect. Absent -> consumers draw names only.</summary>
        [JsonProperty("atlas", Order = 11)] public BinaryRef Atlas { get; set; }

        /// <summary>
        /// Orders 12 to 16 fix the wire sequence of the catalogue lists. Each list starts empty so
        /// a sender can Add without null checks, though an explicit JSON null still replaces the
        /// list.
        /// </summary>
        [JsonProperty("stations", Order = 12)]
        public List<CraftingStationDef> Stations { get; set; } = new List<CraftingStationDef>();

        [JsonProperty("recipes", Order = 13)]
        public List<RecipeDef> Recipes { get; set; } = new List<RecipeDef>();

        [JsonProperty("pieces", Order = 14)]
        public List<PieceDef> Pieces { get; set; } = new List<PieceDef>();

        /// <summary>Production stations (smelters, kilns, ...) and their processes.</summary>
        [JsonProperty("processors", Order = 15)]
        public List<ProcessorDef> Processors { get; set; } = new List<ProcessorDef>();

        /// <summary>
        /// Processes are a flat list beside processors, and each entry names its processor instead
        /// of nesting under it.
        /// </summary>
        [JsonProperty("processes", Order = 16)]
        public List<ProcessDef> Processes { get; set; } = new List<ProcessDef>();
    }

    /// <summary>A sprite's rect inside an icon sheet PNG (y from the image top). <c>kind</c>
    /// names the sheet, "atlas" by default.</summary>
    public sealed class AtlasIcon
    {
        /// <summary>
        /// Without an explicit kind the icon points at the shared sheet. Because y counts from the
        /// top, a bottom-origin consumer uses sheetHeight - y - h: on a 512-high sheet, y 0 and h
        /// 32 become 480.
        /// </summary>
        [JsonProperty("kind", Order = 0)] public string Kind { get; set; } = "atlas";
        [JsonProperty("x", Order = 1)] public int X { get; set; }
        [JsonProperty("y", Order = 2)] public int Y { get; set; }
        [JsonProperty("w", Order = 3)] public int W { get; set; }
        [JsonProperty("h", Order = 4)] public int H { get; set; }
    }

    /// <summary>One crafting station. <c>maxLevel</c> is the highest upgrade level it may reach.</summary>
    public sealed class CraftingStationDef
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("name", Order = 1)] public string Name { get; set; }
        /// <summary>
        /// Defaults to 1 when the field is absent on deserialization.
        /// </summary>
        [JsonProperty("maxLevel", Order = 2)] public int MaxLevel { get; set; } = 1;
        [JsonProperty("stackableExtension", Order = 3)] public bool StackableExtension { get; set; }

        /// <summary>Non-null only when the station's definition forces a value.</summary>
        [JsonProperty("upgrader", Order = 4, NullValueHandling = NullValueHandling.Ignore)] public bool? Upgrader { get; set; }
        /// <summary>
        /// Unlike upgrader, this has no NullValueHandling, so a missing icon is written as an
        /// explicit null under default serializer settings.
        /// </summary>
        [JsonProperty("icon", Order = 5)] public AtlasIcon Icon { get; set; }
    }

    /// <summary>One Recipe object. Items are full prefab names so the wire form is
    /// language-independent.</summary>
    public sealed class RecipeDef
    {
        [JsonProperty("id", Order = 0)] public string Id { get; set; }
        [JsonProperty("result", Order = 1)] public string Result { get; set; }
        /// <summary>
        /// With defaults of 1 and true, a recipe missing these fields reads as yielding one item
        /// and enabled.
        /// </summary>
        [JsonProperty("amount", Order = 2)] public int Amount { get; set; } = 1;
        [JsonProperty("enabled", Order = 3)] public bool Enabled { get; set; } = true;

        /// <summary>null for station-less recipes.</summary>
        [JsonProperty("station", Order = 4)] public string Station { get; set; }

        /// <summary>null = no repair station.</summary>
        [JsonProperty("repairStation", Order = 5)] public string RepairStation { get; set; }

        /// <summary>0 (= any level) or a positive station level.</summary>
        [JsonProperty("minStationLevel", Order = 6)] public int MinStationLevel { get; set; }

        [JsonProperty("upgradeOnly", Order = 7)] public bool UpgradeOnly { get; set; }
        [JsonProperty("anyOneOf", Order = 8)] public bool AnyOneOf { get; set; }

        /// <summary>Sent as-is (vanilla 1.0); DO NOT clamp.</summary>
        [JsonProperty("qualityResultAmountMultiplier", Order = 9)] public double QualityResultAmountMultiplier { get; set; } = 1.0;

        /// <summary>Production formula tag, "vanilla" by default.</summary>
        [JsonProperty("formula", Order = 10)] public string Formula { get; set; } = "vanilla";

        [JsonProperty("resources", Order = 11)]
        public List<RecipeResource> Resources { get; set; } = new List<RecipeResource>();
    }

    /// <summary>One ingredient of a recipe.</summary>
    public sealed class RecipeResource
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        /// <summary>
        /// amount, amountPerLevel and the extra amount are raw integers from the recipe; no quality
        /// scaling is applied here.
        /// </summary>
        [JsonProperty("amount", Order = 1)] public int Amount { get; set; }
        [JsonProperty("amountPerLevel", Order = 2)] public int AmountPerLevel { get; set; }
        [JsonProperty("extraAmountOnlyOneIngredient", Order = 3)] public int ExtraAmountOnlyOneIngredient { get; set; }
        [JsonProperty("recover", Order = 4)] public bool Recover { get; set; }

        /// <summary>Non-null only when the ingredient's definition forces a value.</summary>
        [JsonProperty("upgraderResource", Order = 5, NullValueHandling = NullValueHandling.Ignore)] public bool? UpgraderResource { get; set; }
    }

    /// <summary>One craftable piece (Piece component). name is resolved plugin-side;
    /// FEELS stores verbatim.</summary>
    public sealed class PieceDef
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("name", Order = 1)] public string Name { get; set; }

        /// <summary>The Piece's placement tab name.</summary>
        [JsonProperty("category", Order = 2)] public string Category { get; set; }

        [JsonProperty("tool", Order = 3)] public string Tool { get; set; }

        [JsonProperty("station", Order = 4)] public string Station { get; set; }
        [JsonProperty("icon", Order = 5)] public AtlasIcon Icon { get; set; }

        /// <summary>
        /// Unlike recipe ingredients, piece ingredients carry no per-level or extra amounts.
        /// </summary>
        [JsonProperty("resources", Order = 6)]
        public List<PieceResource> Resources { get; set; } = new List<PieceResource>();
    }

    /// <summary>One build ingredient (prefab + amount).</summary>
    public sealed class PieceResource
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("amount", Order = 1)] public int Amount { get; set; }
        [JsonProperty("recover", Order = 2)] public bool Recover { get; set; }
    }

    /// <summary>A production station's static definition: its own recipe set, distinct from
    /// the global recipe catalogue. Processes link to it via their processor key.</summary>
    public sealed class ProcessorDef
    {
        /// <summary>
        /// Processes use this prefab in their processor field to find this definition.
        /// </summary>
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }

        /// <summary>Component class name (informational).</summary>
        [JsonProperty("type", Order = 1)] public string Type { get; set; }

        /// <summary>Item prefab consumed as fuel ("Coal", "Resin", "Wood"). Null = none.</summary>
        [JsonProperty("fuel", Order = 2)] public string Fuel { get; set; }
        /// <summary>
        /// Null means no value was reported. With fuelPerProduct 2, ten outputs consume 20 fuel
        /// units.
        /// </summary>
        [JsonProperty("fuelPerProduct", Order = 3)] public int? FuelPerProduct { get; set; }
        [JsonProperty("fuelSecondsPerUnit", Order = 4)] public double? FuelSecondsPerUnit { get; set; }

        /// <summary>Powered by wind rather than carryable fuel items.</summary>
        [JsonProperty("windPowered", Order = 5)] public bool WindPowered { get; set; }

        /// <summary>Only works while a roof is overhead.</summary>
        [JsonProperty("requiresRoof", Order = 6)] public bool RequiresRoof { get; set; }

        /// <summary>Input cap; null = unlimited.</summary>
        [JsonProperty("maxInput", Order = 7)] public int? MaxInput { get; set; }

        [JsonProperty("burntResult", Order = 8)] public string BurntResult { get; set; }

        [JsonProperty("defaultResult", Order = 9)] public ProcessorDefaultResult DefaultResult { get; set; }
    }

    /// <summary>
    /// Fallback output of a processor. With perInputs 2, ten inputs give five results. perInputs
    /// reads 0 when absent, so consumers dividing by it must check for that.
    /// </summary>
    public sealed class ProcessorDefaultResult
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }

        /// <summary>One result per <c>perInputs</c> input units.</summary>
        [JsonProperty("perInputs", Order = 1)] public int PerInputs { get; set; }
    }

    /// <summary>One possible transformation of a processor: one or more inputs -> one output.
    /// <c>anyOneOf</c> = true when only ONE of the inputs is needed, false when every input
    /// must be present.</summary>
    public sealed class ProcessDef
    {
        /// <summary>
        /// Links this process to the ProcessorDef in the same message whose prefab matches.
        /// </summary>
        [JsonProperty("processor", Order = 0)] public string Processor { get; set; }

        [JsonProperty("inputs", Order = 1)]
        public List<PrefabAmount> Inputs { get; set; } = new List<PrefabAmount>();

        [JsonProperty("anyOneOf", Order = 2)] public bool AnyOneOf { get; set; }

        [JsonProperty("output", Order = 3)] public PrefabAmount Output { get; set; }

        /// <summary>Duration in seconds when known; null otherwise.</summary>
        [JsonProperty("seconds", Order = 4)] public double? Seconds { get; set; }

        [JsonProperty("priority", Order = 5)] public int Priority { get; set; }
    }

    public sealed class PrefabAmount
    {
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("amount", Order = 1)] public int Amount { get; set; }
    }
}
