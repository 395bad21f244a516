// Stand-in of the game (assembly_valheim): nature: Plant (a sapling that grows into one of its
// grown prefabs), TreeBase and TreeLog (trees and the logs they fall into), Destructible (bushes,
// stumps, rocks), and the DropTable and DropOnDestroyed of what they leave behind.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>What an object drops: a few random entries of the list, weighted.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    /// <summary>The item prefabs dropped this time, one entry per item.</summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.Range(0f, 1f) > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool)
            {
                total += drop.m_weight;
            }
            float pick = UnityEngine.Random.Range(0f, total);
            int index = 0;
            for (float sum = 0f; index < pool.Count - 1; index++)
            {
                sum += pool[index].m_weight;
                if (pick <= sum)
                {
                    break;
                }
            }
            DropData chosen = pool[index];
            int stack = UnityEngine.Random.Range(Math.Min(chosen.m_stackMin, chosen.m_stackMax), Math.Max(chosen.m_stackMin, chosen.m_stackMax) + 1);
            for (int s = 0; s < stack; s++)
            {
                if (chosen.m_item != null)
                {
                    result.Add(chosen.m_item);
                }
            }
            if (m_oneOfEach)
            {
                pool.RemoveAt(index);
            }
        }
        return result;
    }
}

/// <summary>Drops items when its object is destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A sapling or crop that grows into one of its grown prefabs.</summary>
public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
}

/// <summary>A standing tree: cut down, it leaves its stub and falls as its log.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A fallen log: split, it becomes its sub-logs at the sub-log points.</summary>
public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>Something that breaks: a bush, stump or rock.</summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
}
