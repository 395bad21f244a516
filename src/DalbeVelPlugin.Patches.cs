/*
 * Harmony patches that tie the plugin into the game's startup, build menu and placement flow.
 * Scene, ZoneSystem and ObjectDB hooks resolve the plugin through FindPlugin, do nothing when it
 * is null, and otherwise hand work to plugin methods or start its coroutines. The build-menu
 * patches cut the hammer table down to a fixed set of categories that hold at least one counted
 * piece, hide the leftover tabs and tint icons by build requirements; the Hud patch re-runs the
 * category refresh both before and after UpdateBuild. Placement patches waive cost for Mivorio
 * pieces in debug or no-cost mode, adjust Ventanas ghosts and fragments, and nudge selected ghosts
 * toward rope attach points or up off surfaces. Several patches share static snap-point lists and
 * reflection handles, so the order of calls inside one placement update matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// Runs before ZNetScene.Awake, so the plugin's prefabs are added to the scene before
            /// Awake itself executes.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null)
                {
                    plugin.AddPrefabsToZNetScene(__instance);
                }
            }

            /// <summary>
            /// Runs after Awake has finished, so the name index is built from the scene as Awake
            /// left it, including anything the prefix added.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null)
                {
                    plugin.IndexLoadedPrefabsByName(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class ZoneSystemStartPatch
        {
            /// <summary>
            /// Starts LoadHildirFurnitureSoon as a coroutine on the plugin's MonoBehaviour, so any
            /// waiting it does happens over later frames instead of inside ZoneSystem.Start.
            /// </summary>
            private static void Postfix()
            {
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null)
                {
                    plugin.StartCoroutine(plugin.LoadHildirFurnitureSoon());
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            /// <summary>
            /// Awake passes true and CopyOtherDB below passes false; each hook starts its own
            /// ConfigureSoon coroutine, so both can be running in one session.
            /// </summary>
            private static void Postfix()
            {
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null)
                {
                    plugin.StartCoroutine(plugin.ConfigureSoon(true));
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyOtherDBPatch
        {
            private static void Postfix()
            {
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null)
                {
                    plugin.StartCoroutine(plugin.ConfigureSoon(false));
                }
            }
        }

        /// <summary>
        /// Holds the sound effect name lists used when a piece is built and when it is destroyed.
        /// </summary>
        private sealed class EffectProfile
        {
            public readonly string[] BuildSfx;
            public readonly string[] DestroySfx;

            /// <summary>
            /// The single-name form wraps each name in a one-element array; the second constructor
            /// stores the arrays it is given without copying them.
            /// </summary>
            public EffectProfile(string buildSfx, string destroySfx)
                : this(new[] { buildSfx }, new[] { destroySfx }) { }

            public EffectProfile(string[] buildSfx, string[] destroySfx)
            {
                BuildSfx = buildSfx;
                DestroySfx = destroySfx;
            }
        }

        /// <summary>
        /// Read-only description of one runtime piece: the model asset to use, the prefab name, its
        /// shown name and description, its menu category, its icon and a template prefab name.
        /// </summary>
        private sealed class RuntimePieceDefinition
        {
            public readonly string ModelAssetName;
            public readonly string PrefabName;
            public readonly string DisplayName;
            public readonly string Description;
            public readonly Piece.PieceCategory Category;
            public readonly Sprite Icon;
            public readonly string TemplatePrefabName;

            public RuntimePieceDefinition(
                string modelAssetName,
                string prefabName,
                string displayName,
                string description,
                Piece.PieceCategory category,
                Sprite icon,
                string templatePrefabName)
            {
                ModelAssetName = modelAssetName;
                PrefabName = prefabName;
                DisplayName = displayName;
                Description = description;
                Category = category;
                Icon = icon;
                TemplatePrefabName = templatePrefabName;
            }
        }

        /// <summary>
        /// A plain mutable box around one value of type T; Value can be reassigned after
        /// construction.
        /// </summary>
        private sealed class FixedSetting<T>
        {
            public T Value;

            public FixedSetting(T value)
            {
                Value = value;
            }
        }

        [HarmonyPatch(typeof(Piece), "FreeBuildKey")]
        private static class PieceFreeBuildKeyPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip the game's FreeBuildKey. Only Mivorio vanilla web
            /// pieces take this path and get GlobalKeys.Everything; every other piece falls through
            /// to the original method and its result.
            /// </summary>
            private static bool Prefix(Piece __instance, ref GlobalKeys __result)
            {
                if (!IsMivorioVanillaWebPiece(__instance))
                {
                    return true;
                }

                __result = GlobalKeys.Everything;
                return false;
            }
        }

        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class PieceTableUpdateAvailablePatch
        {
            /// <summary>
            /// Reflected handles to the table's private available-piece lists and selected
            /// category. They are internal so the Hud patch can reuse them through
            /// RefreshVisibleCategories; when a lookup fails the field is null and the matching
            /// step is skipped.
            /// </summary>
            internal static readonly FieldInfo AvailablePiecesField = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
            internal static readonly FieldInfo SelectedCategoryField = AccessTools.Field(typeof(PieceTable), "m_selectedCategory");

            /// <summary>
            /// After the game rebuilds the available lists, the hammer table's categories are
            /// recomputed from them; other tables keep what the game built.
            /// </summary>
            private static void Postfix(PieceTable __instance)
            {
                if (!IsMivorioHammerPieceTable(__instance) || AvailablePiecesField == null)
                {
                    return;
                }

                IList availableCategories = AvailablePiecesField.GetValue(__instance) as IList;
                if (availableCategories == null)
                {
                    return;
                }

                UpdateVisibleCategories(__instance, availableCategories);
            }

            /// <summary>
            /// Same recompute as the postfix but callable outside UpdateAvailable; it does its own
            /// hammer-table check, so callers can pass any table.
            /// </summary>
            internal static void RefreshVisibleCategories(PieceTable table)
            {
                if (!IsMivorioHammerPieceTable(table) || AvailablePiecesField == null)
                {
                    return;
                }

                IList availableCategories = AvailablePiecesField.GetValue(table) as IList;
                if (availableCategories != null)
                {
                    UpdateVisibleCategories(table, availableCategories);
                }
            }

            /// <summary>
            /// Rebuilds m_categories and m_categoryLabels in place from two parallel arrays: entry
            /// i of visibleCategories is shown with label i, so both arrays must keep the same
            /// length and order, and that order is the tab order. Example: if only Misc and
            /// Furniture hold a counted piece, the lists become [Misc, Furniture] and ["Misc.",
            /// "Forniture"], and a selection of Feasts is moved to Misc.
            /// </summary>
            private static void UpdateVisibleCategories(PieceTable table, IList availableCategories)
            {
                if (table.m_categories == null)
                {
                    table.m_categories = new List<Piece.PieceCategory>();
                }
                if (table.m_categoryLabels == null)
                {
                    table.m_categoryLabels = new List<string>();
                }

                Piece.PieceCategory[] visibleCategories =
                {
                    Piece.PieceCategory.Misc,
                    Piece.PieceCategory.Feasts,
                    Piece.PieceCategory.BuildingStonecutter,
                    Piece.PieceCategory.Furniture,
                    Piece.PieceCategory.BuildingWorkbench
                };
                string[] visibleLabels = { "Misc.", "Building", "Heavy Build", "Forniture", "Nature" };
                // The existing list objects are cleared and refilled, so any reference to them
                // sees the new entries.
                table.m_categories.Clear();
                table.m_categoryLabels.Clear();

                for (int i = 0; i < visibleCategories.Length; i++)
                {
                    // A category with no counted piece is dropped, so later categories and their
                    // labels shift down to fill its slot.
                    if (!CategoryHasDiscoveredPiece(availableCategories, visibleCategories[i]))
                    {
                        continue;
                    }

                    table.m_categories.Add(visibleCategories[i]);
                    table.m_categoryLabels.Add(visibleLabels[i]);
                }

                if (SelectedCategoryField == null)
                {
                    return;
                }

                // The reflected value is boxed, so it is unboxed to the enum before it is
                // compared.
                Piece.PieceCategory selectedCategory = (Piece.PieceCategory)SelectedCategoryField.GetValue(table);
                // With nothing visible the selection is set to Max; otherwise a selection that is
                // no longer listed falls back to the first visible category.
                if (table.m_categories.Count == 0)
                {
                    SelectedCategoryField.SetValue(table, Piece.PieceCategory.Max);
                }
                else if (!table.m_categories.Contains(selectedCategory))
                {
                    SelectedCategoryField.SetValue(table, table.m_categories[0]);
                }
            }

            /// <summary>
            /// Uses the enum's integer value as an index into the per-category lists; an index out
            /// of range or an entry that is not a list counts as empty. A category counts only if
            /// it holds a piece whose own category is not All and that is not
            /// piece_repair_mivorio_molten, so a category holding just that repair piece gets no
            /// tab.
            /// </summary>
            private static bool CategoryHasDiscoveredPiece(IList availableCategories, Piece.PieceCategory category)
            {
                int categoryIndex = (int)category;
                if (categoryIndex < 0 || categoryIndex >= availableCategories.Count)
                {
                    return false;
                }

                IList pieces = availableCategories[categoryIndex] as IList;
                if (pieces == null)
                {
                    return false;
                }

                foreach (object value in pieces)
                {
                    Piece piece = value as Piece;
                    if (piece != null && piece.m_category != Piece.PieceCategory.All
                        && !string.Equals(GetNormalizedPrefabName(piece), "piece_repair_mivorio_molten",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateBuild")]
        private static class HudUpdateBuildCategoryTabsPatch
        {
            /// <summary>
            /// _pieceIconImageField and _imageColorProperty are filled lazily from the first icon
            /// that yields them and then reused for every later icon and frame.
            /// </summary>
            private static readonly FieldInfo PlayerBuildPiecesField = AccessTools.Field(typeof(Player), "m_buildPieces");
            private static readonly FieldInfo PieceCategoryTabsField = AccessTools.Field(typeof(Hud), "m_pieceCategoryTabs");
            private static readonly FieldInfo PieceIconsField = AccessTools.Field(typeof(Hud), "m_pieceIcons");
            private static readonly FieldInfo UnavailableIconColorField = AccessTools.Field(typeof(Hud), "s_colorRedBlueZeroAlpha");
            private static FieldInfo _pieceIconImageField;
            private static PropertyInfo _imageColorProperty;

            /// <summary>
            /// Refreshes the categories before the game's UpdateBuild runs, so it works with the
            /// filtered list; the refresh itself ignores tables that are not the hammer table.
            /// </summary>
            private static void Prefix(Player player)
            {
                if (player == null || PlayerBuildPiecesField == null)
                {
                    return;
                }

                PieceTableUpdateAvailablePatch.RefreshVisibleCategories(PlayerBuildPiecesField.GetValue(player) as PieceTable);
            }

            /// <summary>
            /// After UpdateBuild the categories are refreshed again, then surplus tabs are hidden
            /// and icon colors reapplied. The refresh must come first because
            /// HideSurplusCategoryTabs reads the category count it produces.
            /// </summary>
            private static void Postfix(Hud __instance, Player player)
            {
                if (__instance == null || player == null || PlayerBuildPiecesField == null)
                {
                    return;
                }

                PieceTable pieceTable = PlayerBuildPiecesField.GetValue(player) as PieceTable;
                if (!IsMivorioHammerPieceTable(pieceTable))
                {
                    return;
                }

                PieceTableUpdateAvailablePatch.RefreshVisibleCategories(pieceTable);
                HideSurplusCategoryTabs(__instance, pieceTable);
                ApplyNativeAvailabilityColors(__instance, player);
            }

            private static void HideSurplusCategoryTabs(Hud hud, PieceTable table)
            {
                if (PieceCategoryTabsField == null || table == null)
                {
                    return;
                }

                GameObject[] categoryTabs = PieceCategoryTabsField.GetValue(hud) as GameObject[];
                if (categoryTabs == null)
                {
                    return;
                }

                // Hiding starts at the first index past the visible count. Example: 3 visible
                // categories and 8 tab objects hide tabs 3 to 7, while tabs 0 to 2 stay as
                // UpdateBuild set them.
                int visibleCategoryCount = table.m_categories != null ? table.m_categories.Count : 0;
                for (int i = visibleCategoryCount; i < categoryTabs.Length; i++)
                {
                    if (categoryTabs[i] != null)
                    {
                        categoryTabs[i].SetActive(false);
                    }
                }
            }

            /// <summary>
            /// Icons are matched to player.GetBuildPieces() by index. An icon whose piece passes
            /// HaveRequirements with CanBuild is white, one that fails gets the game's unavailable
            /// color or the fallback below, and an icon with no piece at its index is painted
            /// white.
            /// </summary>
            private static void ApplyNativeAvailabilityColors(Hud hud, Player player)
            {
                if (PieceIconsField == null)
                {
                    return;
                }

                IList pieceIcons = PieceIconsField.GetValue(hud) as IList;
                if (pieceIcons == null || pieceIcons.Count == 0)
                {
                    return;
                }

                List<Piece> buildPieces = player.GetBuildPieces();
                Color unavailableColor = UnavailableIconColorField != null
                    ? (Color)UnavailableIconColorField.GetValue(null)
                    : new Color(1f, 0f, 1f, 0f);

                for (int i = 0; i < pieceIcons.Count; i++)
                {
                    object pieceIcon = pieceIcons[i];
                    if (pieceIcon == null)
                    {
                        continue;
                    }

                    // The field is resolved from the runtime type of the first non-null icon and
                    // then used for every icon after it.
                    if (_pieceIconImageField == null)
                    {
                        _pieceIconImageField = AccessTools.Field(pieceIcon.GetType(), "m_icon");
                    }

                    object image = _pieceIconImageField != null ? _pieceIconImageField.GetValue(pieceIcon) : null;
                    if (image == null)
                    {
                        continue;
                    }

                    // Looks for a public instance color property on the image's runtime type;
                    // while the lookup fails the property stays null, that icon is skipped and the
                    // lookup is tried again on the next icon.
                    if (_imageColorProperty == null)
                    {
                        _imageColorProperty = image.GetType().GetProperty(
                            "color",
                            BindingFlags.Public | BindingFlags.Instance);
                    }

                    if (_imageColorProperty == null)
                    {
                        continue;
                    }

                    Color color = Color.white;
                    if (i < buildPieces.Count)
                    {
                        Piece piece = buildPieces[i];
                        color = player.HaveRequirements(piece, Player.RequirementMode.CanBuild)
                            ? Color.white
                            : unavailableColor;
                    }

                    _imageColorProperty.SetValue(image, color, null);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerDebugModeVisibilityRefreshPatch
        {
            /// <summary>
            /// Only the local player is tracked. The first call just records the current debug
            /// state; after that RefreshAvailablePieces runs only on a frame where the state
            /// differs from the stored one, so each toggle of debug mode causes one refresh, not
            /// one per frame.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                bool debugModeActive = IsDebugModeActive();
                if (!_debugModeStateInitialized)
                {
                    _debugModeStateInitialized = true;
                    _lastDebugModeState = debugModeActive;
                    return;
                }

                if (_lastDebugModeState == debugModeActive)
                {
                    return;
                }

                _lastDebugModeState = debugModeActive;
                RefreshAvailablePieces(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem", typeof(ItemDrop.ItemData), typeof(bool))]
        private static class HumanoidEquipItemMoltenHammerFixPatch
        {
            /// <summary>
            /// Every item passed to this EquipItem overload goes to RepairMoltenHammerDropPrefab
            /// before the game's method runs, molten hammer or not.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData item)
            {
                RepairMoltenHammerDropPrefab(item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class HumanoidSetupVisEquipmentMoltenHammerFixPatch
        {
            private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
            private static readonly FieldInfo HiddenRightField = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
            private static readonly FieldInfo HiddenLeftField = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");

            /// <summary>
            /// Before visual equipment is set up, the items in all four hand slots, hidden ones
            /// included, go through RepairMoltenHammerDropPrefab; a slot field that reflection
            /// could not find yields null through the ?. operator.
            /// </summary>
            private static void Prefix(Humanoid __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                RepairMoltenHammerDropPrefab(RightItemField?.GetValue(__instance) as ItemDrop.ItemData);
                RepairMoltenHammerDropPrefab(LeftItemField?.GetValue(__instance) as ItemDrop.ItemData);
                RepairMoltenHammerDropPrefab(HiddenRightField?.GetValue(__instance) as ItemDrop.ItemData);
                RepairMoltenHammerDropPrefab(HiddenLeftField?.GetValue(__instance) as ItemDrop.ItemData);
            }
        }

        [HarmonyPatch(typeof(ItemStand), "DropItem")]
        private static class ItemStandDropItemSafetyPatch
        {
            /// <summary>
            /// Harmony finalizer: returning null means any exception thrown by DropItem is logged
            /// as a warning and then discarded instead of reaching the caller. When DropItem
            /// succeeds nothing is logged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    UnityEngine.Debug.LogWarning("[DalbeVel] Swallowed ItemStand.DropItem exception (stale item?): "
                        + __exception.Message);
                }
                return null;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "GetPrefab", typeof(int))]
        private static class ZNetSceneGetPrefabMoltenHammerAliasPatch
        {
            /// <summary>
            /// Only fills a failed lookup: when GetPrefab found nothing and the hash equals
            /// MoltenHammerAliasHash, the plugin's molten hammer object is returned. A real hit or
            /// any other hash passes through unchanged.
            /// </summary>
            private static void Postfix(int hash, ref GameObject __result)
            {
                if (__result != null || hash != MoltenHammerAliasHash)
                {
                    return;
                }
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null && plugin._mivorioMoltenHammer != null)
                {
                    __result = plugin._mivorioMoltenHammer;
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", typeof(int))]
        private static class ObjectDBGetItemPrefabMoltenHammerAliasPatch
        {
            /// <summary>
            /// Same alias fallback for ObjectDB item lookups, so both prefab lookups resolve the
            /// alias hash to the same object.
            /// </summary>
            private static void Postfix(int hash, ref GameObject __result)
            {
                if (__result != null || hash != MoltenHammerAliasHash)
                {
                    return;
                }
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null && plugin._mivorioMoltenHammer != null)
                {
                    __result = plugin._mivorioMoltenHammer;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class PlayerTryPlacePiecePatch
        {
            /// <summary>
            /// Harmony passes __state from this prefix to the postfix. Free placement is switched
            /// on only for Mivorio pieces, only while debug or no-cost mode is active, and never
            /// for Ventanas pieces. If placement cost was already off, Applied stays false and the
            /// postfix leaves the flag alone; otherwise the postfix puts back the earlier false
            /// value after TryPlacePiece returns.
            /// </summary>
            private static void Prefix(Player __instance, Piece piece, out NoCostState __state)
            {
                __state = new NoCostState();
                bool isWindowGroup = piece != null
                    && VentanasPrefabNameSet.Contains(GetNormalizedPrefabName(piece));
                if (!IsMivorioPiece(piece)
                    || !IsDebugOrNoCostActive(__instance)
                    || isWindowGroup)
                {
                    return;
                }

                __state.PreviousValue = GetNoPlacementCost(__instance);
                if (!__state.PreviousValue)
                {
                    SetNoPlacementCost(__instance, true);
                    __state.Applied = true;
                }
            }

            private static void Postfix(Player __instance, NoCostState __state)
            {
                if (__state != null && __state.Applied)
                {
                    SetNoPlacementCost(__instance, __state.PreviousValue);
                }
            }

            private class NoCostState
            {
                public bool Applied;
                public bool PreviousValue;
            }
        }

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class VentanasBoxOnlyAnchorPatch
        {
            private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

            /// <summary>
            /// For the local player's Ventanas ghost that has a BoxCollider on its root, every
            /// other collider, including those on inactive children, becomes a trigger and the root
            /// box is made solid, so only the root box acts as a physical collider. A ghost without
            /// a root BoxCollider is left unchanged.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                GameObject ghost = PlacementGhostField.GetValue(__instance) as GameObject;
                if (ghost == null)
                {
                    return;
                }

                Piece piece = ghost.GetComponent<Piece>();
                if (piece == null || !VentanasPrefabNameSet.Contains(GetNormalizedPrefabName(piece)))
                {
                    return;
                }

                BoxCollider root = ghost.GetComponent<BoxCollider>();
                if (root == null)
                {
                    return;
                }

                Collider[] colliders = ghost.GetComponentsInChildren<Collider>(true);
                foreach (Collider collider in colliders)
                {
                    if (collider != root)
                    {
                        collider.isTrigger = true;
                    }
                }

                root.isTrigger = false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_CreateFragments")]
        private static class VentanasNoGlassFragmentPatch
        {
            /// <summary>
            /// Before the fragment RPC runs on a Ventanas piece, each child GameObject carrying a
            /// MeshRenderer whose name starts with "Cube" is deactivated, inactive children
            /// included. Nothing here turns them back on afterwards.
            /// </summary>
            private static void Prefix(WearNTear __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                Piece piece = __instance.GetComponent<Piece>();
                if (piece == null || !VentanasPrefabNameSet.Contains(GetNormalizedPrefabName(piece)))
                {
                    return;
                }

                MeshRenderer[] renderers = __instance.GetComponentsInChildren<MeshRenderer>(true);
                foreach (MeshRenderer renderer in renderers)
                {
                    if (renderer != null && renderer.gameObject.name.StartsWith(
                        "Cube",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        renderer.gameObject.SetActive(false);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static partial class RopeGhostTerrainLiftPatch
        {
            /// <summary>
            /// Two snap points under SnapMatchDistance apart count as joined; TerrainClearance is
            /// the gap kept above a surface; MaxLift is the default upper bound for a lift;
            /// SamplesPerAxis gives a 5 by 5 probe grid per mesh; SurfaceProbeHeight is how far
            /// above the ghost pivot the downward surface rays may start.
            /// </summary>
            private const float SnapMatchDistance = 0.03f;
            private const float TerrainClearance = 0.02f;
            private const float MaxLift = 3f;
            private const int SamplesPerAxis = 5;
            private const float SurfaceProbeHeight = 0.3f;
            /// <summary>
            /// Both layer masks are built on first use; zero means not built yet.
            /// </summary>
            private static int _surfaceMask;
            private static int _terrainOnlySurfaceMask;
            /// <summary>
            /// EitherEndSnapRange is the farthest a rope attach point may be for the snap assist to
            /// use it, and RopeAttachSnapPointSuffix is the name ending that marks such points.
            /// </summary>
            private const float EitherEndSnapRange = 4f;
            private const string RopeAttachSnapPointSuffix = "_RopeAttach";

            /// <summary>
            /// Uses the per-prefab override when there is one, otherwise the default of 3.
            /// </summary>
            private static float GetMaxLift(string prefabName)
            {
                float liftOverride;
                return MaxLiftOverrideByPrefab.TryGetValue(prefabName, out liftOverride) ? liftOverride : MaxLift;
            }

            /// <summary>
            /// The either-end snap assist runs first and may move the ghost; then, for lift
            /// prefabs, a ghost already joined to another piece is left alone and any other is
            /// raised. Both helpers clear and refill the shared snap lists, and the snapped check
            /// sees the ghost where the assist left it.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null
                    || __instance != Player.m_localPlayer
                    || ZoneSystem.instance == null)
                {
                    return;
                }

                GameObject ghost = PlacementGhostField.GetValue(__instance) as GameObject;
                if (ghost == null || !ghost.activeSelf)
                {
                    return;
                }

                Piece piece = ghost.GetComponent<Piece>();
                if (piece == null)
                {
                    return;
                }

                string prefabName = GetNormalizedPrefabName(piece);
                if (EitherEndSnapPrefabNames.Contains(prefabName))
                {
                    ApplyEitherEndSnapAssist(__instance, ghost, piece);
                }

                if (!LiftPrefabNames.Contains(prefabName))
                {
                    return;
                }

                if (IsSnappedToOtherPiece(piece, ghost.transform))
                {
                    return;
                }

                if (_surfaceMask == 0)
                {
                    _surfaceMask = LayerMask.GetMask(
                        "Default",
                        "static_solid",
                        "Default_small",
                        "piece",
                        "terrain",
                        "vehicle");
                }

                if (_terrainOnlySurfaceMask == 0)
                {
                    _terrainOnlySurfaceMask = LayerMask.GetMask(
                        "Default",
                        "static_solid",
                        "Default_small",
                        "terrain",
                        "vehicle");
                }

                // Prefabs in the wall-mount exclusion set use the mask without the "piece" layer,
                // so placed pieces never push them up; only terrain and the other listed layers
                // do.
                int surfaceMask = WallMountSurfaceExclusionPrefabNames.Contains(prefabName)
                    ? _terrainOnlySurfaceMask
                    : _surfaceMask;
                float lift = 0f;
                // For each mesh, a 5 by 5 grid on the bottom face of its local bounds (fractions
                // 0, 0.25, 0.5, 0.75 and 1 along x and z) is turned into world points, and lift
                // keeps the largest shortfall against ground height or a surface below. Example:
                // ground at 10.50 under a point at 10.30 gives 10.50 + 0.02 - 10.30 = 0.22.
                MeshFilter[] meshFilters = ghost.GetComponentsInChildren<MeshFilter>();
                foreach (MeshFilter meshFilter in meshFilters)
                {
                    Mesh mesh = meshFilter == null ? null : meshFilter.sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }

                    Bounds localBounds = mesh.bounds;
                    for (int xSample = 0; xSample < SamplesPerAxis; xSample++)
                    {
                        float xAmount = xSample / (float)(SamplesPerAxis - 1);
                        float localX = Mathf.Lerp(localBounds.min.x, localBounds.max.x, xAmount);
                        for (int zSample = 0; zSample < SamplesPerAxis; zSample++)
                        {
                            float zAmount = zSample / (float)(SamplesPerAxis - 1);
                            float localZ = Mathf.Lerp(localBounds.min.z, localBounds.max.z, zAmount);
                            Vector3 localBottom = new Vector3(localX, localBounds.min.y, localZ);
                            Vector3 worldBottom = meshFilter.transform.TransformPoint(localBottom);
                            float groundHeight = ZoneSystem.instance.GetGroundHeight(worldBottom);
                            lift = Mathf.Max(lift, groundHeight + TerrainClearance - worldBottom.y);

                            // The ray starts at the higher of pivot plus 0.3 and the sample point,
                            // and its length reaches 0.001 past the point. Example: pivot at 10.0
                            // and point at 9.8 give an origin at 10.3 and a distance of 0.501, so
                            // only surfaces between those heights count.
                            float surfaceRayHeight = Mathf.Max(
                                ghost.transform.position.y + SurfaceProbeHeight,
                                worldBottom.y);
                            Vector3 surfaceRayOrigin = new Vector3(worldBottom.x, surfaceRayHeight, worldBottom.z);
                            float surfaceRayDistance = surfaceRayHeight - worldBottom.y + 0.001f;
                            if (Physics.Raycast(
                                surfaceRayOrigin,
                                Vector3.down,
                                out RaycastHit surfaceHit,
                                surfaceRayDistance,
                                surfaceMask,
                                QueryTriggerInteraction.Ignore))
                            {
                                lift = Mathf.Max(lift, surfaceHit.point.y + TerrainClearance - worldBottom.y);
                            }
                        }
                    }
                }

                // The ghost moves only when lift is positive and strictly below the limit; a
                // larger shortfall leaves it where it is rather than clamping. Example: with the
                // default 3, a lift of 0.22 raises the ghost and a lift of 3.5 does nothing.
                float maxLift = GetMaxLift(prefabName);
                if (lift > 0f && lift < maxLift)
                {
                    ghost.transform.position += Vector3.up * lift;
                }
            }

            private static void ApplyEitherEndSnapAssist(Player player, GameObject ghost, Piece piece)
            {
                // No assist while an alt-place button is held or while a manual snap point is
                // chosen, meaning the reflected index is 0 or more.
                if (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"))
                {
                    return;
                }
                if (ManualSnapPointField != null && (int)ManualSnapPointField.GetValue(player) >= 0)
                {
                    return;
                }

                OwnSnapPoints.Clear();
                piece.GetSnapPoints(OwnSnapPoints);
                if (OwnSnapPoints.Count == 0)
                {
                    return;
                }

                // When the captured ray is valid and there is more than one own point, the point
                // nearest the ray point goes to the front of a scratch list and the rest keep
                // their order, so that point is tried first below.
                List<Transform> orderedOwnPoints = OwnSnapPoints;
                if (PieceRayTestCapturePatch.LastRayValid && OwnSnapPoints.Count > 1)
                {
                    Transform nearest = OwnSnapPoints[0];
                    float nearestDist = Vector3.Distance(nearest.position, PieceRayTestCapturePatch.LastRayPoint);
                    for (int i = 1; i < OwnSnapPoints.Count; i++)
                    {
                        float dist = Vector3.Distance(OwnSnapPoints[i].position, PieceRayTestCapturePatch.LastRayPoint);
                        if (dist < nearestDist) { nearestDist = dist; nearest = OwnSnapPoints[i]; }
                    }
                    OrderedOwnPointsScratch.Clear();
                    OrderedOwnPointsScratch.Add(nearest);
                    foreach (Transform p in OwnSnapPoints)
                    {
                        if (!ReferenceEquals(p, nearest)) { OrderedOwnPointsScratch.Add(p); }
                    }
                    orderedOwnPoints = OrderedOwnPointsScratch;
                }

                // Each step moves the query point halfway toward the next own point. Example:
                // ghost G with points A then B gives (G + A) / 2, then G/4 + A/4 + B/2, so later
                // points weigh more. Snap points within 7 of it are gathered.
                Vector3 queryPoint = ghost.transform.position;
                foreach (Transform p in orderedOwnPoints)
                {
                    queryPoint = Vector3.Lerp(queryPoint, p.position, 0.5f);
                }

                OtherSnapPoints.Clear();
                OtherPieces.Clear();
                Piece.GetSnapPoints(queryPoint, 7f, OtherSnapPoints, OtherPieces);

                Transform overriddenFrom = null;
                Transform overriddenTo = null;
                float overrideSharedDistance = EitherEndSnapRange;
                bool anyOrdinarySnapMatch = false;

                // For each own point in order, the nearest rope attach point strictly closer than
                // 4 is found; the first own point that has one wins and the loop stops, so later
                // own points are never compared. Other snap points do not compete and only set
                // anyOrdinarySnapMatch when within 0.03 of an own point examined so far.
                foreach (Transform ourPoint in orderedOwnPoints)
                {
                    Transform bestRopeAttachPoint = null;
                    float bestRopeAttachDistance = EitherEndSnapRange;

                    foreach (Transform candidate in OtherSnapPoints)
                    {
                        if (candidate == null) { continue; }
                        Piece candidatePiece = candidate.GetComponentInParent<Piece>();
                        // Snap points on the ghost's own piece are skipped.
                        if (candidatePiece == piece) { continue; }

                        if (!candidate.name.EndsWith(
                            RopeAttachSnapPointSuffix,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            if (Vector3.Distance(ourPoint.position, candidate.position) <= SnapMatchDistance)
                            {
                                anyOrdinarySnapMatch = true;
                            }
                            continue;
                        }

                        float ropeDist = Vector3.Distance(ourPoint.position, candidate.position);
                        if (ropeDist < bestRopeAttachDistance)
                        {
                            bestRopeAttachDistance = ropeDist;
                            bestRopeAttachPoint = candidate;
                        }
                    }

                    if (bestRopeAttachPoint != null)
                    {
                        overriddenFrom = ourPoint;
                        overriddenTo = bestRopeAttachPoint;
                        overrideSharedDistance = bestRopeAttachDistance;
                        break;
                    }
                }

                // When the chosen rope attach point is more than 0.03 away, the ghost is shifted
                // by the offset between the two points and the call ends. Example: own point at
                // (0, 1, 0) and attach point at (0, 1.5, 2) move the ghost by (0, 0.5, 2). An
                // attach point already within 0.03 falls through to the check below.
                if (overriddenFrom != null && overrideSharedDistance > SnapMatchDistance)
                {
                    ghost.transform.position += overriddenTo.position - overriddenFrom.position;
                    return;
                }

                // If an ordinary snap point matched and the ray is valid, the ghost is shifted so
                // the first ordered own point sits on the captured ray point.
                if (anyOrdinarySnapMatch && PieceRayTestCapturePatch.LastRayValid && orderedOwnPoints.Count > 0)
                {
                    ghost.transform.position += PieceRayTestCapturePatch.LastRayPoint - orderedOwnPoints[0].position;
                }
            }

            /// <summary>
            /// True when any own snap point is strictly closer than 0.03 to any snap point found
            /// within 10 of the ghost's position. A ghost with no snap points of its own returns
            /// false, so it is always considered for lifting.
            /// </summary>
            private static bool IsSnappedToOtherPiece(Piece ghostPiece, Transform ghostTransform)
            {
                OwnSnapPoints.Clear();
                OtherSnapPoints.Clear();
                OtherPieces.Clear();

                ghostPiece.GetSnapPoints(OwnSnapPoints);
                if (OwnSnapPoints.Count == 0)
                {
                    return false;
                }

                Piece.GetSnapPoints(ghostTransform.position, 10f, OtherSnapPoints, OtherPieces);

                foreach (Transform ownPoint in OwnSnapPoints)
                {
                    foreach (Transform otherPoint in OtherSnapPoints)
                    {
                        if (otherPoint != null
                            && Vector3.Distance(ownPoint.position, otherPoint.position) < SnapMatchDistance)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
    }
}
