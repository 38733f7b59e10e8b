using HarmonyLib;
using TelleTo.Client;
using TelleTo.Server;

namespace TelleTo
{
    // Every patch point of the plugin, applied explicitly from Plugin.Awake.
    internal static class Patches
    {
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void ZNet_Awake_Postfix(ZNet __instance)
        {
            // Role detection has to wait for ZNet, since server and dedicated status are unknown
            // before it wakes.
            Roles.OnZNetAwake(__instance);
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNet_OnDestroy_Postfix()
        {
            Roles.OnZNetDestroyed();
        }

        // Every profile save is forwarded to the client half together with setLogoutPoint.
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        [HarmonyPostfix]
        private static void Game_SavePlayerProfile_Postfix(bool setLogoutPoint)
        {
            ClientHalf.OnProfileSaved(setLogoutPoint);
        }

        // Only the local player's own death is recorded.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        private static void Player_OnDeath_Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) DeathRecorder.OnLocalDeath(__instance);
        }

        // Console command registration is reflection-checked, so a changed constructor only logs a warning.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Terminal_InitTerminal_Postfix()
        {
            ConsoleCommands.Register();
        }
    }
}
