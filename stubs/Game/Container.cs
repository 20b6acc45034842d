// Stand-in for the game: a chest and a grave. A container keeps its inventory on its ZDO
// under "items" (the byte[] form; a base64 string form is read too), reloads it when the ZDO's
// copy changes, marks itself open with "InUse" and, the first time it is opened, adds its default
// items and sets "addedDefaultItems".
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    private static readonly int KeyItems = "items".GetStableHashCode();
    private static readonly int KeyInUse = "InUse".GetStableHashCode();
    private static readonly int KeyAddedDefault = "addedDefaultItems".GetStableHashCode();

    public class DefaultItem
    {
        public GameObject m_item;
        public int m_stack = 1;
    }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    // Loot a generated chest holds until first opened.
    public List<DefaultItem> m_defaultItems = new List<DefaultItem>();

    private ZNetView m_nview;
    private Inventory m_inventory;
    private byte[] m_loaded;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_loaded = null;
        Load();
    }

    private byte[] StoredBlob()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return null;
        byte[] blob = zdo.GetByteArray(KeyItems, null);
        if (blob != null && blob.Length > 0) return blob;
        string b64 = zdo.GetString(KeyItems, "");
        if (string.IsNullOrEmpty(b64)) return null;
        return new ZPackage(b64).GetArray();
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null) return (a == null || a.Length == 0) && (b == null || b.Length == 0);
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // Reads the ZDO's items when they are not what this object last read or wrote.
    private void Load()
    {
        byte[] blob = StoredBlob();
        if (Same(blob, m_loaded)) return;
        m_loading = true;
        try
        {
            if (blob == null || blob.Length == 0) m_inventory.RemoveAll();
            else m_inventory.Load(new ZPackage(blob));
        }
        finally { m_loading = false; }
        m_loaded = blob;
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    private void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] blob = pkg.GetArray();
        zdo.Set(KeyItems, blob);
        zdo.RemoveString(KeyItems);
        m_loaded = blob;
    }

    public Inventory GetInventory()
    {
        Load();
        return m_inventory;
    }

    private void SetInUse(bool inUse)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyInUse, inUse ? 1 : 0);
    }

    // A player opens the chest: the default loot is added once, and the chest is in use until closed.
    public Inventory Open()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return null;
        Load();
        if (!zdo.GetBool(KeyAddedDefault, false))
        {
            foreach (DefaultItem d in m_defaultItems)
            {
                if (d == null || d.m_item == null) continue;
                m_inventory.AddItem(d.m_item.name, d.m_stack, 1, 0, 0L, "");
            }
            zdo.Set(KeyAddedDefault, true);
        }
        SetInUse(true);
        return m_inventory;
    }

    public void Close()
    {
        SetInUse(false);
    }
}

// A grave: whose it is ("ownerName", "owner" on the ZDO); its Container holds what they carried.
public class TombStone : MonoBehaviour
{
    private static readonly int KeyOwnerName = "ownerName".GetStableHashCode();
    private static readonly int KeyOwner = "owner".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(KeyOwnerName, ownerName ?? "");
        zdo.Set(KeyOwner, ownerUID);
    }
}
