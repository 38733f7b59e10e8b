/*
 * Declares the map and items messages and the types they embed. A MapMessage pairs a character
 * reference with two exploration masks, pins and an optional base-map image. ExploredBitmap holds
 * the text Bitset.Encode produces. BinaryRef describes an image sent as a separate binary part by
 * hash, length, content type and pixel size. ItemsMessage lists item definitions whose ItemIcon
 * points either into the shared atlas named by Atlas or at a file.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    /// <summary>Map message: exploration bitmaps, pins, map grid terms and character identity.</summary>
    public sealed class MapMessage : LinkMessage
    {
        public override string Kind { get { return "map"; } }

        [JsonProperty("character", Order = 10)]
        public MapCharacterRef Character { get; set; } = new MapCharacterRef();

        [JsonProperty("grid", Order = 11)]
        public MapGrid Grid { get; set; } = new MapGrid();

        /// <summary>This character's explored fog.</summary>
        [JsonProperty("explored", Order = 12)]
        public ExploredBitmap Explored { get; set; }

        /// <summary>The shared explored map.</summary>
        [JsonProperty("sharedExplored", Order = 13)]
        public ExploredBitmap SharedExplored { get; set; }

        [JsonProperty("pins", Order = 14)]
        public List<MapPin> Pins { get; set; } = new List<MapPin>();

        /// <summary>
        /// No initializer, and MessageJson includes nulls, so a map without a base image carries
        /// "baseMap": null. Explored and SharedExplored behave the same way.
        /// </summary>
        [JsonProperty("baseMap", Order = 15)]
        public BinaryRef BaseMap { get; set; }
    }

    /// <summary>
    /// Carries the identifying fields of CharacterIdentity without the name and world name.
    /// </summary>
    public sealed class MapCharacterRef
    {
        [JsonProperty("steamId", Order = 0)]
        public string SteamId { get; set; }

        [JsonProperty("playerId", Order = 1)]
        public string PlayerId { get; set; }

        [JsonProperty("worldUid", Order = 2)]
        public string WorldUid { get; set; }
    }

    public sealed class MapGrid
    {
        [JsonProperty("textureSize", Order = 0)]
        public int TextureSize { get; set; }

        [JsonProperty("pixelSizeMetres", Order = 1)]
        public double PixelSizeMetres { get; set; }
    }

    /// <summary>
    /// Exploration mask in the gzip + base64 bitset encoding produced by Bitset.Encode.
    /// </summary>
    public sealed class ExploredBitmap
    {
        public const string EncodingName = "gzip+base64-bitset-lsb0";

        [JsonProperty("encoding", Order = 0)]
        public string Encoding { get; set; } = EncodingName;

        /// <summary>
        /// Width and Height have to be the ones the mask was packed with, because Bitset.Decode
        /// sizes its expected output and compressed cap from them. For 64 x 64 that is 512 packed
        /// bytes and a gzip cap of 512 + 64 + 8 + 64 = 648 bytes.
        /// </summary>
        [JsonProperty("width", Order = 1)]
        public int Width { get; set; }

        [JsonProperty("height", Order = 2)]
        public int Height { get; set; }

        [JsonProperty("data", Order = 3)]
        public string Data { get; set; }
    }

    /// <summary>
    /// Map pin: type, label, position, checked and shared flags.
    /// </summary>
    public sealed class MapPin
    {
        [JsonProperty("type", Order = 0)]
        public string Type { get; set; }

        /// <summary>
        /// Defaults to an empty string, so an unlabeled pin serializes "label": "" rather than
        /// null.
        /// </summary>
        [JsonProperty("label", Order = 1)]
        public string Label { get; set; } = "";

        [JsonProperty("x", Order = 2)]
        public double X { get; set; }

        [JsonProperty("z", Order = 3)]
        public double Z { get; set; }

        [JsonProperty("checked", Order = 4)]
        public bool Checked { get; set; }

        [JsonProperty("shared", Order = 5)]
        public bool Shared { get; set; }
    }

    /// <summary>
    /// Reference to a separately sent binary part.
    /// </summary>
    public sealed class BinaryRef
    {
        /// <summary>
        /// The Order values put sha256 and byteLength ahead of contentType, so the JSON order is
        /// sha256, byteLength, contentType, width, height, whatever the declaration order.
        /// contentType defaults to "image/png".
        /// </summary>
        [JsonProperty("contentType", Order = 2)]
        public string ContentType { get; set; } = "image/png";

        [JsonProperty("sha256", Order = 0)]
        public string Sha256 { get; set; }

        [JsonProperty("byteLength", Order = 1)]
        public int ByteLength { get; set; }

        [JsonProperty("width", Order = 3)]
        public int Width { get; set; }

        [JsonProperty("height", Order = 4)]
        public int Height { get; set; }
    }

    /// <summary>
    /// Items message: locale, shared icon atlas and item definitions.
    /// </summary>
    public sealed class ItemsMessage : LinkMessage
    {
        public override string Kind { get { return "items"; } }

        /// <summary>
        /// The locale string the item names were produced under.
        /// </summary>
        [JsonProperty("locale", Order = 10)]
        public string Locale { get; set; }

        // Shared icon atlas sheet.
        [JsonProperty("atlas", Order = 11)]
        public BinaryRef Atlas { get; set; }

        [JsonProperty("items", Order = 12)]
        public List<ItemDefinition> Items { get; set; } = new List<ItemDefinition>();
    }

    /// <summary>
    /// Catalog definition.
    /// </summary>
    public sealed class ItemDefinition
    {
        [JsonProperty("prefab", Order = 0)]
        public string Prefab { get; set; }

        [JsonProperty("name", Order = 1)]
        public string Name { get; set; }

        [JsonProperty("category", Order = 2)]
        public string Category { get; set; }

        [JsonProperty("maxStack", Order = 3)]
        public int MaxStack { get; set; }

        [JsonProperty("maxQuality", Order = 4)]
        public int MaxQuality { get; set; }

        [JsonProperty("variants", Order = 5)]
        public int Variants { get; set; }

        /// <summary>
        /// No initializer, so a definition without an icon writes "icon": null.
        /// </summary>
        [JsonProperty("icon", Order = 6)]
        public ItemIcon Icon { get; set; }
    }

    /// <summary>
    /// Icon reference: an atlas rectangle or a file.
    /// </summary>
    public sealed class ItemIcon
    {
        /// <summary>
        /// Sets kind "atlas" and the four rectangle fields, leaving File and Blob null. Those nulls
        /// are then omitted, so Atlas(0, 32, 32, 32) writes only kind, x, y, w and h.
        /// </summary>
        public static ItemIcon Atlas(int x, int y, int w, int h)
        {
            return new ItemIcon { Kind = "atlas", X = x, Y = y, W = w, H = h };
        }

        /// <summary>
        /// Sets kind "file" and leaves the rectangle null. When blob is also null, the JSON holds
        /// just kind and file.
        /// </summary>
        public static ItemIcon FromFile(string file, BinaryRef blob = null)
        {
            return new ItemIcon { Kind = "file", File = file, Blob = blob };
        }

        [JsonProperty("kind", Order = 0)]
        public string Kind { get; set; }

        /// <summary>
        /// The per-property NullValueHandling.Ignore overrides MessageJson's Include setting, so
        /// each unused optional field disappears from the output instead of being written as null.
        /// </summary>
        [JsonProperty("x", NullValueHandling = NullValueHandling.Ignore, Order = 1)]
        public int? X { get; set; }

        [JsonProperty("y", NullValueHandling = NullValueHandling.Ignore, Order = 2)]
        public int? Y { get; set; }

        [JsonProperty("w", NullValueHandling = NullValueHandling.Ignore, Order = 3)]
        public int? W { get; set; }

        [JsonProperty("h", NullValueHandling = NullValueHandling.Ignore, Order = 4)]
        public int? H { get; set; }

        [JsonProperty("file", NullValueHandling = NullValueHandling.Ignore, Order = 5)]
        public string File { get; set; }

        [JsonProperty("blob", NullValueHandling = NullValueHandling.Ignore, Order = 6)]
        public BinaryRef Blob { get; set; }
    }

}
