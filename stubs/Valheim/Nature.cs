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
    }

    public List<DropData> m_drops = new List<DropData>();
}

/// <summary>Drops items when its object is destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
}

/// <summary>A sapling or crop that grows into one of its grown prefabs.</summary>
public class Plant : MonoBehaviour
{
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
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A fallen log: split, it becomes its sub-logs at the sub-log points.</summary>
public class TreeLog : MonoBehaviour
{
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>Something that breaks: a bush, stump or rock.</summary>
public class Destructible : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}
