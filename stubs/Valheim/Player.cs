// Stand-in of the game (assembly_valheim): the characters: Character, Humanoid (inventory,
// equipped items and their visuals) and Player (the local player's build mode: piece table,
// placement ghost, ray test, placing a piece and paying its cost).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The eye the player looks from, and where it looks.</summary>
    public Transform m_eye;
    public Vector3 m_lookDir = Vector3.forward;

    public Vector3 GetEyePoint()
    {
        // When m_eye is not set, this stub falls back to a point 1.6 units above the transform,
        // unlike the game's Character, which reads m_eye's position directly.
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }
}

/// <summary>The visual side of equipment: which item models a character shows in its hands.</summary>
public class VisEquipment : MonoBehaviour
{
    public string m_rightItem = "";
    public string m_leftItem = "";

    /// <summary>
    /// This only stores the name, unlike the game's VisEquipment, which also writes it to the
    /// character's network object and shows the item's model.
    /// </summary>
    public void SetRightItem(string name)
    {
        m_rightItem = name;
    }

    public void SetLeftItem(string name)
    {
        m_leftItem = name;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;

    protected VisEquipment m_visEquipment;

    protected virtual void Awake()
    {
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_visEquipment == null)
        {
            m_visEquipment = gameObject.AddComponent<VisEquipment>();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Puts the item in the right hand (tools and weapons; the stand-in has only tools).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Any carried item goes to the right hand and triggerEquipEffects is ignored, unlike the
        // game's Humanoid, which checks the item's type, unequips what the hand held and plays
        // equip effects.
        if (item == null || !m_inventory.GetAllItems().Contains(item))
        {
            return false;
        }
        m_rightItem = item;
        SetupEquipment();
        return true;
    }

    protected void SetupEquipment()
    {
        SetupVisEquipment(m_visEquipment, false);
        SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null);
    }

