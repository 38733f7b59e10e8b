// Stand-in for the Valheim network and world-object types TelleTo calls: ZPackage, ZDO, ZDOMan,
// ZNet, ZNetPeer and ZRoutedRpc. Server and clients are separate processes joined by TCP on
// 127.0.0.1; routed RPC packages travel as length-prefixed frames and are handled on the frame
// loop. Not the game's network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(byte v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public byte[] GetArray() => _stream.ToArray();
    public int GetPos() => (int)_stream.Position;
    public int Size() => (int)_stream.Length;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    internal readonly Dictionary<int, long> Longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> ByteArrays = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID id, int prefab, Vector3 position, long owner) { m_uid = id; m_prefab = prefab; m_position = position; m_owner = owner; }

    public uint DataRevision { get; private set; }
    /// <summary>
    /// Always true here, whereas in the game a ZDO's persistence comes from the object it was
    /// created for.
    /// </summary>
    public bool Persistent => true;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public long GetLong(int hash, long defaultValue = 0) => Longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ByteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public void Set(int hash, long v) { Longs[hash] = v; DataRevision++; }
    public void Set(int hash, string v) { Strings[hash] = v; DataRevision++; }
    public void Set(int hash, byte[] v) { ByteArrays[hash] = v; DataRevision++; }
}

public static class ZDOExtraData
{
    /// <summary>Every value map of a ZDO: floats, vec3s, quaternions, ints, longs, strings, byte arrays, connections.</summary>
    public static void GetData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vec3s,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out List<KeyValuePair<int, ZDOID>> connections)
    {
        ZDO z = ZDOMan.instance?.GetZDO(id);
        // Floats, vectors, quaternions, ints and connections always come back empty, because this
        // ZDO keeps only longs, strings and byte arrays; the game's ZDO stores those other kinds
        // too.
        floats = new List<KeyValuePair<int, float>>(); vec3s = new List<KeyValuePair<int, Vector3>>();
        quats = new List<KeyValuePair<int, Quaternion>>(); ints = new List<KeyValuePair<int, int>>();
        connections = new List<KeyValuePair<int, ZDOID>>();
        longs = z?.Longs.ToList() ?? new List<KeyValuePair<int, long>>();
        strings = z?.Strings.ToList() ?? new List<KeyValuePair<int, string>>();
        byteArrays = z?.ByteArrays.ToList() ?? new List<KeyValuePair<int, byte[]>>();
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private const int Slice = 400;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    /// <summary>Adds the next slice of ZDOs of that prefab from index on; true once the last slice is given.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = m_objectsByID.Values.Where(z => z.GetPrefab() == hash).OrderBy(z => z.m_uid.ID).ToList();
        zdos.AddRange(all.Skip(index).Take(Slice));
        index += Slice;
        return index >= all.Count;
    }
}

public interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
    void Flush();
}

/// <summary>One TCP connection: length-prefixed frames, read on a background thread.</summary>
public sealed class ZSocket : ISocket
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    internal string HostName;
    internal readonly BlockingCollection<byte[]> Received = new BlockingCollection<byte[]>();
    internal volatile bool Closed;

    public ZSocket(TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(_stream);
            while (true) Received.Add(reader.ReadBytes(reader.ReadInt32()));
        }
        catch (Exception) { Closed = true; }
    }

    /// <summary>Like the game's: to a connection that has closed nothing is delivered and nothing is thrown.</summary>
    public void Send(byte[] frame)
    {
        lock (_stream)
        {
            if (Closed) return;
            try
            {
                _stream.Write(BitConverter.GetBytes(frame.Length));
                _stream.Write(frame);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { Closed = true; }
        }
    }

    public string GetHostName() => HostName;
    /// <summary>
    /// Always 0 here, since frames are written straight to the stream; the game's sockets report
    /// the bytes still waiting to be sent.
    /// </summary>
    public int GetSendQueueSize() => 0;
    public void Flush() => _stream.Flush();
    public void Close() { Closed = true; _tcp.Close(); }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public ZDOID m_characterID;
    public string m_playerName;
    public bool IsReady() => m_socket != null;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly ZNet _net;

    public ZRoutedRpc(ZNet net) { _net = net; }

    /// <summary>
    /// The handler gets the raw package cast to T, so any T other than ZPackage receives null; the
    /// game's Register reads a T out of the package instead.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) where T : class
        => _handlers[name] = (sender, pkg) => handler(sender, pkg as T);

    /// <summary>Routes to the peer with that uid; a call to one's own session id is handled here.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only the first parameter is used, and it must be a ZPackage; the game serializes every
        // parameter into the call.
        var pkg = (ZPackage)parameters[0];
        long self = ZDOMan.GetSessionID();
        if (targetPeerID == self) { _net.Inbox.Enqueue(Frame(self, methodName, pkg)); return; }
        // A client always sends to the server, and the server handles each frame itself without
        // passing it on. A client-to-client call or a broadcast to everybody, which the game
        // routes through the server, is never delivered here.
        ZNetPeer peer = _net.IsServer() ? _net.GetPeers().FirstOrDefault(p => p.m_uid == targetPeerID) : _net.GetServerPeer();
        (peer?.m_socket as ZSocket)?.Send(Frame(self, methodName, pkg));
    }

    private static byte[] Frame(long sender, string method, ZPackage pkg)
    {
        var f = new ZPackage();
        f.Write(sender);
        f.Write(method);
        f.Write(pkg.GetArray());
        return f.GetArray();
    }

    internal void Handle(byte[] frame)
    {
        var f = new ZPackage(frame);
        long sender = f.ReadLong();
        string method = f.ReadString();
        byte[] body = f.ReadByteArray();
        if (_handlers.TryGetValue(method, out var h)) h(sender, new ZPackage(body));
    }
}

