// Stand-in for the game's network layer: ZNet with its peers, routed RPCs whose arguments really
// go through ZPackage bytes, ZNetView and ZDO. One loopback peer stands in for a second player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    const long LocalUid = 1;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => LocalUid;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>A second player joins; what its client receives is shown on this one.</summary>
    public ZNetPeer AddPeer()
    {
        var p = new ZNetPeer { m_uid = LocalUid + 1 + m_peers.Count, m_playerName = "Peer" + (m_peers.Count + 1) };
        m_peers.Add(p);
        return p;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>
    /// Handlers take at most one typed argument here; Valheim's ZRoutedRpc also registers handlers
    /// with several.
    /// </summary>
    public void Register(string name, Action<long> f) => m_functions[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, p) => f(s, (T)p.ReadObject(typeof(T)));

    /// <summary>
    /// Target 0 is everybody: this client gets it under its own id, and each peer's copy is
    /// delivered here under that peer's id.
    /// </summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        var pkg = new ZPackage();
        foreach (var a in args) pkg.WriteObject(a);
        byte[] bytes = pkg.GetArray();
        if (!m_functions.TryGetValue(method, out var f)) return;
        if (target == 0 || target == ZNet.GetUID()) f(ZNet.GetUID(), new ZPackage(bytes));
        if (ZNet.instance == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
            if (target == 0 || target == peer.m_uid) f(peer.m_uid, new ZPackage(bytes));
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZPackage p) { byte[] b = p.GetArray(); m_writer.Write(b.Length); m_writer.Write(b); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(ReadInt()));

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Unsupported RPC argument " + o?.GetType());
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Unsupported RPC argument " + t);
    }
}

public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void Set(string key, bool v) => m_values[key] = v;
    public void Set(string key, float v) => m_values[key] = v;
    public void Set(string key, int v) => m_values[key] = v;
    /// <summary>
    /// Only a value set through the bool overload reads back; a key set with an int gives def here,
    /// whereas Valheim stores bools as ints and reads 1 as true.
    /// </summary>
    public bool GetBool(string key, bool def = false) => m_values.TryGetValue(key, out var v) && v is bool b ? b : def;
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
