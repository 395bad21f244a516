/*
 * Finds prefabs and shaders and repairs the materials of loaded prefabs for the DalbeVel plugin,
 * plus the coroutines that retry creating furniture pieces. CacheLoadedShaders must run before
 * FixMaterials, because FindCachedShader reads _vanillaShaderByName and _cachedShaders, which only
 * the caching step fills. FixMaterials walks every renderer of a prefab, chooses a replacement
 * shader by name rules, swaps same-named shaders for the vanilla instance, then hands each
 * material to the vegetation, trunk, skeleton and other configure helpers. Instance-id sets and
 * name suffixes keep repeated calls from scaling, copying or recolouring the same object twice.
 * The coroutines wait a few frames, retry piece creation, rerun the material and piece setup, and
 * refresh the local player's build list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks in the ZNetScene prefab table first, then falls back to every loaded GameObject.
        /// The fallback returns the first case-insensitive name match and null when nothing
        /// matches.
        /// </summary>
        private static GameObject FindAnyPrefab(string name)
        {
            GameObject zNetPrefab = FindZNetPrefab(name);

            if (zNetPrefab != null)
            {
                return zNetPrefab;
            }

            foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Objects whose scene is valid are live instances in a loaded scene, so skipping
                // them limits the search to prefab and asset objects.
                if (gameObject == null || gameObject.scene.IsValid())
                {
                    continue;
                }
                if (!string.Equals(gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                return gameObject;
            }

            return null;
        }

        /// <summary>
        /// Returns true on the first non-null entry whose name matches case-insensitively. Null
        /// entries are skipped, and an empty list gives false.
        /// </summary>
        private static bool ContainsPrefab(List<GameObject> prefabs, string name)
        {
            foreach (GameObject prefab in prefabs)
            {
                if (prefab != null && string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parsing ignores case, so "misc" and "Misc" both parse. Any exception from Enum.Parse,
        /// including one for a null or unknown value, is caught and turned into Misc with a false
        /// result.
        /// </summary>
        private static bool TryParseCategory(string value, out Piece.PieceCategory category)
        {
            try
            {
                category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), value, true);
                return true;
            }
            catch
            {
                category = Piece.PieceCategory.Misc;
                return false;
            }
        }

        /// <summary>
        /// Vanilla shaders are harvested first so that the by-name table holds the canonical
        /// instances before the general cache is filled from every loaded shader and every asset
        /// bundle.
        /// </summary>
        private void CacheLoadedShaders()
        {
            HarvestVanillaShaders();

            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (shader != null)
                {
                    _cachedShaders.Add(shader);
                }
            }

            foreach (AssetBundle bundle in Resources.FindObjectsOfTypeAll<AssetBundle>())
            {
                if (bundle == null)
                {
                    continue;
                }

                // A bundle that throws while loading its shaders is skipped silently, so one
                // failing bundle does not stop the others from being scanned.
                try
                {
                    foreach (Shader shader in bundle.LoadAllAssets<Shader>())
                    {
                        if (shader != null)
                        {
                            _cachedShaders.Add(shader);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects the shader instances used by a fixed set of tree, bush and building prefabs, so
        /// that later lookups can prefer the game's own shader objects. Without a ZNetScene it
        /// returns at once and leaves the table as it was.
        /// </summary>
        private void HarvestVanillaShaders()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            string[] probes = new string[]
            {
                "Beech1", "Birch1", "Oak1", "Pinetree_01", "FirTree", "Beech_small1", "FirTree_small",
                "Bush01", "Bush01_heath", "shrub_2", "RaspberryBush", "BlueberryBush",
                "wood_wall", "wood_floor", "piece_workbench"
            };
            foreach (string probe in probes)
            {
                // A probe missing from ZNetScene is skipped, so the table holds only shaders from
                // the probes that exist.
                GameObject prefab = FindZNetPrefab(probe);
                if (prefab == null)
                {
                    continue;
                }
                // The true argument also includes renderers on inactive children, so disabled LOD
                // or variant meshes still contribute shaders.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null || material.shader == null)
                        {
                            continue;
                        }
                        Shader shader = material.shader;
                        string name = shader.name;
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                        // Only names starting with "Custom/" or exactly "Standard TwoSided" are
                        // stored. For example, a plain "Standard" shader found on a probe is not
                        // recorded.
                        bool isCanonical = name.StartsWith("Custom/", StringComparison.Ordinal) ||
                            string.Equals(name, "Standard TwoSided", StringComparison.Ordinal);
                        if (!isCanonical)
                        {
                            continue;
                        }
                        // The first instance seen for a name wins, and later probes with the same
                        // shader name never overwrite it.
                        if (!_vanillaShaderByName.ContainsKey(name))
                        {
                            _vanillaShaderByName[name] = shader;
                        }
                    }
                }
            }

            if (_logChanges.Value && _vanillaShaderByName.Count > 0)
            {
                List<string> names = new List<string>(_vanillaShaderByName.Keys);
                names.Sort(StringComparer.Ordinal);
                Logger.LogInfo("HarvestVanillaShaders: " + _vanillaShaderByName.Count + " canonical vanilla shader(s) [" + string.Join(", ", names.ToArray()) + "]");
            }
        }

        /// <summary>
        /// Lookup order is: the harvested vanilla table by trimmed name, then an exact trimmed-name
        /// match in _cachedShaders, then Unity's Shader.Find. Callers chain these calls with ??
        /// because the result can be null when no step finds a shader.
        /// </summary>
        private Shader FindCachedShader(string name)
        {
            string trimmed = name.Trim();
            Shader vanillaShader;
            if (_vanillaShaderByName.TryGetValue(trimmed, out vanillaShader) && vanillaShader != null)
            {
                return vanillaShader;
            }

            foreach (Shader shader in _cachedShaders)
            {
                if (shader != null && shader.name == trimmed)
                {
                    return shader;
                }
            }

            return Shader.Find(name);
        }

        /// <summary>
        /// Per renderer, the prefab's flags decide whether materials are first copied privately.
        /// Each material then gets a shader chosen by name rules, a vanilla-instance swap, and
        /// category-specific property changes.
        /// </summary>
        private void FixMaterials(GameObject prefab)
        {
            bool isSkeleton = IsSkeletonPrefab(prefab);
            // Prefabs listed in RecuperacionPrefabNames get their shader forced and their tint
            // made fully opaque in the material loop below.
            bool isRecoveredSkeleton = prefab != null &&
                RecuperacionPrefabNames.Contains(prefab.name);

            if (isSkeleton)
            {
                ApplySkeletonScale(prefab);
            }

            // Renderers on inactive children are included, so hidden parts are repaired as well.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array that is written back only inside the copy
                // branch, so the loop below works on the same Material objects the renderer ends
                // up using.
                Material[] materials = renderer.sharedMaterials;
                bool selectedStatue = IsSelectedStatueRenderer(prefab, renderer);
                bool faceStone = IsFaceStoneRenderer(prefab, renderer);
                bool faceEye = IsFaceEyeRenderer(prefab, renderer);

                if ((isSkeleton && _fixSkeletonMaterials.Value) ||
                    (selectedStatue && _brightenSelectedStatues.Value) ||
                    ((faceStone || faceEye) && _matchFaceToOdin.Value))
                {
                    // Give this prefab its own copies so recoloring cannot change other prefabs sharing the material.
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material material = materials[i];
                        // The suffix marks a copy made on an earlier call, so running FixMaterials
                        // again on the same prefab does not copy a copy.
                        if (material == null || material.name.EndsWith("_MivorioPrivate", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        Material copy = new Material(material);
                        copy.name = material.name + "_MivorioPrivate";
                        materials[i] = copy;
                    }
                    // Assigning the edited array back is what makes the renderer use the private
                    // copies, since changing the array alone does not update the renderer.
                    renderer.sharedMaterials = materials;
                }

                foreach (Material material in materials)
                {
                    if (isRecoveredSkeleton && material != null)
                    {
                        // Custom/Piece is preferred, and Standard is used only when Custom/Piece
                        // cannot be found. If neither is found, the shader is left as it was.
                        Shader safeShader = FindCachedShader("Custom/Piece") ?? FindCachedShader("Standard");
                        if (safeShader != null)
                        {
                            material.shader = safeShader;
                        }

                        if (material.HasProperty("_Color"))
                        {
                            Color color = material.GetColor("_Color");
                            // Only tints below 0.99 alpha are changed. For example, an alpha of
                            // 0.5 becomes 1 with RGB kept, and 0.995 is left alone.
                            if (color.a < 0.99f)
                            {
                                material.SetColor("_Color", new Color(color.r, color.g, color.b, 1f));
                            }
                        }
                    }

                    if (material == null || material.shader == null)
                    {
                        continue;
                    }

                    string shaderName = material.shader.name;
                    Shader shader = material.shader;
                    bool vegetationMaterial = IsVegetationMaterial(prefab, renderer, material, shaderName);
                    bool trunkMaterial = IsTrunkMaterial(prefab, renderer, material, shaderName);
                    bool pieceMaterial = IsPieceMaterial(shaderName);

                    // Trunk is tested first on purpose. A willow or swamptree prefab also matches
                    // the vegetation test, so this order keeps its bark on the opaque trunk path
                    // instead of the cutout vegetation path.
                    if (trunkMaterial)
                    {
                        shader = FindCachedShader("Standard TwoSided") ?? FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Standard") ?? shader;
                    }
                    else if (shaderName.Contains("Balrond"))
                    {
                        // A name containing "Balrond" is rewritten to "Custom", then passed
                        // through CheckShaderNaming. This branch has no ?? fallback, so shader
                        // becomes null when no match is found and the material keeps its current
                        // shader.
                        shader = FindCachedShader(CheckShaderNaming(shaderName.Replace("Balrond", "Custom")));
                    }
                    else if (vegetationMaterial)
                    {
                        shader = FindCachedShader("Custom/Vegetation") ?? FindCachedShader("Custom/Grass") ?? shader;
                    }
                    else if (pieceMaterial && shaderName.Contains("Balrond"))
                    {
                        shader = FindCachedShader("Custom/Piece") ?? shader;
                    }

                    Shader vanillaCandidate;
                    // A shader whose name matches a harvested vanilla one but is a different
                    // object, such as a copy loaded from an asset bundle, is replaced by the
                    // vanilla instance. Comparing instance ids tells the two apart.
                    if (shader != null && _vanillaShaderByName.TryGetValue(shader.name, out vanillaCandidate) && vanillaCandidate != null && shader.GetInstanceID() != vanillaCandidate.GetInstanceID())
                    {
                        shader = vanillaCandidate;
                    }

                    if (shader != null)
                    {
                        material.shader = shader;
                    }

                    if (trunkMaterial)
                    {
                        ConfigureTrunkMaterial(material);
                    }
                    else if (vegetationMaterial)
                    {
                        // The flag tells ConfigureVegetationMaterial whether the chosen shader is
                        // one of the "Custom/" family. For such shaders it skips the Standard
                        // blend setup and the cutout keywords.
                        ConfigureVegetationMaterial(material, shader != null && shader.name.StartsWith("Custom/", StringComparison.Ordinal));
                    }

                    if (isSkeleton && _fixSkeletonMaterials.Value)
                    {
                        // The bone material of the prisoner prefab is tried first, and the stain
                        // recolour is the fallback when that copy cannot be made.
                        if (!TryApplyChainedSkeletonBoneMaterial(prefab, material))
                        {
                            ConfigureSkeletonMaterial(material);
                        }
                    }

                    if (selectedStatue && _brightenSelectedStatues.Value)
                    {
                        ConfigureSelectedStatueMaterial(material);
                    }

                    if (faceStone && _matchFaceToOdin.Value)
                    {
                        ConfigureFaceStoneMaterial(material);
                    }

                    if (faceEye && _matchFaceToOdin.Value)
                    {
                        ConfigureFaceEyeMaterial(material);
                    }
                }
            }
        }

        private static bool IsFaceStoneRenderer(GameObject prefab, Renderer renderer)
        {
            return false;
        }

        private static bool IsFaceEyeRenderer(GameObject prefab, Renderer renderer)
        {
            return false;
        }

        private void ConfigureFaceStoneMaterial(Material material)
        {
            if (material == null || !material.HasProperty("_Color"))
            {
                return;
            }

            int instanceId = material.GetInstanceID();
            if (_configuredFaceMaterials.Contains(instanceId))
            {
                return;
            }

            Color color = material.GetColor("_Color");
            material.SetColor("_Color", new Color(0.58f, 0.6f, 0.62f, color.a));
            _configuredFaceMaterials.Add(instanceId);
        }

        private void ConfigureFaceEyeMaterial(Material material)
        {
            if (material == null || !material.HasProperty("_Color"))
            {
                return;
            }
            material.SetColor("_Color", new Color(0f, 0.745f, 1f, 1f));
        }

        private static bool IsSelectedStatueRenderer(GameObject prefab, Renderer renderer)
        {
            return false;
        }

        private void ConfigureSelectedStatueMaterial(Material material)
        {
            if (material == null || !material.HasProperty("_Color"))
            {
                return;
            }

            int instanceId = material.GetInstanceID();
            if (_configuredStatueMaterials.Contains(instanceId))
            {
                return;
            }

            float brightness = Mathf.Clamp(_selectedStatueBrightness.Value, 1f, 2f);
            Color color = material.GetColor("_Color");
            material.SetColor("_Color", new Color(color.r * brightness, color.g * brightness, color.b * brightness, color.a));
            _configuredStatueMaterials.Add(instanceId);
        }

        /// <summary>
        /// The match ignores case and recognises exactly five names: the two Por_eliminar variants,
        /// the two plain Mivorio_Skeleton names and skeleton_puppet3_mivorio.
        /// </summary>
        private static bool IsSkeletonPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            string name = prefab.name;
            if (string.Equals(name, "Mivorio_Skeleton_1_Por_eliminar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Mivorio_Skeleton_2_Por_eliminar", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(name, "Mivorio_Skeleton_1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Mivorio_Skeleton_2", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(name, "skeleton_puppet3_mivorio", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The two plain Mivorio_Skeleton names are never scaled, so only the Por_eliminar variants
        /// and skeleton_puppet3_mivorio reach the scaling step.
        /// </summary>
        private void ApplySkeletonScale(GameObject prefab)
        {
            if (prefab != null && (
                string.Equals(prefab.name, "Mivorio_Skeleton_1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefab.name, "Mivorio_Skeleton_2", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            int instanceId = prefab.GetInstanceID();
            // Scaling multiplies the current scale, so the instance-id set stops a second call
            // from compounding it.
            if (_scaledSkeletonPrefabs.Contains(instanceId))
            {
                return;
            }

            // The setting is clamped to 0.1..2. For example, 2.5 becomes 2, and a localScale of
            // (1,1,1) becomes (2,2,2).
            float scale = Mathf.Clamp(_skeletonScale.Value, 0.1f, 2f);
            prefab.transform.localScale *= scale;
            _scaledSkeletonPrefabs.Add(instanceId);
            // Grounding runs after scaling, so the bounds it measures already include the new
            // scale.
            GroundSkeletonPuppet2(prefab);
        }

        /// <summary>
        /// Only Mivorio_Skeleton_2_Por_eliminar is grounded, and at most once per instance. The
        /// lowest point of the renderer bounds is lifted to the pivot by moving the root's direct
        /// children up by -min.y. For example, min.y = -0.35 moves each such child up 0.35 in the
        /// root's local units.
        /// </summary>
        private void GroundSkeletonPuppet2(GameObject prefab)
        {
            if (prefab == null ||
                !string.Equals(prefab.name, "Mivorio_Skeleton_2_Por_eliminar", StringComparison.OrdinalIgnoreCase) ||
                _groundedSkeletonPrefabs.Contains(prefab.GetInstanceID()))
            {
                return;
            }

            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return;
            }

            Bounds localBounds = CalculateLocalRendererBounds(prefab);
            float yOffset = -localBounds.min.y;
            // An offset within 0.0001 of zero is treated as already grounded. The prefab is still
            // recorded, so later calls return early.
            if (Mathf.Abs(yOffset) <= 0.0001f)
            {
                _groundedSkeletonPrefabs.Add(prefab.GetInstanceID());
                return;
            }

            HashSet<Transform> movedRoots = new HashSet<Transform>();
            foreach (Renderer renderer in renderers)
            {
                Transform t = renderer.transform;
                // Climbs from each renderer to the ancestor directly under the root. A renderer
                // sitting on the root itself never reaches that state and is not moved.
                while (t.parent != null && t.parent != prefab.transform)
                {
                    t = t.parent;
                }
                if (t.parent == prefab.transform)
                {
                    movedRoots.Add(t);
                }
            }
            // Colliders are gathered the same way, so collision shapes move together with the
            // visible meshes.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                Transform t = collider.transform;
                while (t.parent != null && t.parent != prefab.transform)
                {
                    t = t.parent;
                }
                if (t.parent == prefab.transform)
                {
                    movedRoots.Add(t);
                }
            }

            // The set lets a child that holds several renderers or colliders move only once.
            foreach (Transform root in movedRoots)
            {
                root.localPosition += Vector3.up * yOffset;
            }
            _groundedSkeletonPrefabs.Add(prefab.GetInstanceID());
        }

        /// <summary>
        /// Only the four Mivorio_Skeleton names qualify; skeleton_puppet3_mivorio always falls back
        /// to the stain recolour.
        /// </summary>
        private bool TryApplyChainedSkeletonBoneMaterial(GameObject prefab, Material material)
        {
            if (prefab == null || material == null)
            {
                return false;
            }
            string name = prefab.name;
            bool isSkeleton = string.Equals(name, "Mivorio_Skeleton_1_Por_eliminar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Mivorio_Skeleton_2_Por_eliminar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Mivorio_Skeleton_1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Mivorio_Skeleton_2", StringComparison.OrdinalIgnoreCase);
            if (!isSkeleton)
            {
                return false;
            }

            // A material renamed by an earlier call carries this marker, so it is reported as
            // handled without copying again.
            if (material.name.IndexOf("MivorioChainedBoneMatch", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            GameObject prisoner = FindLoadedPrefab("Mivorio_Skeleton_Prisoner_1");
            if (prisoner == null)
            {
                return false;
            }

            Material prisonerBone = null;
            // Takes the first material, in renderer and slot order, whose name contains "Bone" in
            // any case. The nested breaks stop at that first hit.
            foreach (Renderer renderer in prisoner.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material candidate in renderer.sharedMaterials)
                {
                    if (candidate != null && candidate.name.IndexOf("Bone", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        prisonerBone = candidate;
                        break;
                    }
                }
                if (prisonerBone != null)
                {
                    break;
                }
            }

            if (prisonerBone == null)
            {
                return false;
            }

            // Shader, properties and render queue are all copied from the prisoner material, then
            // the marker suffix is added to the name.
            material.shader = prisonerBone.shader;
            material.CopyPropertiesFromMaterial(prisonerBone);
            material.renderQueue = prisonerBone.renderQueue;
            material.name = material.name + "_MivorioChainedBoneMatch";
            return true;
        }

        /// <summary>
        /// Recoloured textures are cached by the source texture's instance id, so every material
        /// that shares a texture reuses one copy. A failed recolour is not cached and is retried on
        /// the next call.
        /// </summary>
        private void ConfigureSkeletonMaterial(Material material)
        {
            if (material == null || !material.HasProperty("_MainTex"))
            {
                return;
            }

            Texture stainTexture = material.GetTexture("_MainTex");
            if (stainTexture == null)
            {
                return;
            }

            int textureId = stainTexture.GetInstanceID();
            Texture2D recoloredTexture;
            if (!_skeletonTextureCopies.TryGetValue(textureId, out recoloredTexture))
            {
                recoloredTexture = CreateSkeletonTexture(stainTexture);
                if (recoloredTexture != null)
                {
                    _skeletonTextureCopies[textureId] = recoloredTexture;
                }
            }

            if (recoloredTexture != null)
            {
                material.SetTexture("_MainTex", recoloredTexture);
            }
        }

        /// <summary>
        /// Builds a readable RGBA32 copy of the source texture and pulls pixels in the
        /// orange–yellow hue band towards the configured stain colour. It returns null and logs a
        /// warning if anything throws.
        /// </summary>
        private Texture2D CreateSkeletonTexture(Texture sourceTexture)
        {
            Color stainColor;
            if (!TryParseRgbColor(_skeletonStainColor.Value, out stainColor))
            {
                // Used when the setting is empty or is not exactly three comma-separated numbers.
                stainColor = new Color(0.67f, 0.48f, 0.30f, 1f);
            }

            RenderTexture temporaryTexture = RenderTexture.GetTemporary(
                sourceTexture.width,
                sourceTexture.height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default);
            RenderTexture previousTexture = RenderTexture.active;
            Texture2D recoloredTexture = null;

            try
            {
                // Copying through a temporary render texture and ReadPixels lets the pixels be
                // read even when the source texture is not marked readable on the CPU.
                Graphics.Blit(sourceTexture, temporaryTexture);
                // ReadPixels reads from the active render texture, so this must be set before the
                // read. The previous active texture is restored in finally.
                RenderTexture.active = temporaryTexture;

                recoloredTexture = new Texture2D(sourceTexture.width, sourceTexture.height, TextureFormat.RGBA32, false);
                recoloredTexture.name = sourceTexture.name + "_MivorioBrownStains";
                recoloredTexture.ReadPixels(new Rect(0f, 0f, sourceTexture.width, sourceTexture.height), 0, 0);

                Color[] pixels = recoloredTexture.GetPixels();
                float minimumSaturation = Mathf.Clamp01(_skeletonStainSaturation.Value);
                float hue;
                float saturation;
                float value;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    Color.RGBToHSV(pixel, out hue, out saturation, out value);

                    // Hue is on Unity's 0..1 scale, so the band covers about 38° to 130°. Dark
                    // pixels with a value under 0.16 and weakly coloured pixels below the minimum
                    // saturation stay unchanged.
                    bool isOrangeOrYellowStain =
                        hue >= 0.105f && // Orange/yellow band.
                        hue <= 0.36f &&  // Yellow-green boundary.
                        saturation >= minimumSaturation &&
                        value >= 0.16f;

                    if (!isOrangeOrYellowStain)
                    {
                        continue;
                    }

                    // The blend grows with how far saturation lies above the minimum. For example,
                    // with a minimum of 0.4 and saturation 0.8, (0.8−0.4)/0.6 ≈ 0.667, which lerps
                    // to an amount of 0.75. Max(0.01, …) avoids dividing by zero when the minimum
                    // is 1.
                    float amount = Mathf.Clamp01((saturation - minimumSaturation) / Mathf.Max(0.01f, 1f - minimumSaturation));
                    amount = Mathf.Lerp(0.45f, 0.9f, amount);
                    // Brighter pixels get a brighter stain. For example, a value of 0.5 scales the
                    // stain colour by 0.9, while 1.0 scales it by 1.08.
                    Color replacement = stainColor * Mathf.Lerp(0.72f, 1.08f, value);
                    // Keep the original alpha of each pixel.
                    replacement.a = pixel.a;
                    pixels[i] = Color.Lerp(pixel, replacement, amount);
                }

                recoloredTexture.SetPixels(pixels);
                // Apply uploads the edited pixels to the GPU, with no mipmaps and the CPU copy
                // kept.
                recoloredTexture.Apply(false, false);
                recoloredTexture.wrapMode = sourceTexture.wrapMode;
                recoloredTexture.filterMode = sourceTexture.filterMode;
                recoloredTexture.anisoLevel = sourceTexture.anisoLevel;
                // Keep the copy alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(recoloredTexture);
                return recoloredTexture;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not recolor decorative skeleton stains: " + error.Message);
                if (recoloredTexture != null)
                {
                    // A half-built texture is destroyed so a failed attempt leaves no orphan
                    // object.
                    UnityEngine.Object.Destroy(recoloredTexture);
                }
                return null;
            }
            finally
            {
                RenderTexture.active = previousTexture;
                // The temporary render texture is released on success and on failure alike.
                RenderTexture.ReleaseTemporary(temporaryTexture);
            }
        }

        /// <summary>
        /// Accepts exactly three comma-separated numbers read in the invariant culture, so the
        /// decimal separator must be a point. For example, "0.5, 0.4, 1.2" gives (0.5, 0.4, 1, 1)
        /// after clamping. An empty string, a wrong part count or any bad number gives false and
        /// white.
        /// </summary>
        private static bool TryParseRgbColor(string value, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string[] parts = value.Split(',');
            float r;
            float g;
            float b;
            if (parts.Length != 3 ||
                !float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r) ||
                !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out g) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b))
            {
                return false;
            }

            color = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
            return true;
        }

        private static bool IsVegetationMaterial(GameObject prefab, Renderer renderer, Material material, string shaderName)
        {
            // Prefab, renderer, material and shader names are joined into one lowercase string, so
            // a keyword in any of them marks the material. For example, a material named
            // "Branch_1" on any prefab counts as vegetation.
            string combinedNames =
                (prefab == null ? "" : prefab.name) + " " +
                (renderer == null ? "" : renderer.name) + " " +
                (material == null ? "" : material.name) + " " +
                shaderName;
            string lower = combinedNames.ToLowerInvariant();
            return lower.Contains("vegetation") ||
                lower.Contains("willow") ||
                lower.Contains("swamptree") ||
                lower.Contains("swamp_sapling") ||
                lower.Contains("branch") ||
                lower.Contains("moss") ||
                lower.Contains("grass");
        }

        private static bool IsTrunkMaterial(GameObject prefab, Renderer renderer, Material material, string shaderName)
        {
            // Only prefabs whose name contains willow, swamptree or wet_log can have trunk
            // materials.
            string prefabLower = prefab == null ? "" : prefab.name.ToLowerInvariant();
            if (!prefabLower.Contains("willow") &&
                !prefabLower.Contains("swamptree") &&
                !prefabLower.Contains("wet_log"))
            {
                return false;
            }

            string materialLower = ((material == null ? "" : material.name) + " " + shaderName).ToLowerInvariant();
            // Moss, willow and branch_1 in the material or shader name rule a material out before
            // the trunk keywords are checked. For example, "SwampTree_bark" with shader "Standard"
            // on prefab "SwampTree1" is a trunk, but "willow_bark" is not.
            if (materialLower.Contains("moss") ||
                materialLower.Contains("willow") ||
                materialLower.Contains("branch_1"))
            {
                return false;
            }

            return materialLower.Contains("trunk") ||
                materialLower.Contains("bark") ||
                materialLower.Contains("standard double sided");
        }

        private static bool IsPieceMaterial(string shaderName)
        {
            if (string.IsNullOrEmpty(shaderName))
            {
                return false;
            }

            string lower = shaderName.ToLowerInvariant();
            return lower.Contains("/piece") || lower.Contains("custom/piece");
        }

        /// <summary>
        /// Maps a name already rewritten from "Balrond" to "Custom" onto other shader families. For
        /// example, "Custom/Standard Surface2" becomes "Particles/Standard Surface", and
        /// "Custom/Standard Unlit" becomes "Particles/Standard Unlit2". A later matching branch
        /// starts again from the input name and overwrites the result of an earlier one.
        /// </summary>
        private static string CheckShaderNaming(string name)
        {
            string mappedName = name;
            if (name.Contains("Bumped") || name.Contains("Tess Bumped"))
            {
                mappedName = name.Replace("Custom", "Lux Lit Particles");
            }
            if (name.Contains("Standard Surface"))
            {
                mappedName = name.Replace("Custom", "Particles");
                mappedName = mappedName.Replace("Standard Surface2", "Standard Surface");
            }
            if (name.Contains("Standard Unlit"))
            {
                mappedName = name.Replace("Custom", "Particles");
                mappedName = mappedName.Replace("Standard Unlit", "Standard Unlit2");
                // Undoes the doubled suffix when the input already ended in "Standard Unlit2", so
                // that name maps to itself instead of to "Standard Unlit22".
                mappedName = mappedName.Replace("Standard Unlit22", "Standard Unlit2");
            }

            return mappedName;
        }

        private static void ConfigureVegetationMaterial(Material material, bool usingCustomShader)
        {
            // On Unity's Standard shader, _Mode 1 is cutout, blend One/Zero is plain opaque output
            // and ZWrite 1 writes depth, so leaves render as alpha-tested instead of blended.
            if (!usingCustomShader && material.shader != null && material.shader.name == "Standard")
            {
                if (material.HasProperty("_Mode"))
                {
                    material.SetFloat("_Mode", 1f);
                }
                if (material.HasProperty("_SrcBlend"))
                {
                    material.SetFloat("_SrcBlend", 1f);
                }
                if (material.HasProperty("_DstBlend"))
                {
                    material.SetFloat("_DstBlend", 0f);
                }
                if (material.HasProperty("_ZWrite"))
                {
                    material.SetFloat("_ZWrite", 1f);
                }
            }

            if (material.HasProperty("_Cutoff"))
            {
                float cutoff = material.GetFloat("_Cutoff");
                // A cutoff outside (0, 0.5] is reset to 0.18. For example, 0.7 and 0 both become
                // 0.18, while 0.3 is kept.
                if (cutoff <= 0f || cutoff > 0.5f)
                {
                    cutoff = 0.18f;
                }
                material.SetFloat("_Cutoff", cutoff);
            }

            if (!usingCustomShader)
            {
                material.EnableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.SetOverrideTag("RenderType", "TransparentCutout");
                // 2450 is Unity's AlphaTest queue, and a _Cull of 0 turns culling off so both
                // sides of leaf cards draw.
                material.renderQueue = 2450;
                if (material.HasProperty("_Cull"))
                {
                    material.SetFloat("_Cull", 0f);
                }
            }
        }

        /// <summary>
        /// Forces bark to draw as opaque, two-sided geometry: white tint, cutoff 0.5, culling off,
        /// every alpha keyword disabled, queue 2000 (Unity's Geometry queue).
        /// </summary>
        private static void ConfigureTrunkMaterial(Material material)
        {
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_Cutoff"))
            {
                material.SetFloat("_Cutoff", 0.5f);
            }
            if (material.HasProperty("_Cull"))
            {
                material.SetFloat("_Cull", 0f);
            }

            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.SetOverrideTag("RenderType", "Opaque");
            material.renderQueue = 2000;
        }

        private System.Collections.IEnumerator ConfigureSoon(bool fromMenuAwake)
        {
            // Waits one frame before configuring, so objects created in the same frame exist
            // first.
            yield return null;
            // When called from the menu after a world has already been configured and no ZNetScene
            // exists, the world setup is left as it is and nothing runs.
            if (fromMenuAwake && _hasConfiguredInWorld && ZNetScene.instance == null)
            {
                yield break;
            }

            ConfigureAfterObjectDBReady();
            if (ZNetScene.instance != null)
            {
                // The flag is set only while a world scene is loaded, which is what lets later
                // menu-triggered calls skip work.
                _hasConfiguredInWorld = true;
            }
            RefreshAvailablePieces(Player.m_localPlayer);
        }

        private System.Collections.IEnumerator LoadHildirFurnitureSoon()
        {
            // Makes up to 30 one-frame attempts and stops as soon as every runtime furniture piece
            // exists.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (HasAllRuntimeVanillaFurniturePieces())
                {
                    break;
                }

                yield return null;

                // After each successful creation the full pipeline reruns in order: materials,
                // hammer, piece settings, furniture behaviour, table exclusions, custom ordering,
                // and finally the player's piece list.
                if (ObjectDB.instance != null && TryCreateVanillaFurniturePieces())
                {
                    FixAllLoadedMaterials();
                    SetupMivorioMoltenHammer();
                    ConfigurePieces();
                    ConfigureFurnitureFunctionality();
                    RemoveExcludedPiecesFromTables();
                    ApplyCustomPieceOrder();
                    RefreshAvailablePieces(Player.m_localPlayer);
                }
            }
        }

        private System.Collections.IEnumerator RefreshPlayerPiecesSoon(Player player)
        {
            // Wait a few frames before creating any missing furniture pieces.
            for (int i = 0; i < 10; i++)
            {
                yield return null;
            }

            // Up to 24 attempts with five frames between the ones that leave pieces missing, so
            // the worst case is about 10 + 24 × 5 = 130 frames.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                if (HasAllRuntimeVanillaFurniturePieces())
                {
                    break;
                }

                if (TryCreateVanillaFurniturePieces())
                {
                    FixAllLoadedMaterials();
                    SetupMivorioMoltenHammer();
                    ConfigurePieces();
                    RemoveExcludedPiecesFromTables();
                }

                if (!HasAllRuntimeVanillaFurniturePieces())
                {
                    for (int frame = 0; frame < 5; frame++)
                    {
                        yield return null;
                    }
                }
            }

            // The player's list is refreshed even when pieces are still missing after the last
            // attempt.
            RefreshAvailablePieces(player);
        }

        /// <summary>
        /// UpdateAvailablePiecesList is invoked through reflection with no arguments. Nothing
        /// happens when the player is null or the method cannot be found.
        /// </summary>
        private static void RefreshAvailablePieces(Player player)
        {
            if (player == null)
            {
                return;
            }

            MethodInfo method = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
            if (method != null)
            {
                method.Invoke(player, null);
            }
        }

        private static DalbeVelPlugin FindPlugin()
        {
            // Plugin objects are sorted by instance id, and the first is returned. The result is
            // null when none exists.
            DalbeVelPlugin[] plugins = FindObjectsByType<DalbeVelPlugin>(FindObjectsSortMode.InstanceID);
            return plugins.Length > 0 ? plugins[0] : null;
        }
    }
}
