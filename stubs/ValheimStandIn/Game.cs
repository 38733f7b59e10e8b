// Stand-in for the Valheim game types TelleTo calls: prefabs, items, inventories, players, ZDOs,
// recipes, processors, minimap, console, world generator. Plain data with the members the
// plugin uses, doing the plain work they imply. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class Version
{
    public static GameVersion CurrentVersion = new GameVersion("0.219.16");
    public static string GetVersionString(bool includeMercurialHash) => CurrentVersion.ToString();
}

public struct GameVersion
{
    private readonly string _text;
    public GameVersion(string text) { _text = text; }
    public override string ToString() => _text;
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> Words = new Dictionary<string, string>();
    public string GetSelectedLanguage() => "English";

    /// <summary>Replaces each $token with its translation; an unknown token becomes [token].</summary>
    public string Localize(string text)
        => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)",
            m => Words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

// ------------------------------------------------------------------ prefabs and items

public sealed class PieceTable : Component
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;
        public float m_durability;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Trinket }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    public string m_name;
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;
        /// <summary>Set by the world file to stand for a mod that changes the per-level amounts.</summary>
        public int[] LevelAmounts;

        public int GetAmount(int qualityLevel)
        {
            if (LevelAmounts != null && qualityLevel - 1 < LevelAmounts.Length) return LevelAmounts[qualityLevel - 1];
            if (qualityLevel <= 1) return m_upgraderResource ? 0 : m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public sealed class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;

    public CraftingStation GetRequiredStation(int quality)
        => m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
}

public sealed class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}

public sealed class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_requiresRoof;
    public GameObject m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public sealed class ItemConversion { public ItemDrop m_from, m_to; }
}

public sealed class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public sealed class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 6; }
}

public sealed class CookingStation : MonoBehaviour
{
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public float m_secPerFuel = 5000f;
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public sealed class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
}

public sealed class Incinerator : MonoBehaviour
{
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
    public sealed class IncineratorConversion
    {
        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
        public int m_priority;
        public bool m_requireOnlyOneIngredient;
    }
    public sealed class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory ??= new Inventory(name, null, m_width, m_height);
}

public sealed class Ship : MonoBehaviour { }
public sealed class Vagon : MonoBehaviour { }
public sealed class TeleportWorld : MonoBehaviour { }
public sealed class ZNetView : MonoBehaviour { }

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g.name == name);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) => m_items.FirstOrDefault(g => g.GetComponent<ItemDrop>().m_itemData.m_shared == shared);
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(g => g.name == name);
    /// <summary>Nothing is instantiated in the stand-in: a ZDO has no live object.</summary>
    public ZNetView FindInstance(ZDO zdo) => null;
}

// ------------------------------------------------------------------ inventories

public sealed class Inventory
{
    private const int Version = 106;
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (var it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_worldLevel);
        }
    }

    /// <summary>Reads what Save wrote; an item whose prefab ObjectDB doesn't know is skipped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version) throw new InvalidOperationException("inventory version " + version);
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            var it = new ItemDrop.ItemData
            {
                m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle(),
                m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()), m_equipped = pkg.ReadBool(),
                m_quality = pkg.ReadInt(), m_variant = pkg.ReadInt(), m_worldLevel = pkg.ReadInt(),
            };
            GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
            if (go == null) continue;
            it.m_dropPrefab = go;
            it.m_shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_inventory.Add(it);
        }
    }
}

// ------------------------------------------------------------------ characters

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem,
        m_trinketItem, m_rightItem, m_leftItem, m_ammoItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Marks the item equipped and puts it in the slot its type belongs to.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            default: m_rightItem = item; break;
        }
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    internal long m_playerID;
    internal string m_playerName;
    private readonly Skills m_skills = new Skills();
    private HashSet<string> m_trophies = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    internal void Know(IEnumerable<string> trophies, IEnumerable<string> materials, IEnumerable<string> recipes)
    {
        m_trophies.UnionWith(trophies); m_knownMaterial.UnionWith(materials); m_knownRecipes.UnionWith(recipes);
    }

    /// <summary>The player dies: the profile's death count goes up.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (Game.instance?.GetPlayerProfile() is PlayerProfile p) p.m_playerStats.m_stats[PlayerStatType.Deaths]++;
    }
}