    /// <summary>Shows the equipped items' models: the visuals are named by each item's drop prefab.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
        {
            return;
        }
        ItemDrop.ItemData right = m_rightItem ?? m_hiddenRightItem;
        ItemDrop.ItemData left = m_leftItem ?? m_hiddenLeftItem;
        visEq.SetRightItem(right != null ? right.m_dropPrefab.name : "");
        visEq.SetLeftItem(left != null ? left.m_dropPrefab.name : "");
    }

    protected virtual void SetPlaceMode(PieceTable buildPieces)
    {
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;

    // Read and set only by reflection (the plug-in and the tests), as the game's private field is.
#pragma warning disable CS0169
    private static bool m_debugMode;
#pragma warning restore CS0169

    public float m_maxPlaceDistance = 5f;

    private PieceTable m_buildPieces;
    private bool m_noPlacementCost;
    private GameObject m_placementGhost;
    private int m_manualSnapPoint = -1;
    private int m_placeRayMask;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly List<Transform> m_tempSnapPoints1 = new List<Transform>();
    private readonly List<Transform> m_tempSnapPoints2 = new List<Transform>();
    private readonly List<Piece> m_tempPieces = new List<Piece>();

    protected override void Awake()
    {
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        UpdateKnownMaterials();
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
        }
    }

    /// <summary>Called when the player has spawned into the world.</summary>
    public void OnSpawned()
    {
        UpdateKnownMaterials();
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public void SetNoPlacementCost(bool value)
    {
        if (value != m_noPlacementCost)
        {
            m_noPlacementCost = value;
            if (m_buildPieces != null)
            {
                m_buildPieces.UpdateAvailable(this, false, m_noPlacementCost);
            }
        }
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public PieceTable GetBuildPieceTable()
    {
        return m_buildPieces;
    }

    public List<Piece> GetBuildPieces()
    {
        return m_buildPieces != null ? m_buildPieces.GetPiecesInSelectedCategory() : new List<Piece>();
    }

    public Piece GetSelectedPiece()
    {
        return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    }

    protected override void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    /// <summary>Learns the materials now carried; a new one makes more pieces available.</summary>
    private void UpdateKnownMaterials()
    {
        bool learned = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            // A newly learned material shows no message here, unlike the game's Player, which
            // announces each new material.
            learned |= m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (learned && InPlaceMode())
        {
            UpdateAvailablePiecesList();
        }
    }

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(this, false, m_noPlacementCost);
        }
        SetupPlacementGhost();
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
        {
            return false;
        }
        // Only the free-build key, known materials and item counts are checked here, unlike the
        // game's Player, which also requires the piece's crafting station (known, or in range for
        // CanBuild) and any DLC the piece names.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown:
                    if (!m_knownMaterial.Contains(name))
                    {
                        return false;
                    }
                    break;
                case RequirementMode.CanAlmostBuild:
                    if (!m_inventory.HaveItem(name))
                    {
                        return false;
                    }
                    break;
                case RequirementMode.CanBuild:
                    if (m_inventory.CountItems(name) < requirement.m_amount)
                    {
                        return false;
                    }
                    break;
            }
        }
        return true;
    }

    /// <summary>Makes the see-through copy of the selected piece that follows the player's aim.</summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece selected = GetSelectedPiece();
        if (selected == null)
        {
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = UnityEngine.Object.Instantiate(selected.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = selected.gameObject.name;
        // The ghost is on the "ghost" layer, which the placement ray does not hit.
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = ghostLayer;
        }
        m_placementGhost.SetActive(false);
    }

    /// <summary>Moves the ghost to where the player aims, snapped to a nearby piece's snap point.</summary>
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        // flashGuardStone is ignored, and the ghost is neither rotated nor checked for a valid
        // spot here, unlike the game's Player, which does both before showing it.
        if (m_placementGhost == null)
        {
            return;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;

        if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"))
        {
            return;
        }
        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        if (ghostPiece == null)
        {
            return;
        }
        m_tempSnapPoints1.Clear();
        m_tempSnapPoints2.Clear();
        m_tempPieces.Clear();
        ghostPiece.GetSnapPoints(m_tempSnapPoints1);
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < m_tempSnapPoints1.Count)
        {
            Transform manual = m_tempSnapPoints1[m_manualSnapPoint];
            m_tempSnapPoints1.Clear();
            m_tempSnapPoints1.Add(manual);
        }
        Piece.GetSnapPoints(point, 10f, m_tempSnapPoints2, m_tempPieces);
        Transform bestOwn = null;
        Transform bestOther = null;
        float bestDistance = 0.5f;
        foreach (Transform own in m_tempSnapPoints1)
        {
            foreach (Transform other in m_tempSnapPoints2)
            {
                float distance = Vector3.Distance(own.position, other.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestOwn = own;
                    bestOther = other;
                }
            }
        }
        if (bestOwn != null)
        {
            m_placementGhost.transform.position += bestOther.position - bestOwn.position;
        }
    }

    /// <summary>Casts the player's aim ray against the world; true when it hits within placing distance.</summary>
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Vector3 eye = GetEyePoint();
        // The water argument is ignored and waterSurface stays null, unlike the game's Player,
        // which also casts against water when that argument is set.
        if (Physics.Raycast(eye, m_lookDir, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore)
            && hit.collider != null
            && Vector3.Distance(eye, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        return false;
    }

    /// <summary>Places the piece where the ghost stands and takes its cost from the inventory,
    /// unless m_noPlacementCost.</summary>
    private bool TryPlacePiece(Piece piece)
    {
        // No private-area, station-range or placement-status check is made here, unlike the game's
        // Player, which makes these checks before placing.
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf)
        {
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            return false;
        }
        Vector3 position = m_placementGhost.transform.position;
        Quaternion rotation = m_placementGhost.transform.rotation;
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, position, rotation);
        if (!m_noPlacementCost && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null && requirement.m_amount > 0)
                {
                    m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
                }
            }
        }
        piece.m_placeEffect.Create(position, rotation, placed.transform);
        return true;
    }
}
