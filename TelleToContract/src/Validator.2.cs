/*
 * Checks a JSON message of one of five kinds against a fixed contract and returns every problem it
 * finds as ValidationIssue entries, without stopping at the first one. Validate parses or converts
 * the input into a token tree, reads the string kind and passes the root object to one per-kind
 * method. Each per-kind method checks the allowed keys, runs Header, and then walks nested objects
 * and arrays with small checkers that add issues and return a success bool. Those bools gate the
 * cross-field rules, such as grid bounds, duplicate detection and atlas bounds, so a rule built on
 * a field runs only after that field has passed its own check. Issue paths are keys and array
 * indices joined by dots, and the empty string stands for the root.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace TelleTo.Contract
{
    /// <summary>
    /// Holds no mutable state. The regexes and tables below are only read, and every call builds
    /// its own issue list, so concurrent calls share nothing that changes.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// Every pattern ends in \z rather than $, because $ also matches before a final newline
        /// and would let a trailing newline through. ServerId allows 1 to 64 ASCII letters, digits,
        /// underscores or hyphens.
        /// </summary>
        static readonly Regex ServerId = new Regex(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two to four dot-separated numeric parts: a first part of 1 to 4 digits, then one to
        /// three parts of 1 to 5 digits. So 1.2.3 matches, and a bare number such as 12 does not.
        /// </summary>
        static readonly Regex GameVersion = new Regex(@"^\d{1,4}(\.\d{1,5}){1,3}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Numeric identifiers may not have leading zeros, and the prerelease and build suffixes
        /// are optional. Header checks the 64-character length limit before it ever runs this
        /// pattern.
        /// </summary>
        static readonly Regex SemVer = new Regex(
            @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Minutes are required, and seconds with any number of fractional digits are optional, but
        /// the trailing Z is always required. The limit on fractional digits comes from the
        /// separate length check in Header.
        /// </summary>
        static readonly Regex IsoDateTime = new Regex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?Z\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 17 digits with a non-zero first digit. The numeric lower bound is applied
        /// afterwards in SteamId64, against SteamMin.
        /// </summary>
        static readonly Regex SteamId = new Regex(@"^[1-9]\d{16}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Either a single 0, or an optional minus and 1 to 19 digits with no leading zero, so -0
        /// and 007 fail. Nineteen digits can still exceed the 64-bit range, and Int64Str checks
        /// that with BigInteger.
        /// </summary>
        static readonly Regex Int64 = new Regex(@"^(0|-?[1-9]\d{0,18})\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows 1 to 96 letters, digits, underscores, dots or hyphens. It is reused for item
        /// prefabs, recipe ids, tools, processors and station references.
        /// </summary>
        static readonly Regex Prefab = new Regex(@"^[A-Za-z0-9_.-]{1,96}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase hex only, so a digest written in uppercase is rejected.
        /// </summary>
        static readonly Regex Sha256 = new Regex(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Allows an optional leading minus, so -5 and 5 are different skill ids.
        /// </summary>
        static readonly Regex SkillId = new Regex(@"^-?[A-Za-z0-9_]{1,64}\z", RegexOptions.CultureInvariant);
        static readonly Regex PinType = new Regex(@"^[A-Za-z0-9_]{1,32}\z", RegexOptions.CultureInvariant);
        static readonly Regex Category = new Regex(@"^[A-Za-z0-9_]{1,48}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Letters, underscores and hyphens only. Digits are not allowed anywhere in a locale.
        /// </summary>
        static readonly Regex Locale = new Regex(@"^[A-Za-z_-]{2,32}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A stem of up to 100 characters plus a lowercase .png extension, so a whole file name is
        /// at most 104 characters.
        /// </summary>
        static readonly Regex IconFile = new Regex(@"^[A-Za-z0-9_.-]{1,100}\.png\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Requires the H4sI prefix named in the issue text, then the standard base64 alphabet,
        /// with '=' allowed only as up to two characters at the end. Bitmap checks padding
        /// consistency separately with its multiple-of-4 rule.
        /// </summary>
        static readonly Regex BitmapData = new Regex(@"^H4sI[A-Za-z0-9+/]*={0,2}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// These bounds are BigInteger because the values arrive as decimal strings that may hold
        /// more digits than a long can. Parsing with the invariant culture keeps the minus sign
        /// independent of the current culture.
        /// </summary>
        static readonly BigInteger SteamMin = BigInteger.Parse("76561197960265728", System.Globalization.CultureInfo.InvariantCulture);
        static readonly BigInteger I64Min = BigInteger.Parse("-9223372036854775808", System.Globalization.CultureInfo.InvariantCulture);
        static readonly BigInteger I64Max = BigInteger.Parse("9223372036854775807", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// These keys are allowed on every message root together with each kind's own keys. The
        /// Keys overload that takes a first array merges the two lists.
        /// </summary>
        static readonly string[] HeaderKeys =
            { "schemaVersion", "serverId", "capturedAt", "gameVersion", "modVersion", "kind" };
        /// <summary>
        /// Values in these tables are matched exactly and case-sensitively by Enum.
        /// </summary>
        static readonly string[] ContainerPrivacy = { "public", "private", "group" };
        static readonly string[] ProcessorTypes = { "smelter", "fermenter", "cooking", "incinerator" };
        static readonly string[] Formulas = { "vanilla", "custom" };

        // --- entry points -------------------------------------------------

        public static List<ValidationIssue> Validate(LinkMessage message)
            => Validate((JToken)MessageJson.ToToken(message));

        /// <summary>
        /// The try covers both parsing and the validation call. Any exception raised in either
        /// becomes a single invalid_type issue at the root path, carrying the exception message,
        /// and no partial issues are returned.
        /// </summary>
        public static List<ValidationIssue> Validate(string json)
        {
            try
            {
                return Validate(MessageJson.Parse(json));
            }
            catch (Exception exception)
            {
                return new List<ValidationIssue>
                {
                    new ValidationIssue(string.Empty, "invalid_type", "not JSON: " + exception.Message),
                };
            }
        }

        /// <summary>
        /// Returns an empty list for a valid message. Otherwise the issues appear in the order the
        /// checks ran.
        /// </summary>
        public static List<ValidationIssue> Validate(JToken root)
        {
            var issues = new List<ValidationIssue>();
            // A root that is not an object, such as an array or a scalar, stops validation with a
            // single issue, because every later check reads properties.
            if (!(root is JObject o))
            {
                issues.Add(new ValidationIssue(string.Empty, "invalid_type", "message must be an object"));
                return issues;
            }

            // kind must be a JSON string. A number, boolean, null or missing kind reads as null
            // here and falls to the default branch.
            var kind = o["kind"] is JValue kindValue && kindValue.Type == JTokenType.String
                ? (string)o["kind"]
                : null;
            // For an unrecognised kind nothing else is examined, so such a message yields exactly
            // one issue.
            switch (kind)
            {
                case "character": Character(o, issues); break;
                case "map": Map(o, issues); break;
                case "items": Items(o, issues); break;
                case "containers": Containers(o, issues); break;
                case "recipes": Recipes(o, issues); break;
                default:
                    issues.Add(new ValidationIssue("kind", "invalid_union",
                        "kind must be character, map, items, containers or recipes"));
                    break;
            }

            return issues;
        }

        // --- per message --------------------------------------------------

        static void Header(JObject o, List<ValidationIssue> issues)
        {
            // Integer and float tokens equal to 1 both pass, so 1 and 1.0 are accepted. A string
            // "1" fails because its token type is String.
            var schemaVersion = o["schemaVersion"];
            if (!(schemaVersion is object && (schemaVersion.Type == JTokenType.Integer
                  || schemaVersion.Type == JTokenType.Float) && (double)schemaVersion == 1))
            {
                issues.Add(new ValidationIssue("schemaVersion", "invalid_value", "schemaVersion must be 1"));
            }

            // The minimum is 0 and there is no maximum, so the ServerId pattern alone enforces the
            // 1 to 64 character length.
            Str(o, "serverId", string.Empty, issues, 0, null, ServerId);

            // A minimum of 1 only turns an empty string into a too_small issue. The format and
            // length rules below then run independently, so both can be reported for the same
            // value.
            if (Str(o, "capturedAt", string.Empty, issues, 1, null, null, out var capturedAt))
            {
                if (!IsoDateTime.IsMatch(capturedAt))
                {
                    issues.Add(new ValidationIssue("capturedAt", "invalid_format", "ISO-8601 UTC with Z"));
                }

                // With seconds present, yyyy-MM-ddTHH:mm:ss.fffZ is 24 characters, so a fourth
                // fractional digit makes 25 and fails. Forms without seconds are shorter and
                // always pass this check.
                if (capturedAt.Length > 24)
                {
                    issues.Add(new ValidationIssue("capturedAt", "too_big", "at most 3 fractional digits"));
                }
            }

            Str(o, "gameVersion", string.Empty, issues, 0, null, GameVersion);

            if (Str(o, "modVersion", string.Empty, issues, 1, null, null, out var modVersion))
            {
                // Length is checked before the pattern, and the pattern is skipped when the length
                // fails. An overlong string therefore gets a single too_big issue, and the regex
                // never runs over it.
                if (modVersion.Length > 64)
                {
                    issues.Add(new ValidationIssue("modVersion", "too_big", "at most 64 chars"));
                }
                else if (!SemVer.IsMatch(modVersion))
                {
                    issues.Add(new ValidationIssue("modVersion", "invalid_format", "SemVer 2.0.0"));
                }
            }
        }

        /// <summary>
        /// Keys runs before Header, so unknown root keys are listed ahead of header issues. Each
        /// section below is checked even when an earlier one failed.
        /// </summary>
        static void Character(JObject o, List<ValidationIssue> issues)
        {
            Keys(o, string.Empty, issues, HeaderKeys,
                "character", "equipment", "inventory", "skills", "trophies", "knownItems", "knownRecipes");
            Header(o, issues);

            if (Obj(o, "character", string.Empty, issues, out var character))
            {
                Keys(character, "character", issues, "steamId", "playerId", "name", "worldUid", "worldName");
                SteamId64(character, "steamId", "character", issues);
                Int64Str(character, "playerId", "character", issues);
                Str(character, "name", "character", issues, 1, 32, null);
                Int64Str(character, "worldUid", "character", issues);
                Str(character, "worldName", "character", issues, 1, 64, null);
            }

            // Allows up to 32 entries. Each slot name may appear only once, and only entries whose
            // slot passed Enum are tracked in slots.
            if (Arr(o, "equipment", string.Empty, issues, 0, 32, out var equipment))
            {
                var slots = new HashSet<string>();
                for (var i = 0; i < equipment.Count; i++)
                {
                    var path = $"equipment.{i}";
                    // A non-object entry is reported by ObjAt and skipped, and its siblings are
                    // still checked.
                    if (!ObjAt(equipment[i], path, issues, out var entry))
                    {
                        continue;
                    }
                    Keys(entry, path, issues, "slot", "item");
                    // The short-circuit keeps a rejected slot name out of the set, so an invalid
                    // slot never produces a duplicate issue as well.
                    if (Enum(entry, "slot", path, issues, EquipSlot.All, out var slot)
                        && !slots.Add(slot))
                    {
                        issues.Add(new ValidationIssue(path, "custom", "duplicate equipment entry"));
                    }
                    if (Obj(entry, "item", path, issues, out var item))
                    {
                        ItemStack(item, path + ".item", issues);
                    }
                }
            }

            // width, height and extraRows come from grid and feed the item and row cross-checks
            // further down. That is why they are declared outside the grid branch, with neutral
            // defaults.
            if (Obj(o, "inventory", string.Empty, issues, out var inventory))
            {
                Keys(inventory, "inventory", issues, "grid", "items");
                var width = 0;
                var height = 0;
                var gridValid = false;
                JArray extraRows = null;

                if (Obj(inventory, "grid", "inventory", issues, out var grid))
                {
                    Keys(grid, "inventory.grid", issues, "width", "height", "extraRows");
                    var widthValid = Int(grid, "width", "inventory.grid", issues, 1, 32, out width);
                    var heightValid = Int(grid, "height", "inventory.grid", issues, 1, 32, out height);
                    // Both Int calls have already run, so a bad width and a bad height are each
                    // reported. gridValid then guards every rule that compares against the grid
                    // size.
                    gridValid = widthValid & heightValid;

                    // extraRows keeps the array only when every entry is an object. It is cleared
                    // below otherwise, because the row cross-check casts each entry to JObject.
                    if (Arr(grid, "extraRows", "inventory.grid", issues, 0, 32, out extraRows))
                    {
                        var rowsAreObjects = true;
                        for (var i = 0; i < extraRows.Count; i++)
                        {
                            var path = $"inventory.grid.extraRows.{i}";
                            if (!ObjAt(extraRows[i], path, issues, out var row))
                            {
                                rowsAreObjects = false;
                                continue;
                            }
                            Keys(row, path, issues, "y", "purpose");
                            // Here y is only limited to 0..31. Whether it lies inside this grid's
                            // height is decided later in the cross-check, once height is known to
                            // be valid.
                            Int(row, "y", path, issues, 0, 31, out _);
                            Enum(row, "purpose", path, issues, RowPurpose.All, out _);
                        }
                        if (!rowsAreObjects)
                        {
                            extraRows = null;
                        }
                    }
                }

                // Allows up to 512 placed items. cells records each in-grid x,y pair so that two
                // items on the same cell are reported.
                if (Arr(inventory, "items", "inventory", issues, 0, 512, out var items))
                {
                    var cells = new HashSet<string>();
                    for (var i = 0; i < items.Count; i++)
                    {
                        var path = $"inventory.items.{i}";
                        if (!ObjAt(items[i], path, issues, out var entry))
                        {
                            continue;
                        }
                        Keys(entry, path, issues, "x", "y", "equipped", "item");
                        var xValid = Int(entry, "x", path, issues, 0, 31, out var x);
                        var yValid = Int(entry, "y", path, issues, 0, 31, out var y);
                        Bool(entry, "equipped", path, issues);
                        if (Obj(entry, "item", path, issues, out var item))
                        {
                            ItemStack(item, path + ".item", issues);
                        }

                        // Runs only when the grid size and both coordinates passed, so width and
                        // height hold real values. Example: in an 8×4 grid, x 8 is outside, and a
                        // second item at 2,3 is a duplicate.
                        if (gridValid & xValid & yValid)
                        {
                            // An item outside the grid is not added to cells, so it cannot trigger
                            // a duplicate report for a later item.
                            if (x >= width || y >= height)
                            {
                                issues.Add(new ValidationIssue(path, "custom", "slot outside grid"));
                            }
                            else if (!cells.Add(x + "," + y))
                            {
                                issues.Add(new ValidationIssue(path, "custom", "duplicate slot"));
                            }
                        }
                    }
                }

                // Runs only with a valid height and an extraRows array made entirely of objects,
                // which is what lets the JObject cast below succeed.
                if (gridValid && extraRows != null)
                {
                    // An extra row that duplicates a vanilla row, repeats another, or
                    // leaves the grid is as invalid as a row past the vanilla four that is missing.
                    var seen = new HashSet<double>();
                    // lenient records that some row was unreadable or already reported. It then
                    // suppresses the count rule, so one bad row does not also produce a count
                    // issue.
                    var lenient = false;
                    for (var i = 0; i < extraRows.Count; i++)
                    {
                        // A missing or non-integer y was already reported by Int, and such a row
                        // is skipped here. A float such as 4.0 has type Float and is skipped too,
                        // even though Int accepts it.
                        if (!(((JObject)extraRows[i])["y"] is JValue yValue) || yValue.Type != JTokenType.Integer)
                        {
                            lenient = true;
                            continue;
                        }
                        // Read as double: a y past the int range was reported by Int and is outside the grid.
                        var y = (double)(JToken)yValue;
                        // The reasons are tried in order, so a row gets at most one. Example with
                        // height 6: y 2 is a vanilla row, y 6 is outside the grid, and a second y
                        // 5 is a duplicate.
                        string reason = y < 4 ? "row is a vanilla row"
                            : y >= height ? "row outside grid"
                            : !seen.Add(y) ? "duplicate row"
                            : null;
                        if (reason != null)
                        {
                            lenient = true;
                            issues.Add(new ValidationIssue(
                                "inventory.grid.extraRows." + i, "custom", reason));
                        }
                    }
                    // Example: height 6 expects exactly rows 4 and 5, a count of 2. A height of 4
                    // or less expects none, and Math.Max keeps the count from going negative.
                    var extraRowCount = Math.Max(0, height - 4);
                    // When every row is valid and distinct within 4..height-1, a matching count
                    // can only mean that every such row is listed.
                    if (!lenient && extraRows.Count != extraRowCount)
                    {
                        issues.Add(new ValidationIssue(
                            "inventory.grid.extraRows", "custom",
                            $"every row past the vanilla four must be listed ({extraRowCount})"));
                    }
                }
            }

            if (Arr(o, "skills", string.Empty, issues, 0, 128, out var skills))
            {
                var seen = new HashSet<string>();
                for (var i = 0; i < skills.Count; i++)
                {
                    var path = "skills." + i;
                    if (!ObjAt(skills[i], path, issues, out var skill))
                    {
                        continue;
                    }
                    Keys(skill, path, issues, "id", "level", "accumulator");
                    // Only ids that pass SkillId are added to seen, so an id that fails the
                    // pattern never produces a duplicate issue as well.
                    if (Str(skill, "id", path, issues, 0, null, SkillId, out var id) && !seen.Add(id))
                    {
                        issues.Add(new ValidationIssue(path, "custom", "duplicate skills entry"));
                    }
                    // level and accumulator are plain numbers, so fractional values within range
                    // pass.
                    Num(skill, "level", path, issues, 0, 100);
                    Num(skill, "accumulator", path, issues, 0, 1000000);
                }
            }

            // The three lists differ only in their caps. Entries are checked one by one, and a
            // repeated prefab is allowed.
            PrefabList(o, "trophies", string.Empty, issues, 1024);
            PrefabList(o, "knownItems", string.Empty, issues, 8192);
            PrefabList(o, "knownRecipes", string.Empty, issues, 8192);
        }

        /// <summary>
        /// Shared by equipment entries and inventory entries. Every numeric field is required and
        /// must be an integer, except the durability pair.
        /// </summary>
        static void ItemStack(JObject item, string path, List<ValidationIssue> issues)
        {
            Keys(item, path, issues, "prefab", "stack", "quality", "variant", "durability", "maxDurability");
            Str(item, "prefab", path, issues, 0, null, Prefab);
            Int(item, "stack", path, issues, 1, 100000, out _);
            Int(item, "quality", path, issues, 1, 10, out _);
            Int(item, "variant", path, issues, 0, 63, out _);

            // NullableNum returns true only when the value is JSON null, so these two bools record
            // whether each field is null, not whether it is valid.
            var durability = NullableNum(item, "durability", path, issues, 0, 1000000);
            var maxDurability = NullableNum(item, "maxDurability", path, issues, 0, 1000000);
            // With both keys present, this compares their null-ness. Example: durability 50 with
            // maxDurability null compares false with true, and the pair is reported. An absent key
            // already has its own required issue and skips this rule.
            if (item["durability"] != null && item["maxDurability"] != null && durability != maxDurability)
            {
                issues.Add(new ValidationIssue(path + ".maxDurability", "custom",
                    "durability and maxDurability are null together"));
            }
        }

        static void Map(JObject o, List<ValidationIssue> issues)
        {
            Keys(o, string.Empty, issues, HeaderKeys,
                "character", "grid", "explored", "sharedExplored", "pins", "baseMap");
            Header(o, issues);

            if (Obj(o, "character", string.Empty, issues, out var character))
            {
                Keys(character, "character", issues, "steamId", "playerId", "worldUid");
                SteamId64(character, "steamId", "character", issues);
                Int64Str(character, "playerId", "character", issues);
                Int64Str(character, "worldUid", "character", issues);
            }

            // textureSize is read by both bitmaps and by the base map. gridValid keeps an invalid
            // or missing grid from producing size-mismatch reports.
            var textureSize = 0;
            var gridValid = false;
            if (Obj(o, "grid", string.Empty, issues, out var grid))
            {
                Keys(grid, "grid", issues, "textureSize", "pixelSizeMetres");
                gridValid = Int(grid, "textureSize", "grid", issues,
                    64, 4096, out textureSize);
                // double.Epsilon is the smallest positive double, so zero and negative values fail
                // while any positive value up to 256 passes.
                Num(grid, "pixelSizeMetres", "grid", issues, double.Epsilon, 256);
            }

            if (Obj(o, "explored", string.Empty, issues, out var explored))
            {
                // Passing -1 makes Bitmap skip its size comparison, which only runs with a
                // positive textureSize.
                Bitmap(explored, "explored", issues, gridValid ? textureSize : -1);
            }

            // sharedExplored must be present but may be JSON null. The indexer returns C# null
            // only for an absent key, while a JSON null comes back as a token of type Null.
            var sharedExplored = o["sharedExplored"];
            if (sharedExplored == null)
            {
                issues.Add(new ValidationIssue("sharedExplored", "invalid_type", "required (nullable)"));
            }
            else if (sharedExplored.Type != JTokenType.Null
                     && ObjAt(sharedExplored, "sharedExplored", issues, out var shared))
            {
                Bitmap(shared, "sharedExplored", issues, gridValid ? textureSize : -1);
            }

            // Allows up to 2000 pins. Each pin is checked on its own, and pins are not checked
            // against each other.
            if (Arr(o, "pins", string.Empty, issues, 0, 2000, out var pins))
            {
                for (var i = 0; i < pins.Count; i++)
                {
                    var path = "pins." + i;
                    if (!ObjAt(pins[i], path, issues, out var pin))
                    {
                        continue;
                    }
                    Keys(pin, path, issues, "type", "label", "x", "z", "checked", "shared");
                    Str(pin, "type", path, issues, 0, null, PinType);
                    Str(pin, "label", path, issues, 0, 64, null);
                    // Pin coordinates may be any number in -32768..32768 inclusive, fractions
                    // included.
                    Num(pin, "x", path, issues, -32768, 32768);
                    Num(pin, "z", path, issues, -32768, 32768);
                    Bool(pin, "checked", path, issues);
                    Bool(pin, "shared", path, issues);
                }
            }

            // baseMap follows the same required-but-nullable rule. The return only ends the method
            // early, because this is its last check.
            var baseMap = o["baseMap"];
            if (baseMap == null)
            {
                issues.Add(new ValidationIssue("baseMap", "invalid_type", "required (nullable)"));
                return;
            }
            // The size comparison runs only when baseMap is an object, its width and height
            // passed, and the grid size is known. BinaryRef reports its own field issues either
            // way. Example: textureSize 2048 with a 2048×1024 base map is reported.
            if (baseMap.Type != JTokenType.Null
                && ObjAt(baseMap, "baseMap", issues, out var map)
                && BinaryRef(map, "baseMap", issues, out var mapWidth, out var mapHeight)
                && gridValid
                && (mapWidth != textureSize || mapHeight != textureSize))
            {
                issues.Add(new ValidationIssue("baseMap", "custom", "base map size must equal grid.textureSize"));
            }
        }

        /// <summary>
        /// Checks an encoded bitmap descriptor. When textureSize is positive, it also checks that
        /// the bitmap is square and matches that size.
        /// </summary>
        static void Bitmap(JObject b, string path, List<ValidationIssue> issues, int textureSize)
        {
            Keys(b, path, issues, "encoding", "width", "height", "data");
            Literal(b, "encoding", path, issues, "gzip+base64-bitset-lsb0");

            // Each dimension must be an integer from 64 to 4096, the same range as
            // grid.textureSize.
            var widthValid = Int(b, "width", path, issues,
                64, 4096, out var width);
            var heightValid = Int(b, "height", path, issues,
                64, 4096, out var height);

            // data gets no length bounds from Str, so each rule below can report on its own. An
            // empty string fails the minimum length and the pattern, but passes the multiple-of-4
            // rule.
            if (Str(b, "data", path, issues, 0, null, null, out var data))
            {
                var dataPath = path + ".data";
                if (data.Length < 28)
                {
                    issues.Add(new ValidationIssue(dataPath, "too_small", "at least 28 chars"));
                }
                if (data.Length > 3000000)
                {
                    issues.Add(new ValidationIssue(dataPath, "too_big", "at most 3000000 chars"));
                }
                // The pattern only fixes the prefix and the alphabet. The multiple-of-4 rule is
                // separate, so one string can break both.
                if (!BitmapData.IsMatch(data))
                {
                    issues.Add(new ValidationIssue(dataPath, "invalid_format",
                        "one gzip member (H4sI…), standard base64"));
                }
                if (data.Length % 4 != 0)
                {
                    issues.Add(new ValidationIssue(dataPath, "custom", "base64 length must be a multiple of 4"));
                }
                // The per-size ceiling comes from Caps.BitmapMaxDataChars. It is computed only
                // when both dimensions passed, and is never computed from unchecked values.
                if (widthValid & heightValid && data.Length > Caps.BitmapMaxDataChars(width, height))
                {
                    issues.Add(new ValidationIssue(dataPath, "custom",
                        $"compressed bitmap exceeds {Caps.BitmapMaxDataChars(width, height)} chars for {width}×{height}"));
                }
            }

            // Example: textureSize 2048 with a 2048×4096 bitmap is reported, because both sides
            // must equal textureSize.
            if (widthValid & heightValid && textureSize > 0
                && (width != textureSize || height != textureSize))
            {
                issues.Add(new ValidationIssue(path, "custom", "bitmap size must equal grid.textureSize"));
            }
        }

        /// <summary>
        /// Returns true only when width and height both passed, which is all the callers' bounds
        /// checks need. Issues in sha256, byteLength or contentType do not change the result.
        /// </summary>
        static bool BinaryRef(JObject b, string path, List<ValidationIssue> issues,
            out int width, out int height)
        {
            Keys(b, path, issues, "sha256", "byteLength", "contentType", "width", "height");
            Str(b, "sha256", path, issues, 0, null, Sha256);
            // byteLength runs from 1 to 16777216 bytes, which is 16 × 1024 × 1024.
            Int(b, "byteLength", path, issues, 1, 16777216, out _);
            Literal(b, "contentType", path, issues, "image/png");
            var widthValid = Int(b, "width", path, issues, 1, 16384, out width);
            var heightValid = Int(b, "height", path, issues, 1, 16384, out height);
            return widthValid & heightValid;
        }

        static void Items(JObject o, List<ValidationIssue> issues)
        {
            Keys(o, string.Empty, issues, HeaderKeys, "locale", "atlas", "items");
            Header(o, issues);
            Str(o, "locale", string.Empty, issues, 0, null, Locale);

            // atlasPresent is true only when the atlas is an object whose dimensions passed, and
            // icon bounds are compared only in that case.
            var atlasPresent = false;
            int atlasWidth = 0, atlasHeight = 0;
            var atlas = o["atlas"];
            if (atlas == null)
            {
                issues.Add(new ValidationIssue("atlas", "invalid_type", "required (nullable)"));
            }
            else if (atlas.Type != JTokenType.Null && ObjAt(atlas, "atlas", issues, out var atlasObject))
            {
                atlasPresent = BinaryRef(atlasObject, "atlas", issues, out atlasWidth, out atlasHeight);
            }

            // anyIcons becomes true on the first icon of kind atlas, even one whose fields fail.
            // It drives the atlas-null rule at the end.
            var anyIcons = false;
            // Requires at least 1 and at most 10000 items. prefabs catches a prefab repeated
            // within this message.
            if (Arr(o, "items", string.Empty, issues, 1, 10000, out var items))
            {
                var prefabs = new HashSet<string>();
                for (var i = 0; i < items.Count; i++)
                {
                    var path = "items." + i;
                    if (!ObjAt(items[i], path, issues, out var item))
                    {
                        continue;
                    }
                    Keys(item, path, issues, "prefab", "name", "category", "maxStack", "maxQuality", "variants", "icon");
                    if (Str(item, "prefab", path, issues, 0, null, Prefab, out var prefab) && !prefabs.Add(prefab))
                    {
                        issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate prefab"));
                    }
                    Str(item, "name", path, issues, 1, 96, null);
                    Str(item, "category", path, issues, 0, null, Category);
                    Int(item, "maxStack", path, issues, 1, 100000, out _);
                    Int(item, "maxQuality", path, issues, 1, 10, out _);
                    Int(item, "variants", path, issues, 0, 64, out _);

                    // The icon key is required on every item, but JSON null stands for an item
                    // without an icon.
                    var icon = item["icon"];
                    if (icon == null)
                    {
                        issues.Add(new ValidationIssue(path + ".icon", "invalid_type", "required (nullable)"));
                    }
                    else if (icon.Type != JTokenType.Null
                             && ObjAt(icon, path + ".icon", issues, out var iconObject))
                    {
                        var iconPath = path + ".icon";
                        // kind must be a JSON string. Anything else, including an absent kind,
                        // falls to the default branch and gets one invalid_union issue.
                        var kind = iconObject["kind"] is JValue kindValue && kindValue.Type == JTokenType.String
                            ? (string)iconObject["kind"]
                            : null;
                        switch (kind)
                        {
                            case "atlas":
                            {
                                anyIcons = true;
                                Keys(iconObject, iconPath, issues, "kind", "x", "y", "w", "h");
                                var xV = Int(iconObject, "x", iconPath, issues, 0, 16383, out var x);
                                var yV = Int(iconObject, "y", iconPath, issues, 0, 16383, out var y);
                                var wV = Int(iconObject, "w", iconPath, issues, 1, 512, out var w);
                                var hV = Int(iconObject, "h", iconPath, issues, 1, 512, out var h);
                                // Example: in an atlas 1024 wide, x 1000 with w 32 reaches 1032
                                // and is reported. The sum is at most 16383 + 512, so it stays
                                // well inside int.
                                if (atlasPresent & xV & yV & wV & hV && (x + w > atlasWidth || y + h > atlasHeight))
                                {
                                    issues.Add(new ValidationIssue(iconPath, "custom", "icon outside atlas"));
                                }
                                break;
                            }
                            case "file":
                                Keys(iconObject, iconPath, issues, "kind", "file", "blob");
                                Str(iconObject, "file", iconPath, issues, 0, null, IconFile);
                                // blob may be absent. When the key exists it must be an object, so
                                // a JSON null blob is reported as expected object, because only C#
                                // null means absent here.
                                var blob = iconObject["blob"];
                                if (blob != null && ObjAt(blob, iconPath + ".blob", issues, out var blobObject))
                                {
                                    BinaryRef(blobObject, iconPath + ".blob", issues, out _, out _);
                                }
                                break;
                            default:
                                issues.Add(new ValidationIssue(iconPath + ".kind", "invalid_union",
                                    "icon kind must be atlas or file"));
                                break;
                        }
                    }
                }
            }

            // Only an explicit JSON null atlas triggers this. An absent atlas was already reported
            // as required.
            if (atlas != null && atlas.Type == JTokenType.Null && anyIcons)
            {
                issues.Add(new ValidationIssue("atlas", "custom", "atlas icon without an atlas"));
            }
        }

        static void Containers(JObject o, List<ValidationIssue> issues)
        {
            Keys(o, string.Empty, issues, HeaderKeys,
                "worldUid", "containers", "omittedShared", "omittedPrivate");
            Header(o, issues);
            Int64Str(o, "worldUid", string.Empty, issues);

            if (Arr(o, "containers", string.Empty, issues, 0, 4096, out var containers))
            {
                // (prefab, position, creatorPlayerId): a repeat here is the same container twice.
                var identities = new HashSet<string>(StringComparer.Ordinal);
                // items sums the entry counts of every container that has an items array,
                // including entries that fail their own checks, for the message-wide cap below.
                var items = 0;
                for (var i = 0; i < containers.Count; i++)
                {
                    var path = "containers." + i;
                    if (!ObjAt(containers[i], path, issues, out var entry))
                    {
                        continue;
                    }
                    Keys(entry, path, issues, "prefab", "x", "y", "z", "creatorPlayerId", "privacy",
                        "vehicle", "slots", "usedSlots", "unreadable", "omittedEntries", "items");
                    // Each part of the container identity keeps its own bool, so the duplicate
                    // check at the end runs only when prefab, position and creator are all known.
                    var prefabValid = Str(entry, "prefab", path, issues, 0, null, Prefab, out var prefab);
                    var xValid = Num(entry, "x", path, issues, -32768, 32768, out var x);
                    var yValid = Num(entry, "y", path, issues, -32768, 32768, out var y);
                    var zValid = Num(entry, "z", path, issues, -32768, 32768, out var z);
                    var creatorValid = Int64Str(entry, "creatorPlayerId", path, issues, out var creator);
                    // Int64Str accepts zero only as the string 0, so this string comparison
                    // catches every zero. Clearing creatorValid keeps such an entry out of the
                    // identity set.
                    if (creatorValid && creator == "0")
                    {
                        issues.Add(new ValidationIssue(path + ".creatorPlayerId", "custom",
                            "creatorPlayerId must not be 0"));
                        creatorValid = false;
                    }
                    Enum(entry, "privacy", path, issues, ContainerPrivacy, out _);
                    Bool(entry, "vehicle", path, issues);
                    var slotsValid = Int(entry, "slots", path, issues, 1,
                        4096, out var slots);
                    var usedValid = Int(entry, "usedSlots", path, issues, 0, 4096, out var used);
                    // unreadable says whether the field was a valid boolean, and isUnreadable
                    // holds its value. Both are needed because isUnreadable is false whenever the
                    // field failed.
                    var unreadable = Bool(entry, "unreadable", path, issues, out var isUnreadable);
                    Int(entry, "omittedEntries", path, issues, 0, 100000000, out _);

                    if (Arr(entry, "items", path, issues, 0, 256, out var contents))
                    {
                        items += contents.Count;
                        // within is kept per container. The same prefab at the same quality twice
                        // in one container is reported, while different qualities count as
                        // separate stacks. Example: two Stone entries at quality 1 both give
                        // Stone@1.
                        var within = new HashSet<string>(StringComparer.Ordinal);
                        for (var j = 0; j < contents.Count; j++)
                        {
                            var itemPath = path + ".items." + j;
                            if (!ObjAt(contents[j], itemPath, issues, out var content))
                            {
                                continue;
                            }
                            Keys(content, itemPath, issues, "prefab", "quality", "stack");
                            var itemPrefab = Str(content, "prefab", itemPath, issues, 0, null, Prefab, out var p);
                            var qualityValid = Int(content, "quality", itemPath, issues,
                                1, 10, out var quality);
                            Int(content, "stack", itemPath, issues, 1, 1000000000, out _);

                            if (itemPrefab & qualityValid
                                && !within.Add(p + "@" + quality.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                            {
                                issues.Add(new ValidationIssue(itemPath, "custom",
                                    "duplicate (prefab, quality) stack"));
                            }
                        }

                        // An unreadable entry says it could not be opened, so a readable
                        // item list or a used-slot count with it is a contradiction.
                        if (unreadable & isUnreadable
                            && (contents.Count > 0 || (usedValid && used != 0)))
                        {
                            issues.Add(new ValidationIssue(path + ".items", "custom",
                                "an unreadable container carries no items"));
                        }
                    }

                    // Runs only when both counts are valid. usedSlots equal to slots is allowed.
                    if (slotsValid & usedValid && used > slots)
                    {
                        issues.Add(new ValidationIssue(path + ".usedSlots", "custom",
                            "usedSlots exceeds slots"));
                    }

                    // Coord formats each coordinate with round-trip precision and folds -0 into 0,
                    // so positions that are equal as doubles give equal keys. Example key:
                    // chest|1.5|0|-3|42.
                    if (prefabValid & xValid & yValid & zValid & creatorValid
                        && !identities.Add(prefab + "|" + Coord(x) + "|" + Coord(y) + "|" + Coord(z) + "|" + creator))
                    {
                        issues.Add(new ValidationIssue(path, "custom",
                            "duplicate container (prefab, position, creator)"));
                    }
                }

                // The 50000 cap applies to the sum over all containers, in addition to the
                // 256-per-container cap on each items array.
                if (items > 50000)
                {
                    issues.Add(new ValidationIssue("containers", "too_big",
                        $"items summed over all containers exceed {50000}"));
                }
            }

            Int(o, "omittedShared", string.Empty, issues, 0, 1000000, out _);
            Int(o, "omittedPrivate", string.Empty, issues, 0, 1000000, out _);
        }

        static void Recipes(JObject o, List<ValidationIssue> issues)
        {
            Keys(o, string.Empty, issues, HeaderKeys,
                "locale", "atlas", "stations", "recipes", "pieces", "processors", "processes");
            Header(o, issues);
            Str(o, "locale", string.Empty, issues, 0, null, Locale);

            var atlasPresent = false;
            int atlasWidth = 0, atlasHeight = 0;
            var atlas = o["atlas"];
            if (atlas == null)
            {
                issues.Add(new ValidationIssue("atlas", "invalid_type", "required (nullable)"));
            }
            else if (atlas.Type != JTokenType.Null && ObjAt(atlas, "atlas", issues, out var atlasObject))
            {
                atlasPresent = BinaryRef(atlasObject, "atlas", issues, out atlasWidth, out atlasHeight);
            }

            // icon.kind "atlas" without the atlas in the same message is a broken reference.
            var check = new AtlasCheck
            {
                HasAtlas = atlasPresent,
                Width = atlasWidth,
                Height = atlasHeight,
            };

            // resources collects recipe resources, piece resources and process inputs for the
            // 12000 total. stations collects the accepted station prefabs for StationRef.
            var resources = 0;
            var stations = new HashSet<string>();

            // Stations must be validated before recipes and pieces, because StationRef looks names
            // up in the set filled here. Moving this block after them would make every station
            // reference unknown.
            if (Arr(o, "stations", string.Empty, issues, 0, 256, out var stationRows))
            {
                for (var i = 0; i < stationRows.Count; i++)
                {
                    var path = "stations." + i;
                    if (!ObjAt(stationRows[i], path, issues, out var station))
                    {
                        continue;
                    }
                    Keys(station, path, issues, "prefab", "name", "maxLevel",
                        "stackableExtension", "upgrader", "icon");
                    if (Str(station, "prefab", path, issues, 0, null, Prefab, out var prefab)
                        && !stations.Add(prefab))
                    {
                        issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate stations prefab"));
                    }
                    Str(station, "name", path, issues, 1, 96, null);
                    Int(station, "maxLevel", path, issues, 1, 20, out _);
                    Bool(station, "stackableExtension", path, issues);
                    // upgrader may be absent, but when present it must be a boolean.
                    OptionalBool(station, "upgrader", path, issues);
                    // AtlasIcon records in check that an icon object appeared. The atlas-null rule
                    // uses that after all sections have run.
                    AtlasIcon(station, path, issues, check);
                }
            }

            if (Arr(o, "recipes", string.Empty, issues, 0, 4096, out var recipes))
            {
                var ids = new HashSet<string>();
                for (var i = 0; i < recipes.Count; i++)
                {
                    var path = "recipes." + i;
                    if (!ObjAt(recipes[i], path, issues, out var recipe))
                    {
                        continue;
                    }
                    Keys(recipe, path, issues, "id", "result", "amount", "enabled", "station",
                        "repairStation", "minStationLevel", "upgradeOnly", "anyOneOf",
                        "qualityResultAmountMultiplier", "formula", "resources");
                    // Recipe ids use the Prefab pattern and must be unique within the message. An
                    // id that fails the pattern is not tracked.
                    if (Str(recipe, "id", path, issues, 0, null, Prefab, out var id) && !ids.Add(id))
                    {
                        issues.Add(new ValidationIssue(path + ".id", "custom", "duplicate recipe id"));
                    }
                    Str(recipe, "result", path, issues, 0, null, Prefab);
                    Int(recipe, "amount", path, issues, 1, 10000, out _);
                    Bool(recipe, "enabled", path, issues);
                    // station and repairStation may be null. A non-null name must match a prefab
                    // already accepted in the stations section.
                    StationRef(recipe, "station", path, issues, stations);
                    StationRef(recipe, "repairStation", path, issues, stations);
                    Int(recipe, "minStationLevel", path, issues, 0, 20, out _);
                    Bool(recipe, "upgradeOnly", path, issues);
                    Bool(recipe, "anyOneOf", path, issues);
                    Num(recipe, "qualityResultAmountMultiplier", path, issues,
                        0, 100);
                    Enum(recipe, "formula", path, issues, Formulas, out _);
                    // Resources returns the number of entries, or 0 when the array is absent or
                    // not an array.
                    resources += Resources(recipe, path, issues, recipe: true);
                }
            }

            if (Arr(o, "pieces", string.Empty, issues, 0, 4096, out var pieces))
            {
                var prefabs = new HashSet<string>();
                for (var i = 0; i < pieces.Count; i++)
                {
                    var path = "pieces." + i;
                    if (!ObjAt(pieces[i], path, issues, out var piece))
                    {
                        continue;
                    }
                    Keys(piece, path, issues, "prefab", "name", "category", "tool", "station", "icon", "resources");
                    if (Str(piece, "prefab", path, issues, 0, null, Prefab, out var prefab) && !prefabs.Add(prefab))
                    {
                        issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate pieces prefab"));
                    }
                    Str(piece, "name", path, issues, 1, 96, null);
                    Str(piece, "category", path, issues, 0, null, Category);
                    Str(piece, "tool", path, issues, 0, null, Prefab);
                    StationRef(piece, "station", path, issues, stations);
                    AtlasIcon(piece, path, issues, check);
                    resources += Resources(piece, path, issues, recipe: false);
                }
            }

            // processors is filled before the processes are read, so a process can only name a
            // processor from this message.
            var processors = new HashSet<string>();
            if (Arr(o, "processors", string.Empty, issues, 0, 256, out var processorRows))
            {
                for (var i = 0; i < processorRows.Count; i++)
                {
                    var path = "processors." + i;
                    if (!ObjAt(processorRows[i], path, issues, out var processor))
                    {
                        continue;
                    }
                    Keys(processor, path, issues, "prefab", "type", "fuel", "fuelPerProduct",
                        "fuelSecondsPerUnit", "windPowered", "requiresRoof", "maxInput", "burntResult", "defaultResult");
                    if (Str(processor, "prefab", path, issues, 0, null, Prefab, out var prefab)
                        && !processors.Add(prefab))
                    {
                        issues.Add(new ValidationIssue(path + ".prefab", "custom",
                            "duplicate processors prefab"));
                    }
                    Enum(processor, "type", path, issues, ProcessorTypes, out _);
                    // fuel and burntResult are required keys that hold either JSON null or a
                    // prefab matching the Prefab pattern.
                    NullablePrefab(processor, "fuel", path, issues, out _);
                    NullableInt(processor, "fuelPerProduct", path, issues, 0, 1000);
                    // When not null, fuelSecondsPerUnit must lie from 0.001 to 86400 seconds, so
                    // zero is rejected.
                    NullableNum(processor, "fuelSecondsPerUnit", path, issues, 0.001, 86400);
                    Bool(processor, "windPowered", path, issues);
                    Bool(processor, "requiresRoof", path, issues);
                    NullableInt(processor, "maxInput", path, issues, 1, 10000);
                    NullablePrefab(processor, "burntResult", path, issues, out _);

                    // defaultResult is required but nullable. When it is an object, it needs a
                    // prefab and an integer perInputs of 1 to 10000.
                    var defaultResult = processor["defaultResult"];
                    if (defaultResult == null)
                    {
                        issues.Add(new ValidationIssue(path + ".defaultResult", "invalid_type",
                            "required (nullable)"));
                    }
                    else if (defaultResult.Type != JTokenType.Null
                             && ObjAt(defaultResult, path + ".defaultResult", issues, out var result))
                    {
                        Keys(result, path + ".defaultResult", issues, "prefab", "perInputs");
                        Str(result, "prefab", path + ".defaultResult", issues, 0, null, Prefab);
                        Int(result, "perInputs", path + ".defaultResult", issues, 1, 10000, out _);
                    }
                }
            }

            if (Arr(o, "processes", string.Empty, issues, 0, 2048, out var processRows))
            {
                for (var i = 0; i < processRows.Count; i++)
                {
                    var path = "processes." + i;
                    if (!ObjAt(processRows[i], path, issues, out var process))
                    {
                        continue;
                    }
                    Keys(process, path, issues, "processor", "inputs", "anyOneOf", "output", "seconds", "priority");
                    // Unknown is reported only when the name itself passed the Prefab pattern. A
                    // processor row whose own prefab failed never enters processors, so processes
                    // naming it are reported as unknown.
                    if (Str(process, "processor", path, issues, 0, null, Prefab, out var processor)
                        && !processors.Contains(processor))
                    {
                        issues.Add(new ValidationIssue(path + ".processor", "custom", "unknown processor"));
                    }
                    // Allows 1 to 8 inputs. Their count joins the message total even when some of
                    // them are invalid.
                    if (Arr(process, "inputs", path, issues, 1, 8, out var inputs))
                    {
                        resources += inputs.Count;
                        var seen = new HashSet<string>();
                        for (var j = 0; j < inputs.Count; j++)
                        {
                            var inputPath = path + ".inputs." + j;
                            if (!ObjAt(inputs[j], inputPath, issues, out var input))
                            {
                                continue;
                            }
                            Keys(input, inputPath, issues, "prefab", "amount");
                            if (Str(input, "prefab", inputPath, issues, 0, null, Prefab, out var p)
                                && !seen.Add(p))
                            {
                                issues.Add(new ValidationIssue(inputPath + ".prefab", "custom",
                                    "duplicate input prefab"));
                            }
                            Int(input, "amount", inputPath, issues, 1, 10000, out _);
                        }
                    }
                    Bool(process, "anyOneOf", path, issues);
                    if (Obj(process, "output", path, issues, out var output))
                    {
                        Keys(output, path + ".output", issues, "prefab", "amount");
                        Str(output, "prefab", path + ".output", issues, 0, null, Prefab);
                        Int(output, "amount", path + ".output", issues, 1, 10000, out _);
                    }
                    // seconds is null or a number from 0 to 604800, which is 7 × 86400.
                    NullableNum(process, "seconds", path, issues, 0, 604800);
                    Int(process, "priority", path, issues, -10000, 10000, out _);
                }
            }

            // check.Any covers station and piece icon objects. Only an explicit null atlas
            // triggers this, because an absent one was already reported as required.
            if (check.Any && atlas != null && atlas.Type == JTokenType.Null)
            {
                issues.Add(new ValidationIssue("atlas", "custom", "atlas icon without an atlas"));
            }

            // Example: 4000 recipes with 3 resources each total exactly 12000 and pass, but one
            // more piece resource makes 12001 and is reported.
            if (resources > 12000)
            {
                issues.Add(new ValidationIssue(string.Empty, "too_big",
                    $"recipe resources, piece resources and process inputs exceed {12000} in total"));
            }
        }

        /// <summary>
        /// One instance is shared by reference across all AtlasIcon calls in a single Recipes run.
        /// The atlas fields are set once up front, and Any is written by each icon found.
        /// </summary>
        sealed class AtlasCheck
        {
            /// <summary>
            /// True only when the atlas object's width and height passed BinaryRef. Width and
            /// Height are meaningful only then.
            /// </summary>
            public bool HasAtlas;
            /// <summary>
            /// Set by any non-null icon object, whatever its fields contain, and never reset during
            /// the run.
            /// </summary>
            public bool Any;
            public int Width;
            public int Height;
        }

        static void AtlasIcon(JObject parent, string path, List<ValidationIssue> issues, AtlasCheck atlas)
        {
            // Join keeps the icon path correct even when parent is the root.
            var iconPath = Join(path, "icon");
            var icon = parent["icon"];
            if (icon == null)
            {
                issues.Add(new ValidationIssue(iconPath, "invalid_type", "required (nullable)"));
                return;
            }
            if (icon.Type == JTokenType.Null)
            {
                return; // optional only by being null, never by being absent
            }
            if (!ObjAt(icon, iconPath, issues, out var iconObject))
            {
                return;
            }
            // Any is set before the kind is checked, so an icon object with a wrong kind still
            // counts as an atlas icon for the atlas-null rule.
            atlas.Any = true;
            Keys(iconObject, iconPath, issues, "kind", "x", "y", "w", "h");
            // Only kind atlas is accepted for stations and pieces, unlike item icons, which may
            // also be files.
            Literal(iconObject, "kind", iconPath, issues, "atlas");
            var xValid = Int(iconObject, "x", iconPath, issues, 0, 16383, out var x);
            var yValid = Int(iconObject, "y", iconPath, issues, 0, 16383, out var y);
            var wValid = Int(iconObject, "w", iconPath, issues, 1, 512, out var w);
            var hValid = Int(iconObject, "h", iconPath, issues, 1, 512, out var h);
            // Example: an atlas 512 high with y 500 and h 16 reaches 516 and is reported. The
            // bounds compare only when the atlas and all four values passed.
            if (atlas.HasAtlas & xValid & yValid & wValid & hValid
                && (x + w > atlas.Width || y + h > atlas.Height))
            {
                issues.Add(new ValidationIssue(iconPath, "custom", "icon outside atlas"));
            }
        }

        /// <returns>How many resource entries there are, for the message-total cap.</returns>
        static int Resources(JObject parent, string path, List<ValidationIssue> issues, bool recipe)
        {
            // An absent or non-array resources value adds 0 to the total. An array over 16 entries
            // is reported, but it is still walked and counted in full.
            if (!Arr(parent, "resources", path, issues, 0, 16, out var resources))
            {
                return 0;
            }
            var prefabs = new HashSet<string>();
            for (var i = 0; i < resources.Count; i++)
            {
                var entryPath = path + ".resources." + i;
                if (!ObjAt(resources[i], entryPath, issues, out var resource))
                {
                    continue;
                }

                // Recipe resources allow three more keys than piece resources, and the same recipe
                // flag gates their checks below.
                if (recipe)
                {
                    Keys(resource, entryPath, issues, "prefab", "amount", "amountPerLevel",
                        "extraAmountOnlyOneIngredient", "recover", "upgraderResource");
                }
                else
                {
                    Keys(resource, entryPath, issues, "prefab", "amount", "recover");
                }

                // Duplicates are tracked per parent, so the same prefab may appear in resources of
                // different recipes or pieces.
                if (Str(resource, "prefab", entryPath, issues, 0, null, Prefab, out var p)
                    && !prefabs.Add(p))
                {
                    issues.Add(new ValidationIssue(entryPath + ".prefab", "custom",
                        "duplicate resources prefab"));
                }
                // amount may be 0 here, unlike a recipe's own amount, which starts at 1.
                Int(resource, "amount", entryPath, issues, 0, 10000, out _);
                if (recipe)
                {
                    Int(resource, "amountPerLevel", entryPath, issues, 0, 10000, out _);
                    Int(resource, "extraAmountOnlyOneIngredient", entryPath, issues,
                        0, 10000, out _);
                }
                Bool(resource, "recover", entryPath, issues);
                if (recipe)
                {
                    OptionalBool(resource, "upgraderResource", entryPath, issues);
                }
            }

            return resources.Count;
        }

        static void StationRef(JObject parent, string key, string path,
            List<ValidationIssue> issues, HashSet<string> stations)
        {
            // NullablePrefab returns true with name null for a JSON null, which is accepted. A
            // name that fails the pattern returns false and is not looked up, so it gets only its
            // pattern issue.
            if (NullablePrefab(parent, key, path, issues, out var name) && name != null
                && !stations.Contains(name))
            {
                issues.Add(new ValidationIssue(Join(path, key), "custom", "unknown station"));
            }
        }

        /// <summary>Round-trip, so 12.000001 and 12.000002 stay distinct.</summary>
        static string Coord(double v)
            => (v == 0 ? 0 : v).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // --- primitives ---------------------------------------------------

        static string Join(string path, string key)
            => path.Length == 0 ? key : path + "." + key;

        /// <summary>
        /// Copies the shared keys and the kind's own keys into one array, shared keys first, and
        /// forwards it to the main overload.
        /// </summary>
        static void Keys(JObject o, string path, List<ValidationIssue> issues,
            string[] first, params string[] rest)
        {
            var allowed = new string[first.Length + rest.Length];
            first.CopyTo(allowed, 0);
            rest.CopyTo(allowed, first.Length);
            Keys(o, path, issues, allowed);
        }

        static void Keys(JObject o, string path, List<ValidationIssue> issues, params string[] allowed)
        {
            // Matching is ordinal and case-sensitive, so schemaversion counts as unknown. Every
            // unknown key of one object goes into a single issue, in property order. Example:
            // extra keys a and b give "unknown key(s): a, b".
            var known = new HashSet<string>(allowed, StringComparer.Ordinal);
            List<string> unknown = null;
            foreach (var property in o.Properties())
            {
                if (!known.Contains(property.Name))
                {
                    (unknown ?? (unknown = new List<string>())).Add(property.Name);
                }
            }
            if (unknown != null)
            {
                issues.Add(new ValidationIssue(path, "unrecognized_keys",
                    "unknown key(s): " + string.Join(", ", unknown)));
            }
        }

        // Safe on every token kind: `(JObject)item` would throw InvalidCastException for a string.
        static bool ObjAt(JToken t, string path, List<ValidationIssue> issues, out JObject o)
        {
            // as yields null for arrays, scalars and JSON null alike, so each of them gets
            // expected object.
            o = t as JObject;
            if (o != null)
            {
                return true;
            }
            issues.Add(new ValidationIssue(path, "invalid_type", "expected object"));
            return false;
        }

        static bool Obj(JObject parent, string key, string path, List<ValidationIssue> issues, out JObject o)
        {
            o = null;
            var t = parent[key];
            // parent[key] is C# null only when the key is absent. A JSON null is a token, and
            // ObjAt reports it as expected object.
            if (t == null)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required"));
                return false;
            }
            return ObjAt(t, Join(path, key), issues, out o);
        }

        /// <summary>
        /// Size violations are reported but still return true, so callers check every entry of an
        /// array that is too long or too short. Only an absent or non-array value returns false.
        /// </summary>
        static bool Arr(JObject parent, string key, string path, List<ValidationIssue> issues,
            int min, int max, out JArray a)
        {
            a = null;
            var full = Join(path, key);
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "required"));
                return false;
            }
            a = t as JArray;
            if (a == null)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "expected array"));
                return false;
            }
            if (a.Count < min)
            {
                issues.Add(new ValidationIssue(full, "too_small", $"at least {min} entries"));
            }
            if (a.Count > max)
            {
                issues.Add(new ValidationIssue(full, "too_big", $"at most {max} entries"));
            }
            return true;
        }

        static bool Str(JObject parent, string key, string path, List<ValidationIssue> issues,
            int min, int? max, Regex pattern)
            => Str(parent, key, path, issues, min, max, pattern, out _);

        static bool Str(JObject parent, string key, string path, List<ValidationIssue> issues,
            int min, int? max, Regex pattern, out string value)
        {
            value = null;
            var full = Join(path, key);
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "required"));
                return false;
            }
            if (t.Type != JTokenType.String)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "expected string"));
                return false;
            }
            value = (string)t;
            var ok = true;
            // Both length bounds are checked and reported separately. The pattern runs only when
            // both pass, so one string gets either its length issues or at most one format issue.
            if (value.Length < min)
            {
                issues.Add(new ValidationIssue(full, "too_small", $"at least {min} chars"));
                ok = false;
            }
            if (max != null && value.Length > max)
            {
                issues.Add(new ValidationIssue(full, "too_big", $"at most {max} chars"));
                ok = false;
            }
            if (ok && pattern != null && !pattern.IsMatch(value))
            {
                // The issue text includes the pattern itself, because Regex.ToString returns the
                // pattern.
                issues.Add(new ValidationIssue(full, "invalid_format", "pattern " + pattern));
                ok = false;
            }
            return ok;
        }

        static bool Enum(JObject parent, string key, string path, List<ValidationIssue> issues,
            string[] values, out string value)
        {
            var t = parent[key];
            // value keeps the string even when it is not in the list, so callers must rely on the
            // return value. Absent, non-string and unlisted values all yield the same
            // invalid_value issue.
            value = t != null && t.Type == JTokenType.String ? (string)t : null;
            // Array.IndexOf uses string equality, which is ordinal and case-sensitive.
            if (value != null && Array.IndexOf(values, value) >= 0)
            {
                return true;
            }
            issues.Add(new ValidationIssue(Join(path, key), "invalid_value", "one of " + string.Join("|", values)));
            return false;
        }

        static bool Literal(JObject parent, string key, string path, List<ValidationIssue> issues, string expected)
            => Enum(parent, key, path, issues, new[] { expected }, out _);

        static bool Bool(JObject parent, string key, string path, List<ValidationIssue> issues)
            => Bool(parent, key, path, issues, out _);

        static bool Bool(JObject parent, string key, string path, List<ValidationIssue> issues,
            out bool value)
        {
            // value stays false whenever the method returns false, so callers that need a true
            // flag must also check the return value.
            value = false;
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required"));
                return false;
            }
            if (t.Type != JTokenType.Boolean)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "expected boolean"));
                return false;
            }
            value = (bool)t;
            return true;
        }

        static void OptionalBool(JObject parent, string key, string path, List<ValidationIssue> issues)
        {
            // An absent key passes. A present value, JSON null included, must be a boolean.
            if (parent[key] != null)
            {
                Bool(parent, key, path, issues);
            }
        }

        /// <summary>Required and nullable: absent is invalid, null is the empty case.</summary>
        static bool NullablePrefab(JObject parent, string key, string path, List<ValidationIssue> issues,
            out string value)
        {
            value = null;
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
                return false;
            }
            // JSON null is the accepted empty case and leaves value null. Callers such as
            // StationRef must skip their lookup for it.
            if (t.Type == JTokenType.Null)
            {
                return true;
            }
            return Str(parent, key, path, issues, 0, null, Prefab, out value);
        }

        /// <summary>
        /// An absent key is reported and JSON null passes. Any other value gets the full integer
        /// rules of Int.
        /// </summary>
        static void NullableInt(JObject parent, string key, string path, List<ValidationIssue> issues,
            long min, long max)
        {
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
                return;
            }
            if (t.Type != JTokenType.Null)
            {
                Int(parent, key, path, issues, min, max, out _);
            }
        }

        /// <summary>Newtonsoft's own Float/Integer split; no string parse.</summary>
        static bool NumberToken(JToken t, out double v)
        {
            v = 0;
            if (t == null)
            {
                return false;
            }
            switch (t.Type)
            {
                case JTokenType.Integer:
                    // Integer tokens are read as double, which is exact up to 2^53. Every bound
                    // used here is far below that, and a larger integer still fails the range check.
                    v = (double)t;
                    return true;
                case JTokenType.Float:
                    v = (double)t;
                    // NaN compares false with every bound and would slip past the range checks, so
                    // NaN and the infinities both count as not a number.
                    return !double.IsNaN(v) && !double.IsInfinity(v);
                // Strings, booleans and null are not numbers, and that includes a numeric-looking
                // string such as "5".
                default:
                    return false;
            }
        }

        static bool Int(JObject parent, string key, string path, List<ValidationIssue> issues,
            long min, long max, out int value)
        {
            value = 0;
            var full = Join(path, key);
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "required"));
                return false;
            }
            if (!NumberToken(t, out var v))
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "expected number"));
                return false;
            }
            // A float with no fractional part counts as an integer, so 3.0 passes as 3 while 3.5
            // is rejected.
            if (Math.Floor(v) != v)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "expected integer"));
                return false;
            }
            // Bounds are inclusive. Every caller passes bounds inside the int range, so once both
            // checks pass the cast below is in range.
            if (v < min)
            {
                issues.Add(new ValidationIssue(full, "too_small", $">= {min}"));
                return false;
            }
            if (v > max)
            {
                issues.Add(new ValidationIssue(full, "too_big", $"<= {max}"));
                return false;
            }
            value = (int)v;
            return true;
        }

        static bool Num(JObject parent, string key, string path, List<ValidationIssue> issues, double min, double max)
            => Num(parent, key, path, issues, min, max, out _);

        static bool Num(JObject parent, string key, string path, List<ValidationIssue> issues,
            double min, double max, out double value)
        {
            value = 0;
            var full = Join(path, key);
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "required"));
                return false;
            }
            if (!NumberToken(t, out var v))
            {
                issues.Add(new ValidationIssue(full, "invalid_type", "expected number"));
                return false;
            }
            // Num applies inclusive bounds only and has no integer rule, so 0.5 passes a 0..100
            // range.
            if (v < min)
            {
                issues.Add(new ValidationIssue(full, "too_small", $">= {min}"));
                return false;
            }
            if (v > max)
            {
                issues.Add(new ValidationIssue(full, "too_big", $"<= {max}"));
                return false;
            }
            value = v;
            return true;
        }

        static bool NullableNum(JObject parent, string key, string path, List<ValidationIssue> issues, double min, double max)
        {
            var t = parent[key];
            if (t == null)
            {
                issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
                return false;
            }
            // Returns true only for JSON null. A present number returns false whether or not it
            // passed, so the result tells only null-ness, which ItemStack compares.
            if (t.Type == JTokenType.Null)
            {
                return true;
            }
            Num(parent, key, path, issues, min, max);
            return false;
        }

        static void SteamId64(JObject parent, string key, string path, List<ValidationIssue> issues)
        {
            // Str only requires at least one character, and the pattern fixes 17 digits, so the
            // lower bound needs a numeric comparison. Example: 10000000000000000 passes the
            // pattern but is below SteamMin.
            if (!Str(parent, key, path, issues, 1, null, SteamId, out var value))
            {
                return;
            }
            if (BigInteger.Parse(value, System.Globalization.CultureInfo.InvariantCulture) < SteamMin)
            {
                issues.Add(new ValidationIssue(Join(path, key), "custom",
                    "SteamID64 must be >= 76561197960265728"));
            }
        }

        static void Int64Str(JObject parent, string key, string path, List<ValidationIssue> issues)
            => Int64Str(parent, key, path, issues, out _);

        static bool Int64Str(JObject parent, string key, string path, List<ValidationIssue> issues, out string value)
        {
            // The pattern allows up to 19 digits, and some 19-digit values exceed the long range.
            // Example: 9999999999999999999 matches the pattern, but it is above I64Max and is
            // reported below.
            if (!Str(parent, key, path, issues, 1, null, Int64, out value))
            {
                return false;
            }
            var n = BigInteger.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            if (n >= I64Min && n <= I64Max)
            {
                return true;
            }
            // value still holds the rejected string, so callers must use the return value.
            issues.Add(new ValidationIssue(Join(path, key), "custom", "outside the signed 64-bit range"));
            return false;
        }

        static void PrefabList(JObject parent, string key, string path, List<ValidationIssue> issues, int max)
        {
            // An absent or non-array list returns early after Arr has added its issue.
            if (!Arr(parent, key, path, issues, 0, max, out var list))
            {
                return;
            }
            for (var i = 0; i < list.Count; i++)
            {
                var full = Join(path, key) + "." + i;
                // Each entry must be a string matching Prefab. The same prefab may appear more
                // than once.
                if (list[i].Type != JTokenType.String)
                {
                    issues.Add(new ValidationIssue(full, "invalid_type", "expected string"));
                }
                else if (!Prefab.IsMatch((string)list[i]))
                {
                    issues.Add(new ValidationIssue(full, "invalid_format", "prefab id"));
                }
            }
        }
    }
}
