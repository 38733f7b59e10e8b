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
    public readonly string WorldFile;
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
        WorldFile = Path.Combine(repo, "stubs", "ValheimStandIn", "world.json");
        World = global::World.Load(WorldFile);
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
        if (Directory.Exists(Path.Combine(_game.Store, "messages"))) Directory.Delete(Path.Combine(_game.Store, "messages"), true);
        var znet = Host.Join("host", _game.World, "Ragna", null, 0);
        try
        {
            Assert.Contains("items export started", _game.Command("rlvl export items"));
            Assert.True(_game.FramesUntil(znet, () => _game.Stored("items") != null, 20), "items export on demand");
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

[Collection("game")]
public class ServerJobTests
{
    private readonly GameFixture _game;
    public ServerJobTests(GameFixture game) { _game = game; }

    private static ContainersHeader Header() => new ContainersHeader
    { ServerId = "srv1", GameVersion = "0.219.16", ModVersion = "0.5.0", WorldUid = "424242", CapturedAtUtc = DateTime.UtcNow };

    [Fact]
    public void BaseMapIsRenderedUploadedFirstAndCachedForTheNextStart()
    {
        var znet = Host.Join("dedicated", _game.World, null, null, 0);
        string blobs = Path.Combine(_game.Store, "blobs");
        try
        {
            Assert.True(_game.FramesUntil(znet, () => Directory.Exists(blobs) && Directory.GetFiles(blobs).Any(f => new FileInfo(f).Length > 0 && Png.Sha256Hex(File.ReadAllBytes(f)) + ".png" == Path.GetFileName(f)
                && BitConverter.ToInt32(File.ReadAllBytes(f).Skip(16).Take(4).Reverse().ToArray(), 0) == 256), 40), "base map PNG stored");
        }
        finally { znet.OnDestroy(); }
        znet = Host.Join("dedicated", _game.World, null, null, 0);
        try
        {
            string again = _game.Printed(() => _game.FramesUntil(znet, () => false, 17));
            Assert.Contains("base map: cached 256² PNG", again);
            Assert.DoesNotContain("base map: rendering", again);
        }
        finally { znet.OnDestroy(); }
    }

    [Fact]
    public void ChestScanSumsThePlayerBuiltContainersIntoAValidMessage()
    {
        var znet = Host.Join("dedicated", _game.World, null, null, 0);
        try
        {
            var scanner = ChestScanner.Create(PluginConfig.ChestsStacksPerTick.Value, PluginConfig.ChestsIncludeVehicles.Value,
                new HashSet<string>(PluginConfig.ChestsExcludePrefabs.Value.Split(',')), new HashSet<string>());
            scanner.Begin(DateTime.UtcNow);
            ChestScanner.Result result = null;
            while (result == null) result = scanner.Tick();
            Assert.Equal(1, result.Creator0); // the unclaimed chest
            var message = ContainersBuilder.Build(Header(), result.Containers, out _);
            Assert.True(Enricher.Seal(message, "srv1").Ok);
            var chests = message.Containers.Where(c => c.Prefab == "piece_chest_wood").ToList();
            Assert.Equal(2, chests.Count);
            Assert.Equal(80, chests.SelectMany(c => c.Items).Where(i => i.Prefab == "Wood").Sum(i => i.Stack));
            Assert.True(message.Containers.Single(c => c.Prefab == "Cart").Vehicle);
        }
        finally { znet.OnDestroy(); }
    }

    [Fact]
    public void PortalScanFindsEveryPortalWithItsTag()
    {
        var znet = Host.Join("dedicated", _game.World, null, null, 0);
        try
        {
            var scanner = PortalScanner.Create(new HashSet<string>());
            scanner.Begin(DateTime.UtcNow);
            PortalScanner.Result result = null;
            while (result == null) result = scanner.Tick();
            var message = PortalsBuilder.Build(Header(), result.Portals, out _);
            Assert.True(Enricher.Seal(message, "srv1").Ok);
            Assert.Equal(2, message.Portals.Count(p => p.Prefab == "portal_wood" && p.Tag == "home"));
        }
        finally { znet.OnDestroy(); }
    }

    [Fact]
    public void RecipesExportTellsVanillaFromCustomRecipes()
    {
        var export = new RecipesExport();
        export.Begin(DateTime.UtcNow, "0.219.16");
        RecipesExport.Result result = null;
        while (result == null) result = export.Tick();
        var recipes = result.Message.Recipes.ToDictionary(r => r.Id);
        Assert.Equal("vanilla", recipes["Recipe_AxeBronze"].Formula);
        Assert.Equal("custom", recipes["Recipe_HelmetLeather_Modded"].Formula);
        Assert.Equal(4, result.Message.Processors.Count);
        Assert.Contains(result.Message.Stations, s => s.Prefab == "piece_workbench" && s.MaxLevel == 2);
        result.Message.ServerId = "srv1";
        Assert.Empty(Validator.Validate(result.Message));
    }

    [Fact]
    public void ChestDiagnosticDumpLogsOnlyWhenSwitchedOn()
    {
        var znet = Host.Join("dedicated", _game.World, null, null, 0);
        try
        {
            string dump = _game.Printed(() =>
            {
                for (int i = 0; i < 200; i++) ChestDump.Tick(DateTime.UtcNow.AddMinutes(3));
            });
            Assert.Contains("chestdump[r1.c5] Container piece_chest_wood: size=5x2", dump);
            PluginConfig.ChestsDiagnosticDump.Value = false;
            string off = _game.Printed(() => { ChestDump.Start(); for (int i = 0; i < 20; i++) ChestDump.Tick(DateTime.UtcNow.AddMinutes(30)); });
            Assert.DoesNotContain("chestdump", off);
        }
        finally { PluginConfig.ChestsDiagnosticDump.Value = true; znet.OnDestroy(); }
    }

    [Fact]
    public void UpgradeFormulaIsTheGamesPerQualityRule()
    {
        Assert.Equal(1, UpgradeFormula.StationLevel(0, 1));
        Assert.Equal(4, UpgradeFormula.StationLevel(2, 3));
        Assert.Equal(5, UpgradeFormula.Amount("0.219.16", 5, 2, false, 1));
        Assert.Equal(0, UpgradeFormula.Amount("0.219.16", 5, 2, true, 1));
        Assert.Equal(6, UpgradeFormula.Amount("0.219.16", 5, 2, false, 4));
    }
}

[Collection("game")]
public class ClientProcessTests
{
    private readonly GameFixture _game;
    public ClientProcessTests(GameFixture game) { _game = game; }

    [Fact]
    public void AClientOverLoopbackSendsHelloCharacterAndThePieceAtlasAndTheServerResendsRecipesWithIcons()
    {
        ZNet znet = null;
        string started = _game.Printed(() => znet = Host.Join("dedicated", _game.World, null, null, 0));
        string port = started.Split("listening on 127.0.0.1:")[1].Split('\n')[0].Trim();
        // The stand-in's own build output, which holds plugins/ (same configuration as this test).
        string host = Path.Combine(Path.GetDirectoryName(_game.WorldFile), Path.GetRelativePath(
            Path.Combine(Path.GetDirectoryName(_game.WorldFile), "..", "..", "tests", "TelleTo.Tests"), AppContext.BaseDirectory));
        var client = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
            $"\"{Path.Combine(host, "ValheimStandIn.dll")}\" --client 127.0.0.1:{port} --world \"{_game.WorldFile}\" --root \"{Path.Combine(_game.Root, "client")}\"")
        { RedirectStandardInput = true });
        try
        {
            Assert.True(_game.FramesUntil(znet, () => _game.Stored("recipes")?["atlas"] is JObject, 40), "recipes with the piece atlas");
            client.StandardInput.WriteLine("save");
            Assert.True(_game.FramesUntil(znet, () => (string)_game.Stored("character")?["character"]?["steamId"] == "76561198000000001", 30));
            JObject recipes = _game.Stored("recipes");
            Assert.True(File.Exists(Path.Combine(_game.Store, "blobs", (string)recipes["atlas"]["sha256"] + ".png")));
            Assert.All(recipes["pieces"], p => Assert.NotNull(p["icon"]));
        }
        finally { client.StandardInput.Close(); client.WaitForExit(10000); znet.OnDestroy(); }
    }
}
