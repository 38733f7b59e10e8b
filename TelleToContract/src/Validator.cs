/*
 * Checks a parsed JSON message against a fixed schema and returns every problem found as a list of
 * ValidationIssue records, each holding a dotted path, a code and a message, rather than stopping
 * at the first error. The JToken overload reads the string field kind and hands the object to one
 * of six per-kind validators. Each validator rejects unknown keys, checks the shared header
 * through Header, then walks its own fields. The walkers are built from small helpers (Obj, Arr,
 * Str, Int, Num, Bool, Enum and the nullable variants) that append an issue and return false when
 * a field is missing, mistyped or out of range, so callers run cross-field checks only on values
 * that passed. Limits come from Caps, and duplicate and reference checks use HashSets created per
 * call, so nothing but read-only patterns and bounds is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TelleTo.Contract;

/// <summary>
/// Every issue path is built with Join, so top-level fields carry their bare key and nested ones
/// read like character.name, inventory.items.3.x or recipes.0.resources.2.prefab.
/// </summary>
public static class Validator
{
    /// <summary>
    /// Each pattern ends in \z rather than $, because in .NET $ also matches just before a final
    /// newline; with \z a value with a trailing newline fails the match.
    /// </summary>
    private static readonly Regex ServerId = new(@"^[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);
    private static readonly Regex GameVersion = new(@"^\d{1,4}(\.\d{1,5}){1,3}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Core numbers reject leading zeros, so 01.0.0 fails. An optional prerelease after '-' holds
    /// dot-separated identifiers, where purely numeric ones also reject leading zeros. Optional
    /// build metadata after '+' allows any non-empty alphanumeric or hyphen identifiers.
    /// </summary>
    private static readonly Regex SemVer = new(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Date, hour and minute are required, while seconds and a fraction of any length are optional.
    /// The string must end in a capital Z, so offsets such as +00:00 fail. This checks shape only;
    /// TryParseInstant checks that the fields form a real time.
    /// </summary>
    private static readonly Regex IsoDateTime = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?Z\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly seventeen digits with no leading zero. The numeric lower bound SteamMin is checked
    /// separately in SteamId64.
    /// </summary>
    private static readonly Regex SteamId = new(@"^[1-9]\d{16}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Zero, or an optionally negative number with no leading zero and at most nineteen digits, so
    /// -0 and 007 both fail. Nineteen digits can still exceed the signed 64-bit range, and Int64Str
    /// checks that with BigInteger.
    /// </summary>
    private static readonly Regex Int64 = new(@"^(0|-?[1-9]\d{0,18})\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Prefab ids are one to 96 letters, digits, underscores, dots or hyphens. The same pattern
    /// also serves recipe ids, tools and references to stations and processors.
    /// </summary>
    private static readonly Regex Prefab = new(@"^[A-Za-z0-9_.-]{1,96}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256 = new(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike the other id patterns, a skill id may begin with a single minus sign.
    /// </summary>
    private static readonly Regex SkillId = new(@"^-?[A-Za-z0-9_]{1,64}\z", RegexOptions.CultureInvariant);
    private static readonly Regex PinType = new(@"^[A-Za-z0-9_]{1,32}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Category = new(@"^[A-Za-z0-9_]{1,48}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Letters, underscores and hyphens only, two to 32 of them; digits are not allowed.
    /// </summary>
    private static readonly Regex Locale = new(@"^[A-Za-z_-]{2,32}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// A base name of one to 100 allowed characters followed by exactly ".png" in lower case.
    /// </summary>
    private static readonly Regex IconFile = new(@"^[A-Za-z0-9_.-]{1,100}\.png\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The data must open with "H4sI", the base64 of a gzip header, and use the standard base64
    /// alphabet, with at most two '=' and only at the end. Length rules are checked separately.
    /// </summary>
    private static readonly Regex BitmapData = new(@"^H4sI[A-Za-z0-9+/]*={0,2}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Bounds are parsed once from the Caps strings into BigInteger, so digit strings too long for
    /// a long can be compared without overflow.
    /// </summary>
    private static readonly BigInteger SteamMin = BigInteger.Parse(Caps.SteamId64Min, CultureInfo.InvariantCulture);
    private static readonly BigInteger I64Min = BigInteger.Parse(Caps.Int64Min, CultureInfo.InvariantCulture);
    private static readonly BigInteger I64Max = BigInteger.Parse(Caps.Int64Max, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every kind's top-level Keys call starts from this list, which keeps the header fields from
    /// being flagged as unknown keys.
    /// </summary>
    private static readonly string[] HeaderKeys = { "schemaVersion", "serverId", "capturedAt", "gameVersion", "modVersion", "kind" };
    /// <summary>
    /// Allowed values for processors[].type; Formulas below serves recipes[].formula. Enum matches
    /// both exactly and case-sensitively.
    /// </summary>
    private static readonly string[] ProcessorTypes = { "smelter", "fermenter", "cooking", "incinerator" };
    private static readonly string[] Formulas = { "vanilla", "custom" };

    // ---- entry points ----

    public static List<ValidationIssue> Validate(LinkMessage message)
        => Validate(MessageJson.ToToken(message));

    /// <summary>
    /// Validating raw text returns issues instead of throwing.
    /// </summary>
    public static List<ValidationIssue> Validate(string json)
    {
        // The try covers both parsing and validation, so any exception thrown on the way becomes
        // one invalid_type issue at the root path carrying the exception text.
        try
        {
            return Validate(MessageJson.Parse(json));
        }
        catch (Exception e)
        {
            return new List<ValidationIssue> { new("", "invalid_type", "not JSON: " + e.Message) };
        }
    }

    /// <summary>
    /// Dispatches on kind and returns the issues from that kind's validator. An empty list means
    /// the message passed every check.
    /// </summary>
    public static List<ValidationIssue> Validate(JToken root)
    {
        var issues = new List<ValidationIssue>();
        // Anything other than a JSON object, an array or null included, ends validation with this
        // single issue.
        if (root is not JObject o)
        {
            issues.Add(new ValidationIssue("", "invalid_type", "message must be an object"));
            return issues;
        }

        // kind is read only when it is a string value. A number, an object or a missing kind gives
        // null, which then fails the test below.
        var kind = o["kind"] is JValue kv && kv.Type == JTokenType.String ? (string)o["kind"] : null;
        // An unknown kind returns at once with one issue, and no header or body checks run, since
        // the allowed keys depend on the kind.
        if (kind is not ("character" or "map" or "items" or "containers" or "recipes" or "portals"))
        {
            issues.Add(new ValidationIssue("kind", "invalid_union", "kind must be character, map, items, containers, recipes or portals"));
            return issues;
        }

        // The default branch can only be portals, because the guard above already limited kind to
        // six values.
        switch (kind)
        {
            case "character": Character(o, issues); break;
            case "map": Map(o, issues); break;
            case "items": Items(o, issues); break;
            case "containers": Containers(o, issues); break;
            case "recipes": Recipes(o, issues); break;
            default: Portals(o, issues); break;
        }

        return issues;
    }

    // ---- common header ----

    private static void Header(JObject o, List<ValidationIssue> issues)
    {
        // Because && binds tighter than ||, this reports a missing key, a token that is neither
        // integer nor float, or a value other than 1. So 1 and 1.0 pass, while the string "1"
        // fails.
        if (o["schemaVersion"] is not { } sv || sv.Type != JTokenType.Integer && sv.Type != JTokenType.Float || (double)sv != 1)
            issues.Add(new ValidationIssue("schemaVersion", "invalid_value", "schemaVersion must be 1"));

        // The minimum of 0 is not the real floor: the ServerId pattern needs at least one
        // character, so an empty string fails on the pattern.
        Str(o, "serverId", "", issues, 0, null, ServerId);

        // Str checks presence, string type and non-emptiness here; shape and length follow as
        // separate tests. A long but well-formed value therefore gets only too_big, and a
        // malformed long one gets both issues.
        if (Str(o, "capturedAt", "", issues, 1, null, null, out var at))
        {
            // Both tests are needed: the regex admits fields such as month 13, which
            // TryParseInstant rejects.
            if (!IsoDateTime.IsMatch(at) || !TryParseInstant(at, out _))
                issues.Add(new ValidationIssue("capturedAt", "invalid_format", "ISO-8601 UTC with Z"));
            if (at.Length > Caps.TimestampMaxChars)
                issues.Add(new ValidationIssue("capturedAt", "too_big", "at most 3 fractional digits"));
        }

        Str(o, "gameVersion", "", issues, 0, null, GameVersion);

        // The modVersion string must be present and non-empty before its length and SemVer form
        // are tested.
        if (Str(o, "modVersion", "", issues, 1, null, null, out var mv))
        {
            // Length is tested first, so an over-long value is reported as too_big only, and the
            // SemVer pattern never runs on it.
            if (mv.Length > 64) issues.Add(new ValidationIssue("modVersion", "too_big", "at most 64 chars"));
            else if (!SemVer.IsMatch(mv)) issues.Add(new ValidationIssue("modVersion", "invalid_format", "SemVer 2.0.0"));
        }
    }

    // ---- character ----

    private static void Character(JObject o, List<ValidationIssue> issues)
    {
        // Unknown keys are collected before any field is checked, so a misspelt key yields an
        // unrecognized_keys issue and also a required issue for the correct name.
        Keys(o, "", issues, HeaderKeys, "character", "equipment", "inventory", "skills", "trophies", "knownItems", "knownRecipes", "deaths", "deathCount");
        // Header runs after the key check and appends its issues to the same list, so header
        // problems appear after any unknown-key issue at the root.
        Header(o, issues);

        if (Obj(o, "character", "", issues, out var ch))
        {
            Keys(ch, "character", issues, "steamId", "playerId", "name", "worldUid", "worldName");
            SteamId64(ch, "steamId", "character", issues);
            Int64Str(ch, "playerId", "character", issues);
            Str(ch, "name", "character", issues, 1, 32, null);
            Int64Str(ch, "worldUid", "character", issues);
            Str(ch, "worldName", "character", issues, 1, 64, null);
        }

        // Each equipment entry is an object with a slot and an item, and no slot may appear twice.
        if (Arr(o, "equipment", "", issues, 0, Caps.EquipmentMax, out var equipment))
        {
            var slots = new HashSet<string>();
            for (var i = 0; i < equipment.Count; i++)
            {
                var path = "equipment." + i;
                if (!ObjAt(equipment[i], path, issues, out var e)) continue;
                Keys(e, path, issues, "slot", "item");
                // Enum hands back the slot only when it is one of EquipSlot.All. The HashSet then
                // flags the second and later entries that reuse a slot, at the entry path rather
                // than the slot path.
                if (Enum(e, "slot", path, issues, EquipSlot.All, out var slot) && !slots.Add(slot))
                    issues.Add(new ValidationIssue(path, "custom", "duplicate equipment entry"));
                if (Obj(e, "item", path, issues, out var item)) ItemStack(item, path + ".item", issues);
            }
        }

        // The inventory block holds the grid size, the extra rows past the vanilla ones and the
        // placed items. The later checks cross-reference these three parts.
        if (Obj(o, "inventory", "", issues, out var inv))
        {
            Keys(inv, "inventory", issues, "grid", "items");
            // gridOk, width and height feed both the item-slot check and the extraRows cross-check
            // below. gridOk is true only when both edges passed.
            var gridOk = false;
            int width = 0, height = 0;
            JArray extras = null;

            if (Obj(inv, "grid", "inventory", issues, out var grid))
            {
                Keys(grid, "inventory.grid", issues, "width", "height", "extraRows");
                // The single & evaluates both Int calls even when width fails, so a bad height is
                // reported in the same pass; && would skip it.
                gridOk = Int(grid, "width", "inventory.grid", issues, 1, Caps.GridEdgeMax, out width)
                       & Int(grid, "height", "inventory.grid", issues, 1, Caps.GridEdgeMax, out height);

                // Each extra row is first checked on its own: y from 0 to 31 and a purpose from
                // RowPurpose.All. The cross-check against the grid comes later.
                if (Arr(grid, "extraRows", "inventory.grid", issues, 0, Caps.GridEdgeMax, out extras))
                {
                    // If any entry is not an object, extras is set to null, which skips the
                    // cross-check below because it needs every row. The per-entry issues already
                    // describe the problem.
                    var extrasBad = false;
                    for (var i = 0; i < extras.Count; i++)
                    {
                        var path = "inventory.grid.extraRows." + i;
                        if (!ObjAt(extras[i], path, issues, out var row)) { extrasBad = true; continue; }
                        Keys(row, path, issues, "y", "purpose");
                        Int(row, "y", path, issues, 0, 31, out _);
                        Enum(row, "purpose", path, issues, RowPurpose.All, out _);
                    }
                    if (extrasBad) extras = null;
                }
            }

            // Each placed item carries a cell, an equipped flag and an item stack. The cell is
            // checked against the grid once the grid is known to be valid.
            if (Arr(inv, "items", "inventory", issues, 0, Caps.InventoryItemsMax, out var items))
            {
                var slotsSeen = new HashSet<string>();
                for (var i = 0; i < items.Count; i++)
                {
                    var path = "inventory.items." + i;
                    if (!ObjAt(items[i], path, issues, out var it)) continue;
                    Keys(it, path, issues, "x", "y", "equipped", "item");
                    var hasX = Int(it, "x", path, issues, 0, 31, out var x);
                    var hasY = Int(it, "y", path, issues, 0, 31, out var y);
                    Bool(it, "equipped", path, issues);
                    if (Obj(it, "item", path, issues, out var item)) ItemStack(item, path + ".item", issues);

                    // The fields' own range is 0 to 31, but here a cell must also be under width
                    // and height: width 8 makes x = 8 "slot outside grid". An outside item is not
                    // added to slotsSeen, and a key such as "3,1" catches two items on one cell.
                    if (gridOk && hasX && hasY)
                    {
                        if (x >= width || y >= height)
                            issues.Add(new ValidationIssue(path, "custom", "slot outside grid"));
                        else if (!slotsSeen.Add(x + "," + y))
                            issues.Add(new ValidationIssue(path, "custom", "duplicate slot"));
                    }
                }
            }

            // The extra rows are checked against the grid only when the grid edges are valid and
            // every extraRows entry is an object.
            if (gridOk && extras != null)
            {
                // ys holds the y values already accepted, so a second row with the same y is
                // reported as a duplicate.
                var ys = new HashSet<double>();
                var anyBad = false;
                for (var i = 0; i < extras.Count; i++)
                {
                    var y = extras[i] as JObject;
                    var yv = y == null ? null : y["y"] as JValue;
                    // A missing or non-integer y was already reported. Setting anyBad keeps the
                    // count check below from adding a second, misleading issue.
                    if (yv == null || yv.Type != JTokenType.Integer) { anyBad = true; continue; }

                    // Read as double: a y past the int range was reported above and lands outside the grid here.
                    var v = (double)yv;
                    // Tests run in order: below Caps.VanillaRows, then at or past height, then
                    // repeated. Only the first failing test is reported, and a row that fails an
                    // earlier test never reaches ys.
                    var bad = v < Caps.VanillaRows ? "row is a vanilla row"
                            : v >= height ? "row outside grid"
                            : !ys.Add(v) ? "duplicate row"
                            : null;
                    if (bad != null)
                    {
                        anyBad = true;
                        issues.Add(new ValidationIssue("inventory.grid.extraRows." + i, "custom", bad));
                    }
                }

                // Every row from Caps.VanillaRows up to height - 1 must be listed once. A height
                // two rows past Caps.VanillaRows expects exactly two entries, and a height at or
                // under it expects none, because Math.Max keeps the count from going negative.
                var expected = Math.Max(0, height - Caps.VanillaRows);
                // The count is compared only when every row passed, since a bad or duplicate row
                // already explains a wrong count.
                if (!anyBad && extras.Count != expected)
                    issues.Add(new ValidationIssue("inventory.grid.extraRows", "custom", $"every row past the vanilla four must be listed ({expected})"));
            }
        }

        // Skills are objects with an id, a level from 0 to 100 and an accumulator from 0 to
        // 1000000, and no id may appear twice.
        if (Arr(o, "skills", "", issues, 0, Caps.SkillsMax, out var skills))
        {
            var seen = new HashSet<string>();
            for (var i = 0; i < skills.Count; i++)
            {
                var path = "skills." + i;
                if (!ObjAt(skills[i], path, issues, out var sk)) continue;
                Keys(sk, path, issues, "id", "level", "accumulator");
                // Only ids that passed the SkillId pattern enter the set, so a malformed id is
                // never reported as a duplicate as well.
                if (Str(sk, "id", path, issues, 0, null, SkillId, out var id) && !seen.Add(id))
                    issues.Add(new ValidationIssue(path, "custom", "duplicate skills entry"));
                Num(sk, "level", path, issues, 0, 100);
                Num(sk, "accumulator", path, issues, 0, 1000000);
            }
        }

        PrefabList(o, "trophies", "", issues, Caps.TrophiesMax);
        PrefabList(o, "knownItems", "", issues, Caps.KnownMax);
        PrefabList(o, "knownRecipes", "", issues, Caps.KnownMax);

        Deaths(o, issues);

        // deathCount is optional: a missing key passes, but a present value must be an integer
        // within Caps.DeathCountMax.
        if (o["deathCount"] != null)
            Int(o, "deathCount", "", issues, 0, Caps.DeathCountMax, out _);
    }

    /// <summary>
    /// deaths is optional; when present, each entry's keys, world id, position and timestamp are
    /// checked, every timestamp must be unique by its exact text, and none may be later than
    /// capturedAt.
    /// </summary>
    private static void Deaths(JObject o, List<ValidationIssue> issues)
    {
        if (o["deaths"] == null) return;
        if (!Arr(o, "deaths", "", issues, 0, Caps.DeathsMax, out var deaths)) return;

        // capOk needs capturedAt to be a string accepted both by MessageJson.TryParseTimestamp and
        // by TryParseInstant. When it fails, the after-capturedAt test is skipped for every death
        // instead of being reported on each entry.
        var capOk = o["capturedAt"] is JValue { Type: JTokenType.String } captured
            && MessageJson.TryParseTimestamp((string)captured, out _);
        // `capturedAt` already missing says so; not restated on each death.
        var capturedAt = DateTime.MaxValue;
        // When capOk is already false, && skips the parse and capturedAt keeps MaxValue. Either
        // way, the comparison below also requires capOk.
        capOk = capOk && TryParseInstant((string)o["capturedAt"], out capturedAt);

        // Comparison is ordinal on the raw text, so two deaths naming the same instant with
        // different fraction digits are not treated as duplicates.
        var seenAt = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < deaths.Count; i++)
        {
            var path = "deaths." + i;
            if (!ObjAt(deaths[i], path, issues, out var d)) continue;

            Keys(d, path, issues, "worldUid", "x", "z", "at");
            Int64Str(d, "worldUid", path, issues);
            Num(d, "x", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax);
            Num(d, "z", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax);

            // Without a usable at string there is nothing to compare, so the format, duplicate and
            // order checks are skipped for this entry.
            if (!Str(d, "at", path, issues, 1, null, null, out var at)) continue;

            var deathAt = default(DateTime);
            // deathAt is meaningful only when atOk is true, and the order check below requires it.
            var atOk = IsoDateTime.IsMatch(at) && TryParseInstant(at, out deathAt);
            if (!atOk)
                issues.Add(new ValidationIssue(path + ".at", "invalid_format", "ISO-8601 UTC with Z"));

            if (at.Length > Caps.TimestampMaxChars)
                issues.Add(new ValidationIssue(path + ".at", "too_big", "at most 3 fractional digits"));

            // The duplicate test runs on any at string, even one that failed the format check.
            if (!seenAt.Add(at))
                issues.Add(new ValidationIssue(path, "custom", "duplicate deaths entry"));

            // ISO-8601 UTC strings compare as instants after normalisation, so this
            // stays exact whatever fraction count the producer wrote.
            if (atOk && capOk && deathAt > capturedAt)
                issues.Add(new ValidationIssue(path + ".at", "custom", "death is after capturedAt"));
        }
    }

    /// <summary>Strict UTC timestamp → instant, for the few places time is compared rather than stored.</summary>
    private static bool TryParseInstant(string iso, out DateTime t)
    {
        // Returns false for anything the IsoDateTime pattern rejects. Otherwise it parses the
        // seconds-resolution part exactly and adds back the fraction as milliseconds.
        t = default;
        if (!IsoDateTime.IsMatch(iso)) return false;

        // Drops the trailing Z, which the regex guarantees is there.
        var core = iso.Substring(0, iso.Length - 1);
        var dot = core.IndexOf('.');
        // The fraction is cut off because the fixed format string has no fractional part; it is
        // added back as milliseconds below.
        var fraction = dot < 0 ? "" : core.Substring(dot + 1);
        if (dot >= 0) core = core.Substring(0, dot);
        // A 16-character core has no seconds (yyyy-MM-ddTHH:mm), so ":00" is appended to fit the
        // single format string.
        if (core.Length == 16) core += ":00";

        // AssumeUniversal with AdjustToUniversal yields a DateTime of kind Utc with no shift, so
        // instants from different strings compare directly. TryParseExact also rejects values the
        // regex lets through, such as hour 25.
        if (!DateTime.TryParseExact(core, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out t))
            return false;

        // Only three fraction digits count. Padding with zeros and taking three turns .5 into 500
        // ms and .12 into 120 ms, while .12345 becomes 123 ms and the rest is dropped.
        if (fraction.Length > 0)
            t = t.AddMilliseconds(int.Parse((fraction + "00").Substring(0, 3), CultureInfo.InvariantCulture));

        return true;
    }

    /// <summary>
    /// Checks one item stack object: prefab, stack, quality and variant ranges, and nullable
    /// durability fields that must be null together.
    /// </summary>
    private static void ItemStack(JObject item, string path, List<ValidationIssue> issues)
    {
        Keys(item, path, issues, "prefab", "stack", "quality", "variant", "durability", "maxDurability");
        Str(item, "prefab", path, issues, 0, null, Prefab);
        Int(item, "stack", path, issues, 1, 100000, out _);
        Int(item, "quality", path, issues, 1, 10, out _);
        Int(item, "variant", path, issues, 0, 63, out _);
        // NullableNum returns true only when the value is JSON null, so hasDur and hasMax record
        // nullness, not validity.
        var hasDur = NullableNum(item, "durability", path, issues, 0, 1000000);
        var hasMax = NullableNum(item, "maxDurability", path, issues, 0, 1000000);
        // Raised only when both keys exist, since missing keys were already reported, and exactly
        // one of them is null. Null with 50 fails, while 50 with 100 or null with null passes.
        if (item["durability"] != null && item["maxDurability"] != null && hasDur != hasMax)
            issues.Add(new ValidationIssue(path + ".maxDurability", "custom", "durability and maxDurability are null together"));
    }

    // ---- map ----

    private static void Map(JObject o, List<ValidationIssue> issues)
    {
        // Map messages carry a reduced character block, an explored bitmap, an optional shared
        // bitmap, pins and an optional base map image. The bitmaps and the image are all sized
        // against grid.textureSize.
        Keys(o, "", issues, HeaderKeys, "character", "grid", "explored", "sharedExplored", "pins", "baseMap");
        Header(o, issues);

        if (Obj(o, "character", "", issues, out var ch))
        {
            Keys(ch, "character", issues, "steamId", "playerId", "worldUid");
            SteamId64(ch, "steamId", "character", issues);
            Int64Str(ch, "playerId", "character", issues);
            Int64Str(ch, "worldUid", "character", issues);
        }

        // textureOk and gridSize let the bitmaps and the base map be compared with the grid only
        // when textureSize itself passed.
        var textureOk = false;
        var gridSize = 0;
        if (Obj(o, "grid", "", issues, out var grid))
        {
            Keys(grid, "grid", issues, "textureSize", "pixelSizeMetres");
            textureOk = Int(grid, "textureSize", "grid", issues, Caps.BitmapEdgeMin, Caps.BitmapEdgeMax, out gridSize);
            // double.Epsilon is the smallest positive double, so zero and negatives fail while any
            // positive size up to 256 passes.
            Num(grid, "pixelSizeMetres", "grid", issues, double.Epsilon, 256);
        }

        // Passing -1 tells Bitmap the size is unknown and turns off its size comparison.
        if (Obj(o, "explored", "", issues, out var explored))
            Bitmap(explored, "explored", issues, textureOk ? gridSize : -1);

        // A required but nullable field: a missing key is an issue, an explicit null is fine, and
        // any other value must be a bitmap object.
        var shared = o["sharedExplored"];
        if (shared == null)
            issues.Add(new ValidationIssue("sharedExplored", "invalid_type", "required (nullable)"));
        else if (shared.Type is not JTokenType.Null && ObjAt(shared, "sharedExplored", issues, out var sharedBitmap))
            Bitmap(sharedBitmap, "sharedExplored", issues, textureOk ? gridSize : -1);

        // Pins are objects with a type, a label of up to 64 chars, world x and z within
        // Caps.WorldCoordMax, and two flags.
        if (Arr(o, "pins", "", issues, 0, Caps.PinsMax, out var pins))
        {
            for (var i = 0; i < pins.Count; i++)
            {
                var path = "pins." + i;
                if (!ObjAt(pins[i], path, issues, out var p)) continue;
                Keys(p, path, issues, "type", "label", "x", "z", "checked", "shared");
                Str(p, "type", path, issues, 0, null, PinType);
                Str(p, "label", path, issues, 0, 64, null);
                Num(p, "x", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax);
                Num(p, "z", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax);
                Bool(p, "checked", path, issues);
                Bool(p, "shared", path, issues);
            }
        }

        // The size test runs only when baseMap is an object whose width and height passed and the
        // grid size is known. The image must then be square at exactly textureSize.
        var baseMap = o["baseMap"];
        if (baseMap == null)
            issues.Add(new ValidationIssue("baseMap", "invalid_type", "required (nullable)"));
        else if (baseMap.Type is not JTokenType.Null
                 && ObjAt(baseMap, "baseMap", issues, out var baseRef)
                 && BinaryRef(baseRef, "baseMap", issues, out var bw, out var bh)
                 && textureOk
                 && (bw != gridSize || bh != gridSize))
            issues.Add(new ValidationIssue("baseMap", "custom", "base map size must equal grid.textureSize"));
    }

    /// <summary>
    /// Bitmap field: gzip+base64-bitset-lsb0.
    /// <paramref name="textureSize"/> is -1 when unknown (the dimension error
    /// was already reported, so the size cross-check is skipped).
    /// </summary>
    private static void Bitmap(JObject b, string path, List<ValidationIssue> issues, int textureSize)
    {
        // encoding must be exactly ExploredBitmap.EncodingName. Width and height are held in
        // sizeOk and heightOk for the data ceiling and the grid comparison.
        Keys(b, path, issues, "encoding", "width", "height", "data");
        Literal(b, "encoding", path, issues, ExploredBitmap.EncodingName);
        var sizeOk = Int(b, "width", path, issues, Caps.BitmapEdgeMin, Caps.BitmapEdgeMax, out var bw);
        var heightOk = Int(b, "height", path, issues, Caps.BitmapEdgeMin, Caps.BitmapEdgeMax, out var bh);

        // The data tests are independent, so one bad string can collect several issues at once.
        // Str enforces neither length nor pattern here.
        if (Str(b, "data", path, issues, 0, null, null, out var data))
        {
            var dp = path + ".data";
            if (data.Length < Caps.BitmapDataMinChars) issues.Add(new ValidationIssue(dp, "too_small", $"at least {Caps.BitmapDataMinChars} chars"));
            if (data.Length > Caps.BitmapDataMaxChars) issues.Add(new ValidationIssue(dp, "too_big", $"at most {Caps.BitmapDataMaxChars} chars"));
            if (!BitmapData.IsMatch(data)) issues.Add(new ValidationIssue(dp, "invalid_format", "one gzip member (H4sI…), standard base64"));
            // Padded base64 always comes in groups of four characters, so a length of 4n + 2, for
            // example, cannot be whole base64.
            if (data.Length % 4 != 0) issues.Add(new ValidationIssue(dp, "custom", "base64 length must be a multiple of 4"));
            // Caps.BitmapMaxDataChars gives a ceiling that depends on the bitmap's width and
            // height, so it is applied only when both passed.
            if (sizeOk && heightOk && data.Length > Caps.BitmapMaxDataChars(bw, bh))
                issues.Add(new ValidationIssue(dp, "custom", $"compressed bitmap exceeds {Caps.BitmapMaxDataChars(bw, bh)} chars for {bw}×{bh}"));
        }

        // textureSize > 0 filters out the -1 passed for an unknown grid size.
        if (sizeOk && heightOk && textureSize > 0 && (bw != textureSize || bh != textureSize))
            issues.Add(new ValidationIssue(path, "custom", "bitmap size must equal grid.textureSize"));
    }

    /// <summary>sha256/byteLength/contentType/width/height: blob reference</summary>
    private static bool BinaryRef(JObject b, string path, List<ValidationIssue> issues, out int w, out int h)
    {
        // The result is true only when width and height passed, even if sha256, byteLength or
        // contentType failed. Callers use it to decide whether the dimensions can be compared.
        Keys(b, path, issues, "sha256", "byteLength", "contentType", "width", "height");
        Str(b, "sha256", path, issues, 0, null, Sha256);
        Int(b, "byteLength", path, issues, 1, Caps.BinaryMaxBytes, out _);
        Literal(b, "contentType", path, issues, "image/png");
        var okW = Int(b, "width", path, issues, 1, Caps.BinaryEdgeMax, out w);
        var okH = Int(b, "height", path, issues, 1, Caps.BinaryEdgeMax, out h);
        return okW && okH;
    }

    // ---- items ----

    private static void Items(JObject o, List<ValidationIssue> issues)
    {
        // Items messages list item definitions with a locale and an optional icon atlas. Each
        // item's icon may point into the atlas or name a file.
        Keys(o, "", issues, HeaderKeys, "locale", "atlas", "items");
        Header(o, issues);
        Str(o, "locale", "", issues, 0, null, Locale);

        var hasAtlas = false;
        int aw = 0, ah = 0;
        var atlas = o["atlas"];
        // A missing atlas key is an issue, and an explicit null means no atlas. hasAtlas is true
        // only when the object's width and height passed, which gates the icon bounds test.
        if (atlas == null)
            issues.Add(new ValidationIssue("atlas", "invalid_type", "required (nullable)"));
        else if (atlas.Type is not JTokenType.Null && ObjAt(atlas, "atlas", issues, out var atlasRef))
            hasAtlas = BinaryRef(atlasRef, "atlas", issues, out aw, out ah);

        // Arr returns false only for a missing or non-array value, which ends the method early and
        // also skips the atlas check at the end. An array that is too short or too long still has
        // its entries checked.
        if (!Arr(o, "items", "", issues, Caps.ItemExportMin, Caps.ItemExportMax, out var items)) return;

        // prefabs holds the prefab ids already accepted, so a repeated prefab is reported at the
        // second and later entries.
        var prefabs = new HashSet<string>();
        var atlasIconUsed = false;

        for (var i = 0; i < items.Count; i++)
        {
            var path = "items." + i;
            if (!ObjAt(items[i], path, issues, out var it)) continue;

            Keys(it, path, issues, "prefab", "name", "category", "maxStack", "maxQuality", "variants", "icon");

            if (Str(it, "prefab", path, issues, 0, null, Prefab, out var prefab) && !prefabs.Add(prefab))
                issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate prefab"));
            Str(it, "name", path, issues, 1, 96, null);
            Str(it, "category", path, issues, 0, null, Category);
            Int(it, "maxStack", path, issues, 1, 100000, out _);
            Int(it, "maxQuality", path, issues, 1, 10, out _);
            Int(it, "variants", path, issues, 0, 64, out _);

            // icon is required but nullable. A null icon ends the checks for this item, and a
            // missing one is reported first.
            var icon = it["icon"];
            if (icon == null)
            {
                issues.Add(new ValidationIssue(path + ".icon", "invalid_type", "required (nullable)"));
                continue;
            }
            if (icon.Type is JTokenType.Null) continue;

            var ipath = path + ".icon";
            if (!ObjAt(icon, ipath, issues, out var io)) continue;

            // kind is read only as a string. Anything else falls to the default branch with an
            // invalid_union issue, and then the icon's other keys are not checked.
            switch (io["kind"] as JValue is { Type: JTokenType.String } ? (string)io["kind"] : null)
            {
                case "atlas":
                    // Set before the field checks, so any atlas-kind icon counts toward the test
                    // at the end, even a malformed one.
                    atlasIconUsed = true;
                    Keys(io, ipath, issues, "kind", "x", "y", "w", "h");
                    var okX = Int(io, "x", ipath, issues, 0, 16383, out var ix);
                    var okY = Int(io, "y", ipath, issues, 0, 16383, out var iy);
                    var okW = Int(io, "w", ipath, issues, 1, 512, out var iw);
                    var okH = Int(io, "h", ipath, issues, 1, 512, out var ih);
                    // The icon must lie wholly inside the atlas. With an atlas 1024 wide, x 1000
                    // with w 32 ends at 1032 and is reported, while x 992 ends exactly on the edge
                    // and passes.
                    if (hasAtlas && okX && okY && okW && okH && (ix + iw > aw || iy + ih > ah))
                        issues.Add(new ValidationIssue(ipath, "custom", "icon outside atlas"));
                    break;
                case "file":
                    Keys(io, ipath, issues, "kind", "file", "blob");
                    Str(io, "file", ipath, issues, 0, null, IconFile);
                    var blob = io["blob"];
                    // blob is optional. A missing key passes, but any present value, null
                    // included, must be a binary reference object.
                    if (blob != null && ObjAt(blob, ipath + ".blob", issues, out var bo))
                        BinaryRef(bo, ipath + ".blob", issues, out _, out _);
                    break;
                default:
                    issues.Add(new ValidationIssue(ipath + ".kind", "invalid_union", "icon kind must be atlas or file"));
                    break;
            }
        }

        // Reported only when atlas is an explicit null. A missing atlas already has its own issue,
        // and an atlas object with bad fields does not trigger this.
        if (atlas is { Type: JTokenType.Null } && atlasIconUsed)
            issues.Add(new ValidationIssue("atlas", "custom", "atlas icon without an atlas"));
    }

    // ---- containers ----

    private static void Containers(JObject o, List<ValidationIssue> issues)
    {
        // Containers messages list containers in one world, each with a position, a creator, slot
        // counts and item stacks, plus counters for what was left out.
        Keys(o, "", issues, HeaderKeys, "worldUid", "containers", "omittedShared", "omittedPrivate");
        Header(o, issues);
        Int64Str(o, "worldUid", "", issues);

        if (Arr(o, "containers", "", issues, 0, Caps.ContainersMax, out var containers))
        {
            var identities = new HashSet<string>(StringComparer.Ordinal);
            // itemTotal adds up the entries of every accepted items array, for the ceiling checked
            // after the loop.
            var itemTotal = 0;

            for (var i = 0; i < containers.Count; i++)
            {
                var path = "containers." + i;
                if (!ObjAt(containers[i], path, issues, out var c)) continue;

                Keys(c, path, issues, "prefab", "x", "y", "z", "creatorPlayerId", "privacy", "vehicle",
                    "slots", "usedSlots", "unreadable", "omittedEntries", "items");

                // prefab, the three coordinates and creator are kept, together with the got flags,
                // to build the identity key at the end of the entry.
                var gotPrefab = Str(c, "prefab", path, issues, 0, null, Prefab, out var prefab);
                var gotX = Num(c, "x", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var x);
                var gotY = Num(c, "y", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var y);
                var gotZ = Num(c, "z", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var z);
                var gotCreator = Int64Str(c, "creatorPlayerId", path, issues, out var creator);

                // A creator of 0 is reported and then treated as missing, which keeps the entry
                // out of the duplicate-identity check.
                if (gotCreator && creator == "0")
                {
                    issues.Add(new ValidationIssue(path + ".creatorPlayerId", "custom", "creatorPlayerId must not be 0"));
                    gotCreator = false;
                }

                Enum(c, "privacy", path, issues, ContainerPrivacy.All, out _);
                Bool(c, "vehicle", path, issues);
                var gotSlots = Int(c, "slots", path, issues, 1, Caps.ContainerSlotsMax, out var slots);
                var gotUsed = Int(c, "usedSlots", path, issues, 0, Caps.ContainerSlotsMax, out var used);
                var gotUnreadable = Bool(c, "unreadable", path, issues, out var unreadable);
                Int(c, "omittedEntries", path, issues, 0, 100000000, out _);

                if (Arr(c, "items", path, issues, 0, Caps.ContainerItemsMax, out var items))
                {
                    // The entry count is added as soon as the array is accepted, whatever its
                    // entries hold.
                    itemTotal += items.Count;

                    // Duplicates are judged within one container. A prefab at one quality may
                    // appear in other containers, but only once here, keyed as prefab@quality.
                    var pairs = new HashSet<string>(StringComparer.Ordinal);

                    for (var j = 0; j < items.Count; j++)
                    {
                        var ipath = path + ".items." + j;
                        if (!ObjAt(items[j], ipath, issues, out var it)) continue;

                        Keys(it, ipath, issues, "prefab", "quality", "stack");
                        var gotIP = Str(it, "prefab", ipath, issues, 0, null, Prefab, out var ip);
                        var gotIQ = Int(it, "quality", ipath, issues, 1, 10, out var iq);
                        Int(it, "stack", ipath, issues, 1, 1000000000, out _);

                        if (gotIP && gotIQ && !pairs.Add(ip + "@" + iq.ToString(CultureInfo.InvariantCulture)))
                            issues.Add(new ValidationIssue(ipath, "custom", "duplicate (prefab, quality) stack"));
                    }

                    // An unreadable container carries no items and no used slots.
                    if (gotUnreadable && unreadable)
                    {
                        // This test sits inside the items branch, so it runs only when items is an
                        // array. A true unreadable flag with 3 items, or with usedSlots 2, is
                        // reported.
                        if (items.Count > 0 || (gotUsed && used != 0))
                            issues.Add(new ValidationIssue(path + ".items", "custom", "an unreadable container carries no items"));
                    }
                }

                // usedSlots may equal slots but not exceed it, and the test needs both values to
                // have passed their own ranges.
                if (gotSlots && gotUsed && used > slots)
                    issues.Add(new ValidationIssue(path + ".usedSlots", "custom", "usedSlots exceeds slots"));

                // The identity joins prefab, the three coordinates as Coord text and the creator
                // id with '|'. It is built only when all five parts passed, so an entry with any
                // bad part never counts as a duplicate.
                if (gotPrefab && gotX && gotY && gotZ && gotCreator
                    && !identities.Add(prefab + "|" + Coord(x) + "|" + Coord(y) + "|" + Coord(z) + "|" + creator))
                    issues.Add(new ValidationIssue(path, "custom", "duplicate container (prefab, position, creator)"));
            }

            // Many containers, each under Caps.ContainerItemsMax, can still exceed
            // Caps.ContainerEntriesMax together.
            if (itemTotal > Caps.ContainerEntriesMax)
                issues.Add(new ValidationIssue("containers", "too_big", $"items summed over all containers exceed {Caps.ContainerEntriesMax}"));
        }

        Int(o, "omittedShared", "", issues, 0, 1000000, out _);
        Int(o, "omittedPrivate", "", issues, 0, 1000000, out _);
    }

    /// <summary>
    /// Checks a portals message: the header, the world id, each portal's prefab, position and tag,
    /// a duplicate test on prefab plus position, and the omitted counter.
    /// </summary>
    private static void Portals(JObject o, List<ValidationIssue> issues)
    {
        Keys(o, "", issues, HeaderKeys, "worldUid", "portals", "omitted");
        Header(o, issues);
        Int64Str(o, "worldUid", "", issues);

        if (Arr(o, "portals", "", issues, 0, Caps.PortalsMax, out var portals))
        {
            var identities = new HashSet<string>(StringComparer.Ordinal);

            for (var i = 0; i < portals.Count; i++)
            {
                var path = "portals." + i;
                if (!ObjAt(portals[i], path, issues, out var p)) continue;

                Keys(p, path, issues, "prefab", "x", "y", "z", "tag");

                var gotPrefab = Str(p, "prefab", path, issues, 0, null, Prefab, out var prefab);
                var gotX = Num(p, "x", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var x);
                var gotZ = Num(p, "z", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var z);

                // y is nullable. Its text for the identity key is the literal null for a JSON null
                // and the Coord text for a valid number; when y is missing or invalid it stays
                // null and the duplicate test is skipped. A portal with y null and one with y 0
                // stay distinct.
                string y = null;
                var yv = p["y"];
                if (yv == null)
                    issues.Add(new ValidationIssue(path + ".y", "invalid_type", "required (nullable)"));
                else if (yv.Type is JTokenType.Null)
                    y = "null";
                else if (Num(p, "y", path, issues, -Caps.WorldCoordMax, Caps.WorldCoordMax, out var yn))
                    y = Coord(yn);

                // tag may be empty, and only its length is bounded.
                Str(p, "tag", path, issues, 0, Caps.PortalTagMaxChars, null);

                // The key joins prefab, x, y and z text with '|', so two portals with the same
                // prefab at the same position are flagged at the later one.
                if (gotPrefab && gotX && gotZ && y != null
                    && !identities.Add(prefab + "|" + Coord(x) + "|" + y + "|" + Coord(z)))
                    issues.Add(new ValidationIssue(path, "custom", "duplicate portal (prefab, position)"));
            }
        }

        Int(o, "omitted", "", issues, 0, 1000000, out _);
    }

    // ---- recipes ----

    private static void Recipes(JObject o, List<ValidationIssue> issues)
    {
        // Recipes messages carry stations, recipes, pieces, processors and processes. Stations and
        // processors are read first because later tables refer to them by prefab.
        Keys(o, "", issues, HeaderKeys, "locale", "atlas", "stations", "recipes", "pieces", "processors", "processes");
        Header(o, issues);
        Str(o, "locale", "", issues, 0, null, Locale);

        var hasAtlas = false;
        int aw = 0, ah = 0;
        var atlas = o["atlas"];
        if (atlas == null)
            issues.Add(new ValidationIssue("atlas", "invalid_type", "required (nullable)"));
        else if (atlas.Type is not JTokenType.Null && ObjAt(atlas, "atlas", issues, out var atlasRef))
            hasAtlas = BinaryRef(atlasRef, "atlas", issues, out aw, out ah);

        // One AtlasCheck instance is shared by every AtlasIcon call, so the icons of stations and
        // pieces all mark Any on the same object.
        var atlasCheck = new AtlasCheck { HasAtlas = hasAtlas, Width = aw, Height = ah };

        // Every construction resource over all three tables, for the one payload ceiling.
        var resources = 0;

        // Stations first: recipes and pieces reference them.
        var stations = new HashSet<string>();
        // StationRef looks up the stations set filled here for recipes and pieces. If the stations
        // array itself is invalid, the set stays empty and every non-null station reference is
        // reported as unknown.
        if (Arr(o, "stations", "", issues, 0, Caps.StationsMax, out var stationsArr))
        {
            for (var i = 0; i < stationsArr.Count; i++)
            {
                var path = "stations." + i;
                if (!ObjAt(stationsArr[i], path, issues, out var s)) continue;

                Keys(s, path, issues, "prefab", "name", "maxLevel", "stackableExtension", "upgrader", "icon");

                // Only prefabs that passed the pattern enter the set, so a malformed prefab is
                // neither a duplicate nor a valid station target.
                if (Str(s, "prefab", path, issues, 0, null, Prefab, out var prefab) && !stations.Add(prefab))
                    issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate stations prefab"));
                Str(s, "name", path, issues, 1, 96, null);
                Int(s, "maxLevel", path, issues, 1, Caps.StationLevelMax, out _);
                Bool(s, "stackableExtension", path, issues);
                OptionalBool(s, "upgrader", path, issues);
                AtlasIcon(s, path, issues, atlasCheck);
            }
        }

        if (Arr(o, "recipes", "", issues, 0, Caps.RecipesMax, out var recipes))
        {
            var ids = new HashSet<string>();
            for (var i = 0; i < recipes.Count; i++)
            {
                var path = "recipes." + i;
                if (!ObjAt(recipes[i], path, issues, out var r)) continue;

                Keys(r, path, issues, "id", "result", "amount", "enabled", "station", "repairStation",
                    "minStationLevel", "upgradeOnly", "anyOneOf", "qualityResultAmountMultiplier", "formula", "resources");

                // Recipe ids use the prefab pattern and must be unique among recipes.
                if (Str(r, "id", path, issues, 0, null, Prefab, out var id) && !ids.Add(id))
                    issues.Add(new ValidationIssue(path + ".id", "custom", "duplicate recipe id"));
                Str(r, "result", path, issues, 0, null, Prefab);
                Int(r, "amount", path, issues, 1, 10000, out _);
                Bool(r, "enabled", path, issues);
                StationRef(r, "station", path, issues, stations);
                StationRef(r, "repairStation", path, issues, stations);
                Int(r, "minStationLevel", path, issues, 0, Caps.StationLevelMax, out _);
                Bool(r, "upgradeOnly", path, issues);
                Bool(r, "anyOneOf", path, issues);
                Num(r, "qualityResultAmountMultiplier", path, issues, 0, 100);
                Enum(r, "formula", path, issues, Formulas, out _);
                // Resources returns the length of the resources list, whether or not its entries
                // are valid, and that count goes toward the total tested at the end.
                resources += Resources(r, path, issues, true);
            }
        }

        // Pieces have their own id set, so a piece may share its prefab with a recipe id or a
        // station.
        if (Arr(o, "pieces", "", issues, 0, Caps.PiecesMax, out var pieces))
        {
            var ids = new HashSet<string>();
            for (var i = 0; i < pieces.Count; i++)
            {
                var path = "pieces." + i;
                if (!ObjAt(pieces[i], path, issues, out var p)) continue;

                Keys(p, path, issues, "prefab", "name", "category", "tool", "station", "icon", "resources");

                if (Str(p, "prefab", path, issues, 0, null, Prefab, out var prefab) && !ids.Add(prefab))
                    issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate pieces prefab"));
                Str(p, "name", path, issues, 1, 96, null);
                Str(p, "category", path, issues, 0, null, Category);
                Str(p, "tool", path, issues, 0, null, Prefab);
                StationRef(p, "station", path, issues, stations);
                AtlasIcon(p, path, issues, atlasCheck);
                resources += Resources(p, path, issues, false);
            }
        }

        // Filled before processes are read so process.processor can be checked against it. As with
        // stations, an invalid processors array leaves the set empty.
        var processors = new HashSet<string>();
        if (Arr(o, "processors", "", issues, 0, Caps.ProcessorsMax, out var processorsArr))
        {
            for (var i = 0; i < processorsArr.Count; i++)
            {
                var path = "processors." + i;
                if (!ObjAt(processorsArr[i], path, issues, out var p)) continue;

                Keys(p, path, issues, "prefab", "type", "fuel", "fuelPerProduct", "fuelSecondsPerUnit",
                    "windPowered", "requiresRoof", "maxInput", "burntResult", "defaultResult");

                if (Str(p, "prefab", path, issues, 0, null, Prefab, out var prefab) && !processors.Add(prefab))
                    issues.Add(new ValidationIssue(path + ".prefab", "custom", "duplicate processors prefab"));
                Enum(p, "type", path, issues, ProcessorTypes, out _);
                NullablePrefab(p, "fuel", path, issues, out _);
                NullableInt(p, "fuelPerProduct", path, issues, 0, 1000);
                NullableNum(p, "fuelSecondsPerUnit", path, issues, 0.001, 86400);
                Bool(p, "windPowered", path, issues);
                Bool(p, "requiresRoof", path, issues);
                NullableInt(p, "maxInput", path, issues, 1, 10000);
                NullablePrefab(p, "burntResult", path, issues, out _);

                // defaultResult is required but nullable. An object must hold a prefab and a
                // perInputs count from 1 to 10000.
                var def = p["defaultResult"];
                if (def == null)
                    issues.Add(new ValidationIssue(path + ".defaultResult", "invalid_type", "required (nullable)"));
                else if (def.Type is not JTokenType.Null && ObjAt(def, path + ".defaultResult", issues, out var d))
                {
                    Keys(d, path + ".defaultResult", issues, "prefab", "perInputs");
                    Str(d, "prefab", path + ".defaultResult", issues, 0, null, Prefab);
                    Int(d, "perInputs", path + ".defaultResult", issues, 1, 10000, out _);
                }
            }
        }

        if (Arr(o, "processes", "", issues, 0, Caps.ProcessesMax, out var processes))
        {
            for (var i = 0; i < processes.Count; i++)
            {
                var path = "processes." + i;
                if (!ObjAt(processes[i], path, issues, out var p)) continue;

                Keys(p, path, issues, "processor", "inputs", "anyOneOf", "output", "seconds", "priority");

                if (Str(p, "processor", path, issues, 0, null, Prefab, out var proc) && !processors.Contains(proc))
                    issues.Add(new ValidationIssue(path + ".processor", "custom", "unknown processor"));

                // At least one input is required. Even an oversize array is counted into resources
                // and has its entries checked.
                if (Arr(p, "inputs", path, issues, 1, Caps.ProcessInputsMax, out var inputs))
                {
                    resources += inputs.Count;

                    // inputIds is per process, so different processes may share an input prefab.
                    var inputIds = new HashSet<string>();
                    for (var j = 0; j < inputs.Count; j++)
                    {
                        var ipath = path + ".inputs." + j;
                        if (!ObjAt(inputs[j], ipath, issues, out var it)) continue;

                        Keys(it, ipath, issues, "prefab", "amount");
                        if (Str(it, "prefab", ipath, issues, 0, null, Prefab, out var ip) && !inputIds.Add(ip))
                            issues.Add(new ValidationIssue(ipath + ".prefab", "custom", "duplicate input prefab"));
                        Int(it, "amount", ipath, issues, 1, 10000, out _);
                    }
                }
                Bool(p, "anyOneOf", path, issues);
                if (Obj(p, "output", path, issues, out var output))
                {
                    Keys(output, path + ".output", issues, "prefab", "amount");
                    Str(output, "prefab", path + ".output", issues, 0, null, Prefab);
                    Int(output, "amount", path + ".output", issues, 1, 10000, out _);
                }
                // seconds is nullable; a number must lie from 0 to 604800.
                NullableNum(p, "seconds", path, issues, 0, 604800);
                Int(p, "priority", path, issues, -10000, 10000, out _);
            }
        }

        // Any atlas icon among stations or pieces, with an explicit null atlas, gives one issue at
        // the atlas path. The atlas != null test keeps a missing atlas, already reported as
        // required, out of it.
        if (atlasCheck.Any && atlas != null && atlas.Type is JTokenType.Null)
            issues.Add(new ValidationIssue("atlas", "custom", "atlas icon without an atlas"));

        // Recipe resources, piece resources and process inputs share one ceiling. For example, 3
        // recipes with 4 resources each plus 2 processes with 1 input each add up to 14.
        if (resources > Caps.RecipeEntriesMax)
            issues.Add(new ValidationIssue("", "too_big", $"recipe resources, piece resources and process inputs exceed {Caps.RecipeEntriesMax} in total"));
    }

    /// <summary>
    /// Checks a nullable icon that must be an atlas cell and records through the shared AtlasCheck
    /// that one was seen. Unlike item icons, kind must be the literal atlas, so Literal reports a
    /// file icon. Any is set as soon as the icon is an object, and the bounds test uses the atlas
    /// size only when BinaryRef accepted it.
    /// </summary>
    private static void AtlasIcon(JObject parent, string path, List<ValidationIssue> issues, AtlasCheck atlas)
    {
        var p = Join(path, "icon");
        var icon = parent["icon"];
        if (icon == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "required (nullable)"));
            return;
        }
        if (icon.Type is JTokenType.Null) return;
        if (!ObjAt(icon, p, issues, out var io)) return;

        atlas.Any = true;

        Keys(io, p, issues, "kind", "x", "y", "w", "h");
        Literal(io, "kind", p, issues, "atlas");
        var okX = Int(io, "x", p, issues, 0, 16383, out var ix);
        var okY = Int(io, "y", p, issues, 0, 16383, out var iy);
        var okW = Int(io, "w", p, issues, 1, 512, out var iw);
        var okH = Int(io, "h", p, issues, 1, 512, out var ih);
        if (atlas.HasAtlas && okX && okY && okW && okH && (ix + iw > atlas.Width || iy + ih > atlas.Height))
            issues.Add(new ValidationIssue(p, "custom", "icon outside atlas"));
    }

    /// <summary>The construction items of a resource list; <paramref name="recipe"/> adds the per-level ones.</summary>
    private static int Resources(JObject parent, string path, List<ValidationIssue> issues, bool recipe)
    {
        // A missing or non-array list counts as zero resources, and its issue is already recorded.
        if (!Arr(parent, "resources", path, issues, 0, Caps.RequirementsMax, out var resources)) return 0;

        var ids = new HashSet<string>();
        for (var i = 0; i < resources.Count; i++)
        {
            var rpath = path + ".resources." + i;
            if (!ObjAt(resources[i], rpath, issues, out var r)) continue;

            // Recipe resources allow the per-level and upgrader fields. Piece resources allow only
            // prefab, amount and recover, so those extra keys are flagged on pieces.
            if (recipe) Keys(r, rpath, issues, "prefab", "amount", "amountPerLevel", "extraAmountOnlyOneIngredient", "recover", "upgraderResource");
            else Keys(r, rpath, issues, "prefab", "amount", "recover");

            if (Str(r, "prefab", rpath, issues, 0, null, Prefab, out var prefab) && !ids.Add(prefab))
                issues.Add(new ValidationIssue(rpath + ".prefab", "custom", "duplicate resources prefab"));
            Int(r, "amount", rpath, issues, 0, 10000, out _);
            if (recipe)
            {
                Int(r, "amountPerLevel", rpath, issues, 0, 10000, out _);
                Int(r, "extraAmountOnlyOneIngredient", rpath, issues, 0, 10000, out _);
            }
            Bool(r, "recover", rpath, issues);
            if (recipe) OptionalBool(r, "upgraderResource", rpath, issues);
        }

        // The count includes entries that were not objects or had bad fields.
        return resources.Count;
    }

    /// <summary>A station reference: a stations prefab, or <c>null</c> for none.</summary>
    private static void StationRef(JObject parent, string key, string path, List<ValidationIssue> issues, HashSet<string> stations)
    {
        // NullablePrefab returns true with a null value for JSON null, which means no station and
        // is accepted. Only a well-formed prefab missing from the stations set is reported.
        if (NullablePrefab(parent, key, path, issues, out var value) && value != null && !stations.Contains(value))
            issues.Add(new ValidationIssue(Join(path, key), "custom", "unknown station"));
    }

    /// <summary>One coordinate's reproducible text: the token from an already-validated message re-reads as itself.</summary>
    private static string Coord(double v)
        => (v == 0 ? 0 : v).ToString("R", CultureInfo.InvariantCulture);

    // ---- helpers ----

    private static string Join(string path, string key)
        => path.Length == 0 ? key : path + "." + key;

    /// <summary>
    /// Joins a shared key list such as HeaderKeys with the kind's own keys, then defers to the
    /// params overload.
    /// </summary>
    private static void Keys(JObject o, string path, List<ValidationIssue> issues, string[] first, params string[] rest)
    {
        var all = new string[first.Length + rest.Length];
        first.CopyTo(all, 0);
        rest.CopyTo(all, first.Length);
        Keys(o, path, issues, all);
    }

    /// <summary>
    /// Collects every property name not in the allowed set, in document order, into a single
    /// unrecognized_keys issue. It says nothing about missing keys, which the field helpers report.
    /// </summary>
    private static void Keys(JObject o, string path, List<ValidationIssue> issues, params string[] allowed)
    {
        var set = new HashSet<string>(allowed, StringComparer.Ordinal);
        List<string> unknown = null;
        foreach (var p in o.Properties())
            if (!set.Contains(p.Name))
                (unknown ??= new List<string>()).Add(p.Name);

        if (unknown != null)
            issues.Add(new ValidationIssue(path, "unrecognized_keys", "unknown key(s): " + string.Join(", ", unknown)));
    }

    /// <summary>
    /// Only a JSON object passes. A JSON null, an array or a scalar is reported as expected object.
    /// </summary>
    private static bool ObjAt(JToken t, string path, List<ValidationIssue> issues, out JObject o)
    {
        o = t as JObject;
        if (o != null) return true;
        issues.Add(new ValidationIssue(path, "invalid_type", "expected object"));
        return false;
    }

    /// <summary>
    /// A missing key gives a required issue; any other non-object is reported by ObjAt at the same
    /// path.
    /// </summary>
    private static bool Obj(JObject parent, string key, string path, List<ValidationIssue> issues, out JObject o)
    {
        o = null;
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required"));
            return false;
        }
        return ObjAt(t, Join(path, key), issues, out o);
    }

    /// <summary>
    /// Count bounds are reported but the result is still true, so callers go on to check entries of
    /// an array that is too short or too long.
    /// </summary>
    private static bool Arr(JObject parent, string key, string path, List<ValidationIssue> issues, int min, int max, out JArray a)
    {
        a = null;
        var p = Join(path, key);
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "required"));
            return false;
        }
        a = t as JArray;
        if (a == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "expected array"));
            return false;
        }
        if (a.Count < min) issues.Add(new ValidationIssue(p, "too_small", $"at least {min} entries"));
        if (a.Count > max) issues.Add(new ValidationIssue(p, "too_big", $"at most {max} entries"));
        return true;
    }

    /// <summary>
    /// Same check as the overload below, for callers that do not need the string value.
    /// </summary>
    private static bool Str(JObject parent, string key, string path, List<ValidationIssue> issues, int min, int? max, Regex pattern)
        => Str(parent, key, path, issues, min, max, pattern, out _);

    /// <summary>
    /// The length limits come first, and the pattern runs only when both pass, so a value gets at
    /// most one length issue or one format issue. The result is true only when every test passed,
    /// though value holds the string whenever it was a string.
    /// </summary>
    private static bool Str(JObject parent, string key, string path, List<ValidationIssue> issues, int min, int? max, Regex pattern, out string value)
    {
        value = null;
        var p = Join(path, key);
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "required"));
            return false;
        }
        if (t.Type != JTokenType.String)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "expected string"));
            return false;
        }
        value = (string)t;

        var ok = true;
        if (value.Length < min) { issues.Add(new ValidationIssue(p, "too_small", $"at least {min} chars")); ok = false; }
        if (max.HasValue && value.Length > max.Value) { issues.Add(new ValidationIssue(p, "too_big", $"at most {max} chars")); ok = false; }
        if (ok && pattern != null && !pattern.IsMatch(value)) { issues.Add(new ValidationIssue(p, "invalid_format", "pattern " + pattern)); ok = false; }
        return ok;
    }

    /// <summary>
    /// A missing key, a non-string and an unlisted value all give the same invalid_value issue
    /// naming the allowed values. value is set whenever the token is a string, even one that is not
    /// allowed.
    /// </summary>
    private static bool Enum(JObject parent, string key, string path, List<ValidationIssue> issues, string[] values, out string value)
    {
        var t = parent[key];
        value = t is JValue { Type: JTokenType.String } ? (string)t : null;
        if (value != null && Array.IndexOf(values, value) >= 0) return true;
        issues.Add(new ValidationIssue(Join(path, key), "invalid_value", "one of " + string.Join("|", values)));
        return false;
    }

    /// <summary>
    /// A one-value Enum, used for fields such as encoding, contentType and atlas-icon kind that
    /// allow exactly one string.
    /// </summary>
    private static bool Literal(JObject parent, string key, string path, List<ValidationIssue> issues, string expected)
        => Enum(parent, key, path, issues, new[] { expected }, out _);

    /// <summary>
    /// Same check as the overload below, for callers that do not need the value.
    /// </summary>
    private static bool Bool(JObject parent, string key, string path, List<ValidationIssue> issues)
        => Bool(parent, key, path, issues, out _);

    /// <summary>
    /// Only a JSON boolean passes; numbers and the strings "true" or "false" are reported as
    /// expected boolean.
    /// </summary>
    private static bool Bool(JObject parent, string key, string path, List<ValidationIssue> issues, out bool value)
    {
        value = false;
        var t = parent[key];
        if (t == null) { issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required")); return false; }
        if (t.Type != JTokenType.Boolean) { issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "expected boolean")); return false; }
        value = (bool)t;
        return true;
    }

    /// <summary>
    /// A present-or-absent flag (<c>stations[].upgrader</c>).
    /// </summary>
    private static void OptionalBool(JObject parent, string key, string path, List<ValidationIssue> issues)
    {
        // A missing key passes silently, but a present value must be a boolean.
        if (parent[key] != null) Bool(parent, key, path, issues);
    }

    /// <summary>A prefab id, or <c>null</c> where the field is nullable.</summary>
    private static bool NullablePrefab(JObject parent, string key, string path, List<ValidationIssue> issues, out string value)
    {
        // Returns true with a null value for an explicit JSON null, so callers must check value
        // before using it.
        value = null;
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
            return false;
        }
        if (t.Type is JTokenType.Null) return true;
        return Str(parent, key, path, issues, 0, null, Prefab, out value);
    }

    /// <summary>An integer, or <c>null</c> where the field is nullable.</summary>
    private static void NullableInt(JObject parent, string key, string path, List<ValidationIssue> issues, long min, long max)
    {
        // A missing key is an issue and a null passes. Otherwise Int applies its integer and range
        // checks.
        var t = parent[key];
        if (t == null) issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
        else if (t.Type is not JTokenType.Null) Int(parent, key, path, issues, min, max, out _);
    }

    /// <summary>
    /// Accepts only integer and float tokens. Strings such as "5" and booleans are not numbers
    /// here.
    /// </summary>
    private static bool NumberToken(JToken t, out double v)
    {
        v = 0;
        if (t == null) return false;
        // Integer and float tokens are both read as double, so an integer past the 64-bit range is
        // range-checked too.
        if (t.Type == JTokenType.Integer) { v = (double)t; return true; }
        if (t.Type == JTokenType.Float)
        {
            v = (double)t;
            // JSON can't spell these, but a constructed token can.
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
        return false;
    }

    /// <summary>
    /// Reports missing, non-numeric, non-whole and out-of-range values in that order, stopping at
    /// the first, and sets value only on success.
    /// </summary>
    private static bool Int(JObject parent, string key, string path, List<ValidationIssue> issues, long min, long max, out int value)
    {
        value = 0;
        var p = Join(path, key);
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "required"));
            return false;
        }
        if (!NumberToken(t, out var v))
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "expected number"));
            return false;
        }
        // A float token with a whole value such as 3.0 passes as an integer, while 2.5 fails here.
        if (Math.Floor(v) != v)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "expected integer"));
            return false;
        }
        if (v < min)
        {
            issues.Add(new ValidationIssue(p, "too_small", $">= {min}"));
            return false;
        }
        if (v > max)
        {
            issues.Add(new ValidationIssue(p, "too_big", $"<= {max}"));
            return false;
        }
        // The range check above runs on the double, so only a value already within min and max is
        // cast to int.
        value = (int)v;
        return true;
    }

    /// <summary>
    /// Same check as the overload below, for callers that do not need the value.
    /// </summary>
    private static bool Num(JObject parent, string key, string path, List<ValidationIssue> issues, double min, double max)
        => Num(parent, key, path, issues, min, max, out _);

    /// <summary>
    /// Like Int but without the whole-number test, so any finite number within min and max passes,
    /// and value is set only on success.
    /// </summary>
    private static bool Num(JObject parent, string key, string path, List<ValidationIssue> issues, double min, double max, out double value)
    {
        value = 0;
        var p = Join(path, key);
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "required"));
            return false;
        }
        if (!NumberToken(t, out var v))
        {
            issues.Add(new ValidationIssue(p, "invalid_type", "expected number"));
            return false;
        }
        if (v < min)
        {
            issues.Add(new ValidationIssue(p, "too_small", $">= {min}"));
            return false;
        }
        if (v > max)
        {
            issues.Add(new ValidationIssue(p, "too_big", $"<= {max}"));
            return false;
        }
        value = v;
        return true;
    }

    /// <summary>A number, or <c>null</c> where the field is nullable; true only for <c>null</c>.</summary>
    private static bool NullableNum(JObject parent, string key, string path, List<ValidationIssue> issues, double min, double max)
    {
        // A missing key is an issue. For a number, Num's issues are recorded but the result is
        // still false, so the return value tells null apart from everything else, not valid from
        // invalid.
        var t = parent[key];
        if (t == null)
        {
            issues.Add(new ValidationIssue(Join(path, key), "invalid_type", "required (nullable)"));
            return false;
        }
        if (t.Type is JTokenType.Null) return true;
        Num(parent, key, path, issues, min, max);
        return false;
    }

    /// <summary>
    /// The pattern fixes the form as seventeen digits with no leading zero. A value below SteamMin
    /// is then reported as custom.
    /// </summary>
    private static void SteamId64(JObject parent, string key, string path, List<ValidationIssue> issues)
    {
        if (!Str(parent, key, path, issues, 1, null, SteamId, out var value)) return;
        if (BigInteger.Parse(value, CultureInfo.InvariantCulture) < SteamMin)
            issues.Add(new ValidationIssue(Join(path, key), "custom", "SteamID64 must be >= " + Caps.SteamId64Min));
    }

    private static void Int64Str(JObject parent, string key, string path, List<ValidationIssue> issues)
        => Int64Str(parent, key, path, issues, out _);

    /// <summary>
    /// The pattern limits the form, then BigInteger checks the real range: 9999999999999999999
    /// matches the pattern but exceeds the signed 64-bit maximum and is reported. value keeps the
    /// original text, which callers use in identity keys.
    /// </summary>
    private static bool Int64Str(JObject parent, string key, string path, List<ValidationIssue> issues, out string value)
    {
        if (!Str(parent, key, path, issues, 1, null, Int64, out value)) return false;
        var n = BigInteger.Parse(value, CultureInfo.InvariantCulture);
        if (n >= I64Min && n <= I64Max) return true;
        issues.Add(new ValidationIssue(Join(path, key), "custom", "outside the signed 64-bit range"));
        return false;
    }

    /// <summary>
    /// Each entry must be a string matching the prefab pattern. Duplicates are not checked here.
    /// </summary>
    private static void PrefabList(JObject parent, string key, string path, List<ValidationIssue> issues, int max)
    {
        if (!Arr(parent, key, path, issues, 0, max, out var list)) return;

        for (var i = 0; i < list.Count; i++)
        {
            var p = Join(path, key) + "." + i;
            if (list[i].Type != JTokenType.String)
                issues.Add(new ValidationIssue(p, "invalid_type", "expected string"));
            else if (!Prefab.IsMatch((string)list[i]))
                issues.Add(new ValidationIssue(p, "invalid_format", "prefab id"));
        }
    }

    /// <summary>
    /// Recipes creates one instance that every AtlasIcon call shares. HasAtlas, Width and Height
    /// come from the atlas check, and Any records that some icon was seen, for the
    /// atlas-without-atlas test at the end.
    /// </summary>
    private sealed class AtlasCheck
    {
        public bool HasAtlas;
        public bool Any;
        public int Width;
        public int Height;
    }
}
