using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;
using TelleTo.Core;
using TelleTo.Net;

namespace TelleTo.Client {
    /// <summary>
    /// The character document: the player's items, equipment, skills, trophies and
    /// the two known-lists. Only durable state — no position, no health, no buffs and no file paths.
    /// Capturing means enumerating the game's own item lists, every one of them bounded and
    /// sorted, so the same character always produces byte-identical JSON.
    /// </summary>
    internal static class CharacterCapture {
        /// <summary>Builds the whole character document for the local player</summary>
        public static CharacterMessage Capture(Player p) {
            CharacterMessage doc = new CharacterMessage();

            doc.ServerId = ClientHalf.PendingServerId;
            doc.CapturedAt = MessageJson.Timestamp(DateTime.UtcNow);
            doc.GameVersion = GameInfo.GameVersion();
            // Must be kept equal to the modVersion sent in the hello.
            doc.ModVersion = "0.5.0";

            doc.Character = new CharacterIdentity {
                SteamId = GameInfo.LocalSteamId(),
                PlayerId = p.GetPlayerID().ToString(),
                Name = GameInfo.Clip(string.IsNullOrEmpty(p.GetPlayerName()) ? "unknown" : p.GetPlayerName(), 32),
                WorldUid = GameInfo.WorldUid(),
                WorldName = GameInfo.WorldName(),
            };

            Equipment(p, doc.Equipment);
            Inventory(p, doc.Inventory);
            Skills(p, doc.Skills);

            // Each list is capped after sorting, so what is dropped is always the ordinal tail.
            doc.Trophies = PrefabList(GameAccess.Trophies(p), Caps.TrophiesMax, "trophies");
            KnownNameLookup.Tables known = KnownNameLookup.Current();
            doc.KnownItems = KnownNameMapper.Map(GameAccess.KnownMaterial(p), known.Items, Caps.KnownMax).Prefabs;
            doc.KnownRecipes = KnownNameMapper.Map(GameAccess.KnownRecipes(p), known.Recipes, Caps.KnownMax).Prefabs;
            doc.Deaths = DeathRecorder.ForMessage(p, doc.CapturedAt);
            doc.DeathCount = DeathRecorder.DeathCount();
            return doc;
        }

        /// <summary>Worn gear by slot — empty slots are simply omitted</summary>
        static void Equipment(Humanoid h, List<EquippedItem> list) {
            Add(list, "head", GameAccess.HelmetItem(h));
            Add(list, "chest", GameAccess.ChestItem(h));
            Add(list, "legs", GameAccess.LegItem(h));
            Add(list, "shoulder", GameAccess.ShoulderItem(h));
            Add(list, "utility", GameAccess.UtilityItem(h));
            Add(list, "trinket", GameAccess.TrinketItem(h));
            Add(list, "rightHand", GameAccess.RightItem(h));
            Add(list, "leftHand", GameAccess.LeftItem(h));
            Add(list, "ammo", GameAccess.AmmoItem(h));
        }

        static void Add(List<EquippedItem> list, string slot, ItemDrop.ItemData d) {
            if (d == null) {
                return;
            }
            ItemStack stack = Stack(d);
            if (stack != null) {
                list.Add(new EquippedItem { Slot = slot, Item = stack });
            }
        }

        /// <summary>One stack, or null if its prefab name is ungettable (such a stack is dropped, not sent as null)</summary>
        public static ItemStack Stack(ItemDrop.ItemData d) {
            string prefab = PrefabName(d);
            if (prefab == null) {
                Log.Warn("item without a prefab name skipped: " + (d.m_shared?.m_name ?? "?"));
                return null;
            }
            ItemStack s = new ItemStack {
                Prefab = prefab,
                Stack = GameInfo.Clamp(d.m_stack, 1, 100000),
                Quality = GameInfo.Clamp(d.m_quality, 1, 10),
                Variant = GameInfo.Clamp(d.m_variant, 0, 63),
            };
            // Durability only where the game has it; the cap is what one piece of gear can have
            if (d.m_shared != null && d.m_shared.m_useDurability) {
                // Both values are clamped separately, so Durability can still be greater than
                // MaxDurability.
                double max = GameInfo.Clamp(d.GetMaxDurability(), 0d, 1000000d);
                s.Durability = GameInfo.Clamp(d.m_durability, 0d, 1000000d);
                s.MaxDurability = max;
            }
            return s;
        }

        /// <summary>
        /// Valheim's own prefab name for an item. m_dropPrefab is used where it is set; the
        /// ObjectDB lookup is the fallback for the rest. Either way this is the game's name —
        /// never assembled from a display name.
        /// </summary>
        public static string PrefabName(ItemDrop.ItemData d) {
            string name = null;
            try {
                // The ObjectDB lookup runs only when m_dropPrefab gives no name; an exception
                // leaves name null, and the stack is then skipped.
                if (d.m_dropPrefab != null) {
                    name = d.m_dropPrefab.name;
                }
                if (name == null && ObjectDB.instance != null && d.m_shared != null) {
                    UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(d.m_shared);
                    if (prefab != null) {
                        name = prefab.name;
                    }
                }
            }
            catch (Exception ex) {
                Log.Debug("prefab lookup failed: " + ex.Message);
            }
            return GameInfo.Prefab(name);
        }

