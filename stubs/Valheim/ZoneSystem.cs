// Stand-in of the game (assembly_valheim): ZoneSystem with its locations (each holding its prefab
// through a soft reference, loaded on demand), the world's global keys and the ground height.
using System;
using System.Collections.Generic;
using UnityEngine;
using SoftReferenceableAssets;

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is loaded on demand and held while referenced.</summary>
    [Serializable]
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly string m_name;
        private readonly Func<T> m_loader;
        private T m_asset;
        private int m_holds;

        /// <summary>Stand-in only: the asset's name and how it is loaded (the game reads it from a bundle).</summary>
        public SoftReference(string name, Func<T> loader)
        {
            m_name = name;
            m_loader = loader;
        }

        public bool IsValid => m_loader != null;

        public string Name => m_name;

        public bool IsLoaded => m_asset != null;

        public T Asset => m_asset;

        public void Load()
        {
            if (m_asset == null && m_loader != null)
            {
                m_asset = m_loader();
            }
        }

        public void WaitForLoadToComplete()
        {
            Load();
        }

        public void HoldReference()
        {
            m_holds++;
        }

        public void Release()
        {
            if (m_holds > 0)
            {
                m_holds--;
            }
        }

        public int HoldCount => m_holds;
    }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private int m_terrainRayMask;

    private void Awake()
    {
        instance = this;
        m_terrainRayMask = LayerMask.GetMask("terrain");
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Sets the locations up: those disabled or without a valid prefab reference are dropped.</summary>
    private void Start()
    {
        m_locations.RemoveAll(location => location == null || !location.m_enable || location.m_prefab == null || !location.m_prefab.IsValid);
    }

    /// <summary>The terrain's height under a point (the point's own height where there is no terrain).</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Vector3 origin = new Vector3(p.x, 6000f, p.z);
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 10000f, m_terrainRayMask, QueryTriggerInteraction.Ignore))
        {
            return hit.point.y;
        }
        return p.y;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    }
}
