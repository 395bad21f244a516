/*
 * Sets up the behaviour of custom furniture prefabs once they are loaded.
 * ConfigureFurnitureFunctionality calls per-prefab helpers by name in a fixed order. Those helpers
 * loosen or restore build placement rules, add or copy snap points, copy structural support and
 * destroy effects from template prefabs, and adjust materials and scale. The helpers shown here
 * return quietly when a prefab or a needed component is missing, so an absent prefab only skips
 * its own step. Some steps are guarded so that repeating the pass does not stack changes, such as
 * the alcohol scale set and the duplicate check in AppendDestroySound. CloneHildirVisualGeometry
 * and AddHildirChair build a standalone copy of a prefab's visible mesh, with its own mesh,
 * material and texture copies, and can turn it into a seat.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
public partial class DalbeVelPlugin : BaseUnityPlugin
{
    private static GameObject CloneHildirVisualGeometry(GameObject source, string visualName)
    {
        // A null source returns null. Every later failure (no mesh found, no MeshRenderer) also
        // returns null rather than a partial object, so callers need only one null check.
        if (source == null)
        {
            return null;
        }

        // Chooses the mesh to copy. The first filter with a mesh is the fallback, but a filter on
        // an object named "default" or "high" (any case) wins and ends the search. Example:
        // children "lod1" then "high" gives "high"; children "lod1" and "lod2" give "lod1". The
        // true argument includes inactive children.
        MeshFilter sourceFilter = null;
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
        {
            // A filter with no mesh is skipped before the name check, so an empty "default" object
            // is never chosen.
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }

            if (sourceFilter == null)
            {
                sourceFilter = filter;
            }

            if (string.Equals(filter.gameObject.name, "default", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(filter.gameObject.name, "high", System.StringComparison.OrdinalIgnoreCase))
            {
                sourceFilter = filter;
                break;
            }
        }

        if (sourceFilter == null)
        {
            return null;
        }

        // The renderer must sit on the same object as the chosen filter, because its settings and
        // materials are what get copied.
        MeshRenderer sourceRenderer = sourceFilter.GetComponent<MeshRenderer>();
        if (sourceRenderer == null)
        {
            return null;
        }

        // Builds a fresh two-level hierarchy: an unparented root named visualName with one child
        // "default" holding the copy. The child takes the filter's own local position, rotation
        // and scale.
        GameObject visual = new GameObject(visualName);
        // The child takes the layer of the source root, not the layer of the filter's object.
        GameObject meshObject = new GameObject("default") { layer = source.layer };
        meshObject.transform.SetParent(visual.transform, false);
        meshObject.transform.localPosition = sourceFilter.transform.localPosition;
        meshObject.transform.localRotation = sourceFilter.transform.localRotation;
        meshObject.transform.localScale = sourceFilter.transform.localScale;

        // Instantiate on a Mesh gives an independent copy, so edits to it never reach the source
        // prefab's mesh. HideAndDontSave keeps it out of the hierarchy and scene saves, and keeps
        // it from being unloaded as an unused asset.
        Mesh meshCopy = Object.Instantiate(sourceFilter.sharedMesh);
        meshCopy.name = sourceFilter.sharedMesh.name + "_MivorioCopy";
        meshCopy.hideFlags = HideFlags.HideAndDontSave;
        meshObject.AddComponent<MeshFilter>().sharedMesh = meshCopy;

        MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        renderer.receiveShadows = sourceRenderer.receiveShadows;
        renderer.lightProbeUsage = sourceRenderer.lightProbeUsage;
        renderer.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;

        // The copied array keeps the source's slot count and order, so each material still lines
        // up with its submesh. A null source slot stays null in the copy.
        Material[] sourceMaterials = sourceRenderer.sharedMaterials;
        Material[] materials = new Material[sourceMaterials.Length];
        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            Material sourceMaterial = sourceMaterials[i];
            if (sourceMaterial == null)
            {
                continue;
            }

            // Each material is duplicated and then given its own copies of the main, normal and
            // metallic textures. After this, the visual shares none of these with the source.
            Material materialCopy = new Material(sourceMaterial);
            materialCopy.name = sourceMaterial.name + "_MivorioHildirCopy";
            materialCopy.hideFlags = HideFlags.HideAndDontSave;
            CloneMaterialTexture(materialCopy, sourceMaterial, "_MainTex");
            CloneMaterialTexture(materialCopy, sourceMaterial, "_BumpMap");
            CloneMaterialTexture(materialCopy, sourceMaterial, "_MetallicGlossMap");
            materials[i] = materialCopy;
        }

        renderer.sharedMaterials = materials;
        // Forced on so the clone shows even when the source renderer or object was disabled.
        renderer.enabled = true;
        visual.SetActive(true);
        return visual;
    }

    private static void CloneMaterialTexture(Material target, Material source, string propertyName)
    {
        // Returns without change when either material is missing or the shader lacks the property.
        // The target then keeps the texture reference that new Material copied from the source.
        if (target == null || source == null || !source.HasProperty(propertyName))
        {
            return;
        }

        Texture sourceTexture = source.GetTexture(propertyName);
        if (sourceTexture == null)
        {
            return;
        }

        // A separate texture instance, so edits made through this material leave the source
        // texture alone.
        Texture textureCopy = Object.Instantiate(sourceTexture);
        textureCopy.name = sourceTexture.name + "_MivorioHildirCopy";
        textureCopy.hideFlags = HideFlags.HideAndDontSave;
        target.SetTexture(propertyName, textureCopy);
    }

    private static void AddHildirChair(GameObject visual, string displayName, bool mirrored)
    {
        // Adds the seat attach point under the visual. With mirrored false it sits at local
        // (-0.363, 0.5, -0.162) with yaw +90; with mirrored true it sits at (-0.363, 0.5, 0.162)
        // with yaw -90.
        GameObject attachPoint = new GameObject("attachpoint");
        attachPoint.layer = visual.layer;
        attachPoint.transform.SetParent(visual.transform, false);
        attachPoint.transform.localPosition = new Vector3(-0.363f, 0.5f, mirrored ? 0.162f : -0.162f);
        attachPoint.transform.localRotation = Quaternion.Euler(0f, mirrored ? -90f : 90f, 0f);

        // The Chair goes on the visual's parent when there is one, otherwise on the visual itself.
        // Parent the visual first if the seat should belong to the parent; the attach point stays
        // under the visual either way.
        GameObject chairOwner = visual.transform.parent != null ? visual.transform.parent.gameObject : visual;
        Chair chair = chairOwner.AddComponent<Chair>();
        chair.m_name = displayName;
        chair.m_useDistance = 2f;
        chair.m_attachPoint = attachPoint.transform;
        chair.m_detachOffset = new Vector3(0f, 0.5f, 0f);
        chair.m_attachAnimation = "attach_divan";
        chair.m_inShip = false;
    }

    /// <summary>
    /// Runs every per-prefab adjustment in one pass. Steps that touch the same prefab depend on
    /// their order: material replacement comes before polishing, and snap point copying comes
    /// before window normalization.
    /// </summary>
    private void ConfigureFurnitureFunctionality()
    {
        // These seven have their placement restrictions cleared but clipping checks turned back
        // on, before the snap point calls below.
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Iron_Bell"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Wooden_Cage_Small"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Wooden_Cage_Medium"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Wooden_Cage_Big"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Net_Fence_1"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Net_Fence_2"));
        ConfigureCenteredDirectPlacement(FindLoadedPrefab("Mivorio_Stone_Fence"));
        ConfigureNewPieceSnapPoints("Mivorio_Iron_Bell", false, true);
        ConfigureNewPieceSnapPoints("Mivorio_Wooden_Cage_Small", false, false);
        ConfigureNewPieceSnapPoints("Mivorio_Wooden_Cage_Medium", false, false);
        ConfigureNewPieceSnapPoints("Mivorio_Wooden_Cage_Big", false, false);
        // The polish calls below name the same "MivorioCoffinMetalReal" material as this call, so
        // they must run after it and the names must stay in sync.
        ApplyVanillaNamedMaterial(FindLoadedPrefab("Mivorio_Coffin_1"), "CastleKit_brazier", "Brazier_Mat", "Metal", "MivorioCoffinMetalReal", true);
        ApplyVanillaNamedMaterial(FindLoadedPrefab("Mivorio_Coffin_2"), "CastleKit_brazier", "Brazier_Mat", "Metal", "MivorioCoffinMetalReal", true);
        PolishNamedMetalOnce(FindLoadedPrefab("Mivorio_Coffin_1"), "MivorioCoffinMetalReal", 0.85f, 0.85f, "MivorioCoffinMetalPolish");
        PolishNamedMetalOnce(FindLoadedPrefab("Mivorio_Coffin_2"), "MivorioCoffinMetalReal", 0.85f, 0.85f, "MivorioCoffinMetalPolish");
        ApplyVanillaNamedMaterial(FindLoadedPrefab("Mivorio_Cage_1"), "CastleKit_brazier", "Brazier_Mat", "Metal", "MivorioCageMetalReal", true);
        ApplyVanillaNamedMaterial(FindLoadedPrefab("Mivorio_Cage_2"), "CastleKit_brazier", "Brazier_Mat", "Metal", "MivorioCageMetalReal", true);
        PolishNamedMetalOnce(FindLoadedPrefab("Mivorio_Cage_1"), "MivorioCageMetalReal", 0.85f, 0.85f, "MivorioCageMetalPolish");
        PolishNamedMetalOnce(FindLoadedPrefab("Mivorio_Cage_2"), "MivorioCageMetalReal", 0.85f, 0.85f, "MivorioCageMetalPolish");
        // The fishing tramp gets three passes on the same prefab, in this order: surface material,
        // tree material fix, then double-sided materials.
        ApplyVanillaSurfaceMaterialSkippingNamed(FindLoadedPrefab("Mivorio_Fishing_Tramp"), "wood_pole", "Red", "MivorioFishingTrampWood_");
        FixCustomTreeMaterials(FindLoadedPrefab("Mivorio_Fishing_Tramp"));
        MakeMaterialsDoubleSided(FindLoadedPrefab("Mivorio_Fishing_Tramp"));
        ConfigureNewPieceSnapPoints("Mivorio_Net_Fence_1", true, false);
        ConfigureNewPieceSnapPoints("Mivorio_Net_Fence_2", true, false);
        ConfigureStoneFenceSnapPoints("Mivorio_Stone_Fence");
        AppendDestroySound("Mivorio_Stone_Fence", "sfx_wood_destroyed");
        CopySnapPointsFromTemplateBoundsRelative("Mivorio_Stone_Floor", "stone_floor");
        CopySnapPointsFromTemplateBoundsRelative("Mivorio_Stone_Wall", "stone_floor");
        CopySnapPointsFromTemplateBoundsRelative("Mivorio_Stone_Arch_1", "stone_floor");
        // Structural supports so these compounds can be built like vanilla pieces.
        ConfigureStructuralSupportFromTemplate("Mivorio_Stone_Floor", "stone_floor", false);
        ConfigureStructuralSupportFromTemplate("Mivorio_Stone_Wall", "stone_wall_4x2", false);
        CenterPivotHorizontally(OccultPillarRoundAPrefabName);
        CenterPivotHorizontally(OccultPillarRoundBPrefabName);
        CenterPivotHorizontally(OccultPillarSquareAPrefabName);
        CenterPivotHorizontally(OccultPillarSquareBPrefabName);
        // The pillar pivots are centred on the lines above before their snap points are copied
        // from the stone pillar template.
        CopySnapPointsFromTemplateBoundsRelative(OccultPillarRoundAPrefabName, "stone_pillar");
        CopySnapPointsFromTemplateBoundsRelative(OccultPillarRoundBPrefabName, "stone_pillar");
        CopySnapPointsFromTemplateBoundsRelative(OccultPillarSquareAPrefabName, "stone_pillar");
        CopySnapPointsFromTemplateBoundsRelative(OccultPillarSquareBPrefabName, "stone_pillar");
        AddGeometryAlignedRopeSnapPoints("Mivorio_Rope_1", 0f);
        AddGeometryAlignedRopeSnapPoints("Mivorio_Rope_2", 0f);
        AddGeometryAlignedRopeSnapPoints("Mivorio_Rope_3", 0f);
        // Rope_4 first tries snap points from the two marker objects in its model, with the names
        // spelled as written here. Only when that call returns false does it fall back to
        // geometry-aligned points.
        if (!AddModelMarkerSnapPoints("Mivorio_Rope_4", 0f, "_Empty_Left", "_Empty_Rigth"))
        {
            AddGeometryAlignedRopeSnapPoints("Mivorio_Rope_4", 0f);
        }
        // The pole gets structural and rope snap points, then copies support from the log template
        // with the crafting station included (true).
        AddWoodPoleStructuralAndRopeSnapPoints("Mivorio_WoodPole_WhitRope");
        ConfigureStructuralSupportFromTemplate("Mivorio_WoodPole_WhitRope", "wood_pole_log_4", true);
        CopySnapPointsFromTemplate("Mivorio_DragonHead", "wood_dragon1");
        AddTimberKneeSnapPoints("Mivorio_Timber_Knee");

        // Wall-hanging rope: Wall 1 keeps clipping checks, Walls 2/3 are
        // compact wall decorations.
        ConfigureHangingRopeWallPlacement(FindLoadedPrefab("Mivorio_HangingRope_Wall_1"));
        ConfigureCompactWallDecoration(FindLoadedPrefab("Mivorio_HangingRope_Wall_2"));
        ConfigureCompactWallDecoration(FindLoadedPrefab("Mivorio_HangingRope_Wall_3"));
        ConfigureCompactWallDecoration(FindLoadedPrefab("Mivorio_HangingRope_Float"));
        ConfigureCompactWallDecoration(FindLoadedPrefab("Mivorio_DragonHead"));
        // Ropes 1 to 4 keep no clipping check at all, unlike the wall ropes above, which turn
        // checks back on after clearing.
        RemoveBuildingPlacementRestrictions(FindLoadedPrefab("Mivorio_Rope_1"));
        RemoveBuildingPlacementRestrictions(FindLoadedPrefab("Mivorio_Rope_2"));
        RemoveBuildingPlacementRestrictions(FindLoadedPrefab("Mivorio_Rope_3"));
        RemoveBuildingPlacementRestrictions(FindLoadedPrefab("Mivorio_Rope_4"));
        ConfigureDirectGroundDecoration(FindLoadedPrefab("Mivorio_Tied_Sack_Small"));
        ConfigureDirectGroundDecoration(FindLoadedPrefab("Mivorio_Tied_Sack_Big"));

        // Rope pieces: end snap points at the longest axis ends.
        AddSnapPointsAtLongestAxisEnds("Mivorio_Rope_Horizontal", 0f);
        AddFishingNetAttachmentSnapPoint("Mivorio_Hanging_FishingNet");
        AddSnapPointAtTop("Mivorio_Hanging_Float");
        AddSnapPointsAtLongestAxisEnds("Mivorio_Rope_Vertical", 0f);
        // The vertical, horizontal and float pieces copy support and the crafting station from
        // "wood_pole2".
        ConfigureStructuralSupportFromTemplate("Mivorio_Rope_Vertical", "wood_pole2", true);
        ConfigureStructuralSupportFromTemplate("Mivorio_Rope_Horizontal", "wood_pole2", true);
        ConfigureStructuralSupportFromTemplate("Mivorio_Hanging_Float", "wood_pole2", true);
        RemoveSnapPoints("Mivorio_Tethered_Chain");
        RemoveSnapPoints("Mivorio_Tethered_Rope_1");
        RemoveSnapPoints("Mivorio_Tethered_Rope_2");
        // The snap inset in cm comes from Rope26SnapInsetByPrefab and is 0 when the name has no
        // entry. Marker snap points are tried first; fixed endpoints are used only if that fails.
        foreach (string ropePrefabName in new[] { "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1", "Mivorio_Rope_Short_26_v2" })
        {
            float insetCm;
            float snapInsetCm = Rope26SnapInsetByPrefab.TryGetValue(ropePrefabName, out insetCm) ? insetCm : 0f;
            if (!AddModelMarkerSnapPoints(ropePrefabName, snapInsetCm))
            {
                AddFixedRopeEndpointSnapPoints(ropePrefabName, snapInsetCm);
            }
        }
        // The two short ropes skip the marker attempt and always use fixed endpoints, with the
        // same inset lookup and the same default of 0.
        foreach (string ropePrefabName in new[] { "Mivorio_Rope_Short_v1", "Mivorio_Rope_Short_v2" })
        {
            float insetCm;
            float snapInsetCm = Rope26SnapInsetByPrefab.TryGetValue(ropePrefabName, out insetCm) ? insetCm : 0f;
            AddFixedRopeEndpointSnapPoints(ropePrefabName, snapInsetCm);
        }
        // The left sofa takes the right Hildir sofa as its template and the right sofa takes the
        // left one.
        ConfigureSingleSeatFromTemplate("Mivorio_Sofa_Victorian_Left", "Mivorio_HildirSofa_Right", 0f, 0f, -0.36f, false);
        ConfigureSingleSeatFromTemplate("Mivorio_Sofa_Victorian_Right", "Mivorio_HildirSofa_Left", 0f, 0f, -0.22f, false);
        ConfigureMultiSeatFromTemplate("Mivorio_Bench_Ornate", "piece_bench01", 3);
        ConfigureMultiSeatFromTemplate("Mivorio_Bench_Wood", "piece_bench01", 3);
        ConfigureMultiSeatFromTemplate("Mivorio_Bench_Garden", "piece_bench01", 3);
        ConfigureSingleSeatFromTemplate("Mivorio_Chair_Nouveau", "piece_chair02", 180f, 0.22f, 0.05f, false);
        ConfigureSingleSeatFromTemplate("Mivorio_Chair_Viking", "piece_chair02", 270f, 0.44f, 0f, true);
        ConfigureSingleSeatFromTemplate("Mivorio_Stone_Throne", "piece_throne02", 0f, 0f, 0f, false);
        ConfigureFinalHayBaleHitbox("Mivorio_HayBale_Detailed");
        ConfigureFinalHayBaleHitbox("Mivorio_HayBale_Simple");
        foreach (string prefabName in NaturalSupportPrefabNames)
        {
            ConfigureNaturalSupportSurface(prefabName);
        }

        ConfigureTableTopSurface("Mivorio_Table_Medieval");
        ConfigureTableTopSurface("Mivorio_Table_Feasting");
        ConfigureTableTopSurface("Mivorio_Table_Nouveau");
        ConfigureTableTopSurface("Mivorio_Table_Wooden");
        ConfigureTableTopSurface("Mivorio_Table_Hildir");
        ConfigureTableTopSurface("Mivorio_Table_Center");
        ConfigureTableTopSurface("Mivorio_Wardrobe_2");
        ConfigureTableTopSurface("Mivorio_Wardrobe_1");
        ConfigureTableTopSurface("Mivorio_Table_Round");
        ConfigureTableTopSurface("Mivorio_Wooden_Dresser");
        // These three pieces had their top surface configured above and now also copy container
        // setup, each from a different chest template.
        ConfigureContainerFromTemplate("Mivorio_Wooden_Dresser", "piece_chest_wood");
        ConfigureContainerFromTemplate("Mivorio_Wardrobe_1", "piece_chest");
        ConfigureContainerFromTemplate("Mivorio_Wardrobe_2", "piece_chest_blackmetal");
        // The owl statue copies its placement setup from the frying pan prefab.
        ConfigurePlacementLikePrefab("Mivorio_OwlStatue_Bronze", "Mivorio_FryingPan");
        MakeMaterialsDoubleSided(FindLoadedPrefab("Mivorio_Scroll_1"));
        MakeMaterialsDoubleSided(FindLoadedPrefab("Mivorio_Scroll_2"));
        MakeMaterialsDoubleSided(FindLoadedPrefab("Mivorio_Scroll_3"));
        MakeMaterialsDoubleSided(FindLoadedPrefab("Mivorio_Scroll_4"));

        // Alcohol bottles: see-through glass, scaled up once, and the
        // crystal window's smash effect.
        foreach (string prefabName in new[] { "Mivorio_Alcohol_BoxSet", "Mivorio_Alcohol", "Mivorio_Alcohol_Whiskey", "Mivorio_Alcohol_Bourbon", "Mivorio_Alcohol_CuresAll", "Mivorio_Alcohol_Cherry_Brandy" })
        {
            // prefab may be null here. The transparency call still receives it, and the
            // destroy-effect copy below runs by name either way.
            GameObject prefab = FindLoadedPrefab(prefabName);
            ApplyGlassBottleTransparency(prefab);
            if (prefab != null)
            {
                // Scaling is recorded by instance id in _scaledAlcoholPrefabs, so each prefab is
                // scaled once. Without this, a second pass would give 1.4 × 1.4 = 1.96 times the
                // original size.
                int instanceId = prefab.GetInstanceID();
                if (!_scaledAlcoholPrefabs.Contains(instanceId))
                {
                    prefab.transform.localScale *= 1.4f;
                    _scaledAlcoholPrefabs.Add(instanceId);
                }
            }
            CopyDestroyedEffectFromTemplateScaled(prefabName, "crystal_wall_1x1", 0.23f);
        }
        // AppendDestroySound builds on the box set's destroyed effect as it stands after the loop
        // above.
        AppendDestroySound("Mivorio_Alcohol_BoxSet", "sfx_wood_destroyed");
        CopyDestroyedEffectFromTemplateScaled("Mivorio_MedievalBottle", "crystal_wall_1x1", 0.23f);
        // Potted plant: bush destroy effect.
        ConfigurePotDestroyedEffect("ashland_pot3_red", "vfx_bush_destroyed");
        DisableAutoFragments(OccultPillarRoundAPrefabName);
        DisableAutoFragments(OccultPillarRoundBPrefabName);
        DisableAutoFragments(OccultPillarSquareAPrefabName);
        DisableAutoFragments(OccultPillarSquareBPrefabName);
        foreach (string windowPrefabName in VentanasPrefabNames)
        {
            // The 3x1, 2x1 and 4x1 windows (any case) copy snap points from "wood_wall_quarter";
            // every other window copies from "woodwall".
            string snapTemplatePrefabName = string.Equals(windowPrefabName, "Mivorio_Window_3x1", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(windowPrefabName, "Mivorio_Window_2x1", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(windowPrefabName, "Mivorio_Window_4x1", System.StringComparison.OrdinalIgnoreCase)
                ? "wood_wall_quarter"
                : "woodwall";
            CopySnapPointsFromTemplate(windowPrefabName, snapTemplatePrefabName);
            // Normalization shifts the points copied on the line above, so it must come after the
            // copy.
            NormalizeVentanasSnapPointBase(windowPrefabName);
        }
    }

    /// <summary>
    /// Moves the prefab's snap points so the lowest one sits at local y = 0. Only direct children
    /// tagged "snappoint" count; nested ones are neither measured nor moved.
    /// </summary>
    private void NormalizeVentanasSnapPointBase(string prefabName)
    {
        GameObject prefab = FindLoadedPrefab(prefabName);
        if (prefab == null)
        {
            return;
        }

        var snapPoints = new List<Transform>();
        float minY = float.MaxValue;
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (!child.CompareTag("snappoint"))
            {
                continue;
            }

            snapPoints.Add(child);
            if (child.localPosition.y < minY)
            {
                minY = child.localPosition.y;
            }
        }

        // Does nothing with no snap points, or when the lowest is already within 0.001 of zero.
        // minY stays float.MaxValue only when the list is empty, and the count check catches that
        // case.
        if (snapPoints.Count == 0 || Mathf.Abs(minY) < 0.001f)
        {
            return;
        }

        // Every point moves by the same amount, so their spacing is kept. Example: points at y -1
        // and 1 give minY -1, so they become 0 and 2 and the log reports a shift of 1.
        foreach (Transform snapPoint in snapPoints)
        {
            Vector3 localPosition = snapPoint.localPosition;
            localPosition.y -= minY;
            snapPoint.localPosition = localPosition;
        }

        if (_logChanges.Value)
        {
            Logger.LogInfo("Normalized " + snapPoints.Count + " snap point(s) on " + prefabName + " to sit on its base (shifted Y by " + (-minY) + ").");
        }
    }

    /// <summary>
    /// Sets the Piece's placement fields to the permissive values below. The Configure* callers
    /// that follow it switch m_noClipping and m_clipEverything back where they want collision
    /// checks. Returns without change when the prefab or its Piece is missing.
    /// </summary>
    private static void RemoveBuildingPlacementRestrictions(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null)
        {
            return;
        }

        piece.m_noClipping = true;
        piece.m_clipEverything = false;
        piece.m_clipGround = false;
        piece.m_spaceRequirement = 0f;
        piece.m_blockRadius = 0f;
        piece.m_allowRotatedOverlap = true;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_waterPiece = false;
        piece.m_noInWater = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_vegetationGroundOnly = false;
        piece.m_notOnWood = false;
        piece.m_notOnFloor = false;
        piece.m_notOnTiltingSurface = false;
        piece.m_inCeilingOnly = false;
        piece.m_allowedInDungeons = true;
        piece.m_onlyInTeleportArea = false;
        piece.m_onlyInBiome = Heightmap.Biome.None;
        piece.m_allowAltGroundPlacement = true;
        piece.m_targetNonPlayerBuilt = true;
        piece.m_mustConnectTo = null;
        piece.m_mustBeAboveConnected = false;
        // The list is emptied in place when it exists and created otherwise, so afterwards it is
        // never null and always empty.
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
    /// Case-insensitive match on the two smaller wall ropes and the hanging float.
    /// </summary>
    private static bool UsesCompactWallMountCollider(string prefabName)
    {
        return string.Equals(prefabName, "Mivorio_HangingRope_Wall_2", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "Mivorio_HangingRope_Wall_3", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "Mivorio_HangingRope_Float", System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPillarConnectingRopePrefab(string prefabName)
    {
        return string.Equals(prefabName, "Mivorio_Rope_1", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "Mivorio_Rope_2", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "Mivorio_Rope_3", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "Mivorio_Rope_4", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for eight names: Wall_1, the three compact-mount names and ropes 1 to 4.
    /// </summary>
    private static bool UsesFullWallSelectionCollider(string prefabName)
    {
        return string.Equals(prefabName, "Mivorio_HangingRope_Wall_1", System.StringComparison.OrdinalIgnoreCase)
            || UsesCompactWallMountCollider(prefabName)
            || IsPillarConnectingRopePrefab(prefabName);
    }

    /// <summary>
    /// Sizes a box collider to at most 0.3 on each axis, never below 0.01, and centres it on the
    /// pivot when the model bounds allow it.
    /// </summary>
    private static void ConfigureCompactWallMountCollider(BoxCollider collider, Bounds localBounds)
    {
        // Keep the clickable footprint small: at most 0.3 along each axis.
        float maxWidth = 0.3f;
        float maxHeight = 0.3f;
        float maxDepth = 0.3f;
        float sizeX = Mathf.Max(0.01f, Mathf.Min(maxWidth, localBounds.size.x));
        float sizeY = Mathf.Max(0.01f, Mathf.Min(maxHeight, localBounds.size.y));
        float sizeZ = Mathf.Max(0.01f, Mathf.Min(maxDepth, localBounds.size.z));

        // Center around the source pivot, clamped inside the model bounds.
        float centerX = Mathf.Clamp(0f, localBounds.min.x + sizeX * 0.5f, localBounds.max.x - sizeX * 0.5f);
        float centerY = Mathf.Clamp(0f, localBounds.min.y + sizeY * 0.5f, localBounds.max.y - sizeY * 0.5f);
        float centerZ = Mathf.Clamp(0f, localBounds.min.z + sizeZ * 0.5f, localBounds.max.z - sizeZ * 0.5f);

        collider.center = new Vector3(centerX, centerY, centerZ);
        collider.size = new Vector3(sizeX, sizeY, sizeZ);
    }

    /// <summary>
    /// Clearing runs first and handles a null prefab itself. Afterwards only m_noClipping is set
    /// back to false, so m_clipEverything stays false for Wall_1.
    /// </summary>
    private static void ConfigureHangingRopeWallPlacement(GameObject prefab)
    {
        RemoveBuildingPlacementRestrictions(prefab);
        if (prefab == null)
        {
            return;
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_noClipping = false;
        }
    }

    /// <summary>
    /// After clearing, both clipping fields are turned back on for the compact decorations.
    /// </summary>
    private static void ConfigureCompactWallDecoration(GameObject prefab)
    {
        RemoveBuildingPlacementRestrictions(prefab);
        if (prefab == null)
        {
            return;
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
        }
    }

    /// <summary>
    /// Leaves the Piece in the same end state as ConfigureCompactWallDecoration.
    /// </summary>
    private static void ConfigureDirectGroundDecoration(GameObject prefab)
    {
        RemoveBuildingPlacementRestrictions(prefab);
        if (prefab == null)
        {
            return;
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
        }
    }

    /// <summary>
    /// Besides the clipping checks, this also explicitly enables the piece and allows removal and
    /// rotation.
    /// </summary>
    private static void ConfigureCenteredDirectPlacement(GameObject prefab)
    {
        RemoveBuildingPlacementRestrictions(prefab);
        if (prefab == null)
        {
            return;
        }

        Piece piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_enabled = true;
            piece.m_canBeRemoved = true;
            piece.m_canRotate = true;
            piece.m_clipEverything = true;
            piece.m_noClipping = false;
        }
    }

    /// <summary>
    /// The target is looked up in the loaded prefabs first, then in ZNet; the source comes only
    /// from ZNet. If either is missing, a warning is logged and nothing changes.
    /// </summary>
    private void ConfigureStructuralSupportFromTemplate(string targetPrefabName, string sourcePrefabName, bool copyCraftingStation = true)
    {
        GameObject target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        GameObject source = FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            Logger.LogWarning("Could not configure structural support for " + targetPrefabName + " from " + sourcePrefabName + ".");
            return;
        }

        Piece targetPiece = target.GetComponent<Piece>();
        Piece sourcePiece = source.GetComponent<Piece>();
        // The crafting station is copied before the WearNTear check, so it still applies when
        // either side lacks WearNTear.
        if (copyCraftingStation && targetPiece != null && sourcePiece != null)
        {
            targetPiece.m_craftingStation = sourcePiece.m_craftingStation;
        }

        WearNTear targetWear = target.GetComponent<WearNTear>();
        WearNTear sourceWear = source.GetComponent<WearNTear>();
        if (targetWear == null || sourceWear == null)
        {
            Logger.LogWarning("Structural support template is missing WearNTear for " + targetPrefabName + ".");
            return;
        }

        // Copy support, material, health and resistances from the template.
        // The stone floor and wall take their centre of mass from their own collider.
        targetWear.m_materialType = sourceWear.m_materialType;
        targetWear.m_supports = sourceWear.m_supports;
        targetWear.m_noSupportWear = sourceWear.m_noSupportWear;
        targetWear.m_noRoofWear = sourceWear.m_noRoofWear;
        targetWear.m_burnable = sourceWear.m_burnable;
        
        // The template offset is copied first. For the stone floor and wall it is then overwritten
        // with the centre of the first BoxCollider on the prefab or its children. If there is no
        // such collider, the template value stays.
        targetWear.m_comOffset = sourceWear.m_comOffset;
        if (string.Equals(targetPrefabName, "Mivorio_Stone_Floor", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetPrefabName, "Mivorio_Stone_Wall", System.StringComparison.OrdinalIgnoreCase))
        {
            BoxCollider targetCollider = target.GetComponentInChildren<BoxCollider>();
            if (targetCollider != null)
            {
                targetWear.m_comOffset = targetCollider.center;
            }
        }

        targetWear.m_forceCorrectCOMCalculation = sourceWear.m_forceCorrectCOMCalculation;
        targetWear.m_staticPosition = sourceWear.m_staticPosition;
        targetWear.m_health = sourceWear.m_health;
        targetWear.m_damages = sourceWear.m_damages;
        targetWear.m_minToolTier = sourceWear.m_minToolTier;
        // Success is logged only when _logChanges is on; warnings above are always logged.
        if (_logChanges.Value)
        {
            Logger.LogInfo("Copied structural support, health and resistances from " + sourcePrefabName + " to " + targetPrefabName + ".");
        }
    }

    /// <summary>
    /// Adds one extra prefab to the destroyed effect, kept after any existing entries.
    /// </summary>
    private void AppendDestroySound(string prefabName, string additionalSfxName)
    {
        GameObject target = FindLoadedPrefab(prefabName);
        if (target == null)
        {
            return;
        }

        WearNTear targetWear = target.GetComponent<WearNTear>();
        if (targetWear == null)
        {
            return;
        }

        GameObject additionalSfx = FindAnyPrefab(additionalSfxName);
        if (additionalSfx == null)
        {
            return;
        }

        // Rebuilds the list from the current entries and drops null entries and entries with no
        // prefab. If the sound is already present by name (any case), the method returns with
        // nothing changed, so repeated calls add it only once.
        var effects = new List<global::EffectList.EffectData>();
        if (targetWear.m_destroyedEffect?.m_effectPrefabs != null)
        {
            foreach (global::EffectList.EffectData effect in targetWear.m_destroyedEffect.m_effectPrefabs)
            {
                if (effect == null || effect.m_prefab == null)
                {
                    continue;
                }

                if (string.Equals(effect.m_prefab.name, additionalSfxName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                effects.Add(effect);
            }
        }

        effects.Add(new global::EffectList.EffectData
        {
            m_prefab = additionalSfx,
            m_enabled = true,
            m_variant = -1
        });
        // A new EffectList holding only the rebuilt array replaces the old object. The old list is
        // not modified, so another prefab sharing it keeps its own entries.
        targetWear.m_destroyedEffect = new global::EffectList
        {
            m_effectPrefabs = effects.ToArray()
        };
    }

    /// <summary>
    /// Logs a warning and changes nothing when either prefab or either WearNTear is missing.
    /// </summary>
    private void CopyDestroyedEffectFromTemplate(string targetPrefabName, string sourcePrefabName)
    {
        GameObject target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        GameObject source = FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            Logger.LogWarning("Could not copy destroy effect for " + targetPrefabName + " from " + sourcePrefabName + ".");
            return;
        }

        WearNTear targetWear = target.GetComponent<WearNTear>();
        WearNTear sourceWear = source.GetComponent<WearNTear>();
        if (targetWear == null || sourceWear == null)
        {
            Logger.LogWarning("Destroy effect template is missing WearNTear for " + targetPrefabName + ".");
            return;
        }

        // Assigns the template's EffectList object itself, so both prefabs share it. Later
        // in-place edits would show on both; AppendDestroySound replaces the list rather than
        // editing it, so it does not.
        targetWear.m_destroyedEffect = sourceWear.m_destroyedEffect;
    }
}
}