/// <summary>
/// The network object. A server listens on 127.0.0.1; a client connects, introduces its session
/// id, steam id, player id and name, and learns the server's session id. The server lists each
/// client as a peer whose socket host name is its steam id and whose character is a ZDO holding
/// its player id.
/// </summary>
public sealed class ZNet
{
    public static ZNet instance;
    internal readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<ZNetPeer> _joining = new ConcurrentQueue<ZNetPeer>();
    private ZNetPeer m_serverPeer;
    private TcpListener _listener;
    internal bool Server, Dedicated;
    internal string WorldName;
    internal long WorldUid;
    internal List<string> Admins = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)));
        ZRoutedRpc.instance = new ZRoutedRpc(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        _listener?.Stop();
        foreach (var p in m_peers) (p.m_socket as ZSocket)?.Close();
        (m_serverPeer?.m_socket as ZSocket)?.Close();
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => Server;
    public bool IsDedicated() => Dedicated;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public List<ZNetPeer> GetPeers() => Server ? m_peers.ToList() : (m_serverPeer != null ? new List<ZNetPeer> { m_serverPeer } : new List<ZNetPeer>());
    public bool IsAdmin(string hostName) => Admins.Contains(hostName);
    public long GetWorldUID() => WorldUid;
    public string GetWorldName() => WorldName;

    public int Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var socket = new ZSocket(_listener.AcceptTcpClient());
                    var intro = new ZPackage(socket.Received.Take());
                    var peer = new ZNetPeer { m_uid = intro.ReadLong(), m_socket = socket };
                    socket.HostName = intro.ReadString();
                    long playerId = intro.ReadLong();
                    peer.m_playerName = intro.ReadString();
                    var reply = new ZPackage();
                    reply.Write(ZDOMan.GetSessionID());
                    socket.Send(reply.GetArray());
                    peer.m_characterID = new ZDOID(playerId, 0); // replaced on the frame loop
                    _joining.Enqueue(peer);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Connect(string host, int port, string steamId, long playerId, string playerName)
    {
        var socket = new ZSocket(new TcpClient(host, port)) { HostName = host };
        var intro = new ZPackage();
        intro.Write(ZDOMan.GetSessionID());
        intro.Write(steamId);
        intro.Write(playerId);
        intro.Write(playerName);
        socket.Send(intro.GetArray());
        m_serverPeer = new ZNetPeer { m_uid = new ZPackage(socket.Received.Take()).ReadLong(), m_socket = socket };
    }

    /// <summary>One frame: admit joined peers, drop closed ones, handle what arrived.</summary>
    public void Update()
    {
        while (_joining.TryDequeue(out ZNetPeer peer))
        {
            // The host creates and owns each joining player's character ZDO, whereas in the game
            // the client creates its own player object and owns its ZDO.
            ZDO character = ZDOMan.instance.CreateNewZDO(default, "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, peer.m_characterID.UserID);
            peer.m_characterID = character.m_uid;
            m_peers.Add(peer);
            Console.WriteLine($"[host] {peer.m_playerName} joined (peer {peer.m_uid}, steam {peer.m_socket.GetHostName()})");
        }
        foreach (ZNetPeer p in m_peers.ToList())
        {
            var socket = (ZSocket)p.m_socket;
            while (socket.Received.TryTake(out byte[] frame)) ZRoutedRpc.instance.Handle(frame);
            if (socket.Closed && socket.Received.Count == 0)
            {
                m_peers.Remove(p);
                ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(p.m_characterID));
                Console.WriteLine($"[host] {p.m_playerName} left");
            }
        }
        if (m_serverPeer?.m_socket is ZSocket server)
            while (server.Received.TryTake(out byte[] frame)) ZRoutedRpc.instance.Handle(frame);
        while (Inbox.TryDequeue(out byte[] local)) ZRoutedRpc.instance.Handle(local);
    }
}
