/*
 * Reworks building-piece prefabs at load time. It rebuilds the destroyed-effect lists on their
 * WearNTear components from template prefabs, optionally swapping in scaled, silenced clones that
 * are cached in _scaledEffectPrefabCache. It also replaces or adds direct child transforms tagged
 * "snappoint", placing them from renderer bounds, named marker children, fixed endpoint tables or
 * raw mesh vertices. Most snap-point routines follow one pattern: find the loaded prefab, measure
 * it, call ClearDirectSnapPoints, then call CreateDirectSnapPoint. That last call names each point
 * Mivorio_SnapPoint_N from the index it is passed. A child named Mivorio_SnapPoint_0 makes the two
 * template-copy routines treat a prefab as already done. CenterPivotHorizontally skips children
 * with that prefix, so snap points created earlier keep their root-local position while the model
 * moves under them.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalbeVel;

public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns a persistent clone of an effect prefab scaled by scaleFactor, reusing one clone
        /// per original name and rounded factor; returns null only when original is null.
        /// </summary>
        private GameObject? GetOrCreateScaledEffectPrefab(GameObject original, float scaleFactor)
        {
            if (original == null) return null;
            // The scale is rounded to hundredths in the key, so 0.5 gives "_MivorioScaled50", and
            // factors within 0.005 of each other share one clone.
            string key = original.name + "_MivorioScaled" + Mathf.RoundToInt(scaleFactor * 100f);

            // The cached != null test uses Unity's overloaded equality, so a destroyed clone
            // counts as missing and is rebuilt, overwriting the stale entry below.
            if (_scaledEffectPrefabCache.TryGetValue(key, out GameObject? cached) && cached != null)
            {
                return cached;
            }

            var scaled = Instantiate(original);
            scaled.name = key;
            // The clone is a live scene object, so it is parked 5000 units below the origin rather
            // than left where the original sits.
            scaled.transform.position = new Vector3(0f, -5000f, 0f);
            // The scale is multiplied rather than assigned, so proportions are kept: an original
            // local scale of (2, 2, 2) with factor 0.5 becomes (1, 1, 1).
            scaled.transform.localScale *= scaleFactor;

            // Passing true includes inactive children; StopEmittingAndClear also removes any
            // particles the freshly instantiated clone already emitted.
            foreach (var ps in scaled.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (var audio in scaled.GetComponentsInChildren<AudioSource>(true))
            {
                audio.Stop();
            }

            // The clone survives scene loads, so the cache and every EffectList that references it
            // keep pointing at a live object.
            DontDestroyOnLoad(scaled);
            _scaledEffectPrefabCache[key] = scaled;
            return scaled;
        }

        /// <summary>
        /// Gives the target piece a new destroyed-effect list built from the source's, with each
        /// effect prefab swapped for a scaled clone. The target may come from loaded or ZNet
        /// prefabs, the source only from ZNet prefabs. A missing prefab, WearNTear or source effect
        /// array logs a warning and leaves the target unchanged.
        /// </summary>
        private void CopyDestroyedEffectFromTemplateScaled(string targetPrefabName, string sourcePrefabName, float scaleFactor)
        {
            var target = FindLoadedPrefab(targetPrefabName) ?? FindZNetPrefab(targetPrefabName);
            var source = FindZNetPrefab(sourcePrefabName);
            if (target == null || source == null)
            {
                Logger.LogWarning("Could not copy scaled destroy effect for " + targetPrefabName + " from " + sourcePrefabName + ".");
                return;
            }

            var targetWnt = target.GetComponent<WearNTear>();
            var sourceWnt = source.GetComponent<WearNTear>();
            if (targetWnt == null || sourceWnt == null || sourceWnt.m_destroyedEffect == null || sourceWnt.m_destroyedEffect.m_effectPrefabs == null)
            {
                Logger.LogWarning("Scaled destroy effect template is missing WearNTear/effect for " + targetPrefabName + ".");
                return;
            }

            var scaledEffects = new List<EffectList.EffectData>();
            foreach (var src in sourceWnt.m_destroyedEffect.m_effectPrefabs)
            {
                // Null entries are dropped, so the new array can be shorter than the source's.
                if (src == null) continue;

                // When the entry's prefab is null no clone is made, and the new entry keeps that
                // null prefab through the fallback below.
                var scaledPrefab = GetOrCreateScaledEffectPrefab(src.m_prefab, scaleFactor);
                // Every listed setting is copied, so only m_prefab differs from the source entry.
                scaledEffects.Add(new EffectList.EffectData
                {
                    m_prefab = scaledPrefab != null ? scaledPrefab : src.m_prefab,
                    m_enabled = src.m_enabled,
                    m_variant = src.m_variant,
                    m_attach = src.m_attach,
                    m_follow = src.m_follow,
                    m_inheritParentRotation = src.m_inheritParentRotation,
                    m_inheritParentScale = src.m_inheritParentScale,
                    m_multiplyParentVisualScale = src.m_multiplyParentVisualScale,
                    m_randomRotation = src.m_randomRotation,
                    m_scale = src.m_scale,
                    m_childTransform = src.m_childTransform
                });
            }

            // A fresh EffectList replaces the target's, so the source piece's list object is not
            // modified.
            targetWnt.m_destroyedEffect = new EffectList { m_effectPrefabs = scaledEffects.ToArray() };
        }

        /// <summary>
        /// Builds one destroy-effect list from the source's effects plus an optional extra visual,
        /// then assigns that same list to every pot in PotPrefabNames. A source without WearNTear
        /// aborts with a warning. Pots that are not found or lack WearNTear are skipped silently.
        /// </summary>
        private void ConfigurePotDestroyedEffect(string sourcePrefabName, string additionalVfxName)
        {
            var source = FindZNetPrefab(sourcePrefabName);
            var sourceWnt = source != null ? source.GetComponent<WearNTear>() : null;
            if (sourceWnt == null)
            {
                Logger.LogWarning("Could not configure pot destroy effect - missing WearNTear on " + sourcePrefabName + ".");
                return;
            }

            var effects = new List<EffectList.EffectData>();

            if (sourceWnt.m_destroyedEffect != null && sourceWnt.m_destroyedEffect.m_effectPrefabs != null)
            {
                // AddRange copies references, so the pots share the source piece's EffectData
                // objects.
                effects.AddRange(sourceWnt.m_destroyedEffect.m_effectPrefabs);
            }

            // If the extra prefab cannot be found, the pots get only the source's effects.
            var extra = FindAnyPrefab(additionalVfxName);
            if (extra != null)
            {
                effects.Add(new EffectList.EffectData
                {
                    m_prefab = extra,
                    m_enabled = true,
                    m_variant = -1
                });
            }

            // One EffectList instance is shared by all pots, so changing it through any one pot
            // changes it for all of them.
            var newEffectList = new EffectList { m_effectPrefabs = effects.ToArray() };

            foreach (var name in PotPrefabNames)
            {
                var prefab = FindLoadedPrefab(name) ?? FindZNetPrefab(name);
                var wnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                if (wnt != null)
                {
                    wnt.m_destroyedEffect = newEffectList;
                }
            }
        }

        /// <summary>
        /// Turns off automatic fragment creation on the named piece; does nothing if the prefab or
        /// its WearNTear is missing.
        /// </summary>
        private void DisableAutoFragments(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
            var wnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            if (wnt != null)
            {
                wnt.m_autoCreateFragments = false;
            }
        }

        /// <summary>
        /// Moves a loaded prefab's direct children so that the horizontal center of its renderer
        /// bounds lands on the root's x/z origin, leaving height alone. For example, a bounds
        /// center of (0.4, 1, -0.2) gives a shift of (-0.4, 0, 0.2).
        /// </summary>
        private void CenterPivotHorizontally(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null) return;

            // The shift is added to each child's localPosition, so these bounds are used as
            // root-local values.
            var bounds = CalculateLocalRendererBounds(prefab);
            var shift = new Vector3(
                -bounds.center.x,
                0f,
                -bounds.center.z);

            // If the pivot is already in the center - no shift is needed.
            if (Mathf.Abs(shift.x) < 0.001f && Mathf.Abs(shift.z) < 0.001f)
            {
                return;
            }

            // Only direct children move; deeper descendants follow their parents.
            var adjusted = 0;
            // We shift all direct children of the prefab except for snap points.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                // The prefix test ignores case.
                if (child.gameObject.name.StartsWith("Mivorio_SnapPoint_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                child.localPosition = child.localPosition + shift;
                adjusted++;
            }

            if (_logChanges.Value && adjusted > 0)
            {
                Logger.LogInfo("Centered pivot for " + prefabName +
                               " (shift x=" + shift.x + " z=" + shift.z +
                               ", " + adjusted + " child(ren)).");
            }
        }

        /// <summary>
        /// Fits each source snap point to the target's renderer bounds instead of copying
        /// positions. Returns false and changes nothing when either prefab is missing, the target
        /// already has Mivorio_SnapPoint_0, or the source has no direct child tagged snappoint.
        /// Snap points already on the target are kept.
        /// </summary>
        private bool CopySnapPointsFromTemplateBoundsRelative(string targetPrefabName, string sourcePrefabName)
        {
            var target = FindLoadedPrefab(targetPrefabName);
            var source = FindZNetPrefab(sourcePrefabName);

            if (target == null || source == null)
            {
                return false;
            }

            // A target that already has Mivorio_SnapPoint_0 counts as done, so repeated calls
            // return false without adding points.
            if (target.transform.Find("Mivorio_SnapPoint_0") != null)
            {
                return false;
            }

            var sourcePoints = new List<Transform>();
            // Only direct children of the source are scanned; snap points nested deeper are
            // ignored.
            for (int i = 0; i < source.transform.childCount; i++)
            {
                var child = source.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    sourcePoints.Add(child);
                }
            }

            if (sourcePoints.Count == 0)
            {
                return false;
            }

            var sourceBounds = CalculateLocalRendererBounds(source);
            var targetBounds = CalculateLocalRendererBounds(target);
            var sourceSize = sourceBounds.size;

            // A flat source axis is treated as size 1 so the height ratio below never divides by
            // zero; only y is used as a divisor, x and z only feed the log.
            if (sourceSize.x < 0.0001f) sourceSize.x = 1f;
            if (sourceSize.y < 0.0001f) sourceSize.y = 1f;
            if (sourceSize.z < 0.0001f) sourceSize.z = 1f;

            var copied = 0;
            foreach (var sourcePoint in sourcePoints)
            {
                var localSourcePoint = sourcePoint.localPosition;

                // - Horizontal: fixed relative to the center.
                // A side snap point off the source center moves to the matching edge
                // of the target so that the connection nodes converge at the joints.
                // Points close to the center stay centered.
                var deltaX = localSourcePoint.x - sourceBounds.center.x;
                // Worked case: with a source center x of 0 and a point at x = 1.3, deltaX is
                // positive, so the point goes to the target's max x edge. The 1.3 distance itself
                // is discarded.
                var deltaZ = localSourcePoint.z - sourceBounds.center.z;
                float targetX;
                if (Mathf.Abs(deltaX) < 0.01f)
                {
                    targetX = targetBounds.center.x;
                }
                else
                {
                    targetX = targetBounds.center.x + Mathf.Sign(deltaX) * targetBounds.extents.x;
                }
                float targetZ;
                if (Mathf.Abs(deltaZ) < 0.01f)
                {
                    targetZ = targetBounds.center.z;
                }
                else
                {
                    targetZ = targetBounds.center.z + Mathf.Sign(deltaZ) * targetBounds.extents.z;
                }
                // - The height is linearly scaled to the target model.
                var sourceHeightRatio = (localSourcePoint.y - sourceBounds.min.y) / sourceSize.y;
                // Example: source min y 0 and size y 2 with a point at y 0.5 gives a ratio of
                // 0.25; a target with min y 1 and size y 4 then puts it at y 2. Points outside the
                // source bounds give ratios outside 0–1.
                var targetY = targetBounds.min.y + sourceHeightRatio * targetBounds.size.y;

                var targetPosition = new Vector3(targetX, targetY, targetZ);

                // Numbering starts at 0 for each call, independent of any snap points the target
                // already has.
                var snapPoint = new GameObject("Mivorio_SnapPoint_" + copied)
                {
                    tag = "snappoint"
                };
                snapPoint.transform.SetParent(target.transform, false);
                snapPoint.transform.localPosition = targetPosition;
                // Rotation and scale are copied unchanged; only the position is refit.
                snapPoint.transform.localRotation = sourcePoint.localRotation;
                snapPoint.transform.localScale = sourcePoint.localScale;
                copied++;
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Copied " + copied + " bounds-relative snap points from " + sourcePrefabName +
                               " to " + targetPrefabName + " (source size=" + sourceSize +
                               ", target size=" + targetBounds.size + ").");
            }

            return true;
        }

        /// <summary>
        /// Copies the source's direct snap-point children to the target with identical local
        /// position, rotation and scale, after deleting the target's own direct snap points.
        /// Returns false without changes when either prefab is missing, the source has no snap
        /// points, or the target already has Mivorio_SnapPoint_0.
        /// </summary>
        private bool CopySnapPointsFromTemplate(string targetPrefabName, string sourcePrefabName)
        {
            var target = FindLoadedPrefab(targetPrefabName);
            var source = FindZNetPrefab(sourcePrefabName);

            if (target == null || source == null)
            {
                return false;
            }

            var sourcePoints = new List<Transform>();
            for (int i = 0; i < source.transform.childCount; i++)
            {
                var child = source.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    sourcePoints.Add(child);
                }
            }

            if (sourcePoints.Count == 0)
            {
                return false;
            }

            // If the target already has an Mivorio snap point,
            // no recopying or deleting is required.
            if (target.transform.Find("Mivorio_SnapPoint_0") != null)
            {
                return false;
            }

            // Delete the existing snap points on the target, then copy the source snap points.
            var existingPoints = new List<Transform>();
            // Children are collected before any are destroyed, because destroying while walking by
            // index would shift the remaining indexes and skip entries.
            for (int i = 0; i < target.transform.childCount; i++)
            {
                var child = target.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    existingPoints.Add(child);
                }
            }

            foreach (var existing in existingPoints)
            {
                // DestroyImmediate removes the old points at once, so they are gone before the new
                // ones are parented.
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }

            var copied = 0;
            foreach (var sourcePoint in sourcePoints)
            {
                var copiedPoint = new GameObject("Mivorio_SnapPoint_" + copied)
                {
                    tag = "snappoint"
                };
                copiedPoint.transform.SetParent(target.transform, false);
                copiedPoint.transform.localPosition = sourcePoint.localPosition;
                copiedPoint.transform.localRotation = sourcePoint.localRotation;
                copiedPoint.transform.localScale = sourcePoint.localScale;
                copied++;
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Copied " + copied + " snap points from " + sourcePrefabName + " to " + targetPrefabName + ".");
            }

            return true;
        }

        // Places Mivorio_SnapPoint_0/Mivorio_SnapPoint_1 at the ends of the longest side of the
        // renderer bounds.
        // endpointInset is used for short pieces: places endpoints slightly
        // inside the model so that the connected pieces overlap.
        // visualVerticalOffset / visualHorizontalOffset - fine correction of the endpoints for
        // pieces where bounds and visible model end do not match.
        private void AddSnapPointsAtLongestAxisEnds(string prefabName, float endpointInset = 0f, float visualVerticalOffset = 0f, Vector3 visualHorizontalOffset = default)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            var bounds = CalculateLocalRendererBounds(prefab);
            ClearDirectSnapPoints(prefab);

            var first = bounds.center;
            var second = bounds.center;
            var size = bounds.size;

            // Ties favor y, then x. A 1×1×1 box gets bottom and top points; a box of size (0.2,
            // 0.2, 3) gets points at its min and max z, centered on x and y.
            if (size.y >= size.x && size.y >= size.z)
            {
                first.y = bounds.min.y;
                second.y = bounds.max.y;
            }
            else if (size.x >= size.z)
            {
                first.x = bounds.min.x;
                second.x = bounds.max.x;
            }
            else
            {
                first.z = bounds.min.z;
                second.z = bounds.max.z;
            }

            if (endpointInset > 0f)
            {
                // The inset is capped at a quarter of the endpoint distance so the points cannot
                // cross: a length of 0.8 with an inset of 0.5 is capped at 0.2, leaving 0.4
                // between the points.
                var limitedInset = Mathf.Min(endpointInset, Vector3.Distance(first, second) * 0.25f);
                first = Vector3.MoveTowards(first, bounds.center, limitedInset);
                second = Vector3.MoveTowards(second, bounds.center, limitedInset);
            }

            // Shift snap points down by the visible vertical correction.
            first.y -= visualVerticalOffset;
            second.y -= visualVerticalOffset;

            // Fine horizontal shift for meshes whose visible model does not
            // coincide with the renderer bounds along the horizontal axes.
            first.x -= visualHorizontalOffset.x;
            first.z -= visualHorizontalOffset.z;
            second.x -= visualHorizontalOffset.x;
            second.z -= visualHorizontalOffset.z;

            // Both points get identity rotation.
            CreateDirectSnapPoint(prefab, 0, first);
            CreateDirectSnapPoint(prefab, 1, second);

            if (_logChanges.Value)
            {
                Logger.LogInfo("Added snap points at both model endpoints to " + prefabName +
                               (endpointInset > 0f ? " with " + endpointInset + " m visual overlap" : "") +
                               (visualVerticalOffset != 0f ? " and " + visualVerticalOffset + " m visible vertical correction." : "."));
            }
        }

        /// <summary>
        /// Replaces the snap points with one at the bounds center, optionally adding both
        /// horizontal ends and a top attachment point.
        /// </summary>
        private void ConfigureNewPieceSnapPoints(string prefabName, bool includeEnds, bool includeTop)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            var bounds = CalculateLocalRendererBounds(prefab);
            ClearDirectSnapPoints(prefab);

            var index = 0;
            // The center point is always index 0; end points and then the top point take the
            // following indexes. With both flags set, the top point is Mivorio_SnapPoint_3 and the
            // log reports 4.
            CreateDirectSnapPoint(prefab, index++, bounds.center);

            if (includeEnds)
            {
                var first = bounds.center;
                var second = bounds.center;

                // Only the horizontal sizes are compared, with ties going to x; height is never
                // chosen here.
                if (bounds.size.x >= bounds.size.z)
                {
                    first.x = bounds.min.x;
                    second.x = bounds.max.x;
                }
                else
                {
                    first.z = bounds.min.z;
                    second.z = bounds.max.z;
                }

                CreateDirectSnapPoint(prefab, index++, first);
                CreateDirectSnapPoint(prefab, index++, second);
            }

            if (includeTop)
            {
                CreateDirectSnapPoint(prefab, index++, new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Configured " + index + " centered snap point(s) for " + prefabName +
                               (includeEnds ? ", including both horizontal ends" : "") +
                               (includeTop ? ", including the top attachment" : "") + ".");
            }
        }

        /// <summary>
        /// Replaces the prefab's direct snap points with a single point at its renderer bounds
        /// center; does nothing if the prefab is not loaded.
        /// </summary>
        private void ConfigureStoneFenceSnapPoints(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            var bounds = CalculateLocalRendererBounds(prefab);
            ClearDirectSnapPoints(prefab);

            // Stone fences get only one centered point, so lateral snapping is disabled.
            CreateDirectSnapPoint(prefab, 0, bounds.center);

            if (_logChanges.Value)
            {
                Logger.LogInfo("Configured only the central snap point for " + prefabName + "; lateral snapping is disabled.");
            }
        }

        /// <summary>
        /// Builds two piece snap points from the `_Empty_Up` and `_Empty_Down`
        /// child markers of the model.
        /// </summary>
        private bool AddModelMarkerSnapPoints(string prefabName, float endpointInset)
        {
            // Overload that uses the default up/down marker suffixes.
            return AddModelMarkerSnapPoints(prefabName, endpointInset, "_Empty_Up", "_Empty_Down");
        }

        private bool AddModelMarkerSnapPoints(string prefabName, float endpointInset, string firstSuffix, string secondSuffix)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return false;
            }

            // For "Mivorio_Rope_X" the markers are looked up as "Rope_X" plus the suffix; any
            // other prefab uses its own name as the base.
            var markerBaseName = prefabName.StartsWith("Mivorio_Rope_", StringComparison.Ordinal)
                ? "Rope_" + prefabName.Substring("Mivorio_Rope_".Length)
                : prefabName;
            Transform? first = null;
            Transform? second = null;
            // Searches all descendants, including inactive ones, comparing names
            // case-insensitively. If several children match, the last one in
            // GetComponentsInChildren order wins.
            foreach (var candidate in prefab.GetComponentsInChildren<Transform>(true))
            {
                var candidateName = candidate.name;
                if (string.Equals(candidateName, markerBaseName + firstSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    first = candidate;
                }
                else if (string.Equals(candidateName, markerBaseName + secondSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    second = candidate;
                }
            }

            // Existing snap points are left untouched when either marker is missing.
            if (first == null || second == null)
            {
                return false;
            }

            // Marker world positions are converted to root-local space, so markers at any depth,
            // with any parent offsets, are handled.
            var firstLocal = prefab.transform.InverseTransformPoint(first.position);
            var secondLocal = prefab.transform.InverseTransformPoint(second.position);
            if (endpointInset > 0f)
            {
                // Both points move toward their midpoint, capped at a quarter of their distance:
                // markers 2 m apart with an inset of 0.1 move 0.1 each, while markers 0.2 m apart
                // move only 0.05.
                var center = Vector3.Lerp(firstLocal, secondLocal, 0.5f);
                var limitedInset = Mathf.Min(endpointInset, Vector3.Distance(firstLocal, secondLocal) * 0.25f);
                firstLocal = Vector3.MoveTowards(firstLocal, center, limitedInset);
                secondLocal = Vector3.MoveTowards(secondLocal, center, limitedInset);
            }

            // Clearing happens only after both markers are found, so a failed lookup keeps the old
            // points.
            ClearDirectSnapPoints(prefab);
            CreateDirectSnapPoint(prefab, 0, firstLocal);
            CreateDirectSnapPoint(prefab, 1, secondLocal);

            if (_logChanges.Value)
            {
                Logger.LogInfo("Added marker-based snap points to " + prefabName + " from " + markerBaseName + firstSuffix + "/" + secondSuffix + ": first=" +
                               firstLocal.ToString("F3") + " second=" + secondLocal.ToString("F3"));
            }

            return true;
        }

        /// <summary>
        /// Places two snap points at the fixed endpoints listed for the rope prefab.
        /// A small inset moves both endpoints toward the center.
        /// </summary>
        private void AddFixedRopeEndpointSnapPoints(string prefabName, float endpointInset)
        {
            var prefab = FindLoadedPrefab(prefabName);
            // Prefabs without an entry in Rope26FixedEndpoints are left unchanged.
            if (prefab == null || !Rope26FixedEndpoints.TryGetValue(prefabName, out var endpoints))
            {
                return;
            }

            // The table values are used directly as root-local positions.
            var first = endpoints.Item1;
            var second = endpoints.Item2;
            if (endpointInset > 0f)
            {
                var center = Vector3.Lerp(first, second, 0.5f);
                var limitedInset = Mathf.Min(endpointInset, Vector3.Distance(first, second) * 0.25f);
                first = Vector3.MoveTowards(first, center, limitedInset);
                second = Vector3.MoveTowards(second, center, limitedInset);
            }

            ClearDirectSnapPoints(prefab);
            CreateDirectSnapPoint(prefab, 0, first);
            CreateDirectSnapPoint(prefab, 1, second);
            if (_logChanges.Value)
            {
                Logger.LogInfo("Added fixed geometry endpoint snaps to " + prefabName +
                               ": first=" + first.ToString("F3") + " second=" + second.ToString("F3"));
            }
        }

        /// <summary>
        /// Returns only the y component of the prefab's entry in Rope26VisualOffsetByPrefab, or 0
        /// when there is no entry.
        /// </summary>
        private static float RopeVisualYOffset(string prefabName)
        {
            return Rope26VisualOffsetByPrefab.TryGetValue(prefabName, out var offset) ? offset.y : 0f;
        }

        /// <summary>
        /// Finds the lowest and highest actual vertices along the rope's primary mesh axis and
        /// places the two snap points on those centerline points.
        /// </summary>
        private void AddGeometryAlignedRopeSnapPoints(string prefabName, float endpointInset, float visualVerticalOffset = 0f)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            // If there are no readable mesh vertices, it falls back to renderer-bounds endpoints;
            // that fallback receives no horizontal offset.
            if (!TryCalculateGeometryAlignedEndpoints(prefab, out var first, out var second, out var axis))
            {
                AddSnapPointsAtLongestAxisEnds(prefabName, endpointInset, visualVerticalOffset);
                return;
            }

            // The overlap moves points only along the chosen axis: first is the low end and moves
            // up, second moves down. Example: low 0, high 3 and an inset of 0.1 give points at 0.1
            // and 2.9; an inset of 1 is capped at 0.75.
            var length = Mathf.Abs(GetAxisCoordinate(second, axis) - GetAxisCoordinate(first, axis));
            var overlap = Mathf.Min(endpointInset, length * 0.25f);
            SetAxisCoordinate(ref first, axis, GetAxisCoordinate(first, axis) + overlap);
            SetAxisCoordinate(ref second, axis, GetAxisCoordinate(second, axis) - overlap);
            // This is applied after the overlap; when the axis is y it also changes the points'
            // positions along the rope.
            first.y -= visualVerticalOffset;
            second.y -= visualVerticalOffset;

            ClearDirectSnapPoints(prefab);
            CreateDirectSnapPoint(prefab, 0, first);
            CreateDirectSnapPoint(prefab, 1, second);
            if (_logChanges.Value)
            {
                Logger.LogInfo("Added geometry-centered rope endpoint snaps to " + prefabName +
                               " with " + overlap + " m overlap and " + visualVerticalOffset + " m visible vertical correction.");
            }
        }

        /// <summary>
        /// Gathers every vertex of the readable meshes under root, including inactive children, in
        /// root-local space. It then picks the longest axis of their bounds, with ties going to y
        /// then x. It returns the centers of the vertex clusters lying within a band of each end,
        /// with the axis coordinate set exactly to that end.
        /// </summary>
        private static bool TryCalculateGeometryAlignedEndpoints(
            GameObject root, out Vector3 first, out Vector3 second, out int axis)
        {
            var vertices = new List<Vector3>();
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter == null ? null : filter.sharedMesh;
                // Meshes that are not readable are skipped because their vertex data is not
                // available from script.
                if (mesh == null || !mesh.isReadable)
                {
                    continue;
                }

                foreach (var vertex in mesh.vertices)
                {
                    // TransformPoint followed by InverseTransformPoint maps mesh-local vertices
                    // into root space, including child offsets, rotations and scales.
                    vertices.Add(root.transform.InverseTransformPoint(
                        filter.transform.TransformPoint(vertex)));
                }
            }

            if (vertices.Count == 0)
            {
                first = Vector3.zero;
                second = Vector3.zero;
                axis = 0;
                return false;
            }

            // The bounds start at the first vertex rather than at zero, so the root origin is not
            // pulled in.
            var meshBounds = new Bounds(vertices[0], Vector3.zero);
            for (var i = 1; i < vertices.Count; i++)
            {
                meshBounds.Encapsulate(vertices[i]);
            }

            axis = meshBounds.size.y >= meshBounds.size.x && meshBounds.size.y >= meshBounds.size.z ? 1 :
                meshBounds.size.x >= meshBounds.size.z ? 0 : 2;
            var low = GetAxisCoordinate(meshBounds.min, axis);
            var high = GetAxisCoordinate(meshBounds.max, axis);
            // The band is 4% of the length with a floor of 0.02: a length of 3 gives 0.12, and a
            // length of 0.2 gives 0.02.
            var band = Mathf.Max(0.02f, (high - low) * 0.04f);
            var lowFound = false;
            var highFound = false;
            var lowBounds = new Bounds(Vector3.zero, Vector3.zero);
            var highBounds = new Bounds(Vector3.zero, Vector3.zero);

            foreach (var vertex in vertices)
            {
                var coordinate = GetAxisCoordinate(vertex, axis);
                // These are two separate ifs, so on a very short mesh, for example a length of
                // 0.03 with a 0.02 band, one vertex can fall in both clusters.
                if (coordinate <= low + band)
                {
                    if (!lowFound) { lowBounds = new Bounds(vertex, Vector3.zero); lowFound = true; }
                    else lowBounds.Encapsulate(vertex);
                }
                if (coordinate >= high - band)
                {
                    if (!highFound) { highBounds = new Bounds(vertex, Vector3.zero); highFound = true; }
                    else highBounds.Encapsulate(vertex);
                }
            }

            if (!lowFound || !highFound)
            {
                first = second = Vector3.zero;
                return false;
            }

            // Taking each cluster's center puts the point on the rope's centerline rather than its
            // outer surface. The axis coordinate is then pinned to the extreme. For example, end
            // vertices at x ±0.05 around 0.3 give x 0.3 at y = low.
            first = lowBounds.center;
            second = highBounds.center;
            SetAxisCoordinate(ref first, axis, low);
            SetAxisCoordinate(ref second, axis, high);
            return true;
        }

        /// <summary>
        /// Axis 0 reads x, axis 1 reads y, and any other value reads z.
        /// </summary>
        private static float GetAxisCoordinate(Vector3 value, int axis)
        {
            return axis == 0 ? value.x : axis == 1 ? value.y : value.z;
        }

        /// <summary>
        /// Uses the same axis mapping as GetAxisCoordinate, writing into the caller's vector
        /// through ref.
        /// </summary>
        private static void SetAxisCoordinate(ref Vector3 value, int axis, float coordinate)
        {
            if (axis == 0) value.x = coordinate;
            else if (axis == 1) value.y = coordinate;
            else value.z = coordinate;
        }

        /// <summary>
        /// Gives the piece four structural corner snap points: bottom and top at both ends
        /// of its longer horizontal axis.
        /// </summary>
        private void AddTimberKneeSnapPoints(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            var bounds = CalculateLocalRendererBounds(prefab);
            ClearDirectSnapPoints(prefab);

            // Corner points at both ends of the longer horizontal axis, centered on the other one.
            if (bounds.size.x >= bounds.size.z)
            {
                // Order: 0 is bottom and 1 is top at the min end; 2 is bottom and 3 is top at the
                // max end.
                CreateDirectSnapPoint(prefab, 0, new Vector3(bounds.min.x, bounds.min.y, bounds.center.z));
                CreateDirectSnapPoint(prefab, 1, new Vector3(bounds.min.x, bounds.max.y, bounds.center.z));
                CreateDirectSnapPoint(prefab, 2, new Vector3(bounds.max.x, bounds.min.y, bounds.center.z));
                CreateDirectSnapPoint(prefab, 3, new Vector3(bounds.max.x, bounds.max.y, bounds.center.z));
            }
            else
            {
                CreateDirectSnapPoint(prefab, 0, new Vector3(bounds.center.x, bounds.min.y, bounds.min.z));
                CreateDirectSnapPoint(prefab, 1, new Vector3(bounds.center.x, bounds.max.y, bounds.min.z));
                CreateDirectSnapPoint(prefab, 2, new Vector3(bounds.center.x, bounds.min.y, bounds.max.z));
                CreateDirectSnapPoint(prefab, 3, new Vector3(bounds.center.x, bounds.max.y, bounds.max.z));
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Added four structural corner snap points to " + prefabName + ".");
            }
        }

        /// <summary>
        /// Strips every direct snap-point child from a loaded prefab; it logs only when something
        /// was removed.
        /// </summary>
        private void RemoveSnapPoints(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            var removed = ClearDirectSnapPoints(prefab);
            if (_logChanges.Value && removed > 0)
            {
                Logger.LogInfo("Removed " + removed + " snap points from excluded piece " + prefabName + ".");
            }
        }

        /// <summary>
        /// Removes direct children tagged snappoint whatever their names and returns the count;
        /// deeper descendants are untouched. Collecting first avoids skipping children as indexes
        /// shift.
        /// </summary>
        private static int ClearDirectSnapPoints(GameObject prefab)
        {
            var points = new List<Transform>();
            for (var i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    points.Add(child);
                }
            }

            foreach (var point in points)
            {
                UnityEngine.Object.DestroyImmediate(point.gameObject);
            }

            return points.Count;
        }

        /// <summary>
        /// Creates a snappoint-tagged child named by index at the given root-local position with
        /// identity rotation and default scale. Calling it twice with the same index yields two
        /// children with the same name, so callers clear first.
        /// </summary>
        private static void CreateDirectSnapPoint(GameObject prefab, int index, Vector3 localPosition)
        {
            var point = new GameObject("Mivorio_SnapPoint_" + index)
            {
                tag = "snappoint"
            };
            point.transform.SetParent(prefab.transform, false);
            point.transform.localPosition = localPosition;
            point.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Replaces all direct snap points with one point at the top center of the renderer bounds,
        /// for example (0, 2, 0) for a bounds center of (0, 1, 0) and a height of 2.
        /// </summary>
        private void AddSnapPointAtTop(string prefabName)
        {
            var prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            // The bounds are measured before the old points are removed.
            var bounds = CalculateLocalRendererBounds(prefab);
            var existingPoints = new List<Transform>();
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    existingPoints.Add(child);
                }
            }

            foreach (var existing in existingPoints)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }

            var point = new GameObject("Mivorio_SnapPoint_0")
            {
                tag = "snappoint"
            };
            point.transform.SetParent(prefab.transform, false);
            point.transform.localPosition = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);

            if (_logChanges.Value)
            {
                Logger.LogInfo("Added a snap point at the top of " + prefabName + ".");
            }
        }
    }
