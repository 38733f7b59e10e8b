using System;
using System.Reflection;
using BepInEx.Bootstrap;
using TelleTo.Contract;

namespace TelleTo.Client
{
    /// <summary>Recognises two inventory-overhaul mods without a build-time reference on either: one API call when EquipmentAndQuickSlots is installed, the plugin guid otherwise.</summary>
    internal static class InventoryMods
    {
        private const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";
        private const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Set before the probe runs, so a failed probe is never retried in this session.
        /// </summary>
        private static bool _probed;
        private static MethodInfo _isSlotCell;   // EquipmentAndQuickSlots.API.IsSlotCell(int,int,out string)
        private static bool _azuEpi;

        private static void Probe()
        {
            if (_probed) return;
            _probed = true;
            try
            {
                // Only the guid is checked for the extended inventory mod; none of its API is
                // called.
                _azuEpi = Chainloader.PluginInfos.ContainsKey(AzuEpiGuid);
                PluginInfo eaqs;
                // The API type is looked up in the plugin's own assembly, so no build-time
                // reference to it is needed.
                if (Chainloader.PluginInfos.TryGetValue(EaqsGuid, out eaqs) && eaqs.Instance != null)
                {
                    _isSlotCell = eaqs.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.API", false)?
                        .GetMethod("IsSlotCell", BindingFlags.Public | BindingFlags.Static, null,
                                   new[] { typeof(int), typeof(int), typeof(string).MakeByRefType() }, null);
                    Log.Info($"EquipmentAndQuickSlots {eaqs.Metadata.Version} detected: API.IsSlotCell={_isSlotCell != null}");
                }
            }
            catch (Exception ex) { Log.Warn("inventory mod probe failed: " + ex.Message); }
        }

        /// <summary>A row holding a cell claimed by EquipmentAndQuickSlots is its quickslot or equipment row; with the extended inventory mod the row is "extended", otherwise "other".</summary>
        public static string PurposeOf(int y, int width)
        {
            Probe();
            try
            {
                if (_isSlotCell != null)
                {
                    // The first claimed cell in the row decides its purpose; a slot name
                    // containing "quick" in any case marks a quickslot row.
                    for (int x = 0; x < width; x++)
                    {
                        // The third element receives the out string after Invoke.
                        object[] args = { x, y, null };
                        if ((bool)_isSlotCell.Invoke(null, args))
                            return (args[2] as string ?? "").IndexOf("quick", StringComparison.OrdinalIgnoreCase) >= 0 ? "quickslot" : "equipment";
                    }
                }
            }
            catch (Exception ex) { Log.Debug("row purpose probe failed: " + ex.Message); }
            // Also reached when the API call throws or no cell in the row is claimed.
            return _azuEpi ? "extended" : "other";
        }
    }
}
