// Stand-in of the game (assembly_valheim): the build menu: Hud (category tabs and piece icons,
// refreshed by UpdateBuild each frame), BuildUi with its piece lists, and the IPieceList interface
// those lists implement (the default one groups a table's pieces by category tab). Also a minimal
// stand-in of Unity's UI Image (the UnityEngine.UI module), which only the Hud's icons use.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>Stand-in of Unity's UI Image: a sprite shown in a colour.</summary>
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}

public class Hud : MonoBehaviour
{
    public class PieceIconData
    {
        public GameObject m_go;
        public Image m_icon;
    }

    public static Hud instance;

    private static readonly Color s_colorRedBlueZeroAlpha = new Color(1f, 0f, 1f, 0f);

    /// <summary>One tab per category slot; tab i shows the piece table's i-th category.</summary>
    public GameObject[] m_pieceCategoryTabs = new GameObject[0];

    private readonly List<PieceIconData> m_pieceIcons = new List<PieceIconData>();

    private void Awake()
    {
        instance = this;
        m_pieceCategoryTabs = new GameObject[(int)Piece.PieceCategory.Max];
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            GameObject tab = new GameObject("CategoryTab" + i);
            tab.transform.SetParent(transform, false);
            m_pieceCategoryTabs[i] = tab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            UpdateBuild(Player.m_localPlayer, false);
        }
    }

    /// <summary>Shows the build menu of the player's tool: a tab per category of its table and an
    /// icon per piece of the selected category, white when the player can build it.</summary>
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = player.GetBuildPieceTable();
        int tabCount = table != null ? table.m_categories.Count : 0;
        for (int i = 0; i < m_pieceCategoryTabs.Length; i++)
        {
            if (m_pieceCategoryTabs[i] != null)
            {
                m_pieceCategoryTabs[i].SetActive(i < tabCount);
            }
        }

        List<Piece> pieces = player.GetBuildPieces();
        while (m_pieceIcons.Count < pieces.Count)
        {
            GameObject iconObject = new GameObject("PieceIcon" + m_pieceIcons.Count);
            iconObject.transform.SetParent(transform, false);
            m_pieceIcons.Add(new PieceIconData { m_go = iconObject, m_icon = iconObject.AddComponent<Image>() });
        }
        for (int i = 0; i < m_pieceIcons.Count; i++)
        {
            PieceIconData icon = m_pieceIcons[i];
            bool used = i < pieces.Count;
            icon.m_go.SetActive(used);
            if (!used)
            {
                continue;
            }
            Piece piece = pieces[i];
            icon.m_icon.color = player.HaveRequirements(piece, Player.RequirementMode.CanBuild)
                ? Color.white
                : s_colorRedBlueZeroAlpha;
        }
    }
}

/// <summary>One way of listing a piece table's pieces under tags (tabs) in the build menu.</summary>
public interface IPieceList
{
    string DisplayName { get; }

    bool ShowTags { get; }

    bool CanCustomizeTags { get; }

    int TagCount { get; }

    int TagSeparatorIndex { get; }

    void UpdateAvailableTags(PieceTable pieceTable);

    string GetTagDisplayName(int index);

    int GetTagIdByIndex(int index);

    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

/// <summary>The game's default list: one tag per category of the table that has an available
/// piece; a tag id is the category's number, and -1 means every available piece.</summary>
public class CategoryPieceList : IPieceList
{
    private readonly List<Piece.PieceCategory> m_tags = new List<Piece.PieceCategory>();
    private readonly List<string> m_tagNames = new List<string>();

    public string DisplayName => "Categories";

    public bool ShowTags => true;

    public bool CanCustomizeTags => false;

    public int TagCount => m_tags.Count;

    public int TagSeparatorIndex => -1;

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_tags.Clear();
        m_tagNames.Clear();
        if (pieceTable == null)
        {
            return;
        }
        for (int i = 0; i < pieceTable.m_categories.Count; i++)
        {
            Piece.PieceCategory category = pieceTable.m_categories[i];
            foreach (Piece piece in pieceTable.m_availablePieces)
            {
                if (piece != null && piece.m_category == category)
                {
                    m_tags.Add(category);
                    m_tagNames.Add(i < pieceTable.m_categoryLabels.Count ? pieceTable.m_categoryLabels[i] : category.ToString());
                    break;
                }
            }
        }
    }

    public string GetTagDisplayName(int index)
    {
        return index >= 0 && index < m_tagNames.Count ? m_tagNames[index] : "";
    }

    public int GetTagIdByIndex(int index)
    {
        return index >= 0 && index < m_tags.Count ? (int)m_tags[index] : -1;
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        if (pieceTable == null)
        {
            return;
        }
        foreach (GameObject prefab in pieceTable.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && pieceTable.m_availablePieces.Contains(piece)
                && (tagId == -1 || (int)piece.m_category == tagId || piece.m_category == Piece.PieceCategory.All))
            {
                resultOut.Add(piece);
            }
        }
    }
}

/// <summary>The build menu's piece browser. It lists the player's table through the selected IPieceList.</summary>
public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;

    private IPieceList[] m_pieceLists;

    private void Awake()
    {
        instance = this;
        m_pieceLists = new IPieceList[] { new CategoryPieceList() };
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
