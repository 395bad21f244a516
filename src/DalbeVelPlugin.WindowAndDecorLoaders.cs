/*
 * Builds extra placeable building pieces at runtime from asset bundles packaged beside the plugin,
 * plus per-part window colliders. Most loaders follow the same steps. Each opens one bundle into a
 * field and looks up a fallback icon from pieces already loaded. It then loads a PNG icon and
 * passes a model asset, prefab name, display text, category, icon and template prefab name to
 * CreateRuntimePieceFromBundle. Some loaders then look the new prefab up again and change its
 * Piece flags or components. Jungle foliage works differently: it clones the game's Bush01 prefab,
 * swaps its meshes, rebuilds its colliders and registers it directly. Several loaders read bundle
 * or icon fields that other methods set, so the order of calls decides which fallbacks and bundles
 * are available.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Creates up to ten foliage pieces, numbered 1 to 10, by cloning Bush01 and putting a
        /// bundle model into it. It returns without doing anything when the plugin is disabled,
        /// when ZNetScene.instance is null or when the foliage bundle has not been loaded. A call
        /// made too early therefore does nothing, and a later call can still create the pieces.
        /// </summary>
        private void ConfigureJungleFoliagePieces()
        {
            if (!_enabled.Value || ZNetScene.instance == null || _jungleFoliageBundle == null)
            {
                return;
            }

            // Bush01 is the one template for all ten pieces; if it cannot be found, no foliage
            // piece is made.
            GameObject vanillaBush = FindZNetPrefab("Bush01");
            if (vanillaBush == null)
            {
                Logger.LogWarning("Could not find vanilla Bush01 to use as the jungle foliage template.");
                return;
            }

            string pluginDir = Path.GetDirectoryName(Info.Location);
            int count = 0;
            // For i = 3 the names are asset "mivorio_jungle_foliage_3", model
            // "mivorio_jungle_foliage_3_Model", prefab "Mivorio_Jungle_Foliage_3" and icon file
            // "mivorio_jungle_foliage_3.png".
            for (int i = 1; i <= 10; i++)
            {
                string suffix = i.ToString();
                string assetName = "mivorio_jungle_foliage_" + suffix;
                string prefabName = "Mivorio_Jungle_Foliage_" + suffix;
                // A prefab already in _loadedPrefabs is skipped, so calling this again adds no
                // duplicates, and count only includes pieces created in this call.
                if (ContainsPrefab(_loadedPrefabs, prefabName))
                {
                    continue;
                }

                GameObject model = _jungleFoliageBundle.LoadAsset<GameObject>(assetName + "_Model");
                // A missing model skips only this number; the remaining numbers are still
                // processed.
                if (model == null)
                {
                    Logger.LogWarning(prefabName + "_Model not found in the jungle foliage bundle.");
                    continue;
                }

                GameObject prefab = CloneVanillaTemplatePrefab(vanillaBush, prefabName);

                // Replace both LOD meshes with the jungle foliage model.
                SwapTreeMeshChild(prefab, "model", model, false);
                SwapTreeMeshChild(prefab, "model_low", model, false);

                // The viewblock child's SphereCollider is removed when it exists; a missing child
                // or collider is simply passed over.
                GameObject viewblock = FindChildByName(prefab, "viewblock");
                if (viewblock != null)
                {
                    SphereCollider viewblockCollider = viewblock.GetComponent<SphereCollider>();
                    if (viewblockCollider != null)
                    {
                        UnityEngine.Object.DestroyImmediate(viewblockCollider);
                    }
                }

                // Drop any other collider left under the prefab.
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    // Passing true also reaches colliders on inactive children. DestroyImmediate
                    // removes each one at once instead of at the end of the frame, so the
                    // BoxCollider added below is the only collider left.
                    UnityEngine.Object.DestroyImmediate(collider);
                }

                // Fit a single BoxCollider on the root from the model's renderer bounds.
                Bounds foliageBounds = CalculateRendererBounds(prefab);
                // Names in the no-collider set get a full-bounds box on the piece_nonsolid layer.
                // Names in the trunk-only set get a narrow box over the lower half. All other
                // names get a solid box over the full bounds.
                if (JungleFoliageNoColliderPrefabNames.Contains(prefabName))
                {
                    BoxCollider boundsCollider = prefab.AddComponent<BoxCollider>();
                    boundsCollider.center = foliageBounds.center;
                    boundsCollider.size = foliageBounds.size;
                    int nonsolidLayer = LayerMask.NameToLayer("piece_nonsolid");
                    // NameToLayer returns -1 when no layer has that name, and in that case layer
                    // 10 is used instead.
                    prefab.layer = nonsolidLayer >= 0 ? nonsolidLayer : 10;
                }
                else if (JungleFoliageTrunkOnlyPrefabNames.Contains(prefabName))
                {
                    BoxCollider trunkCollider = prefab.AddComponent<BoxCollider>();
                    // The width is 14% of the smaller horizontal extent, clamped to 0.1–0.5. For
                    // bounds of 2 x 4 x 3, min(2, 3) x 0.14 = 0.28, the height is 2 and the center
                    // sits 1 above bounds.min.y. A 0.5-wide plant clamps up to 0.1, and a 5-wide
                    // plant clamps down to 0.5.
                    float trunkWidth = Mathf.Clamp(Mathf.Min(foliageBounds.size.x, foliageBounds.size.z) * 0.14f, 0.1f, 0.5f);
                    float trunkHeight = foliageBounds.size.y * 0.5f;
                    trunkCollider.center = new Vector3(
                        foliageBounds.center.x,
                        foliageBounds.min.y + (trunkHeight * 0.5f),
                        foliageBounds.center.z);
                    trunkCollider.size = new Vector3(trunkWidth, trunkHeight, trunkWidth);
                }
                else
                {
                    BoxCollider boundsCollider = prefab.AddComponent<BoxCollider>();
                    boundsCollider.center = foliageBounds.center;
                    boundsCollider.size = foliageBounds.size;
                }

                // A Piece is added only when the cloned template has none, so a Piece the template
                // already has is reused.
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = prefab.AddComponent<Piece>();
                }

                // Every clone gets the same description; only the name carries the number.
                piece.m_name = "Jungle Foliage " + suffix;
                piece.m_description = "A small jungle plant. Chopping it down yields a little wood.";
                // Placement flags: the piece cannot be removed, is not a ground piece, is clipped
                // into the ground and may only be placed on ground.
                piece.m_canBeRemoved = false;
                piece.m_groundPiece = false;
                piece.m_clipGround = true;
                piece.m_groundOnly = true;

                // No fallback sprite is passed, and m_icon is only replaced when a sprite comes
                // back, so a missing PNG leaves whatever icon the clone already had.
                Sprite icon = LoadRuntimeIcon(pluginDir, assetName + ".png", "MivorioJungleFoliage" + suffix + "Icon", null);
                if (icon != null)
                {
                    piece.m_icon = icon;
                }

                // The prefab goes into both lists before the next pass, which is what lets
                // ContainsPrefab skip it on a later call. It is then registered and added to the
                // piece table named by the _defaultPieceTable setting.
                _loadedPrefabs.Add(prefab);
                _piecePrefabs.Add(prefab);
                RegisterLateZNetPrefab(prefab);
                AddPieceToTable(prefab, _defaultPieceTable.Value);
                count++;
            }

            // The log line appears only when _logChanges is on, and it reports new pieces only, so
            // a repeated call reports 0.
            if (_logChanges.Value)
            {
                Logger.LogInfo("Configured " + count + " jungle foliage pieces cloned from vanilla Bush01.");
            }
        }

        /// <summary>
        /// Loads the 0104 bundle and creates a round table, a crystal and a box pack from it. If
        /// the bundle file cannot be loaded, it only logs a warning.
        /// </summary>
        private void LoadNewProps0104Prefabs(string pluginDir)
        {
            _newProps0104Bundle = LoadPackagedBundle(pluginDir, "MivorioNewProps0104.aichonewprops0104");
            if (_newProps0104Bundle == null)
            {
                Logger.LogWarning("Could not load packaged new props 0104 bundle.");
                return;
            }

            // The ?? chains choose the first icon found: the Hildir table icon, then the icon of
            // the Mivorio_Table_Nouveau piece that LoadDecorSetTwoPrefabs creates. If neither is
            // found, the fallback is null.
            Sprite tableTemplateIcon = FindLoadedPieceIcon("Mivorio_Table_Hildir") ?? FindLoadedPieceIcon("Mivorio_Table_Nouveau");
            Sprite crystalTemplateIcon = FindLoadedPieceIcon("crystal_wall_1x1");
            Sprite crateTemplateIcon = FindLoadedPieceIcon("Mivorio_DvergrCrate") ?? FindLoadedPieceIcon("Mivorio_Wooden_ShortCrate");

            // Each template icon is passed as the fallback argument together with the PNG name and
            // the sprite name.
            Sprite tableIcon = LoadRuntimeIcon(pluginDir, "MedievalRoundTableIcon.png", "MedievalRoundTableIcon", tableTemplateIcon);
            Sprite crystalIcon = LoadRuntimeIcon(pluginDir, "CrystalUnoreviaIcon.png", "CrystalUnoreviaIcon", crystalTemplateIcon);
            Sprite cratesIcon = LoadRuntimeIcon(pluginDir, "WoodenBoxesPackIcon.png", "WoodenBoxesPackIcon", crateTemplateIcon);

            // The last argument names the prefab used as the template; the round table is based on
            // Mivorio_Table_Hildir.
            CreateRuntimePieceFromBundle(
                _newProps0104Bundle,
                "MedievalRoundTable_Model",
                "Mivorio_Table_Round",
                "Medieval Round Table",
                "A round medieval table covered with a finely draped cloth.",
                Piece.PieceCategory.Furniture,
                tableIcon,
                "Mivorio_Table_Hildir");

            CreateRuntimePieceFromBundle(
                _newProps0104Bundle,
                "CrystalUnorevia_Model",
                "Mivorio_CrystalUnorevia",
                "Crystal Unorevia",
                "A strange luminous crystal growth held by twisted roots.",
                Piece.PieceCategory.Furniture,
                crystalIcon,
                "crystal_wall_1x1");

            CreateRuntimePieceFromBundle(
                _newProps0104Bundle,
                "WoodenBoxesPack_Model",
                "Mivorio_WoodenBoxes",
                "Wooden Boxes",
                "A scattered collection of rustic wooden boxes and loose planks.",
                Piece.PieceCategory.Misc,
                cratesIcon,
                "Mivorio_DvergrCrate");
        }
        /// <summary>
        /// Loads the dungeon bundle and creates an owl statue and a guardian statue.
        /// </summary>
        private void LoadDungeonModularPrefabs(string pluginDir)
        {
            _dungeonModularBundle = LoadPackagedBundle(pluginDir, "MivorioDungeonModular.aichodungeon");
            if (_dungeonModularBundle == null)
            {
                Logger.LogWarning("Could not load packaged dungeon modular bundle.");
                return;
            }

            // The guardian gets no fallback icon, while the owl falls back to the icon of the
            // Nouveau chair from decor set two.
            Sprite statueTemplateIcon = null;
            Sprite chairTemplateIcon = FindLoadedPieceIcon("Mivorio_Chair_Nouveau");

            Sprite owlIcon = LoadRuntimeIcon(pluginDir, "OwlStatue1Icon.png", "OwlStatue1Icon", chairTemplateIcon);
            Sprite guardianIcon = LoadRuntimeIcon(pluginDir, "TheGuardianIcon.png", "TheGuardianIcon", statueTemplateIcon);

            // The owl is built from the Mivorio_FryingPan template even though it is listed as
            // furniture.
            CreateRuntimePieceFromBundle(
                _dungeonModularBundle,
                "OwlStatue1_Model",
                "Mivorio_OwlStatue_Bronze",
                "Owl Statue 1",
                "A finely cast bronze owl statue.",
                Piece.PieceCategory.Furniture,
                owlIcon,
                "Mivorio_FryingPan");

            CreateRuntimePieceFromBundle(
                _dungeonModularBundle,
                "TheGuardian_Model",
                "Mivorio_Statue_Guardian",
                "The Guardian",
                "An ancient stone guardian watched over by a vigilant bird.",
                Piece.PieceCategory.BuildingStonecutter,
                guardianIcon,
                "Mivorio_DecorTemplate_Stone");
        }
        /// <summary>
        /// Loads the chained skeleton bundle and creates three prisoner skeletons, all based on the
        /// wood decor template.
        /// </summary>
        private void LoadChainedSkeletonPrefabs(string pluginDir)
        {
            _chainedSkeletonsBundle = LoadPackagedBundle(pluginDir, "MivorioChainedSkeletons.aichochainedskeletons");
            if (_chainedSkeletonsBundle == null)
            {
                Logger.LogWarning("Could not load packaged chained skeleton bundle.");
                return;
            }

            // No fallback icon is given, so each skeleton depends on its own PNG.
            Sprite templateIcon = null;
            Sprite skeleton1Icon = LoadRuntimeIcon(pluginDir, "Mivorio_ChainedSkeleton_1.png", "Mivorio_ChainedSkeleton_1Icon", templateIcon);
            Sprite skeleton2Icon = LoadRuntimeIcon(pluginDir, "Mivorio_ChainedSkeleton_2.png", "Mivorio_ChainedSkeleton_2Icon", templateIcon);
            Sprite skeleton3Icon = LoadRuntimeIcon(pluginDir, "Mivorio_ChainedSkeleton_3.png", "Mivorio_ChainedSkeleton_3Icon", templateIcon);

            CreateRuntimePieceFromBundle(
                _chainedSkeletonsBundle,
                "Mivorio_ChainedSkeleton_1_Model",
                "Mivorio_Skeleton_Prisoner_1",
                "Prisoner Skeleton 1",
                "A chained skeleton left hanging as a grim warning.",
                Piece.PieceCategory.Misc,
                skeleton1Icon,
                "Mivorio_DecorTemplate_Wood");

            CreateRuntimePieceFromBundle(
                _chainedSkeletonsBundle,
                "Mivorio_ChainedSkeleton_2_Model",
                "Mivorio_Skeleton_Prisoner_2",
                "Prisoner Skeleton 2",
                "A chained skeleton bound to an old dungeon wall.",
                Piece.PieceCategory.Misc,
                skeleton2Icon,
                "Mivorio_DecorTemplate_Wood");

            CreateRuntimePieceFromBundle(
                _chainedSkeletonsBundle,
                "Mivorio_ChainedSkeleton_3_Model",
                "Mivorio_Skeleton_Prisoner_3",
                "Prisoner Skeleton 3",
                "A chained skeleton suspended from rusted restraints.",
                Piece.PieceCategory.Misc,
                skeleton3Icon,
                "Mivorio_DecorTemplate_Wood");
        }

        private void LoadWoodenDresserPrefab(string pluginDir)
        {
            _woodenDresserBundle = LoadPackagedBundle(pluginDir, "MivorioWoodenDresser.aichowoodendresser");
            if (_woodenDresserBundle == null)
            {
                Logger.LogWarning("Could not load packaged wooden dresser bundle.");
                return;
            }

            // Falls back to the Wardrobe_1 icon, then to the short crate icon; the dresser also
            // uses Wardrobe_1 as its template.
            Sprite dresserFallbackIcon = FindLoadedPieceIcon("Mivorio_Wardrobe_1") ?? FindLoadedPieceIcon("Mivorio_Wooden_ShortCrate");
            Sprite dresserIcon = LoadRuntimeIcon(pluginDir, "WoodenDresserIcon.png", "WoodenDresserIcon", dresserFallbackIcon);

            CreateRuntimePieceFromBundle(
                _woodenDresserBundle,
                "WoodenDresser_Model",
                "Mivorio_Wooden_Dresser",
                "Estanter\u00EDa de madera",
                "Una estanter\u00EDa de madera ornamentada con dos amplios cajones.",
                Piece.PieceCategory.Furniture,
                dresserIcon,
                "Mivorio_Wardrobe_1");
        }
        /// <summary>
        /// Loads the 0.1.166 bundle and creates a ship cannon, eight biome paintings and a
        /// right-hand Victorian sofa.
        /// </summary>
        private void LoadModels0166Prefabs(string pluginDir)
        {
            _models0166Bundle = LoadPackagedBundle(pluginDir, "MivorioModels0166.aichomodels0166");
            if (_models0166Bundle == null)
            {
                Logger.LogWarning("Could not load packaged Models 0.1.166 bundle.");
                return;
            }

            Sprite tableIcon = FindLoadedPieceIcon("piece_table");
            Sprite freshCannonIcon = LoadRuntimeIcon(pluginDir, "MivorioFreshShipCannonIcon.png", "MivorioFreshShipCannonIcon", tableIcon);
            // The cannon uses piece_table as its template and the piece_table icon as its
            // fallback.
            CreateRuntimePieceFromBundle(_models0166Bundle, "Mivorio_ShipCannon", "Mivorio_ShipCannon", "Cannon",
                "A newly bundled ship cannon model.", Piece.PieceCategory.Misc, freshCannonIcon, "piece_table");
            // The new prefab is looked up again and its costs and effects are cleared; if creation
            // failed the lookup gives null, which the clear method ignores.
            ClearFreshShipCannonGameplayConfiguration(FindLoadedPrefab("Mivorio_ShipCannon"));

            // LoadPainting0166 reads _models0166Bundle, so these calls depend on the bundle being
            // assigned a few lines above.
            LoadPainting0166(pluginDir, "Mivorio_Meadows_Painting_Model", "Mivorio_Painting_Meadows", "Meadows Painting", "MivorioMeadowsPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_BlackForest_Painting_Model", "Mivorio_Painting_BlackForest", "Black Forest Painting", "MivorioBlackForestPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Swamp_Painting_Model", "Mivorio_Painting_Swamp", "Swamp Painting", "MivorioSwampPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Mountain_Painting_Model", "Mivorio_Painting_Mountain", "Mountain Painting", "MivorioMountainPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Plains_Painting_Model", "Mivorio_Painting_Plains", "Plains Painting", "MivorioPlainsPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Mistland_Painting_Model", "Mivorio_Painting_Mistland", "Mistlands Painting", "MivorioMistlandPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Ashland_Painting_Model", "Mivorio_Painting_Ashland", "Ashlands Painting", "MivorioAshlandPaintingIcon.png");
            LoadPainting0166(pluginDir, "Mivorio_Ocean_Painting_Model", "Mivorio_Painting_Ocean", "Ocean Painting", "MivorioOceanPaintingIcon.png");

            // The right-hand sofa is built from _victorianSofaBundle, which this method does not
            // load. That bundle has to be set elsewhere before this call.
            Sprite sofaTemplateIcon = FindLoadedPieceIcon("Mivorio_Sofa_Victorian_Left") ?? tableIcon;
            Sprite sofaIcon = LoadRuntimeIcon(pluginDir, "VictorianSofaRight.png", "VictorianSofaRightIcon", sofaTemplateIcon);
            CreateRuntimePieceFromBundle(_victorianSofaBundle, "VictorianSofa_Model", "Mivorio_Sofa_Victorian_Right",
                "Victorian Sofa Right", "A mirrored Victorian lounge sofa.", Piece.PieceCategory.Furniture, sofaIcon, "Mivorio_Sofa_Victorian_Left");
        }


        /// <summary>
        /// Loads the sign bundle and creates six signs. It then changes each sign's placement flags
        /// and adds a wall standoff component.
        /// </summary>
        private void LoadMedievalSignsPrefabs(string pluginDir)
        {
            _medievalSignsBundle = LoadPackagedBundle(pluginDir, "MivorioMedievalSigns.aichomedievalsigns");
            if (_medievalSignsBundle == null)
            {
                Logger.LogWarning("Could not load packaged Medieval Signs bundle.");
                return;
            }

            Sprite templateIcon = FindLoadedPieceIcon("piece_table");
            string[] assetNames = new string[] { "Mivorio_Catel_1", "Mivorio_Catel_2", "Mivorio_Catel_3",
                "Mivorio_Catel_4", "Mivorio_Catel_5", "Mivorio_Catel_6" };
            // Entry i of displayNames belongs to entry i of assetNames. The loop runs over
            // assetNames.Length, so displayNames must have at least as many entries.
            string[] displayNames = new string[] {
                "Cartel de Aviso",
                "Cartel de Cuidado Con los Draugh",
                "Cartel de Recompensa por informacion",
                "Cartel de Cuidado con los Javalies",
                "Cartel de Se Necesitan",
                "Cartel de Cuidado con el Troll!"
            };
            for (int i = 0; i < assetNames.Length; i++)
            {
                // For i = 0 this uses icon file "Mivorio_Catel_1.png", sprite
                // "Mivorio_Catel_1_Icon", model "Mivorio_Catel_1_Model" and prefab
                // "Mivorio_Catel_1".
                Sprite icon = LoadRuntimeIcon(pluginDir, assetNames[i] + ".png", assetNames[i] + "_Icon", templateIcon);
                CreateRuntimePieceFromBundle(_medievalSignsBundle, assetNames[i] + "_Model", assetNames[i], displayNames[i],
                    "A medieval wooden sign nailed to a post.", Piece.PieceCategory.Misc, icon, "piece_table");

                // The sign is looked up first among the loaded prefabs and then through
                // FindZNetPrefab. If both return null, the flag and component changes are skipped
                // for that sign.
                GameObject prefab = FindLoadedPrefab(assetNames[i]) ?? FindZNetPrefab(assetNames[i]);
                Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // All ground and clipping limits are cleared, water placement is blocked and
                    // dungeon placement is allowed.
                    piece.m_groundPiece = false;
                    piece.m_groundOnly = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_clipGround = false;
                    piece.m_clipEverything = false;
                    piece.m_noInWater = true;
                    piece.m_allowedInDungeons = true;
                }

                // The check for an existing MivorioWallPaintingStandoff means repeated calls add
                // only one component.
                if (prefab != null && prefab.GetComponent<MivorioWallPaintingStandoff>() == null)
                {
                    prefab.AddComponent<MivorioWallPaintingStandoff>().EmbedFraction = 0.4f;
                }
            }
        }

        /// <summary>
        /// Loads the 0.1.201 bundle and creates a bell, three cages, two net fences and a stone
        /// fence.
        /// </summary>
        private void LoadNewPieces0201Prefabs(string pluginDir)
        {
            _newPieces0201Bundle = LoadPackagedBundle(pluginDir, "MivorioNewPieces0201.aichonewpieces0201");
            if (_newPieces0201Bundle == null)
            {
                Logger.LogWarning("Could not load packaged New Pieces 0.1.201 bundle.");
                return;
            }

            Sprite emptyIcon = null;
            // The woodwall icon is null when it cannot be found. The stone floor icon falls back
            // to it, and the cages get no fallback at all.
            Sprite woodWallIcon = FindLoadedPieceIcon("woodwall") ?? emptyIcon;
            Sprite stoneFloorIcon = FindLoadedPieceIcon("stone_floor_2x2") ?? woodWallIcon;

            // The bell uses iron_wall_2x2 as its template but falls back to the woodwall icon.
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_iron_bell_Model", "Mivorio_Iron_Bell",
                "Iron Bell", "A heavy iron bell for halls and fortified buildings.", Piece.PieceCategory.Feasts,
                LoadRuntimeIcon(pluginDir, "mivorio_iron_bell.png", "mivorio_iron_bell_Icon", woodWallIcon), "iron_wall_2x2");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_animal_cage_small_Model", "Mivorio_Wooden_Cage_Small",
                "Small Animal Cage", "A small wooden cage for transporting animals.", Piece.PieceCategory.Furniture,
                LoadRuntimeIcon(pluginDir, "mivorio_animal_cage_small.png", "mivorio_animal_cage_small_Icon", emptyIcon), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_animal_cage_medium_Model", "Mivorio_Wooden_Cage_Medium",
                "Medium Animal Cage", "A medium wooden cage for transporting animals.", Piece.PieceCategory.Furniture,
                LoadRuntimeIcon(pluginDir, "mivorio_animal_cage_medium.png", "mivorio_animal_cage_medium_Icon", emptyIcon), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_animal_cage_big_Model", "Mivorio_Wooden_Cage_Big",
                "Large Animal Cage", "A large wooden cage for transporting animals.", Piece.PieceCategory.Furniture,
                LoadRuntimeIcon(pluginDir, "mivorio_animal_cage_big.png", "mivorio_animal_cage_big_Icon", emptyIcon), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_net_fence_1_Model", "Mivorio_Net_Fence_1",
                "Net Fence 1", "A long wooden fence joined by a hanging net.", Piece.PieceCategory.Feasts,
                LoadRuntimeIcon(pluginDir, "mivorio_net_fence_1.png", "mivorio_net_fence_1_Icon", woodWallIcon), "woodwall");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_net_fence_2_Model", "Mivorio_Net_Fence_2",
                "Net Fence 2", "A compact wooden fence joined by a hanging net.", Piece.PieceCategory.Feasts,
                LoadRuntimeIcon(pluginDir, "mivorio_net_fence_2.png", "mivorio_net_fence_2_Icon", woodWallIcon), "woodwall");
            CreateRuntimePieceFromBundle(_newPieces0201Bundle, "mivorio_stone_fence_Model", "Mivorio_Stone_Fence",
                "Stone Fence", "A rustic fence made from stone posts and wooden rails.", Piece.PieceCategory.BuildingStonecutter,
                LoadRuntimeIcon(pluginDir, "mivorio_stone_fence.png", "mivorio_stone_fence_Icon", stoneFloorIcon), "stone_floor_2x2");
        }

        /// <summary>
        /// Loads the window bundle and creates one piece for each name in VentanasPrefabNames. Each
        /// display name is taken from VentanasDisplayNames using the prefab name as the key.
        /// </summary>
        private void LoadVentanas(string pluginDir)
        {
            _ventanasBundle = LoadPackagedBundle(pluginDir, "MivorioVentanas.aichoventanas");
            if (_ventanasBundle == null)
            {
                Logger.LogWarning("Could not load packaged Ventanas bundle.");
                return;
            }

            foreach (string prefabName in VentanasPrefabNames)
            {
                string displayName = VentanasDisplayNames[prefabName];
                // Only the "Mivorio_Window_" prefix is lowercased, and the rest is kept as
                // written, so "Mivorio_Window_Arch" becomes "mivorio_window_Arch". This name is
                // used for both the PNG file and the model asset. Names without the prefix are
                // used unchanged.
                string assetBase = prefabName.StartsWith("Mivorio_Window_", StringComparison.Ordinal)
                    ? "mivorio_window_" + prefabName.Substring("Mivorio_Window_".Length)
                    : prefabName;
                // The woodwall icon is looked up again on every pass; the result is the same
                // fallback for all windows.
                Sprite templateIcon = FindLoadedPieceIcon("woodwall");
                Sprite icon = LoadRuntimeIcon(pluginDir, assetBase + ".png", assetBase + "_Icon", templateIcon);
                CreateRuntimePieceFromBundle(_ventanasBundle, assetBase + "_Model", prefabName, displayName,
                    "A medieval-style window with a glass pane.", Piece.PieceCategory.Feasts, icon, "woodwall");
            }
        }

        /// <summary>
        /// Adds a convex MeshCollider to each enabled part of a window visual whose object name
        /// starts with wood_beam or Cube. It also finds the lowest horizontal beam and builds a
        /// sill collider from it. It then marks the parent's WearNTear as a support that takes no
        /// support wear.
        /// </summary>
        private void AddVentanasPartColliders(GameObject colliderParent, GameObject visual)
        {
            int colliderCount = 0;
            Renderer bottomBeamRenderer = null;
            // float.MaxValue lets the first horizontal beam always win the lower-than comparison.
            float bottomBeamY = float.MaxValue;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are skipped, so hidden parts get no collider and can never
                // become the sill.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                GameObject candidate = renderer.gameObject;
                string name = candidate.name;
                // Both prefix tests ignore case, so "Wood_Beam_2" matches and "beam_wood" does
                // not.
                bool isWoodRod = name.StartsWith("wood_beam", StringComparison.OrdinalIgnoreCase);
                bool isGlass = name.StartsWith("Cube", StringComparison.OrdinalIgnoreCase);
                if (!isWoodRod && !isGlass)
                {
                    continue;
                }

                if (isWoodRod)
                {
                    Bounds beamBounds = GetRendererWorldBounds(renderer);
                    // A beam counts as horizontal when its height is no greater than at least one
                    // horizontal extent. Size (1.2, 0.1, 0.1) counts; a post of (0.1, 1.5, 0.1)
                    // does not. Among horizontal beams, the one with the lowest bottom wins, and
                    // on a tie the first one found is kept.
                    bool isHorizontalRail = beamBounds.size.y <= beamBounds.size.x || beamBounds.size.y <= beamBounds.size.z;
                    if (isHorizontalRail && beamBounds.min.y < bottomBeamY)
                    {
                        bottomBeamY = beamBounds.min.y;
                        bottomBeamRenderer = renderer;
                    }
                }

                // The sill choice is made before this check. A beam without a MeshFilter or mesh
                // can therefore still be the sill even though it gets no collider of its own.
                MeshFilter meshFilter = candidate.GetComponent<MeshFilter>();
                Mesh mesh = meshFilter == null ? null : meshFilter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                MeshCollider meshCollider = candidate.gameObject.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = mesh;
                meshCollider.convex = true;
                // Layer 10 is set on each part that gets a collider, the same fallback layer
                // number used for the foliage.
                candidate.gameObject.layer = 10;
                // Setting a tag that the project does not define throws a UnityException; catching
                // it leaves the part's current tag and still counts the collider.
                try
                {
                    candidate.gameObject.tag = "leaky";
                }
                catch (UnityException)
                {
                }
                colliderCount++;
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Added " + colliderCount + " per-part mesh collider(s) to " + colliderParent.name + ".");
            }

            // The sill is built only when at least one horizontal wood beam was found.
            if (bottomBeamRenderer != null)
            {
                ConfigureVentanasSillSurface(colliderParent, bottomBeamRenderer);
            }

            // Having no WearNTear on the parent is allowed; the support settings are simply not
            // applied.
            WearNTear wearNTear = colliderParent.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                wearNTear.m_supports = true;
                wearNTear.m_noSupportWear = true;
            }
        }

        /// <summary>
        /// Fits a thin BoxCollider to the top of the sill beam, on a child object of the window
        /// parent. The world bounds are converted into the parent's local space by transforming all
        /// eight corners and enclosing them, so rotation and scale of the parent are taken into
        /// account.
        /// </summary>
        private static void ConfigureVentanasSillSurface(GameObject colliderParent, Renderer sillRenderer)
        {
            Bounds sillBounds = GetRendererWorldBounds(sillRenderer);
            Vector3 min = sillBounds.min;
            Vector3 max = sillBounds.max;
            bool hasLocalBounds = false;
            Bounds localBounds = new Bounds();
            // Each of xi, yi and zi picks min or max on its axis, which gives the eight corners.
            // The first corner starts a zero-size box and the other seven are added to it.
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 corner = new Vector3(xi == 0 ? min.x : max.x, yi == 0 ? min.y : max.y, zi == 0 ? min.z : max.z);
                        Vector3 localCorner = colliderParent.transform.InverseTransformPoint(corner);
                        if (!hasLocalBounds)
                        {
                            localBounds = new Bounds(localCorner, Vector3.zero);
                            hasLocalBounds = true;
                            continue;
                        }

                        localBounds.Encapsulate(localCorner);
                    }
                }
            }

            if (!hasLocalBounds)
            {
                return;
            }

            // The sill height is 30% of the local beam height, clamped to 0.02–0.06. A height of
            // 0.1 gives 0.03, a height of 0.5 gives 0.15 clamped to 0.06, and a height of 0.04
            // gives 0.012 raised to 0.02.
            float sillHeight = Mathf.Clamp(localBounds.size.y * 0.3f, 0.02f, 0.06f);
            // An existing Mivorio_SillSurface child is reused, so calling this again resizes one
            // collider instead of adding more.
            Transform existing = colliderParent.transform.Find("Mivorio_SillSurface");
            GameObject sillObject = existing != null ? existing.gameObject : new GameObject("Mivorio_SillSurface");
            sillObject.layer = 10;
            if (existing == null)
            {
                sillObject.transform.SetParent(colliderParent.transform, false);
            }
            // The child's transform is reset to identity, so its local space matches the parent's
            // and the parent-space bounds above can be used directly for the collider.
            sillObject.transform.localPosition = Vector3.zero;
            sillObject.transform.localRotation = Quaternion.identity;
            sillObject.transform.localScale = Vector3.one;
            try
            {
                sillObject.tag = "leaky";
            }
            catch (UnityException)
            {
            }
            BoxCollider sillCollider = sillObject.GetComponent<BoxCollider>() ?? sillObject.AddComponent<BoxCollider>();
            // The box top lines up with the beam top, at max.y minus half the height. For local
            // bounds of 2 x 0.1 x 0.2 the height is 0.03, the size is (0.1, 0.03, 0.05) because
            // 0.2 x 0.05 is raised to the 0.05 minimum, and the center y is max.y - 0.015.
            sillCollider.center = new Vector3(localBounds.center.x, localBounds.max.y - (sillHeight * 0.5f), localBounds.center.z);
            sillCollider.size = new Vector3(
                Mathf.Max(0.05f, localBounds.size.x * 0.05f),
                sillHeight,
                Mathf.Max(0.05f, localBounds.size.z * 0.05f));
            sillCollider.isTrigger = false;
        }
        /// <summary>
        /// Creates one painting from _models0166Bundle on the rug_deer template. The icon falls
        /// back to the piece_table icon, and the sprite name is the prefab name plus "Icon".
        /// </summary>
        private void LoadPainting0166(string pluginDir, string modelAssetName, string prefabName, string displayName, string iconFileName)
        {
            Sprite templateIcon = FindLoadedPieceIcon("piece_table");
            Sprite icon = LoadRuntimeIcon(pluginDir, iconFileName, prefabName + "Icon", templateIcon);
            CreateRuntimePieceFromBundle(_models0166Bundle, modelAssetName, prefabName, displayName,
                "A framed landscape from the world of Valheim.", Piece.PieceCategory.Misc, icon, "rug_deer");
        }

        private static void ClearFreshShipCannonGameplayConfiguration(GameObject prefab)
        {
            // Only the prefab named Mivorio_ShipCannon (ignoring case) is changed; any other
            // prefab or a null one is left alone.
            if (prefab == null || !string.Equals(prefab.name, "Mivorio_ShipCannon", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Costs and the crafting station are cleared, and the place effect becomes an
            // EffectList with an empty array rather than null.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_resources = new Piece.Requirement[0];
                piece.m_craftingStation = null;
                piece.m_placeEffect = new EffectList
                {
                    m_effectPrefabs = new EffectList.EffectData[0]
                };
            }

            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                // The destroyed effect is emptied in the same way; a prefab without WearNTear
                // keeps only the Piece changes.
                wearNTear.m_destroyedEffect = new EffectList
                {
                    m_effectPrefabs = new EffectList.EffectData[0]
                };
            }
        }
        /// <summary>
        /// Removes every Chair component under the named prefab, including on inactive children. It
        /// may then add one chair through AddHildirChair on the named visual child, and it sets the
        /// cost to FineWood:4. A missing prefab changes nothing; a missing visual still removes the
        /// chairs but adds none.
        /// </summary>
        private void ConfigurePackagedHildirPiece(string prefabName, string visualName, string displayName, bool mirrored, bool addChair)
        {
            GameObject prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            foreach (Chair chair in prefab.GetComponentsInChildren<Chair>(true))
            {
                UnityEngine.Object.DestroyImmediate(chair);
            }

            GameObject visual = FindChildByName(prefab, visualName);
            if (addChair && visual != null)
            {
                AddHildirChair(visual, displayName, mirrored);
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                Piece.Requirement[] requirements = ParseRequirements("FineWood:4");
                // A null result from ParseRequirements becomes an empty requirement array, so
                // m_resources is never set to null here.
                piece.m_resources = requirements == null ? new Piece.Requirement[0] : requirements;
            }
        }
        /// <summary>
        /// Loads decor set two and creates an altar, a bench, a table, a chair and a stalagmite.
        /// The table and chair icons later serve as fallbacks in other loaders of this file.
        /// </summary>
        private void LoadDecorSetTwoPrefabs(string pluginDir)
        {
            _decorSetTwoBundle = LoadPackagedBundle(pluginDir, "MivorioDecorSetTwo.aichodecor");
            if (_decorSetTwoBundle == null)
            {
                Logger.LogWarning("Could not load packaged decor set two bundle.");
                return;
            }

            // Each icon field is passed as its own fallback and then overwritten with the result,
            // so all five are set before the pieces below use them.
            _stoneAltarIcon = LoadPackagedIcon(pluginDir, "StoneAltarIcon.png", "StoneAltarIcon", _stoneAltarIcon);
            _decorBenchIcon = LoadPackagedIcon(pluginDir, "DecorBenchIcon.png", "DecorBenchIcon", _decorBenchIcon);
            _nouveauTableIcon = LoadPackagedIcon(pluginDir, "NouveauTableIcon.png", "NouveauTableIcon", _nouveauTableIcon);
            _nouveauChairIcon = LoadPackagedIcon(pluginDir, "NouveauChairIcon.png", "NouveauChairIcon", _nouveauChairIcon);
            _stalagmiteIcon = LoadPackagedIcon(pluginDir, "StalagmiteIcon.png", "StalagmiteIcon", _stalagmiteIcon);

            CreateRuntimePieceFromBundle(
                _decorSetTwoBundle,
                "StoneAltar_Model",
                "Mivorio_Stone_Altar",
                "Stone Altar",
                "An ancient stone altar marked by time and moss.",
                Piece.PieceCategory.BuildingStonecutter,
                _stoneAltarIcon,
                "Mivorio_DecorTemplate_Stone");

            CreateRuntimePieceFromBundle(
                _decorSetTwoBundle,
                "DecorBench_Model",
                "Mivorio_Bench_Ornate",
                "Ornate Wooden Bench",
                "A carved wooden bench for a great hall.",
                Piece.PieceCategory.Furniture,
                _decorBenchIcon,
                "Mivorio_DecorTemplate_Wood");

            CreateRuntimePieceFromBundle(
                _decorSetTwoBundle,
                "NouveauTable_Model",
                "Mivorio_Table_Nouveau",
                "Art Nouveau Table",
                "An elegant table with flowing Art Nouveau lines.",
                Piece.PieceCategory.Furniture,
                _nouveauTableIcon,
                "Mivorio_DecorTemplate_Wood");

            CreateRuntimePieceFromBundle(
                _decorSetTwoBundle,
                "NouveauChair_Model",
                "Mivorio_Chair_Nouveau",
                "Art Nouveau Chair",
                "A tall-backed chair with an organic Art Nouveau design.",
                Piece.PieceCategory.Furniture,
                _nouveauChairIcon,
                "Mivorio_DecorTemplate_Wood");

            CreateRuntimePieceFromBundle(
                _decorSetTwoBundle,
                "StalagmiteFormation_Model",
                "Mivorio_StalagmiteFormation",
                "Stalagmite Formation",
                "A rugged cave formation shaped over countless years.",
                Piece.PieceCategory.BuildingStonecutter,
                _stalagmiteIcon,
                "Mivorio_DecorTemplate_Stone");
        }

    }
}
