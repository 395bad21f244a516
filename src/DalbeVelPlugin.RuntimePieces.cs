/*
 * Builds the game's building pieces at runtime by pairing gameplay components cloned from an
 * existing piece prefab with a visual model loaded from an AssetBundle.
 * EnsureRuntimeDecorTemplates first builds three bare Wood, Stone and Iron templates and adds them
 * to _loadedPrefabs, where CreateRuntimePieceFromBundle can later find them by name as cloning
 * templates. For each definition, CreateRuntimePieceFromBundle validates it, picks a template,
 * clones it with its own renderers and colliders stripped, and attaches a copy of the bundle
 * model. It then fits colliders through a long chain of per-name cases, applies the piece settings
 * and registers the result in _loadedPrefabs and _piecePrefabs. Both the template and the model
 * are deactivated while cloned, so the clones start inactive and are only switched on once fully
 * configured.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the three decor templates at most once. The presence of the Wood template in
        /// _loadedPrefabs is the only marker checked, so all three are treated as present once Wood
        /// is found.
        /// </summary>
        private void EnsureRuntimeDecorTemplates()
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_DecorTemplate_Wood"))
            {
                return;
            }

            // BuildRuntimeDecorTemplate parents each template under _runtimePrefabContainer, so
            // the container has to exist before the first build.
            EnsureRuntimePrefabContainer();

            // Each template's WearNTear material comes from the argument; the names match the ones
            // CreateRuntimePieceFromBundle compares case-insensitively against a definition's
            // TemplatePrefabName.
            _decorTemplateWood = BuildRuntimeDecorTemplate("Mivorio_DecorTemplate_Wood", WearNTear.MaterialType.Wood);
            _decorTemplateStone = BuildRuntimeDecorTemplate("Mivorio_DecorTemplate_Stone", WearNTear.MaterialType.Stone);
            _decorTemplateIron = BuildRuntimeDecorTemplate("Mivorio_DecorTemplate_Iron", WearNTear.MaterialType.Iron);

            // Each add is guarded by both a null check and a name check, so a repeated call cannot
            // put the same template into _loadedPrefabs twice.
            if (_decorTemplateWood != null && !ContainsPrefab(_loadedPrefabs, "Mivorio_DecorTemplate_Wood"))
            {
                _loadedPrefabs.Add(_decorTemplateWood);
            }

            if (_decorTemplateStone != null && !ContainsPrefab(_loadedPrefabs, "Mivorio_DecorTemplate_Stone"))
            {
                _loadedPrefabs.Add(_decorTemplateStone);
            }

            if (_decorTemplateIron != null && !ContainsPrefab(_loadedPrefabs, "Mivorio_DecorTemplate_Iron"))
            {
                _loadedPrefabs.Add(_decorTemplateIron);
            }

            Logger.LogInfo("Built bundle-independent runtime decoration templates (Wood/Stone/Iron).");
        }

        /// <summary>
        /// Creates a bare GameObject with ZNetView, Piece and WearNTear configured for
        /// free-standing decoration. It has no visuals or colliders, since
        /// CreateRuntimePieceFromBundle replaces both on every clone.
        /// </summary>
        private GameObject BuildRuntimeDecorTemplate(string name, WearNTear.MaterialType material)
        {
            GameObject template = new GameObject(name);
            template.transform.SetParent(_runtimePrefabContainer.transform, false);

            // NameToLayer returns -1 for an unknown layer name, so the object keeps its default
            // layer when "piece" is not defined.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                template.layer = pieceLayer;
            }

            ZNetView zNetView = template.AddComponent<ZNetView>();
            // m_persistent asks the network view to keep placed instances saved with the world
            // rather than treating them as temporary objects.
            zNetView.m_persistent = true;

            Piece piece = template.AddComponent<Piece>();
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_clipGround = true;
            piece.m_allowedInDungeons = true;
            piece.m_comfort = 0;

            WearNTear wearNTear = template.AddComponent<WearNTear>();
            wearNTear.m_materialType = material;
            // Without support and with no support or roof wear, pieces cloned from this template
            // neither carry structural load nor decay from missing support or missing roof cover.
            wearNTear.m_supports = false;
            wearNTear.m_noSupportWear = true;
            wearNTear.m_noRoofWear = true;
            wearNTear.m_health = 100f;

            // Deactivated before returning, so the template stays inert.
            // CreateRuntimePieceFromBundle deactivates its template again while cloning and
            // restores this state afterwards.
            template.SetActive(false);
            return template;
        }
        
        /// <summary>
        /// Convenience overload that packs the loose arguments into a RuntimePieceDefinition and
        /// forwards to the main overload. It checks nothing itself.
        /// </summary>
        private void CreateRuntimePieceFromBundle(AssetBundle sourceBundle, string modelAssetName, string prefabName, string displayName, string description, Piece.PieceCategory category, Sprite icon, string preferredTemplateName)
        {
            CreateRuntimePieceFromBundle(
                sourceBundle,
                new RuntimePieceDefinition(
                    modelAssetName,
                    prefabName,
                    displayName,
                    description,
                    category,
                    icon,
                    preferredTemplateName));
        }

        /// <summary>
        /// Builds and registers one piece prefab. A missing bundle, an incomplete definition, a
        /// missing model or no usable template each end the call with a log message, and no prefab
        /// is added.
        /// </summary>
        private void CreateRuntimePieceFromBundle(AssetBundle sourceBundle, RuntimePieceDefinition definition)
        {
            if (sourceBundle == null)
            {
                Logger.LogError("Runtime piece registration skipped because its AssetBundle is null.");
                return;
            }

            // Description is the only text field not required here; a null Description becomes ""
            // below.
            if (definition == null || string.IsNullOrWhiteSpace(definition.ModelAssetName) ||
                string.IsNullOrWhiteSpace(definition.PrefabName) ||
                string.IsNullOrWhiteSpace(definition.DisplayName) ||
                string.IsNullOrWhiteSpace(definition.TemplatePrefabName))
            {
                Logger.LogError("Runtime piece registration skipped because its definition is incomplete.");
                return;
            }

            string modelAssetName = definition.ModelAssetName;
            string prefabName = definition.PrefabName;
            string displayName = definition.DisplayName;
            string description = definition.Description ?? "";
            Piece.PieceCategory category = definition.Category;
            Sprite icon = definition.Icon;
            string preferredTemplateName = definition.TemplatePrefabName;
            // An already-loaded prefab name returns silently, so repeated registration passes
            // leave the first prefab in place.
            if (ContainsPrefab(_loadedPrefabs, prefabName)) return;

            // The definition is recorded here, before the model and the template are resolved, so
            // a name stays reserved even when a later step returns early.
            if (_runtimePieceDefinitions.ContainsKey(prefabName))
            {
                Logger.LogError("Duplicate runtime piece prefab name rejected: " + prefabName + ".");
                return;
            }
            _runtimePieceDefinitions.Add(prefabName, definition);
            // An icon is not required: when it is null, piece.m_icon is left untouched further
            // down and keeps whatever the cloned template carried.
            if (icon == null)
            {
                Logger.LogWarning("Runtime piece has no icon and will use its template fallback if available: " + prefabName + ".");
            }
            
            GameObject sourceModel = sourceBundle.LoadAsset<GameObject>(modelAssetName);
            if (sourceModel == null) { Logger.LogWarning("Decor set bundle does not contain " + modelAssetName + "."); return; }

            // Borrow the closest vanilla Piece/ZNetView setup without borrowing vanilla visuals.
            GameObject templatePrefab = null;
            // The first template search is an exact, case-insensitive name match in
            // _loadedPrefabs. This pass does not check for Piece or ZNetView components.
            foreach (GameObject loadedPrefab in _loadedPrefabs)
            {
                if (loadedPrefab != null &&
                    string.Equals(loadedPrefab.name, preferredTemplateName, StringComparison.OrdinalIgnoreCase))
                {
                    templatePrefab = loadedPrefab;
                    break;
                }
            }

            if (templatePrefab == null)
            {
                // The second search asks FindZNetPrefab for the same name and accepts the result
                // only if it carries both Piece and ZNetView.
                GameObject networkPrefab = FindZNetPrefab(preferredTemplateName);
                if (networkPrefab != null && networkPrefab.GetComponent<Piece>() != null && networkPrefab.GetComponent<ZNetView>() != null)
                {
                    templatePrefab = networkPrefab;
                }
            }

            if (templatePrefab == null)
            {
                // The last resort is the first loaded prefab with both Piece and ZNetView,
                // whatever its name, so the gameplay settings may come from an unrelated piece.
                foreach (GameObject loadedPrefab in _loadedPrefabs)
                {
                    if (loadedPrefab != null &&
                        loadedPrefab.GetComponent<Piece>() != null &&
                        loadedPrefab.GetComponent<ZNetView>() != null)
                    {
                        templatePrefab = loadedPrefab;
                        break;
                    }
                }
            }

            if (templatePrefab == null) { Logger.LogWarning(prefabName + " skipped because no safe Piece template was found."); return; }

            // The container is created here if it does not exist yet. It is inactive and survives
            // scene loads, so prefabs parented under it do not run in the scene and are not
            // destroyed on scene changes.
            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_runtimePrefabContainer);
            }

            // The template is deactivated during Instantiate so the clone is created inactive and
            // its components do not start up before configuration. The finally block restores the
            // template's own active state even if Instantiate throws.
            bool templatePrefabWasActive = templatePrefab.activeSelf;
            templatePrefab.SetActive(false);
            GameObject runtimePrefab;
            try
            {
                runtimePrefab = UnityEngine.Object.Instantiate(templatePrefab);
            }
            finally
            {
                templatePrefab.SetActive(templatePrefabWasActive);
            }
            runtimePrefab.name = prefabName;
            // Explicitly inactive in case the template is active, which the finally block above
            // can leave it.
            runtimePrefab.SetActive(false);
            // The transform is reset under the container so later bounds and collider math works
            // in a clean local space.
            runtimePrefab.transform.SetParent(_runtimePrefabContainer.transform, false);
            runtimePrefab.transform.localPosition = Vector3.zero;
            runtimePrefab.transform.localRotation = Quaternion.identity;
            runtimePrefab.transform.localScale = Vector3.one;

            // These three names keep the fire-related parts of the cloned template. The same flag
            // later triggers ConfigureFunctionalBrazier.
            bool keepBrazierEffects =
                string.Equals(prefabName, "Medieval_IronFixtures_LargeTorch_mivorio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Chandelier_Iron", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefabName, "Mivorio_Chandelier_Bronze", StringComparison.OrdinalIgnoreCase);

            Renderer[] templateRenderers = runtimePrefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in templateRenderers)
            {
                // Every template renderer is hidden except, for the three flagged names, those
                // that IsBrazierEffectRenderer accepts. For all other pieces, this means every
                // template renderer is hidden.
                renderer.enabled = keepBrazierEffects && IsBrazierEffectRenderer(renderer);
            }
            // The template's colliders are destroyed immediately rather than at frame end, so the
            // collider searches and bounds calculations below never see them.
            foreach (Collider templateCollider in runtimePrefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(templateCollider);
            }

            // The same deactivate, clone and restore pattern as for the template, so the model
            // copy also starts inactive.
            bool sourceModelWasActive = sourceModel.activeSelf;
            sourceModel.SetActive(false);
            GameObject visual;
            try
            {
                visual = UnityEngine.Object.Instantiate(sourceModel);
            }
            finally
            {
                sourceModel.SetActive(sourceModelWasActive);
            }
            // Example: a model asset named "Bench_Model" gives a child named "Bench_Visual"; names
            // without "_Model" are kept as they are.
            visual.name = modelAssetName.Replace("_Model", "_Visual");
            visual.transform.SetParent(runtimePrefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            // The model's renderers are enabled, unlike the template's, because the bundle model
            // supplies all the visible geometry.
            foreach (Renderer visualRenderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                visualRenderer.enabled = true;
            }
            // Activating the visual does not make it live in the scene, since its parent
            // runtimePrefab is still inactive.
            visual.SetActive(true);
            ApplyRuntimeModelAdjustments(prefabName, visual);
            // Centering runs after the per-model adjustments, and the window offsets below are
            // added to its result. Moving these calls would change where the windows end up.
            if (IsNewPieces0201Prefab(prefabName) || VentanasPrefabNameSet.Contains(prefabName))
            {
                CenterAndGroundRuntimeVisual(visual);
            }

            // The window visuals are shifted 0.15 down and 0.1 forward in the prefab's local space
            // after centering.
            if (VentanasPrefabNameSet.Contains(prefabName))
            {
                visual.transform.localPosition += Vector3.down * 0.15f;
                visual.transform.localPosition += Vector3.forward * 0.1f;
            }

            // A negative X scale mirrors the model. Using Mathf.Abs makes the result mirrored even
            // if the model was already negatively scaled.
            if (string.Equals(prefabName, "Mivorio_Sofa_Victorian_Right", StringComparison.OrdinalIgnoreCase))
            {
                Vector3 sofaScale = visual.transform.localScale;
                visual.transform.localScale = new Vector3(-Mathf.Abs(sofaScale.x), sofaScale.y, sofaScale.z);
            }

            ApplyChainedSkeletonBoneDarkening(prefabName, visual);

            // Colliders that came with the bundle model are removed, so only the colliders built
            // below exist on the piece.
            foreach (Collider c in visual.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(c); }

            GroundSelectedRuntimeVisual(prefabName, visual);

            // Bounds are measured only after every transform change above, so the colliders below
            // match the final placement of the visual.
            Bounds localBounds = CalculateRendererBounds(visual);
            // Doorway pieces get their own colliders; every other piece goes through the chain
            // below, which starts from one BoxCollider that each case resizes, keeps or destroys.
            if (IsDungeonDoorwayPiece(prefabName))
            {
                AddDungeonDoorwayColliders(runtimePrefab, localBounds, prefabName);
            }
            else
            {
                BoxCollider collider = runtimePrefab.AddComponent<BoxCollider>();
                // This foliage keeps a full-bounds box but moves the whole prefab to
                // "piece_nonsolid", or to layer 10 when that name is not defined.
                if (JungleFoliageNoColliderPrefabNames.Contains(prefabName))
                {
                    collider.center = localBounds.center;
                    collider.size = localBounds.size;
                    int nonsolidLayer = LayerMask.NameToLayer("piece_nonsolid");
                    runtimePrefab.layer = nonsolidLayer >= 0 ? nonsolidLayer : 10;
                }
                else if (JungleFoliageCenterStemPrefabNames.Contains(prefabName))
                {
                    // The single box is replaced by clump colliders built by
                    // AddPlantClumpColliders from the visual.
                    UnityEngine.Object.DestroyImmediate(collider);
                    AddPlantClumpColliders(runtimePrefab, visual, 0.30f, 0.10f);
                }
                else if (JungleFoliageTrunkOnlyPrefabNames.Contains(prefabName))
                {
                    // Trunk boxes use 14% of the smaller horizontal size, clamped to 0.1..0.5, and
                    // half the height, standing on the bottom of the bounds. Example: bounds 2 x 4
                    // x 3 give width 0.28, height 2 and center y at min.y + 1.
                    float trunkWidth = Mathf.Clamp(Mathf.Min(localBounds.size.x, localBounds.size.z) * 0.14f, 0.1f, 0.5f);
                    float trunkHeight = localBounds.size.y * 0.5f;

                    collider.center = new Vector3(
                        localBounds.center.x,
                        localBounds.min.y + trunkHeight * 0.5f,
                        localBounds.center.z
                    );

                    collider.size = new Vector3(trunkWidth, trunkHeight, trunkWidth);
                }
                else if (string.Equals(prefabName, "OfficeDesk_mivorio", StringComparison.OrdinalIgnoreCase))
                {
                    // Slab thickness is 18% of the height, capped at 0.16, and the slab is
                    // anchored at the top of the bounds. Example: height 0.8 gives 0.144, while
                    // height 1.2 hits the 0.16 cap.
                    float tabletopThickness = Mathf.Min(0.16f, localBounds.size.y * 0.18f);
                    collider.center = new Vector3(
                        localBounds.center.x,
                        localBounds.max.y - tabletopThickness * 0.5f,
                        localBounds.center.z
                    );
                    collider.size = new Vector3(localBounds.size.x * 0.92f, tabletopThickness, localBounds.size.z * 0.88f);
                }
                else if (string.Equals(prefabName, "Mivorio_HangingRope_Wall_1", StringComparison.OrdinalIgnoreCase))
                {
                    // The rail thickness is 18% of the height, clamped to 0.12..0.28. minX is
                    // pushed to at most about -0.1, and the box spans from minX to x = 0.02.
                    // Example: minX -0.5 gives depth 0.52 centered at x = -0.24.
                    Bounds ropeWallBounds = CalculateLocalRendererBounds(visual);
                    float railThickness = Mathf.Min(0.28f, Mathf.Max(0.12f, ropeWallBounds.size.y * 0.18f));
                    float opening = 0.02f;
                    float minX = Mathf.Min(-0.099999994f, ropeWallBounds.min.x);
                    float collisionDepth = opening - minX;
                    collider.center = new Vector3(
                        (minX + opening) * 0.5f,
                        ropeWallBounds.max.y - railThickness * 0.5f,
                        ropeWallBounds.center.z
                    );
                    collider.size = new Vector3(collisionDepth, railThickness, Mathf.Max(0.12f, ropeWallBounds.size.z));
                }
                else if (string.Equals(prefabName, "Mivorio_WoodPole_WhitRope", StringComparison.OrdinalIgnoreCase))
                {
                    // When ConfigureWoodPoleOnlyCollider reports false, the box falls back to full
                    // renderer bounds.
                    if (!ConfigureWoodPoleOnlyCollider(runtimePrefab, visual, collider))
                    {
                        collider.center = localBounds.center;
                        collider.size = localBounds.size;
                    }
                }
                else if (VentanasPrefabNameSet.Contains(prefabName))
                {
                    // The window box keeps the full height and the center, uses half the depth and
                    // a fixed 0.1 X thickness. The part colliders are added separately by
                    // AddVentanasPartColliders.
                    collider.center = localBounds.center;
                    Vector3 windowColliderSize = localBounds.size;
                    windowColliderSize.z *= 0.5f; // Use roughly half depth
                    windowColliderSize.x = 0.1f;  // 10cm thick wall plane blocker
                    collider.size = windowColliderSize;
                    int nonsolidLayerVentanas = LayerMask.NameToLayer("piece_nonsolid");
                    // collider.gameObject is runtimePrefab itself, so this moves the whole prefab
                    // to the non-solid layer, or to layer 10 as a fallback.
                    collider.gameObject.layer = nonsolidLayerVentanas >= 0 ? nonsolidLayerVentanas : 10;
                    collider.isTrigger = false;
                    AddVentanasPartColliders(runtimePrefab, visual);
                }
                else if (string.Equals(prefabName, "Mivorio_DragonHead", StringComparison.OrdinalIgnoreCase))
                {
                    // The single box is dropped in favour of 40 curve-fitted boxes per enabled
                    // renderer of the head.
                    UnityEngine.Object.DestroyImmediate(collider);
                    runtimePrefab.layer = 10;
                    foreach (Renderer headRenderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (headRenderer != null && headRenderer.enabled)
                        {
                            AddCurveFittedBoxColliders(runtimePrefab, headRenderer, 40);
                        }
                    }
                }
                else if (RugPrefabNameSet.Contains(prefabName))
                {
                    // Rugs get mesh colliders plus a flat box of full footprint and height 0.05,
                    // and the prefab is moved to layer 16.
                    AddRugMeshColliders(runtimePrefab, visual);
                    collider.center = localBounds.center;
                    Vector3 rugSize = localBounds.size;
                    rugSize.y = 0.05f;
                    collider.size = rugSize;
                    collider.isTrigger = false;
                    runtimePrefab.layer = 16;
                }
                else if (RopeMeshColliderPrefabNames.Contains(prefabName))
                {
                    // Rope meshes keep both exact mesh colliders and a full-bounds box, on the
                    // non-solid layer or layer 10.
                    AddExactMeshColliders(runtimePrefab, visual);
                    collider.center = localBounds.center;
                    collider.size = localBounds.size;
                    collider.isTrigger = false;
                    int nonsolidRopeLayer = LayerMask.NameToLayer("piece_nonsolid");
                    runtimePrefab.layer = nonsolidRopeLayer >= 0 ? nonsolidRopeLayer : 10;
                }
                else if (ExactMeshColliderPrefabNames.Contains(prefabName))
                {
                    // Here the full-bounds box is destroyed, and each enabled renderer adds
                    // grid-clustered boxes with a 0.4 cell value on top of the exact mesh
                    // colliders.
                    AddExactMeshColliders(runtimePrefab, visual);
                    UnityEngine.Object.DestroyImmediate(collider);
                    int nonsolidMeshLayer = LayerMask.NameToLayer("piece_nonsolid");
                    runtimePrefab.layer = nonsolidMeshLayer >= 0 ? nonsolidMeshLayer : 10;
                    foreach (Renderer partRenderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (partRenderer != null && partRenderer.enabled)
                        {
                            AddGridClusteredTightBoxColliders(runtimePrefab, partRenderer, 0.4f, false);
                        }
                    }
                }
                else if (IsPillarConnectingRopePrefab(prefabName))
                {
                    // Every renderer of the connecting rope gets 12 segment boxes. This case does
                    // not filter out disabled or null renderers.
                    UnityEngine.Object.DestroyImmediate(collider);
                    foreach (Renderer ropeRenderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        AddSegmentedTightBoxColliders(runtimePrefab, ropeRenderer, 12);
                    }
                }
                else if (string.Equals(prefabName, "Mivorio_Net_Fence_1", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_Net_Fence_2", StringComparison.OrdinalIgnoreCase))
                {
                    // The net fences use 18 horizontal segments per enabled renderer instead of
                    // one box, on layer 10.
                    UnityEngine.Object.DestroyImmediate(collider);
                    runtimePrefab.layer = 10;
                    foreach (Renderer fenceRenderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (fenceRenderer != null && fenceRenderer.enabled)
                        {
                            AddHorizontalSegmentedTightBoxColliders(runtimePrefab, fenceRenderer, 18);
                        }
                    }
                }
                else if (UsesCompactWallMountCollider(prefabName))
                {
                    ConfigureCompactWallMountCollider(collider, CalculateLocalRendererBounds(visual));
                }
                else if (string.Equals(prefabName, "Mivorio_Clutter_1", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_Clutter_2", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_Clutter_3", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_BoxWithRope_1", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_BoxWithRope_2", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_BoxWithRope_3", StringComparison.OrdinalIgnoreCase))
                {
                    // Only parts whose names start with a crate or fermenter prefix get boxes. The
                    // first reuses the existing box and the rest add new ones; if none match, the
                    // existing box keeps the size AddComponent gave it.
                    bool firstObjectCollider = true;
                    foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        string partName = r.gameObject.name;
                        if (partName.StartsWith("dvergrprops_crate", StringComparison.OrdinalIgnoreCase) || partName.StartsWith("fermenter", StringComparison.OrdinalIgnoreCase))
                        {
                            if (firstObjectCollider)
                            {
                                collider.center = GetRendererWorldBounds(r).center;
                                collider.size = GetRendererWorldBounds(r).size;
                                firstObjectCollider = false;
                            }
                            else
                            {
                                BoxCollider partCollider = runtimePrefab.AddComponent<BoxCollider>();
                                partCollider.center = GetRendererWorldBounds(r).center;
                                partCollider.size = GetRendererWorldBounds(r).size;
                                partCollider.isTrigger = false;
                            }
                        }
                    }
                }
                else if (string.Equals(prefabName, "Mivorio_Tethered_Chain", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_Tethered_Rope_1", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_Tethered_Rope_2", StringComparison.OrdinalIgnoreCase))
                {
                    // The tethered chain and ropes get 36 curve-fitted boxes per enabled renderer,
                    // on layer 10.
                    UnityEngine.Object.DestroyImmediate(collider);
                    runtimePrefab.layer = 10;
                    foreach (Renderer tetheredRenderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (tetheredRenderer != null && tetheredRenderer.enabled)
                        {
                            AddCurveFittedBoxColliders(runtimePrefab, tetheredRenderer, 36);
                        }
                    }
                }
                else if (string.Equals(prefabName, "Mivorio_Chair_Viking", StringComparison.OrdinalIgnoreCase))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                    runtimePrefab.layer = 10;
                    // AddPerRendererBoundsBoxColliders returns how many boxes it made. Zero falls
                    // back to one box over the whole renderer bounds, with a warning.
                    int partCount = AddPerRendererBoundsBoxColliders(runtimePrefab, visual);
                    if (partCount == 0)
                    {
                        AddBoxCollider(runtimePrefab, localBounds.center, localBounds.size);
                        Logger.LogWarning("Could not calculate per-part hitboxes for " + prefabName + "; using complete renderer bounds.");
                    }

                }
                else if (string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase))
                {
                    // One uniform multiplier from GetHayBaleHitboxScale scales the box that
                    // ConfigureNamedMaterialBoundsCollider fits to the parts using
                    // "HayBaleMaterial".
                    float multiplier = GetHayBaleHitboxScale(prefabName);
                    Vector3 scale = new Vector3(multiplier, multiplier, multiplier);
                    ConfigureNamedMaterialBoundsCollider(runtimePrefab, collider, localBounds, "HayBaleMaterial", prefabName, scale, false);
                }
                else if (string.Equals(prefabName, "Mivorio_Tied_Sack_Small", StringComparison.OrdinalIgnoreCase))
                {
                    // Both sack sizes fit their box to the parts using the "Tela" material, at
                    // unit scale.
                    ConfigureNamedMaterialBoundsCollider(runtimePrefab, collider, localBounds, "Tela", prefabName, Vector3.one, false);
                }
                else if (string.Equals(prefabName, "Mivorio_Tied_Sack_Big", StringComparison.OrdinalIgnoreCase))
                {
                    ConfigureNamedMaterialBoundsCollider(runtimePrefab, collider, localBounds, "Tela", prefabName, Vector3.one, false);
                }
                else if (string.Equals(prefabName, "Mivorio_Medieval_Wheel", StringComparison.OrdinalIgnoreCase))
                {
                    // The visual's rotation and position are cleared briefly so the wheel is
                    // measured in its authored orientation, then restored before any collider is
                    // placed.
                    UnityEngine.Object.DestroyImmediate(collider);
                    Quaternion visualRotation = visual.transform.localRotation;
                    Vector3 visualPosition = visual.transform.localPosition;
                    visual.transform.localRotation = Quaternion.identity;
                    visual.transform.localPosition = Vector3.zero;
                    Bounds authoredWheelBounds = CalculateLocalRendererBounds(visual);
                    visual.transform.localRotation = visualRotation;
                    visual.transform.localPosition = visualPosition;
                    Vector3 wheelCenter = authoredWheelBounds.center;
                    // The wheel turns around local X: the radius is the larger Y/Z extent and the
                    // width is the X size, at least 0.05.
                    float wheelRadius = Mathf.Max(authoredWheelBounds.extents.y, authoredWheelBounds.extents.z);
                    float wheelWidth = Mathf.Max(authoredWheelBounds.size.x, 0.05f);
                    // 0.15707964 rad is 9 degrees, half of each 18-degree step, so 2r·tan(9°) is
                    // one side of a 20-sided polygon around the rim, lengthened by 30% for
                    // overlap. Example: r 0.5 gives about 0.206.
                    float rimSegmentHeight = 2f * wheelRadius * Mathf.Tan(0.15707964f) * 1.3f;
                    // The segments sit 0.035 inside the radius, half their 0.07 thickness, so
                    // their outer faces lie on the rim.
                    float rimSegmentRadius = wheelRadius - 0.035f;
                    for (int segmentIndex = 0; segmentIndex < 20; segmentIndex++)
                    {
                        Quaternion segmentRotation = Quaternion.AngleAxis(segmentIndex * 360f / 20f, Vector3.right);
                        Vector3 segmentOffset = segmentRotation * Vector3.up * rimSegmentRadius;
                        GameObject rimCollider = new GameObject("Mivorio_RuedaMedievalRim_" + segmentIndex.ToString());
                        rimCollider.layer = 10;
                        // The rim boxes are children of the visual, so they follow any transform
                        // the visual carries.
                        rimCollider.transform.SetParent(visual.transform, false);
                        rimCollider.transform.localPosition = wheelCenter + segmentOffset;
                        rimCollider.transform.localRotation = segmentRotation;
                        rimCollider.transform.localScale = Vector3.one;
                        BoxCollider rimBox = rimCollider.AddComponent<BoxCollider>();
                        rimBox.center = Vector3.zero;
                        rimBox.size = new Vector3(wheelWidth, 0.07f, rimSegmentHeight);
                        rimBox.isTrigger = false;
                        // Setting a tag that is not defined throws UnityException; the catch lets
                        // the segment stay untagged instead of aborting the registration.
                        try { rimCollider.tag = "leaky"; } catch (UnityEngine.UnityException) { }
                    }

                    // A trigger box over the whole wheel, padded by 0.03, gives a solid-free
                    // target for selection across the hollow centre.
                    GameObject wheelSelectionCollider = new GameObject("Mivorio_RuedaMedievalSelection") { layer = 10 };
                    wheelSelectionCollider.transform.SetParent(visual.transform, false);
                    wheelSelectionCollider.transform.localPosition = wheelCenter;
                    wheelSelectionCollider.transform.localRotation = Quaternion.identity;
                    wheelSelectionCollider.transform.localScale = Vector3.one;
                    BoxCollider wheelSelectionBox = wheelSelectionCollider.AddComponent<BoxCollider>();
                    wheelSelectionBox.center = Vector3.zero;
                    wheelSelectionBox.size = authoredWheelBounds.size + Vector3.one * 0.03f;
                    wheelSelectionBox.isTrigger = true;
                }
                else if (PotPrefabNames.Contains(prefabName))
                {
                    // Hitbox is confined to the authored Mivorio_PotBodyBounds marker (the body only,
                    // never the plant). Fallback to full bounds only if the marker is missing.
                    GameObject bodyMarker = FindChildByName(visual, "Mivorio_PotBodyBounds");
                    if (bodyMarker != null)
                    {
                        // The marker's world position is turned into runtimePrefab's local space,
                        // and its world scale is used directly as the box size.
                        collider.center = runtimePrefab.transform.InverseTransformPoint(bodyMarker.transform.position);
                        collider.size = bodyMarker.transform.lossyScale;
                    }
                    else
                    {
                        Logger.LogWarning(prefabName + ": Mivorio_PotBodyBounds marker not found, using full bounds for the collider.");
                        collider.center = localBounds.center;
                        collider.size = localBounds.size;
                    }
                }
                else
                {
                    // The default case takes the full renderer bounds, raised by
                    // GetSelectedRuntimeVisualDrop when that value is positive.
                    collider.center = localBounds.center;
                    collider.size = localBounds.size;

                    float visualDrop = GetSelectedRuntimeVisualDrop(prefabName);
                    if (visualDrop > 0f)
                    {
                        collider.center += Vector3.up * visualDrop;
                    }
                }

                // Unity reports a destroyed component as null, so the branches that destroyed the
                // box skip this step.
                if (collider != null)
                {
                    collider.isTrigger = false;
                }
            }

            // These two additions run after the chain and so add to whatever it built: extra grid
            // boxes with a 0.25 cell value for the float, or a padded wall trigger.
            if (string.Equals(prefabName, "Mivorio_HangingRope_Float", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Renderer floatRenderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    if (floatRenderer != null && floatRenderer.enabled)
                    {
                        AddGridClusteredTightBoxColliders(runtimePrefab, floatRenderer, 0.25f, false);
                    }
                }
            }
            else if (UsesFullWallSelectionCollider(prefabName))
            {
                Bounds wallSelectionBounds = CalculateLocalRendererBounds(visual);
                BoxCollider wallSelectionCollider = runtimePrefab.AddComponent<BoxCollider>();
                wallSelectionCollider.center = wallSelectionBounds.center;
                // The wall trigger is padded by 0.06 in total, 0.03 on each side, beyond the
                // renderer bounds.
                wallSelectionCollider.size = wallSelectionBounds.size + Vector3.one * 0.06f;
                wallSelectionCollider.isTrigger = true;
            }

            ApplyPostColliderRuntimeVisualAdjustments(prefabName, visual);

            // Piece comes from the cloned template; every template path requires Piece except the
            // first name match in _loadedPrefabs.
            Piece piece = runtimePrefab.GetComponent<Piece>();
            piece.m_name = displayName; piece.m_description = description; piece.m_category = category;
            if (icon != null) { piece.m_icon = icon; }

            // Wall-mounted names get their placement rules relaxed after the template's own
            // settings are copied.
            if (IsWallMountedDecoration(prefabName))
            {
                ConfigureWallMountedDecoration(piece);
            }

            if (VentanasPrefabNameSet.Contains(prefabName))
            {
                piece.m_noInWater = false;
                piece.m_waterPiece = false;
                piece.m_noClipping = false;
            }

            // Only the three brazier-style names, whose fire renderers stayed enabled above, are
            // turned into working braziers.
            if (keepBrazierEffects)
            {
                ConfigureFunctionalBrazier(runtimePrefab);
            }

            // Adding to _loadedPrefabs makes the early ContainsPrefab check skip this name on
            // later calls and lets later pieces find it as a template.
            _loadedPrefabs.Add(runtimePrefab);
            _piecePrefabs.Add(runtimePrefab);
            EnsurePieceConfig(runtimePrefab);
            // Activation comes last, after every component, collider and setting is in place.
            runtimePrefab.SetActive(true);
            Logger.LogInfo("Loaded " + prefabName + " using " + templatePrefab.name + " as its gameplay template.");
        }

        /// <summary>
        /// Case-insensitive match against eleven fixed names: three skeleton prisoners and eight
        /// paintings.
        /// </summary>
        private static bool IsWallMountedDecoration(string prefabName)
        {
            return string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_3", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Meadows", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_BlackForest", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Swamp", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Mountain", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Plains", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Mistland", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Ashland", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Painting_Ocean", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears nearly every placement restriction on the piece so it can be placed on walls and
        /// beside other pieces, in dungeons and in any biome, with no crafting station.
        /// </summary>
        private static void ConfigureWallMountedDecoration(Piece piece)
        {
            piece.m_enabled = true;
            piece.m_dlc = "";
            piece.m_craftingStation = null;
            piece.m_canBeRemoved = true;

            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_vegetationGroundOnly = false;
            piece.m_notOnWood = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_notOnFloor = false;
            piece.m_inCeilingOnly = false;
            piece.m_noClipping = false;
            piece.m_clipEverything = false;
            piece.m_clipGround = false;
            piece.m_allowedInDungeons = true;
            piece.m_onlyInTeleportArea = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_spaceRequirement = 0f;
            piece.m_blockRadius = 0f;

            // Let the player choose any valid wall angle and overlap beside other
            // building pieces when the wall experience benefits from it.
            piece.m_canRotate = true;
            piece.m_allowRotatedOverlap = true;
            piece.m_allowAltGroundPlacement = true;
            piece.m_targetNonPlayerBuilt = true;
            piece.m_mustConnectTo = null;
            piece.m_mustBeAboveConnected = false;

            // No other Piece is a placement blocker.
            if (piece.m_blockingPieces == null)
            {
                piece.m_blockingPieces = new List<Piece>();
            }
            else
            {
                piece.m_blockingPieces.Clear();
            }
            
        }


        /// <summary>
        /// Decides which template renderers stay visible for the brazier-style pieces.
        /// </summary>
        private static bool IsBrazierEffectRenderer(Renderer renderer)
        {
            // A null renderer yields an empty name and is not a ParticleSystemRenderer, so it
            // returns false.
            string name = renderer == null ? string.Empty : renderer.gameObject.name;
            // Every particle renderer counts as an effect, whatever its name.
            if (renderer is ParticleSystemRenderer)
            {
                return true;
            }

            // Other renderers match by a case-insensitive substring of their GameObject name.
            // Example: "TorchFlame_01" matches "flame", while "IronBase" matches none of the five.
            return name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
