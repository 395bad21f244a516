/*
 * Adjusts how prefab models look and sit at runtime, keyed by prefab name, through a plugin built
 * on BepInEx and Unity. ApplyRuntimeModelAdjustments rotates, scales or offsets a visual's
 * transform, the grounding helpers shift a visual by its renderer bounds, and two Configure
 * methods rework the colliders of a prefab template. The material helpers swap renderers' shared
 * materials for copies with raised glossiness or a transformed main texture. Most transform edits
 * multiply or add onto the current values, so repeating a call stacks its effect. Only the texture
 * helpers skip materials they have already converted.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// At most one branch runs. The three set lookups come first and return, so a name in one
        /// of those sets never reaches the per-name chain below. That chain compares names
        /// case-insensitively. Scale edits multiply the current localScale, so a second call
        /// compounds them: a Mivorio_Table_Medieval scale of 1 becomes 1.43 and then about 2.04.
        /// </summary>
        private void ApplyRuntimeModelAdjustments(string prefabName, GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            if (VentanasPrefabNameSet.Contains(prefabName))
            {
                // Assigns the rotation outright, so any rotation the visual already had is
                // discarded.
                visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                return;
            }

            if (PotPrefabNames.Contains(prefabName))
            {
                // Scales uniformly by the per-name factor from GetPotScale, on top of the existing
                // scale.
                visual.transform.localScale *= GetPotScale(prefabName);
                return;
            }

            if (RugPrefabNameSet.Contains(prefabName))
            {
                // The prefix test is case-insensitive, so any name that starts with
                // "mivorio_rug_4x2" gets 0.85. Every other rug gets 0.70, so a scale of 2 becomes
                // 1.7 or 1.4.
                float rugScale = prefabName.StartsWith("mivorio_rug_4x2", StringComparison.OrdinalIgnoreCase) ? 0.85f : 0.70f;
                visual.transform.localScale *= rugScale;
                return;
            }

            // A prefab enters this branch if either table has an entry for it. Each table is then
            // applied only when it holds the name, so a prefab can get a turn, an offset, or both.
            if (Rope26VisualOffsetByPrefab.ContainsKey(prefabName) || Rope26YRotationByPrefab.ContainsKey(prefabName))
            {
                if (Rope26YRotationByPrefab.TryGetValue(prefabName, out float yRotation))
                {
                    // The Y turn is multiplied on the left, so it comes after the existing
                    // rotation and keeps any tilt the visual already had, instead of replacing it.
                    visual.transform.localRotation = Quaternion.Euler(0f, yRotation, 0f) * visual.transform.localRotation;
                }

                if (Rope26VisualOffsetByPrefab.TryGetValue(prefabName, out Vector3 offset))
                {
                    // The offset is added to the current local position, in the parent's space.
                    visual.transform.localPosition += offset;
                }
            }
            else if (string.Equals(prefabName, "Mivorio_Rope_Vertical", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            else if (string.Equals(prefabName, "Mivorio_HangingRope_Wall_1", StringComparison.OrdinalIgnoreCase))
            {
                // The three config values are read each time this runs, so a changed setting only
                // reaches visuals adjusted afterwards. The offset is added to the current
                // position, not assigned.
                Vector3 hangingRopeWallOffset = new Vector3(_hangingRopeWallOffsetX.Value, _hangingRopeWallOffsetY.Value, _hangingRopeWallOffsetZ.Value);
                visual.transform.localPosition += hangingRopeWallOffset;
            }
            else if (string.Equals(prefabName, "Mivorio_Hanging_Float", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_HangingRope_Float", StringComparison.OrdinalIgnoreCase))
            {
                // PotRuntimeScale is also used for the wooden cages, the brewery barrel and the
                // detailed hay bale hitbox, so changing it resizes all of them.
                visual.transform.localScale *= PotRuntimeScale;
            }
            else if (string.Equals(prefabName, "Mivorio_Tied_Sack_Small", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Tied_Sack_Big", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 0.55f;
            }
            else if (string.Equals(prefabName, "Mivorio_Wooden_Cage_Small", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Wooden_Cage_Medium", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Wooden_Cage_Big", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= PotRuntimeScale;
            }
            else if (string.Equals(prefabName, "Mivorio_Stone_Fence", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 0.70f;
            }
            else if (string.Equals(prefabName, "Mivorio_Bench_Ornate", StringComparison.OrdinalIgnoreCase))
            {
                // Vector3.Scale stretches only X: a scale of (2, 2, 2) becomes (3.45, 2, 2).
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.725f, 1f, 1f));
            }
            else if (string.Equals(prefabName, "Mivorio_Table_Medieval", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 1.43f;
            }
            else if (string.Equals(prefabName, "Mivorio_Table_Round", StringComparison.OrdinalIgnoreCase))
            {
                // Widens X and Z by 1.54 and keeps the height.
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.54f, 1f, 1.54f));
            }
            else if (string.Equals(prefabName, "Mivorio_OwlStatue_Bronze", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 0.72f;
            }
            else if (string.Equals(prefabName, "Mivorio_Chair_Viking", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 1.05f;
            }
            else if (string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 1.54f;
            }
            else if (string.Equals(prefabName, "Mivorio_Stone_Tombs_1", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Stone_Tombs_2", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 1.15f;
            }
            else if (string.Equals(prefabName, "Arch_A_mivorio", StringComparison.OrdinalIgnoreCase))
            {
                // Only the Z axis is stretched, fourfold.
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1f, 1f, 4f));
            }
            else if (string.Equals(prefabName, "Mivorio_Statue_Guardian", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 2.60f;
            }
            else if (string.Equals(prefabName, OccultPillarRoundAPrefabName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, OccultPillarRoundBPrefabName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, OccultPillarSquareAPrefabName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, OccultPillarSquareBPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 1.20f;
            }
            else if (string.Equals(prefabName, "Mivorio_CrystalUnorevia", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale *= 0.5f;
            }
            else if (string.Equals(prefabName, "Mivorio_Wooden_Ladles", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.5f, 0.5f, 0.5f));
            }
            else if (string.Equals(prefabName, "Mivorio_BreweryBarrel", StringComparison.OrdinalIgnoreCase))
            {
                // Scaling by the same value on all three axes has the same effect as multiplying
                // by PotRuntimeScale.
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(PotRuntimeScale, PotRuntimeScale, PotRuntimeScale));
            }

            else if (string.Equals(prefabName, "Mivorio_WoodenBucket_2", StringComparison.OrdinalIgnoreCase))
            {
                // The rotation is assigned, not composed, and then the scale is reduced uniformly
                // to 0.75.
                visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.75f, 0.75f, 0.75f));
            }
            else if (string.Equals(prefabName, "Mivorio_Table_Wooden", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.25f, 1.25f, 1.25f));
                // Adds 0.05 to _Glossiness on copies of the materials that have that property,
                // clamped to 1.
                AdjustRuntimeGlossiness(visual, 0.05f);
            }
            else if (string.Equals(prefabName, "Mivorio_Bench_Wood", StringComparison.OrdinalIgnoreCase))
            {
                // The same X turn as the wooden table, plus a -2.5 degree twist about Y.
                visual.transform.localRotation = Quaternion.Euler(-90f, -2.5f, 0f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.25f, 1.25f, 1.25f));
                AdjustRuntimeGlossiness(visual, 0.05f);
            }
            else if (string.Equals(prefabName, "Mivorio_Chair_Nouveau", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1f, 0.95f, 1f));
            }
            else if (string.Equals(prefabName, "Mivorio_Bench_Garden", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.7f, 0.7f, 0.7f));
            }
            else if (string.Equals(prefabName, "Mivorio_MedievalBottle", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                visual.transform.localScale *= 0.5f;
            }
            else if (string.Equals(prefabName, "Mivorio_WoodenCross", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.169f, 0.169f, 0.169f));
            }
            else if (string.Equals(prefabName, "Mivorio_Web_Horizontal", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.2f, 0.2f, 0.2f));
            }
            else if (string.Equals(prefabName, "Mivorio_Web_Vertical", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.2f, 0.2f, 0.2f));
            }
            else if (string.Equals(prefabName, "Mivorio_Web_Tunnel", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(0.4f, 0.4f, 0.4f));
            }
            else if (string.Equals(prefabName, "Mivorio_Wooden_Dresser", StringComparison.OrdinalIgnoreCase))
            {
                visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(1.21f, 1.1f, 1.1f));
            }
            else if (string.Equals(prefabName, "Mivorio_ShipCannon", StringComparison.OrdinalIgnoreCase))
            {
                // A very large uniform factor: a localScale of 0.01 becomes 1.3.
                visual.transform.localScale *= 130f;
            }
            else if (string.Equals(prefabName, "Mivorio_Painting_Meadows", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_BlackForest", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Swamp", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Mountain", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Plains", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Mistland", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Ashland", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(prefabName, "Mivorio_Painting_Ocean", StringComparison.OrdinalIgnoreCase))
            {
                // All eight painting names share the same 0.36 factor.
                visual.transform.localScale *= 0.36f;
            }
            else if (string.Equals(prefabName, "Mivorio_Medieval_Wheel", StringComparison.OrdinalIgnoreCase))
            {
                // The wheel is tilted 25 degrees about Z around the center of its renderer bounds
                // instead of its own origin.
                Bounds localBounds = CalculateLocalRendererBounds(visual);
                Vector3 pivot = localBounds.center;
                Quaternion tilt = Quaternion.Euler(0f, 0f, 25f);

                visual.transform.localRotation = tilt;
                // Position is chosen so that tilt * pivot + position equals pivot, which keeps the
                // bounds center in place. For example, a pivot of (0, 1, 0) rotates to about
                // (-0.423, 0.906, 0), giving a position of about (0.423, 0.094, 0). Both rotation
                // and position are assigned, so earlier offsets are lost.
                visual.transform.localPosition = pivot - (tilt * pivot);
            }
        }

        /// <summary>
        /// Works on the prefab template, looked up first among loaded prefabs and then in the ZNet
        /// registry. It removes the Mivorio_TableTopSurface child, puts the root and every
        /// non-trigger collider's object on layer 10, and tags those objects "leaky". If the prefab
        /// has a WearNTear component, its two support flags are set. Trigger colliders are left
        /// alone and not counted.
        /// </summary>
        private void ConfigureNaturalSupportSurface(string prefabName)
        {
            GameObject prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
            if (prefab == null) return;

            Transform proxy = prefab.transform.Find("Mivorio_TableTopSurface");
            if (proxy != null)
            {
                // DestroyImmediate removes the child at once. The collider scan below would
                // otherwise still find its colliders, because a plain Destroy waits until the end
                // of the frame.
                UnityEngine.Object.DestroyImmediate(proxy.gameObject);
            }

            prefab.layer = 10;

            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_supports = true;
                wnt.m_noSupportWear = true;
            }

            int directSolidColliderCount = 0;
            // Passing true includes inactive children, so disabled colliders are also moved to
            // layer 10 and counted.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger) continue;
                collider.gameObject.layer = 10;
                // Assigning a tag that is not defined in the project throws UnityException.
                // Catching it lets the layer change and the count still happen.
                try { collider.gameObject.tag = "leaky"; } catch (UnityException) { }
                directSolidColliderCount++;
            }

            // A prefab whose colliders are all triggers still gets the layer and WearNTear
            // changes, but always produces this warning.
            if (directSolidColliderCount == 0)
            {
                Logger.LogWarning($"Natural support requested for {prefabName}, but it has no solid collider.");
            }
            else if (_logChanges.Value)
            {
                Logger.LogInfo($"Enabled natural hitbox support on {prefabName} using {directSolidColliderCount} existing solid collider(s).");
            }
        }

        /// <summary>
        /// Replaces every non-trigger collider on the prefab with one BoxCollider on a new child.
        /// The box fits the bounds of the HayBaleMaterial renderers, or the full renderer bounds if
        /// those cannot be worked out. A repeat call destroys the earlier hitbox's collider in the
        /// loop and then its object, so there is still only one hitbox afterwards.
        /// </summary>
        private void ConfigureFinalHayBaleHitbox(string prefabName)
        {
            GameObject prefab = FindLoadedPrefab(prefabName) ?? FindZNetPrefab(prefabName);
            if (prefab == null) return;

            if (!TryCalculateNamedMaterialLocalBounds(prefab, "HayBaleMaterial", out Bounds bounds))
            {
                bounds = CalculateLocalRendererBounds(prefab);
                Logger.LogWarning($"Could not calculate HayBaleMaterial-only final hitbox for {prefabName}; using complete renderer bounds.");
            }

            int removedSolidColliders = 0;
            // Trigger colliders survive. Every solid one is destroyed at once, including one on
            // the root.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger) continue;
                UnityEngine.Object.DestroyImmediate(collider);
                removedSolidColliders++;
            }

            Transform oldHitbox = prefab.transform.Find("Mivorio_HayBaleHitbox");
            if (oldHitbox != null)
            {
                // Its BoxCollider is already gone from the loop above. This removes the empty
                // child so that only the new hitbox carries the name.
                UnityEngine.Object.DestroyImmediate(oldHitbox.gameObject);
            }

            var hitboxObject = new GameObject("Mivorio_HayBaleHitbox");
            hitboxObject.layer = 10;
            hitboxObject.transform.SetParent(prefab.transform, false);
            // The bounds center becomes the child's local position. With identity rotation and
            // unit scale, the collider size maps straight onto the bounds size.
            hitboxObject.transform.localPosition = bounds.center;
            hitboxObject.transform.localRotation = Quaternion.identity;
            hitboxObject.transform.localScale = Vector3.one;

            float hayBaleHitboxScale = GetHayBaleHitboxScale(prefabName);
            var hitboxCollider = hitboxObject.AddComponent<BoxCollider>();
            hitboxCollider.center = Vector3.zero;
            // The box shrinks toward the bounds center: bounds of 2 x 1 x 1 on a simple bale
            // (0.65) give a box of 1.3 x 0.65 x 0.65.
            hitboxCollider.size = bounds.size * hayBaleHitboxScale;
            hitboxCollider.isTrigger = false;
            // Same tag guard as in ConfigureNaturalSupportSurface. A missing tag leaves the hitbox
            // untagged but otherwise complete.
            try { hitboxObject.tag = "leaky"; } catch (UnityException) { }

            if (_logChanges.Value)
            {
                Logger.LogInfo(
                    "Replaced " +
                    removedSolidColliders +
                    " solid collider(s) on " +
                    prefabName +
                    " with one Mivorio_HayBaleHitbox at " +
                    Mathf.RoundToInt(hayBaleHitboxScale * 100f) +
                    "% size " +
                    hitboxCollider.size +
                    ".");
            }
        }

        /// <summary>
        /// Only Mivorio_HayBale_Detailed uses PotRuntimeScale. Every other name, including
        /// Mivorio_HayBale_Simple, gets 0.65.
        /// </summary>
        private static float GetHayBaleHitboxScale(string prefabName)
        {
            return string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase)
                ? PotRuntimeScale
                : 0.65f;
        }

        /// <summary>
        /// Case-insensitive membership test over seven fixed names. Any other name, including null,
        /// gives false, because the static string.Equals accepts null.
        /// </summary>
        private static bool IsNewPieces0201Prefab(string prefabName)
        {
            return string.Equals(prefabName, "Mivorio_Iron_Bell", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Wooden_Cage_Small", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Wooden_Cage_Medium", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Wooden_Cage_Big", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Net_Fence_1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Net_Fence_2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(prefabName, "Mivorio_Stone_Fence", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Darkens only materials whose names contain "Bone", and only on the three skeleton
        /// prisoner prefabs. Each color channel is multiplied by 0.82 with alpha kept, so 0.5
        /// becomes 0.41. The marker added to the converted material's name stops a second call from
        /// darkening it again.
        /// </summary>
        private void ApplyChainedSkeletonBoneDarkening(string prefabName, GameObject visual)
        {
            if (!(string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_1", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_2", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_3", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            if (visual == null)
            {
                return;
            }

            TransformNamedMaterialTexturesOnce(visual, "Bone", "MivorioChainedBoneDark18", pixel => new Color(pixel.r * 0.82f, pixel.g * 0.82f, pixel.b * 0.82f, pixel.a));
        }

        private static void ApplyPostColliderRuntimeVisualAdjustments(string prefabName, GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            if (string.Equals(prefabName, "Mivorio_Skeleton_Prisoner_3", StringComparison.OrdinalIgnoreCase))
            {
                // Vector3.back is (0, 0, -1), so the visual moves 0.32 toward local negative Z.
                // The move is added, so repeat calls keep pushing it further.
                visual.transform.localPosition += Vector3.back * 0.32f;
            }
        }

        /// <summary>
        /// For the listed names and the jungle foliage set, first shifts the visual vertically so
        /// the lowest point of its renderer bounds lands at height zero. It then sinks it by the
        /// per-name drop. The shift goes on the world position, while the drop goes on the local
        /// position. For example, with min.y at -0.2 a hay bale rises 0.2 and then drops 0.16.
        /// </summary>
        private static void GroundSelectedRuntimeVisual(string prefabName, GameObject visual)
        {
            if (string.Equals(prefabName, "Mivorio_ShipCannon", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Table_Wooden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenBucket_2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_MedievalBottle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenCross", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodenBoxes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Stone_Altar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Ornate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Wood", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Bench_Garden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Tied_Sack_Small", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Tied_Sack_Big", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_WoodPole_WhitRope", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Medieval_Wheel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefabName, "Mivorio_Timber_Knee", StringComparison.OrdinalIgnoreCase)
                || JungleFoliageGroundFixPrefabNames.Contains(prefabName))
            {
                if (visual == null)
                {
                    return;
                }

                Bounds bounds = CalculateRendererBounds(visual);
                // Offsets of 0.0001 or less are skipped, so a visual already resting at zero is
                // left untouched.
                if (Mathf.Abs(bounds.min.y) > 0.0001f)
                {
                    visual.transform.position += Vector3.up * -bounds.min.y;
                }

                float dropAmount = GetSelectedRuntimeVisualDrop(prefabName);
                visual.transform.localPosition += Vector3.down * dropAmount;
            }
        }

        /// <summary>
        /// Moves the visual so its renderer bounds are centered on X and Z and rest on Y zero. For
        /// example, a center of (0.3, 1, -0.1) with min.y -0.5 gives a shift of (-0.3, 0.5, 0.1).
        /// Bounds with a squared size of 0.000001 or less are treated as empty and cause no move.
        /// </summary>
        private static void CenterAndGroundRuntimeVisual(GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            Bounds bounds = CalculateRendererBounds(visual);
            if (bounds.size.sqrMagnitude > 0.000001f)
            {
                visual.transform.position += new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            }
        }

        /// <summary>
        /// Same vertical shift as CenterAndGroundRuntimeVisual, but X and Z stay put. Near-zero
        /// bounds return without moving.
        /// </summary>
        private static void GroundOnlyRuntimeVisual(GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            Bounds bounds = CalculateRendererBounds(visual);
            if (bounds.size.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            visual.transform.position += new Vector3(0f, -bounds.min.y, 0f);
        }

        /// <summary>
        /// The GroundAnchor child's local Y is read as a fraction of the bounds height, not as a
        /// distance. With min.y 0, a height of 2 and an anchor Y of 0.1, the point at 0.2 is
        /// brought down to zero, and extraDepth sinks it further. With no wrapper or no anchor the
        /// fraction is 0, so the bottom of the bounds is grounded.
        /// </summary>
        private static void GroundOnlyRuntimeVisualUsingAnchor(GameObject visual, GameObject sourceModelWrapper, float extraDepth = 0f)
        {
            if (visual == null)
            {
                return;
            }

            Bounds bounds = CalculateRendererBounds(visual);
            if (bounds.size.sqrMagnitude <= 1e-6f)
            {
                return;
            }

            float anchorLocalY = 0f;
            if (sourceModelWrapper != null)
            {
                GameObject anchor = FindChildByName(sourceModelWrapper, "GroundAnchor");
                if (anchor != null)
                {
                    anchorLocalY = anchor.transform.localPosition.y;
                }
            }

            float anchorWorldY = bounds.min.y + (anchorLocalY * bounds.size.y);
            visual.transform.position += new Vector3(0f, -anchorWorldY - extraDepth, 0f);
        }

        /// <summary>
        /// The first match wins. Names that GroundSelectedRuntimeVisual grounds but that are not
        /// listed here, such as the cannon, tables, benches and wheel, get 0 and are only grounded.
        /// </summary>
        private static float GetSelectedRuntimeVisualDrop(string prefabName)
        {
            if (string.Equals(prefabName, "Mivorio_WoodenBoxes", StringComparison.OrdinalIgnoreCase)) return 0.06f;
            if (string.Equals(prefabName, "Mivorio_HayBale_Detailed", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "Mivorio_HayBale_Simple", StringComparison.OrdinalIgnoreCase)) return 0.16f;
            if (string.Equals(prefabName, "Mivorio_Stone_Altar", StringComparison.OrdinalIgnoreCase)) return 0.08f;
            if (string.Equals(prefabName, "Mivorio_Tied_Sack_Small", StringComparison.OrdinalIgnoreCase)) return 0.044f;
            if (string.Equals(prefabName, "Mivorio_Tied_Sack_Big", StringComparison.OrdinalIgnoreCase)) return 0.3025f;
            if (string.Equals(prefabName, "Mivorio_WoodPole_WhitRope", StringComparison.OrdinalIgnoreCase)) return 0.12f;
            if (JungleFoliageGroundFixPrefabNames.Contains(prefabName)) return 0.15f;
            return 0f;
        }

        /// <summary>
        /// Each material that has _Glossiness is replaced by a copy with the value raised and
        /// clamped to 0..1. The shared original stays unchanged for other users, and 0.98 + 0.05
        /// becomes 1. The copy's name does not stop a later call, so each call copies again and
        /// adds the amount once more.
        /// </summary>
        private static void AdjustRuntimeGlossiness(GameObject visual, float additionalGlossiness)
        {
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                // sharedMaterials returns a new array, so the edits only take effect when it is
                // assigned back below.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;

                bool changed = false;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) continue;
                    if (!material.HasProperty("_Glossiness")) continue;

                    Material copy = new Material(material);
                    copy.name = material.name + "_MivorioGloss";
                    copy.SetFloat("_Glossiness", Mathf.Clamp01(copy.GetFloat("_Glossiness") + additionalGlossiness));
                    materials[materialIndex] = copy;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Multiplies RGB and clamps each channel to 0..1, leaving alpha as it is. For example,
        /// (0.6, 0.4, 0.2) with brightness 2 becomes (1, 0.8, 0.4).
        /// </summary>
        private static Color BrightenColor(Color color, float brightness)
        {
            return new Color(
                Mathf.Clamp01(color.r * brightness),
                Mathf.Clamp01(color.g * brightness),
                Mathf.Clamp01(color.b * brightness),
                color.a);
        }

        /// <summary>
        /// Every material with a main texture whose name does not yet contain the marker
        /// (case-sensitive) is replaced by a renamed copy carrying the texture from
        /// CreateTransformedTexture. If no texture comes back, the copy keeps the old one but still
        /// carries the marker, so later calls skip it.
        /// </summary>
        private void TransformMainTexturesOnce(GameObject visual, string marker, Func<Color, Color> transform)
        {
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null || material.name.IndexOf(marker, StringComparison.Ordinal) >= 0)
                    {
                        continue;
                    }

                    if (!material.HasProperty("_MainTex") || material.GetTexture("_MainTex") == null)
                    {
                        continue;
                    }

                    Material copy = new Material(material);
                    copy.name = material.name + "_" + marker;
                    // HideAndDontSave keeps the copy out of the hierarchy and out of saving and
                    // unused-asset unloading, so it outlives scene changes.
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    Texture2D transformed = CreateTransformedTexture(material.GetTexture("_MainTex"), marker, transform);
                    if (transformed != null)
                    {
                        copy.SetTexture("_MainTex", transformed);
                    }

                    materials[materialIndex] = copy;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        /// <summary>
        /// Same as TransformMainTexturesOnce, but a material is also skipped unless its name
        /// contains materialFragment, matched case-insensitively. Because the name check runs
        /// before the marker check, a converted "Bone" material still matches the fragment but is
        /// skipped by its marker.
        /// </summary>
        private void TransformNamedMaterialTexturesOnce(GameObject visual, string materialFragment, string marker, Func<Color, Color> transform)
        {
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null || material.name.IndexOf(materialFragment, StringComparison.OrdinalIgnoreCase) < 0 || material.name.IndexOf(marker, StringComparison.Ordinal) >= 0)
                    {
                        continue;
                    }

                    if (!material.HasProperty("_MainTex") || material.GetTexture("_MainTex") == null)
                    {
                        continue;
                    }

                    Material copy = new Material(material);
                    copy.name = material.name + "_" + marker;
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    Texture2D transformed = CreateTransformedTexture(material.GetTexture("_MainTex"), marker, transform);
                    if (transformed != null)
                    {
                        copy.SetTexture("_MainTex", transformed);
                    }

                    materials[materialIndex] = copy;
                    changed = true;
                }

                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }
    }
}
