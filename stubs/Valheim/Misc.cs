// Stand-in of the game (assembly_valheim): small components and helpers the plug-in reads or patches:
// StringExtensionMethods (stable name hash), ZNetView, ZSFX, Heightmap (biomes), GlobalKeys, HitData,
// HoverText, StaticPhysics, Chair, Container, Vagon, ItemStand, Fireplace, SmokeSpawner, Cover and
// ZInput. Plain work only.
using System;
using UnityEngine;

/// <summary>The game's deterministic string hash, used to key prefabs and items by name.</summary>
public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 chars; the same string always gives the same number.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

/// <summary>The network view. Objects instantiated while m_forceDisableInit is set (the placement
/// ghost) are not registered, and IsValid is false for them.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public bool m_persistent;

    private bool m_valid;

    private void Awake()
    {
        m_valid = !m_forceDisableInit;
    }

    public bool IsValid()
    {
        return m_valid;
    }
}

/// <summary>A hover label on world props.</summary>
public class HoverText : MonoBehaviour
{
}

/// <summary>Keeps a world prop in place until something moves it.</summary>
public class StaticPhysics : MonoBehaviour
{
}

/// <summary>A sound effect object (the sfx_ prefabs).</summary>
public class ZSFX : MonoBehaviour
{
}

/// <summary>The terrain component; only its biome flags are used.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        All = 895
    }
}

/// <summary>World keys. FreeBuildKey returns one; the key that is set in the world makes a piece free.</summary>
public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
    Everything
}

public class HitData
{
    /// <summary>Per-damage-type modifiers of a WearNTear (copied between pieces only).</summary>
    [Serializable]
    public struct DamageModifiers
    {
    }
}

/// <summary>A seat.</summary>
public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
}

/// <summary>The cart (type only, a Container's m_wagon).</summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A chest.</summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Public = 2
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;
}

/// <summary>An item stand. It holds the name of the item hung on it; DropItem spawns that item's
/// prefab and clears the stand. A stale name (an item no longer in ObjectDB) throws, as in the game.</summary>
public class ItemStand : MonoBehaviour
{
    public Transform m_dropSpawnPoint;

    private string m_attachedItem = "";

    public bool HaveAttachment()
    {
        return !string.IsNullOrEmpty(m_attachedItem);
    }

    /// <summary>Takes the item down again.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!HaveAttachment())
        {
            return false;
        }
        DropItem();
        return true;
    }

    private void DropItem()
    {
        if (!HaveAttachment())
        {
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(m_attachedItem);
        Transform spawn = m_dropSpawnPoint != null ? m_dropSpawnPoint : transform;
        // A stale item gives no prefab, and this line throws as the game's does.
        GameObject dropped = UnityEngine.Object.Instantiate(prefab, spawn.position, spawn.rotation);
        dropped.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        m_attachedItem = "";
    }

    /// <summary>Stand-in only: hangs an item by prefab name without a user (as a loaded save would).</summary>
    public void SetAttachedItemForTest(string itemName)
    {
        m_attachedItem = itemName ?? "";
    }
}

/// <summary>A fire, torch or lamp that burns fuel.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_disableCoverCheck;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
}

/// <summary>Spawns smoke puffs from a fire.</summary>
public class SmokeSpawner : MonoBehaviour
{
    public float m_interval = 0.5f;
}

/// <summary>Shelter checks: is there a roof above a point.</summary>
public static class Cover
{
    private static int s_coverRayMask;

    public static bool IsUnderRoof(Vector3 startPos)
    {
        if (s_coverRayMask == 0)
        {
            s_coverRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        }
        return Physics.Raycast(startPos, Vector3.up, out RaycastHit _, 100f, s_coverRayMask, QueryTriggerInteraction.Ignore);
    }
}

/// <summary>The game's input wrapper. The stand-in world has no input device, so no button is held.</summary>
public static class ZInput
{
    public static bool GetButton(string name)
    {
        return false;
    }
}
