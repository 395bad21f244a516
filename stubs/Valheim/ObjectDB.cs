// Stand-in of the game (assembly_valheim): ObjectDB, the register of item prefabs and recipes.
// Awake and CopyOtherDB index m_items by the stable hash of their names and by their shared data.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private readonly Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Takes the items and recipes of another database (the game does this when a world loads).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null)
            {
                continue;
            }
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData.m_shared != null)
            {
                m_itemByData[itemDrop.m_itemData.m_shared] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }
}
