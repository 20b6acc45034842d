// Stand-in for the game: ZoneSystem, the world's 64 m zones, its placed locations (ruins,
// crypts, ...) and the global keys. A location is a prefab asset whose children carry ZNetViews;
// placing it leaves a location proxy ZDO ("location" = the location's name hash, "seed") and a copy
// of each child at its spot. The ground is flat at m_groundHeight.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public enum SpawnMode
    {
        Full,
        Ghost
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    private static readonly int KeyLocation = "location".GetStableHashCode();
    private static readonly int KeySeed = "seed".GetStableHashCode();

    // Zones loaded around a player, each way.
    public int m_activeArea = 2;
    public float m_groundHeight;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
        if (m_locationProxyPrefab == null)
        {
            m_locationProxyPrefab = new GameObject("LocationProxy");
            m_locationProxyPrefab.transform.SetParent(ZNetScene.PrefabRoot.transform);
        }
        if (ZRoutedRpc.instance != null) RegisterRpcs(ZRoutedRpc.instance);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void RegisterRpcs(ZRoutedRpc rpc)
    {
        rpc.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
    }

    // ---- zones ----

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    // The centre of a zone.
    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    public float GetGroundHeight(Vector3 p)
    {
        return m_groundHeight;
    }

    // ---- global keys ----

    public bool GetGlobalKey(string name)
    {
        return name != null && m_globalKeys.Contains(name);
    }

    // Asks the server to set a key (handled at once on the server itself).
    public void SetGlobalKey(string name)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
        else RPC_SetGlobalKey(ZDOMan.GetSessionID(), name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        m_globalKeys.Add(name);
    }

    // ---- locations ----

    // Host side: places a location at a point - records its instance in the zone of pos and spawns it.
    public LocationInstance PlaceLocation(ZoneLocation location, Vector3 pos, Quaternion rot, int seed)
    {
        if (!m_locations.Contains(location)) m_locations.Add(location);
        LocationInstance li = new LocationInstance { m_location = location, m_position = pos, m_placed = true };
        m_locationInstances[GetZone(pos)] = li;
        SpawnLocation(location, seed, pos, rot, SpawnMode.Full, null, false);
        return li;
    }

    // Spawns a location at pos: its proxy ZDO (unless skipProxy) and a copy of each networked child
    // of its prefab at the child's spot. In Ghost mode the copies made are handed back in
    // spawnedGhostObjects (their ZDOs stay in the world when the objects are destroyed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects, bool skipProxy)
    {
        if (location == null || location.m_prefab == null) return false;
        location.m_prefab.Load();
        try
        {
            GameObject root = location.m_prefab.Asset;
            if (root == null) return false;
            if (!skipProxy && ZDOMan.instance != null)
            {
                string proxyName = m_locationProxyPrefab != null ? m_locationProxyPrefab.name : "LocationProxy";
                ZDO proxy = ZDOMan.instance.CreateNewZDO(pos, proxyName.GetStableHashCode());
                proxy.Persistent = true;
                proxy.SetRotation(rot);
                proxy.Set(KeyLocation, (location.m_prefabName ?? "").GetStableHashCode());
                proxy.Set(KeySeed, seed);
            }
            Transform rt = root.transform;
            Quaternion inv = Quaternion.Inverse(rt.rotation);
            foreach (ZNetView nv in root.GetComponentsInChildren<ZNetView>(true))
            {
                if (nv == null || nv.gameObject == root || UnderOtherView(nv.transform, rt)) continue;
                Vector3 at = pos + rot * (inv * (nv.transform.position - rt.position));
                Quaternion r = rot * (inv * nv.transform.rotation);
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(nv.gameObject)) : null;
                GameObject made = UnityEngine.Object.Instantiate(prefab != null ? prefab : nv.gameObject, at, r);
                if (mode == SpawnMode.Ghost && spawnedGhostObjects != null) spawnedGhostObjects.Add(made);
            }
            return true;
        }
        finally
        {
            location.m_prefab.Release();
        }
    }

    // A networked object nested in another networked child is copied along with that child.
    private static bool UnderOtherView(Transform t, Transform root)
    {
        for (Transform p = t.parent; p != null && p != root; p = p.parent)
            if (p.GetComponent<ZNetView>() != null) return true;
        return false;
    }
}
