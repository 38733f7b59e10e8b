/*
 * Tracks whether this process is acting as server, client or both, and starts or stops the
 * matching halves as ZNet comes up or is destroyed. The link channel is registered before either
 * half starts and reset after both stop. Startup and shutdown failures are logged, not rethrown.
 */
using TelleTo.Client;
using TelleTo.Net;
using TelleTo.Server;

namespace TelleTo
{
    // Client/server roles are decided when ZNet wakes and cleared when it is destroyed.
    internal static class Roles
    {
        public static bool IsServer { get; private set; }
        public static bool IsClient { get; private set; }

        public static void OnZNetAwake(ZNet znet)
        {
            try
            {
                IsServer = znet.IsServer();
                // Any process that is not dedicated counts as a client, so a listen host is both
                // server and client.
                IsClient = !znet.IsDedicated();
                LinkChannel.Register(IsServer);
                Log.Info(string.Format("ZNet up: server={0} client={1} dedicated={2}",
                    IsServer, IsClient, znet.IsDedicated()));
                if (IsServer)
                {
                    ServerHalf.Start();
                    // Chest dumping runs only on a dedicated server, not on a listen host.
                    if (znet.IsDedicated()) ChestDump.Start();
                }
                if (IsClient) ClientHalf.Start();
            }
            catch (System.Exception e) { Log.Error("role start failed: " + e); }
        }

        public static void OnZNetDestroyed()
        {
            try
            {
                if (IsClient) ClientHalf.Stop();
                // Shutdown mirrors startup in reverse: ChestDump stops before ServerHalf, and the
                // channel is reset last.
                if (IsServer) { ChestDump.Stop(); ServerHalf.Stop(); }
                LinkChannel.Reset();
            }
            catch (System.Exception e) { Log.Error("role stop failed: " + e); }
            // The flags are cleared even when a stop call throws, so a later ZNet starts from no
            // role.
            IsServer = IsClient = false;
        }
    }
}