public sealed class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, WoodCutting, Jump = 100, Sneak, Run, Swim }
    public sealed class Skill { public float m_level, m_accumulator; }
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    internal void Set(SkillType type, float level, float accumulator) => m_skillData[type] = new Skill { m_level = level, m_accumulator = accumulator };
}

public enum PlayerStatType { Deaths, Builds, Crafts }

public sealed class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float> { { PlayerStatType.Deaths, 0f } };
}

public sealed class PlayerProfile
{
    public PlayerStats m_playerStats = new PlayerStats();
}

public sealed class Game
{
    public static Game instance;
    internal PlayerProfile Profile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => Profile;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint) { }
}

// ------------------------------------------------------------------ map

public sealed class Minimap
{
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    private System.Collections.BitArray m_explored;
    private System.Collections.BitArray m_exploredOthers;
    private List<PinData> m_pins = new List<PinData>();

    public Minimap(int textureSize, float pixelSize)
    {
        m_textureSize = textureSize; m_pixelSize = pixelSize;
        m_explored = new System.Collections.BitArray(textureSize * textureSize);
        m_exploredOthers = new System.Collections.BitArray(textureSize * textureSize);
    }

    /// <summary>Marks the map pixels within radius metres of world (x, z) explored.</summary>
    public void Explore(float x, float z, float radius, bool others)
    {
        var map = others ? m_exploredOthers : m_explored;
        int cx = (int)(x / m_pixelSize + m_textureSize / 2), cy = (int)(z / m_pixelSize + m_textureSize / 2);
        int r = (int)Math.Ceiling(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int px = cx - r; px <= cx + r; px++)
                if (px >= 0 && y >= 0 && px < m_textureSize && y < m_textureSize && (px - cx) * (px - cx) + (y - cy) * (y - cy) <= r * r)
                    map[y * m_textureSize + px] = true;
    }

    public void AddPin(PinData pin) => m_pins.Add(pin);

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save = true;
        public bool m_checked;
        public long m_ownerID;
    }
}

public sealed class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

/// <summary>Heights and biomes from a plain formula of the seed: waves over a round island.</summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly double _a, _b;
    public WorldGenerator(int seed) { var r = new Random(seed); _a = r.NextDouble() * 6.28; _b = r.NextDouble() * 6.28; }

    public float GetHeight(float wx, float wy)
    {
        double d = Math.Sqrt(wx * wx + wy * wy) / 10000.0;
        double h = 60 * (1 - d * 1.4) + 25 * Math.Sin(wx / 900.0 + _a) * Math.Cos(wy / 700.0 + _b);
        return (float)h;
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = GetHeight(wx, wy);
        if (h < 30) return Heightmap.Biome.Ocean;
        double d = Math.Sqrt(wx * wx + wy * wy);
        if (h > 80) return Heightmap.Biome.Mountain;
        if (wy > 8000) return Heightmap.Biome.DeepNorth;
        if (wy < -8000) return Heightmap.Biome.AshLands;
        if (d < 1500) return Heightmap.Biome.Meadows;
        if (d < 3500) return Heightmap.Biome.BlackForest;
        if (d < 5000) return h < 36 ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
}

// ------------------------------------------------------------------ console

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly ConsoleEvent _action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, object tabOptionsFetcher = null)
        {
            Command = command; Description = description; _action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    /// <summary>Printed to standard output, as the in-game console shows it.</summary>
    public void AddString(string text) => Console.WriteLine(text);

    public bool TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand c)) return false;
        c.RunAction(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamUser
    {
        internal static ulong LocalId;
        public static CSteamID GetSteamID() => new CSteamID(LocalId);
    }
}
