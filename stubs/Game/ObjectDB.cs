// Stand-in for the game: the item, recipe and status-effect database.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        m_items = new List<GameObject>(m_items);
        m_recipes = new List<Recipe>(m_recipes);
        m_StatusEffects = new List<StatusEffect>(m_StatusEffects);
        foreach (GameObject go in m_items) BindDropPrefab(go);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // An item's data knows the prefab it drops as.
    private static void BindDropPrefab(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null && drop.m_itemData != null) drop.m_itemData.m_dropPrefab = go;
    }

    // Adds an item prefab (one with an ItemDrop) to the database.
    public void AddItem(GameObject prefab)
    {
        if (prefab == null || m_items.Contains(prefab)) return;
        BindDropPrefab(prefab);
        m_items.Add(prefab);
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    // The recipe that makes this item (the same item kind, or the same item name).
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe r in m_recipes)
        {
            if (r == null || r.m_item == null) continue;
            ItemDrop.SharedData shared = r.m_item.m_itemData.m_shared;
            if (shared == item.m_shared || (!string.IsNullOrEmpty(shared.m_name) && shared.m_name == item.m_shared.m_name)) return r;
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
