/*
 * Normalises a recipes message in place, returning the same instance with its lists replaced.
 * Stations, recipes, pieces, processors and processes are each cleaned through the Names helpers,
 * de-duplicated by ordinal prefab or id, clamped into ranges, sorted ordinally and cut to a Caps
 * limit, and every drop, rename, merge and split is counted in a RecipesReport. The order is
 * fixed: stations are settled first so recipes and pieces can check station references against the
 * kept set. Processors are gathered before processes so each process can require a known
 * processor, and processors that no kept process uses are removed afterwards. A final pass trims
 * tail records until the total entry count fits the budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelleTo.Contract;

namespace TelleTo.Core
{
    /// <summary>
    /// Filled only by Normalise: Stations through Processes hold what remains, and the other counts
    /// record changes.
    /// </summary>
    public sealed class RecipesReport
    {
        public int Stations;
        public int Recipes;
        public int Pieces;
        public int Processors;
        public int Processes;
        /// <summary>
        /// Total of recipe resources, piece resources and process inputs left after the entry
        /// budget is applied.
        /// </summary>
        public int Entries;
        public int CustomFormula;
        public int RenamedIds;
        public int MergedResources;
        /// <summary>
        /// A dangling reference is set to null while the recipe or piece that holds it is kept.
        /// </summary>
        public int DanglingStations;
        public int SplitProcesses;
        public int DroppedRecipes;
        public int DroppedPieces;
        public int DroppedProcessors;
        public int DroppedProcesses;
        public int DroppedStations;
        public int DroppedResources;
        public int DroppedInputs;
        /// <summary>
        /// True when any Dropped count is above zero; renames, merges, dangling references and
        /// splits do not set it.
        /// </summary>
        public bool Dropped => DroppedRecipes + DroppedPieces + DroppedProcessors + DroppedProcesses
            + DroppedStations + DroppedResources + DroppedInputs > 0;
    }

    /// <summary>Normalises a recipes snapshot: cleans and bounds every table and drops what cannot be
    /// kept, counting each change in the report.</summary>
    public static class RecipesBuilder
    {
        /// <summary>
        /// m must not be null, but each of its tables may be null and is then read as empty; kept
        /// records are the caller's own objects, modified in place.
        /// </summary>
        public static RecipesMessage Normalise(RecipesMessage m, out RecipesReport report)
        {
            report = new RecipesReport();
            RecipesReport r = report;
            string locale = Names.Identifier(m.Locale, 32);
            // A locale is kept only if it is a usable identifier of at least two characters with
            // no digit, so "de1" or a null locale becomes "English".
            m.Locale = locale != null && locale.Length >= 2
                       && locale.IndexOfAny("0123456789".ToCharArray()) < 0 ? locale : "English";

            List<CraftingStationDef> stations = new List<CraftingStationDef>();
            HashSet<string> stationIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (CraftingStationDef s in m.Stations ?? new List<CraftingStationDef>())
            {
                string prefab = s == null ? null : Names.Prefab(s.Prefab);
                // The first station with a given prefab wins; null entries, unusable prefabs and
                // later duplicates are dropped and counted.
                if (prefab == null || !stationIds.Add(prefab))
                {
                    r.DroppedStations++;
                    continue;
                }
                s.Prefab = prefab;
                s.Name = Name(s.Name, prefab);
                s.MaxLevel = Names.Clamp(s.MaxLevel, 1, Caps.StationLevelMax);
                stations.Add(s);
            }
            // Sorting before Cap means the kept stations are those with the lowest ordinal
            // prefabs, whatever the input order.
            stations.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            Cap(stations, Caps.StationsMax, ref r.DroppedStations);
            // Rebuilt after the cap so that references to cut stations count as dangling rather
            // than pointing at a removed station.
            stationIds = new HashSet<string>(stations.Select(s => s.Prefab), StringComparer.Ordinal);

            List<RecipeDef> recipes = new List<RecipeDef>();
            HashSet<string> recipeIds = new HashSet<string>(StringComparer.Ordinal);
            List<RecipeDef> taken = new List<RecipeDef>();
            foreach (RecipeDef d in m.Recipes ?? new List<RecipeDef>())
            {
                // Null recipes are skipped without being counted as dropped.
                if (d == null) continue;
                d.Result = Names.Prefab(d.Result);
                if (d.Result == null) { r.DroppedRecipes++; continue; }
                // A recipe keeps its id only if it is a usable prefab name not already taken; the
                // rest wait so that generated ids cannot collide with a valid id appearing later
                // in the list.
                if (Names.IsPrefab(d.Id) && recipeIds.Add(d.Id)) recipes.Add(d);
                else taken.Add(d);                       // filed away, named once the keepers are seen
            }
            foreach (RecipeDef d in taken)
            {
                // Generated ids are the result prefab plus "." and the first free number, with the
                // base truncated so the whole stays within 96 characters; if "Sword.1" is taken, a
                // second "Sword" recipe gets "Sword.2".
                string baseId = d.Result, id;
                int n = 1;
                do { string suffix = "." + n.ToString(CultureInfo.InvariantCulture);
                     id = (baseId.Length + suffix.Length > 96 ? baseId.Substring(0, 96 - suffix.Length) : baseId) + suffix; n++; }
                while (!recipeIds.Add(id));
                d.Id = id;
                r.RenamedIds++;
                recipes.Add(d);
            }
            foreach (RecipeDef d in recipes)
            {
                d.Amount = Names.Clamp(d.Amount, 1, 10000);
                d.Station = StationRef(d.Station, stationIds, r);
                d.RepairStation = StationRef(d.RepairStation, stationIds, r);
                d.MinStationLevel = Names.Clamp(d.MinStationLevel, 0, Caps.StationLevelMax);
                d.QualityResultAmountMultiplier = Names.Clamp(d.QualityResultAmountMultiplier, 0d, 100d);
                // Any formula other than exactly "custom", including null, becomes "vanilla".
                if (d.Formula != "custom") d.Formula = "vanilla";
                d.Resources = RecipeResources(d.Resources, r);
            }
            recipes.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            // Sorting by id before Cap keeps the lowest ids, so a renamed recipe may be cut ahead
            // of one that kept its own id.
            Cap(recipes, Caps.RecipesMax, ref r.DroppedRecipes);

            List<PieceDef> pieces = new List<PieceDef>();
            HashSet<string> pieceIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (PieceDef p in m.Pieces ?? new List<PieceDef>())
            {
                string prefab = p == null ? null : Names.Prefab(p.Prefab), tool = p == null ? null : Names.Prefab(p.Tool);
                // A piece needs both a usable prefab and a usable tool; the first occurrence of a
                // prefab wins.
                if (prefab == null || tool == null || !pieceIds.Add(prefab)) { r.DroppedPieces++; continue; }
                p.Prefab = prefab;
                p.Tool = tool;
                p.Name = Name(p.Name, prefab);
                p.Category = Names.Identifier(p.Category, 48) ?? "Misc";
                p.Station = StationRef(p.Station, stationIds, r);
                p.Resources = PieceResources(p.Resources, r);
                pieces.Add(p);
            }
            pieces.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            Cap(pieces, Caps.PiecesMax, ref r.DroppedPieces);

            // Keyed by the cleaned prefab; the ContainsKey check below makes the first definition
            // win, and later ones are dropped.
            Dictionary<string, ProcessorDef> processors = new Dictionary<string, ProcessorDef>(StringComparer.Ordinal);
            foreach (ProcessorDef p in m.Processors ?? new List<ProcessorDef>())
            {
                string prefab = p == null ? null : Names.Prefab(p.Prefab);
                // The type must exactly match one of the four strings in IsProcessorType, case
                // included.
                if (prefab == null || processors.ContainsKey(prefab) || !IsProcessorType(p.Type))
                { r.DroppedProcessors++; continue; }
                p.Prefab = prefab;
                p.Fuel = Names.Prefab(p.Fuel);
                // Null stays null as "unset"; NaN seconds also become null, and MaxInput below 1
                // is cleared rather than raised to 1.
                p.FuelPerProduct = p.FuelPerProduct == null ? (int?)null : Names.Clamp(p.FuelPerProduct.Value, 0, 1000);
                p.FuelSecondsPerUnit = p.FuelSecondsPerUnit == null || double.IsNaN(p.FuelSecondsPerUnit.Value)
                                      ? (double?)null : Names.Clamp(p.FuelSecondsPerUnit.Value, 0.001, 86400d);
                p.MaxInput = p.MaxInput == null || p.MaxInput.Value < 1 ? (int?)null : Math.Min(p.MaxInput.Value, 10000);
                p.BurntResult = Names.Prefab(p.BurntResult);
                if (p.DefaultResult != null)
                {
                    p.DefaultResult.Prefab = Names.Prefab(p.DefaultResult.Prefab);
                    // A default result whose prefab cannot be cleaned is removed entirely.
                    p.DefaultResult = p.DefaultResult.Prefab == null ? null : p.DefaultResult;
                    if (p.DefaultResult != null) p.DefaultResult.PerInputs = Names.Clamp(p.DefaultResult.PerInputs, 1, 10000);
                }
                processors[prefab] = p;
            }

            List<ProcessDef> processes = new List<ProcessDef>();
            HashSet<string> processIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (ProcessDef p in m.Processes ?? new List<ProcessDef>())
            {
                string processor = p == null ? null : Names.Prefab(p.Processor);
                string output = p == null || p.Output == null ? null : Names.Prefab(p.Output.Prefab);
                // The processor must have survived the checks above; the processor cap is applied
                // only later, which can remove more processes.
                if (processor == null || output == null || !processors.ContainsKey(processor)) { r.DroppedProcesses++; continue; }
                List<PrefabAmount> inputs = Inputs(p.Inputs, r);
                // A process whose inputs all fail cleaning is dropped, since it could never run.
                if (inputs.Count == 0) { r.DroppedProcesses++; continue; }
                p.Processor = processor;
                p.Output = new PrefabAmount { Prefab = output, Amount = Names.Clamp(p.Output.Amount, 1, 10000) };
                p.Seconds = p.Seconds == null || double.IsNaN(p.Seconds.Value) ? (double?)null : Names.Clamp(p.Seconds.Value, 0d, 604800d);
                p.Priority = Names.Clamp(p.Priority, -10000, 10000);
                // Inputs are capped at 8 per process; only any-one-of sources split, because they are
                // alternatives rather than a requirement.
                List<List<PrefabAmount>> lists = new List<List<PrefabAmount>>();
                // With a limit of 8, twenty any-one-of inputs become three processes of 8, 8 and 4
                // inputs, counted as one split; required inputs over the limit drop the whole
                // process.
                if (inputs.Count <= Caps.ProcessInputsMax) lists.Add(inputs);
                else if (p.AnyOneOf)
                {
                    for (int at = 0; at < inputs.Count; at += Caps.ProcessInputsMax)
                        lists.Add(inputs.GetRange(at, Math.Min(Caps.ProcessInputsMax, inputs.Count - at)));
                    r.SplitProcesses++;
                }
                else { r.DroppedProcesses++; continue; }
                foreach (List<PrefabAmount> list in lists)
                {
                    // Every chunk shares the same Output object and copies the cleaned timing and
                    // priority.
                    ProcessDef q = new ProcessDef
                    {
                        Processor = processor,
                        Inputs = list,
                        AnyOneOf = p.AnyOneOf,
                        Output = p.Output,
                        Seconds = p.Seconds,
                        Priority = p.Priority
                    };
                    // The key leaves Seconds out, so two processes that differ only in duration
                    // keep just the first one seen.
                    if (processIds.Add(ProcessKey(q))) processes.Add(q);
                }
            }
            // Input order is only the starting point here, because List.Sort is not stable.
            processes.Sort((a, b) => CompareProcess(a, b));
            Cap(processes, Caps.ProcessesMax, ref r.DroppedProcesses);

            // Only processors that some kept process uses stay.
            HashSet<string> used = new HashSet<string>(processes.Select(p => p.Processor), StringComparer.Ordinal);
            List<ProcessorDef> kept = processors.Values.Where(p => used.Contains(p.Prefab)).ToList();
            // Unused processors are counted as dropped alongside those rejected during cleaning.
            r.DroppedProcessors += processors.Count - kept.Count;
            kept.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            if (kept.Count > Caps.ProcessorsMax)
            {
                Cap(kept, Caps.ProcessorsMax, ref r.DroppedProcessors);
                HashSet<string> stillUsed = new HashSet<string>(kept.Select(p => p.Prefab), StringComparer.Ordinal);
                // Cutting processors would leave processes pointing at nothing, so those processes
                // are removed and counted too.
                r.DroppedProcesses += processes.RemoveAll(p => !stillUsed.Contains(p.Processor));
            }

            // Entries are capped at 12000; the tail pieces go first, then recipes, then processes.
            int count = recipes.Sum(x => x.Resources.Count) + pieces.Sum(x => x.Resources.Count)
                        + processes.Sum(x => x.Inputs.Count);
            // If the budget is 12000 and the count is 12010, removing the last piece with 4
            // resources and then the one before it with 7 leaves 11999; pieces with no resources
            // are removed without lowering the count.
            while (count > Caps.RecipeEntriesMax)
            {
                if (pieces.Count > 0) { count -= pieces[pieces.Count - 1].Resources.Count; pieces.RemoveAt(pieces.Count - 1); r.DroppedPieces++; }
                else if (recipes.Count > 0) { count -= recipes[recipes.Count - 1].Resources.Count; recipes.RemoveAt(recipes.Count - 1); r.DroppedRecipes++; }
                else { count -= processes[processes.Count - 1].Inputs.Count; processes.RemoveAt(processes.Count - 1); r.DroppedProcesses++; }
            }

            // The kept lists replace the originals, so records dropped above are no longer
            // reachable from m.
            m.Stations = stations;
            m.Recipes = recipes;
            m.Pieces = pieces;
            m.Processors = kept;
            m.Processes = processes;
            // Without an atlas the icons are cleared.
            if (m.Atlas == null) { foreach (CraftingStationDef s in stations) s.Icon = null; foreach (PieceDef p in pieces) p.Icon = null; }
            r.Stations = stations.Count;
            r.Recipes = recipes.Count;
            r.Pieces = pieces.Count;
            r.Processors = kept.Count;
            r.Processes = processes.Count;
            // Entries reflects the count after trimming, not the count before it.
            r.Entries = count;
            r.CustomFormula = recipes.Count(x => x.Formula == "custom");
            return m;
        }

        /// <summary>
        /// The game version is appended verbatim, so a null version yields "recipes|".
        /// </summary>
        public static string SpoolKey(string gameVersion) { return "recipes|" + gameVersion; }

        /// <summary>
        /// A blank name, or one starting with "$" or "[", is replaced by the prefab, and the result
        /// is clipped to 96 characters.
        /// </summary>
        static string Name(string raw, string prefab)
        {
            string t = (raw ?? "").Trim();
            if (t.Length == 0 || t.StartsWith("$", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal))
                t = prefab;
            return Names.Clip(t, 96);
        }

        /// <summary>
        /// A missing or unusable reference becomes null without being counted; only a clean prefab
        /// naming no kept station counts as dangling.
        /// </summary>
        static string StationRef(string raw, HashSet<string> stations, RecipesReport r)
        {
            string prefab = Names.Prefab(raw);
            if (prefab == null) return null;
            if (stations.Contains(prefab)) return prefab;
            r.DanglingStations++;
            return null;
        }

        /// <summary>
        /// The first occurrence of a material keeps its position in the list, and later duplicates
        /// fold into it; amounts may end up as zero here.
        /// </summary>
        static List<RecipeResource> RecipeResources(List<RecipeResource> raw, RecipesReport r)
        {
            List<RecipeResource> res = new List<RecipeResource>();
            Dictionary<string, RecipeResource> seen = new Dictionary<string, RecipeResource>(StringComparer.Ordinal);
            foreach (RecipeResource x in raw ?? new List<RecipeResource>())
            {
                string prefab = x == null ? null : Names.Prefab(x.Prefab);
                if (prefab == null) { r.DroppedResources++; continue; }
                if (seen.TryGetValue(prefab, out RecipeResource dup))
                {
                    // A recipe that lists the same material twice is quietly summed.
                    dup.Amount = Names.Clamp((long)dup.Amount + x.Amount, 0, 10000);
                    dup.AmountPerLevel = Names.Clamp((long)dup.AmountPerLevel + x.AmountPerLevel, 0, 10000);
                    dup.ExtraAmountOnlyOneIngredient = Names.Clamp((long)dup.ExtraAmountOnlyOneIngredient + x.ExtraAmountOnlyOneIngredient, 0, 10000);
                    dup.Recover |= x.Recover;
                    // The flags are combined with OR, and a null on the kept entry counts as false
                    // once the other entry has a value.
                    if (x.UpgraderResource.HasValue) dup.UpgraderResource = dup.UpgraderResource.GetValueOrDefault() | x.UpgraderResource.Value;
                    r.MergedResources++;
                    continue;
                }
                x.Prefab = prefab;
                x.Amount = Names.Clamp(x.Amount, 0, 10000);
                x.AmountPerLevel = Names.Clamp(x.AmountPerLevel, 0, 10000);
                x.ExtraAmountOnlyOneIngredient = Names.Clamp(x.ExtraAmountOnlyOneIngredient, 0, 10000);
                seen[prefab] = x;
                res.Add(x);
            }
            // The cap applies after merging, keeping the first RequirementsMax distinct materials
            // in input order.
            if (res.Count > Caps.RequirementsMax) { r.DroppedResources += res.Count - Caps.RequirementsMax; res.RemoveRange(Caps.RequirementsMax, res.Count - Caps.RequirementsMax); }
            return res;
        }

        static List<PieceResource> PieceResources(List<PieceResource> raw, RecipesReport r)
        {
            List<PieceResource> res = new List<PieceResource>();
            Dictionary<string, PieceResource> seen = new Dictionary<string, PieceResource>(StringComparer.Ordinal);
            foreach (PieceResource x in raw ?? new List<PieceResource>())
            {
                string prefab = x == null ? null : Names.Prefab(x.Prefab);
                if (prefab == null) { r.DroppedResources++; continue; }
                // Pieces merge the same way as recipe resources, with only amount and recover to
                // combine.
                if (seen.TryGetValue(prefab, out PieceResource dup)) { dup.Amount = Names.Clamp((long)dup.Amount + x.Amount, 0, 10000); dup.Recover |= x.Recover; r.MergedResources++; continue; }
                x.Prefab = prefab;
                x.Amount = Names.Clamp(x.Amount, 0, 10000);
                seen[prefab] = x;
                res.Add(x);
            }
            if (res.Count > Caps.RequirementsMax) { r.DroppedResources += res.Count - Caps.RequirementsMax; res.RemoveRange(Caps.RequirementsMax, res.Count - Caps.RequirementsMax); }
            return res;
        }

        /// <summary>
        /// Builds new PrefabAmount objects, so the caller's inputs are left untouched. Each amount
        /// is at least 1, and duplicates are summed without adding to MergedResources. There is no
        /// cap here, because the caller splits or drops lists over the limit.
        /// </summary>
        static List<PrefabAmount> Inputs(List<PrefabAmount> raw, RecipesReport r)
        {
            List<PrefabAmount> res = new List<PrefabAmount>();
            Dictionary<string, PrefabAmount> seen = new Dictionary<string, PrefabAmount>(StringComparer.Ordinal);
            foreach (PrefabAmount x in raw ?? new List<PrefabAmount>())
            {
                string prefab = x == null ? null : Names.Prefab(x.Prefab);
                if (prefab == null) { r.DroppedInputs++; continue; }
                if (seen.TryGetValue(prefab, out PrefabAmount dup)) { dup.Amount = Names.Clamp((long)dup.Amount + x.Amount, 1, 10000); continue; }
                PrefabAmount d = new PrefabAmount { Prefab = prefab, Amount = Names.Clamp(x.Amount, 1, 10000) };
                seen[prefab] = d;
                res.Add(d);
            }
            return res;
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so "Smelter" is rejected.
        /// </summary>
        static bool IsProcessorType(string t)
        {
            return t == "smelter" || t == "fermenter"
                   || t == "cooking" || t == "incinerator";
        }

        /// <summary>
        /// Inputs are joined in list order, so a process with inputs A then B has a different key
        /// from one with B then A, and both are kept; for example "smelter|Ax2+Bx1|True|Cx1|0".
        /// </summary>
        static string ProcessKey(ProcessDef p)
        {
            return p.Processor + "|" + string.Join("+", p.Inputs.Select(i => i.Prefab + "x" + i.Amount.ToString(CultureInfo.InvariantCulture))) + "|"
                   + p.AnyOneOf.ToString() + "|" + p.Output.Prefab + "x" + p.Output.Amount.ToString(CultureInfo.InvariantCulture)
                   + "|" + p.Priority.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sorts by processor ascending, then priority descending, then first input, output and
        /// input count; Inputs[0] is always present because empty input lists were dropped.
        /// </summary>
        static int CompareProcess(ProcessDef a, ProcessDef b)
        {
            int c = string.CompareOrdinal(a.Processor, b.Processor);
            if (c == 0) c = b.Priority.CompareTo(a.Priority);
            if (c == 0) c = string.CompareOrdinal(a.Inputs[0].Prefab, b.Inputs[0].Prefab);
            if (c == 0) c = string.CompareOrdinal(a.Output.Prefab, b.Output.Prefab);
            if (c == 0) c = a.Inputs.Count.CompareTo(b.Inputs.Count);
            return c;
        }

        /// <summary>
        /// Keeps the first max items, so callers sort beforehand to make the result independent of
        /// input order.
        /// </summary>
        static void Cap<T>(List<T> list, int max, ref int dropped)
        {
            if (list.Count <= max) return;
            dropped += list.Count - max;
            list.RemoveRange(max, list.Count - max);
        }
    }
}
