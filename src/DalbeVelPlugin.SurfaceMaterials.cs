/*
 * Gives custom building pieces the look of vanilla game pieces by copying materials from prefabs
 * found through FindZNetPrefab into the pieces' renderers. PickVanillaSurfaceMaterial chooses the
 * source material. The Apply methods then put copies of it into the target's slots, naming each
 * copy with a marker prefix or suffix so that a repeated call recognises and skips slots it
 * already converted. SyncMaterialRenderState copies shader and blending state, both to refresh
 * converted slots and to match glass to crystal_wall_1x1. ConfigureVisualMaterials picks the
 * adjustments for each prefab by name, and IsRuntimeDecorativePiece is a case-insensitive name
 * lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        // Picks the first usable material of a vanilla prefab, skipping "Snow", "Frac", ghost,
        // placeholder, Worn/Broken/destruct pieces and particle renderers; a skipped material
        // only serves as fallback, so no material index is hardcoded.
        private static Material PickVanillaSurfaceMaterial(GameObject src)
        {
            // A null prefab gives null, which callers treat the same as a prefab with no usable
            // material.
            if (src == null) return null;
            // Passing true includes renderers on inactive children, so "first" means first in
            // GetComponentsInChildren order over the whole hierarchy, hidden parts included.
            var renderers = src.GetComponentsInChildren<Renderer>(true);
            Material fallback = null;
            foreach (var rr in renderers)
            {
                if (rr == null || rr is ParticleSystemRenderer) continue;
                var m = rr.sharedMaterial;
                if (m == null) continue;
                // Names are lowercased so the Contains checks ignore case; "snow" is tested on
                // both the object and the material name, while the other words are tested on the
                // object name only.
                string objectName = rr.gameObject.name.ToLowerInvariant(), materialName = m.name.ToLowerInvariant();
                bool skip = objectName.Contains("snow") || materialName.Contains("snow")
                    || objectName.Contains("frac") || objectName.Contains("ghost") || objectName.Contains("placeholder");
                // Walks from the renderer up through its parents, stopping before the prefab root,
                // so a root whose own name contains "destruct" does not disqualify every renderer.
                // An ancestor must be named exactly "worn" or "broken", while "destruct" may
                // appear anywhere in the name. The loop stops as soon as skip is set.
                for (Transform t = rr.transform; !skip && t != null && t != src.transform; t = t.parent)
                {
                    string tn = t.gameObject.name.ToLowerInvariant();
                    if (tn == "worn" || tn == "broken" || tn.Contains("destruct")) skip = true;
                }
                // Only the first skipped material is kept. For renderers ordered [snow cap,
                // Worn/plank, body], the body's material is returned. If only the first two exist,
                // the snow cap's material is returned.
                if (skip) { if (fallback == null) fallback = m; continue; }
                return m;
            }
            // Null here means no renderer carried any material at all.
            return fallback;
        }

        private void ApplyVanillaSurfaceMaterial(GameObject target, string sourcePrefabName, string marker,
            bool reassertRenderState = false)
        {
            // The source material is looked up again on every call and is never cached.
            var src = PickVanillaSurfaceMaterial(FindZNetPrefab(sourcePrefabName));
            if (src == null) { Logger.LogWarning("Could not find material from " + sourcePrefabName + " for " + target.name + "."); return; }
            foreach (var rr in target.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rr.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                // Whether a renderer was already converted is decided by slot 0 alone, with a
                // case-sensitive prefix match against marker.
                if (mats[0] != null && mats[0].name.StartsWith(marker, StringComparison.Ordinal))
                {
                    // Without reassertRenderState, converted renderers are left untouched, which
                    // makes repeated calls idempotent.
                    if (!reassertRenderState) continue;
                    // Already converted: refresh the render state (shader, queue, RenderType,
                    // _Mode, keywords) of every marked material from the picked one.
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var slotMaterial = mats[i];
                        if (slotMaterial != null && slotMaterial.name.StartsWith(marker, StringComparison.Ordinal))
                            SyncMaterialRenderState(src, slotMaterial);
                    }
                    continue;
                }
                // One copy is shared by all slots of this renderer, but each renderer gets its own
                // copy. The name starts with marker so the check above catches this renderer next
                // time.
                var replacement = new Material(src);
                replacement.name = marker + "_" + rr.name;
                // HideAndDontSave keeps the runtime copy out of the hierarchy and out of saving,
                // and Unity does not unload it with a scene.
                replacement.hideFlags = HideFlags.HideAndDontSave;
                // The new array keeps the old length, so every submesh still gets a material.
                var replacements = new Material[mats.Length];
                for (int i = 0; i < replacements.Length; i++) replacements[i] = replacement;
                rr.sharedMaterials = replacements;
            }
        }

        // Copies shader, blend/ZWrite/cutoff floats, alpha keywords, render queue and
        // the RenderType tag from src to dst.
        private static void SyncMaterialRenderState(Material src, Material dst)
        {
            // If either material is null, nothing is changed.
            if (src == null || dst == null) return;
            if (src.shader != null) dst.shader = src.shader;
            // Each float is copied only if both materials declare it, so a property missing on
            // either side keeps dst's current value.
            foreach (string p in new[] { "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" })
                if (src.HasProperty(p) && dst.HasProperty(p))
                    dst.SetFloat(p, src.GetFloat(p));
            foreach (string kw in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" })
            {
                // dst ends up with exactly src's keyword state: a keyword that is off on src is
                // switched off on dst even if dst had it on.
                if (src.IsKeywordEnabled(kw)) dst.EnableKeyword(kw); else dst.DisableKeyword(kw);
            }
            dst.renderQueue = src.renderQueue;
            // Without searching fallbacks, a src lacking the RenderType tag yields "Opaque" for
            // dst.
            dst.SetOverrideTag("RenderType", src.GetTag("RenderType", false, "Opaque"));
        }

        // Applies a vanilla piece's surface material to every slot on `prefab` except slots already
        // carrying the marker and except slots whose material name contains skipMaterialNameContains
        // (e.g. "frac"/"snow").
        private void ApplyVanillaSurfaceMaterialSkippingNamed(GameObject prefab, string sourcePrefabName,
            string skipMaterialNameContains, string marker)
        {
            // A null prefab is a silent no-op, unlike the missing-material case below, which can
            // log.
            if (prefab == null) return;
            var picked = PickVanillaSurfaceMaterial(FindZNetPrefab(sourcePrefabName));
            if (picked == null)
            {
                if (_logChanges.Value) Logger.LogWarning("Could not find a vanilla surface material from " + sourcePrefabName + " for " + prefab.name + ".");
                return;
            }

            // applied counts individual slots, not renderers.
            int applied = 0;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a fresh array, so edits to mats only take effect when
                // it is assigned back below.
                var mats = r.sharedMaterials;
                bool changedRenderer = false;
                // Unlike ApplyVanillaSurfaceMaterial, every eligible slot gets its own copy. The
                // copy is named marker plus the old material name, with no separator, so the
                // original name remains readable.
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (m.name.IndexOf(skipMaterialNameContains, StringComparison.OrdinalIgnoreCase) >= 0) continue; // keep snow/frac caps
                    if (m.name.StartsWith(marker, StringComparison.Ordinal)) continue; // already one of our vanilla surface copies
                    var copy = new Material(picked);
                    copy.name = marker + m.name;
                    mats[i] = copy;
                    changedRenderer = true;
                    applied++;
                }
                // The array is written back only when a slot changed, so renderers with nothing to
                // convert are not reassigned.
                if (changedRenderer) r.sharedMaterials = mats;
            }
            if (_logChanges.Value && applied > 0)
                Logger.LogInfo("Applied " + sourcePrefabName + "'s surface material to " + applied + " slot(s) on " + prefab.name + " (kept anything named like \"" + skipMaterialNameContains + "\").");
        }

        // Syncs every transparent/cutout Standard material (_Mode 2 or 3) on the prefab to the
        // render state of crystal_wall_1x1's glass, working on a "_MivorioGlass" copy of each.
        private void ApplyGlassBottleTransparency(GameObject prefab)
        {
            if (prefab == null) return;
            // The reference comes through the same picker, so snow, ghost, placeholder and
            // Worn/Broken parts of crystal_wall_1x1 are passed over here too.
            var reference = PickVanillaSurfaceMaterial(FindZNetPrefab("crystal_wall_1x1"));
            if (reference == null)
            {
                if (_logChanges.Value)
                    Logger.LogWarning("[GLASSFIX] " + prefab.name + ": could not find a vanilla glass material (crystal_wall_1x1) to copy render state from.");
                return;
            }

            // inspected counts every non-null slot that has a shader; patched counts only the
            // Standard slots with _Mode 2 or 3 that get synced.
            int inspected = 0;
            int patched = 0;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool changedRenderer = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null || m.shader == null) continue;
                    inspected++;
                    // Only plain Standard shader materials with _Mode are handled.
                    if (m.shader.name != "Standard" || !m.HasProperty("_Mode")) continue;
                    float mode = m.GetFloat("_Mode");
                    if (mode != 2f && mode != 3f) continue; // not a transparent/cutout glass material
                    // The suffix check means a repeated call keeps working on the existing copy
                    // rather than wrapping it in another copy.
                    if (!m.name.EndsWith("_MivorioGlass", StringComparison.Ordinal))
                    {
                        var copy = new Material(m);
                        copy.name = m.name + "_MivorioGlass";
                        mats[i] = copy;
                        // m is redirected to the copy so the sync below writes the copy and never
                        // the original material, which other prefabs may also use.
                        m = copy;
                        changedRenderer = true;
                    }
                    // The sync also overwrites _Mode with the reference's value. On a later call,
                    // this copy passes the mode check only if that copied value is 2 or 3.
                    SyncMaterialRenderState(reference, m);
                    // Depth write on for the patched glass copies.
                    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
                    patched++;
                }
                if (changedRenderer) r.sharedMaterials = mats;
            }
            // Logged on every call while logging is enabled, even when zero materials were
            // patched.
            if (_logChanges.Value)
                Logger.LogInfo("[GLASSFIX] " + prefab.name + ": " + inspected + " material(s) scanned, " + patched + " glass material(s) synced to crystal_wall_1x1's transparency.");
        }

        /// <summary>
        /// Replaces target slots with a per-slot copy of one named vanilla material instead of the
        /// picked surface material. A null or empty targetMaterialFragment selects every slot, and
        /// preserveTargetMainTexture keeps each slot's own _MainTex on the copy.
        /// </summary>
        private void ApplyVanillaNamedMaterial(GameObject target, string sourcePrefabName, string sourceMaterialFragment, string targetMaterialFragment, string marker, bool preserveTargetMainTexture = false)
        {
            var source = FindZNetPrefab(sourcePrefabName);
            Material sourceMaterial = null;
            if (source != null)
            {
                foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // The fragment match ignores case, and the first match in renderer and
                        // slot order wins.
                        if (material != null && material.name.IndexOf(sourceMaterialFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            sourceMaterial = material;
                            break;
                        }
                    }
                    // This second break ends the outer renderer loop once the inner loop has found
                    // a match.
                    if (sourceMaterial != null) break;
                }
            }

            // Both a missing source prefab and a missing material end here, and the warning is
            // logged regardless of _logChanges.
            if (sourceMaterial == null)
            {
                Logger.LogWarning("Could not find material " + sourceMaterialFragment + " from " + sourcePrefabName + " for " + target.name + ".");
                return;
            }

            foreach (var renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                var mats = renderer.sharedMaterials;
                bool changedRenderer = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // Slots already holding a marked copy are skipped, so repeated calls do not
                    // stack copies.
                    if (m.name.StartsWith(marker, StringComparison.Ordinal)) continue;
                    if (!string.IsNullOrEmpty(targetMaterialFragment) && m.name.IndexOf(targetMaterialFragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The texture is read before the slot is replaced, since the copy would
                    // otherwise carry the source's texture.
                    var originalTexture = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    var copy = new Material(sourceMaterial);
                    // The slot index in the name keeps the copies for each slot of one renderer
                    // distinct.
                    copy.name = marker + "_" + renderer.name + "_" + i;
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    // The original texture is kept only when asked for, when the old slot had a
                    // texture and when the copy has the property; otherwise the source material's
                    // texture stays.
                    if (preserveTargetMainTexture && originalTexture != null && copy.HasProperty("_MainTex")) copy.SetTexture("_MainTex", originalTexture);
                    mats[i] = copy;
                    changedRenderer = true;
                }
                if (changedRenderer) renderer.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Matches the prefab name case-insensitively and runs at most one branch; names not listed
        /// leave the prefab unchanged. Each branch passes its helper its own label string.
        /// </summary>
        private void ConfigureVisualMaterials(GameObject prefab)
        {
            string name = prefab.name;
            if (string.Equals(name, "Mivorio_Wooden_ShortCrate", StringComparison.OrdinalIgnoreCase))
            {
                TransformMainTexturesOnce(prefab, "MivorioWoodLight20", pixel =>
                {
                    // Unity's hue runs from 0 to 1. For (0.5, 0.3, 0.1), hue = (0.2/0.4)/6 ≈ 0.083
                    // and sat = 0.4/0.5 = 0.8, so the pixel is brightened. A grey (0.4, 0.4, 0.4)
                    // has sat 0 and passes through unchanged.
                    Color.RGBToHSV(pixel, out float hue, out float sat, out float val);
                    if (hue >= 0.025f && hue <= 0.18f && sat >= 0.12f)
                    {
                        return BrightenColor(pixel, 1.2f);
                    }
                    return pixel;
                });
            }
            else if (string.Equals(name, "Mivorio_Sofa_Victorian_Left", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Mivorio_Sofa_Victorian_Right", StringComparison.OrdinalIgnoreCase))
            {
                TransformMainTexturesOnce(prefab, "MivorioRedFabricLight30", pixel =>
                {
                    Color.RGBToHSV(pixel, out float hue, out float sat, out _);
                    // Red sits at both ends of the hue circle, so both the low range and the high
                    // range count. redWeight is only ever 0 or 1.
                    float redWeight = (hue <= 0.075f || hue >= 0.96f) ? 1f : 0f;
                    // (0.6, 0.1, 0.1) has hue 0 and sat ≈ 0.83, so it is brightened; a red below
                    // 0.20 saturation is left as is.
                    if (redWeight > 0f && sat >= 0.20f) return BrightenColor(pixel, 1.3f);
                    return pixel;
                });
            }
            else if (string.Equals(name, "Mivorio_Tied_Sack_Small", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Mivorio_Tied_Sack_Big", StringComparison.OrdinalIgnoreCase))
            {
                TransformNamedMaterialTexturesOnce(prefab, "Tela", "MivorioSackClothDark15", pixel =>
                {
                    // Scales RGB by 0.85 and keeps alpha: (0.8, 0.6, 0.4) becomes (0.68, 0.51,
                    // 0.34). A factor below 1 cannot push a channel past 1.
                    return new Color(pixel.r * 0.85f, pixel.g * 0.85f, pixel.b * 0.85f, pixel.a);
                });
            }
            else if (string.Equals(name, "Mivorio_FeedingTrough", StringComparison.OrdinalIgnoreCase))
            {
                TransformMainTexturesOnce(prefab, "MivorioNeutralWood", pixel =>
                {
                    Color.RGBToHSV(pixel, out float hue, out float sat, out _);
                    // Uses the same brown band as the crate, with its upper hue bound at 0.19
                    // instead of 0.18; pixels outside the band are returned untouched.
                    if (hue < 0.025f || hue > 0.19f || sat < 0.12f) return pixel;
                    // Shifts warm wood toward neutral by cutting red and raising blue: (0.5, 0.3,
                    // 0.1) becomes (0.43, 0.288, 0.112).
                    Color tinted = new Color(pixel.r * 0.86f, pixel.g * 0.96f, pixel.b * 1.12f, pixel.a);
                    return new Color(Mathf.Clamp01(tinted.r), Mathf.Clamp01(tinted.g), Mathf.Clamp01(tinted.b), pixel.a);
                });
            }
            else if (string.Equals(name, "Mivorio_BookAndQuill", StringComparison.OrdinalIgnoreCase))
            {
                TintRuntimeVisualOnce(prefab, 1.2f, "MivorioLight20");
            }
            else if (string.Equals(name, "Mivorio_Chair_Viking", StringComparison.OrdinalIgnoreCase))
            {
                TintRuntimeVisualOnce(prefab, 1.15f, "MivorioLight15");
            }
            else if (string.Equals(name, "Mivorio_FryingPan", StringComparison.OrdinalIgnoreCase))
            {
                AdjustRuntimeGlossinessOnce(prefab, 0.1f, "MivorioGlossPlus10");
            }
            else if (string.Equals(name, "Mivorio_Bench_Garden", StringComparison.OrdinalIgnoreCase))
            {
                TintRuntimeVisualOnce(prefab, 1.06f, "MivorioLight06");
            }
            else if (string.Equals(name, "Mivorio_Table_Center", StringComparison.OrdinalIgnoreCase))
            {
                // The two matte branches pass different labels, so each prefab's treatment is
                // recorded separately.
                ConfigureFullyMatteMaterialsOnce(prefab, "MivorioFullyMatte");
            }
            else if (string.Equals(name, "Mivorio_WoodenBoxes", StringComparison.OrdinalIgnoreCase))
            {
                ConfigureFullyMatteMaterialsOnce(prefab, "MivorioBoxesFullyMatte");
            }
            else if (string.Equals(name, "Mivorio_OwlStatue_Bronze", StringComparison.OrdinalIgnoreCase))
            {
                // These steps run in order on the same prefab. The brazier's material first
                // replaces every unmarked slot, because the target fragment is null, and the later
                // calls then work on the prefab as changed by that swap.
                ApplyVanillaNamedMaterial(prefab, "CastleKit_brazier", "Brazier_Mat", null, "MivorioVanillaBronze");
                ApplyExternalAlbedoOnce(prefab, "Owl Statue 1 BaseMap.png", "MivorioOwlCustomAlbedo");
                TransformMainTexturesOnce(prefab, "MivorioOwlDarkAreas05", pixel =>
                {
                    // Rec. 709 luminance weights. (0.3, 0.3, 0.3) has luminance 0.3 and becomes
                    // 0.285, while (0.6, 0.5, 0.4) has luminance ≈ 0.514 and stays the same.
                    float luminance = pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
                    return luminance < 0.48f ? new Color(pixel.r * 0.95f, pixel.g * 0.95f, pixel.b * 0.95f, pixel.a) : pixel;
                });
                PolishBronzeOnce(prefab);
            }
            else if (string.Equals(name, "Mivorio_CrystalUnorevia", StringComparison.OrdinalIgnoreCase))
            {
                ConfigureOriginalCrystalGlassOnce(prefab);
            }
        }

        private static void RemoveCrystalUnoreviaEffects(GameObject prefab)
        {
            // If no child of that name is found, nothing happens.
            var group = FindChildByName(prefab, "Mivorio_MistTorchEffects");
            // DestroyImmediate removes the child at once, not at the end of the frame, so code
            // that runs later in the same frame no longer sees it.
            if (group != null) UnityEngine.Object.DestroyImmediate(group);
        }

        private static bool IsRuntimeDecorativePiece(string prefabName)
        {
            // A case-insensitive test against a fixed list of names plus the four occult pillar
            // constants. A name that differs from every entry, including a null name against the
            // literal names, gives false.
            return string.Equals(prefabName, "Mivorio_WheatSack", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wooden_ShortCrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Coffin_Broken", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Table_Feasting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Sofa_Victorian_Left", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Stone_Throne", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Stone_Altar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Ornate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Table_Nouveau", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Chair_Nouveau", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_StalagmiteFormation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenBucket_1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_FeedingTrough", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_BookAndQuill", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Chair_Viking", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wardrobe_1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_FryingPan", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Web_Horizontal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Web_Vertical", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Web_Tunnel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wooden_Ladles", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wooden_Stool", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_BreweryBarrel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenBucket_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Table_Wooden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Wood", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Garden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, OccultPillarRoundAPrefabName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, OccultPillarRoundBPrefabName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, OccultPillarSquareAPrefabName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, OccultPillarSquareBPrefabName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_MedievalBottle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wardrobe_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenCross", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HildirSofa_Left", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HildirSofa_Right", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Table_Hildir", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_DvergrCrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_OwlStatue_Bronze", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Statue_Guardian", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_CrystalUnorevia", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Wooden_Dresser", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Meadows", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_BlackForest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Swamp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Mountain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Plains", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Mistland", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Ashland", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Painting_Ocean", StringComparison.OrdinalIgnoreCase);
        }
    }
}
