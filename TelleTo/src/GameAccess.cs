/*
 * Gives the rest of the plugin reflective and field-ref access to game internals: routed peer ids,
 * per-object key/value data, temporary inventories, hash and enum name lookups, member visibility
 * reports, a deaths counter, and equipment, knowledge, skill and minimap fields. Most lookups that
 * can come up empty return null, -1, 0 or "missing" instead of throwing. The ZDO getter fallback
 * and inventory loading throw MissingMethodException when their method is absent. Invoke unwraps
 * TargetInvocationException so callers see the game's own exception. The static field refs are
 * resolved when the class initialises, and SelfCheck forces that lookup and reports its failure at
 * startup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelleTo
{
    // Game members that are non-public or differ between game builds are reached reflectively
    // against the installed build.
    internal static class GameAccess
    {
        /// <summary>
        /// Both masks include NonPublic, so private members are found as well as public ones.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        // ---------------------------------------------------------------
        // Routed peer ids: the own session id, and on a client the server peer's uid.
        // ---------------------------------------------------------------
        public static long OwnRoutedId() { return ZDOMan.GetSessionID(); }

        /// <summary>
        /// Returns 0 when there is no ZNet or no server peer yet. A server returns its own session
        /// id because it is its own server.
        /// </summary>
        public static long ServerRoutedId()
        {
            ZNet znet = ZNet.instance;
            if (znet == null) return 0L;
            if (znet.IsServer()) return OwnRoutedId();
            ZNetPeer server = znet.GetServerPeer();
            return server == null ? 0L : server.m_uid;
        }

        // ---------------------------------------------------------------
        // ZDO key/value enumeration. An aggregate GetData overload filling every type map is used
        // when present; otherwise the per-type getters are called. Both shapes map to one capture
        // representation.
        // ---------------------------------------------------------------
        public sealed class ZdoKeySet
        {
            public string Via;
            public List<KeyValuePair<int, float>> Floats = new List<KeyValuePair<int, float>>();
            public List<KeyValuePair<int, Vector3>> Vec3s = new List<KeyValuePair<int, Vector3>>();
            public List<KeyValuePair<int, Quaternion>> Quats = new List<KeyValuePair<int, Quaternion>>();
            public List<KeyValuePair<int, int>> Ints = new List<KeyValuePair<int, int>>();
            public List<KeyValuePair<int, long>> Longs = new List<KeyValuePair<int, long>>();
            public List<KeyValuePair<int, string>> Strings = new List<KeyValuePair<int, string>>();
            public List<KeyValuePair<int, byte[]>> ByteArrays = new List<KeyValuePair<int, byte[]>>();
        }

        public static ZdoKeySet ZdoKeys(ZDOID id)
        {
            ZdoKeySet set = new ZdoKeySet();
            // The aggregate overload is recognised only by its name and its count of nine
            // parameters, not by its parameter types.
            MethodInfo aggregate = typeof(ZDOExtraData).GetMethods(AnyStatic)
                .FirstOrDefault(m => m.Name == "GetData" && m.GetParameters().Length == 9);
            if (aggregate != null)
            {
                // Slots 1 to 8 are out parameters passed as null. Reflection writes their results
                // back into this same array, which is why the lists are read from args after the
                // call.
                object[] args = { id, null, null, null, null, null, null, null, null };
                Invoke(aggregate, null, args);
                // Copy adds entries only when a slot holds an IEnumerable of the exact pair type.
                // A slot of any other shape leaves its list empty and raises no error.
                Copy(args[1], set.Floats); Copy(args[2], set.Vec3s); Copy(args[3], set.Quats);
                Copy(args[4], set.Ints); Copy(args[5], set.Longs); Copy(args[6], set.Strings);
                Copy(args[7], set.ByteArrays);
                set.Via = "ZDOExtraData.GetData (" + Visibility(aggregate) + ")";
                return set;
            }
            // If any per-type getter is absent, CallStatic throws MissingMethodException and the
            // partly filled set is never returned.
            Copy(CallStatic(typeof(ZDOExtraData), "GetFloats", id), set.Floats);
            Copy(CallStatic(typeof(ZDOExtraData), "GetVec3s", id), set.Vec3s);
            Copy(CallStatic(typeof(ZDOExtraData), "GetQuaternions", id), set.Quats);
            Copy(CallStatic(typeof(ZDOExtraData), "GetInts", id), set.Ints);
            Copy(CallStatic(typeof(ZDOExtraData), "GetLongs", id), set.Longs);
            Copy(CallStatic(typeof(ZDOExtraData), "GetStrings", id), set.Strings);
            Copy(CallStatic(typeof(ZDOExtraData), "GetByteArrays", id), set.ByteArrays);
            set.Via = "ZDOExtraData.Get<Type>s (0.221.x API)";
            return set;
        }

        private static void Copy<T>(object source, List<T> into)
        {
            if (source is IEnumerable<T> typed) into.AddRange(typed);
        }

        /// <summary>
        /// Matches on name and argument count only, and takes the first overload found, so
        /// overloads that differ only in parameter types are not told apart.
        /// </summary>
        private static object CallStatic(Type t, string name, params object[] args)
        {
            MethodInfo method = t.GetMethods(AnyStatic)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null) throw new MissingMethodException(t.Name, name);
            return Invoke(method, null, args);
        }

        /// <summary>
        /// Rethrows the inner exception of a TargetInvocationException, so callers catch the game's
        /// exception type rather than the reflection wrapper.
        /// </summary>
        private static object Invoke(MethodBase m, object target, object[] args)
        {
            try { return m is ConstructorInfo ctor ? ctor.Invoke(args) : m.Invoke(target, args); }
            catch (TargetInvocationException tie) when (tie.InnerException != null) { throw tie.InnerException; }
        }

        /// <summary>
        /// Returns -1 when there is no ZDOMan instance, the field is missing, or its value is not
        /// an ICollection. Otherwise it returns the collection's count.
        /// </summary>
        public static int ResidentZdoCount()
        {
            FieldInfo f = FindField(typeof(ZDOMan), "m_objectsByID");
            ICollection c = (ZDOMan.instance != null && f != null) ? f.GetValue(ZDOMan.instance) as ICollection : null;
            return c == null ? -1 : c.Count;
        }

        // ---------------------------------------------------------------
        // Item capture surface: a temporary inventory built through its (bool) constructor and the
        // inventory loader, both resolved reflectively.
        // ---------------------------------------------------------------
        public static Inventory NewTemporaryInventory()
        {
            // Needs a constructor taking exactly one bool, which is called with true. Returns null
            // when no such constructor exists.
            ConstructorInfo ctor = typeof(Inventory).GetConstructor(
                AnyInstance, null, new[] { typeof(bool) }, null);
            return ctor == null ? null : (Inventory)Invoke(ctor, null, new object[] { true });
        }

        public static void LoadInventory(Inventory inv, ZPackage pkg, bool flag)
        {
            MethodInfo m = typeof(Inventory).GetMethod("Load", AnyInstance, null,
                new[] { typeof(ZPackage), typeof(bool) }, null);
            if (m == null) throw new MissingMethodException("Inventory", "Load(ZPackage, Boolean)");
            Invoke(m, inv, new object[] { pkg, flag });
        }

        // ---------------------------------------------------------------
        // Name lookups against the installed build: ZDOVars hashes, item version names and member
        // visibility. A missing member is reported, never assumed away.
        // ---------------------------------------------------------------
        public static Dictionary<int, string> ZdoVarNames()
        {
            // Maps each static int field's value back to its field name. When several fields share
            // a value, their names are joined in field order, so fields A and B both holding 5
            // give 5 → "A|B".
            Dictionary<int, string> map = new Dictionary<int, string>();
            foreach (FieldInfo f in typeof(ZDOVars).GetFields(AnyStatic))
            {
                if (f.FieldType != typeof(int)) continue;
                int value = (int)f.GetValue(null);
                map[value] = map.TryGetValue(value, out string prior) ? prior + "|" + f.Name : f.Name;
            }
            return map;
        }

        public static int? ZdoVar(string field)
        {
            // Returns null when the field is missing or is not an int, so callers can tell a
            // missing key apart from a key whose value is zero.
            FieldInfo f = typeof(ZDOVars).GetField(field, AnyStatic);
            return f != null && f.FieldType == typeof(int) ? (int)f.GetValue(null) : (int?)null;
        }

        public static string ItemVersionName(int value)
        {
            // Returns null when there is no nested Item enum. Otherwise it returns every enum name
            // whose value equals the argument, joined with "|" because aliases share a value.
            Type enumType = typeof(Version).GetNestedType("Item", BindingFlags.Public | BindingFlags.NonPublic);
            if (enumType == null || !enumType.IsEnum) return null;
            List<string> hits = new List<string>();
            foreach (string name in Enum.GetNames(enumType))
                if (Convert.ToInt32(Enum.Parse(enumType, name)) == value) hits.Add(name);
            return hits.Count == 0 ? null : string.Join("|", hits);
        }

        /// <summary>
        /// Fields are tried before properties, and base types are searched too. True means the
        /// member exists even if the value read is null; false means obj is null or no member was
        /// found.
        /// </summary>
        public static bool TryRead(object obj, string member, out object value)
        {
            value = null;
            if (obj == null) return false;
            FieldInfo f = FindField(obj.GetType(), member);
            // A static field is read with a null target, so static members are reachable through
            // any instance.
            if (f != null) { value = f.GetValue(f.IsStatic ? null : obj); return true; }
            PropertyInfo p = FindProperty(obj.GetType(), member);
            if (p == null) return false;
            value = p.GetValue(obj, null);
            return true;
        }

        public static string MemberVisibility(Type t, string member)
        {
            // ".ctor" selects instance constructors. Any other name selects every method with that
            // name, both instance and static; fields and then properties are tried only when no
            // method matches.
            List<MethodBase> methods = member == ".ctor"
                ? t.GetConstructors(AnyInstance).Cast<MethodBase>().ToList()
                : t.GetMethods(AnyInstance | AnyStatic).Where(m => m.Name == member).Cast<MethodBase>().ToList();
            if (methods.Count > 0)
                return string.Join(",", methods.Select(m => "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + "):" + Visibility(m)));
            FieldInfo f = FindField(t, member);
            if (f != null) return Visibility(f);
            PropertyInfo p = FindProperty(t, member);
            // A property is reported by the visibility of its getter, which may be non-public. A
            // name found as nothing at all gives "missing".
            return p != null ? Visibility(p.GetGetMethod(true)) : "missing";
        }

        // The profile's deaths stat (m_playerStats.m_stats[Deaths]); null when this build has none.
        public static float? DeathsStat(PlayerProfile profile)
        {
            // Either missing member gives null. A value that is not an IDictionary is replaced by
            // an empty Hashtable, so the loop runs zero times and null is returned.
            if (!TryRead(profile, "m_playerStats", out object stats) || !TryRead(stats, "m_stats", out object map)) return null;
            foreach (DictionaryEntry e in map as IDictionary ?? new Hashtable())
                if (e.Key.ToString() == "Deaths" && e.Value is float v) return v;
            return null;
        }

        public static MethodInfo ItemDropAwake()
        {
            // DeclaredOnly with no parameters returns only an Awake that ItemDrop itself declares,
            // or null.
            return typeof(ItemDrop).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        }

        private static string Visibility(MemberInfo m)
        {
            if (m == null) return "missing";
            if (m is FieldInfo fi) return fi.IsPublic ? "public" : fi.IsFamily ? "protected" : fi.IsAssembly ? "internal" : "private";
            if (m is MethodBase mb) return mb.IsPublic ? "public" : mb.IsFamily ? "protected" : mb.IsAssembly ? "internal" : "private";
            return "?";
        }

        private static FieldInfo FindField(Type t, string name)
        {
            // Walks up the base types because reflection does not return a base class's private
            // fields from a derived type, even without DeclaredOnly.
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                // Indexers and properties without a getter are skipped, and the search continues
                // into base types. Static properties are not searched.
                if (p != null && p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null) return p;
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Field refs for the non-public equipment slots, player knowledge, skills and minimap state
        // the capture paths read.
        // ---------------------------------------------------------------
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        /// <summary>
        /// Each field ref reads and writes the named field on the given instance by reference. A
        /// name that is not found fails when the class initialises, not when the ref is first used.
        /// </summary>
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> AmmoItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");
        public static readonly AccessTools.FieldRef<Player, HashSet<string>> Trophies = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_trophies");
        public static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        public static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        public static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        public static readonly AccessTools.FieldRef<Minimap, BitArray> Explored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        public static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
        public static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        public static string SelfCheck()
        {
            try
            {
                // Touching all sixteen refs inside the try turns a failed field lookup into a
                // caught exception here.
                object[] touch =
                {
                    HelmetItem, ChestItem, LegItem, ShoulderItem, UtilityItem, TrinketItem, RightItem, LeftItem,
                    AmmoItem, Trophies, KnownMaterial, KnownRecipes, SkillData, Explored, ExploredOthers, Pins,
                };
                // Returns null only when every ref was resolved. Otherwise it returns the
                // innermost exception's message, which gets past any type-initialisation wrapper.
                for (int i = 0; i < touch.Length; i++) _ = touch[i];
                return null;
            }
            catch (Exception e) { return e.GetBaseException().Message; }
        }
    }
}
