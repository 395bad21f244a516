// Stand-in of the game (assembly_valheim): build pieces: Piece (with Requirement and PieceCategory),
// PieceTable (a build tool's pieces and category tabs) and WearNTear (a piece's health, support and
// its destroy effects and fragments).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        /// <summary>The older game's name of the workbench tab.</summary>
        Building = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Max = 6,
        All = 100
    }

    /// <summary>One resource of a piece's or recipe's cost.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    /// <summary>Every placed piece in the world (ghosts and templates are not).</summary>
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public string m_dlc = "";
    public int m_comfort;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_allowRotatedOverlap;
    public bool m_targetNonPlayerBuilt = true;
    public bool m_mustBeAboveConnected;
    public float m_spaceRequirement;
    public float m_blockRadius;
    public ZNetView m_mustConnectTo;
    public Heightmap.Biome m_onlyInBiome;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public EffectList m_placeEffect = new EffectList();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private void Awake()
    {
        // The placement ghost is made with ZNetView.m_forceDisableInit set and is no placed piece.
        if (!ZNetView.m_forceDisableInit)
        {
            s_allPieces.Add(this);
        }
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>The world key that makes this piece free to build.</summary>
    public GlobalKeys FreeBuildKey()
    {
        return m_craftingStation != null && m_category == PieceCategory.Crafting
            ? GlobalKeys.NoCraftCost
            : GlobalKeys.NoBuildCost;
    }

    /// <summary>This piece's snap points: its direct children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint"))
            {
                points.Add(child);
            }
        }
    }

    /// <summary>The snap points of placed pieces within radius of point, and those pieces.</summary>
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy)
            {
                continue;
            }
            int before = points.Count;
            for (int i = 0; i < piece.transform.childCount; i++)
            {
                Transform child = piece.transform.GetChild(i);
                if (child.CompareTag("snappoint") && Vector3.Distance(child.position, point) < radius)
                {
                    points.Add(child);
                }
            }
            if (points.Count > before)
            {
                pieces.Add(piece);
            }
        }
    }
}

/// <summary>A build tool's pieces, the categories it shows as tabs, and which pieces the player
/// may build now (the newer game keeps those in a HashSet).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();

    private Piece.PieceCategory m_selectedCategory;

    private Piece m_selectedPiece;

    /// <summary>Finds the pieces this player can build (known, or all with no placement cost),
    /// and the category tabs that hold any of them.</summary>
    public void UpdateAvailable(Player player, bool hideUnavailable, bool noPlacementCostCheat)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            if (noPlacementCostCheat
                || player.HaveRequirements(piece, Player.RequirementMode.IsKnown)
                && (!hideUnavailable || player.HaveRequirements(piece, Player.RequirementMode.CanBuild)))
            {
                m_availablePieces.Add(piece);
            }
        }

        if (!m_categories.Contains(m_selectedCategory) && m_categories.Count > 0)
        {
            m_selectedCategory = m_categories[0];
        }
        if (m_selectedPiece != null && !m_availablePieces.Contains(m_selectedPiece))
        {
            m_selectedPiece = null;
        }
    }

    /// <summary>The available pieces of the selected category (and those in every category), in table order.</summary>
    public List<Piece> GetPiecesInSelectedCategory()
    {
        List<Piece> pieces = new List<Piece>();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && m_availablePieces.Contains(piece)
                && (piece.m_category == m_selectedCategory || piece.m_category == Piece.PieceCategory.All))
            {
                pieces.Add(piece);
            }
        }
        return pieces;
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    /// <summary>Selects an available piece of this table (and its category); false if it is not available.</summary>
    public bool SetSelected(Piece piece)
    {
        if (piece == null || !m_availablePieces.Contains(piece))
        {
            return false;
        }
        m_selectedPiece = piece;
        if (piece.m_category != Piece.PieceCategory.All)
        {
            m_selectedCategory = piece.m_category;
        }
        return true;
    }
}

/// <summary>A piece's health and support. Destroy plays its destroyed effect, makes the fragments
/// when m_autoCreateFragments, and removes the object.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        Marble = 4
    }

    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_forceCorrectCOMCalculation;
    public bool m_staticPosition;
    public bool m_burnable = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private Piece m_piece;
    private bool m_destroyed;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
    }

    /// <summary>Removes the piece (a player's deconstruction, or zero health).</summary>
    public void Remove()
    {
        Destroy();
    }

    private void Destroy()
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_autoCreateFragments)
        {
            RPC_CreateFragments(0L);
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>Breaks the piece's visible meshes off as loose fragment objects.</summary>
    private void RPC_CreateFragments(long peer)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(false))
        {
            if (renderer == null || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }
            Transform source = renderer.transform;
            GameObject fragment = new GameObject(renderer.gameObject.name + "_fragment");
            fragment.transform.position = source.position;
            fragment.transform.rotation = source.rotation;
            fragment.transform.localScale = source.lossyScale;
            MeshFilter sourceFilter = renderer.GetComponent<MeshFilter>();
            if (sourceFilter != null)
            {
                fragment.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
            }
            fragment.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            fragment.AddComponent<TimedDestruction>().m_timeout = 10f;
        }
    }
}
