/*
 * Builds runtime content for the plugin: a lookup that maps decorative prefab names to build-cost
 * strings, a palm tree set cloned from vanilla Beech prefabs and reskinned with meshes from a
 * packaged asset bundle, and a helper that clones BeechSeeds into new seed items.
 * ConfigurePalmTrees makes one shared palm log that breaks into a half log, and one palm seed
 * item. It then makes up to six variants, each wired as a sapling that grows into a tree, and a
 * tree that leaves a stub and drops the shared log. Every clone goes into _loadedPrefabs and is
 * passed to RegisterLateZNetPrefab. Seed items are also added to ObjectDB, and saplings are added
 * to _piecePrefabs and a piece table. The loaded bundle is cached in _palmTreesBundle so later
 * calls reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns a cost string of comma-separated "Item:amount" pairs for a decorative prefab,
        /// e.g. "FineWood:3,DeerHide:2" for the left Victorian sofa. Names are matched
        /// case-insensitively from top to bottom, and the first match wins. Several names can share
        /// one branch. A name that matches nothing falls through to "Wood:1". That includes null,
        /// because string.Equals with a null argument returns false here.
        /// </summary>
        private static string GetRuntimeDecorativeRequirements(string prefabName)
        {
            if (string.Equals(prefabName, "Mivorio_Coffin_Broken", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Feasting", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Sofa_Victorian_Left", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:3,DeerHide:2";
            }

            if (string.Equals(prefabName, "Mivorio_Stone_Throne", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:10";
            }

            if (string.Equals(prefabName, "Mivorio_Stone_Altar", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:12";
            }

            if (string.Equals(prefabName, "Mivorio_Bench_Ornate", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Nouveau", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Chair_Nouveau", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:2";
            }

            if (string.Equals(prefabName, "Mivorio_StalagmiteFormation", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:8";
            }

            if (string.Equals(prefabName, "Mivorio_WoodenBucket_1", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2";
            }

            if (string.Equals(prefabName, "OldWineBottle_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:1";
            }

            if (string.Equals(prefabName, "Mivorio_FeedingTrough", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:4";
            }

            if (string.Equals(prefabName, "Mivorio_BookAndQuill", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:1";
            }

            if (string.Equals(prefabName, "Mivorio_Chair_Viking", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:3";
            }

            if (string.Equals(prefabName, "Mivorio_Wardrobe_1", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:6";
            }

            if (string.Equals(prefabName, "ChurchBench_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "WineBarrel_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "VikingCutlery_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "Iron:1";
            }

            if (string.Equals(prefabName, "Mivorio_FryingPan", StringComparison.OrdinalIgnoreCase))
            {
                return "Iron:2";
            }

            if (string.Equals(prefabName, "OfficeDesk_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:6";
            }

            if (string.Equals(prefabName, "MortarPestle_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:2";
            }

            // The three web variants share one cost, so they are grouped in one condition. Adding
            // a new web name here gives it the same "Resin:1".
            if (string.Equals(prefabName, "Mivorio_Web_Horizontal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Web_Vertical", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Web_Tunnel", StringComparison.OrdinalIgnoreCase))
            {
                return "Resin:1";
            }

            if (string.Equals(prefabName, "Mivorio_Wooden_Ladles", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2";
            }

            if (string.Equals(prefabName, "Mivorio_Wooden_Stool", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2,DeerHide:1";
            }

            if (string.Equals(prefabName, "Mivorio_BreweryBarrel", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_WoodenBucket_2", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Wooden", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Bench_Wood", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:3";
            }

            if (string.Equals(prefabName, "Mivorio_Bench_Garden", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            // These four pillars are matched through constant fields, not literals, so which names
            // hit this branch depends on those constants' values.
            if (string.Equals(prefabName, OccultPillarRoundAPrefabName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, OccultPillarRoundBPrefabName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, OccultPillarSquareAPrefabName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, OccultPillarSquareBPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:12";
            }

            if (string.Equals(prefabName, "Mivorio_MedievalBottle", StringComparison.OrdinalIgnoreCase))
            {
                return "Crystal:1,Iron:1";
            }

            if (string.Equals(prefabName, "Mivorio_Wardrobe_2", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:10";
            }

            if (string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:2";
            }

            if (string.Equals(prefabName, "Mivorio_WoodenCross", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:4,LeatherScraps:1";
            }

            if (string.Equals(prefabName, "Mivorio_HildirSofa_Left", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_HildirSofa_Right", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Table_Hildir", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_DvergrCrate", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Center", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Medieval", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4,DeerHide:1";
            }

            // Both tomb variants cost the same "Stone:8". A third variant would need its own
            // comparison here, or it falls to the "Wood:1" default.
            if (string.Equals(prefabName, "Mivorio_Stone_Tombs_1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Stone_Tombs_2", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:8";
            }

            if (string.Equals(prefabName, "Mivorio_Table_Round", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:4,LinenThread:2";
            }

            if (string.Equals(prefabName, "Mivorio_CrystalUnorevia", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:5,FreezeGland:4";
            }

            if (string.Equals(prefabName, "Mivorio_WoodenBoxes", StringComparison.OrdinalIgnoreCase))
            {
                return "Wood:8";
            }

            if (string.Equals(prefabName, "Mivorio_OwlStatue_Bronze", StringComparison.OrdinalIgnoreCase))
            {
                return "Bronze:4";
            }

            if (string.Equals(prefabName, "Mivorio_Statue_Guardian", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:12";
            }

            // Well wall pieces.
            if (string.Equals(prefabName, "MVillage_WellWall_01_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:8";
            }

            // The straight and curved second wall pieces share "Stone:6". The half piece below
            // costs half that, "Stone:3".
            if (string.Equals(prefabName, "MVillage_WellWall_02_mivorio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "MVillage_WellWall_02_Curved_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:6";
            }

            if (string.Equals(prefabName, "MVillage_WellWall_02_Half_A_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone:3";
            }

            if (string.Equals(prefabName, "Mivorio_Wooden_Dresser", StringComparison.OrdinalIgnoreCase))
            {
                return "FineWood:6,IronNails:2";
            }

            // Paintings.
            if (string.Equals(prefabName, "Mivorio_Painting_Meadows", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_BlackForest", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Swamp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Mountain", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Plains", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Mistland", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Ashland", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Painting_Ocean", StringComparison.OrdinalIgnoreCase))
            {
                // All eight biome paintings share one three-item cost. Items appear in the order
                // written, so "Wood:6,Resin:5,FineWood:2" lists Wood first.
                return "Wood:6,Resin:5,FineWood:2";
            }

            // Default for any prefab not listed above. Unknown decorative pieces still get a
            // minimal non-empty cost.
            return "Wood:1";
        }

        /// <summary>
        /// Builds and registers the palm tree content. It stops early, before cloning anything,
        /// when the plugin is disabled, when the game databases are not ready, when palm setup has
        /// already run, or when the bundle, the shared log model or any Beech template is missing.
        /// After those checks it clones the log chain and the seed first, because every tree
        /// variant and sapling refers to them. Each of the six variants is then built on its own.
        /// </summary>
        private void ConfigurePalmTrees()
        {
            // Both ZNetScene and ObjectDB must exist, because the clones are registered as network
            // prefabs and the seed is added to ObjectDB.m_items.
            if (!_enabled.Value || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            // Finding the first tree variant is treated as the sign that setup already ran, so
            // repeat calls do not make duplicate clones.
            if (FindLoadedPrefab("Mivorio_Palm_1") != null)
            {
                return;
            }

            // The bundle and the PNG icons are looked up relative to the folder holding the plugin
            // assembly.
            string pluginDir = Path.GetDirectoryName(Info.Location);

            // The bundle is loaded only while the cached field is null. A failed load leaves it
            // null, so a later call tries again.
            if (_palmTreesBundle == null)
            {
                _palmTreesBundle = LoadPackagedBundle(pluginDir, "MivorioPalmTrees.aichopalmtrees");
            }

            if (_palmTreesBundle == null)
            {
                Logger.LogWarning("Palm trees bundle could not be loaded; skipping palm tree setup.");
                return;
            }

            // One log model is shared by all six variants, so if it is missing the whole palm
            // setup is skipped.
            GameObject sharedLogModel = _palmTreesBundle.LoadAsset<GameObject>("mivorio_palm_log_Model");
            if (sharedLogModel == null)
            {
                Logger.LogWarning("Palm trees bundle is missing the shared log model; skipping palm tree setup.");
                return;
            }

            // All five Beech templates are fetched and checked together. If any is missing, the
            // method returns before any clone is made, so no partial palm set gets registered.
            GameObject beechTreeTemplate = FindZNetPrefab("Beech1");
            GameObject beechStubTemplate = FindZNetPrefab("Beech_Stub");
            GameObject beechLogTemplate = FindZNetPrefab("beech_log");
            GameObject beechSaplingTemplate = FindZNetPrefab("Beech_Sapling");
            GameObject beechSeedsTemplate = FindZNetPrefab("BeechSeeds");

            if (beechTreeTemplate == null || beechStubTemplate == null || beechLogTemplate == null || beechSaplingTemplate == null || beechSeedsTemplate == null)
            {
                Logger.LogWarning("Palm trees setup skipped because a vanilla Beech template prefab was not found.");
                return;
            }

            EnsureRuntimePrefabContainer();

            // These three arrays are read with index i - 1 inside the 1..6 loop, so each must keep
            // exactly six entries in variant order. The names are used exactly as written.
            string[] treeNames = new string[] { "Mivorio_Palm_1", "Mivorio_Palm_2", "Mivorio_Palm_3", "Mivorio_Palm_4", "Mivorio_Palm_5", "Mivorio_Palm_6" };
            string[] stubNames = new string[] { "Mivorio_Palm_Tocon_1", "Mivorio_Palm_Tocon_2", "Mivorio_Palm_Tocon_3", "Mivorio_Palm_Tocon_4", "Mivorio_Palm_Tocon_5", "Mivorio_Palm_Tocon_6" };
            string[] saplingNames = new string[] { "Mivorio_Palm_Sappling_1", "Mivorio_Palm_Sappling_2", "Mivorio_Palm_Sappling_3", "Mivorio_Palm_sappling_4", "Mivorio_Palm_Sappling_5", "Mivorio_Palm_Sappling_6" };

            // The palm log starts as a copy of beech_log, keeping its components, colliders and
            // TreeLog data, and only its "log" mesh is replaced.
            GameObject palmLogPrefab = CloneVanillaTemplatePrefab(beechLogTemplate, "Mivorio_Palm_Log");
            // Swap the "log" child's mesh to the palm log model.
            SwapTreeLogMeshChild(palmLogPrefab, "log", sharedLogModel);
            FixCustomTreeMaterials(palmLogPrefab);

            // Breaking the full palm log spawns a half-length palm log, which spawns nothing further.
            GameObject palmLogHalfPrefab = CloneVanillaTemplatePrefab(palmLogPrefab, "Mivorio_Palm_Log_Half");
            // The half log is cloned from the finished palm log, so it already has the palm mesh
            // and fixed materials.
            GameObject halfLogChild = FindChildByName(palmLogHalfPrefab, "log");
            if (halfLogChild != null)
            {
                CapsuleCollider halfCapsule = halfLogChild.GetComponent<CapsuleCollider>();
                // CapsuleCollider.direction is 0, 1 or 2 for the X, Y or Z axis, and Z is the
                // fallback when there is no capsule. For example, a localScale of (1, 1, 4) with
                // direction 2 becomes (1, 1, 2).
                int halfCapsuleAxis = halfCapsule != null ? halfCapsule.direction : 2;

                // Shorten the mesh along the capsule's long axis. The capsule sits on the same
                // transform, so this halves its length too while its radius stays.
                Vector3 newHalfScale = halfLogChild.transform.localScale;
                // The Vector3 indexer takes the axis number, so only the long axis is halved and
                // the other two keep their size.
                newHalfScale[halfCapsuleAxis] *= 0.5f;
                halfLogChild.transform.localScale = newHalfScale;
            }
            else
            {
                Logger.LogWarning("mivorio_palm_log_half has no 'log' child to shorten; sub-logs will spawn at full length.");
            }

            // This must run after the half log is cloned. Otherwise the half would copy this
            // reference and spawn itself again.
            TreeLog palmLogComp = palmLogPrefab.GetComponent<TreeLog>();
            if (palmLogComp != null)
            {
                palmLogComp.m_subLogPrefab = palmLogHalfPrefab;
            }
            else
            {
                Logger.LogWarning("mivorio_palm_log has no TreeLog component after cloning beech_log; chopping it will still spawn vanilla logs.");
            }

            // The half was cloned while the full log still held beech_log's sub-log reference.
            // Nulling it here ends the chain at the half log.
            TreeLog palmLogHalfComp = palmLogHalfPrefab.GetComponent<TreeLog>();
            if (palmLogHalfComp != null)
            {
                palmLogHalfComp.m_subLogPrefab = null;

                GameObject beechLogHalfTemplate = FindZNetPrefab("beech_log_half");
                TreeLog beechLogHalfSource = beechLogHalfTemplate != null ? beechLogHalfTemplate.GetComponent<TreeLog>() : null;
                if (beechLogHalfSource != null)
                {
                    // These values come from the vanilla half log, because the clone inherited the
                    // full-size log's effects and drop table.
                    palmLogHalfComp.m_destroyedEffect = beechLogHalfSource.m_destroyedEffect;
                    palmLogHalfComp.m_hitEffect = beechLogHalfSource.m_hitEffect;
                    palmLogHalfComp.m_dropWhenDestroyed = beechLogHalfSource.m_dropWhenDestroyed;
                }
                else
                {
                    Logger.LogWarning("beech_log_half template not found; mivorio_palm_log_half will keep the full-size destroyed effect.");
                }
            }

            // The logs are registered before the seed and trees, which refer to palmLogPrefab as
            // their log prefab.
            _loadedPrefabs.Add(palmLogPrefab);
            _loadedPrefabs.Add(palmLogHalfPrefab);
            RegisterLateZNetPrefab(palmLogPrefab);
            RegisterLateZNetPrefab(palmLogHalfPrefab);

            // One seed item serves every variant. It is dropped by grown palms and used up when a
            // palm sapling is planted.
            GameObject palmSeedPrefab = CloneVanillaTemplatePrefab(beechSeedsTemplate, "Mivorio_Palm_Seed");
            ItemDrop palmSeedItem = palmSeedPrefab.GetComponent<ItemDrop>();
            // The icon is loaded before the item data is checked. A null default means a missing
            // PNG leaves the BeechSeeds icon in place.
            Sprite palmSeedIcon = LoadRuntimeIcon(pluginDir, "mivorio_seed.png", "MivorioPalmSeedIcon", null);
            if (palmSeedItem != null && palmSeedItem.m_itemData != null && palmSeedItem.m_itemData.m_shared != null)
            {
                palmSeedItem.m_itemData.m_shared.m_name = "Palm Seed";
                palmSeedItem.m_itemData.m_shared.m_description = "A seed from a palm tree. Plant a palm sapling with a Cultivator.";
                if (palmSeedIcon != null)
                {
                    palmSeedItem.m_itemData.m_shared.m_icons = new Sprite[] { palmSeedIcon };
                }
            }
            else
            {
                Logger.LogWarning("mivorio_palm_seed has no usable ItemDrop data after cloning BeechSeeds.");
            }

            _loadedPrefabs.Add(palmSeedPrefab);
            RegisterLateZNetPrefab(palmSeedPrefab);
            // The ObjectDB check stops a duplicate item entry if the seed was already added there.
            if (!ContainsPrefab(ObjectDB.instance.m_items, "Mivorio_Palm_Seed"))
            {
                ObjectDB.instance.m_items.Add(palmSeedPrefab);
                RegisterItemPrefab(palmSeedPrefab);
            }

            // Counts only variants that got past the model check. The number is used just for the
            // summary log.
            int configuredVariants = 0;
            for (int i = 1; i <= 6; i++)
            {
                string variant = i.ToString();
                GameObject fixedTreeModel = _palmTreesBundle.LoadAsset<GameObject>("mivorio_palm_" + variant + "_Model");
                GameObject fixedStubModel = _palmTreesBundle.LoadAsset<GameObject>("mivorio_tocon_" + variant + "_Model");
                GameObject fixedSaplingModel = _palmTreesBundle.LoadAsset<GameObject>("mivorio_sappling_" + variant + "_Model");

                // A variant needs its tree, stub and sapling models. If any is missing, only that
                // variant is skipped, and the shared log and seed stay registered.
                if (fixedTreeModel == null || fixedStubModel == null || fixedSaplingModel == null)
                {
                    Logger.LogWarning("Palm trees bundle is missing one or more models for variant " + variant + "; skipping this variant.");
                    continue;
                }

                GameObject treePrefab = CloneVanillaTemplatePrefab(beechTreeTemplate, treeNames[i - 1]);
                // The same palm model fills all three LOD children. Lod0 is passed true and Lod1
                // and Lod3 false, and the other LOD children of the Beech clone are not swapped.
                SwapTreeMeshChild(treePrefab, "Lod0", fixedTreeModel, true);
                SwapTreeMeshChild(treePrefab, "Lod1", fixedTreeModel, false);
                SwapTreeMeshChild(treePrefab, "Lod3", fixedTreeModel, false);
                FixCustomTreeMaterials(treePrefab);

                // Re-fit the tree's collider to the palm trunk from this prefab's Lod0 model.
                ApplyTrunkOnlyTreeCollider(treePrefab, "Lod0", fixedTreeModel, 0.16f, 1.0f);

                // Remove the mesh collider from the cloned Beech "viewblock" child.
                GameObject vanillaViewBlock = FindChildByName(treePrefab, "viewblock");
                if (vanillaViewBlock != null)
                {
                    MeshCollider viewBlockCol = vanillaViewBlock.GetComponent<MeshCollider>();
                    if (viewBlockCol != null)
                    {
                        // DestroyImmediate removes the component from the prefab object right
                        // away, before the prefab is registered or instantiated. Destroy would
                        // only queue the removal.
                        UnityEngine.Object.DestroyImmediate(viewBlockCol);
                    }
                }
                // Adds wind sway based on the same palm model used for the LODs.
                ApplyVegetationWindSway(treePrefab, fixedTreeModel, 6.0f, 10.0f, 2.0f, 150.0f, 2.0f, 3.0f);

                GameObject treeStubPrefab = CloneVanillaTemplatePrefab(beechStubTemplate, stubNames[i - 1]);
                SwapTreeMeshChild(treeStubPrefab, "stub", fixedStubModel, true);
                FixCustomTreeMaterials(treeStubPrefab);

                TreeBase treeBase = treePrefab.GetComponent<TreeBase>();
                if (treeBase != null)
                {
                    // Links this variant's own stub and the shared palm log, so each grown palm
                    // leaves a stub of its own variant.
                    treeBase.m_stubPrefab = treeStubPrefab;
                    treeBase.m_logPrefab = palmLogPrefab;

                    // The cloned Beech drop table drops BeechSeeds; make the grown palm
                    // drop the palm seed instead.
                    if (treeBase.m_dropWhenDestroyed != null && palmSeedPrefab != null)
                    {
                        // DropData is a struct, so changing dropData changes only a copy. The list
                        // entry must be written back, or the palm would keep dropping BeechSeeds.
                        // Every entry named BeechSeeds is replaced, not just the first one.
                        List<DropTable.DropData> dropEntries = treeBase.m_dropWhenDestroyed.m_drops;
                        for (int dropIndex = 0; dropIndex < dropEntries.Count; dropIndex++)
                        {
                            DropTable.DropData dropData = dropEntries[dropIndex];
                            if (dropData.m_item != null && string.Equals(dropData.m_item.name, "BeechSeeds", StringComparison.OrdinalIgnoreCase))
                            {
                                dropData.m_item = palmSeedPrefab;
                                dropEntries[dropIndex] = dropData;
                            }
                        }
                    }
                }
                else
                {
                    Logger.LogWarning("mivorio_palm_" + variant + " has no TreeBase component after cloning Beech1.");
                }

                GameObject treeSaplingPrefab = CloneVanillaTemplatePrefab(beechSaplingTemplate, saplingNames[i - 1]);
                // Both the healthy and unhealthy sapling states use the same sapling model, so an
                // unhealthy palm sapling looks the same.
                SwapTreeMeshChild(treeSaplingPrefab, "healthy", fixedSaplingModel, false);
                SwapTreeMeshChild(treeSaplingPrefab, "unhealthy", fixedSaplingModel, false);
                FixCustomTreeMaterials(treeSaplingPrefab);

                Plant saplingPlant = treeSaplingPrefab.GetComponent<Plant>();
                if (saplingPlant != null)
                {
                    // A single grown prefab means sapling N always grows into palm N, instead of
                    // picking from the Beech template's list.
                    saplingPlant.m_grownPrefabs = new GameObject[] { treePrefab };
                }
                else
                {
                    Logger.LogWarning("mivorio_sappling_" + variant + " has no Plant component after cloning Beech_Sapling.");
                }

                _loadedPrefabs.Add(treePrefab);
                _loadedPrefabs.Add(treeStubPrefab);
                _loadedPrefabs.Add(treeSaplingPrefab);
                // Only the sapling becomes a buildable piece. The tree and stub are registered as
                // network prefabs only.
                _piecePrefabs.Add(treeSaplingPrefab);
                EnsurePieceConfig(treeSaplingPrefab);
                RegisterLateZNetPrefab(treePrefab);
                RegisterLateZNetPrefab(treeStubPrefab);
                RegisterLateZNetPrefab(treeSaplingPrefab);

                Piece saplingPiece = treeSaplingPrefab.GetComponent<Piece>();
                if (saplingPiece != null)
                {
                    saplingPiece.m_name = "Palm Sapling " + variant;
                    saplingPiece.m_description = "A young palm tree (variant " + variant + "). Plant it and wait for it to grow.";
                    // Putting the sapling in the workbench category with no crafting station lets
                    // it be placed without a station nearby.
                    saplingPiece.m_category = Piece.PieceCategory.BuildingWorkbench;
                    saplingPiece.m_craftingStation = null;
                    // Planting a sapling costs one palm seed, which is recovered on removal.
                    if (palmSeedItem != null)
                    {
                        // One palm seed per sapling, with no per-level cost. m_recover gives the
                        // seed back when the sapling is removed. If the seed had no ItemDrop, the
                        // cost cloned from Beech_Sapling stays.
                        saplingPiece.m_resources = new Piece.Requirement[]
                        {
                            new Piece.Requirement
                            {
                                m_resItem = palmSeedItem,
                                m_amount = 1,
                                m_amountPerLevel = 0,
                                m_recover = true
                            }
                        };
                    }
                    // The current icon is passed as the fallback, so a missing PNG keeps the Beech
                    // sapling icon.
                    Sprite palmSaplingIcon = LoadRuntimeIcon(pluginDir, "mivorio_sappling_" + variant + ".png", "MivorioSappling" + variant + "Icon", saplingPiece.m_icon);
                    if (palmSaplingIcon != null)
                    {
                        saplingPiece.m_icon = palmSaplingIcon;
                    }
                    // The target piece table comes from the _defaultPieceTable config value.
                    AddPieceToTable(treeSaplingPrefab, _defaultPieceTable.Value);
                }
                // The count goes up even when the sapling has no Piece component, because the
                // tree, stub and sapling are still registered.
                configuredVariants++;
            }

            // The summary is written only when change logging is enabled in the config.
            if (_logChanges.Value)
            {
                Logger.LogInfo("Configured " + configuredVariants + " palm tree variants (sapling, grown tree, stub) sharing one log and one seed item.");
            }
        }

        /// <summary>
        /// Case-insensitive check against three fixed tree keys. Any other key, including null,
        /// returns false.
        /// </summary>
        private static bool IsSourcePivotedTree(string key)
        {
            return string.Equals(key, "willow_tree_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "swamp_tree_1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "willow_tree_1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clones BeechSeeds into a new seed item with its own name, description and icon. It does
        /// nothing when the template is null or a prefab with this name is already in
        /// _loadedPrefabs, so calling it twice with the same name makes one item.
        /// </summary>
        private void CreateExistingTreeSeed(GameObject beechSeeds, string prefabName, string displayName, string description, string pluginDir, string iconFile)
        {
            if (beechSeeds == null || ContainsPrefab(_loadedPrefabs, prefabName))
            {
                return;
            }

            // If cloning returns null, the method stops before anything is registered.
            GameObject seedPrefab = CloneVanillaTemplatePrefab(beechSeeds, prefabName);
            if (seedPrefab == null)
            {
                return;
            }

            ItemDrop seedItem = seedPrefab.GetComponent<ItemDrop>();
            if (seedItem != null && seedItem.m_itemData != null && seedItem.m_itemData.m_shared != null)
            {
                seedItem.m_itemData.m_shared.m_name = displayName;
                seedItem.m_itemData.m_shared.m_description = description;

                // The icon name is built from the prefab name, e.g. "X" gives "X_Icon". A null
                // default keeps the BeechSeeds icon when the file is absent.
                Sprite seedIcon = LoadRuntimeIcon(pluginDir, iconFile, prefabName + "_Icon", null);
                if (seedIcon != null)
                {
                    seedItem.m_itemData.m_shared.m_icons = new Sprite[] { seedIcon };
                }
            }
            else
            {
                Logger.LogWarning(prefabName + " has no usable ItemDrop data after cloning BeechSeeds.");
            }

            // The clone is registered even when its item data could not be set, so it keeps
            // BeechSeeds' name and description.
            _loadedPrefabs.Add(seedPrefab);
            RegisterLateZNetPrefab(seedPrefab);
            // Unlike the palm seed path, ObjectDB is checked for null here, because this method
            // has no readiness guard of its own.
            if (ObjectDB.instance != null && !ContainsPrefab(ObjectDB.instance.m_items, prefabName))
            {
                ObjectDB.instance.m_items.Add(seedPrefab);
                RegisterItemPrefab(seedPrefab);
            }
        }
    }
}
