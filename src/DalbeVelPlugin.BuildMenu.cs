/*
 * Regroups the pieces of the Mivorio hammer's piece table into the six categories named by Labels,
 * and leaves other piece tables to the list the build UI already had. A Harmony postfix on
 * BuildUi.Awake swaps the first entry of the UI's private piece-list collection for a
 * MivorioUsagePieceList that wraps it. GetAvailablePiecesWithTag then classifies each piece by
 * name with ClassifyMivorioBuildCategory and compares the result with the requested tag id. Repair
 * and remove pieces are kept under every tag, and tag -1 asks for everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        internal sealed partial class MivorioUsagePieceList : IPieceList
        {
            /// <summary>
            /// The index of each label is the category id that ClassifyMivorioBuildCategory returns
            /// and that tagId is matched against, so reordering changes the grouping.
            /// </summary>
            private static readonly string[] Labels = new string[]
            {
                "Decor",
                "Furniture",
                "Lighting",
                "Building",
                "Nature",
                "Dungeon Decor"
            };

            /// <summary>
            /// Appends to resultOut without clearing it, so the caller supplies an empty list.
            /// Where the table has a prefab list, results follow its order.
            /// </summary>
            public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
            {
                // Any other piece table gets the wrapped list's behaviour unchanged.
                if (!IsMivorioHammerPieceTablePublic(pieceTable))
                {
                    _inner.GetAvailablePiecesWithTag(tagId, pieceTable, resultOut);
                    return;
                }

                HashSet<Piece> availablePieces = pieceTable.m_availablePieces;
                List<GameObject> pieces = pieceTable.m_pieces;
                // Without a prefab list, the available-piece set is walked directly, so order
                // comes from the set and tag -1 takes every piece regardless of category.
                if (pieces == null)
                {
                    foreach (Piece piece in pieceTable.m_availablePieces)
                    {
                        if (piece != null && (piece.m_repairPiece || piece.m_removePiece || tagId == -1 || ClassifyMivorioBuildCategory(piece.name) == tagId))
                        {
                            resultOut.Add(piece);
                        }
                    }

                    return;
                }

                // For tag -1, repair and remove tools are emitted first and the rest follow
                // grouped by category index. For example, a chair classified 1 comes before a lamp
                // classified 2, whatever their prefab order.
                if (tagId == -1)
                {
                    foreach (GameObject prefab in pieces)
                    {
                        if (prefab != null)
                        {
                            Piece piece = prefab.GetComponent<Piece>();
                            // A null availability set is treated as every prefab being available.
                            if (piece != null && (availablePieces == null || availablePieces.Contains(piece)) && (piece.m_repairPiece || piece.m_removePiece))
                            {
                                resultOut.Add(piece);
                            }
                        }
                    }

                    // A piece whose category falls outside 0 to Labels.Length - 1 matches no pass,
                    // so here it is left out of the -1 listing, unlike in the branch above.
                    for (int i = 0; i < Labels.Length; i++)
                    {
                        foreach (GameObject prefab in pieces)
                        {
                            if (prefab != null)
                            {
                                Piece piece = prefab.GetComponent<Piece>();
                                if (piece != null && (availablePieces == null || availablePieces.Contains(piece)) && !piece.m_repairPiece && !piece.m_removePiece && ClassifyMivorioBuildCategory(piece.name) == i)
                                {
                                    resultOut.Add(piece);
                                }
                            }
                        }
                    }

                    return;
                }

                // For a specific tag, prefab order is kept and the tools are included so they
                // appear on every tab.
                foreach (GameObject prefab in pieces)
                {
                    if (prefab != null)
                    {
                        Piece piece = prefab.GetComponent<Piece>();
                        if (piece != null && (availablePieces == null || availablePieces.Contains(piece)) && (piece.m_repairPiece || piece.m_removePiece || ClassifyMivorioBuildCategory(piece.name) == tagId))
                        {
                            resultOut.Add(piece);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(BuildUi), "Awake")]
        private static class BuildUiMivorioCategoryListPatch
        {
            /// <summary>
            /// Resolved once by name. If the field is not found this is null and the postfix does
            /// nothing.
            /// </summary>
            private static readonly FieldInfo PieceListsField = AccessTools.Field(typeof(BuildUi), "m_pieceLists");

            private static void Postfix(BuildUi __instance)
            {
                if (PieceListsField == null)
                {
                    return;
                }

                IList pieceLists = PieceListsField.GetValue(__instance) as IList;
                if (pieceLists == null || pieceLists.Count == 0)
                {
                    return;
                }

                // The type check keeps an already wrapped list from being wrapped a second time.
                // Only index 0 is replaced, and the other lists are left as they are.
                if (!(pieceLists[0] is MivorioUsagePieceList))
                {
                    IPieceList pieceList = pieceLists[0] as IPieceList;
                    if (pieceList != null)
                    {
                        pieceLists[0] = new MivorioUsagePieceList(pieceList);
                    }
                }
            }
        }
    }
}
