// Stand-in for the game's network session (ZNet, ZNetPeer, SyncedList): a server listening on
// 127.0.0.1 or a client connecting to it, in the game's order of events: on a new connection both
// sides run OnNewConnection(peer) (where RPCs are registered), the client then sends "PeerInfo", the
// server answers with its own (or with "Error" and a ConnectionStatus), RPC_PeerInfo runs on both and
// the peer is ready. A dropped or departing peer is removed from m_peers; a client that loses the
// server shows the error on the start menu (FejdStartup). The server loads and saves its world and
// keeps the admin list in <root>/adminlist.txt. Every second the server sends every player the players
// whose position is public ("PlayerList"), which the map shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>Ready once its PeerInfo has arrived (that gives it a uid).</summary>
    public bool IsReady()
    {
        return m_uid != 0L;
    }

    public void Dispose()
    {
        m_rpc.Dispose();
    }
}

/// <summary>A list of ids kept in a text file, one per line ("//" starts a comment), re-read when the file changes.</summary>
public partial class SyncedList
{
    private readonly string m_path;
    private List<string> m_list = new List<string>();
    private DateTime m_lastLoadDate;

    public SyncedList(string path, string defaultFileComment)
    {
        m_path = path;
        if (!File.Exists(m_path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, "// " + defaultFileComment + "\n");
        }
        Load();
    }

    public bool Contains(string s)
    {
        if (File.Exists(m_path) && File.GetLastWriteTimeUtc(m_path) != m_lastLoadDate)
            Load();
        return m_list.Contains(s);
    }