        /// <summary>Every non-empty grid cell, sorted top-to-bottom, left-to-right</summary>
        static void Inventory(Player p, TelleTo.Contract.Inventory inv) {
            global::Inventory game = p.GetInventory();
            if (game == null) {
                // A missing inventory yields an 8x4 grid with no items.
                inv.Grid.Width = 8;
                inv.Grid.Height = 4;
                return;
            }
            int w = GameInfo.Clamp(game.GetWidth(), 1, Caps.GridEdgeMax);
            int h = GameInfo.Clamp(game.GetHeight(), 1, Caps.GridEdgeMax);
            inv.Grid.Width = w;
            inv.Grid.Height = h;
            // the rows beyond the base four carry a purpose (InventoryMods.PurposeOf)
            for (int y = Caps.VanillaRows; y < h; y++) {
                inv.Grid.ExtraRows.Add(new GridExtraRow { Y = y, Purpose = InventoryMods.PurposeOf(y, w) });
            }

            HashSet<int> seen = new HashSet<int>();
            int skipped = 0;
            foreach (ItemDrop.ItemData d in game.GetAllItems()) {
                if (d == null) {
                    continue;
                }
                int x = d.m_gridPos.x;
                int y = d.m_gridPos.y;
                // The cell key y*w+x is unique only because x is already checked to be less than
                // w.
                if (x < 0 || y < 0 || x >= w || y >= h || !seen.Add(y * w + x)) {
                    // outside the grid or a duplicate cell — the first one wins, nothing is invented
                    skipped++;
                    continue;
                }
                ItemStack st = Stack(d);
                if (st == null) {
                    skipped++;
                    continue;
                }
                inv.Items.Add(new InventorySlot { X = x, Y = y, Equipped = d.m_equipped, Item = st });
                // The cap counts kept stacks, so skipped ones don't use it up; the sort below runs
                // after the cut.
                if (inv.Items.Count >= Caps.InventoryItemsMax) {
                    break;
                }
            }
            // sort for byte-stability: the game's list order is insertion order, which is not canonical
            inv.Items.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            if (skipped > 0) {
                Log.Warn(string.Format("inventory: {0} stack(s) skipped (outside grid, duplicate cell or unnamed prefab)", skipped));
            }
        }

        /// <summary>Every skill the game reports, sorted by id; the cap is Caps.SkillsMax</summary>
        static void Skills(Player p, List<TelleTo.Contract.Skill> list) {
            global::Skills sk = p.GetSkills();
            Dictionary<global::Skills.SkillType, global::Skills.Skill> data =
                sk == null ? null : GameAccess.SkillData(sk);
            if (data == null) {
                return;
            }
            HashSet<string> seen = new HashSet<string>();
            foreach (KeyValuePair<global::Skills.SkillType, global::Skills.Skill> kv in data) {
                // skill ids must be valid identifiers; others are skipped
                string sid = GameInfo.Identifier(kv.Key.ToString(), 64);
                // Two skill types that map to the same identifier keep only the first, in
                // dictionary order.
                if (sid == null || !seen.Add(sid)) {
                    continue;
                }
                list.Add(new TelleTo.Contract.Skill {
                    Id = sid,
                    Level = GameInfo.Clamp(kv.Value.m_level, 0d, 100d),
                    Accumulator = GameInfo.Clamp(kv.Value.m_accumulator, 0d, 1000000d),
                });
            }
            list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            // Applied after sorting, so the 128 kept are always the first by ordinal id.
            if (list.Count > Caps.SkillsMax) {
                Log.Warn(string.Format("skills: {0} dropped over the cap", list.Count - Caps.SkillsMax));
                list.RemoveRange(Caps.SkillsMax, list.Count - Caps.SkillsMax);
            }
        }

        /// <summary>
        /// A de-duplicated, sorted list of prefab names. The source lists come from the game and
        /// are not guaranteed unique or ordered, so they are made so for byte-stable output.
        /// </summary>
        static List<string> PrefabList(IEnumerable<string> src, int cap, string what) {
            SortedSet<string> set = new SortedSet<string>(StringComparer.Ordinal);
            if (src != null) {
                foreach (string s in src) {
                    string p = GameInfo.Prefab(s);
                    if (p != null) {
                        set.Add(p);
                    }
                }
            }
            List<string> list = new List<string>(set);
            if (list.Count > cap) {
                Log.Warn(string.Format("{0}: {1} dropped over the cap of {2}", what, list.Count - cap, cap));
                list.RemoveRange(cap, list.Count - cap);
            }
            return list;
        }
    }
}
