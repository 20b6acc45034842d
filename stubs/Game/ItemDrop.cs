// Stand-in for the game: an item lying in the world, and the item data that inventories
// hold. A dropped item keeps its data on its ZDO as a byte array under "itemData".
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    private static readonly int KeyItemData = "itemData".GetStableHashCode();

    public class SharedData
    {
        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Trinket,
        }

        public string m_name = "";
        public ItemType m_itemType = ItemType.Material;
        public int m_maxStackSize = 1;
        public float m_maxDurability = 100f;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A copy with its own custom data; the shared data stays shared, as it is the item kind's.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        // A copied prefab gets its own data, so changing one drop never changes the prefab.
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (zdo.GetByteArray(KeyItemData, null) != null) LoadFromZDO(m_itemData, zdo, -1);
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo, -1);
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) SaveToZDO(m_itemData, zdo, -1);
    }

    private static int KeyOf(int index)
    {
        return index < 0 ? KeyItemData : ("itemData" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)).GetStableHashCode();
    }

    // Writes the item into the ZDO: under "itemData", or under "itemData<index>" for index >= 0.
    public static void SaveToZDO(ItemData data, ZDO zdo, int index)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(data.m_stack);
        pkg.Write(data.m_durability);
        pkg.Write(data.m_quality);
        pkg.Write(data.m_variant);
        pkg.Write(data.m_worldLevel);
        pkg.Write(data.m_crafterID);
        pkg.Write(data.m_crafterName ?? "");
        pkg.Write(data.m_pickedUp);
        int n = data.m_customData != null ? data.m_customData.Count : 0;
        pkg.Write(n);
        if (n > 0)
        {
            foreach (KeyValuePair<string, string> kv in data.m_customData)
            {
                pkg.Write(kv.Key ?? "");
                pkg.Write(kv.Value ?? "");
            }
        }
        zdo.Set(KeyOf(index), pkg.GetArray());
    }

    // Reads what SaveToZDO wrote; a ZDO without it leaves the data as it was.
    public static void LoadFromZDO(ItemData data, ZDO zdo, int index)
    {
        byte[] blob = zdo.GetByteArray(KeyOf(index), null);
        if (blob == null || blob.Length == 0) return;
        ZPackage pkg = new ZPackage(blob);
        int version = pkg.ReadInt();
        if (version != 1) return;
        data.m_stack = pkg.ReadInt();
        data.m_durability = pkg.ReadSingle();
        data.m_quality = pkg.ReadInt();
        data.m_variant = pkg.ReadInt();
        data.m_worldLevel = pkg.ReadInt();
        data.m_crafterID = pkg.ReadLong();
        data.m_crafterName = pkg.ReadString();
        data.m_pickedUp = pkg.ReadBool();
        int n = pkg.ReadInt();
        data.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < n; i++)
        {
            string k = pkg.ReadString();
            data.m_customData[k] = pkg.ReadString();
        }
    }

    // Puts amount of the item into the world as a new drop at pos.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}
