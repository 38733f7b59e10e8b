using System.Collections.Generic;
using Newtonsoft.Json;
using TelleTo.Contract;

namespace TelleTo.Core;

/// <summary>
/// Counts for a known-name check: unmatched names are still kept, while names over the cap are
/// dropped.
/// </summary>
public sealed class KnownNameResult
{
    public int Unmatched;                 // accepted but absent from the known set
    public int OverCap;                   // dropped over the cap
    public List<string> Prefabs = new List<string>();
    public List<string> UnmatchedExamples = new List<string>();
}
