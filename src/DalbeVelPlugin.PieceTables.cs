/*
 * Manages Valheim build-piece tables and the HammerMolten tool through the ObjectDB and ZNetScene
 * singletons. It copies the vanilla Hammer's progression, recipe and repair piece onto
 * HammerMolten, registers a "Molten" alias item, and adds, removes and reorders pieces across
 * tables. It also sets up table categories and measures the local bounds of named material regions
 * inside a prefab. Lookups scan ObjectDB.m_items or ZNetScene.m_prefabs by case-insensitive name,
 * so they return null until those singletons exist. The cloned repair piece and alias are kept in
 * _hammerMoltenRepairPiece and _hammerMoltenAlias and reused, and most add steps first remove or
 * check for existing entries so they can run more than once.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true with an axis-aligned box in root's local space that covers every vertex of
        /// each sub-mesh whose material name contains searchTerm (case-insensitive). If nothing
        /// matches, it returns false and localBounds stays a zero box at the origin.
        /// </summary>
        private static bool TryCalculateNamedMaterialLocalBounds(GameObject root, string searchTerm, out Bounds localBounds)
        {
            bool found = false;
            // Placeholder only: the real box is seeded from the first matched point, so the origin
            // is not forced into the result.
            localBounds = new Bounds(Vector3.zero, Vector3.zero);

            // The true argument includes inactive children, so disabled parts of the prefab are
            // measured too.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null)
                {
                    continue;
                }

                // This is a substring test, not an equality test: a searchTerm of "glow" matches a
                // renderer object named "Lamp_Glow_01".
                bool rendererNameMatches = renderer.gameObject.name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
                Material[] rendererMaterials = renderer.sharedMaterials;
                bool rendererUsesNamedMaterial = RendererUsesNamedMaterial(renderer, searchTerm);
                Mesh mesh = filter.sharedMesh;

                // When the mesh is not readable, its vertex data can't be read from script.
                // Matching renderers then add the corners of their whole world bounds instead,
                // which is coarser than a per-sub-mesh result.
                if (!mesh.isReadable)
                {
                    if (rendererNameMatches || rendererUsesNamedMaterial)
                    {
                        EncapsulateRendererBoundsInLocal(root, renderer, ref localBounds, ref found);
                    }
                    continue;
                }

                Vector3[] vertices = mesh.vertices;
                int subMeshCount = mesh.subMeshCount;

                // Sub-mesh i is drawn with material slot i, so each sub-mesh is tested against the
                // material at the same index.
                for (int subMeshIndex = 0; subMeshIndex < subMeshCount; subMeshIndex++)
                {
                    // A mesh can have more sub-meshes than material slots; extra sub-meshes get a
                    // null material and can only qualify through the object-name fallback.
                    Material material = rendererMaterials != null && subMeshIndex < rendererMaterials.Length
                        ? rendererMaterials[subMeshIndex]
                        : null;

                    bool materialNameMatches = material != null &&
                        material.name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;

                    // Some custom Valheim props keep generic/empty slot material names while
                    // the renderer or sub-mesh belongs to the named holder object. There,
                    // use the named renderer as a conservative fallback for anchor detection.
                    bool fallbackObjectName = !rendererUsesNamedMaterial && rendererNameMatches && subMeshCount == 1;

                    // A sub-mesh is skipped unless its own material matches or the single-sub-mesh
                    // name fallback applies. If the renderer has any matching material, only those
                    // slots count, even when the object name also matches.
                    if (!materialNameMatches && !fallbackObjectName)
                    {
                        continue;
                    }

                    // Triangle indices repeat shared vertices, which is harmless because
                    // Encapsulate ignores points already inside the box.
                    int[] triangles = mesh.GetTriangles(subMeshIndex);
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        int vertexIndex = triangles[i];
                        // Guards against indices outside the vertex array so a malformed mesh
                        // can't throw here.
                        if (vertexIndex < 0 || vertexIndex >= vertices.Length)
                        {
                            continue;
                        }

                        // Each vertex goes from renderer-local space to world space, then into
                        // root-local space, so parts on nested or offset child transforms end up
                        // in one common frame.
                        Vector3 localPoint = root.transform.InverseTransformPoint(renderer.transform.TransformPoint(vertices[vertexIndex]));
                        // The first accepted point seeds a zero-size box. Later points only grow
                        // it, so the result is the tight box of matched points.
                        if (!found)
                        {
                            localBounds = new Bounds(localPoint, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(localPoint);
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// True as soon as any shared material slot's name contains searchTerm, ignoring case. A
        /// null array or null slots count as no match.
        /// </summary>
        private static bool RendererUsesNamedMaterial(Renderer renderer, string searchTerm)
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
            {
                return false;
            }

            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material != null && material.name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the renderer's world bounds and converts its eight corners into root-local space,
        /// growing the caller's box. If root is rotated relative to the world, the result is looser
        /// than the real shape: a 2-unit-wide world box seen from a root turned 45° about y spans
        /// about 2.83 units on root's x axis.
        /// </summary>
        private static void EncapsulateRendererBoundsInLocal(GameObject root, Renderer renderer, ref Bounds localBounds, ref bool found)
        {
            Bounds bounds = GetRendererWorldBounds(renderer);
            // Each of the three nested 0/1 loops picks min or max on one axis, giving all 2×2×2 =
            // 8 corners.
            for (int xIndex = 0; xIndex < 2; xIndex++)
            {
                for (int yIndex = 0; yIndex < 2; yIndex++)
                {
                    for (int zIndex = 0; zIndex < 2; zIndex++)
                    {
                        Vector3 worldCorner = new Vector3(
                            xIndex == 0 ? bounds.min.x : bounds.max.x,
                            yIndex == 0 ? bounds.min.y : bounds.max.y,
                            zIndex == 0 ? bounds.min.z : bounds.max.z);
                        Vector3 localCorner = root.transform.InverseTransformPoint(worldCorner);
                        // found is shared with the caller, so if no earlier vertex was matched,
                        // the first corner seeds the box.
                        if (!found)
                        {
                            localBounds = new Bounds(localCorner, Vector3.zero);
                            found = true;
                        }
                        else
                        {
                            localBounds.Encapsulate(localCorner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keep HammerMolten on the vanilla Hammer progression rules.
        /// </summary>
        private void CopyVanillaHammerProgression(ItemDrop moltenHammer)
        {
            // Nothing can be copied without the molten item's shared data, so the method exits
            // silently.
            if (moltenHammer == null || moltenHammer.m_itemData == null ||
                moltenHammer.m_itemData.m_shared == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData molten = moltenHammer.m_itemData.m_shared;
            // FindItem takes the first ObjectDB entry named "Hammer", ignoring case.
            ItemDrop hammer = FindItem("Hammer");

            if (hammer != null && hammer.m_itemData != null && hammer.m_itemData.m_shared != null)
            {
                ItemDrop.ItemData.SharedData vanilla = hammer.m_itemData.m_shared;
                // The quality cap never drops below 4: a vanilla cap of 4 stays 4, and a cap of 3
                // becomes 4.
                molten.m_maxQuality = Mathf.Max(4, vanilla.m_maxQuality);
                molten.m_useDurability = vanilla.m_useDurability;
                molten.m_destroyBroken = vanilla.m_destroyBroken;
                molten.m_canBeReparied = vanilla.m_canBeReparied;
                molten.m_maxDurability = vanilla.m_maxDurability;
                molten.m_durabilityPerLevel = vanilla.m_durabilityPerLevel;
                molten.m_useDurabilityDrain = vanilla.m_useDurabilityDrain;
                molten.m_durabilityDrain = vanilla.m_durabilityDrain;
                molten.m_placementDurabilitySkill = vanilla.m_placementDurabilitySkill;
                molten.m_placementDurabilityMax = vanilla.m_placementDurabilityMax;

                Logger.LogInfo("HammerMolten now inherits vanilla Hammer repair and quality progression (max quality " + molten.m_maxQuality + ").");
            }
            else
            {
                // Vanilla Hammer data is unavailable: use safe fallback values.
                molten.m_maxQuality = Mathf.Max(4, molten.m_maxQuality);
                // In this fallback only the quality, durability on/off, destroy, repair and
                // durability amounts are set. Drain and placement-durability fields keep whatever
                // the molten item already had.
                molten.m_useDurability = true;
                molten.m_destroyBroken = false;
                molten.m_canBeReparied = true;
                // The floors raise only: a molten max durability of 80 becomes 100, while 250
                // stays 250. Per-level durability likewise rises to at least 50.
                molten.m_maxDurability = Mathf.Max(100f, molten.m_maxDurability);
                molten.m_durabilityPerLevel = Mathf.Max(50f, molten.m_durabilityPerLevel);

                Logger.LogWarning("Vanilla Hammer item data was unavailable; HammerMolten repair and quality progression used safe fallback values.");
            }
        }

        /// <summary>
        /// Keep a repair button first in the HammerMolten piece table.
        /// </summary>
        private void EnsureRepairPieceFirst(PieceTable moltenTable, Sprite moltenIcon)
        {
            // Without a table and piece list there is nowhere to place the repair entry.
            if (moltenTable == null || moltenTable.m_pieces == null)
            {
                return;
            }

            // First look in the vanilla Hammer table; otherwise fall back to
            // the ZNetScene piece_repair prefab.
            GameObject vanilla = null;
            // The vanilla table is searched first, matching "piece_repair" by name ignoring case.
            PieceTable hammerTable = FindPieceTable("Hammer");

            if (hammerTable != null && hammerTable.m_pieces != null)
            {
                foreach (GameObject piece in hammerTable.m_pieces)
                {
                    if (piece != null &&
                        string.Equals(piece.name, "piece_repair", StringComparison.OrdinalIgnoreCase))
                    {
                        vanilla = piece;
                        break;
                    }
                }
            }

            // Falls back to the ZNetScene prefab list when the Hammer table is missing or has no
            // repair entry.
            if (vanilla == null)
            {
                vanilla = FindZNetPrefab("piece_repair");
            }

            if (vanilla == null)
            {
                Logger.LogWarning("Vanilla piece_repair was not found for HammerMolten.");
                return;
            }

            // The clone is made only once and cached in _hammerMoltenRepairPiece; later calls
            // reuse it and only update its icon and position.
            if (_hammerMoltenRepairPiece == null)
            {
                // The source is deactivated before Instantiate so the copy is created inactive,
                // and its components' Awake does not run at copy time.
                bool wasActive = vanilla.activeSelf;
                vanilla.SetActive(false);
                try
                {
                    _hammerMoltenRepairPiece = UnityEngine.Object.Instantiate(vanilla);
                }
                finally
                {
                    // In finally, so the vanilla prefab gets its original active state back even
                    // if Instantiate throws.
                    vanilla.SetActive(wasActive);
                }

                _hammerMoltenRepairPiece.name = "piece_repair_mivorio_molten";
                // The clone then takes on the source's original active state.
                _hammerMoltenRepairPiece.SetActive(wasActive);
                // Keeps the cached clone alive across scene loads, so the field does not point to
                // a destroyed object after a world change.
                UnityEngine.Object.DontDestroyOnLoad(_hammerMoltenRepairPiece);
            }

            Piece repairPiece = _hammerMoltenRepairPiece.GetComponent<Piece>();
            // The icon is overwritten on every call, so a later call with a different sprite
            // replaces the earlier one.
            if (repairPiece != null && moltenIcon != null)
            {
                repairPiece.m_icon = moltenIcon;
            }

            // Walks backwards so RemoveAt doesn't shift entries not yet visited. Every entry named
            // like the vanilla repair piece or the clone is removed, so repeated calls leave
            // exactly one clone entry.
            for (int index = moltenTable.m_pieces.Count - 1; index >= 0; index--)
            {
                GameObject piece = moltenTable.m_pieces[index];
                if (piece != null &&
                    (string.Equals(piece.name, vanilla.name, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(piece.name, _hammerMoltenRepairPiece.name, StringComparison.OrdinalIgnoreCase)))
                {
                    moltenTable.m_pieces.RemoveAt(index);
                }
            }

            // Index 0 puts the repair button ahead of all other pieces in the list.
            moltenTable.m_pieces.Insert(0, _hammerMoltenRepairPiece);

            if (_logChanges.Value)
            {
                Logger.LogInfo("Placed the HammerMolten repair button first in every HammerMolten category.");
            }
        }

        /// <summary>
        /// Makes sure an item prefab named "Molten" exists in ObjectDB. If one is already listed
        /// (name compared ignoring case), it is adopted and re-registered; otherwise the given
        /// hammer prefab is cloned once and registered under that name.
        /// </summary>
        private void EnsureMoltenAlias(GameObject hammer)
        {
            GameObject existingAlias = FindObjectDBItemPrefab("Molten");
            if (existingAlias != null)
            {
                // Adopting the existing entry keeps the field pointing at the object ObjectDB
                // actually holds, instead of creating a second prefab with the same name.
                _hammerMoltenAlias = existingAlias;
                RegisterItemPrefab(existingAlias);
                RegisterLateZNetPrefab(existingAlias);
                return;
            }

            if (_hammerMoltenAlias == null)
            {
                // The clone copies every component of the passed hammer prefab, including its
                // ItemDrop data.
                _hammerMoltenAlias = UnityEngine.Object.Instantiate(hammer);
                _hammerMoltenAlias.name = "Molten";
                UnityEngine.Object.DontDestroyOnLoad(_hammerMoltenAlias);

                ItemDrop aliasDrop = _hammerMoltenAlias.GetComponent<ItemDrop>();
                if (aliasDrop != null && aliasDrop.m_itemData != null)
                {
                    // Points the clone's drop prefab at itself, so an item built from it refers
                    // back to the "Molten" prefab, not the source.
                    aliasDrop.m_itemData.m_dropPrefab = _hammerMoltenAlias;
                }
            }

            // The add is skipped when ContainsPrefab finds the alias name already in the item
            // list.
            if (!ContainsPrefab(ObjectDB.instance.m_items, _hammerMoltenAlias.name))
            {
                ObjectDB.instance.m_items.Add(_hammerMoltenAlias);
            }

            // Registration runs on both paths, so the lookup tables are refreshed even when the
            // list entry already existed.
            RegisterItemPrefab(_hammerMoltenAlias);
            RegisterLateZNetPrefab(_hammerMoltenAlias);
            Logger.LogInfo("Registered Molten alias for HammerMolten saved-item compatibility.");
        }

        /// <summary>
        /// Creates or updates the HammerMolten crafting recipe. It copies the vanilla Hammer recipe
        /// when one is found, and otherwise builds it from the configured requirement string.
        /// </summary>
        private void AddHammerMoltenRecipe()
        {
            // The config switch and a loaded recipe list are both required; otherwise nothing is
            // created or changed.
            if (!_addHammerMoltenRecipe.Value || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return;
            }

            GameObject hammerMoltenObject = FindObjectDBItemPrefab("HammerMolten");
            ItemDrop hammerMolten = hammerMoltenObject == null ? null : hammerMoltenObject.GetComponent<ItemDrop>();
            if (hammerMolten == null)
            {
                return;
            }

            Recipe existingRecipe = null;
            Recipe vanillaHammerRecipe = null;
            ItemDrop vanillaHammer = FindItem("Hammer");
            // One pass over all recipes finds both the molten and the vanilla recipe. If several
            // recipes produce the same item, the last one in the list wins.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null)
                {
                    continue;
                }

                if (recipe.m_item == hammerMolten)
                {
                    existingRecipe = recipe;
                }

                if (vanillaHammer != null && recipe.m_item == vanillaHammer)
                {
                    vanillaHammerRecipe = recipe;
                }
            }

            // Vanilla requirements are cloned, not shared, so later changes to one recipe's
            // requirement objects don't affect the other.
            Piece.Requirement[] requirements = vanillaHammerRecipe == null
                ? ParseRequirements(_hammerMoltenRecipeRequirements.Value)
                : CloneRequirements(vanillaHammerRecipe.m_resources);
            // A null result stops the method before any recipe is created or changed.
            if (requirements == null)
            {
                Logger.LogWarning("HammerMolten recipe was not added because RecipeRequirements is invalid.");
                return;
            }

            // A recipe is created only when none exists; on later calls the found recipe is
            // updated in place, so the list never gets a second HammerMolten recipe from here.
            if (existingRecipe == null)
            {
                existingRecipe = ScriptableObject.CreateInstance<Recipe>();
                existingRecipe.name = "Recipe_HammerMolten";
                existingRecipe.m_item = hammerMolten;
                ObjectDB.instance.m_recipes.Add(existingRecipe);
            }

            // Each field copies the vanilla recipe or uses a fixed fallback: amount 1, no crafting
            // station, repair at piece_workbench, minimum station level 1 and quality multiplier
            // 1.
            existingRecipe.m_amount = vanillaHammerRecipe == null ? 1 : vanillaHammerRecipe.m_amount;
            existingRecipe.m_enabled = true;
            existingRecipe.m_resources = requirements;
            existingRecipe.m_craftingStation = vanillaHammerRecipe == null ? null : vanillaHammerRecipe.m_craftingStation;
            existingRecipe.m_repairStation = vanillaHammerRecipe == null ? FindStation("piece_workbench") : vanillaHammerRecipe.m_repairStation;
            existingRecipe.m_minStationLevel = vanillaHammerRecipe == null ? 1 : vanillaHammerRecipe.m_minStationLevel;
            existingRecipe.m_requireOnlyOneIngredient = vanillaHammerRecipe != null && vanillaHammerRecipe.m_requireOnlyOneIngredient;
            existingRecipe.m_qualityResultAmountMultiplier = vanillaHammerRecipe == null ? 1f : vanillaHammerRecipe.m_qualityResultAmountMultiplier;

            Logger.LogInfo("Configured HammerMolten recipe with vanilla Hammer crafting, repair and upgrade behavior.");
        }

        /// <summary>
        /// Adds a piece prefab to the build table of the named item. It returns true only when the
        /// piece was actually added; a blank table name means "Hammer".
        /// </summary>
        private bool AddPieceToTable(GameObject piecePrefab, string tableItemName)
        {
            if (string.IsNullOrWhiteSpace(tableItemName))
            {
                tableItemName = "Hammer";
            }

            PieceTable table = FindPieceTable(tableItemName);
            if (table == null || table.m_pieces == null)
            {
                if (_logChanges.Value)
                {
                    Logger.LogWarning("Piece table not found for item: " + tableItemName);
                }
                return false;
            }

            // Skips a piece that is already listed, so repeated registration doesn't duplicate
            // buttons.
            if (ContainsPrefab(table.m_pieces, piecePrefab.name))
            {
                return false;
            }

            table.m_pieces.Add(piecePrefab);
            return true;
        }

        /// <summary>
        /// Moves the vegetation pieces so they are listed only in the table named by
        /// _defaultPieceTable. They are removed from every other item's table, then added to that
        /// one under the BuildingWorkbench category.
        /// </summary>
        private void EnforceNaturePiecesHammerOnly()
        {
            PieceTable hammerTable = FindPieceTable(_defaultPieceTable.Value);
            if (hammerTable == null || hammerTable.m_pieces == null)
            {
                return;
            }

            // natureNames is used for removal and natureTargetPrefabs for adding; both hold the
            // same names, compared ignoring case.
            HashSet<string> natureNames = new HashSet<string>(VegetationPrefabNames, StringComparer.OrdinalIgnoreCase);
            natureNames.Add("Mivorio_StalagmiteFormation");
            HashSet<string> natureTargetPrefabs = new HashSet<string>(natureNames, StringComparer.OrdinalIgnoreCase);

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                    PieceTable ownTable = drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null
                        ? null
                        : drop.m_itemData.m_shared.m_buildPieces;
                    // The target table is skipped here so its own nature pieces are not stripped
                    // before the add loop.
                    if (ownTable == null || ownTable == hammerTable)
                    {
                        continue;
                    }
                    if (ownTable.m_pieces == null)
                    {
                        continue;
                    }

                    // Removal goes by prefab name, so clones or equal-named copies are removed as
                    // well.
                    int removed = ownTable.m_pieces.RemoveAll(g => g != null && natureNames.Contains(g.name));
                    if (removed > 0)
                    {
                        Logger.LogInfo("[NATURE] quitadas " + removed + " piezas de la tabla '" + item.name + "'.");
                    }
                }
            }

            int added = 0;
            foreach (string natureName in natureTargetPrefabs)
            {
                // Loaded prefabs are tried before ZNetScene; names found in neither are skipped
                // without a warning.
                GameObject prefab = FindLoadedPrefab(natureName) ?? FindZNetPrefab(natureName);
                if (prefab == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // The category is set on the prefab itself, even when the piece is already in
                    // the table, so every table showing this prefab sees the new category.
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                }

                // Avoid re-adding duplicates from repeated refresh passes.
                bool alreadyPresent = hammerTable.m_pieces.Exists(g =>
                    g == prefab ||
                    (g != null && string.Equals(g.name, natureName, StringComparison.Ordinal)));
                // Only missing pieces are added and counted, so the log reports new additions
                // only.
                if (!alreadyPresent)
                {
                    hammerTable.m_pieces.Add(prefab);
                    added++;
                }
            }

            if (added > 0)
            {
                Logger.LogInfo("[NATURE] agregadas " + added + " piezas al martillo.");
            }
        }

        /// <summary>
        /// Reorders the default table as repair-style pieces first, then listed pieces in
        /// configured order, then all others. It also moves listed pieces into the category of
        /// their group.
        /// </summary>
        private void ApplyCustomPieceOrder()
        {
            PieceTable table = FindPieceTable(_defaultPieceTable.Value);
            if (table == null || table.m_pieces == null)
                return;

            // The rank counter runs across groups in this order. If the Misc array has three names
            // they get ranks 0 to 2, and the first Building name gets rank 3.
            string[][] groups = new string[][] {
                _customOrderMisc, _customOrderBuilding, _customOrderHeavy, _customOrderFurniture, _customOrderNature
            };
            int[] categoryValues = new int[] { 0, 5, 3, 4, 2 }; // Misc, Building, Heavy, Furniture, Nature
            Dictionary<string, int> nameToCategory = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> desiredRank = new Dictionary<string, int>(StringComparer.Ordinal);
            int rank = 0;
            for (int g = 0; g < groups.Length; g++)
            {
                for (int i = 0; i < groups[g].Length; i++)
                {
                    // If a name appears in more than one group, the later group overwrites both
                    // its category and its rank.
                    nameToCategory[groups[g][i]] = categoryValues[g];
                    desiredRank[groups[g][i]] = rank++;
                }
            }

            List<GameObject> pieces = table.m_pieces;
            List<GameObject> repair = new List<GameObject>();
            List<GameObject> knownPending = new List<GameObject>();
            List<GameObject> unknownTail = new List<GameObject>();

            foreach (GameObject go in pieces)
            {
                if (go == null) continue;
                string pieceName = go.name;
                Piece piece = go.GetComponent<Piece>();
                // Category values of 100 or more, or a name containing "repair" (ignoring case),
                // put a piece in the front group. A GameObject without a Piece counts as Misc.
                if ((int)(piece == null ? Piece.PieceCategory.Misc : piece.m_category) >= 100 ||
                    pieceName.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    repair.Add(go);
                }
                else if (desiredRank.ContainsKey(pieceName))
                {
                    // This changes the category on the prefab's Piece component, so the change
                    // applies wherever that prefab is listed.
                    if (piece != null) piece.m_category = (Piece.PieceCategory)nameToCategory[pieceName];
                    knownPending.Add(go);
                }
                else
                {
                    unknownTail.Add(go);
                }
            }

            // Only listed pieces are sorted. The repair and unknown groups keep their original
            // relative order because they are filled in list order.
            knownPending.Sort(delegate(GameObject a, GameObject b)
                { return desiredRank[a.name].CompareTo(desiredRank[b.name]); });

            // The same list instance is cleared and refilled, so the table keeps its reference.
            // Null entries are skipped above and so are dropped here.
            pieces.Clear();
            pieces.AddRange(repair);
            pieces.AddRange(knownPending);
            pieces.AddRange(unknownTail);
        }

        /// <summary>
        /// Removes excluded prefabs in three passes: from every ObjectDB item's build table, from
        /// ZNetScene's prefab list, and then non-buildable Mivorio prefabs from every loaded
        /// PieceTable except HammerMolten's.
        /// </summary>
        private void RemoveExcludedPiecesFromTables()
        {
            int removed = 0;

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                    PieceTable table = drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null
                        ? null
                        : drop.m_itemData.m_shared.m_buildPieces;
                    // RemoveExcludedPieces returns 0 for items without a build table, so those
                    // items add nothing.
                    removed += RemoveExcludedPieces(table);
                }
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                // Walks backwards so RemoveAt doesn't skip the entry that moves into the freed
                // slot.
                for (int i = ZNetScene.instance.m_prefabs.Count - 1; i >= 0; i--)
                {
                    GameObject prefab = ZNetScene.instance.m_prefabs[i];
                    if (prefab != null && ExcludedPrefabNames.Contains(prefab.name))
                    {
                        ZNetScene.instance.m_prefabs.RemoveAt(i);
                        removed++;
                    }
                }
            }

            // Some Mivorio props are non-buildable helper assets that another mod can
            // still add to a PieceTable. Clean every PieceTable instance except
            // the HammerMolten one.
            int vanillaHammerCleanup = 0;
            // If HammerMolten has no table, this is null; the loop already skips null tables, so
            // then no table is exempt.
            PieceTable moltenPieceTable = FindPieceTable("HammerMolten");
            // FindObjectsOfTypeAll also returns tables that are not on any item in ObjectDB, such
            // as ones held only by other assets.
            PieceTable[] allPieceTables = Resources.FindObjectsOfTypeAll<PieceTable>();
            foreach (PieceTable table in allPieceTables)
            {
                if (table == null || table.m_pieces == null || table == moltenPieceTable)
                {
                    continue;
                }

                for (int i = table.m_pieces.Count - 1; i >= 0; i--)
                {
                    GameObject piece = table.m_pieces[i];
                    if (piece != null && NonBuildableMivorioPrefabNames.Contains(piece.name))
                    {
                        table.m_pieces.RemoveAt(i);
                        // Each removal here counts twice: once for the separate log message and
                        // once in the overall total.
                        vanillaHammerCleanup++;
                        removed++;
                    }
                }
            }

            if (_logChanges.Value && vanillaHammerCleanup > 0)
            {
                Logger.LogInfo("Removed " + vanillaHammerCleanup + " non-buildable Mivorio prefab(s) that another mod had added to the vanilla Hammer table.");
            }

            if (_logChanges.Value && removed > 0)
            {
                Logger.LogInfo("Removed " + removed + " excluded prefabs/pieces from build tables and ZNetScene.");
            }
        }

        /// <summary>
        /// Removes null entries and excluded names from one table, backwards through the list, and
        /// returns how many were removed (nulls included). A null table or list yields 0.
        /// </summary>
        private static int RemoveExcludedPieces(PieceTable table)
        {
            if (table == null || table.m_pieces == null)
            {
                return 0;
            }

            int removed = 0;
            for (int i = table.m_pieces.Count - 1; i >= 0; i--)
            {
                GameObject piece = table.m_pieces[i];
                if (piece == null || ExcludedPrefabNames.Contains(piece.name))
                {
                    table.m_pieces.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }
        /// <summary>
        /// Returns the build table of the first ObjectDB item with a matching name, ignoring case.
        /// If that first match lacks ItemDrop data, the result is null even if a later entry would
        /// match.
        /// </summary>
        private static PieceTable FindPieceTable(string itemName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return null;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null || !string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    return null;
                }

                return itemDrop.m_itemData.m_shared.m_buildPieces;
            }

            return null;
        }

        /// <summary>
        /// Maps a prefab name to a number by testing the sets in a fixed order: lighting, nature,
        /// building, dungeon, furniture. The first set containing the name decides. Empty, null or
        /// unlisted names return 0.
        /// </summary>
        internal static int ClassifyMivorioBuildCategory(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return 0;
            }
            if (MivorioCatLighting.Contains(prefabName))
            {
                return 2;
            }
            if (MivorioCatNature.Contains(prefabName))
            {
                return 4;
            }
            if (MivorioCatBuilding.Contains(prefabName))
            {
                return 3;
            }
            if (MivorioCatDungeon.Contains(prefabName))
            {
                return 5;
            }
            if (MivorioCatFurniture.Contains(prefabName))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Internal wrapper so code outside this class can reach the private table check.
        /// </summary>
        internal static bool IsMivorioHammerPieceTablePublic(PieceTable table)
        {
            return IsMivorioHammerPieceTable(table);
        }

        /// <summary>
        /// Creates any missing lists, then rebuilds the category and label lists from scratch with
        /// the five entries below. The piece list itself is left untouched.
        /// </summary>
        private static void InitPieceTable(PieceTable table)
        {
            if (table.m_pieces == null) table.m_pieces = new System.Collections.Generic.List<GameObject>();
            if (table.m_categories == null) table.m_categories = new System.Collections.Generic.List<Piece.PieceCategory>();
            if (table.m_categoryLabels == null) table.m_categoryLabels = new System.Collections.Generic.List<string>();

            // Both lists are cleared together so labels stay index-aligned with categories when
            // re-added.
            table.m_categories.Clear();
            table.m_categoryLabels.Clear();

            EnsureCategory(table, Piece.PieceCategory.Misc,                "Misc.");
            EnsureCategory(table, Piece.PieceCategory.Furniture,           "$hud_furniture");
            EnsureCategory(table, Piece.PieceCategory.BuildingStonecutter, "Heavy Builds");
            EnsureCategory(table, Piece.PieceCategory.BuildingWorkbench,   "Vegetations");
            EnsureCategory(table, Piece.PieceCategory.Feasts,              "Building");
        }
        /// <summary>
        /// Adds a category and its label as a pair only when the category is absent, so each index
        /// in m_categories matches the same index in m_categoryLabels.
        /// </summary>
        private static void EnsureCategory(PieceTable table, Piece.PieceCategory category, string label)
        {
            if (!table.m_categories.Contains(category))
            {
                table.m_categories.Add(category);
                table.m_categoryLabels.Add(label);
            }
        }

        /// <summary>
        /// Looks up a station prefab in ZNetScene by name and returns its CraftingStation. Returns
        /// null for a blank name, a missing scene, a missing prefab or a prefab without that
        /// component.
        /// </summary>
        private static CraftingStation FindStation(string stationName)
        {
            if (string.IsNullOrWhiteSpace(stationName) || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject station = FindZNetPrefab(stationName);
            return station == null ? null : station.GetComponent<CraftingStation>();
        }

        /// <summary>
        /// Pick Vanilla's construction gate from the selected crafting
        /// materials.
        /// </summary>
        private static string GetConstructionStationForRequirements(Piece.Requirement[] requirements)
        {
            bool hasStoneCutterMaterial = false;

            if (requirements != null)
            {
                foreach (Piece.Requirement req in requirements)
                {
                    // Entries that need no amount at any level, or have no item, are skipped and
                    // don't affect the choice.
                    if (req == null || (req.m_amount <= 0 && req.m_amountPerLevel <= 0) || req.m_resItem == null)
                    {
                        continue;
                    }

                    string itemName = req.m_resItem.gameObject.name;
                    // Any metal-set material returns "forge" at once, even if a stone-set item
                    // came earlier. A list with stone-set items and no metal-set item yields
                    // piece_stonecutter; a null or empty list yields piece_workbench.
                    if (MetalConstructionMaterials.Contains(itemName))
                    {
                        return "forge";
                    }
                    if (StoneConstructionMaterials.Contains(itemName))
                    {
                        hasStoneCutterMaterial = true;
                    }
                }
            }

            return hasStoneCutterMaterial ? "piece_stonecutter" : "piece_workbench";
        }

        /// <summary>
        /// Parses "Name:amount" pairs separated by commas, for example "Wood:10, Stone:4" into two
        /// requirements, each recoverable and with no per-level cost. One bad entry makes the whole
        /// result null, while an empty string gives an empty array.
        /// </summary>
        private Piece.Requirement[] ParseRequirements(string value)
        {
            string[] parts = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // The limit of 2 keeps any extra colons in the amount part, which then fails
                // int.TryParse and rejects the entry.
                string[] pair = trimmed.Split(new char[] { ':' }, 2);
                int amount;
                // An amount of 0 is accepted; only a missing colon, text that isn't an integer, or
                // a negative number is rejected.
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out amount) || amount < 0)
                {
                    Logger.LogWarning("Invalid requirement: " + trimmed);
                    return null;
                }

                ItemDrop item = FindItem(pair[0].Trim());
                if (item == null)
                {
                    Logger.LogWarning("Item prefab not found: " + pair[0].Trim());
                    return null;
                }

                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Returns the ItemDrop of the first ObjectDB item with a matching name, ignoring case. If
        /// that prefab has no ItemDrop the result is null, even when a later entry has the same
        /// name.
        /// </summary>
        private static ItemDrop FindItem(string itemName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return null;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item != null && string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return item.GetComponent<ItemDrop>();
                }
            }

            return null;
        }

        /// <summary>
        /// Same case-insensitive first-match scan as FindItem, but it returns the GameObject
        /// itself.
        /// </summary>
        private static GameObject FindObjectDBItemPrefab(string itemName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return null;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item != null && string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes an item prefab findable through ObjectDB's private lookup dictionaries, not just
        /// its item list. It sets the drop prefab, then writes entries keyed by the name's stable
        /// hash and by the shared data.
        /// </summary>
        private static void RegisterItemPrefab(GameObject itemPrefab)
        {
            if (ObjectDB.instance == null || itemPrefab == null)
            {
                return;
            }

            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                return;
            }

            itemDrop.m_itemData.m_dropPrefab = itemPrefab;

            // The dictionaries are reached through reflection. If a field is missing or isn't an
            // IDictionary, that step is skipped without error.
            FieldInfo itemByHashField = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
            IDictionary itemByHash = itemByHashField == null
                ? null
                : itemByHashField.GetValue(ObjectDB.instance) as IDictionary;
            if (itemByHash != null)
            {
                // The indexer overwrites any entry already stored under the same hash, so
                // re-registering replaces the earlier prefab rather than throwing.
                itemByHash[itemPrefab.name.GetStableHashCode()] = itemPrefab;
            }

            FieldInfo itemByDataField = AccessTools.Field(typeof(ObjectDB), "m_itemByData");
            IDictionary itemByData = itemByDataField == null
                ? null
                : itemByDataField.GetValue(ObjectDB.instance) as IDictionary;
            if (itemByData != null)
            {
                // Keyed by the SharedData object, so two prefabs sharing one SharedData map to
                // whichever was registered last.
                itemByData[itemDrop.m_itemData.m_shared] = itemPrefab;
            }
        }

        /// <summary>
        /// Linear case-insensitive scan of ZNetScene's prefab list that returns the first match, or
        /// null when the scene is not loaded or nothing matches.
        /// </summary>
        private static GameObject FindZNetPrefab(string name)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return prefab;
                }
            }

            return null;
        }
    }
}
