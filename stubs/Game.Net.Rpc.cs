// Stand-in for the game's sockets and remote procedure calls (ISocket, ZSocket, ZRpc): a TCP socket on
// 127.0.0.1 whose background reader thread queues whole framed packages (int length + bytes), and an
// rpc that sends a call as the method name's hash plus its serialised arguments and, in Update on the
// caller's (main) thread, dispatches every queued package to the handler registered under that hash.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next whole package received, or null when none is waiting.</summary>
    ZPackage Recv();
    /// <summary>The platform id of the other end: on the server, the name the player announced.</summary>
    string GetHostName();
    void Close();
}

public partial class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_connected = true;
    private volatile string m_hostName;

    public ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName ?? "";
        Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" };
        reader.Start();
    }

    /// <summary>Connects to a listening server (the game connects to 127.0.0.1 here).</summary>
    public static ZSocket Connect(string host, int port)
    {
        TcpClient client = new TcpClient();
        client.Connect(host, port);
        return new ZSocket(client, host);
    }

    private void ReadLoop()
    {
        try
        {
            byte[] header = new byte[4];
            while (m_connected)
            {
                if (!ReadFully(header))
                    break;
                int size = BitConverter.ToInt32(header, 0);
                byte[] data = new byte[size];
                if (!ReadFully(data))
                    break;
                m_received.Enqueue(data);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
        m_connected = false;
    }

    private bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0)
                return false;
            read += n;
        }
        return true;
    }

    public bool IsConnected()
    {
        return m_connected;
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected)
            return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[data.Length + 4];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        try
        {
            lock (m_sendLock)
                m_stream.Write(frame, 0, frame.Length);
        }
        catch (IOException) { m_connected = false; }
        catch (ObjectDisposedException) { m_connected = false; }
    }

    public ZPackage Recv()
    {
        return m_received.TryDequeue(out byte[] data) ? new ZPackage(data) : null;
    }

    public string GetHostName()
    {
        return m_hostName;
    }

    internal void SetHostName(string hostName)
    {
        m_hostName = hostName ?? "";
    }

    public void Close()
    {
        m_connected = false;
        try
        {
            m_client.Client.Shutdown(SocketShutdown.Both);
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        m_client.Close();
    }
}

public partial class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public bool IsConnected()
    {
        return m_socket != null && m_socket.IsConnected();
    }

    public void Dispose()
    {
        m_socket?.Close();
    }

    public void Register(string name, Action<ZRpc> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Deserialize(typeof(T), pkg));
    }

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (rpc, pkg) =>
        {
            T a = (T)Deserialize(typeof(T), pkg);
            U b = (U)Deserialize(typeof(U), pkg);
            f(rpc, a, b);
        };
    }

    /// <summary>Sends the call; a closed connection drops it, as the game does.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
            return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters)
            Serialize(parameter, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Dispatches every package received so far to its handler; unknown methods are ignored.</summary>
    public void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (m_functions.TryGetValue(hash, out Action<ZRpc, ZPackage> f))
                f(this, pkg);
        }
    }

    private static void Serialize(object value, ZPackage pkg)
    {
        switch (value)
        {
            case int v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            default: throw new ArgumentException("ZRpc cannot send a parameter of type " + (value == null ? "null" : value.GetType().Name));
        }
    }

    private static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        throw new ArgumentException("ZRpc cannot receive a parameter of type " + type.Name);
    }
}
