using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelleTo.Contract
{
    /// <summary>
    /// Containers message: the world's container snapshots plus counts of entries the
    /// producer left out.
    /// </summary>
    public sealed class ContainersMessage : LinkMessage
    {
        /// <summary>
        /// Same string as the containers key in Caps.BodyCapFor.
        /// </summary>
        public override string Kind { get { return "containers"; } }

        [JsonProperty("worldUid", Order = 10)]
        public string WorldUid { get; set; }

        /// <summary>
        /// The omitted counts below are written even when 0, since default values are included.
        /// </summary>
        [JsonProperty("containers", Order = 11)]
        public List<ContainerSnapshot> Containers { get; set; } = new List<ContainerSnapshot>();

        /// <summary>Entries the producer left out as shared; 0 = none.</summary>
        [JsonProperty("omittedShared", Order = 12)]
        public int OmittedShared { get; set; }

        /// <summary>Entries the producer left out as private.</summary>
        [JsonProperty("omittedPrivate", Order = 13)]
        public int OmittedPrivate { get; set; }
    }

    public static class ContainerPrivacy
    {
        public const string Public = "public";
        public const string Private = "private";
        public const string Group = "group";

        /// <summary>
        /// The three privacy values, in the order declared above.
        /// </summary>
        public static readonly string[] All = { Public, Private, Group };
    }
}
