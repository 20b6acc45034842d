// Stand-in for the game: ZNetView, the component that ties a GameObject to its ZDO. On
// Awake an object gets a new ZDO (prefab hash of its name, its position and rotation, owned by this
// session) and is registered as that ZDO's instance in ZNetScene; a copy made by Instantiate drops
// the original's ZDO first so that it gets its own. Routed RPCs aimed at the ZDO reach the handlers
// registered here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type = ZDO.ObjectType.Default;

    private ZDO m_zdo;
    private Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();

    private void Awake()
    {
        if (m_zdo != null || ZDOMan.instance == null) return;
        Transform t = transform;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(t.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        zdo.Persistent = m_persistent;
        zdo.Distant = m_distant;
        zdo.Type = m_type;
        zdo.SetRotation(t.rotation);
        SetZDO(zdo);
    }

    // The copy was made member by member: it starts without the original's ZDO and handlers.
    protected internal override void OnInstantiated(Component original)
    {
        m_zdo = null;
        m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    // Binds this view to an existing ZDO (host side: an object loaded for a ZDO that already exists).
    public void SetZDO(ZDO zdo)
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = zdo;
        if (zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    // A prefab or asset object stands in no world: it holds no ZDO.
    internal void DetachZDO(bool destroyZdo)
    {
        ZDO zdo = m_zdo;
        if (zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(zdo, this);
        m_zdo = null;
        if (destroyZdo && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Removes the object and its ZDO from the world.
    public void Destroy()
    {
        ZDO zdo = m_zdo;
        if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }

    // ---- routed RPCs on this object ----

    public void Register<T>(string name, Action<long, T> f)
    {
        Add(name, new ZRoutedRpc.RoutedMethod<T>(f));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        Add(name, new ZRoutedRpc.RoutedMethod<T, U>(f));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        Add(name, new ZRoutedRpc.RoutedMethod<T, U, V>(f));
    }

    private void Add(string name, ZRoutedRpc.RoutedMethodBase m)
    {
        ZRoutedRpc.NoteMethodName(name);
        m_functions[name.GetStableHashCode()] = m;
    }

    internal bool HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        ZRoutedRpc.RoutedMethodBase m;
        if (!m_functions.TryGetValue(data.m_methodHash, out m)) return false;
        data.m_parameters.SetPos(0);
        m.Invoke(data.m_senderPeerID, data.m_parameters);
        return true;
    }
}
