// Stand-in for the game: ZDOMan, the store of every networked object (ZDO) of the world.
// It keeps them by id, filed per sector (64 m, the same grid as zones) in a square array of lists
// centred on the world origin (sectors beyond it in a side dictionary), and keeps the portals in a
// list of their own. This process's session id stamps the ids of the objects it creates.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;

    // Sectors per side of m_objectsBySector; sector (x, y) sits at (y + m_halfWidth) * m_width + x + m_halfWidth.
    public readonly int m_width;
    public readonly int m_halfWidth;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO>[] m_objectsBySector;
    public readonly Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();
    // Every portal (an object whose prefab has a TeleportWorld, or that carries a portal link).
    public readonly List<ZDO> m_portalObjects = new List<ZDO>();

    private uint m_nextUid = 1;

    // Ids pushed to the peers at once with ForceSendZDO, oldest first (host-side record).
    public readonly List<ZDOID> m_forceSent = new List<ZDOID>();

    public ZDOMan(int width = 512)
    {
        m_width = width;
        m_halfWidth = width / 2;
        m_objectsBySector = new List<ZDO>[width * width];
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    // Host side: the id of this process's session (set when ZNet wakes).
    public static void SetSessionID(long id)
    {
        s_sessionID = id;
    }

    // The index of a sector in m_objectsBySector, or -1 when it lies outside the array.
    public int SectorToIndex(Vector2i s)
    {
        int x = s.x + m_halfWidth;
        int y = s.y + m_halfWidth;
        if (x < 0 || y < 0 || x >= m_width || y >= m_width) return -1;
        return y * m_width + x;
    }

    public int NrOfObjects()
    {
        return m_objectsByID.Count;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    // A new object of this prefab at this position, owned by this session.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    // A new object with a given id (host side: objects other sessions made).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo;
        File(zdo);
        zdo.SetPrefab(prefabHash);
        OnPrefabChanged(zdo);
        return zdo;
    }

    // Removes the object from the world; a loaded instance of it goes with it.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        zdo.Invalidate();
        m_objectsByID.Remove(zdo.m_uid);
        Unfile(zdo);
        m_portalObjects.Remove(zdo);
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // Pushes the object's current state to the peers now (recorded in m_forceSent).
    public void ForceSendZDO(ZDOID id)
    {
        if (GetZDO(id) != null) m_forceSent.Add(id);
    }

    // ---- sector filing ----

    internal void OnPositionChanged(ZDO zdo)
    {
        if (!zdo.m_filed) return;
        Vector2i s = zdo.GetSector();
        if (s == zdo.m_sector) return;
        Unfile(zdo);
        File(zdo);
    }

    internal void OnPrefabChanged(ZDO zdo)
    {
        if (!zdo.IsValid() || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        bool portal = !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() || IsPortalPrefab(zdo.GetPrefab());
        bool listed = m_portalObjects.Contains(zdo);
        if (portal && !listed) m_portalObjects.Add(zdo);
        else if (!portal && listed) m_portalObjects.Remove(zdo);
    }

    private static bool IsPortalPrefab(int prefab)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return go != null && go.GetComponent<TeleportWorld>() != null;
    }

    private void File(ZDO zdo)
    {
        Vector2i s = zdo.GetSector();
        zdo.m_sector = s;
        zdo.m_filed = true;
        int index = SectorToIndex(s);
        List<ZDO> list;
        if (index >= 0)
        {
            list = m_objectsBySector[index];
            if (list == null) m_objectsBySector[index] = list = new List<ZDO>();
        }
        else if (!m_objectsByOutsideSector.TryGetValue(s, out list))
        {
            m_objectsByOutsideSector[s] = list = new List<ZDO>();
        }
        list.Add(zdo);
    }

    private void Unfile(ZDO zdo)
    {
        if (!zdo.m_filed) return;
        zdo.m_filed = false;
        int index = SectorToIndex(zdo.m_sector);
        List<ZDO> list;
        if (index >= 0) list = m_objectsBySector[index];
        else m_objectsByOutsideSector.TryGetValue(zdo.m_sector, out list);
        if (list != null) list.Remove(zdo);
    }
}
