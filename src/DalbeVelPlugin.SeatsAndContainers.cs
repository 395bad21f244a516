/*
 * Sets up prefabs at runtime by borrowing behaviour from other prefabs. Seats are built by taking
 * a source prefab's Chair attach points, expressing them as fractions of the source's renderer
 * bounds and mapping those fractions into the target's bounds. Container and placement settings
 * are copied field by field, and table tops get a thin box collider along their upper face. Each
 * configure method looks a prefab up first in the plugin's loaded list and then through
 * FindZNetPrefab, and only logs when either prefab is missing. The crate path clones a source
 * while it is inactive, parks the clone under a hidden container, rewires its components and
 * registers it with the running ZNetScene.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DalbeVel;

public partial class DalbeVelPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Gives the target one Chair on its root, placed where the source's most central seat sits
    /// relative to the source's renderer bounds. The optional yaw turns the seat, and the forward
    /// and right offsets move it along the seat's own turned axes. centerTargetLocalZ forces the
    /// seat to the middle of the target's depth.
    /// </summary>
    private void ConfigureSingleSeatFromTemplate(
        string targetPrefabName,
        string sourcePrefabName,
        float yawOffsetDegrees = 0f,
        float forwardOffset = 0f,
        float rightOffset = 0f,
        bool centerTargetLocalZ = false)
    {
        var target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        var source = FindLoadedPrefab(sourcePrefabName) ?? FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            if (_logChanges.Value)
            {
                Logger.LogWarning($"Could not configure seat interaction: target={targetPrefabName}, source={sourcePrefabName}.");
            }
            return;
        }

        // The true argument includes inactive children, so a source whose Chair sits on a disabled
        // child still counts.
        var sourceChairs = source.GetComponentsInChildren<Chair>(true);
        if (sourceChairs.Length == 0)
        {
            Logger.LogWarning($"Seat source {sourcePrefabName} does not contain a Chair component.");
            return;
        }

        // The method counts as already done only when both the marker child and a root Chair
        // exist. If either is missing, every Chair and the old marker are removed and the seat is
        // rebuilt from scratch.
        var existingSeat = target.transform.Find("Mivorio_SeatInteraction");
        if (existingSeat != null && target.GetComponent<Chair>() != null)
        {
            return;
        }

        foreach (var existingChair in target.GetComponentsInChildren<Chair>(true))
        {
            DestroyImmediate(existingChair);
        }

        if (existingSeat != null)
        {
            DestroyImmediate(existingSeat.gameObject);
        }

        // The attach point is carried over proportionally, not by absolute offset. A point 75%
        // across the source's width lands 75% across the target's width, whatever the two sizes
        // are.
        var sourceBounds = CalculateLocalRendererBounds(source);
        var targetBounds = CalculateLocalRendererBounds(target);
        var representative = FindMostCentralChair(source, sourceChairs, sourceBounds);
        if (representative == null || representative.m_attachPoint == null)
        {
            Logger.LogWarning($"Seat source {sourcePrefabName} has no usable attach point.");
            return;
        }

        // InverseTransformPoint moves the attach point into source-local space so it can be
        // compared with the local bounds.
        var sourceLocalAttach = source.transform.InverseTransformPoint(representative.m_attachPoint.position);
        var sourceNormalized = NormalizePointInBounds(sourceLocalAttach, sourceBounds);
        if (centerTargetLocalZ)
        {
            // 0.5 is the midpoint of the normalized range, so the seat sits at the centre of the
            // target's z extent instead of at the source seat's depth.
            sourceNormalized.z = 0.5f;
        }
        var targetLocalPosition = PointFromNormalizedBounds(sourceNormalized, targetBounds);
        // Removing the source root's rotation turns the attach point's world rotation into a
        // source-relative rotation. The yaw offset is applied last, so it spins the seat about its
        // own up axis.
        var targetLocalRotation = Quaternion.Inverse(source.transform.rotation) *
                                  representative.m_attachPoint.rotation *
                                  Quaternion.Euler(0f, yawOffsetDegrees, 0f);
        // The 0.0001 threshold skips offsets that are effectively zero. The offset direction uses
        // the final rotation, so the yaw offset also turns the forward axis.
        if (Mathf.Abs(forwardOffset) > 0.0001f)
        {
            targetLocalPosition += targetLocalRotation * Vector3.forward * forwardOffset;
        }

        if (Mathf.Abs(rightOffset) > 0.0001f)
        {
            targetLocalPosition += targetLocalRotation * Vector3.right * rightOffset;
        }

        // The marker name is the one the early-exit check above looks for.
        var attachPoint = new GameObject("Mivorio_SeatInteraction");
        attachPoint.layer = target.layer;
        attachPoint.transform.SetParent(target.transform, false);
        attachPoint.transform.localPosition = targetLocalPosition;
        attachPoint.transform.localRotation = targetLocalRotation;

        var chair = target.AddComponent<Chair>();
        var targetPiece = target.GetComponent<Piece>();
        // The target Piece's display name is preferred so the prompt shows the target's own name;
        // the source chair's name is used only when the target has no Piece.
        chair.m_name = targetPiece != null ? targetPiece.m_name : representative.m_name;
        chair.m_useDistance = representative.m_useDistance;
        chair.m_attachPoint = attachPoint.transform;
        chair.m_detachOffset = representative.m_detachOffset;
        chair.m_attachAnimation = representative.m_attachAnimation;
        chair.m_inShip = representative.m_inShip;

        if (_logChanges.Value)
        {
            Logger.LogInfo($"Configured {targetPrefabName} seat interaction from {sourcePrefabName}.");
        }
    }

    /// <summary>
    /// Builds up to seatCount separate seats on the target. Each seat is a child object with its
    /// own collider, attach point and Chair, copied proportionally from seats chosen evenly across
    /// the source's chairs. A completion marker child makes later calls return without changes.
    /// </summary>
    private void ConfigureMultiSeatFromTemplate(string targetPrefabName, string sourcePrefabName, int seatCount)
    {
        var target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        var source = FindLoadedPrefab(sourcePrefabName) ?? FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            if (_logChanges.Value)
            {
                Logger.LogWarning($"Could not configure multiple seats: target={targetPrefabName}, source={sourcePrefabName}.");
            }
            return;
        }

        // Chairs without an attach point are dropped. The rest are ordered left to right by
        // source-local x, so the index-based picking below walks across the source from one side
        // to the other.
        var sourceChairs = source
            .GetComponentsInChildren<Chair>(true)
            .Where(chair => chair != null && chair.m_attachPoint != null)
            .OrderBy(chair => source.transform.InverseTransformPoint(chair.m_attachPoint.position).x)
            .ToArray();
        if (sourceChairs.Length == 0)
        {
            Logger.LogWarning($"Multi-seat source {sourcePrefabName} has no usable Chair components.");
            return;
        }

        // This marker is added only after every seat is built, so a target with it is left
        // untouched.
        if (target.transform.Find("Mivorio_MultiSeatInteraction_Complete") != null)
        {
            return;
        }

        foreach (var chair in target.GetComponentsInChildren<Chair>(true))
        {
            DestroyImmediate(chair);
        }

        // The loop runs backwards because DestroyImmediate removes the child at once and would
        // shift the indices of the children still to be visited.
        for (var index = target.transform.childCount - 1; index >= 0; index--)
        {
            var child = target.transform.GetChild(index);
            if (child.name.StartsWith("Mivorio_SeatInteraction", StringComparison.Ordinal) ||
                child.name.StartsWith("Mivorio_MultiSeatInteraction_", StringComparison.Ordinal))
            {
                DestroyImmediate(child.gameObject);
            }
        }

        var sourceBounds = CalculateLocalRendererBounds(source);
        var targetBounds = CalculateLocalRendererBounds(target);
        // A request for more seats than the source has is capped at the source's chair count, and
        // zero or negative requests become one seat.
        var effectiveSeatCount = UnityEngine.Mathf.Clamp(seatCount, 1, sourceChairs.Length);
        for (var seatIndex = 0; seatIndex < effectiveSeatCount; seatIndex++)
        {
            // Spreads the picks evenly across the sorted chairs. With 5 chairs and 3 seats the
            // divisor is 2, giving indices 0, 1*4/2=2 and 2*4/2=4. With one seat Max(1, 0) keeps
            // the divisor at 1, so index 0 is chosen.
            var sourceChairIndex = UnityEngine.Mathf.RoundToInt(seatIndex * (sourceChairs.Length - 1f) / UnityEngine.Mathf.Max(1, effectiveSeatCount - 1));
            var sourceChair = sourceChairs[sourceChairIndex];
            var normalizedAttach = NormalizePointInBounds(source.transform.InverseTransformPoint(sourceChair.m_attachPoint.position), sourceBounds);
            // The Chair's own transform and its attach point are mapped separately. The
            // interaction object sits where the source chair object sits, and the attach point
            // lands where the source's attach point would be.
            var normalizedSitter = NormalizePointInBounds(source.transform.InverseTransformPoint(sourceChair.transform.position), sourceBounds);
            var localAttach = PointFromNormalizedBounds(normalizedAttach, targetBounds);
            var localSitter = PointFromNormalizedBounds(normalizedSitter, targetBounds);

            var interactionObject = new GameObject($"Mivorio_MultiSeatInteraction_{seatIndex + 1}");
            interactionObject.layer = sourceChair.gameObject.layer;
            interactionObject.transform.SetParent(target.transform, false);
            interactionObject.transform.localPosition = localSitter;
            interactionObject.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * sourceChair.m_attachPoint.rotation;

            var interactionCollider = interactionObject.AddComponent<BoxCollider>();
            // The collider's height is 40% of the target's height, kept within 0.18 to 0.55. For
            // example, a target 1 unit tall gives 0.4.
            var seatHeight = UnityEngine.Mathf.Clamp(targetBounds.size.y * 0.4f, 0.18f, 0.55f);
            interactionCollider.center = Vector3.zero;
            // The width is the target's width shared among the seats, at 80% and kept within 0.45
            // to 0.8. A 2-unit target with 3 seats gives 2/3*0.8 ≈ 0.53.
            interactionCollider.size = new Vector3(
                UnityEngine.Mathf.Clamp(targetBounds.size.x / UnityEngine.Mathf.Max(1, effectiveSeatCount) * 0.8f, 0.45f, 0.8f),
                seatHeight,
                UnityEngine.Mathf.Clamp(targetBounds.size.z * 0.75f, 0.4f, 0.75f));
            interactionCollider.isTrigger = false;

            var attachPoint = new GameObject("attachpoint");
            attachPoint.layer = interactionObject.layer;
            attachPoint.transform.SetParent(interactionObject.transform, false);
            // The attach point is placed in world space through the target transform, so its local
            // offset under the interaction object is whatever remains after the interaction
            // object's own position and rotation.
            attachPoint.transform.position = target.transform.TransformPoint(localAttach);
            attachPoint.transform.localRotation = Quaternion.identity;

            var chair = interactionObject.AddComponent<Chair>();
            var targetPiece = target.GetComponent<Piece>();
            chair.m_name = targetPiece != null ? targetPiece.m_name : sourceChair.m_name;
            chair.m_useDistance = sourceChair.m_useDistance;
            chair.m_attachPoint = attachPoint.transform;
            chair.m_detachOffset = sourceChair.m_detachOffset;
            chair.m_attachAnimation = sourceChair.m_attachAnimation;
            chair.m_inShip = sourceChair.m_inShip;
        }

        // This marker is added last so an exception part-way through leaves no marker, and the
        // next call can clean up and retry.
        new GameObject("Mivorio_MultiSeatInteraction_Complete").transform.SetParent(target.transform, false);
        if (_logChanges.Value)
        {
            Logger.LogInfo($"Configured {effectiveSeatCount} seats on {targetPrefabName} from {sourcePrefabName}.");
        }
    }

    /// <summary>
    /// Returns the chair whose attach point is nearest, along source-local x only, to the x of the
    /// bounds centre. Ties keep the earlier chair. The result is null when no chair has an attach
    /// point.
    /// </summary>
    private static Chair? FindMostCentralChair(GameObject source, Chair[] chairs, Bounds sourceBounds)
    {
        Chair? best = null;
        var bestDistance = float.MaxValue;
        foreach (var chair in chairs)
        {
            if (chair == null || chair.m_attachPoint == null)
            {
                continue;
            }

            var localX = source.transform.InverseTransformPoint(chair.m_attachPoint.position).x;
            var distance = Mathf.Abs(localX - sourceBounds.center.x);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = chair;
            }
        }

        return best;
    }

    /// <summary>
    /// Converts a point to 0..1 fractions of the bounds on each axis, clamping points outside the
    /// bounds to the nearest edge. With min.x -1 and size.x 2, x 0.5 becomes 0.75. An axis thinner
    /// than 0.0001 yields 0.5 to avoid dividing by near zero.
    /// </summary>
    private static Vector3 NormalizePointInBounds(Vector3 point, Bounds bounds)
    {
        return new Vector3(
            bounds.size.x > 0.0001f ? Mathf.Clamp01((point.x - bounds.min.x) / bounds.size.x) : 0.5f,
            bounds.size.y > 0.0001f ? Mathf.Clamp01((point.y - bounds.min.y) / bounds.size.y) : 0.5f,
            bounds.size.z > 0.0001f ? Mathf.Clamp01((point.z - bounds.min.z) / bounds.size.z) : 0.5f);
    }

    /// <summary>
    /// The inverse of NormalizePointInBounds: 0 maps to the min corner and 1 to the max corner on
    /// each axis, so a fraction taken from one bounds can be replayed in another.
    /// </summary>
    private static Vector3 PointFromNormalizedBounds(Vector3 normalized, Bounds bounds)
    {
        return new Vector3(
            Mathf.Lerp(bounds.min.x, bounds.max.x, normalized.x),
            Mathf.Lerp(bounds.min.y, bounds.max.y, normalized.y),
            Mathf.Lerp(bounds.min.z, bounds.max.z, normalized.z));
    }

    /// <summary>
    /// Sets the prefab root and all its collider objects to layer 10, makes its WearNTear give
    /// support, and adds or reuses a thin box collider along the top of its renderer bounds.
    /// </summary>
    private void ConfigureTableTopSurface(string prefabName)
    {
        var prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
        if (prefab == null)
        {
            return;
        }

        prefab.layer = 10;
        var wearAndTear = prefab.GetComponent<WearNTear>();
        if (wearAndTear != null)
        {
            wearAndTear.m_supports = true;
            wearAndTear.m_noSupportWear = true;
        }

        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            collider.gameObject.layer = 10;
            // Unity throws UnityException when assigning a tag that is not defined in the project,
            // so a failed tag assignment is ignored and the layer change still stands.
            try
            {
                collider.gameObject.tag = "leaky";
            }
            catch (UnityException)
            {
            }
        }

        var bounds = CalculateLocalRendererBounds(prefab);
        // The slab is 8% of the prefab's height, kept within 0.035 to 0.12. A bounds height of 0.9
        // gives 0.072.
        var surfaceHeight = Mathf.Clamp(bounds.size.y * 0.08f, 0.035f, 0.12f);
        // An existing surface child is reused, so repeated calls resize one collider instead of
        // adding more children.
        var surfaceObject = prefab.transform.Find("Mivorio_TableTopSurface")?.gameObject ??
                            new GameObject("Mivorio_TableTopSurface");
        surfaceObject.layer = 10;
        // Only a newly created object has no parent. A reused child is already under the prefab.
        if (surfaceObject.transform.parent == null)
        {
            surfaceObject.transform.SetParent(prefab.transform, false);
        }
        surfaceObject.transform.localPosition = Vector3.zero;
        surfaceObject.transform.localRotation = Quaternion.identity;
        surfaceObject.transform.localScale = Vector3.one;
        try
        {
            surfaceObject.tag = "leaky";
        }
        catch (UnityException)
        {
        }

        var surfaceCollider = surfaceObject.GetComponent<BoxCollider>() ?? surfaceObject.AddComponent<BoxCollider>();
        // Centring the box half its height below bounds.max.y puts the collider's top face flush
        // with the top of the renderers.
        surfaceCollider.center = new Vector3(bounds.center.x, bounds.max.y - surfaceHeight * 0.5f, bounds.center.z);
        // The 96% inset keeps the slab just inside the mesh edges, and the 0.05 minimum keeps a
        // very thin prefab from getting a zero-size collider.
        surfaceCollider.size = new Vector3(
            Mathf.Max(0.05f, bounds.size.x * 0.96f),
            surfaceHeight,
            Mathf.Max(0.05f, bounds.size.z * 0.96f));
        surfaceCollider.isTrigger = false;

        if (_logChanges.Value)
        {
            Logger.LogInfo($"Added a functional top surface to {prefabName}.");
        }
    }

    /// <summary>
    /// Makes the target a container, adding a Container if it has none, with the source's grid
    /// size, background, privacy, guard-stone check, default items, effects and destroyed-loot
    /// prefab. The Piece name is preferred as the container name.
    /// </summary>
    private void ConfigureContainerFromTemplate(string targetPrefabName, string sourcePrefabName)
    {
        var target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        var source = FindLoadedPrefab(sourcePrefabName) ?? FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            if (_logChanges.Value)
            {
                Logger.LogWarning($"Could not configure container: target={targetPrefabName}, source={sourcePrefabName}.");
            }
            return;
        }

        var sourceContainer = source.GetComponent<Container>();
        if (sourceContainer == null)
        {
            Logger.LogWarning($"Container source {sourcePrefabName} has no Container component.");
            return;
        }

        var targetContainer = target.GetComponent<Container>() ?? target.AddComponent<Container>();
        var targetPiece = target.GetComponent<Piece>();
        targetContainer.m_name = targetPiece != null ? targetPiece.m_name : sourceContainer.m_name;
        targetContainer.m_bkg = sourceContainer.m_bkg;
        targetContainer.m_width = sourceContainer.m_width;
        targetContainer.m_height = sourceContainer.m_height;
        targetContainer.m_privacy = sourceContainer.m_privacy;
        targetContainer.m_checkGuardStone = sourceContainer.m_checkGuardStone;
        targetContainer.m_autoDestroyEmpty = false;
        targetContainer.m_defaultItems = sourceContainer.m_defaultItems;
        // The open and closed visuals, root override and wagon are cleared instead of copied,
        // because those fields would point at objects inside the source prefab.
        targetContainer.m_open = null;
        targetContainer.m_closed = null;
        targetContainer.m_openEffects = sourceContainer.m_openEffects;
        targetContainer.m_closeEffects = sourceContainer.m_closeEffects;
        targetContainer.m_rootObjectOverride = null;
        targetContainer.m_wagon = null;
        targetContainer.m_destroyedLootPrefab = sourceContainer.m_destroyedLootPrefab;

        if (_logChanges.Value)
        {
            Logger.LogInfo($"Configured {targetPrefabName} as a {sourceContainer.m_width}x{sourceContainer.m_height} container from {sourcePrefabName}.");
        }
    }

    /// <summary>
    /// Copies the source Piece's placement flags onto the target and then loosens them. The target
    /// WearNTear is also set to need no support and give none.
    /// </summary>
    private void ConfigurePlacementLikePrefab(string targetPrefabName, string sourcePrefabName)
    {
        var target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
        var source = FindLoadedPrefab(sourcePrefabName) ?? FindZNetPrefab(sourcePrefabName);
        if (target == null || source == null)
        {
            if (_logChanges.Value)
            {
                Logger.LogWarning($"Could not copy placement settings: target={targetPrefabName}, source={sourcePrefabName}.");
            }
            return;
        }

        var targetPiece = target.GetComponent<Piece>();
        var sourcePiece = source.GetComponent<Piece>();
        if (targetPiece != null && sourcePiece != null)
        {
            targetPiece.m_groundOnly = sourcePiece.m_groundOnly;
            targetPiece.m_groundPiece = sourcePiece.m_groundPiece;
            targetPiece.m_waterPiece = sourcePiece.m_waterPiece;
            targetPiece.m_noInWater = sourcePiece.m_noInWater;
            targetPiece.m_cultivatedGroundOnly = sourcePiece.m_cultivatedGroundOnly;
            targetPiece.m_vegetationGroundOnly = sourcePiece.m_vegetationGroundOnly;
            targetPiece.m_notOnFloor = sourcePiece.m_notOnFloor;
            targetPiece.m_notOnWood = sourcePiece.m_notOnWood;
            targetPiece.m_notOnTiltingSurface = sourcePiece.m_notOnTiltingSurface;
            targetPiece.m_inCeilingOnly = sourcePiece.m_inCeilingOnly;
            targetPiece.m_noClipping = sourcePiece.m_noClipping;
            targetPiece.m_clipEverything = sourcePiece.m_clipEverything;
            targetPiece.m_clipGround = sourcePiece.m_clipGround;
            targetPiece.m_allowedInDungeons = sourcePiece.m_allowedInDungeons;
            targetPiece.m_onlyInTeleportArea = sourcePiece.m_onlyInTeleportArea;
            targetPiece.m_onlyInBiome = sourcePiece.m_onlyInBiome;
            targetPiece.m_spaceRequirement = sourcePiece.m_spaceRequirement;
            targetPiece.m_blockRadius = sourcePiece.m_blockRadius;
            targetPiece.m_allowAltGroundPlacement = sourcePiece.m_allowAltGroundPlacement;
            targetPiece.m_allowRotatedOverlap = sourcePiece.m_allowRotatedOverlap;
            targetPiece.m_targetNonPlayerBuilt = sourcePiece.m_targetNonPlayerBuilt;
            targetPiece.m_mustConnectTo = sourcePiece.m_mustConnectTo;
            targetPiece.m_mustBeAboveConnected = sourcePiece.m_mustBeAboveConnected;

            // These overrides must run after the copy above, or the source's values would win. The
            // target can then be placed off the ground, overlap other pieces and skip connection
            // rules.
            targetPiece.m_groundOnly = false;
            targetPiece.m_groundPiece = false;
            targetPiece.m_noClipping = false;
            targetPiece.m_spaceRequirement = 0f;
            targetPiece.m_blockRadius = 0f;
            targetPiece.m_mustConnectTo = null;
            targetPiece.m_mustBeAboveConnected = false;
            // An existing blocking list is emptied in place; a missing one is replaced by a new
            // empty list.
            if (targetPiece.m_blockingPieces == null)
            {
                targetPiece.m_blockingPieces = new List<Piece>();
            }
            else
            {
                targetPiece.m_blockingPieces.Clear();
            }
        }

        var targetWearAndTear = target.GetComponent<WearNTear>();
        var sourceWearAndTear = source.GetComponent<WearNTear>();
        if (targetWearAndTear != null)
        {
            // Roof-wear behaviour is copied only when the source has a WearNTear. The two support
            // settings below apply whenever the target has one.
            if (sourceWearAndTear != null)
            {
                targetWearAndTear.m_noRoofWear = sourceWearAndTear.m_noRoofWear;
            }

            targetWearAndTear.m_noSupportWear = true;
            targetWearAndTear.m_supports = false;
        }

        if (_logChanges.Value)
        {
            Logger.LogInfo($"Configured {targetPrefabName} placement like {sourcePrefabName} without structural support requirements.");
        }
    }

    /// <summary>
    /// Clones the source into a buildable furniture piece. It returns false only when source is
    /// null, and true once the clone is built and registered.
    /// </summary>
    private bool CreateRuntimeDvergrCrate(GameObject source, Sprite? icon)
    {
        if (source == null)
        {
            return false;
        }

        EnsureRuntimePrefabContainer();
        var sourceWasActive = source.activeSelf;
        // Instantiating while the source is inactive gives an inactive clone, so Unity runs the
        // clone's Awake only after the stripping and rewiring below. The finally block restores
        // the source's state even if Instantiate throws.
        source.SetActive(false);
        GameObject crate;
        try
        {
            crate = Instantiate(source);
        }
        finally
        {
            source.SetActive(sourceWasActive);
        }

        crate.name = "Mivorio_DvergrCrate";
        crate.SetActive(false);
        // Parenting under the inactive runtime container keeps the clone inactive in the hierarchy
        // even after SetActive(true) below. It stays as a template instead of a live object.
        crate.transform.SetParent(_runtimePrefabContainer!.transform, false);
        crate.transform.localPosition = Vector3.zero;
        crate.transform.localRotation = Quaternion.identity;
        crate.transform.localScale = Vector3.one;

        foreach (var component in crate.GetComponents<Component>())
        {
            // These components are matched by type name through an ordinal string compare, not by
            // type.
            if (component != null && (string.Equals(component.GetType().Name, "HoverText", StringComparison.Ordinal) ||
                                       string.Equals(component.GetType().Name, "StaticPhysics", StringComparison.Ordinal)))
            {
                DestroyImmediate(component);
            }
        }

        var piece = crate.GetComponent<Piece>() ?? crate.AddComponent<Piece>();
        piece.m_name = "Dvergr Crate";
        piece.m_description = "A sturdy Dvergr storage crate.";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_icon = icon;
        piece.m_enabled = true;
        piece.m_dlc = "";
        piece.m_craftingStation = null;
        piece.m_canBeRemoved = true;
        piece.m_canRotate = true;
        piece.m_allowedInDungeons = true;

        // A null result from ParseRequirements leaves the piece with an empty requirement array
        // instead of null.
        piece.m_resources = ParseRequirements("Wood:4") ?? Array.Empty<Piece.Requirement>();
        if (piece.m_blockingPieces == null)
        {
            piece.m_blockingPieces = new List<Piece>();
        }

        var wearAndTear = crate.GetComponent<WearNTear>();
        if (wearAndTear != null)
        {
            // m_piece is reached through Harmony's AccessTools reflection so the WearNTear refers
            // to the Piece configured here. If the field is not found, the step is skipped.
            var pieceField = AccessTools.Field(typeof(WearNTear), "m_piece");
            if (pieceField != null)
            {
                pieceField.SetValue(wearAndTear, piece);
            }
        }

        RemoveDvergrCrateSpecialDrops(crate);
        // The crate is added to the plugin's lists before EnsurePieceConfig runs and before it is
        // activated and registered with ZNetScene.
        _loadedPrefabs.Add(crate);
        _piecePrefabs.Add(crate);
        EnsurePieceConfig(crate);
        crate.SetActive(true);
        RegisterLateZNetPrefab(crate);
        Logger.LogInfo("Loaded DvergrCrate_mivorio from vanilla dvergrprops_crate with normal Wood-only resource recovery.");
        return true;
    }

    /// <summary>
    /// Removes every DropOnDestroyed on the crate or its children, including inactive ones.
    /// </summary>
    private void RemoveDvergrCrateSpecialDrops(GameObject crate)
    {
        foreach (var dropOnDestroyed in crate.GetComponentsInChildren<DropOnDestroyed>(true))
        {
            DestroyImmediate(dropOnDestroyed);
        }
    }

    /// <summary>
    /// Lazily creates one hidden holder for runtime prefabs; later calls reuse it. It is inactive
    /// so its children stay dormant, and DontDestroyOnLoad keeps it and its prefabs across scene
    /// loads.
    /// </summary>
    private void EnsureRuntimePrefabContainer()
    {
        if (_runtimePrefabContainer != null)
        {
            return;
        }

        _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
        _runtimePrefabContainer.SetActive(false);
        DontDestroyOnLoad(_runtimePrefabContainer);
    }

    /// <summary>
    /// A linear, case-insensitive search of the plugin's loaded prefabs that returns the first
    /// match. It skips destroyed entries and returns null when none matches.
    /// </summary>
    private GameObject? FindLoadedPrefab(string prefabName)
    {
        foreach (var prefab in _loadedPrefabs)
        {
            if (prefab != null && string.Equals(prefab.name, prefabName, StringComparison.OrdinalIgnoreCase))
            {
                return prefab;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the prefab is not loaded or has no Piece.
    /// </summary>
    private Sprite? FindLoadedPieceIcon(string prefabName)
    {
        var prefab = FindLoadedPrefab(prefabName);
        var piece = prefab == null ? null : prefab.GetComponent<Piece>();
        return piece == null ? null : piece.m_icon;
    }

    /// <summary>
    /// Falls back when the packaged bytes are missing or empty, and again when LoadPackagedIcon
    /// yields null.
    /// </summary>
    private Sprite? LoadRuntimeIcon(string pluginDir, string fileName, string iconName, Sprite? fallback)
    {
        var iconBytes = LoadPackagedBytes(pluginDir, fileName);
        if (iconBytes == null || iconBytes.Length == 0)
        {
            return fallback;
        }

        return LoadPackagedIcon(pluginDir, fileName, iconName, null) ?? fallback;
    }

    /// <summary>
    /// Makes a prefab created after ZNetScene started known to it. It does nothing when there is no
    /// scene instance yet.
    /// </summary>
    private void RegisterLateZNetPrefab(GameObject prefab)
    {
        if (prefab == null || ZNetScene.instance == null)
        {
            return;
        }

        var scene = ZNetScene.instance;
        if (!ContainsPrefab(scene.m_prefabs, prefab.name))
        {
            scene.m_prefabs.Add(prefab);
        }

        // The private name-to-prefab dictionary is keyed by the stable hash of the prefab name and
        // is reached by reflection. An entry that already holds a different object is left alone
        // with a warning instead of being overwritten.
        var hash = StringExtensionMethods.GetStableHashCode(prefab.name);
        var namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        if (namedPrefabsField?.GetValue(scene) is System.Collections.IDictionary namedPrefabs)
        {
            var existing = namedPrefabs.Contains(hash) ? namedPrefabs[hash] : null;
            if (existing != null && (UnityEngine.Object)existing != prefab)
            {
                Logger.LogWarning($"Prefab hash collision while registering {prefab.name}.");
            }
            else
            {
                namedPrefabs[hash] = prefab;
            }
        }

        // Prefabs without a ZNetView also go into the scene's non-networked list, once per name
        // and only when that list exists.
        if (prefab.GetComponent<ZNetView>() == null &&
            scene.m_nonNetViewPrefabs != null &&
            !ContainsPrefab(scene.m_nonNetViewPrefabs, prefab.name))
        {
            scene.m_nonNetViewPrefabs.Add(prefab);
        }
    }

    /// <summary>
    /// True only when all four runtime furniture prefabs are present in the plugin's loaded list.
    /// </summary>
    private bool HasAllRuntimeVanillaFurniturePieces() =>
        ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Left") &&
        ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Right") &&
        ContainsPrefab(_loadedPrefabs, "Mivorio_Table_Hildir") &&
        ContainsPrefab(_loadedPrefabs, "Mivorio_DvergrCrate");

}
