/*
 * Defines the JSON shape of one container snapshot and its item stacks, using Newtonsoft.Json
 * attributes to fix each property's wire name and its place in the serialized output.
 * ContainerSnapshot holds a container's position, slot counts and status flags, and owns a list of
 * ContainerStack entries with one per stack.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    // ---------------------------------------------------------------
    // Container snapshots
    // ---------------------------------------------------------------

    /// <summary>
    /// One known container's current contents as the plugin enumerates them.
    /// </summary>
    public sealed class ContainerSnapshot
    {
        /// <summary>Privacy tag, "public" by default.</summary>
        [JsonProperty("privacy", Order = 5)] public string Privacy { get; set; } = "public";

        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("x", Order = 1)] public double X { get; set; }
        [JsonProperty("y", Order = 2)] public double Y { get; set; }
        [JsonProperty("z", Order = 3)] public double Z { get; set; }

        /// <summary>ID of the container's creator, when known.</summary>
        [JsonProperty("creatorPlayerId", Order = 4)] public string CreatorPlayerId { get; set; }
        [JsonProperty("vehicle", Order = 6)] public bool Vehicle { get; set; }
        [JsonProperty("slots", Order = 7)] public int Slots { get; set; }
        [JsonProperty("usedSlots", Order = 8)] public int UsedSlots { get; set; }
        [JsonProperty("unreadable", Order = 9)] public bool Unreadable { get; set; }
        [JsonProperty("omittedEntries", Order = 10)] public int OmittedEntries { get; set; }
        /// <summary>
        /// Starts as an empty list, so a snapshot with no stacks added serializes "items": []
        /// instead of null.
        /// </summary>
        [JsonProperty("items", Order = 11)] public List<ContainerStack> Items { get; set; } = new List<ContainerStack>();
    }

    public sealed class ContainerStack
    {
        /// <summary>
        /// Order 0 to 2 writes each stack as prefab, quality, stack.
        /// </summary>
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }
        [JsonProperty("quality", Order = 1)] public int Quality { get; set; }
        [JsonProperty("stack", Order = 2)] public int Stack { get; set; }
    }
}
