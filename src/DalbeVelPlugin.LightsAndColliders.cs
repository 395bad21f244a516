/*
 * Turns runtime-built pieces into working lit furniture and gives loaded models their physics
 * shapes. The brazier and chandelier paths take the Fireplace, Piece and Light components
 * inherited from a vanilla template and retune them. For the chandeliers,
 * ConfigureRecuperacionChandeliers builds both pieces from `_recuperacionBundle`, registers them
 * with the network scene and only then calls AttachCandleFlames, which clones a candle particle
 * onto each candle marker baked into the model. The collider helpers build box, capsule or mesh
 * colliders from bounds, marker transforms, mesh filters or a packaged binary mesh. The helpers
 * share the plugin's Logger, its `_enabled` and `_logChanges` settings and the `_loadedPrefabs`
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Expects the prefab to already carry a Fireplace somewhere in its children; without one
        /// it only warns and leaves the prefab unchanged. With fuel at 4 of 16 and 25000 seconds
        /// per unit, a fresh brazier burns for 100000 seconds and a full one for 400000.
        /// </summary>
        private void ConfigureFunctionalBrazier(GameObject prefab)
        {
            Fireplace fire = prefab.GetComponentInChildren<Fireplace>(true);
            if (fire == null) { Logger.LogWarning(prefab.name + " was created without the expected vanilla Fireplace component."); return; }
            // Re-enabled so the fire logic runs even if the template had the component switched
            // off.
            fire.enabled = true;
            fire.m_secPerFuel = 25000f;
            fire.m_startFuel = 4f;
            fire.m_maxFuel = 16f;
            fire.m_infiniteFuel = false;
            fire.m_canRefill = true;
            // Skips the cover check, so the fire is not tested against overhead cover.
            fire.m_disableCoverCheck = true;
            // An inherited fuel item is kept; Resin is used only when there is none, and if Resin
            // cannot be found the fuel item stays null.
            if (fire.m_fuelItem == null)
            {
                ItemDrop resin = FindItem("Resin");
                if (resin != null) fire.m_fuelItem = resin;
            }
            SmokeSpawner[] spawners = prefab.GetComponentsInChildren<SmokeSpawner>(true);
            // A 9999-second interval makes each smoke spawner fire almost never, which in practice
            // removes the smoke.
            for (int i = 0; i < spawners.Length; ++i) if (spawners[i] != null) spawners[i].m_interval = 9999f;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // Clears every placement restriction except water, so the piece can go on floors,
                // wood, slopes or ceilings, can be rotated and can be placed in dungeons.
                piece.m_mustConnectTo = null; piece.m_mustBeAboveConnected = false; piece.m_notOnFloor = false;
                piece.m_notOnWood = false; piece.m_notOnTiltingSurface = false; piece.m_groundPiece = false;
                piece.m_groundOnly = false; piece.m_clipGround = false; piece.m_inCeilingOnly = false;
                piece.m_cultivatedGroundOnly = false; piece.m_noInWater = true; piece.m_canRotate = true; piece.m_allowedInDungeons = true;
            }
            Logger.LogInfo(prefab.name + " inherited the vanilla brazier fire, fuel, heat, light and audio components.");
        }

        private void ConfigureRecuperacionChandeliers()
        {
            // Runs only while the plugin is enabled and both the network scene and the object
            // database exist. This is because the template lookup and the late registration need
            // them.
            if (!_enabled.Value || ZNetScene.instance == null || ObjectDB.instance == null) return;
            // If either chandelier is already in `_loadedPrefabs`, both are skipped. A repeat call
            // therefore never builds duplicates.
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_Chandelier_Iron") || ContainsPrefab(_loadedPrefabs, "Mivorio_Chandelier_Bronze"))
                return; // already loaded
            if (_recuperacionBundle == null) { Logger.LogWarning("Recuperacion bundle not loaded; chandeliers skipped."); return; }

            // Inherit the lighting rig from a vanilla lit fireplace piece.
            string template = null;
            // The first candidate that resolves wins, so fire_pit is used whenever it exists and
            // the later names matter only when the earlier ones are absent.
            foreach (string candidate in new[] { "fire_pit", "piece_walltorch", "hearth", "piece_groundtorch", "piece_brazierceiling01" })
            {
                if (FindZNetPrefab(candidate) != null) { template = candidate; break; }
            }
            if (template == null)
            {
                Logger.LogWarning("No vanilla Fireplace piece found for the chandeliers; they will be unlit props.");
                // The fallback template is not one of the Fireplace pieces listed above, so the
                // warning expects the chandeliers to stay unlit props.
                template = "Mivorio_DecorTemplate_Iron";
            }

            // Icons are read from the folder that holds the plugin assembly.
            string assemblyDir = Path.GetDirectoryName(Info.Location);
            // Both pieces share the same template, so they inherit the same fire and light setup;
            // the built prefabs are found again by name below.
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Chandelier_Iron_Model", "Mivorio_Chandelier_Iron",
                "Chandelier Iron", "An iron candle chandelier that lights when fuelled.", Piece.PieceCategory.Furniture,
                LoadPackagedIcon(assemblyDir, "Mivorio_Chandelier_Iron.png", "Mivorio_Chandelier_Iron_Icon"), template);

            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Chandelier_Bronze_Model", "Mivorio_Chandelier_Bronze",
                "Chandelier Bronze", "A bronze candle chandelier that lights when fuelled.", Piece.PieceCategory.Furniture,
                LoadPackagedIcon(assemblyDir, "Mivorio_Chandelier_Bronze.png", "Mivorio_Chandelier_Bronze_Icon"), template);

            GameObject iron = FindLoadedPrefab("Mivorio_Chandelier_Iron");
            // Registration comes before flame attachment, and each chandelier is handled only if
            // it was actually built, so one failing leaves the other intact.
            if (iron != null) { RegisterLateZNetPrefab(iron); AttachCandleFlames(iron); }
            GameObject bronze = FindLoadedPrefab("Mivorio_Chandelier_Bronze");
            if (bronze != null) { RegisterLateZNetPrefab(bronze); AttachCandleFlames(bronze); }
            Logger.LogInfo("Built Mivorio chandeliers from vanilla \"" + template + "\" (Fireplace rig, no main-bundle dependency).");
        }

        private void AttachCandleFlames(GameObject chandelier)
        {
            // Everything below edits the prefab in place, so every later instance gets the result.
            if (chandelier == null) return;
            // Captured before any flame is cloned, so the marker scan and the hiding pass below
            // never see the MivorioCandleFlame clones, even though their name contains "flame".
            Transform[] chandelierTransforms = chandelier.GetComponentsInChildren<Transform>(true);

            // The mesh itself casts no shadows.
            Renderer[] renderers = chandelier.GetComponentsInChildren<Renderer>(true);
            // Particle renderers are skipped, so flames are left as they were and only the model's
            // meshes lose their shadows.
            foreach (Renderer r in renderers)
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            const float candleGlowBoost = 1.35f;
            const float candleGlowRange = 1.2f;
            Light[] lights = chandelier.GetComponentsInChildren<Light>(true);
            // Each inherited light is scaled by the constants above; for example, intensity 2 and
            // range 10 become 2.7 and 12.
            foreach (Light light in lights)
            {
                if (light == null) continue;
                light.intensity = light.intensity * candleGlowBoost;
                light.range = light.range * candleGlowRange;
            }

            // Discover the candle markers baked into the model: named, empty transforms.
            List<Transform> markers = new List<Transform>();
            foreach (Transform x in chandelierTransforms)
            {
                string n = x.gameObject.name;
                // A marker needs one of the four name prefixes and no particle system, renderer or
                // light. For example, an empty "Vela_03" qualifies, but a "Flame" object with a
                // ParticleSystem does not.
                bool isMarker = (n.StartsWith("Flame", StringComparison.OrdinalIgnoreCase)
                              || n.StartsWith("Flama", StringComparison.OrdinalIgnoreCase)
                              || n.StartsWith("Vela", StringComparison.OrdinalIgnoreCase)
                              || n.StartsWith("Candle", StringComparison.OrdinalIgnoreCase))
                              && x.GetComponent<ParticleSystem>() == null
                              && x.GetComponent<Renderer>() == null
                              && x.GetComponent<Light>() == null;
                if (!isMarker) continue;
                markers.Add(x);
            }

            // This early return comes after the shadow and light changes, so a marker-less model
            // still keeps its brighter lights.
            if (markers.Count == 0)
            {
                // NO base markers: keep the single centre flame.
                Logger.LogInfo(chandelier.name + ": no candle markers, keeping the single central flame.");
                return;
            }

            // Diagnostic: dump the template tree.
            {
                // Builds one log line such as " | Candle_01 | Fire<PS><off>". Objects named
                // "Visual" or "Combined" and ones named exactly "Flame" are left out.
                StringBuilder dump = new StringBuilder();
                foreach (Transform x in chandelierTransforms)
                {
                    string n = x.gameObject.name;
                    if (n.Contains("Visual") || n.Contains("Combined") || n == "Flame") continue;
                    dump.Append(" | ").Append(n);
                    if (x.GetComponent<ParticleSystem>() != null) dump.Append("<PS>");
                    if (x.GetComponent<MeshRenderer>() != null) dump.Append("<MR>");
                    if (x.GetComponent<Light>() != null) dump.Append("<L>");
                    if (!x.gameObject.activeSelf) dump.Append("<off>");
                }
                Logger.LogInfo(chandelier.name + " template tree:" + dump.ToString());
            }

            // The flame spawns under the enabled object.
            Fireplace fire = chandelier.GetComponentInChildren<Fireplace>(true);
            // The parent is chosen in this order: the Fireplace's enabled object, then a child
            // named "_enabled", then the root. Clones under the enabled object switch on and off
            // with it.
            GameObject enabledParent = null;
            if (fire != null && fire.m_enabledObject != null) enabledParent = fire.m_enabledObject;
            if (enabledParent == null) { foreach (Transform x in chandelierTransforms) { if (x.gameObject.name == "_enabled") { enabledParent = x.gameObject; break; } } }
            if (enabledParent == null) enabledParent = chandelier;

            // The candle flame is cloned from a vanilla candle prefab; the list holds
            // several possible names for it.
            ParticleSystem candleFx = null;
            bool fromCandle = false;
            // Prefabs are tried in list order. The first prefab that has any particle system
            // supplies the source: a particle whose name holds "flame", "fire" or "candle" if one
            // exists, otherwise its first particle.
            string[] candleNames = new[] { "Candle_resin", "Candle", "candle_resin", "CandleResin",
                                           "piece_candle", "piece_candelabrum", "candelabrum", "Candle_ashland" };
            foreach (string candleName in candleNames)
            {
                GameObject candlePrefab = FindZNetPrefab(candleName);
                if (candlePrefab == null) { continue; }
                ParticleSystem[] candleParticles = candlePrefab.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem candleParticle in candleParticles)
                {
                    string lowerName = candleParticle.gameObject.name.ToLowerInvariant();
                    if (lowerName.Contains("flame") || lowerName.Contains("fire") || lowerName.Contains("candle")) { candleFx = candleParticle; break; }
                }
                if (candleFx == null && candleParticles.Length > 0) candleFx = candleParticles[0];
                if (candleFx != null)
                {
                    fromCandle = true;
                    Logger.LogInfo(chandelier.name + ": candle flame source = '" + candleName + "/" + candleFx.gameObject.name + "'.");
                    break;
                }
            }
            // This only diagnoses the failure: it lists every registered prefab whose name
            // contains "candle" so the name list above can be checked.
            if (candleFx == null)
            {
                StringBuilder candleLikeNames = new StringBuilder();
                if (ZNetScene.instance != null)
                    foreach (GameObject o in ZNetScene.instance.m_prefabs)
                        if (o != null && o.name.ToLowerInvariant().Contains("candle")) candleLikeNames.Append(" | ").Append(o.name);
                Logger.LogWarning(chandelier.name + ": no vanilla candle prefab resolved. candle-ish prefabs:" + candleLikeNames.ToString());
            }

            // FALLBACK flame source: a flame already baked INSIDE this model. Prefer an
            // active one over an inactive one.
            if (candleFx == null)
            {
                // Takes non-marker particles whose names contain "flame", except "low" ones and
                // earlier generated clones. The first match is kept unless it is inactive and a
                // later active one appears.
                foreach (Transform x in chandelierTransforms)
                {
                    ParticleSystem ps = x.GetComponent<ParticleSystem>();
                    if (ps == null) continue;
                    if (markers.Contains(x)) continue;
                    string n = x.gameObject.name.ToLowerInvariant();
                    if (!n.Contains("flame")) continue;
                    if (n.Contains("low") || n.Contains("aichocandleflame")) continue; // glow slab / generated
                    if (candleFx == null || ((!candleFx.gameObject.activeSelf) && ps.gameObject.activeSelf)) candleFx = ps;
                }
            }
            // LAST fallback: any flame or fire particle of the model.
            if (candleFx == null)
            {
                // The looser pass accepts "fire" too and stops at the first match.
                foreach (Transform x in chandelierTransforms)
                {
                    ParticleSystem ps = x.GetComponent<ParticleSystem>();
                    if (ps == null) continue;
                    if (markers.Contains(x)) continue;
                    string n = x.gameObject.name.ToLowerInvariant();
                    if (n.Contains("flame") || n.Contains("fire")) { candleFx = ps; break; }
                }
            }
            // Without any source particle no flames are made, but the light and shadow changes
            // above remain.
            if (candleFx == null)
            {
                Logger.LogWarning(chandelier.name + ": no flame particle to clone; candles stay unlit.");
                return;
            }
            // A fallback source is shrunk and slowed down so it reads as a candle flame.
            float flameScale = fromCandle ? 1.0f : 0.5f;
            float sizeMul = fromCandle ? 1.0f : 0.12f;
            float speedMul = fromCandle ? 1.0f : 0.30f;
            float emissionMul = fromCandle ? 1.0f : 0.50f;

            // ONE flame per baked candle marker. Clone flames are spawned without lights.
            int spawned = 0;
            foreach (Transform x in markers)
            {
                // The clone is parented with local values kept. The world position and rotation
                // are then set, so it sits exactly on the marker whatever the parent's transform.
                GameObject flame = UnityEngine.Object.Instantiate(candleFx.gameObject);
                flame.transform.SetParent(enabledParent.transform, false);
                // The marker's position and rotation, the source flame's own scale.
                flame.transform.position = x.position;
                flame.transform.rotation = x.rotation;
                {
                    // The scale is applied as local scale under the enabled parent, so the
                    // parent's own scale also affects the clone's final size.
                    Vector3 s = candleFx.transform.localScale;
                    // flameScale acts as a scale factor here: a fallback source with scale 1
                    // gives clones at scale 0.5.
                    flame.transform.localScale = new Vector3(s.x * flameScale, s.y * flameScale, s.z * flameScale);
                }
                flame.name = "MivorioCandleFlame";
                Light[] flameLights = flame.GetComponentsInChildren<Light>(true);
                // The lights are destroyed immediately, so the clones add no extra light. The
                // chandelier's own boosted lights stay the only light source.
                foreach (Light light in flameLights)
                    UnityEngine.Object.DestroyImmediate(light);
                if (!fromCandle)
                {
                    foreach (ParticleSystem p in flame.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = p.main;
                        main.startSizeMultiplier = main.startSizeMultiplier * sizeMul;
                        main.startSpeedMultiplier = main.startSpeedMultiplier * speedMul;
                        ParticleSystem.EmissionModule emission = p.emission;
                        emission.rateOverTimeMultiplier = emission.rateOverTimeMultiplier * emissionMul;
                    }
                }
                // Activated explicitly because the fallback source may have been inactive, and a
                // clone copies that state.
                flame.SetActive(true);
                spawned++;
            }
            {

                // Hide the model's other flame, fire, spark and ember objects that carry a
                // particle system or mesh renderer. Skip "Visual" and "Combined".
                foreach (Transform modelTransform in chandelierTransforms)
                {
                    // This pass iterates the snapshot taken before cloning, so the new
                    // "MivorioCandleFlame" objects are never hidden. A fallback source inside the
                    // model is hidden here, but its clones already exist and stay active.
                    if (markers.Contains(modelTransform)) continue;
                    string lowerName = modelTransform.gameObject.name.ToLowerInvariant();
                    if (lowerName.Contains("visual") || lowerName.Contains("combined") || lowerName.Contains("aichocandleflame")) continue;
                    // "flare" must match exactly, while the other words match anywhere in the
                    // name. A match is hidden only if it carries a particle system or a mesh
                    // renderer, so empty or light-only objects stay.
                    bool looksLikeFlame = lowerName.Contains("flame") || lowerName.Contains("fire") || lowerName.Contains("sparc") || lowerName.Contains("spark") || lowerName.Contains("ember") || lowerName == "flare";
                    if (!looksLikeFlame) continue;
                    if (            modelTransform.GetComponent<ParticleSystem>() != null
                         || modelTransform.GetComponent<MeshRenderer>() != null) { modelTransform.gameObject.SetActive(false); }
                }
            }
            Logger.LogInfo(chandelier.name + ": " + spawned + " candle flames under '" + enabledParent.name + "' (src '" + candleFx.gameObject.name + "').");
        }

        private static bool IsDungeonDoorwayPiece(string prefabName)
        {
            // Exactly one prefab name counts as a doorway, compared without regard to case.
            return string.Equals(prefabName, "Arch_A_mivorio", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// For example, bounds of size (4, 3, 0.5) with a minimum of (-2, 0) give posts 0.88 wide
        /// and 1.92 tall centred at x ±1.56. The top block is 1.08 tall at y 2.46, and the
        /// walk-through gap is 2.24 wide. The Max floors keep every box at least 0.1 thick.
        /// </summary>
        private static void AddDungeonDoorwayColliders(GameObject piecePrefab, Bounds bounds, string prefabName)
        {
            // Two side posts and a top block.
            const float sideGapFraction = 0.22f;
            const float doorHeightFraction = 0.64f;
            float wallDepth = Mathf.Max(0.18f, bounds.size.z * 0.9f);
            float sideWidth = Mathf.Max(0.10f, bounds.size.x * sideGapFraction);
            float doorHeight = Mathf.Max(0.10f, bounds.size.y * doorHeightFraction);
            // Without clamping, doorHeight plus sideHeight equals the full height, so the top
            // block starts exactly where the posts end.
            float sideHeight = Mathf.Max(0.10f, bounds.size.y - doorHeight);

            // A real opening remains between the side posts, below the top block.
            AddBoxCollider(piecePrefab,
                new Vector3(bounds.min.x + sideWidth * 0.5f, bounds.min.y + doorHeight * 0.5f, bounds.center.z),
                new Vector3(sideWidth, doorHeight, wallDepth));
            AddBoxCollider(piecePrefab,
                new Vector3(bounds.max.x - sideWidth * 0.5f, bounds.min.y + doorHeight * 0.5f, bounds.center.z),
                new Vector3(sideWidth, doorHeight, wallDepth));
            AddBoxCollider(piecePrefab,
                new Vector3(bounds.center.x, bounds.max.y - sideHeight * 0.5f, bounds.center.z),
                new Vector3(bounds.size.x, sideHeight, wallDepth));
        }
        private static void AddBoxCollider(GameObject root, Vector3 center, Vector3 size)
        {
            // Each call adds a separate solid box. The center and size are in the root's local
            // space, so many boxes can live on one object.
            BoxCollider box = root.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = false;
        }
        private static int AddPerRendererBoundsBoxColliders(GameObject colliderParent, GameObject visual)
        {
            // Null input yields zero colliders rather than an exception.
            if (colliderParent == null || visual == null) return 0;
            int created = 0;
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer renderer = renderers[i];
                // Disabled renderers and ones whose world bounds are tiny are skipped. A squared
                // size of 1e-8 corresponds to a diagonal of 0.0001.
                if (renderer == null || !renderer.enabled || GetRendererWorldBounds(renderer).size.sqrMagnitude <= 0.00000001f) continue;
                bool any = false;
                Bounds local = new Bounds(Vector3.zero, Vector3.zero);
                // The helper writes the renderer's bounds in the collider parent's space into
                // `local`. `any` reports whether it did, and the box is added only then.
                EncapsulateRendererBoundsInLocal(colliderParent, renderer, ref local, ref any);
                if (!any || local.size.sqrMagnitude <= 0.00000001f) continue;
                AddBoxCollider(colliderParent, local.center, local.size);
                ++created;
            }
            return created;
        }
        /// <summary>
        /// Only the collider passed in is changed. For example, with preserveBottom, bounds with a
        /// minimum y of 0 and height 2, scaled by 0.5 on y, become height 1 centred at y 0.5. The
        /// bottom stays on the ground instead of rising to 0.5.
        /// </summary>
        private void ConfigureNamedMaterialBoundsCollider(GameObject pieceRoot, BoxCollider collider, Bounds fallbackBounds,
            string materialName, string prefabName, Vector3 sizeScale, bool preserveBottom)
        {
            Bounds materialBounds;
            if (TryCalculateNamedMaterialLocalBounds(pieceRoot, materialName, out materialBounds))
            {
                Vector3 size = Vector3.Scale(materialBounds.size, sizeScale);
                Vector3 center = materialBounds.center;
                if (preserveBottom) center.y = materialBounds.min.y + size.y * 0.5f;
                collider.center = center;
                collider.size = size;
                return;
            }
            // The fallback applies the same scaling and bottom rule to the full bounds, then
            // warns.
            Vector3 fallbackSize = Vector3.Scale(fallbackBounds.size, sizeScale);
            Vector3 fallbackCenter = fallbackBounds.center;
            if (preserveBottom) fallbackCenter.y = fallbackBounds.min.y + fallbackSize.y * 0.5f;
            collider.center = fallbackCenter;
            collider.size = fallbackSize;
            Logger.LogWarning("Could not calculate " + materialName + "-only collider bounds for " + prefabName +
                "; using the complete renderer bounds.");
        }
        private static void AddRugMeshColliders(GameObject pieceRoot, GameObject visual)
        {
            // The root and every mesh object are put on layer 16, matching the layer set on each
            // child below.
            pieceRoot.layer = 16;
            int created = 0;
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; ++i)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null) continue;
                GameObject target = filter.gameObject;
                target.layer = 16;
                // Each mesh gets its own non-convex collider using the render mesh itself, so
                // collision follows the rug's exact shape.
                MeshCollider c = target.AddComponent<MeshCollider>();
                c.sharedMesh = filter.sharedMesh;
                c.convex = false;
                c.isTrigger = false;
                ++created;
            }
            // A model with no usable mesh is treated as a hard error, not a silent piece without
            // collision.
            if (created == 0) throw new InvalidOperationException("Mivorio rug model contains no mesh for a MeshCollider.");
        }
        /// <summary>
        /// Same steps as the rug version, but on layer 10 and with its own error message.
        /// </summary>
        private static void AddExactMeshColliders(GameObject pieceRoot, GameObject visual)
        {
            pieceRoot.layer = 10;
            int created = 0;
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; ++i)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null) continue;
                GameObject target = filter.gameObject;
                target.layer = 10;
                MeshCollider c = target.AddComponent<MeshCollider>();
                c.sharedMesh = filter.sharedMesh;
                c.convex = false;
                c.isTrigger = false;
                ++created;
            }
            if (created == 0) throw new InvalidOperationException("Mivorio runtime model contains no mesh for exact collision.");
        }
        /// <summary>
        /// Replaces the combined bounding box with a collider on the timber mesh only,
        /// so rope and knot stay non-physical.
        /// </summary>
        private bool ConfigureWoodPoleOnlyCollider(GameObject pieceRoot, GameObject visual, BoxCollider combinedBoundsCollider)
        {
            // Returns true only when the timber collider was installed. Every false path leaves
            // the existing combined collider in place.
            if (pieceRoot == null || visual == null) return false;

            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; ++i)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null) continue;
                // Only a child with this exact name is used (case ignored), and the first match
                // decides the outcome.
                if (!string.Equals(filter.gameObject.name, "wood_pole_log_4_01_log__1_", StringComparison.OrdinalIgnoreCase)) continue;

                // The collision mesh is loaded only once the timber child is found. A load failure
                // aborts before anything is removed.
                Mesh collisionMesh = LoadWoodPoleColliderMesh();
                if (collisionMesh == null)
                {
                    Logger.LogWarning("WoodPole_WhitRope_mivorio kept its combined fallback collider because its safe timber collision resource could not be loaded.");
                    return false;
                }

                // The combined box is destroyed immediately, and only after the replacement mesh
                // exists, so the piece is never left without collision.
                if (combinedBoundsCollider != null) UnityEngine.Object.DestroyImmediate(combinedBoundsCollider);
                pieceRoot.layer = 10;
                GameObject target = filter.gameObject;
                target.layer = 10;
                // One convex collider built from the packaged timber collision mesh.
                MeshCollider timberCollider = target.AddComponent<MeshCollider>();
                // Convex, and built from the packaged collision mesh rather than the render mesh.
                timberCollider.sharedMesh = collisionMesh; timberCollider.convex = true; timberCollider.isTrigger = false;
                if (_logChanges.Value) Logger.LogInfo("WoodPole_WhitRope_mivorio now collides only through its exact timber mesh; rope and knot remain non-physical.");
                return true;
            }
            Logger.LogWarning("WoodPole_WhitRope_mivorio kept its combined fallback collider because the timber mesh was not found.");
            return false;
        }
        private Mesh LoadWoodPoleColliderMesh()
        {
            // The file must sit beside the executing assembly. Data under 20 bytes is rejected
            // before any parsing.
            byte[] data = LoadPackagedBytes(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "WoodPole_WhitRope_Collider.bin");
            if (data == null || data.Length < 20) return null;
            try
            {
                // Layout, read little-endian: an 8-byte ASCII tag, an int32 vertex count of
                // 4–4096, that many float triples, an int32 index count of 3–12288 that is a
                // multiple of 3, then the indices. For example, 4 vertices and 12 indices need
                // 8+4+48+4+48 = 112 bytes.
                using (MemoryStream stream = new MemoryStream(data, false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] header = reader.ReadBytes(8);
                    byte[] expected = Encoding.ASCII.GetBytes("AICHCOL1");
                    if (header.Length != expected.Length || !header.SequenceEqual(expected)) throw new InvalidDataException("Invalid wood-pole collider resource header.");
                    int vertexCount = reader.ReadInt32();
                    if (vertexCount < 4 || vertexCount > 4096) throw new InvalidDataException("Invalid wood-pole collider vertex count: " + vertexCount);
                    Vector3[] vertices = new Vector3[vertexCount];
                    for (int i = 0; i < vertexCount; ++i) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    int indexCount = reader.ReadInt32();
                    if (indexCount < 3 || indexCount > 12288 || indexCount % 3 != 0) throw new InvalidDataException("Invalid wood-pole collider index count: " + indexCount);
                    int[] indices = new int[indexCount];
                    for (int i = 0; i < indexCount; ++i)
                    {
                        indices[i] = reader.ReadInt32();
                        // Every index is range-checked as it is read, so the mesh never refers to
                        // a missing vertex.
                        if (indices[i] < 0 || indices[i] >= vertexCount) throw new InvalidDataException("Wood-pole collider index is outside the vertex array.");
                    }
                    // The stream must end exactly after the last index; truncated data instead
                    // throws while reading and is caught below.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Wood-pole collider resource contains trailing data.");
                    Mesh collisionMesh = new Mesh();
                    collisionMesh.name = "Mivorio_WoodPole_WhitRope_ExactCollider";
                    // Hidden and not saved, so the runtime mesh stays out of the scene hierarchy
                    // and scene saving.
                    collisionMesh.hideFlags = HideFlags.HideAndDontSave;
                    collisionMesh.vertices = vertices;
                    collisionMesh.triangles = indices;
                    collisionMesh.RecalculateBounds();
                    return collisionMesh;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including bad header, counts or early end of data, is logged and
                // becomes null. The caller then keeps its fallback collider.
                Logger.LogError("Could not create the safe WoodPole_WhitRope_mivorio collider mesh: " + ex);
                return null;
            }
        }
        private void AddPlantClumpColliders(GameObject colliderParent, GameObject visual, float maxHeightFraction, float widthFraction)
        {
            List<Transform> markers = new List<Transform>();
            Transform[] transforms = visual.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; ++i)
            {
                Transform marker = transforms[i];
                // Markers are found anywhere under the visual by name prefix, whatever their
                // components.
                if (marker.name.StartsWith("ClumpMarker_", StringComparison.OrdinalIgnoreCase)) markers.Add(marker);
            }
            if (markers.Count == 0)
            {
                // Without markers, one box covering the whole renderer bounds replaces the
                // per-clump capsules.
                Bounds modelBounds = CalculateRendererBounds(visual);
                BoxCollider fallback = colliderParent.AddComponent<BoxCollider>();
                fallback.center = modelBounds.center;
                fallback.size = modelBounds.size;
                Logger.LogWarning(colliderParent.name + " has no baked clump markers; using one full-bounds collider instead.");
                return;
            }
            int created = 0;
            for (int i = 0; i < markers.Count; ++i)
            {
                Transform marker = markers[i];
                Vector3 local = colliderParent.transform.InverseTransformPoint(marker.position);
                Vector3 markerScale = marker.localScale;
                // Markers flat in both x and z are skipped and, unlike used ones, not destroyed.
                if (markerScale.x <= 0.001f && markerScale.z <= 0.001f) continue;
                // For example, marker scale (0.4, 1.0, 0.3) with widthFraction 0.5 gives diameter
                // 0.15, inside the 0.06–0.35 clamp. With maxHeightFraction 0.6 the height is 0.6,
                // and the centre sits at local y −0.5 + 0.3 = −0.2 from the marker.
                float diameter = Mathf.Clamp(Mathf.Min(markerScale.x, markerScale.z) * widthFraction, 0.060f, 0.350f);
                float capsuleHeight = Mathf.Max(0.050f, markerScale.y * maxHeightFraction);
                // The marker's y scale is taken as the clump height centred on the marker, so this
                // is the clump's base and the capsule rises from it.
                float bottom = local.y - markerScale.y * 0.5f;
                CapsuleCollider c = colliderParent.AddComponent<CapsuleCollider>();
                c.direction = 1; // Unity's standing capsule orientation: Y.
                c.center = new Vector3(local.x, bottom + capsuleHeight * 0.5f, local.z);
                c.radius = diameter * 0.5f;
                c.height = capsuleHeight;
                ++created;
                // A used marker is removed at once, so it does not remain in the built piece.
                UnityEngine.Object.DestroyImmediate(marker.gameObject);
            }
            // `created` excludes skipped markers, while the second count is every marker found.
            if (_logChanges.Value) Logger.LogInfo("Added " + created + " clump collider(s) to " + colliderParent.name + " from " + markers.Count + " baked clump marker(s).");
        }
    }
}
