// Stand-in for the game: ZRoutedRpc, RPCs routed by peer uid (and optionally aimed at a
// ZDO). Handlers are kept by method name hash. A call to this process's own uid, or to everybody,
// is handled here; a call to another peer goes into that peer's outbox (a client sends everything
// not its own to the server). A message from a peer arrives through RPC_RoutedRPC as from the
// network; the server handles what is for it and forwards what is for other peers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    // hash -> method name, for every name registered or invoked in this process.
    private static readonly Dictionary<int, string> s_methodNames = new Dictionary<int, string>();

    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid)
    {
        m_id = uid;
    }

    // ---- payload ----

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        // msg id, sender, target (8 bytes each), target ZDOID (8 + 4), method hash (4), then the
        // parameter package: the hash sits at byte 36.
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    // ---- handlers ----

    public void Register(string name, Action<long> f)
    {
        Add(name, new RoutedMethod(f));
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        Add(name, new RoutedMethod<T>(f));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        Add(name, new RoutedMethod<T, U>(f));
    }

    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f)
    {
        Add(name, new RoutedMethod<T, U, V, W>(f));
    }

    // Host side: whether a handler of that name is registered here.
    public bool IsRegistered(string name)
    {
        return m_functions.ContainsKey(name.GetStableHashCode());
    }

    private void Add(string name, RoutedMethodBase m)
    {
        NoteMethodName(name);
        m_functions[name.GetStableHashCode()] = m;
    }

    internal static void NoteMethodName(string name)
    {
        if (name != null) s_methodNames[name.GetStableHashCode()] = name;
    }

    // The name behind a method hash, when this process has seen it; "#hash" otherwise.
    public static string GetMethodName(int hash)
    {
        string name;
        return s_methodNames.TryGetValue(hash, out name) ? name : "#" + hash;
    }

    // ---- sending ----

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        NoteMethodName(methodName);
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_id + m_rpcMsgID++;
        data.m_senderPeerID = m_id;
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        RpcParams.Serialize(data.m_parameters, parameters ?? new object[0]);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            if (targetPeerID == Everybody) RouteToPeers(data, 0L);
            HandleRoutedRPC(data);
            return;
        }
        RouteToPeers(data, 0L);
    }

    // ---- receiving ----

    // A routed RPC from a peer, as it arrives from the network (pkg holds RoutedRPCData).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        long from = rpc != null && rpc.m_peer != null ? rpc.m_peer.m_uid : 0L;
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            if (m_server && data.m_targetPeerID == Everybody) RouteToPeers(data, from);
            HandleRoutedRPC(data);
            return;
        }
        if (m_server) RouteToPeers(data, from);
    }

    // Sends to the peers that should get it: everybody but the one it came from, or the one it is for
    // (a client has only its server to send to).
    private void RouteToPeers(RoutedRPCData data, long cameFrom)
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            if (data.m_targetPeerID == Everybody)
            {
                if (peer.m_uid == cameFrom || peer.m_uid == data.m_senderPeerID) continue;
                peer.Send(data);
            }
            else if (m_server ? peer.m_uid == data.m_targetPeerID : peer.m_server)
            {
                peer.Send(data);
                return;
            }
        }
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        try
        {
            if (data.m_targetZDO.IsNone())
            {
                RoutedMethodBase m;
                if (!m_functions.TryGetValue(data.m_methodHash, out m)) return;
                data.m_parameters.SetPos(0);
                m.Invoke(data.m_senderPeerID, data.m_parameters);
                return;
            }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
            ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null) view.HandleRoutedRPC(data);
        }
        catch (Exception e)
        {
            Debug.LogError("Routed RPC " + GetMethodName(data.m_methodHash) + " from " + data.m_senderPeerID + " failed: " + e);
        }
    }

    // ---- handler shapes ----

    public abstract class RoutedMethodBase
    {
        public abstract void Invoke(long sender, ZPackage pkg);
    }

    public sealed class RoutedMethod : RoutedMethodBase
    {
        private readonly Action<long> m_action;
        public RoutedMethod(Action<long> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg) { m_action(sender); }
    }

    public sealed class RoutedMethod<T> : RoutedMethodBase
    {
        private readonly Action<long, T> m_action;
        public RoutedMethod(Action<long, T> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = RpcParams.Read<T>(pkg);
            m_action(sender, a);
        }
    }

    public sealed class RoutedMethod<T, U> : RoutedMethodBase
    {
        private readonly Action<long, T, U> m_action;
        public RoutedMethod(Action<long, T, U> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = RpcParams.Read<T>(pkg);
            U b = RpcParams.Read<U>(pkg);
            m_action(sender, a, b);
        }
    }

    public sealed class RoutedMethod<T, U, V> : RoutedMethodBase
    {
        private readonly Action<long, T, U, V> m_action;
        public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = RpcParams.Read<T>(pkg);
            U b = RpcParams.Read<U>(pkg);
            V c = RpcParams.Read<V>(pkg);
            m_action(sender, a, b, c);
        }
    }

    public sealed class RoutedMethod<T, U, V, W> : RoutedMethodBase
    {
        private readonly Action<long, T, U, V, W> m_action;
        public RoutedMethod(Action<long, T, U, V, W> action) { m_action = action; }
        public override void Invoke(long sender, ZPackage pkg)
        {
            T a = RpcParams.Read<T>(pkg);
            U b = RpcParams.Read<U>(pkg);
            V c = RpcParams.Read<V>(pkg);
            W d = RpcParams.Read<W>(pkg);
            m_action(sender, a, b, c, d);
        }
    }
}

// How RPC parameters travel: each one written in turn into the parameter package by its type. A
// HitData is written by its own Serialize, in line; a ZPackage as its bytes.
public static class RpcParams
{
    public static void Serialize(ZPackage pkg, object[] parameters)
    {
        foreach (object p in parameters) Write(pkg, p);
    }

    // A null parameter travels as an empty string (the one reference type callers leave null).
    public static void Write(ZPackage pkg, object p)
    {
        if (p == null) pkg.Write("");
        else if (p is int) pkg.Write((int)p);
        else if (p is long) pkg.Write((long)p);
        else if (p is float) pkg.Write((float)p);
        else if (p is bool) pkg.Write((bool)p);
        else if (p is string) pkg.Write((string)p);
        else if (p is ZPackage) pkg.Write((ZPackage)p);
        else if (p is Vector3) pkg.Write((Vector3)p);
        else if (p is Quaternion) pkg.Write((Quaternion)p);
        else if (p is ZDOID) pkg.Write((ZDOID)p);
        else if (p is HitData)
        {
            ZPackage into = pkg;
            ((HitData)p).Serialize(ref into);
        }
        else throw new ArgumentException("RPC parameter of an unsupported type: " + (p == null ? "null" : p.GetType().Name));
    }

    public static T Read<T>(ZPackage pkg)
    {
        return (T)Read(typeof(T), pkg);
    }

    public static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(HitData))
        {
            HitData hit = new HitData();
            ZPackage from = pkg;
            hit.Deserialize(ref from);
            return hit;
        }
        throw new ArgumentException("RPC parameter of an unsupported type: " + t.Name);
    }
}
