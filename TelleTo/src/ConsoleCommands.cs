/*
 * Adds an "rlvl" console command that reports the plugin's role, config and export state, and
 * starts character/map or item exports on a client. Register looks up a ConsoleCommand constructor
 * through reflection, fills its arguments by position and type, and passes Run as the callback.
 * Run then chooses an action from the lowercased second and third words of the typed line.
 */
using System;
using System.Reflection;
using TelleTo.Client;

namespace TelleTo
{
    // rlvl status | export now | export items. Registration is reflection-checked, so a changed
    // constructor only logs a warning instead of breaking console startup.
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Set before the attempt is made, so a failed registration is not retried on later
        /// terminal initialisations.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                Terminal.ConsoleEvent run = Run;
                ConstructorInfo ctor = FindCtor(out ParameterInfo[] parameters);
                if (ctor == null) { Log.Warn("console command not registered: no ConsoleCommand(string, string, ConsoleEvent, …) constructor found"); return; }
                // Arguments are filled by position: the first two are the command name and help
                // text, a ConsoleEvent slot gets Run, bool slots get false, and every other slot
                // gets null, so a matching constructor with extra trailing parameters still
                // receives a full argument array.
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type p = parameters[i].ParameterType;
                    if (i == 0) args[i] = "rlvl";
                    else if (i == 1) args[i] = "TelleTo: rlvl status | rlvl export now | rlvl export items";
                    else if (p == typeof(Terminal.ConsoleEvent)) args[i] = run;
                    else if (p == typeof(bool)) args[i] = false;
                    else args[i] = null;
                }
                ctor.Invoke(args);
            }
            catch (Exception e) { Log.Warn("console command not registered: " + e.Message); }
        }

        private static ConstructorInfo FindCtor(out ParameterInfo[] parameters)
        {
            // Returns the first constructor, in reflection order, whose first three parameters are
            // (string, string, ConsoleEvent); later parameters may be of any type. When none
            // match, both the result and parameters are null.
            foreach (ConstructorInfo c in typeof(Terminal.ConsoleCommand).GetConstructors())
            {
                ParameterInfo[] ps = c.GetParameters();
                if (ps.Length >= 3 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string)
                    && ps[2].ParameterType == typeof(Terminal.ConsoleEvent))
                { parameters = ps; return c; }
            }
            parameters = null;
            return null;
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is skipped. With no further words the verb defaults to status, and both
            // words are lowercased, so "rlvl EXPORT Now" selects the export-now case.
            string verb = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            string what = args.Args.Length > 2 ? args.Args[2].ToLowerInvariant() : "";
            switch (verb)
            {
                case "status":
                    args.Context.AddString(string.Format(
                        "RLVL v{0}: server={1} client={2} optOut={3} queued={4} itemsExport={5}",
                        Plugin.Version, Roles.IsServer, Roles.IsClient, PluginConfig.OptOut.Value,
                        TelleTo.Net.LinkChannel.QueuedTransfers, ItemsCapture.IsRunning ? "running" : "idle"));
                    if (Roles.IsServer) args.Context.AddString("RLVL server: " + Server.ServerHalf.Status());
                    break;
                // An export whose third word is missing or unrecognised falls through to the usage
                // line.
                case "export" when what == "now":
                    if (!Roles.IsClient) { args.Context.AddString("RLVL: not a client"); break; }
                    args.Context.AddString("RLVL: capturing character + map now");
                    // Reuses the profile-save handler with setLogoutPoint false.
                    Client.ClientHalf.OnProfileSaved(false);
                    break;
                case "export" when what == "items":
                    if (!Roles.IsClient) { args.Context.AddString("RLVL: not a client"); break; }
                    args.Context.AddString("RLVL: items export started (see the log)");
                    ItemsCapture.Start("console");
                    break;
                default:
                    args.Context.AddString("usage: rlvl status | rlvl export now | rlvl export items");
                    break;
            }
        }
    }
}
