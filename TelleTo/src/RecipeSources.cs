using System;
using System.Collections.Generic;
using TelleTo.Core;
using UnityEngine;

namespace TelleTo
{
    // Every build piece in ObjectDB, with the object that builds it: an item's
    // m_buildPieces.m_pieces is what the hammer/hoe/cultivator offer (vanilla and
    // third-party tools alike), so this enumerates one source per piece prefab.
    internal static class RecipeSources
    {
        /// <summary>
        /// One entry per piece prefab. Tool is the name of the first item in ObjectDB order whose
        /// piece table lists that prefab.
        /// </summary>
        public sealed class BuildPiece
        {
            public string Tool;
            public GameObject Prefab;
            public Piece Piece;
        }

        public static List<BuildPiece> BuildPieces()
        {
            var list = new List<BuildPiece>();
            // Keyed by the raw GameObject name, so when several tools offer one prefab the first
            // tool met in m_items keeps it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop id = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable tool = id != null && id.m_itemData != null && id.m_itemData.m_shared != null
                    ? id.m_itemData.m_shared.m_buildPieces : null;
                if (tool == null || tool.m_pieces == null)
                {
                    continue;
                }
                foreach (GameObject go in tool.m_pieces)
                {
                    Piece p = go != null ? go.GetComponent<Piece>() : null;
                    if (p == null || !seen.Add(go.name))
                    {
                        continue;   // a prefab buildable by several tools is listed once
                    }
                    list.Add(new BuildPiece { Tool = item.name, Prefab = go, Piece = p });
                }
            }
            return list;
        }

        public static string PiecePrefab(GameObject pieceGo)
        {
            return pieceGo != null ? Names.Prefab(pieceGo.name) : null;
        }

        public static string StationPrefab(CraftingStation cs)
        {
            // The name comes from the transform root, so a station component on a child reports
            // the prefab of the placed object.
            return cs != null ? Names.Prefab(cs.transform.root.gameObject.name) : null;
        }

        // The placed station is the root (workbench, forge, cooking station, kiln, windmill
        // ...); refinement points sit on children. Crafting/repair must "require" the root,
        // which is the prefab a player builds.
        public static CraftingStation RootStation(CraftingStation cs)
        {
            if (cs == null)
            {
                return null;
            }
            CraftingStation root = cs.transform.root.GetComponent<CraftingStation>();
            // When the root carries no CraftingStation, the component itself is returned.
            return root != null ? root : cs;
        }

        // Every station the prefab registry holds, plus those recipes (crafting and repair)
        // and build pieces require, keyed by root prefab; the first one seen for a prefab wins.
        public static Dictionary<string, CraftingStation> Stations(IEnumerable<BuildPiece> pieces)
        {
            var stations = new Dictionary<string, CraftingStation>(StringComparer.Ordinal);
            // Only the first station seen per prefab is stored. The order of the three loops below
            // therefore decides which instance wins.
            Action<CraftingStation> add = cs =>
            {
                string prefab = StationPrefab(cs);
                if (prefab != null && !stations.ContainsKey(prefab))
                {
                    stations[prefab] = RootStation(cs);
                }
            };

            // The prefab registry first: it also covers stations no recipe or piece requires.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                CraftingStation cs = go != null ? go.GetComponent<CraftingStation>() : null;
                if (cs != null)
                {
                    add(cs);
                }
            }
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null)
                {
                    continue;
                }
                if (r.m_craftingStation != null)
                {
                    add(r.m_craftingStation);
                }
                if (r.m_repairStation != null)
                {
                    add(r.m_repairStation);
                }
            }
            // Reads the same list the caller built, so build pieces are enumerated only once per
            // Icons call.
            foreach (BuildPiece bp in pieces)
            {
                if (bp.Piece.m_craftingStation != null)
                {
                    add(bp.Piece.m_craftingStation);
                }
            }
            return stations;
        }

        // One icon per distinct prefab (pieces buildable by several tools share one), sorted
        // by prefab. A prefab that has no icon is simply absent from the list.
        public static List<KeyValuePair<string, Sprite>> Icons()
        {
            List<BuildPiece> pieces = BuildPieces();
            var list = new List<KeyValuePair<string, Sprite>>();
            // Shared by pieces and stations. A station prefab that is also a build piece keeps the
            // piece's icon.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (BuildPiece bp in pieces)
            {
                // Dedup here uses the Names.Prefab form, not the raw name BuildPieces used. Two
                // raw names that map to one prefab yield a single icon.
                string prefab = PiecePrefab(bp.Prefab);
                if (prefab != null && bp.Piece.m_icon != null && seen.Add(prefab))
                {
                    list.Add(new KeyValuePair<string, Sprite>(prefab, bp.Piece.m_icon));
                }
            }
            foreach (KeyValuePair<string, CraftingStation> kv in Stations(pieces))
            {
                if (kv.Value != null && kv.Value.m_icon != null && seen.Add(kv.Key))
                {
                    list.Add(new KeyValuePair<string, Sprite>(kv.Key, kv.Value.m_icon));
                }
            }
            // An ordinal sort keeps the order independent of the machine's culture.
            list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return list;
        }
    }
}
