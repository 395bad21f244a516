/*
 * Prepares vegetation and custom build-piece prefabs at runtime by rewriting their materials,
 * geometry, colliders and effect lists. Material passes walk every renderer's shared materials:
 * they move Standard-shader materials onto a custom vegetation shader, set wind-sway, ripple and
 * alpha-cutoff values, and turn off back-face culling. The geometry helpers clone an inactive
 * vanilla template, copy a new model's mesh, materials and scale into a named child slot, and then
 * rebuild that slot's colliders from the copied mesh. The collider builders read the slot's
 * current mesh and scale, so they give results for the new model only after a swap on the same
 * slot. The effect helpers rebuild place, hit and destroyed EffectLists from config, name-keyed
 * tables or vanilla pieces, and mix sounds from one source with visuals from another.
 */
using System;
using System.Collections.Generic;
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
        /// Sets wind and ripple shader values on every material under the prefab, including
        /// inactive children. A material counts as trunk when its name, with any " (Instance)"
        /// suffix removed, is in trunkMaterialNames. Trunks get the trunk sway pair and zero
        /// ripple. Every other material gets the leaf sway, ripple and deadzone values. Each value
        /// is written only if the material's shader exposes that property, so materials on other
        /// shaders pass through unchanged.
        /// </summary>
        private void ApplyVegetationWindSwayByMaterialName(
            UnityEngine.GameObject prefab,
            HashSet<string> trunkMaterialNames,
            float trunkSwayDistance,
            float trunkSwaySpeed,
            float leafSwayDistance,
            float leafSwaySpeed,
            float leafRippleDistance,
            float leafRippleSpeed,
            float leafRippleDeadzoneMin,
            float leafRippleDeadzoneMax,
            float height = 35f)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // sharedMaterials yields the materials themselves rather than per-renderer
                // instances, so every renderer and prefab using one of these materials sees the
                // new values.
                foreach (var sharedMaterial in renderer.sharedMaterials)
                {
                    if (sharedMaterial == null)
                        continue;

                    // The prefix test is case-insensitive, so it matches "Standard" and any shader
                    // whose name begins with it, such as "Standard (Specular setup)".
                    if (sharedMaterial.shader != null
                        && sharedMaterial.shader.name.StartsWith("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        // The grass shader is used only when the vegetation shader lookup returns
                        // null. If both are null, the material keeps its Standard shader but still
                        // receives any sway values that shader exposes.
                        UnityEngine.Shader vegShader = FindCachedShader("Custom/Vegetation")
                                                    ?? FindCachedShader("Custom/Grass");
                        if (vegShader != null)
                        {
                            // The main texture is read before the shader changes and written back
                            // afterwards, so the material keeps its albedo texture under the new
                            // shader's main-texture slot.
                            UnityEngine.Texture texture = sharedMaterial.mainTexture;
                            sharedMaterial.shader = vegShader;
                            sharedMaterial.mainTexture = texture;
                            if (sharedMaterial.HasProperty("_EmissionColor"))
                                sharedMaterial.SetColor("_EmissionColor", UnityEngine.Color.black);
                        }
                    }

                    // Example: "Bark (Instance)" becomes "Bark", and if the set holds "Bark" the
                    // material is treated as trunk. With an empty set, every material counts as
                    // leaf.
                    bool isTrunk = trunkMaterialNames.Contains(sharedMaterial.name.Replace(" (Instance)", ""));
                    float swayDistance = isTrunk ? trunkSwayDistance : leafSwayDistance;
                    float swaySpeed = isTrunk ? trunkSwaySpeed : leafSwaySpeed;
                    if (sharedMaterial.HasProperty("_SwayDistance"))
                        sharedMaterial.SetFloat("_SwayDistance", swayDistance);
                    if (sharedMaterial.HasProperty("_SwaySpeed"))
                        sharedMaterial.SetFloat("_SwaySpeed", swaySpeed);
                    if (sharedMaterial.HasProperty("_Height"))
                        sharedMaterial.SetFloat("_Height", height);
                    // Trunks get zero ripple distance and speed, so only the sway settings move
                    // them.
                    if (sharedMaterial.HasProperty("_RippleDistance"))
                        sharedMaterial.SetFloat("_RippleDistance", isTrunk ? 0f : leafRippleDistance);
                    if (sharedMaterial.HasProperty("_RippleSpeed"))
                        sharedMaterial.SetFloat("_RippleSpeed", isTrunk ? 0f : leafRippleSpeed);
                    // Trunk materials never receive deadzone values and keep whatever their shader
                    // already holds.
                    if (!isTrunk)
                    {
                        if (sharedMaterial.HasProperty("_RippleDeadzoneMin"))
                            sharedMaterial.SetFloat("_RippleDeadzoneMin", leafRippleDeadzoneMin);
                        if (sharedMaterial.HasProperty("_RippleDeadzoneMax"))
                            sharedMaterial.SetFloat("_RippleDeadzoneMax", leafRippleDeadzoneMax);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one alpha-cutoff value to every non-trunk material under the prefab that exposes
        /// _Cutoff, using the same " (Instance)"-stripped name test as the wind-sway pass.
        /// </summary>
        private static void SetLeafMaterialCutoff(
            UnityEngine.GameObject prefab,
            HashSet<string> trunkMaterialNames,
            float cutoff)
        {
            if (prefab == null)
                return;

            // Passing true includes inactive children, so renderers on disabled LOD or variant
            // objects are also covered.
            foreach (var renderer in prefab.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                foreach (var sharedMaterial in renderer.sharedMaterials)
                {
                    if (sharedMaterial == null)
                        continue;

                    bool isTrunk = trunkMaterialNames.Contains(sharedMaterial.name.Replace(" (Instance)", string.Empty));
                    // Trunk materials are skipped, so bark keeps its own cutoff while leaf cards
                    // take the shared threshold.
                    if (!isTrunk && sharedMaterial.HasProperty("_Cutoff"))
                        sharedMaterial.SetFloat("_Cutoff", cutoff);
                }
            }
        }

        /// <summary>
        /// Turns off back-face culling on every material that has a non-zero _Cull value. In
        /// Unity's CullMode, 0 is Off, so both faces render.
        /// </summary>
        private void MakeMaterialsDoubleSided(UnityEngine.GameObject prefab)
        {
            if (prefab == null)
                return;

            // Counts materials changed across all renderers, not renderers, and is used only for
            // the log line.
            int changed = 0;
            foreach (var r in prefab.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // The sharedMaterials getter returns an array copy, so edits to this array only
                // take effect once it is assigned back below.
                UnityEngine.Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    UnityEngine.Material m = mats[i];
                    if (m == null)
                        continue;
                    // Materials whose _Cull is already 0, or that lack the property, are left in
                    // the array unchanged.
                    if (m.HasProperty("_Cull") && m.GetFloat("_Cull") != 0f)
                    {
                        // Never mutate a shared material in place: flip a
                        // private clone's copy and leave the shared asset
                        // untouched.
                        if (!m.name.EndsWith("_MivorioPrivate", StringComparison.Ordinal))
                        {
                            // The clone gets a "_MivorioPrivate" suffix. On a later pass, a
                            // material already carrying that suffix is edited in place instead of
                            // being cloned again, so repeated passes do not stack copies.
                            var privateMat = new UnityEngine.Material(m);
                            privateMat.name = m.name + "_MivorioPrivate";
                            mats[i] = privateMat;
                            m = privateMat;
                        }
                        // This runs for both new clones and existing private materials, and each
                        // counts once toward the change count.
                        m.SetFloat("_Cull", 0f);
                        changed++;
                    }
                }
                // The array is written back even when nothing in it changed.
                r.sharedMaterials = mats;
            }

            // The log line needs both the config switch and at least one changed material.
            if (_logChanges.Value && changed > 0)
                base.Logger.LogInfo($"Made {changed} material(s) double-sided on {prefab.name}.");
        }

        /// <summary>
        /// Looks for materials on the shader named exactly "Standard" that use blend mode 2 or 3,
        /// and moves each one onto the vegetation shader, falling back to the grass shader, before
        /// passing it to ConfigureVegetationMaterial. The four counters only feed the summary log.
        /// </summary>
        private void FixCustomTreeMaterials(UnityEngine.GameObject prefab)
        {
            if (prefab == null)
                return;

            int total = 0;
            int standardCount = 0;
            int fadeCount = 0;
            int remappedCount = 0;

            // Inactive children are scanned too, so every LOD renderer is counted.
            foreach (var renderer in prefab.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                foreach (var sharedMaterial in renderer.sharedMaterials)
                {
                    if (sharedMaterial == null
                        || sharedMaterial.shader == null)
                        continue;

                    // total counts every non-null material with a shader, including ones the later
                    // checks skip.
                    ++total;

                    // This is an exact, case-sensitive match, unlike the prefix test in the
                    // wind-sway pass. "Standard (Specular setup)" is therefore counted in total
                    // but not here.
                    if (sharedMaterial.shader.name != "Standard")
                        continue;

                    ++standardCount;

                    if (!sharedMaterial.HasProperty("_Mode"))
                        continue;

                    float mode = sharedMaterial.GetFloat("_Mode");
                    // 2 = Fade, 3 = Transparent
                    if (mode != 2f && mode != 3f)
                        continue;

                    ++fadeCount;

                    // The shader is looked up for each material. When both lookups return null,
                    // the material keeps Standard and is still configured with remapped set to
                    // false.
                    UnityEngine.Shader replacement = FindCachedShader("Custom/Vegetation")
                                                  ?? FindCachedShader("Custom/Grass");
                    bool remapped = replacement != null;
                    if (remapped)
                    {
                        // The texture is kept for the same reason as in the wind-sway pass: it
                        // must survive the shader assignment.
                        UnityEngine.Texture keepTexture = sharedMaterial.mainTexture;
                        sharedMaterial.shader = replacement;
                        sharedMaterial.mainTexture = keepTexture;
                        ++remappedCount;
                    }

                    // This call runs for every Fade or Transparent material. The remapped flag
                    // tells it whether the shader was actually replaced.
                    ConfigureVegetationMaterial(sharedMaterial, remapped);
                }
            }

            // Example summary: 6 scanned, 4 on Standard, 2 in Fade/Transparent mode, 2 remapped.
            if (_logChanges.Value)
                base.Logger.LogInfo($"[FADEFIX] {prefab.name}: {total} material(s) scanned, {standardCount} on Standard shader, {fadeCount} in Fade/Transparent mode, {remappedCount} remapped to a custom shader.");
        }

        // Clones a vanilla template while it is inactive and parks the clone
        // under the runtime prefab container at the local origin.
        private UnityEngine.GameObject CloneVanillaTemplatePrefab(UnityEngine.GameObject template, string newName)
        {
            // The template is deactivated before Instantiate, so the copy is created inactive and
            // does not wake its components while still a bare copy.
            bool wasActive = template.activeSelf;
            template.SetActive(false);

            UnityEngine.GameObject clone;
            try
            {
                // The finally block restores the template's own active state even if Instantiate
                // throws. A template that was already inactive stays inactive.
                clone = UnityEngine.Object.Instantiate(template);
            }
            finally
            {
                template.SetActive(wasActive);
            }

            clone.name = newName;

            // The clone is already inactive from the template. This call makes that explicit
            // before it is re-parented.
            clone.SetActive(false);

            // Passing false for worldPositionStays means the reset values below are local to the
            // container: origin, no rotation, unit scale.
            clone.transform.SetParent(_runtimePrefabContainer.transform, false);
            clone.transform.localPosition = UnityEngine.Vector3.zero;
            clone.transform.localRotation = UnityEngine.Quaternion.identity;
            clone.transform.localScale    = UnityEngine.Vector3.one;
            // Setting activeSelf to true happens only after parenting and reset, so the clone
            // first activates in its final place in the hierarchy.
            clone.SetActive(true);

            return clone;
        }

        /// <summary>
        /// Copies the first MeshFilter's mesh and the first MeshRenderer's materials found anywhere
        /// under newModelWrapper onto the child of root named childName, and copies that filter's
        /// local scale. A missing slot or source logs a warning and changes nothing. The slot's
        /// position and rotation are kept.
        /// </summary>
        private void SwapTreeMeshChild(UnityEngine.GameObject root, string childName, UnityEngine.GameObject newModelWrapper, bool resizeMeshCollider)
        {
            UnityEngine.GameObject slot = FindChildByName(root, childName);
            if (slot == null)
            {
                base.Logger.LogWarning($"{root.name} has no child named {childName} to receive the swapped mesh.");
                return;
            }

            // The filter and renderer are searched independently, including inactive children. If
            // the wrapper has several meshes, these two can come from different children.
            UnityEngine.MeshFilter sourceFilter = newModelWrapper.GetComponentInChildren<UnityEngine.MeshFilter>(true);
            UnityEngine.MeshRenderer sourceRenderer = newModelWrapper.GetComponentInChildren<UnityEngine.MeshRenderer>(true);
            if (sourceFilter == null || sourceRenderer == null)
            {
                base.Logger.LogWarning($"{newModelWrapper.name} has no mesh to copy onto {childName}.");
                return;
            }

            // Either component may be missing on the slot. Each copy below is skipped
            // independently, so a slot without a renderer still gets the new mesh.
            UnityEngine.MeshFilter slotFilter = slot.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.MeshRenderer slotRenderer = slot.GetComponent<UnityEngine.MeshRenderer>();

            if (slotFilter != null)
                slotFilter.sharedMesh = sourceFilter.sharedMesh;
            if (slotRenderer != null)
                slotRenderer.sharedMaterials = sourceRenderer.sharedMaterials;

            // Only the filter's own local scale is copied, not the scale of its parents in the
            // wrapper.
            slot.transform.localScale = sourceFilter.transform.localScale;

            // Let the slot's MeshCollider follow the replacement mesh so its
            // bounds match the new model.
            if (resizeMeshCollider)
            {
                // Without this option, an existing MeshCollider keeps the old mesh and no longer
                // matches the visuals.
                UnityEngine.MeshCollider slotCollider = slot.GetComponent<UnityEngine.MeshCollider>();
                if (slotCollider != null)
                    slotCollider.sharedMesh = sourceFilter.sharedMesh;
            }
        }

        // Tree-only collider shape. ColliderPart_* child meshes of the source
        // model become mesh colliders; otherwise a single root capsule is
        // sized from the wood mesh's bounds.
        // heightFraction (0-1] trims that height from the trunk's bottom up
        // (default 1.0 keeps the full wood-mesh height).
        private void ApplyTrunkOnlyTreeCollider(
            UnityEngine.GameObject root,
            string childName,
            UnityEngine.GameObject sourceModelWrapper,
            float trunkWidthFraction,
            float heightFraction = 1f)
        {
            // A missing slot returns silently, with no warning, unlike the swap helpers.
            UnityEngine.GameObject slot = FindChildByName(root, childName);
            if (slot == null)
                return;

            // The slot's mesh collider is removed before the mesh check below, so it is gone even
            // when no new collider is built. DestroyImmediate makes the removal take effect now
            // rather than at the end of the frame.
            UnityEngine.MeshCollider slotMeshCollider = slot.GetComponent<UnityEngine.MeshCollider>();
            if (slotMeshCollider != null)
                UnityEngine.Object.DestroyImmediate(slotMeshCollider);

            // The capsule is sized from this slot mesh, which after a swap is the new model's
            // mesh.
            UnityEngine.MeshFilter visualFilter = slot.GetComponent<UnityEngine.MeshFilter>();
            if (visualFilter == null || visualFilter.sharedMesh == null)
                return;

            UnityEngine.Vector3 slotScale = slot.transform.localScale;

            // Prefer explicit ColliderPart_* child meshes first.
            System.Collections.Generic.List<UnityEngine.MeshFilter> authoredParts =
                new System.Collections.Generic.List<UnityEngine.MeshFilter>();
            // Every transform under the wrapper, including inactive ones, whose name starts with
            // "ColliderPart_" in any case and that has a mesh adds one MeshCollider to the slot.
            foreach (UnityEngine.Transform t in sourceModelWrapper.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                if (!t.name.StartsWith("ColliderPart_", StringComparison.OrdinalIgnoreCase))
                    continue;
                UnityEngine.MeshFilter mf = t.GetComponent<UnityEngine.MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    authoredParts.Add(mf);
            }
            // When any authored parts exist, no capsule is added. Their meshes are used in the
            // slot's own space, without the parts' transforms.
            if (authoredParts.Count > 0)
            {
                foreach (UnityEngine.MeshFilter mf in authoredParts)
                {
                    UnityEngine.MeshCollider mc = slot.AddComponent<UnityEngine.MeshCollider>();
                    mc.sharedMesh = mf.sharedMesh;
                }
                return;
            }

            // Bounds are in the mesh's local space, before the slot's scale.
            UnityEngine.Bounds meshBounds = visualFilter.sharedMesh.bounds;

            // Sizes are measured with the slot's scale; the capsule's centre, height and radius
            // are set in the slot's own space, which that scale then takes to the world.
            UnityEngine.Vector3 worldSize = UnityEngine.Vector3.Scale(meshBounds.size, slotScale);
            // A "TrunkAnchor" child of the wrapper replaces only the X and Z of the centre. Y
            // stays at the mesh-bounds centre, so the anchor moves the trunk sideways, not up or
            // down.
            UnityEngine.Vector3 center = meshBounds.center;
            UnityEngine.GameObject trunkAnchor = FindChildByName(sourceModelWrapper, "TrunkAnchor");
            if (trunkAnchor != null)
            {
                UnityEngine.Vector3 anchor = trunkAnchor.transform.localPosition;
                center.x = anchor.x;
                center.z = anchor.z;
            }
            // The clamped value below is treated as a trunk width and halved for the capsule
            // radius.
            UnityEngine.Vector3 visualSize = worldSize;

            // Example: bounds (2, 10, 2) at scale 1.5 give (3, 15, 3). With a fraction of 0.3, the
            // width is min(3, 3) × 0.3 = 0.9, which lies inside the 0.2 to 1.5 clamp.
            float radius = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.Min(visualSize.x, visualSize.z) * trunkWidthFraction,
                0.2f,
                1.5f);

            // Added to the slot itself, not to root, so the capsule follows the slot's transform.
            UnityEngine.CapsuleCollider trunkCapsule = slot.AddComponent<UnityEngine.CapsuleCollider>();
            trunkCapsule.direction = 1; // Y-axis
            // Continuing the example: 0.9 × 0.5 / 1.5 gives a local radius of 0.3, which the
            // slot's 1.5 scale brings back to 0.45 in the world.
            trunkCapsule.radius = radius * 0.5f / UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(slotScale.x), UnityEngine.Mathf.Abs(slotScale.z));
            float heightScale = UnityEngine.Mathf.Abs(slotScale.y);
            // Values of 1 or more keep the full height. Anything below 1 is clamped to 0–1 in the
            // trimmed branch.
            if (heightFraction >= 1f)
            {
                // Keep the full mesh height.
                trunkCapsule.height = UnityEngine.Mathf.Max(visualSize.y, radius) / heightScale;
                trunkCapsule.center = center;
            }
            else
            {
                // Trim height from the mesh's bottom up, keeping its bottom
                // fixed at the original visual bottom.
                float visualBottomY = meshBounds.min.y;
                // A zero or negative fraction gives a height of zero before the width floor below,
                // so the capsule is never shorter than the trunk width.
                float fraction = UnityEngine.Mathf.Clamp01(heightFraction);
                float trimmedHeight = UnityEngine.Mathf.Max(visualSize.y * fraction, radius);
                trunkCapsule.height = trimmedHeight / heightScale;
                // Example: a fraction of 0.5 on the 15-unit trunk gives a trimmed height of 7.5, a
                // local height of 5, and a centre of min.y + 2.5. That places the capsule's bottom
                // at min.y in local space.
                trunkCapsule.center = new UnityEngine.Vector3(center.x, visualBottomY + (trimmedHeight * 0.5f / heightScale), center.z);
            }
        }

        /// <summary>
        /// Like SwapTreeMeshChild, this copies the mesh, materials and scale onto a named log slot.
        /// It then refits an existing CapsuleCollider along the mesh's longest axis and spreads the
        /// root TreeLog's sub-log points along that axis. With no capsule on the slot, only the
        /// visuals change.
        /// </summary>
        private void SwapTreeLogMeshChild(
            UnityEngine.GameObject root,
            string childName,
            UnityEngine.GameObject newModelWrapper)
        {
            // A missing slot or source mesh logs a warning and leaves the log prefab untouched.
            UnityEngine.GameObject slot = FindChildByName(root, childName);
            if (slot == null)
            {
                base.Logger.LogWarning($"{root.name} has no child named {childName} to receive the swapped log mesh.");
                return;
            }

            // As in the tree swap, the first filter and the first renderer are found
            // independently, including inactive children.
            UnityEngine.MeshFilter sourceFilter = newModelWrapper.GetComponentInChildren<UnityEngine.MeshFilter>(true);
            UnityEngine.MeshRenderer sourceRenderer = newModelWrapper.GetComponentInChildren<UnityEngine.MeshRenderer>(true);
            if (sourceFilter == null || sourceRenderer == null)
            {
                base.Logger.LogWarning($"{newModelWrapper.name} has no mesh to copy onto {childName}.");
                return;
            }

            UnityEngine.MeshFilter slotFilter = slot.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.MeshRenderer slotRenderer = slot.GetComponent<UnityEngine.MeshRenderer>();

            if (slotFilter != null)
                slotFilter.sharedMesh = sourceFilter.sharedMesh;
            if (slotRenderer != null)
                slotRenderer.sharedMaterials = sourceRenderer.sharedMaterials;

            // The slot's scale is replaced before the capsule is sized. The sizes below are
            // measured with the same scale and divided back by it, since the slot applies it.
            slot.transform.localScale = sourceFilter.transform.localScale;

            // Resize the slot's capsule along the new mesh's longest axis and
            // spread the log's sub-log points along that axis.
            UnityEngine.CapsuleCollider slotCapsule = slot.GetComponent<UnityEngine.CapsuleCollider>();
            // The bounds use the swapped-in mesh, so the fit matches what is now drawn.
            if (slotCapsule != null &&
                sourceFilter.sharedMesh != null)
            {
                // These bounds are in the mesh's local space. The scaled world size decides which
                // axis is longest.
                UnityEngine.Bounds bounds = sourceFilter.sharedMesh.bounds;
                UnityEngine.Vector3 scale = sourceFilter.transform.localScale;
                UnityEngine.Vector3 worldSize = UnityEngine.Vector3.Scale(bounds.size, scale);
                // Ties prefer X, then Y: Y needs to be strictly longer than X, and Z needs to be
                // strictly longer than both. Example: a size of (0.5, 0.6, 4) picks Z, giving a
                // length of 4 and cross sizes of 0.5 and 0.6.
                int longAxis = 0;
                if (worldSize.y > worldSize.x && worldSize.y >= worldSize.z)
                    longAxis = 1;
                else if (worldSize.z > worldSize.x && worldSize.z > worldSize.y)
                    longAxis = 2;
                // The other two axes are taken cyclically, so for Z they are X then Y.
                float length = worldSize[longAxis];
                float crossA = worldSize[(longAxis + 1) % 3];
                float crossB = worldSize[(longAxis + 2) % 3];
                // The radius is half the thinner cross size, with a floor of 0.05. In the example
                // that is 0.25.
                float radius = UnityEngine.Mathf.Max(0.05f, UnityEngine.Mathf.Min(crossA, crossB) * 0.5f);
                slotCapsule.direction = longAxis;
                // Dividing by the larger of the two cross scales keeps the world radius no wider
                // than the thinner side on a non-uniformly scaled slot.
                slotCapsule.radius = radius / UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(scale[(longAxis + 1) % 3]), UnityEngine.Mathf.Abs(scale[(longAxis + 2) % 3]));
                // The height is at least the diameter, so a short, thick mesh still forms a valid
                // capsule. In the example it is max(4, 0.5) = 4.
                slotCapsule.height = UnityEngine.Mathf.Max(length, radius * 2f) / UnityEngine.Mathf.Abs(scale[longAxis]);
                // The bounds centre is in the same local space as the capsule, so it is used
                // without conversion.
                slotCapsule.center = bounds.center;

                // Sub-log points are only moved when the capsule branch ran and the root has a
                // TreeLog with at least one point. Null entries are skipped.
                TreeLog treeLog = root.GetComponent<TreeLog>();
                if (treeLog != null &&
                    treeLog.m_subLogPoints != null &&
                    treeLog.m_subLogPoints.Length > 0)
                {
                    // The step along the long axis is divided by the slot's scale, which
                    // TransformPoint below applies again, so the spread keeps the world length.
                    UnityEngine.Vector3 axis = UnityEngine.Vector3.zero;
                    // The divisor is the signed scale, so a mirrored axis is undone too when
                    // TransformPoint applies the scale again.
                    axis[longAxis] = 1f / scale[longAxis];
                    UnityEngine.Transform[] subPoints = treeLog.m_subLogPoints;
                    int count = subPoints.Length;
                    for (int i = 0; i < count; i++)
                    {
                        UnityEngine.Transform point = subPoints[i];
                        if (point == null)
                            continue;
                        // For 3 points, normalized is −0.5, 0 and 0.5. A single point sits at the
                        // centre.
                        float normalized = count == 1 ? 0f : ((float)i / (count - 1)) - 0.5f;
                        UnityEngine.Vector3 local = slotCapsule.center + (axis * (normalized * length * 0.5f));
                        // The offset is normalized × length × 0.5, so with a length of 4 the three
                        // points land 1 unit either side of the centre and at the centre. They
                        // cover the middle half of the log, not its ends.
                        point.position = slot.transform.TransformPoint(local);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a prefab name to a fixed build-menu category: vegetation to BuildingWorkbench,
        /// heavy builds to BuildingStonecutter, and furniture to Furniture.
        /// </summary>
        private static Piece.PieceCategory GetForcedCategory(string prefabName, Piece.PieceCategory fallback)
        {
            // The sets are checked in this order, so a name in several sets takes the first match.
            // Names in none of them keep the fallback.
            if (VegetationPrefabNames.Contains(prefabName))
                return Piece.PieceCategory.BuildingWorkbench;
            // Reached only for names not in the vegetation set.
            if (HeavyBuildPrefabNames.Contains(prefabName))
                return Piece.PieceCategory.BuildingStonecutter;
            if (FurniturePrefabNames.Contains(prefabName))
                return Piece.PieceCategory.Furniture;
            return fallback;
        }

        // Heavy builds get the configured destroyed VFX/SFX and an extra build
        // SFX on placement; hammer build SFX are dropped from their place effects.
        private void ConfigureHeavyBuildDestroyedEffects(UnityEngine.GameObject prefab)
        {
            // The config switch is checked first, so when it is off nothing is looked up. Only
            // names in the heavy-build set with a WearNTear are changed.
            if (!_replaceHeavyBuildDestroyedEffects.Value)
                return;
            if (prefab == null || !HeavyBuildPrefabNames.Contains(prefab.name))
                return;

            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear == null)
                return;

            // Either prefab can be missing on its own. Only the ones found go into the new
            // destroyed list.
            UnityEngine.GameObject vfxPrefab = FindZNetPrefab(_heavyBuildDestroyedVfx.Value);
            UnityEngine.GameObject sfxPrefab = FindZNetPrefab(_heavyBuildDestroyedSfx.Value);

            var destroyedEffects = new List<EffectList.EffectData>();
            if (vfxPrefab != null)
                destroyedEffects.Add(new EffectList.EffectData { m_prefab = vfxPrefab, m_enabled = true, m_variant = -1 });
            if (sfxPrefab != null)
                destroyedEffects.Add(new EffectList.EffectData { m_prefab = sfxPrefab, m_enabled = true, m_variant = -1 });
            // If neither is found, the existing destroyed effect is left as it was rather than
            // cleared.
            if (destroyedEffects.Count > 0)
                wearNTear.m_destroyedEffect = new EffectList { m_effectPrefabs = destroyedEffects.ToArray() };

            // The place effect is rebuilt only when the piece exists and the configured build
            // sound is found.
            Piece piece = prefab.GetComponent<Piece>();
            UnityEngine.GameObject buildSfxPrefab = FindZNetPrefab(_heavyBuildBuildSfx.Value);
            if (piece != null && buildSfxPrefab != null)
            {
                // Existing entries are kept in order, except null entries, entries with a null
                // prefab, and prefabs whose names start with "sfx_build_hammer_" in any case. The
                // configured sound is appended after them.
                var placeEffects = new List<EffectList.EffectData>();
                if (piece.m_placeEffect != null && piece.m_placeEffect.m_effectPrefabs != null)
                    foreach (EffectList.EffectData existing in piece.m_placeEffect.m_effectPrefabs)
                        // Drop the hammer SFX if a template carries one.
                        if (existing != null && existing.m_prefab != null
                            && !existing.m_prefab.name.StartsWith("sfx_build_hammer_", StringComparison.OrdinalIgnoreCase))
                            placeEffects.Add(existing);
                placeEffects.Add(new EffectList.EffectData { m_prefab = buildSfxPrefab, m_enabled = true, m_variant = -1 });
                piece.m_placeEffect = new EffectList { m_effectPrefabs = placeEffects.ToArray() };
            }
        }

        /// <summary>
        /// Copies material type and support flag from the stone_floor_2x2 WearNTear onto
        /// heavy-build prefabs, and turns off noSupportWear so they lose health without support.
        /// </summary>
        private void ConfigureHeavyBuildStructuralSupport(UnityEngine.GameObject prefab)
        {
            if (prefab == null)
                return;
            if (!HeavyBuildPrefabNames.Contains(prefab.name))
                return;

            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear == null)
                return;

            // The template component is cached in a field after the first successful lookup. While
            // it stays null, each call tries the lookup again.
            if (_stoneFloorTemplateWearNTear == null)
            {
                UnityEngine.GameObject templatePrefab = FindZNetPrefab("stone_floor_2x2");
                _stoneFloorTemplateWearNTear = templatePrefab != null
                    ? templatePrefab.GetComponent<WearNTear>()
                    : null;
            }
            // Without a template, the prefab is left unchanged and a later call can still apply
            // the settings.
            if (_stoneFloorTemplateWearNTear == null)
            {
                // This flag keeps the warning to one log line across all retries.
                if (_logChanges.Value && !_loggedMissingStoneFloorWarning)
                {
                    _loggedMissingStoneFloorWarning = true;
                    base.Logger.LogWarning("Could not find stone_floor_2x2 to copy structural support settings from (will retry on a later pass).");
                }
                return;
            }

            // Only these three fields change. Other WearNTear settings, such as health, keep the
            // prefab's own values.
            WearNTear template = _stoneFloorTemplateWearNTear;
            wearNTear.m_materialType = template.m_materialType;
            wearNTear.m_supports = template.m_supports;
            wearNTear.m_noSupportWear = false;

            if (_logChanges.Value)
                base.Logger.LogInfo($"Applied stone_floor_2x2 structural support " +
                    $"(material={wearNTear.m_materialType}, noSupportWear=false) to {prefab.name}.");
        }

        /// <summary>
        /// Rebuilds place and destroyed effects from a profile looked up by prefab name. Prefabs
        /// without a profile are skipped.
        /// </summary>
        private void ConfigureRuntimeEffects(UnityEngine.GameObject prefab)
        {
            if (prefab == null)
                return;
            if (!EffectProfilesByPrefab.TryGetValue(prefab.name, out EffectProfile profile))
                return;

            Piece piece = prefab.GetComponent<Piece>();
            // A null BuildSfx leaves the existing place effect alone. Otherwise the new list
            // starts with the chest placement visual, followed by each profile sound.
            if (piece != null && profile.BuildSfx != null)
            {
                var buildPrefabNames = new List<string> { "vfx_Place_chest" };
                if (profile.BuildSfx != null)
                    buildPrefabNames.AddRange(profile.BuildSfx);
                piece.m_placeEffect = CreateEffectList(buildPrefabNames.ToArray());
            }

            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null && profile.DestroySfx != null)
            {
                // The destroyed list follows the same pattern, with the sawdust visual first and
                // profile sounds after it. Names in the metal-blocked set also get
                // sfx_metal_blocked at the end.
                var destroyPrefabNames = new List<string> { "vfx_SawDust" };
                if (profile.DestroySfx != null)
                    destroyPrefabNames.AddRange(profile.DestroySfx);
                if (AdditionalMetalBlockedDestroySoundPrefabs.Contains(prefab.name))
                    destroyPrefabNames.Add("sfx_metal_blocked");
                wearNTear.m_destroyedEffect = CreateEffectList(destroyPrefabNames.ToArray());
            }
        }

        /// <summary>
        /// Resolves each name through FindAnyPrefab and wraps the ones found as enabled entries
        /// with variant −1. Missing names are skipped, so the result can be shorter than the input
        /// or empty, but it is never null.
        /// </summary>
        private EffectList CreateEffectList(params string[] prefabNames)
        {
            var effects = new List<EffectList.EffectData>();
            foreach (string prefabName in prefabNames)
            {
                // A missing name is only logged when change logging is on. The caller's next pass
                // rebuilds the list, which is when the name is retried.
                UnityEngine.GameObject effectPrefab = FindAnyPrefab(prefabName);
                if (effectPrefab == null)
                {
                    if (_logChanges.Value)
                        base.Logger.LogInfo($"Requested effect prefab was not found (will retry on a later pass): {prefabName}");
                    continue;
                }

                effects.Add(new EffectList.EffectData
                {
                    m_prefab = effectPrefab,
                    m_enabled = true,
                    m_variant = -1,
                });
            }

            // Entries keep the order of the names passed in, minus any that were not found.
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        // Copies place/hit/destroyed effects from vanilla reference pieces;
        // skeleton pieces mix sounds and visuals from several vanilla sources.
        private void ConfigureVanillaReferenceEffects(UnityEngine.GameObject targetPrefab)
        {
            // Does nothing when the vanilla-effect switch is off.
            if (!_copyVanillaPieceEffects.Value)
                return;
            if (targetPrefab == null)
                return;

            // The four skeleton names are matched case-insensitively and bypass the source table.
            // All other prefabs must have an entry in VanillaEffectSourceByPrefab or nothing
            // changes.
            bool isSkeletonPuppet = string.Equals(targetPrefab.name, "skeleton_puppet3_mivorio", StringComparison.OrdinalIgnoreCase)
                || string.Equals(targetPrefab.name, "Mivorio_Skeleton_Prisoner_1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(targetPrefab.name, "Mivorio_Skeleton_Prisoner_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(targetPrefab.name, "Mivorio_Skeleton_Prisoner_3", StringComparison.OrdinalIgnoreCase);
            string referenceSourceName = null;
            // referenceSourceName stays null for skeletons and is used only in the non-skeleton
            // branches.
            if (!isSkeletonPuppet && !VanillaEffectSourceByPrefab.TryGetValue(targetPrefab.name, out referenceSourceName))
                return;

            // Skeletons take placement from rug_deer and hit and destroyed sounds from bone_stack.
            // Other prefabs take all three from their one reference source.
            UnityEngine.GameObject placeSourcePrefab = FindZNetPrefab(isSkeletonPuppet ? "rug_deer" : referenceSourceName);
            UnityEngine.GameObject damageSourcePrefab = FindZNetPrefab(isSkeletonPuppet ? "bone_stack" : referenceSourceName);

            Piece piece = targetPrefab.GetComponent<Piece>();
            Piece placeSource = placeSourcePrefab == null ? null : placeSourcePrefab.GetComponent<Piece>();
            // The place effect is copied even when the damage source later turns out to be missing
            // and the method returns early.
            if (piece != null && placeSource != null)
                piece.m_placeEffect = placeSource.m_placeEffect;

            WearNTear wearNTear = targetPrefab.GetComponent<WearNTear>();
            WearNTear damageSource = damageSourcePrefab == null ? null : damageSourcePrefab.GetComponent<WearNTear>();
            if (wearNTear == null || damageSource == null)
                return;

            // The hit effect comes straight from the damage source in every branch.
            wearNTear.m_hitEffect = damageSource.m_hitEffect;
            // For skeletons, the destroyed effect mixes the sounds of bone_stack's destroyed
            // effect with the visuals of piece_asksvinskeleton's destroyed effect.
            if (isSkeletonPuppet)
            {
                UnityEngine.GameObject skeletonBoneSource = FindZNetPrefab("piece_asksvinskeleton");
                wearNTear.m_destroyedEffect = CreateMixedDestroyedEffect(
                    GetDestroyedEffect(damageSourcePrefab),
                    GetDestroyedEffect(skeletonBoneSource));
                return;
            }
            string visualSourceName;
            // The visual-source table is checked before the crystal-wall case. Prefabs listed
            // there combine piece_pot3's destroyed sounds with the visual source's non-audio
            // entries.
            if (DestroyedVisualSourceByPrefab.TryGetValue(targetPrefab.name, out visualSourceName))
            {
                UnityEngine.GameObject visualSource = FindZNetPrefab(visualSourceName);
                EffectList mixedDestroyedEffects = CreateMixedDestroyedEffect(
                    GetCombinedDestroyedEffect(FindZNetPrefab("piece_pot3")),
                    GetCombinedDestroyedEffect(visualSource));
                if (mixedDestroyedEffects != null)
                {
                    wearNTear.m_destroyedEffect = mixedDestroyedEffects;
                    if (_logChanges.Value)
                    {
                        int effectCount = mixedDestroyedEffects.m_effectPrefabs != null ? mixedDestroyedEffects.m_effectPrefabs.Length : 0;
                        base.Logger.LogInfo($"Mixed destroyed effects from piece_pot3 + visual {visualSourceName} to {targetPrefab.name} ({effectCount} entries).");
                    }
                }
                return;
            }

            // Prefabs whose reference is crystal_wall_1x1 get pot sounds plus rug_deer visuals
            // instead of the crystal wall's own destroyed effect.
            if (string.Equals(referenceSourceName, "crystal_wall_1x1", StringComparison.OrdinalIgnoreCase))
            {
                EffectList combinedDestroyedEffect = CreatePotAndRugDestroyedEffect();
                wearNTear.m_destroyedEffect = combinedDestroyedEffect ?? damageSource.m_destroyedEffect;
                if (combinedDestroyedEffect != null && _logChanges.Value)
                {
                    int effectCount = combinedDestroyedEffect.m_effectPrefabs != null ? combinedDestroyedEffect.m_effectPrefabs.Length : 0;
                    base.Logger.LogInfo($"Replaced crystal_wall_1x1 destroyed effects with piece_pot3 + rug_deer for {targetPrefab.name} ({effectCount} entries).");
                }
                return;
            }

            wearNTear.m_destroyedEffect = damageSource.m_destroyedEffect;
        }

        /// <summary>
        /// Builds a destroyed list from piece_pot3's sounds and rug_deer's visuals. Each source
        /// contributes from both its WearNTear and its Destructible.
        /// </summary>
        private EffectList CreatePotAndRugDestroyedEffect()
        {
            UnityEngine.GameObject potPrefab = FindZNetPrefab("piece_pot3");
            EffectList rugDestroyedEffect = GetCombinedDestroyedEffect(FindZNetPrefab("rug_deer"));
            return CreateMixedDestroyedEffect(GetCombinedDestroyedEffect(potPrefab), rugDestroyedEffect);
        }

        /// <summary>
        /// Returns the WearNTear destroyed effect when the source has one, and otherwise the
        /// Destructible one. Unlike the combined version, it never merges the two.
        /// </summary>
        private static EffectList GetDestroyedEffect(UnityEngine.GameObject source)
        {
            if (source == null)
                return null;
            WearNTear wear = source.GetComponent<WearNTear>();
            if (wear != null)
                return wear.m_destroyedEffect;
            Destructible destructible = source.GetComponent<Destructible>();
            return destructible == null ? null : destructible.m_destroyedEffect;
        }

        /// <summary>
        /// Merges the destroyed entries of the source's WearNTear and Destructible, in that order,
        /// skipping entries with no prefab. Returns null, not an empty list, when nothing usable is
        /// found.
        /// </summary>
        private static EffectList GetCombinedDestroyedEffect(UnityEngine.GameObject source)
        {
            if (source == null)
                return null;
            var effects = new List<EffectList.EffectData>();
            WearNTear wear = source.GetComponent<WearNTear>();
            // A missing component passes null, which AddEffectEntries ignores.
            AddEffectEntries(effects, wear == null ? null : wear.m_destroyedEffect);
            Destructible destructible = source.GetComponent<Destructible>();
            AddEffectEntries(effects, destructible == null ? null : destructible.m_destroyedEffect);
            return effects.Count > 0 ? new EffectList { m_effectPrefabs = effects.ToArray() } : null;
        }

        /// <summary>
        /// Appends usable entries from source to effects. Null lists, or a source with no prefab
        /// array, add nothing.
        /// </summary>
        private static void AddEffectEntries(List<EffectList.EffectData> effects, EffectList source)
        {
            if (effects == null || source == null || source.m_effectPrefabs == null)
                return;
            foreach (EffectList.EffectData effect in source.m_effectPrefabs)
                if (effect != null && effect.m_prefab != null)
                    effects.Add(effect);
        }

        /// <summary>
        /// A prefab counts as audio if it has a ZSFX or an AudioSource, or if its name starts with
        /// "sfx_" in any case. Any one of the three is enough.
        /// </summary>
        private static bool IsAudioEffectPrefab(UnityEngine.GameObject prefab)
        {
            return prefab != null
                && (prefab.GetComponent<ZSFX>() != null
                    || prefab.GetComponent<UnityEngine.AudioSource>() != null
                    || prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a new list with the audio entries of soundSource first, followed by the non-audio
        /// entries of visualSource. Either source may be null. The result is never null but can be
        /// empty, which plays nothing when the piece is destroyed.
        /// </summary>
        private static EffectList CreateMixedDestroyedEffect(EffectList soundSource, EffectList visualSource)
        {
            var effects = new List<EffectList.EffectData>();
            // Non-audio entries from the sound source are dropped, so only its sounds are used.
            if (soundSource != null && soundSource.m_effectPrefabs != null)
                foreach (EffectList.EffectData effect in soundSource.m_effectPrefabs)
                    if (effect != null && IsAudioEffectPrefab(effect.m_prefab))
                        effects.Add(effect);
            // Audio entries from the visual source are dropped, so the two sources' sounds never
            // play together.
            if (visualSource != null && visualSource.m_effectPrefabs != null)
                foreach (EffectList.EffectData effect in visualSource.m_effectPrefabs)
                    if (effect != null && effect.m_prefab != null &&
                        !IsAudioEffectPrefab(effect.m_prefab))
                        effects.Add(effect);
            // Entries are reused as they are, not rebuilt, so their variant and enabled settings
            // come from the original lists.
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        /// <summary>
        /// Overrides the piece's display name when the prefab name has an entry in
        /// ForcedPieceDisplayNames. Otherwise the name is left unchanged.
        /// </summary>
        private static void ApplyForcedPieceName(string prefabName, Piece piece)
        {
            string forcedName;
            // The null check on prefabName comes before TryGetValue because a Dictionary throws on
            // a null key.
            if (piece != null &&
                prefabName != null &&
                ForcedPieceDisplayNames.TryGetValue(prefabName, out forcedName))
                piece.m_name = forcedName;
        }
    }
}
