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

            public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
            {
                // Other piece tables fall through unchanged to the wrapped list.
                if (!IsMivorioHammerPieceTablePublic(pieceTable))
                {
                    _inner.GetAvailablePiecesWithTag(tagId, pieceTable, resultOut);
                    return;
                }

                HashSet<Piece> hashSet = pieceTable.m_availablePieces;
                List<GameObject> pieces = pieceTable.m_pieces;
                if (pieces == null)
                {
                    // Without m_pieces, order follows the available set's enumeration, so the
                    // "all" view here is not grouped.
                    foreach (Piece item in pieceTable.m_availablePieces)
                    {
                        if (!(item == null) && (item.m_repairPiece || item.m_removePiece || tagId == -1 || ClassifyMivorioBuildCategory(item.name) == tagId))
                        {
                            resultOut.Add(item);
                        }
                    }

                    return;
                }

                if (tagId == -1)
                {
                    foreach (GameObject item2 in pieces)
                    {
                        if (!(item2 == null))
                        {
                            Piece component = item2.GetComponent<Piece>();
                            // A null available set means no availability filter, so every piece in
                            // m_pieces counts.
                            if (!((UnityEngine.Object)(object)component == (UnityEngine.Object)null) && (hashSet == null || hashSet.Contains(component)) && (component.m_repairPiece || component.m_removePiece))
                            {
                                resultOut.Add(component);
                            }
                        }
                    }

                    // The "all" view (-1) lists repair and remove tools first, then every other
                    // piece grouped by category in Labels order; a piece whose category is outside
                    // 0–5 appears in no group.
                    for (int i = 0; i < Labels.Length; i++)
                    {
                        foreach (GameObject item3 in pieces)
                        {
                            if (!(item3 == null))
                            {
                                Piece component2 = item3.GetComponent<Piece>();
                                if (!((UnityEngine.Object)(object)component2 == (UnityEngine.Object)null) && (hashSet == null || hashSet.Contains(component2)) && !component2.m_repairPiece && !component2.m_removePiece && ClassifyMivorioBuildCategory(component2.name) == i)
                                {
                                    resultOut.Add(component2);
                                }
                            }
                        }
                    }

                    return;
                }

                foreach (GameObject item4 in pieces)
                {
                    if (!(item4 == null))
                    {
                        Piece component3 = item4.GetComponent<Piece>();
                        if (!((UnityEngine.Object)(object)component3 == (UnityEngine.Object)null) && (hashSet == null || hashSet.Contains(component3)) && (component3.m_repairPiece || component3.m_removePiece || ClassifyMivorioBuildCategory(component3.name) == tagId))
                        {
                            resultOut.Add(component3);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(BuildUi), "Awake")]
        private static class BuildUiMivorioCategoryListPatch
        {
            private static readonly FieldInfo PieceListsField = AccessTools.Field(typeof(BuildUi), "m_pieceLists");

            private static void Postfix(BuildUi __instance)
            {
                // If the field is not found, the menu keeps its default lists.
                if (PieceListsField == null)
                {
                    return;
                }

                IList list = PieceListsField.GetValue(__instance) as IList;
                if (list == null || list.Count == 0)
                {
                    return;
                }

                // Wrapping only when not already wrapped stops a second Awake from nesting
                // wrappers; only the first list is replaced.
                if (!(list[0] is MivorioUsagePieceList))
                {
                    IPieceList pieceList = list[0] as IPieceList;
                    if (pieceList != null)
                    {
                        list[0] = new MivorioUsagePieceList(pieceList);
                    }
                }
            }
        }
    }
}
