// Stand-in for the game: a character with an inventory and equipment. Taking an item off
// clears its slot on the ZDO ("RightItem", "ChestItem", ...).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A character with its own inventory; unequipping only zeroes the item's ZDO slot key and ignores
/// triggerEquipEffects, unlike the game's Humanoid, which plays unequip effects when that flag is
/// true.
/// </summary>
public class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        // Each copy gets its own inventory.
        m_inventory = new Inventory("Inventory", m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private static string SlotKey(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.SharedData.ItemType.Shield: return "LeftItem";
            case ItemDrop.SharedData.ItemType.Helmet: return "HelmetItem";
            case ItemDrop.SharedData.ItemType.Chest: return "ChestItem";
            case ItemDrop.SharedData.ItemType.Legs: return "LegItem";
            case ItemDrop.SharedData.ItemType.Shoulder: return "ShoulderItem";
            case ItemDrop.SharedData.ItemType.Utility: return "UtilityItem";
            case ItemDrop.SharedData.ItemType.Trinket: return "TrinketItem";
            default: return "RightItem";
        }
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(SlotKey(item).GetStableHashCode(), 0);
        m_inventory.Changed();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems()) UnequipItem(it, false);
    }

    // Drops amount of an item from the inventory into the world in front of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (item.m_equipped && amount >= item.m_stack) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.rotation * new Vector3(0f, 0f, 1f), transform.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }
}
