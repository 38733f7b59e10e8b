/*
 * Builds a RecipesMessage of crafting stations, recipes, build pieces, processors and their
 * processes from the loaded prefabs and object database, spread over several Tick calls. Begin
 * wraps Run in an iterator. Each Tick advances it to the next yield, and every yield ends one of
 * four slices: station prefab pass, recipes, pieces, then processors plus station finishing. A
 * stations dictionary is shared across all slices: every slice can register stations through
 * AddStation, and their levels and stack flags are filled only in the last slice, once every
 * reference has been seen. Tick hands back the Result only when the iterator completes, and an
 * exception clears all run state before propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TelleTo.Client;
using TelleTo.Contract;
using TelleTo.Core;
using UnityEngine;

namespace TelleTo.Server
{
    /// <summary>Pieces, recipes, stations and processes as an incremental collection
    /// run: sources are walked in short slices and each source's order is kept.</summary>
    internal sealed class RecipesExport
    {
        /// <summary>
        /// Timing and output of one export. Ticks counts slices (4 on success), BusiestTickMs is
        /// the slowest slice and Ms is wall-clock time from the first Tick to completion.
        /// </summary>
        public sealed class Result
        {
            public RecipesMessage Message;
            public int Ticks;
            public double Ms;
            public double BusiestTickMs;
        }

        /// <summary>
        /// Non-null only while a run is in progress; Tick clears it when the run completes or
        /// throws, which is what Running reports.
        /// </summary>
        private IEnumerator<object> _run;
        private Result _result;
        /// <summary>
        /// Set only by the last statement of Run; Tick returns the result only when it is true.
        /// </summary>
        private bool _finished;

        public bool Running => _run != null;

        /// <summary>
        /// Run is an iterator, so none of its code, including the stopwatches, starts until the
        /// first Tick. Calling Begin again replaces any run in progress and drops its partial
        /// result.
        /// </summary>
        public void Begin(DateTime capturedAt, string gameVersion)
        {
            _result = new Result();
            _finished = false;
            _run = Run(_result, capturedAt, gameVersion).GetEnumerator();
        }

        /// <summary>Resumes collection until the next slice boundary; the Result comes
        /// with its final step and is withheld (null) if the export failed — the caller
        /// keeps its previous snapshot.</summary>
        public Result Tick()
        {
            // A null return means both "nothing running" and "still working", so callers tell them
            // apart through Running.
            if (_run == null)
                return null;
            bool more;
            // Clearing before the rethrow leaves Running false, so a failed export is not resumed;
            // the bare throw keeps the original stack.
            try { more = _run.MoveNext(); }
            catch { _run = null; _result = null; throw; }
            // True means Run stopped at a slice boundary and needs another Tick.
            if (more)
                return null;
            _run = null;
            Result result = _result;
            _result = null;
            return _finished ? result : null;
        }

        /// <summary>
        /// Each slice ends the same way: it folds its elapsed time into BusiestTickMs, bumps Ticks
        /// and yields. After resuming it restarts the slice stopwatch, so time spent between Tick
        /// calls never counts toward a slice.
        /// </summary>
        private IEnumerable<object> Run(Result r, DateTime capturedAt, string gameVersion)
        {
            var total = Stopwatch.StartNew();
            var tick = Stopwatch.StartNew();
            var msg = new RecipesMessage
            {
                CapturedAt = MessageJson.Timestamp(capturedAt),
                GameVersion = gameVersion,
                ModVersion = "0.5.0",
                Locale = Locale(),
                Atlas = null,
            };
            // Keyed by station prefab name. extensions maps each station to the names of the
            // prefabs extending it, and stackable holds the stations that have at least one
            // stacking extension.
            var stations = new Dictionary<string, CraftingStationDef>(StringComparer.Ordinal);
            var extensions = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var stackable = new HashSet<string>(StringComparer.Ordinal);
            // Stations, their extensions and the stack flags: one pass over the prefabs.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                    continue;
                var cs = go.GetComponent<CraftingStation>();
                if (cs != null)
                    AddStation(stations, cs);
                // Passing true includes inactive children, so extensions on disabled sub-objects
                // are still counted.
                foreach (var ext in go.GetComponentsInChildren<StationExtension>(true))
                {
                    if (ext == null || ext.m_craftingStation == null)
                        continue;
                    string st = RecipeSources.StationPrefab(ext.m_craftingStation);
                    // Extensions whose station has no resolvable prefab are ignored rather than
                    // keyed under null.
                    if (st == null)
                        continue;
                    if (!extensions.TryGetValue(st, out HashSet<string> names))
                        extensions[st] = names = new HashSet<string>(StringComparer.Ordinal);
                    // Names are a set, so a prefab carrying several extension components for the
                    // same station counts once toward that station's level.
                    names.Add(go.name);
                    if (ext.m_stack)
                        stackable.Add(st);
                }
            }
            r.BusiestTickMs = Math.Max(r.BusiestTickMs, tick.Elapsed.TotalMilliseconds);
            r.Ticks++;
            yield return null;
            // Restarted after the yield so the slice timer measures only this slice's work.
            tick.Restart();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Recipes with no result item are left out entirely.
                if (recipe == null || recipe.m_item == null)
                    continue;
                var item = new RecipeDef
                {
                    Id = recipe.name,
                    Result = recipe.m_item.gameObject.name,
                    Amount = recipe.m_amount,
                    Enabled = recipe.m_enabled,
                    Station = recipe.m_craftingStation != null ? AddStation(stations, recipe.m_craftingStation) : null,
                    RepairStation = recipe.m_repairStation != null ? AddStation(stations, recipe.m_repairStation) : null,
                    MinStationLevel = recipe.m_minStationLevel,
                    UpgradeOnly = ReadBool(recipe, "m_noCraftOnlyUpgrade") ?? false,
                    AnyOneOf = recipe.m_requireOnlyOneIngredient,
                    QualityResultAmountMultiplier = recipe.m_qualityResultAmountMultiplier,
                    Formula = MatchesFormula(recipe, gameVersion) ? "vanilla" : "custom",
                };
                // A null resource array leaves the recipe with no resources; null entries or
                // entries without an item are skipped individually.
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null)
                            continue;
                        item.Resources.Add(new RecipeResource
                        {
                            Prefab = req.m_resItem.gameObject.name,
                            Amount = req.m_amount,
                            AmountPerLevel = req.m_amountPerLevel,
                            ExtraAmountOnlyOneIngredient = req.m_extraAmountOnlyOneIngredient,
                            Recover = req.m_recover,
                            UpgraderResource = ReadBool(req, "m_upgraderResource"),
                        });
                    }
                msg.Recipes.Add(item);
            }
            r.BusiestTickMs = Math.Max(r.BusiestTickMs, tick.Elapsed.TotalMilliseconds);
            r.Ticks++;
            yield return null;
            tick.Restart();
            foreach (RecipeSources.BuildPiece found in RecipeSources.BuildPieces())
            {
                Piece p = found.Piece;
                var item = new PieceDef
                {
                    Prefab = found.Prefab.name,
                    Name = Localize(p.m_name),
                    Category = p.m_category.ToString(),
                    Tool = found.Tool,
                    Station = p.m_craftingStation != null ? AddStation(stations, p.m_craftingStation) : null,
                    Icon = null,
                };
                if (p.m_resources != null)
                    foreach (Piece.Requirement req in p.m_resources)
                    {
                        if (req == null || req.m_resItem == null)
                            continue;
                        item.Resources.Add(new PieceResource
                        {
                            Prefab = req.m_resItem.gameObject.name,
                            Amount = req.m_amount,
                            Recover = req.m_recover,
                        });
                    }
                msg.Pieces.Add(item);
            }
            r.BusiestTickMs = Math.Max(r.BusiestTickMs, tick.Elapsed.TotalMilliseconds);
            r.Ticks++;
            yield return null;
            tick.Restart();
            // Processors and processes, pass two over the prefabs.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Second pass over the same prefabs. seen deduplicates processors by prefab across
            // component types, and the call order gives precedence: a prefab with both a smelter
            // and a cooking station that each have processes is exported as a smelter.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                    continue;
                foreach (var c in go.GetComponentsInChildren<Smelter>(true))
                    Smelter(msg, seen, go.name, c);
                foreach (var c in go.GetComponentsInChildren<Fermenter>(true))
                    Fermenter(msg, seen, go.name, c);
                foreach (var c in go.GetComponentsInChildren<CookingStation>(true))
                    Cooking(msg, seen, go.name, c);
                foreach (var c in go.GetComponentsInChildren<Incinerator>(true))
                    Incinerator(msg, seen, go.name, c);
            }
            // Runs after all three registering slices, so every station collected so far gets a
            // level. Example: three extension prefabs give 1 + 3 = 4; twenty-five would be capped
            // at 20; none gives 1.
            foreach (KeyValuePair<string, CraftingStationDef> pair in stations)
            {
                int extra = extensions.TryGetValue(pair.Key, out HashSet<string> names) ? names.Count : 0;
                pair.Value.MaxLevel = Math.Min(20, 1 + extra);
                pair.Value.StackableExtension = stackable.Contains(pair.Key);
            }
            // Added only after finishing, so each exported station carries its MaxLevel and
            // StackableExtension.
            msg.Stations.AddRange(stations.Values);
            r.BusiestTickMs = Math.Max(r.BusiestTickMs, tick.Elapsed.TotalMilliseconds);
            r.Ticks++;
            // The total stopwatch is never paused, so Ms includes the gaps between Tick calls,
            // unlike the per-slice timings.
            r.Ms = total.Elapsed.TotalMilliseconds;
            r.Message = msg;
            _finished = true;
        }

        /// <summary>Registers a station once, named after its root station; returns
        /// its prefab.</summary>
        private static string AddStation(Dictionary<string, CraftingStationDef> stations,
                                         CraftingStation cs)
        {
            // A null prefab means the caller stores null as its station reference and nothing is
            // registered.
            string prefab = RecipeSources.StationPrefab(cs);
            if (prefab == null)
                return null;
            // The first registration wins; later calls for the same prefab do not update the
            // definition.
            if (stations.ContainsKey(prefab))
                return prefab;
            // Name and upgrader flag come from the root station, but the entry stays keyed by cs's
            // own prefab. MaxLevel and StackableExtension are filled later by Run's last slice.
            CraftingStation root = RecipeSources.RootStation(cs);
            stations[prefab] = new CraftingStationDef
            {
                Prefab = prefab,
                Name = Localize(root.m_name),
                Upgrader = ReadBool(root, "m_upgrader"),
                Icon = null,
            };
            return prefab;
        }

        private static void Smelter(RecipesMessage msg, HashSet<string> seen, string prefab, Smelter c)
        {
            // Fuel is reported only when the smelter holds fuel at all and names a fuel item;
            // otherwise Fuel and FuelPerProduct stay null.
            bool fuel = c.m_maxFuel > 0 && c.m_fuelItem != null;
            var processes = new List<ProcessDef>();
            if (c.m_conversion != null)
                foreach (Smelter.ItemConversion walk in c.m_conversion)
                {
                    if (walk == null || walk.m_from == null || walk.m_to == null)
                        continue;
                    // Smelter conversions are one input to one output, each taking the smelter's
                    // shared seconds-per-product.
                    processes.Add(Process(prefab, walk.m_from, 1, walk.m_to, 1, c.m_secPerProduct));
                }
            AddProcessor(msg, seen, processes, new ProcessorDef
            {
                Prefab = prefab,
                Type = "smelter",
                Fuel = fuel ? c.m_fuelItem.gameObject.name : null,
                FuelPerProduct = fuel ? c.m_fuelPerProduct : (int?)null,
                WindPowered = c.m_windmill != null,
                RequiresRoof = c.m_requiresRoof,
                MaxInput = c.m_maxOre > 0 ? c.m_maxOre : (int?)null,
            });
        }

        private static void Fermenter(RecipesMessage msg, HashSet<string> seen, string prefab, Fermenter c)
        {
            var processes = new List<ProcessDef>();
            if (c.m_conversion != null)
                foreach (Fermenter.ItemConversion walk in c.m_conversion)
                {
                    if (walk == null || walk.m_from == null || walk.m_to == null)
                        continue;
                    // The output count comes from each conversion, while the duration is the
                    // fermenter's single shared value.
                    processes.Add(Process(prefab, walk.m_from, 1, walk.m_to, walk.m_producedItems,
                        c.m_fermentationDuration));
                }
            AddProcessor(msg, seen, processes, new ProcessorDef
            {
                Prefab = prefab,
                Type = "fermenter",
                RequiresRoof = true,
                MaxInput = 1,
            });
        }

        private static void Cooking(RecipesMessage msg, HashSet<string> seen, string prefab, CookingStation c)
        {
            bool fueled = c.m_useFuel && c.m_fuelItem != null;
            var processes = new List<ProcessDef>();
            if (c.m_conversion != null)
                foreach (CookingStation.ItemConversion walk in c.m_conversion)
                {
                    if (walk == null || walk.m_from == null || walk.m_to == null)
                        continue;
                    // Cook time is per conversion, unlike the smelter and fermenter, which share
                    // one duration.
                    processes.Add(Process(prefab, walk.m_from, 1, walk.m_to, 1, walk.m_cookTime));
                }
            // When the field cannot be read, overcooking is assumed, so a burnt result is still
            // reported if an overcooked item is set.
            bool burnt = ReadBool(c, "m_canOvercookItems") ?? true;
            AddProcessor(msg, seen, processes, new ProcessorDef
            {
                Prefab = prefab,
                Type = "cooking",
                Fuel = fueled ? c.m_fuelItem.gameObject.name : null,
                FuelSecondsPerUnit = fueled ? c.m_secPerFuel : (double?)null,
                MaxInput = c.m_slots != null && c.m_slots.Length > 0 ? c.m_slots.Length : (int?)null,
                BurntResult = burnt && c.m_overCookedItem != null ? c.m_overCookedItem.gameObject.name : null,
            });
        }

        private static void Incinerator(RecipesMessage msg, HashSet<string> seen, string prefab, Incinerator c)
        {
            var processes = new List<ProcessDef>();
            if (c.m_conversions != null)
                foreach (Incinerator.IncineratorConversion walk in c.m_conversions)
                {
                    // Conversions without a result or requirement list are skipped. Null
                    // requirements inside are skipped one by one, so a process can end up with
                    // fewer inputs than listed.
                    if (walk == null || walk.m_result == null || walk.m_requirements == null)
                        continue;
                    var item = new ProcessDef
                    {
                        Processor = prefab,
                        AnyOneOf = walk.m_requireOnlyOneIngredient,
                        Output = new PrefabAmount
                        {
                            Prefab = walk.m_result.gameObject.name,
                            Amount = walk.m_resultAmount,
                        },
                        Priority = walk.m_priority,
                    };
                    foreach (Incinerator.Requirement req in walk.m_requirements)
                    {
                        if (req == null || req.m_resItem == null)
                            continue;
                        item.Inputs.Add(new PrefabAmount
                        {
                            Prefab = req.m_resItem.gameObject.name,
                            Amount = req.m_amount,
                        });
                    }
                    processes.Add(item);
                }
            AddProcessor(msg, seen, processes, new ProcessorDef
            {
                Prefab = prefab,
                Type = "incinerator",
                DefaultResult = c.m_defaultResult != null
                    ? new ProcessorDefaultResult
                    {
                        Prefab = c.m_defaultResult.gameObject.name,
                        PerInputs = c.m_defaultCost,
                    }
                    : null,
            });
        }

        /// <summary>
        /// Builds a single-input, single-output process; the three slot-based processors share it.
        /// </summary>
        private static ProcessDef Process(string processor, ItemDrop from, int fromAmount,
                                          ItemDrop to, int toAmount, double seconds)
        {
            var process = new ProcessDef
            {
                Processor = processor,
                Output = new PrefabAmount { Prefab = to.gameObject.name, Amount = toAmount },
                Seconds = seconds,
            };
            process.Inputs.Add(new PrefabAmount { Prefab = from.gameObject.name, Amount = fromAmount });
            return process;
        }

        /// <summary>Registers a processor with its processes; a prefab can hold several
        /// processor components, so the first one seen wins.</summary>
        private static void AddProcessor(RecipesMessage msg, HashSet<string> seen,
                                         List<ProcessDef> processes, ProcessorDef def)
        {
            // Short-circuit order matters: a component with no usable processes returns before
            // claiming the prefab in seen, so a later component on the same prefab can still
            // register.
            if (processes.Count == 0 || !seen.Add(def.Prefab))
                return;
            msg.Processors.Add(def);
            msg.Processes.AddRange(processes);
        }

        /// <summary>True when every level follows the game's own upgrade formula.</summary>
        private static bool MatchesFormula(Recipe recipe, string gameVersion)
        {
            // Any exception from the game calls or the formula makes the recipe count as custom.
            try
            {
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData != null
                    ? recipe.m_item.m_itemData.m_shared : null;
                // Checks quality levels clamped to 1..10. For example, a max quality of 4 checks
                // levels 1 to 4, 0 checks only level 1, and 15 stops at 10.
                int qualities = Math.Max(1, Math.Min(10,
                    shared != null ? shared.m_maxQuality : 1));
                for (int level = 1; level <= qualities; level++)
                {
                    if (recipe.GetRequiredStationLevel(level)
                        != UpgradeFormula.StationLevel(recipe.m_minStationLevel, level))
                        return false;
                    // The expected station is the crafting station at every level. Without one, it
                    // is the repair station for upgrades above level 1 and none at level 1.
                    CraftingStation expectedStation = recipe.m_craftingStation != null
                        ? recipe.m_craftingStation
                        : (level > 1 ? recipe.m_repairStation : null);
                    if (recipe.GetRequiredStation(level) != expectedStation)
                        return false;
                    if (recipe.m_resources == null)
                        continue;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null)
                            continue;
                        // The game's actual amount at this level must equal the amount
                        // UpgradeFormula derives for this game version; an unreadable upgrader
                        // flag counts as false.
                        int expected = UpgradeFormula.Amount(gameVersion, req.m_amount,
                            req.m_amountPerLevel, ReadBool(req, "m_upgraderResource") ?? false, level);
                        if (req.GetAmount(level) != expected)
                            return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool? ReadBool(object obj, string field)
        {
            // Returns null when the read fails or the value is not a bool, leaving each caller to
            // choose its own default.
            return GameAccess.TryRead(obj, field, out object value) && value is bool b ? b : (bool?)null;
        }

        /// <summary>The game's selected language; English when unreadable.</summary>
        private static string Locale()
        {
            try
            {
                // Falls back to English when there is no Localization instance, when Identifier
                // returns null, or on any exception.
                return GameInfo.Identifier(Localization.instance?.GetSelectedLanguage(), 32)
                    ?? "English";
            }
            catch
            {
                return "English";
            }
        }

        private static string Localize(string token)
        {
            // Empty tokens yield null instead of a lookup.
            if (string.IsNullOrEmpty(token))
                return null;
            try
            {
                // If localization or stripping yields null, or throws, the raw token is returned
                // instead.
                return GameInfo.StripRichText(Localization.instance?.Localize(token)) ?? token;
            }
            catch
            {
                return token;
            }
        }
    }
}
