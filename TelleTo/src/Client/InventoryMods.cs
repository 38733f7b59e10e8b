/*
 * Classifies one inventory grid row for the export by asking installed inventory-expansion
 * plugins, through reflection only. Probe runs once on first use: it records whether one plugin's
 * GUID is loaded and looks up a static IsSlotCell(int, int, out string) on the other. PurposeOf
 * calls Probe, then tests the row cell by cell. Any failure is logged and falls through to the
 * GUID check or "other".
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TelleTo.Contract;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelleTo.Client
{
    // The inventory-expansion mods' surface, reflection-only.
    //   EquipmentAndQuickSlots exposes API.IsSlotCell(x, y, out slot).
    //   AzuExtendedPlayerInventory is only detected by its GUID.
    internal static class InventoryMods
    {
        private const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";
        private const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Set before the lookup, so a probe that throws is never retried.
        /// </summary>
        private static bool _probed;
        private static MethodInfo _isSlotCell;
        private static bool _azuEpi;

        private static void Probe()
        {
            if (_probed) return;
            _probed = true;
            try
            {
                _azuEpi = Chainloader.PluginInfos.ContainsKey(AzuEpiGuid);
                PluginInfo eaqs;
                if (Chainloader.PluginInfos.TryGetValue(EaqsGuid, out eaqs) && eaqs.Instance != null)
                {
                    // The API type is looked up in the same assembly as the plugin instance. If
                    // the type or method is missing, _isSlotCell stays null and only the GUID
                    // check remains.
                    _isSlotCell = eaqs.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.API", false)?
                        .GetMethod("IsSlotCell", BindingFlags.Static | BindingFlags.Public, null,
                            new Type[] { typeof(int), typeof(int), typeof(string).MakeByRefType() }, null);
                    Log.Info(string.Format("EquipmentAndQuickSlots {0} detected: API.IsSlotCell={1}", eaqs.Metadata.Version, _isSlotCell != null));
                }
            }
            catch (Exception e) { Log.Warn("inventory mod probe failed: " + e.Message); }
        }

        // What one grid row is, for an inventory-export row: "quickslot",
        // "equipment", "extended" or "other".
        public static string PurposeOf(int y, int width)
        {
            Probe();
            try
            {
                if (_isSlotCell != null)
                    for (int x = 0; x < width; x++)
                    {
                        // Invoke writes the out slot name back into args[2].
                        object[] args = new object[] { x, y, null };
                        // The first cell the method claims decides the row. A slot name containing
                        // "quick" in any case gives "quickslot", and any other name or null gives
                        // "equipment". With width 8 and cell 3 claimed as "QuickSlot1", the result
                        // is "quickslot".
                        if ((bool)_isSlotCell.Invoke(null, args))
                            return (args[2] as string ?? "").IndexOf("quick", StringComparison.OrdinalIgnoreCase) >= 0 ? "quickslot" : "equipment";
                    }
            }
            catch (Exception e) { Log.Debug("row purpose probe failed: " + e.Message); }
            // Reached when no cell is a slot or the probe failed. With that plugin loaded, every
            // remaining row is reported as "extended".
            if (_azuEpi) return "extended";
            return "other";
        }
    }
}
