// Stand-in for the game: ZDO, the networked data of one world object - prefab, position,
// rotation, owner and keyed values (floats, vectors, rotations, ints, longs, strings, byte arrays).
// A key given as a string goes through GetStableHashCode; bools are kept as ints (1 / 0).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default = 0,
        Prioritized = 1,
        Solid = 2,
        Terrain = 3
    }

    public ZDOID m_uid = ZDOID.None;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_valid = true;

    private Dictionary<int, float> m_floats;
    private Dictionary<int, Vector3> m_vec3;
    private Dictionary<int, Quaternion> m_quats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, byte[]> m_byteArrays;
    private Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections;

    // The sector this ZDO is filed under in ZDOMan (kept by ZDOMan).
    internal Vector2i m_sector;
    internal bool m_filed;

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    // ---- identity, place, owner ----

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        if (ZDOMan.instance != null) ZDOMan.instance.OnPrefabChanged(this);
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        if (ZDOMan.instance != null) ZDOMan.instance.OnPositionChanged(this);
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    // The sector (64 m zone) this object stands in.
    public Vector2i GetSector()
    {
        Vector2s z = ZoneSystem.GetZone(m_position);
        return new Vector2i(z.x, z.y);
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        // This only stores the id. The game's SetOwner also raises the owner revision so that the
        // new owner reaches other peers.
        m_owner = uid;
    }

    // Owned by this process (its session id).
    public bool IsOwner()
    {
        return m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    }

    // ---- connections (a portal's link) ----

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOID id;
        if (m_connections != null && m_connections.TryGetValue(type, out id)) return id;
        return ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (m_connections == null) m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
        if (ZDOMan.instance != null) ZDOMan.instance.OnPrefabChanged(this);
    }

    // ---- keyed values: read ----

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        float v;
        return m_floats != null && m_floats.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        Vector3 v;
        return m_vec3 != null && m_vec3.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        int v;
        return m_ints != null && m_ints.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        int v;
        return m_ints != null && m_ints.TryGetValue(hash, out v) ? v != 0 : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        long v;
        return m_longs != null && m_longs.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        string v;
        return m_strings != null && m_strings.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        byte[] v;
        return m_byteArrays != null && m_byteArrays.TryGetValue(hash, out v) ? v : defaultValue;
    }

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
    {
        return GetByteArray(name.GetStableHashCode(), defaultValue);
    }

    // ---- keyed values: write ----

    private static void Put<T>(ref Dictionary<int, T> map, int hash, T value)
    {
        // This only stores the value. The game's ZDO setters also raise the data revision, which
        // is how a change is sent to other peers, so nothing here marks the object as changed.
        if (map == null) map = new Dictionary<int, T>();
        map[hash] = value;
    }

    public void Set(int hash, float value)
    {
        Put(ref m_floats, hash, value);
    }

    public void Set(int hash, Vector3 value)
    {
        Put(ref m_vec3, hash, value);
    }

    public void Set(int hash, Quaternion value)
    {
        Put(ref m_quats, hash, value);
    }

    public void Set(int hash, int value)
    {
        Put(ref m_ints, hash, value);
    }

    // okForNotOwner: the write is allowed on an object this process does not own (no owner rule
    // is enforced here; the value is written either way).
    public void Set(int hash, int value, bool okForNotOwner)
    {
        Set(hash, value);
    }

    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    public void Set(int hash, long value)
    {
        Put(ref m_longs, hash, value);
    }

    public void Set(int hash, string value)
    {
        Put(ref m_strings, hash, value ?? "");
    }

    public void Set(int hash, byte[] value)
    {
        if (m_byteArrays == null) m_byteArrays = new Dictionary<int, byte[]>();
        m_byteArrays[hash] = value;
    }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }

    public bool RemoveString(int hash)
    {
        if (m_strings == null || !m_strings.Remove(hash)) return false;
        return true;
    }

    // ---- save ----

    // Writes the object as a save does (format 40 and later): ushort flags, position, prefab,
    // rotation when it is not the identity, then each non-empty data section as a count and
    // (key, value) pairs. Flags: 2 floats, 4 vectors, 8 rotations, 16 ints, 32 longs, 64 strings,
    // 128 byte arrays, 512 distant, bits 10-11 the object type, 4096 rotation present.
    public void Save(ZPackage pkg)
    {
        // Links set through SetConnection are never written here. The game's save stores a portal
        // link along with the object.
        int flags = 0;
        if (m_floats != null && m_floats.Count > 0) flags |= 2;
        if (m_vec3 != null && m_vec3.Count > 0) flags |= 4;
        if (m_quats != null && m_quats.Count > 0) flags |= 8;
        if (m_ints != null && m_ints.Count > 0) flags |= 16;
        if (m_longs != null && m_longs.Count > 0) flags |= 32;
        if (m_strings != null && m_strings.Count > 0) flags |= 64;
        if (m_byteArrays != null && m_byteArrays.Count > 0) flags |= 128;
        if (Distant) flags |= 512;
        flags |= ((int)Type & 3) << 10;
        bool rotated = m_rotation != Quaternion.identity;
        if (rotated) flags |= 4096;
        pkg.Write((ushort)flags);
        pkg.Write(m_position);
        pkg.Write(m_prefab);
        if (rotated) pkg.WriteSmallRotation(m_rotation);
        if ((flags & 2) != 0)
        {
            pkg.WriteNumItems(m_floats.Count);
            foreach (KeyValuePair<int, float> kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 4) != 0)
        {
            pkg.WriteNumItems(m_vec3.Count);
            foreach (KeyValuePair<int, Vector3> kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 8) != 0)
        {
            pkg.WriteNumItems(m_quats.Count);
            foreach (KeyValuePair<int, Quaternion> kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 16) != 0)
        {
            pkg.WriteNumItems(m_ints.Count);
            foreach (KeyValuePair<int, int> kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 32) != 0)
        {
            pkg.WriteNumItems(m_longs.Count);
            foreach (KeyValuePair<int, long> kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 64) != 0)
        {
            pkg.WriteNumItems(m_strings.Count);
            foreach (KeyValuePair<int, string> kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
        if ((flags & 128) != 0)
        {
            pkg.WriteNumItems(m_byteArrays.Count);
            foreach (KeyValuePair<int, byte[]> kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }
}

// Stand-in for the game: the kinds of link one ZDO keeps to another.
public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal = 1
    }
}
