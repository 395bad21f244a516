/*
 * Adjusts loaded piece, item and plant prefabs at runtime. It sets destroy-fragment flags and
 * destroy and hit effects, painting standoff components, icons, web and stalagmite materials, and
 * window visuals and sounds, and it registers items in ObjectDB. It also sets sapling scale and
 * each piece's category, requirements, crafting station and piece table. Prefabs are looked up by
 * name, usually among the plugin's loaded prefabs first and then through FindZNetPrefab, and
 * vanilla prefabs found the same way supply the effects and materials assigned onto them. Most
 * passes count their changes and log only when _logChanges is on, while ConfigurePieces always
 * logs its summary. Several passes first check for their own result (a marker material name, an
 * existing component, an icon already set), which lets RetryLateVanillaVisualsSoon call the web
 * and special-visual passes again and again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Turns off WearNTear automatic fragment creation on one prefab and, when the prefab has
        /// no destroy effect, gives it the destroy effect of a source chosen by name keywords.
        /// Returns true when either change was made and sets borrowed only when an effect was
        /// taken; a prefab without WearNTear returns false with nothing changed.
        /// </summary>
        private bool DisableFragmentsAndBorrowFx(GameObject prefab, string prefabName, GameObject woodSrc, GameObject stoneSrc, GameObject ironSrc, out bool borrowed)
        {
            // Set first so that every return path leaves the out value defined and false unless an
            // effect is actually borrowed.
            borrowed = false;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear == null)
            {
                return false;
            }

            bool changed = false;
            if (wear.m_autoCreateFragments)
            {
                wear.m_autoCreateFragments = false;
                changed = true;
            }

            // A destroy effect counts as present only when the list exists and holds at least one
            // entry; an empty list is treated like none and gets replaced.
            bool hasDestroyedEffect = wear.m_destroyedEffect != null && wear.m_destroyedEffect.m_effectPrefabs != null && wear.m_destroyedEffect.m_effectPrefabs.Length > 0;
            if (!hasDestroyedEffect)
            {
                // Matching is a case-insensitive substring search, so "Gravestone" hits both
                // "Grave" and "Stone"; extra hits change nothing because only the boolean is used.
                bool isStone = prefabName.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Cross", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Grave", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Tomb", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Arch", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Pillar", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Altar", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Stalagmite", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Crystal", StringComparison.OrdinalIgnoreCase) >= 0;
                // Iron is tested before stone in the choice below, so a name matching both sets,
                // such as "Stone_Bell", takes the iron source.
                bool isIron = prefabName.IndexOf("Cage", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Iron", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Bell", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) >= 0;

                // Fallback chain: the keyword source, then the wood source, then the stone source.
                // Example: for "Iron_Cage" with ironSrc null, woodSrc is used; if that is null
                // too, stoneSrc; with all three null nothing is borrowed.
                GameObject source = (isIron ? ironSrc : isStone ? stoneSrc : woodSrc) ?? woodSrc ?? stoneSrc;
                if (source != null)
                {
                    WearNTear sourceWear = source.GetComponent<WearNTear>();
                    if (sourceWear != null)
                    {
                        wear.m_destroyedEffect = sourceWear.m_destroyedEffect;
                        // The hit effect is filled in only when the prefab has none or an empty
                        // one, so an existing hit effect is kept while the destroy effect is
                        // always replaced.
                        if (wear.m_hitEffect == null || wear.m_hitEffect.m_effectPrefabs == null || wear.m_hitEffect.m_effectPrefabs.Length == 0)
                        {
                            wear.m_hitEffect = sourceWear.m_hitEffect;
                        }

                        borrowed = true;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Counts the meshes of a prefab's visible model, so simple pieces can be picked out. It
        /// looks for the first object, the prefab itself and inactive children included, whose name
        /// ends with "_Visual", and counts inside it; without one the whole prefab is counted.
        /// Example: a "_Visual" child holding two MeshFilters with meshes plus one named
        /// "Wall_ColliderPart" returns 2.
        /// </summary>
        private int CountVisualMeshes(GameObject prefab)
        {
            Transform visualRoot = null;
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child.gameObject.name.EndsWith("_Visual", StringComparison.OrdinalIgnoreCase))
                {
                    visualRoot = child;
                    break;
                }
            }

            GameObject root = visualRoot != null ? visualRoot.gameObject : prefab;
            int count = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // MeshFilters without a shared mesh, and those on objects whose name contains
                // "ColliderPart", are left out of the count.
                if (filter != null && filter.sharedMesh != null && filter.gameObject.name.IndexOf("ColliderPart", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    count++;
                }
            }

            // Skinned renderers hold their mesh themselves rather than through a MeshFilter, so
            // they are counted in a separate loop.
            foreach (SkinnedMeshRenderer skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned != null && skinned.sharedMesh != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Runs DisableFragmentsAndBorrowFx on each piece prefab whose visible model has one or two
        /// meshes. Trees, logs, plants, names in VegetationPrefabNames and workbench-category
        /// pieces are skipped. The three effect sources are resolved once before the loop and used
        /// for all prefabs.
        /// </summary>
        private void ConfigureLowMeshDestroyEffects()
        {
            // With no piece list the pass does nothing, not even the log line.
            if (_piecePrefabs == null)
            {
                return;
            }

            GameObject woodSource = FindDestroyFxSource(new string[] { "woodwall", "wood_wall", "wood_pole" });
            GameObject stoneSource = FindDestroyFxSource(new string[] { "stone_wall", "stone_pillar", "blackmarble_out_2", "stone_floor_2x2" });
            // Iron pieces fall back to the stone source when FindDestroyFxSource finds neither of
            // the iron names.
            GameObject ironSource = FindDestroyFxSource(new string[] { "iron_wall_2x2", "stone_wall" }) ?? stoneSource;
            int fragmentsOff = 0;
            int borrowedCount = 0;
            int touched = 0;

            foreach (GameObject prefab in _piecePrefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                string prefabName = prefab.name;
                // Without WearNTear there is nothing to change; tree, log and plant components
                // (searched on inactive children too) and vegetation names mark natural objects
                // this pass leaves alone.
                if (prefab.GetComponent<WearNTear>() == null
                    || prefab.GetComponentInChildren<TreeBase>(true) != null
                    || prefab.GetComponentInChildren<TreeLog>(true) != null
                    || prefab.GetComponentInChildren<Plant>(true) != null
                    || VegetationPrefabNames.Contains(prefabName))
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_category == Piece.PieceCategory.BuildingWorkbench)
                {
                    continue;
                }

                int meshCount = CountVisualMeshes(prefab);
                // Only counts of 1 or 2 pass: 0 means no visible mesh was found, and 3 or more is
                // skipped.
                if (meshCount < 1 || meshCount > 2)
                {
                    continue;
                }

                // touched counts every prefab that got this far, whether or not anything on it
                // changed.
                touched++;
                bool borrowed;
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // Read before the call because the call clears the flag, so fragmentsOff counts
                // only prefabs that really had fragments on.
                bool hadFragments = wear != null && wear.m_autoCreateFragments;
                if (DisableFragmentsAndBorrowFx(prefab, prefabName, woodSource, stoneSource, ironSource, out borrowed))
                {
                    if (hadFragments)
                    {
                        fragmentsOff++;
                    }
                    if (borrowed)
                    {
                        borrowedCount++;
                    }
                }
            }

            if (_logChanges.Value)
            {
                Logger.LogInfo("Low-mesh destroy (<=2 meshes, non-Nature): touched " + touched + " pieces, fragments off " + fragmentsOff + ", borrowed effect " + borrowedCount + ".");
            }
        }

        /// <summary>
        /// Gives the fixed RecuperacionPrefabNames list the same fragment and destroy-effect
        /// treatment as the low-mesh pass, but without mesh or category filters, with its own
        /// source lookup and a shorter keyword list. Fragments are turned off on every listed
        /// prefab that has WearNTear, including those that keep their own destroy effect.
        /// </summary>
        private void ConfigureRecuperacionDestroyEffects()
        {
            // Returns the first named ZNet prefab whose WearNTear has a non-empty destroy effect,
            // so a name whose prefab lacks one is passed over for the next; null when none
            // qualifies.
            GameObject FindFirstWithDestroyEffect(string[] names)
            {
                foreach (string name in names)
                {
                    GameObject candidate = FindZNetPrefab(name);
                    if (candidate == null)
                    {
                        continue;
                    }

                    WearNTear candidateWear = candidate.GetComponent<WearNTear>();
                    if (candidateWear != null && candidateWear.m_destroyedEffect != null && candidateWear.m_destroyedEffect.m_effectPrefabs != null && candidateWear.m_destroyedEffect.m_effectPrefabs.Length > 0)
                    {
                        return candidate;
                    }
                }

                return null;
            }

            GameObject woodSource = FindFirstWithDestroyEffect(new string[] { "woodwall", "wood_wall", "wood_pole" });
            GameObject stoneSource = FindFirstWithDestroyEffect(new string[] { "stone_wall", "stone_pillar", "blackmarble_out_2", "stone_floor_2x2" });
            GameObject ironSource = FindFirstWithDestroyEffect(new string[] { "iron_wall_2x2", "stone_wall" }) ?? stoneSource;
            int fragmentsOff = 0;
            int borrowedCount = 0;

            foreach (string prefabName in RecuperacionPrefabNames)
            {
                // The plugin's loaded prefabs are searched before the ZNet prefab list.
                GameObject prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
                if (prefab == null)
                {
                    continue;
                }

                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear == null)
                {
                    continue;
                }

                if (wear.m_autoCreateFragments)
                {
                    wear.m_autoCreateFragments = false;
                    fragmentsOff++;
                }

                bool hasDestroyedEffect = wear.m_destroyedEffect != null && wear.m_destroyedEffect.m_effectPrefabs != null && wear.m_destroyedEffect.m_effectPrefabs.Length > 0;
                // A prefab that already has a destroy effect keeps it; its fragments were already
                // turned off above.
                if (hasDestroyedEffect)
                {
                    continue;
                }

                // Narrower than the low-mesh keywords: "Tomb", "Pillar", "Altar", "Stalagmite" and
                // "Crystal" do not count as stone here, and only "Cage" selects the iron source.
                bool isStone = prefabName.IndexOf("Stone", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Cross", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Grave", StringComparison.OrdinalIgnoreCase) >= 0
                    || prefabName.IndexOf("Arch", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCage = prefabName.IndexOf("Cage", StringComparison.OrdinalIgnoreCase) >= 0;

                // Same fallback as the low-mesh pass: keyword source, then wood, then stone; with
                // none found the prefab keeps its empty destroy effect.
                GameObject source = (isCage ? ironSource : isStone ? stoneSource : woodSource) ?? woodSource ?? stoneSource;
                if (source == null)
                {
                    continue;
                }

                WearNTear sourceWear = source.GetComponent<WearNTear>();
                if (sourceWear != null)
                {
                    wear.m_destroyedEffect = sourceWear.m_destroyedEffect;
                    if (wear.m_hitEffect == null || wear.m_hitEffect.m_effectPrefabs == null || wear.m_hitEffect.m_effectPrefabs.Length == 0)
                    {
                        wear.m_hitEffect = sourceWear.m_hitEffect;
                    }

                    borrowedCount++;
                }
            }

            // Logged only when something changed, so a repeated run with everything already set
            // writes nothing.
            if (_logChanges.Value && (fragmentsOff > 0 || borrowedCount > 0))
            {
                Logger.LogInfo("Recuperacion destroy: fragments off on " + fragmentsOff + ", borrowed destroy effect for " + borrowedCount + ".");
            }
        }

        /// <summary>
        /// Turns off automatic fragments on every prefab named in NoAutoFragmentPrefabNames; names
        /// not found and prefabs without WearNTear are skipped. Only flags that were on are
        /// counted, so a repeated call reports zero and logs nothing.
        /// </summary>
        private void ApplyNoAutoFragments()
        {
            int disabled = 0;
            foreach (string prefabName in NoAutoFragmentPrefabNames)
            {
                GameObject prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
                if (prefab == null)
                {
                    continue;
                }

                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear != null && wear.m_autoCreateFragments)
                {
                    wear.m_autoCreateFragments = false;
                    disabled++;
                }
            }

            if (_logChanges.Value && disabled > 0)
            {
                Logger.LogInfo("Disabled auto-generated destroy fragments on " + disabled + " Mivorio piece(s).");
            }
        }

        /// <summary>
        /// Adds MivorioWallPaintingStandoff to each of the eight painting prefabs that exists and
        /// lacks it; the component check keeps repeated calls from adding a second copy.
        /// </summary>
        private void ConfigurePaintingStandoff()
        {
            string[] paintingNames = new string[]
            {
                "Mivorio_Painting_Meadows", "Mivorio_Painting_BlackForest", "Mivorio_Painting_Swamp", "Mivorio_Painting_Mountain",
                "Mivorio_Painting_Plains", "Mivorio_Painting_Mistland", "Mivorio_Painting_Ashland", "Mivorio_Painting_Ocean"
            };
            int added = 0;
            foreach (string paintingName in paintingNames)
            {
                GameObject prefab = FindLoadedPrefab(paintingName) ?? FindZNetPrefab(paintingName);
                if (prefab != null && prefab.GetComponent<MivorioWallPaintingStandoff>() == null)
                {
                    prefab.AddComponent<MivorioWallPaintingStandoff>();
                    added++;
                }
            }

            if (_logChanges.Value && added > 0)
            {
                Logger.LogInfo("Added wall-standoff component to " + added + " Mivorio painting prefab(s).");
            }
        }

        /// <summary>
        /// Sets each piece named in PieceIconFileNames to an icon loaded from the file paired with
        /// it, relative to the plugin's folder. Loaded sprites are cached in _pieceIconOverrides by
        /// prefab name, so a file is loaded once and later calls reuse the sprite.
        /// </summary>
        private void ApplyPieceIconOverrides()
        {
            // Info.Location is the plugin assembly's path; its directory is the folder passed to
            // LoadRuntimeIcon.
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            int updated = 0;

            foreach (KeyValuePair<string, string> entry in PieceIconFileNames)
            {
                GameObject prefab = FindLoadedPrefab(entry.Key) ?? FindZNetPrefab(entry.Key);
                Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    // A missing prefab is warned about on every call, and the remaining entries
                    // still run.
                    Logger.LogWarning("Could not replace icon because the piece prefab was not found: " + entry.Key + ".");
                    continue;
                }

                Sprite requestedIcon;
                // A cached null counts as missing, so the load is tried again.
                if (!_pieceIconOverrides.TryGetValue(entry.Key, out requestedIcon) || requestedIcon == null)
                {
                    // When no sprite comes back, nothing is cached and the piece keeps its current
                    // icon.
                    requestedIcon = LoadRuntimeIcon(pluginFolder, entry.Value, entry.Key + "_Icon", piece.m_icon);
                    if (requestedIcon != null)
                    {
                        _pieceIconOverrides[entry.Key] = requestedIcon;
                    }
                }

                // Only real replacements are counted, so a run after the icons are already set
                // logs nothing.
                if (requestedIcon != null && piece.m_icon != requestedIcon)
                {
                    piece.m_icon = requestedIcon;
                    updated++;
                }
            }

            if (_logChanges.Value && updated > 0)
            {
                Logger.LogInfo("Replaced " + updated + " requested piece icons.");
            }
        }

        /// <summary>
        /// CacheLoadedShaders runs first so its cache is filled before FixMaterials goes through
        /// the loaded prefabs; null entries are skipped.
        /// </summary>
        private void FixAllLoadedMaterials()
        {
            CacheLoadedShaders();
            foreach (GameObject prefab in _loadedPrefabs)
            {
                if (prefab != null)
                {
                    FixMaterials(prefab);
                }
            }
        }

        /// <summary>
        /// Returns how many of the three web prefabs now carry the vanilla web material, 0 to 3,
        /// since each ApplyVanillaWebMaterial call returns 0 or 1; the retry coroutine compares it
        /// with 3.
        /// </summary>
        private int ConfigureIndependentWebMaterials()
        {
            int configured = 0;
            configured += ApplyVanillaWebMaterial("Mivorio_Web_Horizontal", "horizontal_web");
            configured += ApplyVanillaWebMaterial("Mivorio_Web_Vertical", "vertical_web");
            configured += ApplyVanillaWebMaterial("Mivorio_Web_Tunnel", "tunnel_web");
            if (_logChanges.Value && configured > 0)
            {
                Logger.LogInfo("Applied original double-sided vanilla web materials to " + configured + " independent web models.");
            }

            return configured;
        }

        /// <summary>
        /// Coroutine that re-applies late visuals over many frames. Each attempt re-applies the web
        /// materials and the special visuals of the stalagmite and crystal prefabs. In the worst
        /// case it runs about 8 + 30 × 12 = 368 frames and then ends without a log line.
        /// </summary>
        private IEnumerator RetryLateVanillaVisualsSoon()
        {
            // Retry until both the web materials and the stalagmite material are in place,
            // up to 30 times.
            for (int frame = 0; frame < 8; frame++)
            {
                // Each yield return null resumes on the next frame, so the first attempt comes
                // eight frames after the coroutine starts.
                yield return null;
            }

            // A failed attempt does not reset stableHits, so the two successful passes need not be
            // consecutive.
            int stableHits = 0;
            for (int attempt = 0; attempt < 30; attempt++)
            {
                int configured = ConfigureIndependentWebMaterials();
                GameObject stalagmite = FindLoadedPrefab("Mivorio_StalagmiteFormation") ?? FindZNetPrefab("Mivorio_StalagmiteFormation");
                if (stalagmite != null)
                {
                    ConfigureSpecialRuntimeVisual(stalagmite);
                }

                // The crystal is re-applied on each attempt but plays no part in the stop
                // condition.
                GameObject crystal = FindLoadedPrefab("Mivorio_CrystalUnorevia") ?? FindZNetPrefab("Mivorio_CrystalUnorevia");
                if (crystal != null)
                {
                    ConfigureSpecialRuntimeVisual(crystal);
                }

                const int expectedWebs = 3;
                bool websInPlace = configured >= expectedWebs;
                // The stalagmite counts as done when one of its materials is named with the
                // "Mivorio_MountainRock" prefix that ConfigureSpecialRuntimeVisual gives it; a
                // missing stalagmite prefab gives false.
                bool stalagmiteInPlace = HasMarkerMaterial(stalagmite, "Mivorio_MountainRock");
                if (websInPlace && stalagmiteInPlace)
                {
                    // Stop only after two successful passes.
                    if (++stableHits >= 2)
                    {
                        if (_logChanges.Value)
                        {
                            Logger.LogInfo("Late vanilla visual retry finished (webs + stalagmite materials in place).");
                        }

                        yield break;
                    }
                }

                // Waits twelve frames between attempts.
                for (int frame = 0; frame < 12; frame++)
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// True when any renderer under the prefab, inactive ones included, has a shared material
        /// whose name starts with marker under ordinal, case-sensitive comparison; false for a null
        /// prefab. Example: "Mivorio_VanillaWeb_tunnel_web" matches marker "Mivorio_VanillaWeb",
        /// which is how the web and stalagmite passes tell they already ran.
        /// </summary>
        private static bool HasMarkerMaterial(GameObject prefab, string marker)
        {
            if (prefab == null)
            {
                return false;
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                foreach (Material material in materials)
                {
                    if (material != null && material.name.StartsWith(marker, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills every material slot of the target's enabled renderers with one textured material
        /// copied from the source prefab, with culling turned off. Returns 1 when the target ends
        /// up with the material. Returns 0 when the target, the source or a textured source
        /// material is missing, or when no renderer could be changed.
        /// </summary>
        private int ApplyVanillaWebMaterial(string targetPrefabName, string sourcePrefabName)
        {
            // Looked up in the ZNet list first, then by case-insensitive name among
            // _loadedPrefabs.
            GameObject target = FindZNetPrefab(targetPrefabName);
            if (target == null)
            {
                foreach (GameObject candidate in _loadedPrefabs)
                {
                    if (candidate != null && string.Equals(candidate.name, targetPrefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        target = candidate;
                        break;
                    }
                }
            }

            // Checked before the source lookup, so a target that already has the material returns
            // 1 without creating another one; a null target gives false here and is caught below.
            if (HasMarkerMaterial(target, "Mivorio_VanillaWeb"))
            {
                return 1;
            }

            GameObject source = FindZNetPrefab(sourcePrefabName);
            if (target == null || source == null)
            {
                Logger.LogWarning("Could not apply vanilla web material: target=" + targetPrefabName + ", source=" + sourcePrefabName + ".");
                return 0;
            }

            Material sourceMaterial = null;
            // Takes the first material with a main texture, renderer by renderer; the inner break
            // leaves only the material loop, so the check after it ends the renderer loop.
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer.sharedMaterials == null)
                {
                    continue;
                }

                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && material.mainTexture != null)
                    {
                        sourceMaterial = material;
                        break;
                    }
                }

                if (sourceMaterial != null)
                {
                    break;
                }
            }

            if (sourceMaterial == null)
            {
                Logger.LogWarning("Vanilla web source has no textured material: " + sourcePrefabName + ".");
                return 0;
            }

            // Copying into a new Material leaves the source prefab's own material unchanged.
            Material doubleSided = new Material(sourceMaterial);
            // The name starts with the "Mivorio_VanillaWeb" marker checked above, which is what
            // lets later calls return early.
            doubleSided.name = "Mivorio_VanillaWeb_" + sourcePrefabName;
            if (doubleSided.HasProperty("_Cull"))
            {
                // _Cull = 0 matches UnityEngine.Rendering.CullMode.Off, so both faces are drawn;
                // shaders without that property keep their culling.
                doubleSided.SetFloat("_Cull", 0f);
            }

            doubleSided.doubleSidedGI = true;

            int configured = 0;
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers and renderers with no material slots are left unchanged and
                // not counted.
                if (renderer == null || !renderer.enabled || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
                {
                    continue;
                }

                // The new array keeps the slot count, so a renderer with two slots gets the copy
                // in both.
                Material[] materials = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = doubleSided;
                }

                renderer.sharedMaterials = materials;
                configured++;
            }

            // Any number of changed renderers collapses to 1, so the caller's sum counts prefabs,
            // not renderers.
            return configured > 0 ? 1 : 0;
        }

        /// <summary>
        /// Appends each item prefab that is not yet in ObjectDB.instance.m_items, matched by name
        /// through ContainsPrefab, and passes it to RegisterItemPrefab. ObjectDB.instance must
        /// already exist when this runs. The name check means a second call adds nothing.
        /// </summary>
        private void AddItemPrefabs()
        {
            int added = 0;
            foreach (GameObject item in _itemPrefabs)
            {
                if (item == null)
                {
                    continue;
                }

                if (!ContainsPrefab(ObjectDB.instance.m_items, item.name))
                {
                    ObjectDB.instance.m_items.Add(item);
                    RegisterItemPrefab(item);
                    added++;
                }
            }

            if (_logChanges.Value && added > 0)
            {
                Logger.LogInfo("Added " + added + " Mivorio item prefabs to ObjectDB.");
            }
        }

        /// <summary>
        /// Sets the sapling's Plant minimum and maximum scale to the same value, so grown plants
        /// always take exactly targetScale; for example, 1.5 gives m_minScale = m_maxScale = 1.5.
        /// Only the ZNet list is searched, and a missing prefab or one without Plant is left alone.
        /// </summary>
        private void ApplyFixedGrownScale(string saplingName, float targetScale)
        {
            GameObject prefab = FindZNetPrefab(saplingName);
            if (prefab == null)
            {
                return;
            }

            Plant plant = prefab.GetComponent<Plant>();
            if (plant != null)
            {
                plant.m_minScale = targetScale;
                plant.m_maxScale = targetScale;
            }
        }

        /// <summary>
        /// Main per-piece pass over _piecePrefabs. For each enabled piece it sets category and
        /// name, applies the visual, effect and support adjustments, and chooses requirements and
        /// crafting station. It then writes some results back into the piece's config entries and
        /// adds the piece to a table.
        /// </summary>
        private void ConfigurePieces()
        {
            int configured = 0;
            int requirementsChanged = 0;
            int addedToTable = 0;
            int workbench = 0;
            int stonecutter = 0;
            int forge = 0;

            foreach (GameObject prefab in _piecePrefabs)
            {
                Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (piece == null)
                {
                    continue;
                }

                // EnsurePieceConfig yields this prefab's config entries; tuning is the optional
                // entry from PieceTuningOverrides, null when there is none.
                PieceConfig binding = EnsurePieceConfig(prefab);
                PieceTuningOverride pieceTuning;
                PieceTuningOverride tuning = PieceTuningOverrides.TryGetValue(prefab.name, out pieceTuning) ? pieceTuning : null;
                // The conditional operator binds after &&, so when a tuning entry sets Enabled it
                // decides, and otherwise the config's Enabled value decides. Example: tuning
                // Enabled = true keeps a piece the config turned off.
                if (tuning != null && tuning.Enabled.HasValue ? !tuning.Enabled.Value : !binding.Enabled.Value)
                {
                    continue;
                }

                configured++;

                Piece.PieceCategory category;
                // Category is set in three steps and the last wins: the parsed config value (no
                // change when it fails to parse), then GetForcedCategory, then a tuning category.
                if (TryParseCategory(binding.Category.Value, out category))
                {
                    piece.m_category = category;
                }

                piece.m_category = GetForcedCategory(prefab.name, piece.m_category);

                if (tuning != null && tuning.Category.HasValue)
                {
                    piece.m_category = tuning.Category.Value;
                }

                ApplyForcedPieceName(prefab.name, piece);
                ConfigureSpecialRuntimeVisual(prefab);
                ClearFreshShipCannonGameplayConfiguration(prefab);
                ConfigureHeavyBuildDestroyedEffects(prefab);
                ConfigureHeavyBuildStructuralSupport(prefab);
                ConfigureVanillaReferenceEffects(prefab);
                ConfigureRuntimeEffects(prefab);

                string requestedRequirements;
                // Requirements priority: the RequirementsByPrefab entry wins, then the decorative default
                // (only when the config entry is blank), then the config entry. A tuning list
                // below then overrides all three. A null parse leaves m_resources as it was, so
                // one piece can add to requirementsChanged twice.
                if (RequirementsByPrefab.TryGetValue(prefab.name, out requestedRequirements))
                {
                    Piece.Requirement[] parsed = ParseRequirements(requestedRequirements);
                    if (parsed != null)
                    {
                        piece.m_resources = parsed;
                        // The config entry is rewritten to the hardcoded string so the config file
                        // shows the requirements in force; the comparison avoids a write when they
                        // already match.
                        if (!string.Equals(binding.Requirements.Value, requestedRequirements, StringComparison.Ordinal))
                        {
                            binding.Requirements.Value = requestedRequirements;
                        }

                        requirementsChanged++;
                    }
                }
                else if (IsRuntimeDecorativePiece(prefab.name) && string.IsNullOrWhiteSpace(binding.Requirements.Value))
                {
                    // If an older DalbeVel.cfg holds a blank Requirements entry, that
                    // entry would otherwise override the intended recipe forever.
                    Piece.Requirement[] parsed = ParseRequirements(GetRuntimeDecorativeRequirements(prefab.name));
                    if (parsed != null)
                    {
                        piece.m_resources = parsed;
                        requirementsChanged++;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(binding.Requirements.Value))
                {
                    Piece.Requirement[] parsed = ParseRequirements(binding.Requirements.Value);
                    if (parsed != null)
                    {
                        piece.m_resources = parsed;
                        requirementsChanged++;
                    }
                }

                if (tuning != null && tuning.Requirements != null)
                {
                    Piece.Requirement[] parsed = ParseRequirements(tuning.Requirements);
                    if (parsed != null)
                    {
                        piece.m_resources = parsed;
                        requirementsChanged++;
                    }
                }

                // The station is derived from the final requirement list, which is the prefab's
                // own list when no parse above succeeded.
                string desiredCraftingStation = GetConstructionStationForRequirements(piece.m_resources);
                CraftingStation craftingStation = FindStation(desiredCraftingStation);
                // When the station cannot be found the piece keeps its current station, but the
                // config entry and the counters below still use the desired name.
                if (craftingStation != null)
                {
                    piece.m_craftingStation = craftingStation;
                }

                if (!string.Equals(binding.CraftingStation.Value, desiredCraftingStation, StringComparison.Ordinal))
                {
                    binding.CraftingStation.Value = desiredCraftingStation;
                }

                // Counting goes by name: anything other than "forge" or "piece_stonecutter" counts
                // as workbench.
                if (string.Equals(desiredCraftingStation, "forge", StringComparison.Ordinal))
                {
                    forge++;
                }
                else if (string.Equals(desiredCraftingStation, "piece_stonecutter", StringComparison.Ordinal))
                {
                    stonecutter++;
                }
                else
                {
                    workbench++;
                }

                // A non-blank tuning PieceTable takes precedence over the config value.
                string pieceTable = binding.PieceTable.Value;
                if (tuning != null && !string.IsNullOrWhiteSpace(tuning.PieceTable))
                {
                    pieceTable = tuning.PieceTable;
                }

                // With the move option on, a "Hammer" table in any letter case is replaced by the
                // default table and the config entry is rewritten, so later runs read the default
                // table directly.
                if (_moveHammerEntriesToDefaultTable.Value && string.Equals(pieceTable, "Hammer", StringComparison.OrdinalIgnoreCase))
                {
                    pieceTable = _defaultPieceTable.Value;
                    binding.PieceTable.Value = pieceTable;
                }

                if (AddPieceToTable(prefab, pieceTable))
                {
                    addedToTable++;
                }
            }

            Logger.LogInfo("Configured " + configured + " Dalbevel. Requirements changed: " + requirementsChanged + ". Stations: workbench=" + workbench + ", stonecutter=" + stonecutter + ", forge=" + forge + ". Added to tables: " + addedToTable + ".");
        }

        /// <summary>
        /// Applies name-specific visuals: vanilla mountain rock for the stalagmite and a one-time
        /// concrete material for the arch. Window prefabs get frame and glass materials, glass bump
        /// map and transparency, pane narrowing, a mixed destroy effect and hammer place sounds. It
        /// is called from ConfigurePieces and, for the stalagmite and crystal, repeatedly from the
        /// retry coroutine.
        /// </summary>
        private void ConfigureSpecialRuntimeVisual(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            if (string.Equals(prefab.name, "Mivorio_StalagmiteFormation", StringComparison.OrdinalIgnoreCase))
            {
                // "Mivorio_MountainRock" is the marker RetryLateVanillaVisualsSoon checks to
                // decide the stalagmite is done.
                ApplyVanillaSurfaceMaterial(prefab, "rock1_mountain", "Mivorio_MountainRock", false);
            }
            else if (string.Equals(prefab.name, "Arch_A_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                ConfigureConcreteMaterialOnce(prefab);
            }
            else if (VentanasPrefabNameSet.Contains(prefab.name))
            {
                // The walk includes the root and inactive parts. Parts are picked by
                // case-insensitive name prefix: "wood_beam" parts take the frame material and
                // "Cube" parts the glass treatment.
                Transform[] componentTransforms = prefab.GetComponentsInChildren<Transform>(true);
                for (int ti = 0; ti < componentTransforms.Length; ti++)
                {
                    Transform part = componentTransforms[ti];
                    GameObject partGo = part.gameObject;
                    string objectName = partGo.name;
                    if (objectName.StartsWith("wood_beam", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyVanillaSurfaceMaterial(partGo, "wood_beam", "Mivorio_VentanasFrame", false);
                    }
                    else if (objectName.StartsWith("Cube", StringComparison.OrdinalIgnoreCase))
                    {
                        // Glass parts take the crystal wall surface first, then the bump map from
                        // Cristal_BumpMap.png, then the transparency settings.
                        ApplyVanillaSurfaceMaterial(partGo, "crystal_wall_1x1", "Mivorio_VentanasGlass", true);
                        ApplyExternalBumpMapOnce(partGo, "Cristal_BumpMap.png", "Mivorio_VentanasGlassBump");
                        ConfigureCrystalPanelTransparency(partGo);

                        // Only three window variants have their pane narrowed, with the factor
                        // passed as given: 0.23 for the 3x2 and 4x2 v4 windows and 0.24 for the
                        // 2x2 v4 window.
                        if (string.Equals(prefab.name, "Mivorio_Window_3x2_v4", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(prefab.name, "Mivorio_Window_4x2_v4", StringComparison.OrdinalIgnoreCase))
                        {
                            NarrowVentanasGlassPane(partGo, 0.23f);
                        }
                        else if (string.Equals(prefab.name, "Mivorio_Window_2x2_v4", StringComparison.OrdinalIgnoreCase))
                        {
                            NarrowVentanasGlassPane(partGo, 0.24f);
                        }
                    }
                }

                // The destroy effect combines the wood-destroyed sound with crystal_wall_1x1's
                // destroy effect; it is assigned only when the result holds an entry, otherwise
                // the window keeps its old effect.
                WearNTear windowWear = prefab.GetComponent<WearNTear>();
                GameObject vanillaGlassSource = FindZNetPrefab("crystal_wall_1x1");
                if (windowWear != null && vanillaGlassSource != null)
                {
                    EffectList glassCrackEffect = CreateEffectList(new string[] { "sfx_wood_destroyed" });
                    EffectList vanillaDestroyedEffect = GetDestroyedEffect(vanillaGlassSource);
                    EffectList combinedDestroyEffect = CreateMixedDestroyedEffect(glassCrackEffect, vanillaDestroyedEffect);
                    if (combinedDestroyEffect != null && combinedDestroyEffect.m_effectPrefabs != null && combinedDestroyEffect.m_effectPrefabs.Length > 0)
                    {
                        windowWear.m_destroyedEffect = combinedDestroyEffect;
                    }
                }

                Piece windowPiece = prefab.GetComponent<Piece>();
                if (windowPiece != null)
                {
                    // Existing place effects are kept except those whose prefab name starts with
                    // "sfx_build_hammer_", and the wood and crystal hammer sounds are then
                    // appended. Example: a particle effect plus a stone hammer sound becomes the
                    // particle effect, the wood hammer sound and the crystal hammer sound.
                    // Stripping first keeps repeated calls from stacking hammer sounds.
                    System.Collections.Generic.List<EffectList.EffectData> placeEffects = new System.Collections.Generic.List<EffectList.EffectData>();
                    if (windowPiece.m_placeEffect != null && windowPiece.m_placeEffect.m_effectPrefabs != null)
                    {
                        foreach (EffectList.EffectData existingEffect in windowPiece.m_placeEffect.m_effectPrefabs)
                        {
                            if (existingEffect == null || existingEffect.m_prefab == null)
                            {
                                continue;
                            }

                            if (!existingEffect.m_prefab.name.StartsWith("sfx_build_hammer_", StringComparison.OrdinalIgnoreCase))
                            {
                                placeEffects.Add(existingEffect);
                            }
                        }
                    }

                    // A hammer sound prefab that cannot be found is simply left out of the list.
                    GameObject woodHit = FindAnyPrefab("sfx_build_hammer_wood");
                    if (woodHit != null)
                    {
                        placeEffects.Add(new EffectList.EffectData { m_prefab = woodHit, m_enabled = true, m_variant = -1 });
                    }

                    GameObject crystalHit = FindAnyPrefab("sfx_build_hammer_crystal");
                    if (crystalHit != null)
                    {
                        placeEffects.Add(new EffectList.EffectData { m_prefab = crystalHit, m_enabled = true, m_variant = -1 });
                    }

                    windowPiece.m_placeEffect = new EffectList { m_effectPrefabs = placeEffects.ToArray() };
                }
            }

            // Runs for every prefab passed in, not only the names handled above.
            ConfigureVisualMaterials(prefab);
            if (string.Equals(prefab.name, "Mivorio_CrystalUnorevia", StringComparison.OrdinalIgnoreCase))
            {
                RemoveCrystalUnoreviaEffects(prefab);
            }
        }
    }
}
