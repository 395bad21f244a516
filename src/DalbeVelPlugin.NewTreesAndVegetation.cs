/*
 * Builds five custom tree families from vanilla Beech prefabs and retunes the materials of jungle
 * foliage and pot prefabs. For each tree family, ConfigureNewTrees clones the Beech tree, stump,
 * log, half log, sapling and sometimes seeds, swaps in models from a packaged asset bundle, and
 * links them: the sapling grows into the tree, the tree leaves this family's stump and log, and
 * the log splits into the half log. The clones go into _loadedPrefabs, and the sapling also into
 * _piecePrefabs and a piece table. The material helpers share one step, moving Standard-shader
 * materials onto the game's vegetation shader, and then set push, sway or ripple properties only
 * where the shader exposes them. ConfigureNewTrees needs ZNetScene and ObjectDB to exist, and it
 * returns early once a prefab named Mivorio_Dead_Tree can be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Works through the families one index at a time. A family is skipped, with a warning, if
        /// any of its five bundle models is missing. Otherwise all of its clones are built, linked
        /// and registered, and the family is counted in created.
        /// </summary>
        void ConfigureNewTrees()
        {
            // ObjectDB.instance is checked here because the own-seed branch later adds items to
            // ObjectDB.instance.m_items, and the Beech templates come from FindZNetPrefab.
            if (!_enabled.Value || ZNetScene.instance == null || ObjectDB.instance == null) return;
            // Mivorio_Dead_Tree is the first trunk name, so finding it means an earlier call
            // already built the first family, and a second pass is avoided.
            if (FindLoadedPrefab("Mivorio_Dead_Tree") != null) return;

            // The directory of the plugin assembly. The bundle and every icon PNG below are looked
            // up relative to it.
            string folder = Path.GetDirectoryName(Info.Location);

            // The bundle is kept in a field, so a later call reuses it instead of loading it
            // again.
            if (_newTreesBundle == null)
            {
                _newTreesBundle = LoadPackagedBundle(folder, "MivorioNewTrees.aichonewtrees");
            }
            if (_newTreesBundle == null)
            {
                Logger.LogWarning("New trees bundle could not be loaded; skipping new tree setup.");
                return;
            }

            // Vanilla templates: Beech1 -> grown tree, Beech_Stub -> stumps,
            // beech_log / beech_log_half -> logs, Beech_Sapling -> saplings, BeechSeeds -> seeds.
            var beechModel = FindZNetPrefab("Beech1");
            var beechStub = FindZNetPrefab("Beech_Stub");
            var beechLog = FindZNetPrefab("beech_log");
            var beechLogHalf = FindZNetPrefab("beech_log_half");
            var beechSapling = FindZNetPrefab("Beech_Sapling");
            var beechSeeds = FindZNetPrefab("BeechSeeds");
            // All six templates are required, and one missing template aborts the whole setup
            // before anything is cloned.
            if (beechModel == null || beechStub == null || beechLog == null || beechLogHalf == null || beechSapling == null || beechSeeds == null)
            {
                Logger.LogWarning("New trees setup skipped because a vanilla Beech template prefab was not found.");
                return;
            }

            // Called once, before any template is cloned.
            EnsureRuntimePrefabContainer();

            // The two shared seed items are created before the loop because growCostPrefabs names
            // them and the loop finds them by name through FindZNetPrefab. If one cannot be found
            // there, that sapling simply gets no planting cost.
            CreateExistingTreeSeed(beechSeeds, "Mivorio_Swamp_Tree_Seed", "Swamp Tree Seeds", "A seed from a swamp tree. Plant a swamp sapling with a Cultivator.", folder, "Mivorio_Swamp_Tree_Seed.png");
            CreateExistingTreeSeed(beechSeeds, "Mivorio_Willow_Tree_Seed", "Willow Seeds", "A seed from a willow tree. Plant a willow sapling with a Cultivator.", folder, "Mivorio_Willow_Tree_Seed.png");

            // These are parallel arrays: index i describes one family in every array, so they must
            // all keep the same length and order. For example, index 3 is swamp_tree_1, which
            // becomes Mivorio_Swamp_Tree_1 with its sapling, log, half log and Tocon stump, costs
            // Mivorio_Swamp_Tree_Seed, and uses Swamp_Sapling_mivorio.png as its sapling icon.
            string[] families = { "dead_tree", "sakura_tree", "willow_tree_2", "swamp_tree_1", "willow_tree_1" };
            string[] treeDisplayNames = { "Dead Tree", "Sakura Tree", "Willow Tree", "Swamp Tree", "Willow Tree" };
            string[] postPlantIconFiles = { "mivorio_dead_tree.png", "mivorio_cerezos_tree.png", "mivorio_willow_2_tree.png", "Swamp_Sapling_mivorio.png", "Willow_Sapling_mivorio.png" };
            string[] seedIconFiles = { "mivorio_dead_tree_seed.png", "mivorio_cerezos_tree_seed.png", null, null, null };
            string[] seedDisplayNames = { "Dead Tree Seed", "Sakura Seed", null, null, null };
            string[] seedDescriptions =
            {
                "A seed from a dead tree. Plant a dead tree sapling with a Cultivator.",
                "A seed from a sakura tree. Plant a sakura sapling with a Cultivator.",
                null,
                null,
                null
            };
            // A non-null entry makes the family reuse an existing seed item. A null entry makes
            // the loop clone BeechSeeds into this family's own seed, using
            // ownSeedClonePrefabNames, seedDisplayNames, seedDescriptions and seedIconFiles at the
            // same index. Those four arrays only need values where this entry is null.
            string[] growCostPrefabs = { null, null, "Mivorio_Willow_Tree_Seed", "Mivorio_Swamp_Tree_Seed", "Mivorio_Willow_Tree_Seed" };
            // Every entry is 1, so the sapling rescale branch further down only does anything once
            // an entry is changed.
            float[] plantScales = { 1f, 1f, 1f, 1f, 1f };
            string[] trunkClonePrefabNames = { "Mivorio_Dead_Tree", "Mivorio_Sakura_Tree", "Mivorio_Willow_Tree_2", "Mivorio_Swamp_Tree_1", "Mivorio_Willow_Tree_1" };
            string[] saplingClonePrefabNames = { "Mivorio_Dead_Tree_Sappling", "Mivorio_Sakura_Tree_Sappling", "Mivorio_Willow_Tree_Sappling_2", "Mivorio_Swamp_Tree_1_Sappling", "Mivorio_Willow_Tree_1_Sappling" };
            string[] logClonePrefabNames = { "Mivorio_Dead_Tree_Log", "Mivorio_Sakura_Tree_Log", "Mivorio_Willow_Tree_Log_2", "Mivorio_Swamp_Tree_1_Log", "Mivorio_Willow_Tree_1_Log" };
            string[] logHalfClonePrefabNames = { "Mivorio_Dead_Tree_Log_Half", "Mivorio_Sakura_Tree_Log_Half", "Mivorio_Willow_Tree_Log_Half_2", "Mivorio_Swamp_Tree_1_Log_Half", "Mivorio_Willow_Tree_1_Log_Half" };
            string[] stubClonePrefabNames = { "Mivorio_Dead_Tree_Tocon", "Mivorio_Sakura_Tree_Tocon", "Mivorio_Willow_Tree_Tocon_2", "Mivorio_Swamp_Tree_1_Tocon", "Mivorio_Willow_Tree_1_Tocon" };
            string[] ownSeedClonePrefabNames = { "Mivorio_Dead_Tree_Seed", "Mivorio_Sakura_Tree_Seed", null, null, null };

            // Counts only the families that reach the end of the loop body; families skipped for
            // missing models are not counted.
            int created = 0;
            for (int i = 0; i < families.Length; i++)
            {
                string family = families[i];
                // For example, "mivorio_" + "sakura_tree" + "_log_Model" gives
                // "mivorio_sakura_tree_log_Model".
                string bundleBase = "mivorio_" + family;
                string saplingClonePrefabName = saplingClonePrefabNames[i];
                string logClonePrefabName = logClonePrefabNames[i];
                string logHalfClonePrefabName = logHalfClonePrefabNames[i];
                string stubClonePrefabName = stubClonePrefabNames[i];

                // Load the models first; skip this tree if any of them is missing.
                GameObject treeModel = _newTreesBundle.LoadAsset<GameObject>(bundleBase + "_Model");
                GameObject saplingModel = _newTreesBundle.LoadAsset<GameObject>(bundleBase + "_sappling_Model");
                GameObject logModel = _newTreesBundle.LoadAsset<GameObject>(bundleBase + "_log_Model");
                GameObject logHalfModel = _newTreesBundle.LoadAsset<GameObject>(bundleBase + "_log_half_Model");
                GameObject stubModel = _newTreesBundle.LoadAsset<GameObject>(bundleBase + "_tocon_Model");
                // The check runs before any cloning, so a skipped family leaves no partial clones
                // behind.
                if (treeModel == null || saplingModel == null || logModel == null || logHalfModel == null || stubModel == null)
                {
                    Logger.LogWarning("New trees bundle is missing one or more models for " + family + "; skipping this tree.");
                    continue;
                }

                // --- Log clones ---
                GameObject logClone = CloneVanillaTemplatePrefab(beechLog, logClonePrefabName);
                SwapTreeLogMeshChild(logClone, "log", logModel);
                FixCustomTreeMaterials(logClone);
                GameObject logHalfClone = CloneVanillaTemplatePrefab(beechLogHalf, logHalfClonePrefabName);
                SwapTreeLogMeshChild(logHalfClone, "PineTree_log (1)", logHalfModel);
                FixCustomTreeMaterials(logHalfClone);
                TreeLog logCloneTreeLog = logClone.GetComponent<TreeLog>();
                if (logCloneTreeLog != null)
                {
                    // Splitting this log now yields this family's half log.
                    logCloneTreeLog.m_subLogPrefab = logHalfClone;
                }
                else
                {
                    Logger.LogWarning(logClonePrefabName + " has no TreeLog component after cloning beech_log.");
                }

                // --- Grown tree clone ---
                GameObject treeClone = CloneVanillaTemplatePrefab(beechModel, trunkClonePrefabNames[i]);
                if (string.Equals(family, "willow_tree_2", StringComparison.OrdinalIgnoreCase))
                {
                    treeClone.transform.localScale = Vector3.one * 1.4f;
                }
                // Lod0, Lod1 and Lod3 all receive the same tree model; only the Lod0 call passes
                // true.
                SwapTreeMeshChild(treeClone, "Lod0", treeModel, true);
                SwapTreeMeshChild(treeClone, "Lod1", treeModel, false);
                SwapTreeMeshChild(treeClone, "Lod3", treeModel, false);
                // Source-pivoted families keep the model's placement, except willow_tree_2, which
                // is lowered. Every other family is grounded per LOD against treeModel instead.
                if (IsSourcePivotedTree(family))
                {
                    if (string.Equals(family, "willow_tree_2", StringComparison.OrdinalIgnoreCase))
                    {
                        GameObject willowLod0 = FindChildByName(treeClone, "Lod0");
                        // The shift is made on the world position, so it is 0.7 units in world
                        // space and is not multiplied by the 1.4 root scale.
                        if (willowLod0 != null) willowLod0.transform.position += Vector3.down * 0.7f;
                        GameObject willowLod1 = FindChildByName(treeClone, "Lod1");
                        if (willowLod1 != null) willowLod1.transform.position += Vector3.down * 0.7f;
                        GameObject willowLod3 = FindChildByName(treeClone, "Lod3");
                        if (willowLod3 != null) willowLod3.transform.position += Vector3.down * 0.7f;
                    }
                }
                else
                {
                    // The supporting scale is PotRuntimeScale for the dead tree and 0.3 for every
                    // other family; the stump below uses the same choice.
                    float supportingScale = string.Equals(family, "dead_tree", StringComparison.OrdinalIgnoreCase)
                        ? PotRuntimeScale
                        : 0.3f;
                    GameObject treeLod0 = FindChildByName(treeClone, "Lod0");
                    if (treeLod0 != null)
                    {
                        GroundOnlyRuntimeVisualUsingAnchor(treeLod0, treeModel, supportingScale);
                    }
                    GameObject treeLod1 = FindChildByName(treeClone, "Lod1");
                    if (treeLod1 != null)
                    {
                        GroundOnlyRuntimeVisualUsingAnchor(treeLod1, treeModel, supportingScale);
                    }
                    GameObject treeLod3 = FindChildByName(treeClone, "Lod3");
                    if (treeLod3 != null)
                    {
                        GroundOnlyRuntimeVisualUsingAnchor(treeLod3, treeModel, supportingScale);
                    }
                }
                // Runs after the mesh swaps and grounding, so it works on the renderers the tree
                // actually ends up with.
                FixCustomTreeMaterials(treeClone);
                ApplyTrunkOnlyTreeCollider(treeClone, "Lod0", treeModel, 0.16f, 1f);
                // Sakura sways with a distance of 6; every other family uses 12.
                float treeSwayDistance = string.Equals(family, "sakura_tree", StringComparison.OrdinalIgnoreCase)
                    ? 6f
                    : 12f;
                // Swamp_tree_1 and willow_tree_1 pick their leaf materials by the names listed in
                // the set. The other families go through ApplyVegetationWindSway, which picks leaf
                // slots from LeafMaterialIndex_N markers in treeModel; there the call means sway
                // 12 at speed 10, leaf ripple 2 at speed 150, and a leaf deadzone of 2 to 3.
                if (string.Equals(family, "swamp_tree_1", StringComparison.OrdinalIgnoreCase))
                {
                    HashSet<string> swampTreeMaterialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Swamp_tree", "Swamp_tree 2" };
                    ApplyVegetationWindSwayByMaterialName(treeClone, swampTreeMaterialNames, treeSwayDistance, 10f, treeSwayDistance, 10f, 2f, 150f, 2f, 3f, 35f);
                }
                else if (string.Equals(family, "willow_tree_1", StringComparison.OrdinalIgnoreCase))
                {
                    HashSet<string> willowTreeMaterialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "New Material 6" };
                    ApplyVegetationWindSwayByMaterialName(treeClone, willowTreeMaterialNames, treeSwayDistance, 10f, treeSwayDistance, 10f, 2f, 150f, 2f, 3f, 35f);
                }
                else
                {
                    ApplyVegetationWindSway(treeClone, treeModel, treeSwayDistance, 10f, 2f, 150f, 2f, 3f);
                }

                // --- Stump clone ---
                GameObject stubClone = CloneVanillaTemplatePrefab(beechStub, stubClonePrefabName);
                SwapTreeMeshChild(stubClone, "stub", stubModel, true);
                if (!IsSourcePivotedTree(family))
                {
                    float supportingScale = string.Equals(family, "dead_tree", StringComparison.OrdinalIgnoreCase)
                        ? PotRuntimeScale
                        : 0.3f;
                    GameObject stubChild = FindChildByName(stubClone, "stub");
                    if (stubChild != null)
                    {
                        GroundOnlyRuntimeVisualUsingAnchor(stubChild, stubModel, supportingScale);
                    }
                }
                else if (string.Equals(family, "willow_tree_2", StringComparison.OrdinalIgnoreCase))
                {
                    GameObject stubChild = FindChildByName(stubClone, "stub");
                    if (stubChild != null) stubChild.transform.position += Vector3.down * 0.7f;
                }
                FixCustomTreeMaterials(stubClone);

                // Points the grown tree at this family's stump and log, so the custom pieces
                // appear when the tree falls.
                TreeBase growTree = treeClone.GetComponent<TreeBase>();
                if (growTree != null)
                {
                    growTree.m_stubPrefab = stubClone;
                    growTree.m_logPrefab = logClone;
                }
                else
                {
                    Logger.LogWarning(trunkClonePrefabNames[i] + " has no TreeBase component after cloning Beech1.");
                }

                // --- Sapling clone ---
                GameObject saplingClone = CloneVanillaTemplatePrefab(beechSapling, saplingClonePrefabName);
                // The healthy and unhealthy variants both get the same sapling model.
                SwapTreeMeshChild(saplingClone, "healthy", saplingModel, false);
                SwapTreeMeshChild(saplingClone, "unhealthy", saplingModel, false);
                if (plantScales[i] != 1f)
                {
                    GameObject healthyExtra = FindChildByName(saplingClone, "healthy");
                    if (healthyExtra != null) healthyExtra.transform.localScale *= plantScales[i];
                    GameObject unhealthyExtra = FindChildByName(saplingClone, "unhealthy");
                    if (unhealthyExtra != null) unhealthyExtra.transform.localScale *= plantScales[i];
                }
                // Both parts are grounded after any rescale above, so a scaled sapling is grounded
                // at its final size.
                GameObject healthyPart = FindChildByName(saplingClone, "healthy");
                if (healthyPart != null)
                {
                    GroundOnlyRuntimeVisual(healthyPart);
                }
                GameObject unhealthyPart = FindChildByName(saplingClone, "unhealthy");
                if (unhealthyPart != null)
                {
                    GroundOnlyRuntimeVisual(unhealthyPart);
                }

                // Per-family extra dip that lowers the sapling parts further into the ground.
                float? saplingVariantExtraDip = null;
                if (string.Equals(family, "dead_tree", StringComparison.OrdinalIgnoreCase))
                    saplingVariantExtraDip = 0.35f;
                else if (string.Equals(family, "willow_tree_2", StringComparison.OrdinalIgnoreCase))
                    saplingVariantExtraDip = 0.3f;
                // The dip is added after grounding. For example, the dead tree's healthy and
                // unhealthy parts end up 0.35 units below their grounded height, and
                // willow_tree_2's parts 0.3 below.
                if (saplingVariantExtraDip.HasValue)
                {
                    float variantDip = saplingVariantExtraDip.Value;
                    if (healthyPart != null) healthyPart.transform.position += Vector3.down * variantDip;
                    if (unhealthyPart != null) unhealthyPart.transform.position += Vector3.down * variantDip;
                }

                FixCustomTreeMaterials(saplingClone);

                Plant growPlant = saplingClone.GetComponent<Plant>();
                if (growPlant != null)
                {
                    // The sapling can grow only into this family's tree. It may be planted in any
                    // biome, survives heat and cold, needs no cultivated ground, and is not
                    // destroyed when it cannot grow.
                    growPlant.m_grownPrefabs = new GameObject[] { treeClone };
                    growPlant.m_destroyIfCantGrow = false;
                    growPlant.m_needCultivatedGround = false;
                    growPlant.m_biome = Heightmap.Biome.All;
                    growPlant.m_tolerateHeat = true;
                    growPlant.m_tolerateCold = true;
                }
                else
                {
                    Logger.LogWarning(saplingClonePrefabName + " has no Plant component after cloning Beech_Sapling.");
                }

                // All five clones are tracked and registered late with ZNetScene; only the sapling
                // becomes a buildable piece.
                _loadedPrefabs.Add(logClone);
                _loadedPrefabs.Add(logHalfClone);
                _loadedPrefabs.Add(treeClone);
                _loadedPrefabs.Add(stubClone);
                _loadedPrefabs.Add(saplingClone);
                _piecePrefabs.Add(saplingClone);
                EnsurePieceConfig(saplingClone);
                RegisterLateZNetPrefab(logClone);
                RegisterLateZNetPrefab(logHalfClone);
                RegisterLateZNetPrefab(treeClone);
                RegisterLateZNetPrefab(stubClone);
                RegisterLateZNetPrefab(saplingClone);

                // --- Planting cost ---
                ItemDrop plantingCostItem = null;
                GameObject plantingCostItemPrefab = null;
                if (growCostPrefabs[i] != null)
                {
                    GameObject growCostPrefab = FindZNetPrefab(growCostPrefabs[i]);
                    if (growCostPrefab == null)
                    {
                        Logger.LogWarning(growCostPrefabs[i] + " not found; " + saplingClonePrefabName + " will have no planting cost set.");
                    }
                    else
                    {
                        // If the found prefab has no ItemDrop, the drop swap still uses the
                        // prefab, but the recipe at the piece step is left as the clone had it.
                        plantingCostItem = growCostPrefab.GetComponent<ItemDrop>();
                        plantingCostItemPrefab = growCostPrefab;
                    }
                }
                else
                {
                    // For example, the sakura family clones BeechSeeds into
                    // Mivorio_Sakura_Tree_Seed, named "Sakura Seed", with
                    // mivorio_cerezos_tree_seed.png as its icon if that file loads.
                    GameObject seedClone = CloneVanillaTemplatePrefab(beechSeeds, ownSeedClonePrefabNames[i]);
                    plantingCostItem = seedClone.GetComponent<ItemDrop>();
                    plantingCostItemPrefab = seedClone;
                    string ownSeedIconFile = seedIconFiles[i];
                    // For dead_tree the key is "Mivoriodead_treeSeedIcon". A null fallback means
                    // that a missing file leaves the cloned BeechSeeds icon in place.
                    Sprite ownSeedIconSprite = LoadRuntimeIcon(folder, ownSeedIconFile, "Mivorio" + family + "SeedIcon", null);
                    if (plantingCostItem != null && plantingCostItem.m_itemData != null && plantingCostItem.m_itemData.m_shared != null)
                    {
                        plantingCostItem.m_itemData.m_shared.m_name = seedDisplayNames[i];
                        plantingCostItem.m_itemData.m_shared.m_description = seedDescriptions[i];
                        if (ownSeedIconSprite != null)
                        {
                            plantingCostItem.m_itemData.m_shared.m_icons = new Sprite[] { ownSeedIconSprite };
                        }
                    }
                    else
                    {
                        Logger.LogWarning(trunkClonePrefabNames[i] + "_seed has no usable ItemDrop data after cloning BeechSeeds.");
                    }
                    _loadedPrefabs.Add(seedClone);
                    RegisterLateZNetPrefab(seedClone);
                    // The item is added to ObjectDB only when no entry with the same name is
                    // there, so it is never listed twice.
                    if (!ContainsPrefab(ObjectDB.instance.m_items, seedClone.name))
                    {
                        ObjectDB.instance.m_items.Add(seedClone);
                        RegisterItemPrefab(seedClone);
                    }
                }

                // Swap the tree's BeechSeeds drops for the planting cost item.
                if (growTree != null && growTree.m_dropWhenDestroyed != null && plantingCostItemPrefab != null)
                {
                    // Each entry is read into a local and written back to the list, so the change
                    // lands in the list even though DropData is a value type. For example, the
                    // grown willow_tree_2 drops Mivorio_Willow_Tree_Seed wherever Beech1 dropped
                    // BeechSeeds, with amounts and chances kept.
                    List<DropTable.DropData> treeDrops = growTree.m_dropWhenDestroyed.m_drops;
                    for (int dropIndex = 0; dropIndex < treeDrops.Count; dropIndex++)
                    {
                        DropTable.DropData treeDrop = treeDrops[dropIndex];
                        if (treeDrop.m_item != null && string.Equals(treeDrop.m_item.name, "BeechSeeds", StringComparison.OrdinalIgnoreCase))
                        {
                            treeDrop.m_item = plantingCostItemPrefab;
                            treeDrops[dropIndex] = treeDrop;
                        }
                    }
                }

                Piece piece = saplingClone.GetComponent<Piece>();
                if (piece != null)
                {
                    // For index 1 this gives "Sakura Tree Sapling" and "A young sakura tree. Plant
                    // it and wait for it to grow."
                    piece.m_name = treeDisplayNames[i] + " Sapling";
                    piece.m_description = "A young " + treeDisplayNames[i].ToLowerInvariant() + ". Plant it and wait for it to grow.";
                    piece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    piece.m_craftingStation = null;
                    piece.m_groundPiece = false;
                    piece.m_clipGround = true;

                    if (plantingCostItem != null)
                    {
                        // The cost is one seed, refunded when the piece is removed. When no cost
                        // item was found, the cloned recipe is left as it was.
                        piece.m_resources = new Piece.Requirement[]
                        {
                            new Piece.Requirement { m_resItem = plantingCostItem, m_amount = 1, m_amountPerLevel = 0, m_recover = true }
                        };
                    }
                    // The current icon is passed as the fallback, and the icon is replaced only
                    // when a non-null sprite comes back.
                    Sprite iconSprite = LoadRuntimeIcon(folder, postPlantIconFiles[i], "Mivorio" + family + "TreeIcon", piece.m_icon);
                    if (iconSprite != null)
                    {
                        piece.m_icon = iconSprite;
                    }
                    // Adds the sapling to the piece table named by the _defaultPieceTable setting.
                    AddPieceToTable(saplingClone, _defaultPieceTable.Value);
                }

                if (string.Equals(family, "willow_tree_2", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyFixedGrownScale(saplingClonePrefabName, 1.4f);
                }

                // Reached only after every part of the family is built, linked and registered.
                created++;
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Configured " + created + " new tree families (sapling, grown tree, stub, log, log half).");
            }
        }

        /// <summary>
        /// Visits jungle foliage prefabs 1 to 10 that ZNetScene can find. Each found prefab gets
        /// its materials fixed, a player push if its name has an entry in
        /// JungleFoliagePlayerPushDistanceByPrefab, and uniform sway and ripple values.
        /// </summary>
        void FixJungleFoliageMaterials()
        {
            if (!_enabled.Value || ZNetScene.instance == null) return;

            int fixedCount = 0;
            // Prefab names run from "mivorio_jungle_foliage_1" to "mivorio_jungle_foliage_10".
            // Missing ones are skipped and not counted.
            for (int i = 1; i <= 10; i++)
            {
                string prefabName = "mivorio_jungle_foliage_" + i;
                GameObject prefab = FindZNetPrefab(prefabName);
                if (prefab != null)
                {
                    FixCustomTreeMaterials(prefab);
                    float playerPushDistance;
                    // The dictionary is looked up by the exact lower-case prefab name; a prefab
                    // with no entry keeps its push values unchanged.
                    if (JungleFoliagePlayerPushDistanceByPrefab.TryGetValue(prefabName, out playerPushDistance))
                    {
                        ApplyVegetationPlayerPush(prefab, playerPushDistance);
                    }
                    // The comparison is exact and case-insensitive, so only prefab 1 gets 180;
                    // "mivorio_jungle_foliage_10" falls to 40.
                    float swayDistance = string.Equals(prefabName, "Mivorio_Jungle_Foliage_1", StringComparison.OrdinalIgnoreCase)
                        ? 180f
                        : 40f;
                    // The last argument is the ripple deadzone maximum.
                    ApplyVegetationRippleOnly(prefab, swayDistance, 20f, 0.07f, 150f, 0.2f, 0.6f);
                    // Counts every prefab found, whether or not it had a push entry.
                    fixedCount++;
                }
            }
            if (_logChanges.Value) Logger.LogInfo("Fixed vegetation materials on " + fixedCount + " jungle foliage prefabs.");
        }

        /// <summary>
        /// Each pot name is looked up first among the loaded prefabs and then in ZNetScene. Found
        /// pots get fixed materials, a push distance from GetPotPushDistance, and one
        /// MivorioPotShelterSway component.
        /// </summary>
        void ConfigurePotMaterials()
        {
            if (!_enabled.Value || ZNetScene.instance == null) return;

            int fixedCount = 0;
            foreach (string prefabName in PotPrefabNames)
            {
                GameObject prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
                if (prefab == null) continue;

                FixCustomTreeMaterials(prefab);
                ApplyPotPlayerPush(prefab, GetPotPushDistance(prefabName));
                // The component is added only when it is absent, so repeated calls never stack
                // copies of it.
                if (prefab.GetComponent<MivorioPotShelterSway>() == null)
                {
                    prefab.AddComponent<MivorioPotShelterSway>();
                }
                fixedCount++;
            }
            if (_logChanges.Value) Logger.LogInfo("Fixed Fade materials + player push + shelter sway on " + fixedCount + " pot prefabs.");
        }

        /// <summary>
        /// Works in three passes: read pot-body slot numbers from marker children, collect the
        /// materials in those slots across all renderers, then convert and push-tune every other
        /// material. The edits go to the renderers' shared Material objects, so every renderer
        /// using the same material sees them.
        /// </summary>
        void ApplyPotPlayerPush(GameObject prefab, float pushDistance)
        {
            if (prefab == null) return;

            // Material slot indices of the pot body, taken from children named "PotBodyMaterialIndex_N".
            HashSet<int> potBodyMaterialIndices = new HashSet<int>();
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                string childName = child.name;
                int materialIndex;
                // For example, a child named "PotBodyMaterialIndex_2" marks slot 2, while a suffix
                // that does not parse as an integer is ignored.
                if (!string.IsNullOrEmpty(childName) &&
                    childName.StartsWith("PotBodyMaterialIndex_", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(childName.Substring("PotBodyMaterialIndex_".Length), out materialIndex))
                {
                    potBodyMaterialIndices.Add(materialIndex);
                }
            }

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);

            // Pot-body materials are left untouched.
            HashSet<Material> excludedMaterials = new HashSet<Material>();
            foreach (Renderer renderer in renderers)
            {
                Material[] rendererMaterials = renderer.sharedMaterials;
                for (int i = 0; i < rendererMaterials.Length; i++)
                {
                    if (potBodyMaterialIndices.Contains(i) && rendererMaterials[i] != null)
                    {
                        excludedMaterials.Add(rendererMaterials[i]);
                    }
                }
            }

            int retargetedCount = 0;
            foreach (Renderer renderer in renderers)
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null || excludedMaterials.Contains(material)) continue;

                    if (material.shader != null && material.shader.name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        // Custom/Grass is the fallback when Custom/Vegetation is not cached. If
                        // neither is found, the material keeps its Standard shader and only gets
                        // the properties that shader exposes.
                        Shader vegetationShader = FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Custom/Grass");
                        if (vegetationShader != null)
                        {
                            // The texture is read before the shader change and assigned again
                            // after it, so it is still bound under the new shader.
                            Texture tex = material.mainTexture;
                            material.shader = vegetationShader;
                            material.mainTexture = tex;
                            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        }
                    }

                    // The HasProperty checks make these settings apply only to shaders that expose
                    // them; the cloth mode is always set to 0.
                    if (material.HasProperty("_PushDistance")) material.SetFloat("_PushDistance", pushDistance);
                    if (material.HasProperty("_PushClothMode")) material.SetFloat("_PushClothMode", 0f);

                    // Counts every non-excluded material slot visited, including shared materials
                    // seen more than once and materials without push properties.
                    retargetedCount++;
                }
            }
            if (_logChanges.Value) Logger.LogInfo("PotPlayerPush on '" + prefab.name + "': " + retargetedCount + " material(s) affected, " + excludedMaterials.Count + " pot-body material(s) skipped, pushDistance=" + pushDistance + ".");
        }

        /// <summary>
        /// Does the same shader conversion and push settings as ApplyPotPlayerPush, but with no
        /// pot-body exclusion and no logging. Callers pass a non-null prefab; the jungle loop
        /// checks this before calling.
        /// </summary>
        void ApplyVegetationPlayerPush(GameObject prefab, float pushDistance)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;

                    if (material.shader != null && material.shader.name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        Shader vegetationShader = FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Custom/Grass");
                        if (vegetationShader != null)
                        {
                            Texture tex = material.mainTexture;
                            material.shader = vegetationShader;
                            material.mainTexture = tex;
                            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        }
                    }

                    bool hasPushDistance = material.HasProperty("_PushDistance");
                    bool hasPushClothMode = material.HasProperty("_PushClothMode");
                    if (hasPushDistance) material.SetFloat("_PushDistance", pushDistance);
                    if (hasPushClothMode) material.SetFloat("_PushClothMode", 0f);
                }
            }
        }

        /// <summary>
        /// Leaf slots come from LeafMaterialIndex_N markers under sourceModelWrapper and are
        /// applied by slot position to every renderer of prefab. Every material gets sway, leaf
        /// slots get the leaf ripple and deadzone, and other slots get ripple distance and speed of
        /// 0. For example, a marker "LeafMaterialIndex_1" with the default tree call gives slot 1
        /// ripple 2 at speed 150 with deadzone 2 to 3, and slot 0 ripple 0. With a null wrapper no
        /// slot counts as a leaf.
        /// </summary>
        void ApplyVegetationWindSway(GameObject prefab, GameObject sourceModelWrapper, float swayDistance, float swaySpeed, float leafRippleDistance, float leafRippleSpeed, float leafRippleDeadzoneMin, float leafRippleDeadzoneMax)
        {
            // Leaf material slot indices, taken from children of the source model named "LeafMaterialIndex_N".
            HashSet<int> leafMaterialIndices = new HashSet<int>();
            if (sourceModelWrapper != null)
            {
                foreach (Transform child in sourceModelWrapper.GetComponentsInChildren<Transform>(true))
                {
                    string name = child.name;
                    int materialIndex;
                    if (name.StartsWith("LeafMaterialIndex_", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(name.Substring("LeafMaterialIndex_".Length), out materialIndex))
                    {
                        leafMaterialIndices.Add(materialIndex);
                    }
                }
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;

                    if (material.shader != null && material.shader.name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        Shader vegetationShader = FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Custom/Grass");
                        if (vegetationShader != null)
                        {
                            Texture tex = material.mainTexture;
                            material.shader = vegetationShader;
                            material.mainTexture = tex;
                            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        }
                    }

                    if (material.HasProperty("_SwayDistance")) material.SetFloat("_SwayDistance", swayDistance);
                    if (material.HasProperty("_SwaySpeed")) material.SetFloat("_SwaySpeed", swaySpeed);

                    // The deadzone is written only for leaf slots, so non-leaf materials keep
                    // their existing deadzone values.
                    bool isLeafMaterial = leafMaterialIndices.Contains(i);
                    if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", isLeafMaterial ? leafRippleDistance : 0f);
                    if (material.HasProperty("_RippleSpeed")) material.SetFloat("_RippleSpeed", isLeafMaterial ? leafRippleSpeed : 0f);
                    if (isLeafMaterial)
                    {
                        if (material.HasProperty("_RippleDeadzoneMin")) material.SetFloat("_RippleDeadzoneMin", leafRippleDeadzoneMin);
                        if (material.HasProperty("_RippleDeadzoneMax")) material.SetFloat("_RippleDeadzoneMax", leafRippleDeadzoneMax);
                    }
                }
            }
        }
        /// <summary>
        /// Does the same shader conversion as the other helpers, then writes the same sway, ripple
        /// and deadzone values to every material, with no split between leaf and non-leaf slots.
        /// The jungle foliage loop uses it with ripple 0.07 at speed 150 and a deadzone of 0.2 to
        /// 0.6.
        /// </summary>
        void ApplyVegetationRippleOnly(GameObject prefab, float swayDistance, float swaySpeed, float rippleDistance, float rippleSpeed, float rippleDeadzoneMin, float rippleDeadzoneMax)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;

                    if (material.shader != null && material.shader.name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        Shader vegetationShader = FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Custom/Grass");
                        if (vegetationShader != null)
                        {
                            Texture tex = material.mainTexture;
                            material.shader = vegetationShader;
                            material.mainTexture = tex;
                            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        }
                    }

                    if (material.HasProperty("_SwayDistance")) material.SetFloat("_SwayDistance", swayDistance);
                    if (material.HasProperty("_SwaySpeed")) material.SetFloat("_SwaySpeed", swaySpeed);
                    if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", rippleDistance);
                    if (material.HasProperty("_RippleSpeed")) material.SetFloat("_RippleSpeed", rippleSpeed);
                    if (material.HasProperty("_RippleDeadzoneMin")) material.SetFloat("_RippleDeadzoneMin", rippleDeadzoneMin);
                    if (material.HasProperty("_RippleDeadzoneMax")) material.SetFloat("_RippleDeadzoneMax", rippleDeadzoneMax);
                }
            }
        }
    }
}
