// Stand-in for the game: ZNetScene, the registry of networked prefabs (by name hash) and of
// the loaded instances of ZDOs. Prefabs live under an inactive holder object, so they never wake
// and never hold a ZDO; Instantiate makes live copies of them.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private static GameObject s_prefabRoot;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs) if (go != null) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The inactive object prefabs and asset objects hang under (host side).
    public static GameObject PrefabRoot
    {
        get
        {
            if (s_prefabRoot == null)
            {
                s_prefabRoot = new GameObject("_Prefabs");
                s_prefabRoot.SetActive(false);
            }
            return s_prefabRoot;
        }
    }

    // Host side: a new, empty prefab object of this name under the prefab holder, registered. Its
    // components do not wake until it is instantiated.
    public GameObject CreatePrefab(string name)
    {
        GameObject go = new GameObject(name);
        AddPrefab(go);
        return go;
    }

    // Host side: registers a prefab (moved under the prefab holder; a ZDO it was given is dropped).
    public void AddPrefab(GameObject go)
    {
        MakeAsset(go);
        if (!m_prefabs.Contains(go)) m_prefabs.Add(go);
        m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    // Turns an object into an asset: under the inactive holder, without ZDOs.
    public static void MakeAsset(GameObject go)
    {
        if (go == null) return;
        if (go.transform.parent == null || go.activeInHierarchy) go.transform.SetParent(PrefabRoot.transform);
        foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>(true)) v.DetachZDO(true);
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject go;
        return m_namedPrefabs.TryGetValue(hash, out go) ? go : null;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab((name ?? "").GetStableHashCode());
    }

    // The loaded object of this ZDO, or null when none is loaded here.
    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        ZNetView view;
        if (!m_instances.TryGetValue(zdo, out view)) return null;
        if (view == null)
        {
            m_instances.Remove(zdo);
            return null;
        }
        return view;
    }

    // Whether a point lies in the area loaded around a reference position (the zones within
    // ZoneSystem's active area of the reference's zone).
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        Vector2s a = ZoneSystem.GetZone(point);
        Vector2s b = ZoneSystem.GetZone(refPoint);
        return System.Math.Abs(a.x - b.x) <= area && System.Math.Abs(a.y - b.y) <= area;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        ZNetView cur;
        if (m_instances.TryGetValue(zdo, out cur) && ReferenceEquals(cur, view)) m_instances.Remove(zdo);
    }

    // A destroyed ZDO takes its loaded object with it.
    internal void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view;
        if (!m_instances.TryGetValue(zdo, out view)) return;
        m_instances.Remove(zdo);
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
    }
}
