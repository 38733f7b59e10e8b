/*
 * Builds and caches two lookup tables from the game's ObjectDB that map a display name or a prefab
 * name to candidate prefab names: one for items, and one for recipes and build pieces. Current
 * returns the cached tables while the database instance and its item and recipe counts match the
 * ones recorded at the last build. Otherwise it calls Build and records the new key. Build adds
 * each object twice through KnownNameMapper.Add, once under its display name and once under its
 * prefab name mapping to itself.
 */
using System.Collections.Generic;
using TelleTo.Core;
using UnityEngine;

namespace TelleTo.Client
{
    // Maps the display names and prefab names of items, recipes and build pieces to
    // prefab names; rebuilt whenever ObjectDB changes.
    internal static class KnownNameLookup
    {
        public sealed class Tables
        {
            // display name or prefab name -> candidate prefab names
            public readonly Dictionary<string, List<string>> Recipes =
                new Dictionary<string, List<string>>(System.StringComparer.Ordinal);

            public readonly Dictionary<string, List<string>> Items =
                new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        }

        private static Tables _tables;
        private static ObjectDB _db;
        /// <summary>
        /// Counts start at -1, which no real count equals, and together with the null _tables check
        /// the first call with a database always builds.
        /// </summary>
        private static int _itemCount = -1, _recipeCount = -1;

        public static Tables Current()
        {
            var db = ObjectDB.instance;
            // With no database yet, fresh empty tables are returned and nothing is cached, so the
            // first call with a database still builds.
            if (db == null) return new Tables();
            int itemCount = db.m_items != null ? db.m_items.Count : 0;
            int recipeCount = db.m_recipes != null ? db.m_recipes.Count : 0;
            // The cache key is instance identity plus the two list counts, so an edit that leaves
            // both counts equal reuses the old tables.
            if (_tables != null && ReferenceEquals(db, _db) && itemCount == _itemCount && recipeCount == _recipeCount)
                return _tables;
            _tables = Build(db);
            _db = db;
            _itemCount = itemCount;
            _recipeCount = recipeCount;
            return _tables;
        }

        private static Tables Build(ObjectDB db)
        {
            var t = new Tables();
            if (db.m_items != null)
            {
                foreach (var go in db.m_items)
                {
                    var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null) continue;
                    KnownNameMapper.Add(t.Items, shared.m_name, go.name);
                    KnownNameMapper.Add(t.Items, go.name, go.name);
                }
            }

            if (db.m_recipes != null)
            {
                foreach (var recipe in db.m_recipes)
                {
                    var item = recipe != null ? recipe.m_item : null;
                    var shared = item != null ? item.m_itemData?.m_shared : null;
                    if (shared == null) continue;
                    KnownNameMapper.Add(t.Recipes, shared.m_name, item.gameObject.name);
                    KnownNameMapper.Add(t.Recipes, item.gameObject.name, item.gameObject.name);
                }
            }

            // Build pieces share the Recipes table, keyed by piece display name and by prefab
            // name.
            foreach (var p in RecipeSources.BuildPieces())
            {
                KnownNameMapper.Add(t.Recipes, p.Piece.m_name, p.Prefab.name);
                KnownNameMapper.Add(t.Recipes, p.Prefab.name, p.Prefab.name);
            }

            return t;
        }
    }
}