    private void Load()
    {
        m_list.Clear();
        if (!File.Exists(m_path))
            return;
        m_lastLoadDate = File.GetLastWriteTimeUtc(m_path);
        foreach (string line in File.ReadAllLines(m_path))
        {
            string id = line.Trim();
            if (id.Length > 0 && !id.StartsWith("//", StringComparison.Ordinal))
                m_list.Add(id);
        }
    }
}

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed
    }

    /// <summary>A player whose position is public, as the server lists them.</summary>
    public struct PublicPlayer
    {
        public long m_uid;
        public string m_name;
        public Vector3 m_position;
    }

    /// <summary>The game's own version, compared in the PeerInfo handshake.</summary>
    public const string c_gameVersion = "1.0.0";

    private const int c_worldVersion = 1;
    private const float c_refPosInterval = 2f;
    private const float c_playerListInterval = 1f;

    public static ZNet instance;

    // Host side: what the next ZNet is (set before its Awake).
    private static bool s_isServer;
    private static bool s_dedicated;
    private static string s_worldName = "";
    private static string s_serverHost = "127.0.0.1";
    private static int s_port;

    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static long m_uid;

    private bool m_isServer;
    private bool m_isDedicated;
    private World m_world;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private SyncedList m_adminList;
    private ZDOMan m_zdoMan;
    private TcpListener m_listener;
    private ZSocket m_connectingSocket;
    private Thread m_saveThread;
    private double m_netTime;
    private Vector3 m_referencePosition = Vector3.zero;
    private bool m_publicReferencePosition;
    private float m_refPosTimer;
    private List<PublicPlayer> m_publicPlayers = new List<PublicPlayer>();
    private float m_playerListTimer;
    private bool m_errorShown;

    /// <summary>Host side: the next ZNet hosts this world on 127.0.0.1:port (0 picks a free port), with or without a local player.</summary>
    public static void SetServer(string worldName, int port, bool dedicated)
    {
        s_isServer = true;
        s_dedicated = dedicated;
        s_worldName = worldName;
        s_port = port;
    }

    /// <summary>Host side: the next ZNet is a client of the server at host:port.</summary>
    public static void SetServerHost(string host, int port)
    {
        s_isServer = false;
        s_dedicated = false;
        s_serverHost = host;
        s_port = port;
    }

    public static World World
    {
        get { return instance != null ? instance.m_world : null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = s_isServer;
        m_isDedicated = s_dedicated;
        m_uid = Utils.GenerateUID();
        m_zdoMan = new ZDOMan(m_uid);
        m_connectionStatus = ConnectionStatus.None;
        m_adminList = new SyncedList(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt"), "Admin player ids (the names players join with), one per line");
        if (m_isServer)
        {
            m_world = World.GetCreateWorld(s_worldName, FileHelpers.FileSource.Local);
            LoadWorld();
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            Debug.Log("ZNet: server of world " + m_world.m_name + " listening on 127.0.0.1:" + GetHostPort() + (m_isDedicated ? " (dedicated)" : ""));
            return;
        }

        m_connectionStatus = ConnectionStatus.Connecting;
        try
        {
            m_connectingSocket = ZSocket.Connect(s_serverHost, s_port);
        }
        catch (SocketException e)
        {
            Debug.Log("ZNet: failed to connect to " + s_serverHost + ":" + s_port + ": " + e.Message);
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        Debug.Log("ZNet: destroyed");
        foreach (ZNetPeer peer in m_peers)
            peer.Dispose();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        m_saveThread?.Join();
        m_zdoMan.ShutDown();
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (m_connectingSocket != null)
        {
            // The connection is up: register the RPCs first, then introduce ourselves.
            ZNetPeer server = new ZNetPeer(m_connectingSocket, true);
            m_connectingSocket = null;
            m_peers.Add(server);
            OnNewConnection(server);
            SendPeerInfo(server.m_rpc);
        }

        while (m_listener != null && m_listener.Pending())
        {
            ZNetPeer peer = new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient(), ""), false);
            m_peers.Add(peer);
            Debug.Log("ZNet: new connection");
            OnNewConnection(peer);
        }

        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected())
                Disconnect(peer);
        }

        if (m_isServer)
        {
            m_playerListTimer += Time.deltaTime;
            if (m_playerListTimer >= c_playerListInterval)
            {
                m_playerListTimer = 0f;
                SendPlayerList();
            }
        }
        else
        {
            m_refPosTimer += Time.deltaTime;
            if (m_refPosTimer >= c_refPosInterval)
            {
                m_refPosTimer = 0f;
                GetServerRPC()?.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
            }

            if (m_connectionStatus >= ConnectionStatus.ErrorVersion && !m_errorShown)
            {
                // The game goes back to the start menu, which shows why.
                m_errorShown = true;
                if (FejdStartup.instance == null)
                    new GameObject("FejdStartup").AddComponent<FejdStartup>();
                FejdStartup.instance.ShowConnectError();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        }
    }

    /// <summary>Server: the players whose position is public (its own player too), sent to every joined peer:
    /// int count, then per player long uid, string name, Vector3 position.</summary>
    private void SendPlayerList()
    {
        m_publicPlayers.Clear();
        if (!m_isDedicated && m_publicReferencePosition && Game.instance != null)
            m_publicPlayers.Add(new PublicPlayer { m_uid = m_uid, m_name = Game.instance.GetPlayerProfile().GetName(), m_position = m_referencePosition });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && peer.m_publicRefPos)
                m_publicPlayers.Add(new PublicPlayer { m_uid = peer.m_uid, m_name = peer.m_playerName, m_position = peer.m_refPos });
        ZPackage pkg = new ZPackage();
        pkg.Write(m_publicPlayers.Count);
        foreach (PublicPlayer player in m_publicPlayers)
        {
            pkg.Write(player.m_uid);
            pkg.Write(player.m_name);
            pkg.Write(player.m_position);
        }
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                peer.m_rpc.Invoke("PlayerList", pkg);
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_publicPlayers.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_publicPlayers.Add(new PublicPlayer { m_uid = pkg.ReadLong(), m_name = pkg.ReadString(), m_position = pkg.ReadVector3() });
    }

    /// <summary>PeerInfo: string version, long uid, string player name, Vector3 reference position,
    /// bool public reference position; from the server also string world name, long world uid.</summary>
    private void SendPeerInfo(ZRpc rpc)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        ZPackage pkg = new ZPackage();
        pkg.Write(c_gameVersion);
        pkg.Write(m_uid);
        pkg.Write(profile != null ? profile.GetName() : "");
        pkg.Write(m_referencePosition);
        pkg.Write(m_publicReferencePosition);
        if (m_isServer)
        {
            pkg.Write(m_world.m_name);
            pkg.Write(m_world.m_uid);
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        string version = pkg.ReadString();
        long uid = pkg.ReadLong();
        string playerName = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        bool publicRefPos = pkg.ReadBool();
        if (m_isServer)
        {
            if (version != c_gameVersion)
            {
                Debug.Log("ZNet: peer " + playerName + " has version " + version + ", expected " + c_gameVersion);
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            // The platform id of a player here is the name it announces.
            (peer.m_socket as ZSocket)?.SetHostName(playerName);
        }
        else
        {
            string worldName = pkg.ReadString();
            long worldUid = pkg.ReadLong();
            m_world = new World(worldName, worldUid);
        }

        peer.m_uid = uid;
        peer.m_playerName = playerName;
        peer.m_refPos = refPos;
        peer.m_publicRefPos = publicRefPos;
        if (m_isServer)
        {
            SendPeerInfo(rpc);
            Debug.Log("ZNet: player " + playerName + " connected");
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            Debug.Log("ZNet: connected to world " + m_world.m_name);
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.Log("ZNet: got connection error " + m_connectionStatus);
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
            Disconnect(peer);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
            Disconnect(peer);
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 refPos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        peer.m_refPos = refPos;
        peer.m_publicRefPos = publicRefPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        Debug.Log("ZNet: " + (peer.m_server ? "server" : peer.IsReady() ? "player " + peer.m_playerName : "unjoined peer") + " disconnected");
        peer.Dispose();
        if (peer.m_server && (m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting))
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    /// <summary>Ends the session: the server saves its world; every peer is told and closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Debug.Log("ZNet: shutdown");
        if (m_isServer)
            Save(true);
        else if (m_connectionStatus < ConnectionStatus.ErrorVersion)
            m_connectionStatus = ConnectionStatus.None;
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_rpc.Invoke("Disconnect");
            peer.Dispose();
        }
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadWorld()
    {
        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (!File.Exists(path))
        {
            Debug.Log("ZNet: new world " + m_world.m_name);
            return;
        }
        ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
        pkg.ReadInt();
        m_netTime = pkg.ReadDouble();
        Debug.Log("ZNet: loaded world " + m_world.m_name + " (time " + m_netTime.ToString("0.0") + ")");
    }

    /// <summary>Saves the world on the server, on a worker thread as the game does; sync waits for it.</summary>
    public void Save(bool sync)
    {
        if (!m_isServer || m_world == null)
            return;
        m_saveThread?.Join();
        m_saveThread = new Thread(SaveWorldThread);
        m_saveThread.Start();
        if (sync)
            m_saveThread.Join();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorldThread()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(c_worldVersion);
        pkg.Write(m_netTime);
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.GetDBPath()));
        File.WriteAllBytes(m_world.GetDBPath(), pkg.GetArray());
        m_world.SaveWorldMetaData();
        Debug.Log("ZNet: world saved to " + m_world.GetDBPath());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsServer()
    {
        return m_isServer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public static long GetUID()
    {
        return m_uid;
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance != null && instance.IsServer())
            return ConnectionStatus.Connected;
        return m_connectionStatus;
    }

    /// <summary>The port the server listens on.</summary>
    public int GetHostPort()
    {
        return m_listener != null ? ((IPEndPoint)m_listener.LocalEndpoint).Port : 0;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    /// <summary>On a client, the server's peer once the handshake is done; null on the server.</summary>
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
            return null;
        return m_peers.FirstOrDefault(peer => peer.m_server && peer.IsReady());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRpc GetServerRPC()
    {
        return GetServerPeer()?.m_rpc;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        return m_peers.FirstOrDefault(peer => peer.m_rpc == rpc);
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPublicReferencePosition(bool pub)
    {
        m_publicReferencePosition = pub;
    }

    /// <summary>The other players whose position is public, as the server last listed them.</summary>
    public void GetOtherPublicPlayers(List<PublicPlayer> players)
    {
        players.AddRange(m_publicPlayers.Where(player => player.m_uid != m_uid));
    }

    public bool IsReferencePositionPublic()
    {
        return m_publicReferencePosition;
    }
}
