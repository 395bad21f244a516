// Stand-in of the game (assembly_valheim): ZNetScene, the scene's register of network prefabs.
// Awake indexes m_prefabs and m_nonNetViewPrefabs by the stable hash of their names; GetPrefab looks them up.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>
    /// In this stub, Awake only indexes the two prefab lists into m_namedPrefabs. The game's
    /// ZNetScene also sets up its network scene in Awake.
    /// </summary>
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            AddNamed(prefab);
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            AddNamed(prefab);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void AddNamed(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        int hash = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.ContainsKey(hash))
        {
            Debug.LogError("ZNetScene: duplicate prefab name " + prefab.name);
            return;
        }
        m_namedPrefabs.Add(hash, prefab);
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }
}
