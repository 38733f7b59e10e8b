using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using Newtonsoft.Json.Linq;
using TelleTo.Contract;
using TelleTo.Core;
using TelleTo.Server;
using Xunit;

namespace TelleTo.Tests;

/// <summary>One game process for the whole collection: the plugin loads once, as in the game.</summary>
public sealed class GameFixture : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "telleto-game-" + Guid.NewGuid().ToString("N"));
    public readonly string Store;
    public readonly JObject World;
    public readonly StringWriter Output = new StringWriter();
    private readonly HttpListener _calrevik = new HttpListener();

    public GameFixture()
    {
        Store = Path.Combine(Root, "calrevik");
        int port = FreePort();
        _calrevik.Prefixes.Add($"http://127.0.0.1:{port}/");
        _calrevik.Start();
        var service = new Service("dev-token-123456", "srv1", Store);
        new Thread(() => { try { while (true) service.Handle(_calrevik.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();

        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "CalreVik.ValheimLink.cfg"),
            $"[CalreVik]\nBaseUrl = http://127.0.0.1:{port}\nServerId = srv1\nServerToken = dev-token-123456\n" +
            "[Server]\nItemsExportBy = admins\n[BaseMap]\nTextureSize = 256\n[Upload]\nIntervalSeconds = 1\n" +
            "[Chests]\nDiagnosticDump = true\n[Client]\nMinSecondsBetweenCharacter = 0\nMinSecondsBetweenMap = 0\n");
        string plugins = Path.Combine(Root, "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TelleTo.dll"), Path.Combine(plugins, "TelleTo.dll"));
        Console.SetOut(TextWriter.Synchronized(Output));
        Host.Start(Root, plugins);
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "TelleTo.sln"))) repo = Path.GetDirectoryName(repo);
        World = global::World.Load(Path.Combine(repo, "stubs", "ValheimStandIn", "world.json"));
        new Terminal().InitTerminal();
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>What the game printed from now on while the action ran.</summary>
    public string Printed(Action action)
    {
        int from = Output.GetStringBuilder().Length;
        action();
        return Output.GetStringBuilder().ToString().Substring(from);
    }

    public string Command(string line) => Printed(() => new Terminal().TryRunCommand(line));

    /// <summary>Runs frames until the condition holds or the time is up.</summary>
    public bool FramesUntil(ZNet znet, Func<bool> done, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Host.Frame(znet); Thread.Sleep(20); }
        return done();
    }

    public JObject Stored(string kind)
        => Directory.Exists(Path.Combine(Store, "messages", kind))
            ? Directory.GetFiles(Path.Combine(Store, "messages", kind)).Select(f => JObject.Parse(File.ReadAllText(f))).LastOrDefault()
            : null;

    public void Dispose() { _calrevik.Stop(); }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

[Collection("game")]
public class PluginTests
{
    private readonly GameFixture _game;
    public PluginTests(GameFixture game) { _game = game; }

    [Fact]
    public void LoadWritesEveryConfigSectionMigratesOnceAndChecksGameMembers()
    {
        string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", "CalreVik.ValheimLink.cfg"));
        foreach (string section in new[] { "BaseMap", "CalreVik", "Chests", "Client", "Items", "Portals", "Recipes", "Server", "Upload" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("ItemsExportBy = anyone", cfg);
        Assert.Contains("ConfigRevision = 1", cfg);
        Assert.Contains("game member access ok", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
    }

    [Fact]
    public void DedicatedServerStartsAndStopsWithTheWorldAndAnswersTheConsole()
    {
        ZNet znet = null;
        string started = _game.Printed(() => znet = Host.Join("dedicated", _game.World, null, null, 0));
        Assert.Contains("server half active", started);
        string status = _game.Command("rlvl status");
        Assert.Contains("server=True client=False", status);
        Assert.Contains("RLVL server: uploader=", status);
        Assert.Contains("usage: rlvl status | rlvl export now | rlvl export items", _game.Command("rlvl sing"));
        znet.OnDestroy();
        Assert.Contains("server=False client=False", _game.Command("rlvl status"));
    }

    [Fact]
    public void ClientOptOutSendsNothing()
    {
        PluginConfig.OptOut.Value = true;
        try
        {
            ZNet znet = null;
            string started = _game.Printed(() => znet = Host.Join("host", _game.World, "Ragna", null, 0));
            Assert.Contains("client half OFF", started);
            string ran = _game.Printed(() => _game.FramesUntil(znet, () => false, 1));
            Assert.DoesNotContain("queued hello", ran);
            znet.OnDestroy();
        }
        finally { PluginConfig.OptOut.Value = false; }
    }

    [Fact]
    public void WorldOutsideTheAllowlistLeavesTheLinkIdle()
    {
        PluginConfig.WorldAllowlist.Value = "Elsewhere";
        try
        {
            ZNet znet = null;
            string started = _game.Printed(() => znet = Host.Join("host", _game.World, "Ragna", null, 0));
            Assert.Contains("not in Server.WorldAllowlist; link idle", started);
            string ran = _game.Printed(() => _game.FramesUntil(znet, () => false, 1));
            Assert.Contains("queued hello", ran);
            Assert.DoesNotContain("asking for the items export", ran);
            znet.OnDestroy();
        }
        finally { PluginConfig.WorldAllowlist.Value = ""; }
    }

    [Fact]
    public void ListenHostUploadsCharacterWithDeathMapAndItemsThenFlushesAtLogout()
    {
        var znet = Host.Join("host", _game.World, "Ragna", null, 0);
        try
        {
            Assert.True(_game.FramesUntil(znet, () => _game.Stored("items") != null, 20), "items export after needItems");
            JObject items = _game.Stored("items");
            Assert.Contains(items["items"], i => (string)i["prefab"] == "Wood" && (string)i["name"] == "Wood");
            Assert.True(File.Exists(Path.Combine(_game.Store, "blobs", (string)items["atlas"]["sha256"] + ".png")));

            Player.m_localPlayer.OnDeath();
            Game.instance.SavePlayerProfile(false);
            Assert.True(_game.FramesUntil(znet, () => _game.Stored("character") != null && _game.Stored("map") != null, 20));
            JObject character = _game.Stored("character");
            Assert.Equal("0.5.0", (string)character["modVersion"]);
            Assert.Equal(new[] { "Copper", "Stone", "TrophyBoar", "Wood" }, character["knownItems"].ToObject<string[]>());
            Assert.Contains("piece_chest_wood", character["knownRecipes"].ToObject<string[]>());
            Assert.Single(character["deaths"]);
            Assert.Equal(1, (int)character["deathCount"]);
            Assert.Equal("AxeBronze", (string)character["equipment"].First(e => (string)e["slot"] == "rightHand")["item"]["prefab"]);
            JObject map = _game.Stored("map");
            Assert.Equal(2, map["pins"].Count());
            Assert.NotNull(map["sharedExplored"]);

            string logout = _game.Printed(() => Game.instance.SavePlayerProfile(true));
            Assert.Contains("logout: flushed 1 transfer(s) synchronously, dropped 0", logout); // the map is unchanged
        }
        finally { znet.OnDestroy(); }
    }
}
