// Stand-in of the game (assembly_valheim): items and crafting: ItemDrop with ItemData and
// SharedData, Recipe, CraftingStation, and the Inventory a Humanoid carries.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item lying in the world, and the prefab that describes an item kind.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurabilityDrain;
            public float m_durabilityDrain = 1f;
            /// <summary>The skill a tool's durability uses when placing (the game's Skills.SkillType).</summary>
            public int m_placementDurabilitySkill;
            public float m_placementDurabilityMax;
            /// <summary>The build tool's table of pieces (Hammer, Cultivator, Hoe).</summary>
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            // The shared data stays shared, as in the game.
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // As in the game: an item made from a prefab remembers that prefab by name.
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(GetPrefabName(gameObject.name));
        }
    }

    public static string GetPrefabName(string name)
    {
        int index = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return index >= 0 ? name.Substring(0, index).TrimEnd() : name;
    }
}

/// <summary>How an item is crafted: the result, its cost and the station.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A workbench, forge or stonecutter.</summary>
public class CraftingStation : MonoBehaviour
{
}

/// <summary>The items a Humanoid carries, counted by their shared name.</summary>
[Serializable]
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>Adds an item of the prefab's kind; returns the new item, or null if the prefab is not an item.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool HaveItem(string name)
    {
        return CountItems(name) > 0;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return;
        }
        item.m_stack--;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}
