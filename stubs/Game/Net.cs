// Stand-in for the game's networking, in one process: the network time, shared objects (ZDO)
// with an owner, rpcs on a networked object and routed rpcs, delivered at once with the
// sender's id, and the scene's table of networked prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every machine and run (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>This peer's session id.</summary>
    public long m_uid = 1;
    public bool m_dedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => instance != null ? instance.m_uid : 0L;
    public bool IsDedicated() => m_dedicated;
    public double GetTimeSeconds() => Time.time;
}

public class ZDO
{
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public long m_owner;

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;

    T Get<T>(string name, T fallback) => m_values.TryGetValue(name, out object v) && v is T t ? t : fallback;
    public float GetFloat(string name, float fallback = 0f) => Get(name, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name, fallback);
    public long GetLong(string name, long fallback = 0L) => Get(name, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name, fallback);
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    long m_read;

    void Put(Action<BinaryWriter> write)
    {
        m_stream.Position = m_stream.Length;
        write(new BinaryWriter(m_stream));
    }

    T Take<T>(Func<BinaryReader, T> read)
    {
        m_stream.Position = m_read;
        T value = read(new BinaryReader(m_stream));
        m_read = m_stream.Position;
        return value;
    }

    public void Write(float value) => Put(w => w.Write(value));
    public void Write(int value) => Put(w => w.Write(value));
    public void Write(double value) => Put(w => w.Write(value));
    public void Write(bool value) => Put(w => w.Write(value));
    public float ReadSingle() => Take(r => r.ReadSingle());
    public int ReadInt() => Take(r => r.ReadInt32());
    public double ReadDouble() => Take(r => r.ReadDouble());
    public bool ReadBool() => Take(r => r.ReadBoolean());
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;

    [NonSerialized] ZDO m_zdo;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // A new object is owned by the peer that made it.
    private void Awake() => m_zdo = new ZDO { m_owner = ZNet.GetUID() };

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>To the owner: in this one process that is this copy of the object.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>To a peer or to everybody: every peer here is this process.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.Deliver(m_functions, method, parameters);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => Deliver(m_functions, methodName, parameters);

    // Calls the registered function with this peer's id as the sender; an unknown name is dropped.
    internal static void Deliver(Dictionary<int, Delegate> functions, string method, object[] parameters)
    {
        if (!functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.GetUID();
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition, m_syncRotation, m_syncBodyVelocity;
}
