// Stand-in for Valheim's networking: ZNet, ZRoutedRpc, ZPackage, ZNetView and ZDO.
// One process plays a listen server: the server and the local client are the same peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet
{
    public struct PlayerInfo
    {
        public string m_name;
    }

    public static ZNet instance;

    // Host: the names of the server's admins.
    public List<string> m_adminList = new List<string>();

    /// <summary>
    /// Always true in this stub; Valheim's ZNet answers false on a client.
    /// </summary>
    public bool IsServer() => true;

    // Host: the connected client of that peer id; no client joins this one-process server, so there is none.
    public ZNetPeer GetPeer(long uid) => null;

    public List<PlayerInfo> GetPlayerList() =>
        Player.GetAllPlayers().Select(p => new PlayerInfo { m_name = p.GetPlayerName() }).ToList();
}

// Host: a client connected to the server, its player's name and its socket.
public class ZNetPeer
{
    public string m_playerName;
    public ISocket m_socket;
}

public interface ISocket
{
    // The id the admin list names the client by.
    string GetHostName();
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private const long PeerID = 1L;

    private readonly Dictionary<string, Action<long, object>> m_handlers = new Dictionary<string, Action<long, object>>();

    public long GetServerPeerID() => PeerID;

    public void Register<T>(string name, Action<long, T> f)
    {
        m_handlers[name] = (sender, arg) => f(sender, (T)arg);
    }

    // Delivered at once to the handler registered here; each delivery reads its own copy of a package.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // The target peer id is ignored and only the first parameter is passed on, unlike Valheim,
        // which routes the call to the target peer.
        if (!m_handlers.TryGetValue(methodName, out Action<long, object> handler))
            return;

        object arg = parameters[0] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[0];
        handler(PeerID, arg);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(string data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZNetView
{
    private readonly ZDO m_zdo = new ZDO();
    private readonly Dictionary<string, Action<long>> m_functions = new Dictionary<string, Action<long>>();

    public bool IsValid() => m_zdo != null;

    /// <summary>
    /// Always true in this stub; in Valheim only the peer that owns the ZDO gets true.
    /// </summary>
    public bool IsOwner() => true;

    public ZDO GetZDO() => m_zdo;

    // Host: a handler the view runs when the RPC of that name is invoked on it.
    public void Register(string name, Action<long> f)
    {
        m_functions[name] = f;
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<long> f))
            f(ZRoutedRpc.instance?.GetServerPeerID() ?? 0L);
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;

    public bool GetBool(string name, bool defaultValue = false) =>
        m_values.TryGetValue(name, out object value) && value is bool b ? b : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) =>
        m_values.TryGetValue(name, out object value) && value is float f ? f : defaultValue;
}

