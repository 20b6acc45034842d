// Stand-in for the game: a grid of item stacks. Save/Load use the container "items"
// layout that the plugin's InvCodec reads (version 110: u16 count, then per item durability in
// hundredths, grid x/y, world level, a flags byte, the optional fields, the prefab hash, custom
// data and a trailing flags byte).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private const int Version = 110;

    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    /// <summary>
    /// The name argument is dropped. The game's Inventory keeps its name and returns it from
    /// GetName.
    /// </summary>
    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int CountItems(string prefabName)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (PrefabOf(it) == prefabName) n += it.m_stack;
        return n;
    }

    private static string PrefabOf(ItemDrop.ItemData it)
    {
        return it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
    }

    private static bool SameCustom(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        int na = a.m_customData != null ? a.m_customData.Count : 0;
        int nb = b.m_customData != null ? b.m_customData.Count : 0;
        if (na != nb) return false;
        if (na == 0) return true;
        foreach (KeyValuePair<string, string> kv in a.m_customData)
        {
            string v;
            if (!b.m_customData.TryGetValue(kv.Key, out v) || v != kv.Value) return false;
        }
        return true;
    }

    private bool FreeSlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
            }
        }
        pos = new Vector2i(0, 0);
        return false;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    // Room for the whole amount: free space on matching stacks plus empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        int want = stack < 0 ? item.m_stack : stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (CanStackOn(it, item)) room += max - it.m_stack;
        room += (m_width * m_height - m_inventory.Count) * max;
        return room >= want;
    }

    private static bool CanStackOn(ItemDrop.ItemData on, ItemDrop.ItemData item)
    {
        return PrefabOf(on) == PrefabOf(item) && on.m_quality == item.m_quality && on.m_variant == item.m_variant
               && on.m_stack < Math.Max(1, on.m_shared.m_maxStackSize) && SameCustom(on, item);
    }

    // Adds the item: first onto matching stacks (same prefab, quality, variant and custom data),
    // the rest as new stacks in free slots. False, with nothing added, when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left <= 0) break;
            if (!CanStackOn(it, item)) continue;
            int n = Math.Min(max - it.m_stack, left);
            it.m_stack += n;
            left -= n;
        }
        bool first = true;
        while (left > 0)
        {
            Vector2i pos;
            if (!FreeSlot(out pos)) break;
            int n = Math.Min(max, left);
            ItemDrop.ItemData stackItem = first ? item : item.Clone();
            first = false;
            stackItem.m_stack = n;
            stackItem.m_gridPos = pos;
            m_inventory.Add(stackItem);
            left -= n;
        }
        Changed();
        return true;
    }

    // Adds stack units of the ObjectDB item by prefab name; returns the last stack it went into,
    // null when the item is unknown or does not fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Max(1, stack);
        item.m_quality = Math.Max(1, quality);
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = item.m_shared.m_maxDurability;
        if (!AddItem(item)) return null;
        for (int i = m_inventory.Count - 1; i >= 0; i--)
            if (PrefabOf(m_inventory[i]) == name) return m_inventory[i];
        return item;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount from that stack; the stack goes when nothing is left of it.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves every item of another inventory into this one (what does not fit stays there).
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            ItemDrop.ItemData copy = it.Clone();
            copy.m_equipped = false;
            if (AddItem(copy)) fromInventory.m_inventory.Remove(it);
        }
        fromInventory.Changed();
        Changed();
    }

    /// <summary>
    /// Here this only raises m_onChanged. The game's Changed also recalculates the inventory's
    /// total weight before it calls back.
    /// </summary>
    public void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            int n = it.m_customData != null ? it.m_customData.Count : 0;
            int pack = 64;
            if (it.m_pickedUp) pack |= 1;
            if (it.m_equipped) pack |= 2;
            if (it.m_quality != 1) pack |= 4;
            if (it.m_stack != 1) pack |= 8;
            if (it.m_variant != 0) pack |= 16;
            if (it.m_crafterID != 0) pack |= 32;
            if (n != 0) pack |= 128;
            pkg.Write(Mathf.RoundToInt(it.m_durability * 100f));
            pkg.Write((byte)it.m_gridPos.x);
            pkg.Write((byte)it.m_gridPos.y);
            pkg.Write((byte)it.m_worldLevel);
            pkg.Write((byte)pack);
            if ((pack & 4) != 0) pkg.Write((ushort)it.m_quality);
            if ((pack & 8) != 0) pkg.Write((ushort)it.m_stack);
            if ((pack & 16) != 0) pkg.Write(it.m_variant);
            if ((pack & 32) != 0)
            {
                pkg.Write(it.m_crafterID);
                pkg.Write(it.m_crafterName ?? "");
            }
            pkg.Write(PrefabOf(it).GetStableHashCode());
            if (n != 0)
            {
                pkg.WriteNumItems(n);
                foreach (KeyValuePair<string, string> kv in it.m_customData)
                {
                    pkg.Write(kv.Key ?? "");
                    pkg.Write(kv.Value ?? "");
                }
            }
            pkg.Write((byte)0);
        }
    }

    // Reads what Save writes (versions 108 to 110); items whose prefab the ObjectDB does not know
    // are left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt();
        // Any version below 108 throws here. The game's Load also reads older save layouts through
        // version checks.
        if (version < 108 || version > Version) throw new InvalidOperationException("inventory version " + version);
        int count = pkg.ReadUShort();
        for (int i = 0; i < count; i++)
        {
            float durability = pkg.ReadInt() * 0.01f;
            int x = pkg.ReadByte();
            int y = pkg.ReadByte();
            int worldLevel = pkg.ReadByte();
            int pack = pkg.ReadByte();
            int quality = (pack & 4) != 0 ? pkg.ReadUShort() : 1;
            int stack = (pack & 8) != 0 ? pkg.ReadUShort() : 1;
            int variant = (pack & 16) != 0 ? pkg.ReadInt() : 0;
            long crafterID = 0;
            string crafterName = "";
            if ((pack & 32) != 0)
            {
                crafterID = pkg.ReadLong();
                crafterName = pkg.ReadString();
            }
            int hash = (pack & 64) != 0 ? pkg.ReadInt() : 0;
            Dictionary<string, string> custom = new Dictionary<string, string>();
            int n = (pack & 128) != 0 ? pkg.ReadNumItems() : 0;
            for (int k = 0; k < n; k++)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            if (version >= 109) pkg.ReadByte();
            GameObject prefab = ObjectDB.instance != null && hash != 0 ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = (pack & 1) != 0;
            item.m_equipped = (pack & 2) != 0;
            item.m_quality = quality;
            item.m_stack = stack;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
    }
}
