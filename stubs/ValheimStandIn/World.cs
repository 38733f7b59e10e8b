// Stand-in loader for the game's world: reads the stand-in's own world file (JSON) into the
// prefabs ObjectDB and ZNetScene hold, the placed ZDOs, and the players. Not the game's save format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class World
{
    public static JObject Load(string path)
    {
        var w = JObject.Parse(File.ReadAllText(path));
        Version.CurrentVersion = new GameVersion((string)w["gameVersion"] ?? "0.219.16");
        foreach (var t in (JObject)w["translations"] ?? new JObject()) Localization.instance.Words[t.Key] = (string)t.Value;
        WorldGenerator.instance = new WorldGenerator((int?)w["seed"] ?? 0);
        var db = ObjectDB.instance = new ObjectDB();
        var scene = ZNetScene.instance = new ZNetScene();
        var prefabs = new Dictionary<string, GameObject>();
        // Two passes: every prefab first, then the links between them.
        foreach (JObject p in w["prefabs"])
        {
            var go = prefabs[(string)p["name"]] = new GameObject((string)p["name"]);
            scene.m_prefabs.Add(go);
            if (p["item"] != null) { go.AddComponent<ItemDrop>(); db.m_items.Add(go); }
            if (p["piece"] != null) go.AddComponent<Piece>();
            if (p["station"] != null) go.AddComponent<CraftingStation>();
            if (p["extends"] != null) go.AddComponent<StationExtension>();
            if (p["container"] != null) go.AddComponent<Container>();
            if (p["portal"] != null) go.AddComponent<TeleportWorld>();
            if (p["cart"] != null) go.AddComponent<Vagon>();
            string type = (string)p["processor"]?["type"];
            if (type == "smelter") go.AddComponent<Smelter>();
            if (type == "fermenter") go.AddComponent<Fermenter>();
            if (type == "cooking") go.AddComponent<CookingStation>();
            if (type == "incinerator") go.AddComponent<Incinerator>();
        }
        ItemDrop Item(JToken name) => name == null ? null : prefabs[(string)name].GetComponent<ItemDrop>();
        CraftingStation Station(JToken name) => name == null ? null : prefabs[(string)name].GetComponent<CraftingStation>();
        Piece.Requirement[] Requirements(JToken list) => (list ?? new JArray()).Select(r => new Piece.Requirement
        {
            m_resItem = Item(r["item"]), m_amount = (int?)r["amount"] ?? 1, m_amountPerLevel = (int?)r["perLevel"] ?? 0,
            m_upgraderResource = (bool?)r["upgrader"] ?? false, LevelAmounts = r["levelAmounts"]?.ToObject<int[]>(),
        }).ToArray();

        foreach (JObject p in w["prefabs"])
        {
            var go = prefabs[(string)p["name"]];
            if (p["item"] is JObject it)
            {
                go.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = (string)it["name"],
                    m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>((string)it["type"] ?? "Material"),
                    m_maxStackSize = (int?)it["maxStack"] ?? 1, m_maxQuality = (int?)it["maxQuality"] ?? 1,
                    m_variants = (int?)it["variants"] ?? 0, m_maxDurability = (float?)it["maxDurability"] ?? 0,
                    m_durabilityPerLevel = (float?)it["durabilityPerLevel"] ?? 0,
                    m_useDurability = (bool?)it["useDurability"] ?? false,
                    m_icons = new[] { Icon(go.name) },
                };
                if (it["buildPieces"] is JArray built)
                {
                    var table = go.AddComponent<PieceTable>();
                    table.m_pieces.AddRange(built.Select(b => prefabs[(string)b]));
                    go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
                }
            }
            if (p["piece"] is JObject pc)
            {
                var piece = go.GetComponent<Piece>();
                piece.m_name = (string)pc["name"];
                piece.m_icon = Icon(go.name);
                piece.m_category = Enum.Parse<Piece.PieceCategory>((string)pc["category"] ?? "Misc");
                piece.m_craftingStation = Station(pc["station"]);
                piece.m_resources = Requirements(pc["resources"]);
            }
            if (p["station"] is JObject st)
            {
                var cs = go.GetComponent<CraftingStation>();
                cs.m_name = (string)st["name"];
                cs.m_icon = Icon(go.name);
            }
            if (p["extends"] != null) go.GetComponent<StationExtension>().m_craftingStation = Station(p["extends"]);
            if (p["container"] is JObject ct)
            {
                var c = go.GetComponent<Container>();
                c.m_width = (int?)ct["width"] ?? 3;
                c.m_height = (int?)ct["height"] ?? 2;
                c.m_privacy = Enum.Parse<Container.PrivacySetting>((string)ct["privacy"] ?? "Public");
            }
            if (p["processor"] is JObject pr)
            {
                var conv = (JArray)pr["conversions"] ?? new JArray();
                switch ((string)pr["type"])
                {
                    case "smelter":
                        var s = go.GetComponent<Smelter>();
                        s.m_fuelItem = Item(pr["fuel"]);
                        s.m_conversion = conv.Select(c => new Smelter.ItemConversion { m_from = Item(c["from"]), m_to = Item(c["to"]) }).ToList();
                        break;
                    case "fermenter":
                        go.GetComponent<Fermenter>().m_conversion = conv.Select(c => new Fermenter.ItemConversion { m_from = Item(c["from"]), m_to = Item(c["to"]), m_producedItems = (int?)c["amount"] ?? 6 }).ToList();
                        break;
                    case "cooking":
                        var k = go.GetComponent<CookingStation>();
                        k.m_slots = new Transform[(int?)pr["slots"] ?? 2];
                        k.m_overCookedItem = Item(pr["burnt"]);
                        k.m_conversion = conv.Select(c => new CookingStation.ItemConversion { m_from = Item(c["from"]), m_to = Item(c["to"]), m_cookTime = (float?)c["seconds"] ?? 10 }).ToList();
                        break;
                    case "incinerator":
                        var inc = go.GetComponent<Incinerator>();
                        inc.m_defaultResult = Item(pr["defaultResult"]);
                        inc.m_conversions = conv.Select(c => new Incinerator.IncineratorConversion
                        {
                            m_result = Item(c["to"]), m_resultAmount = (int?)c["amount"] ?? 1,
                            m_requirements = c["from"].Select(r => new Incinerator.Requirement { m_resItem = Item(r["item"]), m_amount = (int?)r["amount"] ?? 1 }).ToList(),
                        }).ToList();
                        break;
                }
            }
        }
        foreach (JObject r in w["recipes"] ?? new JArray())
            db.m_recipes.Add(new Recipe
            {
                name = (string)r["name"], m_item = Item(r["item"]), m_amount = (int?)r["amount"] ?? 1,
                m_craftingStation = Station(r["station"]), m_repairStation = Station(r["repairStation"]),
                m_minStationLevel = (int?)r["minStationLevel"] ?? 1, m_resources = Requirements(r["resources"]),
            });
        return w;
    }

    /// <summary>A plain 32×32 icon in one solid colour taken from the name.</summary>
    private static Sprite Icon(string name)
    {
        int h = name.GetStableHashCode();
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels32(Enumerable.Repeat(new Color32((byte)h, (byte)(h >> 8), (byte)(h >> 16), 255), 32 * 32).ToArray());
        return new Sprite { texture = tex, textureRect = new Rect(0, 0, 32, 32) };
    }

    /// <summary>The placed chests, carts and portals as ZDOs, their items saved with Inventory.Save.</summary>
    public static void Place(JObject w)
    {
        foreach (JObject o in w["placed"] ?? new JArray())
        {
            string prefab = (string)o["prefab"];
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3((float)o["x"], (float?)o["y"] ?? 0, (float)o["z"]), prefab.GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, (long?)o["creator"] ?? 0);
            if (o["tag"] != null) zdo.Set(ZDOVars.s_tag, (string)o["tag"]);
            if (o["items"] is JArray items)
            {
                var c = ZNetScene.instance.GetPrefab(prefab).GetComponent<Container>();
                var inv = new Inventory(prefab, null, c.m_width, c.m_height);
                foreach (var it in items) inv.AddItem(ItemData(it));
                var pkg = new ZPackage();
                inv.Save(pkg);
                zdo.Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
            }
        }
    }

    private static ItemDrop.ItemData ItemData(JToken it)
    {
        var go = ObjectDB.instance.GetItemPrefab((string)it["prefab"]);
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        return new ItemDrop.ItemData
        {
            m_dropPrefab = go, m_shared = shared, m_stack = (int?)it["stack"] ?? 1, m_quality = (int?)it["quality"] ?? 1,
            m_variant = (int?)it["variant"] ?? 0, m_gridPos = new Vector2i((int?)it["x"] ?? 0, (int?)it["y"] ?? 0),
            m_durability = (float?)it["durability"] ?? shared.m_maxDurability,
        };
    }

    /// <summary>The player of that name (the first one when null), with its inventory, skills, knowledge and map.</summary>
    public static Player LoadPlayer(JObject w, string name)
    {
        var p = (JObject)w["players"].First(x => name == null || (string)x["name"] == name);
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = (long)p["id"];
        player.m_playerName = (string)p["name"];
        player.transform.position = new Vector3((float?)p["x"] ?? 0, 30, (float?)p["z"] ?? 0);
        Steamworks.SteamUser.LocalId = (ulong)p["steamId"];
        foreach (var it in p["inventory"] ?? new JArray())
        {
            var item = ItemData(it);
            player.GetInventory().AddItem(item);
            if ((bool?)it["equipped"] == true) player.EquipItem(item);
        }
        foreach (var s in (JObject)p["skills"] ?? new JObject())
            player.GetSkills().Set(Enum.Parse<Skills.SkillType>(s.Key), (float)s.Value[0], (float)s.Value[1]);
        player.Know(p["trophies"]?.ToObject<string[]>() ?? new string[0], p["knownItems"]?.ToObject<string[]>() ?? new string[0],
            p["knownRecipes"]?.ToObject<string[]>() ?? new string[0]);
        foreach (var kv in (JObject)p["customData"] ?? new JObject()) player.m_customData[kv.Key] = (string)kv.Value;
        var map = Minimap.instance = new Minimap((int?)w["mapTextureSize"] ?? 256, (float?)w["mapPixelSize"] ?? 64);
        foreach (var e in p["explored"] ?? new JArray()) map.Explore((float)e["x"], (float)e["z"], (float)e["radius"], (bool?)e["shared"] ?? false);
        foreach (var pin in p["pins"] ?? new JArray())
            map.AddPin(new Minimap.PinData
            {
                m_name = (string)pin["name"], m_type = Enum.Parse<Minimap.PinType>((string)pin["type"] ?? "Icon0"),
                m_pos = new Vector3((float)pin["x"], 0, (float)pin["z"]), m_checked = (bool?)pin["checked"] ?? false,
                m_ownerID = (long?)pin["owner"] ?? 0,
            });
        return player;
    }
}
