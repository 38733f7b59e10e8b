using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    // ---------------------------------------------------------------
    // Portal tags (state family, events-only, keep-latest)
    // ---------------------------------------------------------------

    /// <summary>
    /// All portal tags in ONE world. Emit only when something changed; identical content
    /// resends must be no-ops.
    /// </summary>
    public sealed class PortalsMessage : LinkMessage
    {
        public override string Kind => "portals";

        /// <summary>
        /// Each message carries one world's full tag set, so a newer one replaces the older for the
        /// same worldUid.
        /// </summary>
        [JsonProperty("worldUid", Order = 10)] public string WorldUid { get; set; }

        /// <summary>Tags beyond the server-wide cap.</summary>
        [JsonProperty("omitted", Order = 12)] public int Omitted { get; set; }

        /// <summary>
        /// Order 11 puts portals before omitted on the wire, since Newtonsoft sorts by Order rather
        /// than by declaration.
        /// </summary>
        [JsonProperty("portals", Order = 11)]
        public List<PortalSnapshot> Portals { get; set; } = new List<PortalSnapshot>();
    }

    /// <summary>
    /// A portal's minimap pin as the plugin reports it.
    /// </summary>
    public sealed class PortalSnapshot
    {
        /// <summary>Portal network group (prefab name) when known.</summary>
        [JsonProperty("prefab", Order = 0)] public string Prefab { get; set; }

        [JsonProperty("x", Order = 1)] public double X { get; set; }
        [JsonProperty("y", Order = 2)] public double? Y { get; set; } // null when unknown
        [JsonProperty("z", Order = 3)] public double Z { get; set; }

        /// <summary>
        /// Defaults to empty so an untagged pin serializes as "" rather than null.
        /// </summary>
        [JsonProperty("tag", Order = 4)] public string Tag { get; set; } = "";
    }
}
