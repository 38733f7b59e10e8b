/*
 * Sets up the plugin when the game loads it and tears it down when it unloads. Awake binds logging
 * and config, registers the server token for masking, applies the Harmony patches and checks game
 * member access. Update then ticks the link channel and both halves every frame, and ticks
 * ChestDump only while this process is the server.
 */
using BepInEx;
using HarmonyLib;
using TelleTo.Contract;
using TelleTo.Net;

namespace TelleTo
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "CalreVik.ValheimLink";
        public const string Name = "TelleTo";
        public const string Version = "0.2.3";

        public static Plugin Instance { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            // Log must be initialised before anything logs, and config must be bound before the
            // token is read. The token is registered for masking before any later line could print
            // it.
            Instance = this;
            Log.Init(Logger);
            PluginConfig.Bind(Config);
            Log.RedactSecret(PluginConfig.ServerToken.Value);

            _harmony = new Harmony(Guid);
            // Only the patch points declared in Patches are applied.
            _harmony.PatchAll(typeof(Patches));

            // A non-null result is the failure message from the field-ref lookups. It is logged as
            // an error, but loading still continues.
            string memberCheck = GameAccess.SelfCheck();
            if (memberCheck != null)
                Log.Error("game member access check failed (game update changed a field?): " + memberCheck);

            Log.Info(string.Format("loaded v{0} (contract v{1}); game member access {2}; waiting for ZNet to decide client/server role",
                Version, Caps.SchemaVersion, memberCheck == null ? "ok" : "BROKEN"));
        }

        private void Update()
        {
            LinkChannel.Tick();
            TelleTo.Client.ClientHalf.Tick();
            TelleTo.Server.ServerHalf.Tick();
            // ChestDump receives the current UTC time on each frame while the server role is
            // active.
            if (Roles.IsServer) TelleTo.Server.ChestDump.Tick(System.DateTime.UtcNow);
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }
    }
}
