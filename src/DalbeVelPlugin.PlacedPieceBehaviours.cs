/*
 * Placement and behaviour support for Mivorio pieces: Harmony patches on Player and WearNTear, and
 * components attached to placed pieces. A PieceRayTest postfix caches the local player's latest
 * placement ray in static fields, and an OnSpawned postfix rebuilds the plugin's prefab index
 * before starting refresh coroutines. MivorioPotShelterSway polls for a roof and eases a shader
 * sway value, while MivorioWallPaintingStandoff finds a painting's face, probes for walls on both
 * sides and offsets the visual, or pushes sign parts into the nearest wall piece. A
 * WearNTear.Destroy prefix thins duplicate destroy sounds, and MivorioUsagePieceList swaps in
 * fixed tags for the Mivorio hammer table.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        private static partial class RopeGhostTerrainLiftPatch
        {
            /// <summary>
            /// Reflection handle for Player's non-public m_placementGhost field, resolved once when
            /// this nested class is first used.
            /// </summary>
            private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

            // Prefabs whose placement ghost is lifted.
            private static readonly HashSet<string> LiftPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Mivorio_Rope_1",
                "Mivorio_Rope_2",
                "Mivorio_Rope_3",
                "Mivorio_Rope_4",
                "Mivorio_HangingRope_Wall_1",
                "Mivorio_HangingRope_Wall_2",
                "Mivorio_HangingRope_Wall_3",
                "Mivorio_HangingRope_Float",
                "Mivorio_Rope_26_v1",
                "Mivorio_Rope_26_v2",
                "Mivorio_Rope_Short_26_v1",
                "Mivorio_Rope_Short_26_v2",
                "Mivorio_Rope_Short_v1",
                "Mivorio_Rope_Short_v2",
                "Mivorio_Hanging_Float",
                "Mivorio_Hanging_FishingNet",
                "Mivorio_Rope_Vertical"
            };

            /// <summary>
            /// Per-prefab override value, compared case-insensitively; the fishing net, which also
            /// appears in LiftPrefabNames, is its only entry, with 8.
            /// </summary>
            private static readonly Dictionary<string, float> MaxLiftOverrideByPrefab = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                { "Mivorio_Hanging_FishingNet", 8f }
            };

            /// <summary>
            /// The four wall and float hanging ropes; each also appears in LiftPrefabNames, and
            /// lookups ignore case like every name set in this class.
            /// </summary>
            private static readonly HashSet<string> WallMountSurfaceExclusionPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Mivorio_HangingRope_Float",
                "Mivorio_HangingRope_Wall_1",
                "Mivorio_HangingRope_Wall_2",
                "Mivorio_HangingRope_Wall_3"
            };

            /// <summary>
            /// Static lists, one instance each for the whole process, so any code filling them sees
            /// what the previous user left unless it clears them first.
            /// </summary>
            private static readonly List<Transform> OwnSnapPoints = new List<Transform>();
            private static readonly List<Transform> OrderedOwnPointsScratch = new List<Transform>();
            private static readonly List<Transform> OtherSnapPoints = new List<Transform>();
            private static readonly List<Piece> OtherPieces = new List<Piece>();
            /// <summary>
            /// All ten of these rope prefabs also appear in LiftPrefabNames; names are matched
            /// without regard to case.
            /// </summary>
            private static readonly HashSet<string> EitherEndSnapPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Mivorio_Rope_26_v1",
                "Mivorio_Rope_26_v2",
                "Mivorio_Rope_Short_26_v1",
                "Mivorio_Rope_Short_26_v2",
                "Mivorio_Rope_Short_v1",
                "Mivorio_Rope_Short_v2",
                "Mivorio_Rope_1",
                "Mivorio_Rope_2",
                "Mivorio_Rope_3",
                "Mivorio_Rope_4"
            };

            /// <summary>
            /// Reflection handle for Player's non-public m_manualSnapPoint field, resolved once
            /// like PlacementGhostField.
            /// </summary>
            private static readonly FieldInfo ManualSnapPointField = AccessTools.Field(typeof(Player), "m_manualSnapPoint");
        }

        /// <summary>
        /// Postfix on Player.PieceRayTest that copies the local player's latest placement ray
        /// result into static fields, so other code can read it without repeating the raycast.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static class PieceRayTestCapturePatch
        {
            /// <summary>
            /// Holds the point from the last successful test only; after a failed test it keeps the
            /// old point, so LastRayValid must be checked before using it.
            /// </summary>
            internal static Vector3 LastRayPoint;
            internal static bool LastRayValid;

            /// <summary>
            /// point is the method's out parameter; taking it by ref in the postfix reads the value
            /// PieceRayTest wrote.
            /// </summary>
            private static void Postfix(Player __instance, bool __result, ref Vector3 point)
            {
                // Calls for any other Player instance are ignored, so the fields only ever
                // describe the local player.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                LastRayValid = __result;
                if (__result)
                {
                    LastRayPoint = point;
                }
            }
        }

        /// <summary>
        /// Postfix on Player.OnSpawned that refreshes the plugin's prefab lookup and piece state
        /// once the player exists.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerOnSpawnedRefreshPiecesPatch
        {
            private static void Postfix(Player __instance)
            {
                // The prefab index is rebuilt first and synchronously, so it is already current
                // when the coroutines started below take their first step.
                DalbeVelPlugin plugin = FindPlugin();
                if (plugin != null && ZNetScene.instance != null)
                {
                    plugin.IndexLoadedPrefabsByName(ZNetScene.instance);
                }

                plugin = FindPlugin();
                if (plugin != null && __instance != null)
                {
                    // StartCoroutine needs a live MonoBehaviour, so both coroutines run on the
                    // plugin component and stop if its object is destroyed or deactivated.
                    plugin.StartCoroutine(plugin.RefreshPlayerPiecesSoon(__instance));
                    plugin.StartCoroutine(plugin.RetryLateVanillaVisualsSoon());
                }
            }
        }

        /// <summary>
        /// One piece's configuration entries: enable flag, piece table, category, crafting station
        /// and requirement string, each as a FixedSetting.
        /// </summary>
        private class PieceConfig
        {
            public FixedSetting<bool> Enabled;
            public FixedSetting<string> PieceTable;
            public FixedSetting<string> Category;
            public FixedSetting<string> CraftingStation;
            public FixedSetting<string> Requirements;
        }

        /// <summary>
        /// Optional per-piece values; every constructor argument defaults to null, so a call naming
        /// only some arguments leaves the rest null.
        /// </summary>
        private sealed class PieceTuningOverride
        {
            public PieceTuningOverride(bool? enabled = null, string pieceTable = null, Piece.PieceCategory? category = null, string craftingStation = null, string requirements = null)
            {
                Enabled = enabled;
                PieceTable = pieceTable;
                Category = category;
                CraftingStation = craftingStation;
                Requirements = requirements;
            }

            public bool? Enabled;
            public string PieceTable;
            public Piece.PieceCategory? Category;
            public string CraftingStation;
            public string Requirements;
        }

        // Fades the sway of a pot's materials out while it stands under a roof and back
        // in when it does not. The roof is checked every few seconds; the sway distance
        // is eased towards its target each frame.
        internal sealed class MivorioPotShelterSway : MonoBehaviour
        {
            /// <summary>
            /// Both the unsheltered sway target and the fade rate: Update moves _current by
            /// SwayDistance per second, so a full fade from 40 to 0 takes one second.
            /// </summary>
            private const float SwayDistance = 40f;
            /// <summary>
            /// Written to _SwaySpeed on every Apply, for materials whose shader has that property.
            /// </summary>
            private const float SwaySpeed = 20f;
            /// <summary>
            /// The roof test samples 1 unit above the pot's pivot.
            /// </summary>
            private const float SampleHeight = 1f;
            /// <summary>
            /// Seconds between roof checks.
            /// </summary>
            private const float CheckInterval = 2f;
            private const float FadeSeconds = 1f;

            private readonly List<Material> _allInstancedMaterials = new List<Material>();
            /// <summary>
            /// Materials that receive _SwayDistance; empty until Start fills it, and while empty
            /// Update does nothing.
            /// </summary>
            private Material[] _swayMaterials = new Material[0];
            /// <summary>
            /// Starts at full sway, so a pot sways until the first roof check lowers the target.
            /// </summary>
            private float _current = SwayDistance;
            private float _target = SwayDistance;

            private void Start()
            {
                // Collects material slot numbers from marker children: a child named
                // PotBodyMaterialIndex_2 excludes slot 2, and a suffix that does not parse as an
                // int is ignored.
                HashSet<int> bodyMaterialIndices = new HashSet<int>();
                foreach (Transform child in GetComponentsInChildren<Transform>(true))
                {
                    string name = child.name;
                    if (string.IsNullOrEmpty(name) || !name.StartsWith("PotBodyMaterialIndex_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    int index;
                    if (int.TryParse(name.Substring("PotBodyMaterialIndex_".Length), out index))
                    {
                        bodyMaterialIndices.Add(index);
                    }
                }

                List<Material> swayMaterials = new List<Material>();
                // The same slot numbers apply to every renderer, so slot 2 is skipped on each
                // renderer that has a slot 2.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    // Track ALL instanced materials (not just sway ones) for OnDestroy cleanup.
                    Material[] mats = renderer.materials;
                    _allInstancedMaterials.AddRange(mats);

                    // The pot bodies, marked by PotBodyMaterialIndex_ children, must not sway.
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null || bodyMaterialIndices.Contains(i))
                        {
                            continue;
                        }

                        // Only materials whose shader exposes _SwayDistance can be driven; others
                        // are left alone.
                        if (!mats[i].HasProperty("_SwayDistance"))
                        {
                            continue;
                        }

                        swayMaterials.Add(mats[i]);
                    }
                }

                _swayMaterials = swayMaterials.ToArray();
                // Writes the starting value at once so the materials show full sway before the
                // first Update.
                Apply(_current);
                // A random first delay between 0 and 2 seconds spreads the checks of many pots
                // across frames; after that each pot checks every 2 seconds. The string must match
                // the CheckRoof method name.
                InvokeRepeating("CheckRoof", UnityEngine.Random.Range(0f, CheckInterval), CheckInterval);
            }

            private void CheckRoof()
            {
                // Sheltered sets the target to 0 and open sky back to 40; the change itself is
                // eased in Update.
                bool sheltered = Cover.IsUnderRoof(transform.position + Vector3.up * SampleHeight);
                _target = sheltered ? 0f : SwayDistance;
            }

            private void Update()
            {
                // Skips work when nothing sways or the fade has arrived, so settled pots write no
                // material values each frame.
                if (_swayMaterials.Length == 0 || Mathf.Approximately(_current, _target))
                {
                    return;
                }

                float delta = SwayDistance * Time.deltaTime;
                // Example at 60 fps: delta is about 0.67, so going from 40 to 0 takes 60 frames;
                // MoveTowards stops exactly on the target without overshoot.
                _current = Mathf.MoveTowards(_current, _target, delta);
                Apply(_current);
            }

            private void Apply(float swayDistance)
            {
                int count = _swayMaterials.Length;
                for (int i = 0; i < count; i++)
                {
                    Material mat = _swayMaterials[i];
                    if (mat == null)
                    {
                        continue;
                    }

                    mat.SetFloat("_SwayDistance", swayDistance);
                    if (mat.HasProperty("_SwaySpeed"))
                    {
                        mat.SetFloat("_SwaySpeed", SwaySpeed);
                    }
                }
            }

            private void OnDestroy()
            {
                // Clean up ALL instanced materials created by Renderer.materials access.
                foreach (Material mat in _allInstancedMaterials)
                {
                    if (mat != null)
                    {
                        UnityEngine.Object.Destroy(mat);
                    }
                }
                _allInstancedMaterials.Clear();
            }
        }

        // Keeps wall-mounted paintings a bit off the wall they hang on so they do not clip
        // into it, and sinks signs (Mivorio_Catel_*) a little into the wall instead.
        internal sealed class MivorioWallPaintingStandoff : MonoBehaviour
        {
            /// <summary>
            /// Length of each wall probe ray, in meters.
            /// </summary>
            private const float WallProbeDistance = 0.8f;
            /// <summary>
            /// Depth that sign parts are moved into the wall, in meters, whatever value
            /// EmbedFraction holds.
            /// </summary>
            private const float SignEmbedMeters = 0.08f;
            /// <summary>
            /// A face whose world normal has an absolute y of 0.5 or more, 30 degrees or more off
            /// horizontal, counts as floor or ceiling and is left alone.
            /// </summary>
            private const float FloorNormalThreshold = 0.5f;

            /// <summary>
            /// The child that gets moved; found once in Start.
            /// </summary>
            private Transform _visual;
            /// <summary>
            /// The visual's authored local position; each standoff is added to this value, not to
            /// the current position, so repeated frames do not stack the visual's offset.
            /// </summary>
            private Vector3 _baseLocalPos;
            private ZNetView _nview;
            /// <summary>
            /// True while the object has no valid ZNetView, which covers a placement ghost;
            /// LateUpdate clears it once the view becomes valid.
            /// </summary>
            private bool _isGhost;
            /// <summary>
            /// _embedDiagDone limits the [SIGNEMBED] log line to one per instance; _embedApplied
            /// records that a wall was found and the sign moved.
            /// </summary>
            private bool _embedDiagDone;
            private bool _embedApplied;

            // Frames a placed instance keeps retrying before the component disables itself.
            private int _placedRetries;

            // >0 means "press the artwork INTO the wall" instead of backing off it.
            internal float EmbedFraction;
            /// <summary>
            /// Direct children of the root that hold mesh renderers, and their original local
            /// positions, matched index for index.
            /// </summary>
            private Transform[] _signParts;
            private Vector3[] _signBasePos;

            private void Start()
            {
                // Signs are recognised by their prefab name when no embed was set.
                if (EmbedFraction <= 0f)
                {
                    // A name like Mivorio_Catel_X(Clone) becomes Mivorio_Catel_X before the prefix
                    // test.
                    string objectName = gameObject.name;
                    int cloneIndex = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
                    if (cloneIndex >= 0)
                    {
                        objectName = objectName.Substring(0, cloneIndex);
                    }

                    if (objectName.StartsWith("Mivorio_Catel_", StringComparison.Ordinal))
                    {
                        // Only whether this is above zero is tested below; the embed depth itself
                        // comes from SignEmbedMeters.
                        EmbedFraction = 0.4f;
                    }
                }

                _visual = FindVisualChild();
                // Without a visual child there is nothing to move, so the component turns itself
                // off for good.
                if (_visual == null)
                {
                    enabled = false;
                    return;
                }

                _baseLocalPos = _visual.localPosition;

                if (EmbedFraction > 0f)
                {
                    // The direct children that carry a MeshRenderer somewhere below them,
                    // each taken once.
                    List<Transform> parts = new List<Transform>();
                    foreach (MeshRenderer mr in gameObject.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (mr == null)
                        {
                            continue;
                        }

                        Transform root = mr.transform;
                        // Climbs from the renderer to the ancestor whose parent is this root; a
                        // renderer on the root itself ends at the root and is skipped below.
                        while (root.parent != null && root.parent != transform)
                        {
                            root = root.parent;
                        }

                        if (root != transform && !parts.Contains(root))
                        {
                            parts.Add(root);
                        }
                    }

                    _signParts = parts.ToArray();
                    _signBasePos = new Vector3[_signParts.Length];
                    for (int i = 0; i < _signParts.Length; i++)
                    {
                        _signBasePos[i] = _signParts[i].localPosition;
                    }
                }

                _nview = GetComponent<ZNetView>();
                // A missing or invalid ZNetView is taken as a ghost; ghosts stay enabled and
                // follow the nearest wall every frame.
                _isGhost = _nview == null || !_nview.IsValid();

                if (!_isGhost)
                {
                    // A placed piece is aligned at once; a sign that found no wall stays enabled
                    // and retries in LateUpdate for up to 60 frames.
                    _placedRetries = 60;
                    ApplyStandoff(true);
                    if (EmbedFraction <= 0f || _embedApplied)
                    {
                        enabled = false;
                    }
                }
            }

            private void LateUpdate()
            {
                if (_nview != null && _nview.IsValid())
                {
                    // A ghost that becomes a networked instance is treated as freshly placed and
                    // gets its own 60-frame retry budget.
                    if (_isGhost)
                    {
                        _isGhost = false;
                        _placedRetries = 60;
                    }

                    // Keep visual AND snap collider aligned every frame.
                    ApplyStandoff(true);

                    // Paintings stop after this frame; signs stop once embedded or when the budget
                    // reaches 0.
                    _placedRetries--;
                    if (EmbedFraction <= 0f || _embedApplied || _placedRetries <= 0)
                    {
                        enabled = false;
                    }

                    return;
                }

                // Ghost path: the visual follows the wall every frame, but colliders are left
                // where they are.
                ApplyStandoff(false);
            }

            /// <summary>
            /// Two modes. Signs (EmbedFraction above zero) shift their parts toward the nearest
            /// wall piece and return. Everything else finds the painting's face normal, probes for
            /// a wall on either side and shifts the visual, and optionally the root's box
            /// colliders, by that wall's standoff. Whenever a step finds nothing, the call returns
            /// with the visual or sign parts back at their base pose.
            /// </summary>
            private void ApplyStandoff(bool persistColliders)
            {
                if (_visual == null)
                {
                    return;
                }

                // Captured before any branch so that a call logs at most once per instance,
                // whether it succeeds or fails.
                bool diagNow = EmbedFraction > 0f && !_embedDiagDone;

                // Sign embed: the sign parts are reset to their base pose first, then moved
                // into the nearest wall.
                if (EmbedFraction > 0f)
                {
                    if (_signParts == null || _signParts.Length == 0)
                    {
                        return;
                    }

                    for (int p = 0; p < _signParts.Length; p++)
                    {
                        if (_signParts[p] != null)
                        {
                            _signParts[p].localPosition = _signBasePos[p];
                        }
                    }

                    Vector3 intoWall;
                    string how;
                    if (!TryGetWallInwardNormal(out intoWall, out how))
                    {
                        if (diagNow)
                        {
                            _embedDiagDone = true;
                            Debug.Log("[SIGNEMBED] " + gameObject.name + " free-standing (" + how + ").");
                        }

                        return;
                    }

                    Vector3 embedWorldOffset = intoWall * SignEmbedMeters;
                    // InverseTransformVector converts the world offset into the root's local
                    // space, allowing for its rotation and scale; example: intoWall (1,0,0) gives
                    // a world offset of (0.08,0,0).
                    Vector3 embedLocalOffset = transform.InverseTransformVector(embedWorldOffset);
                    for (int p = 0; p < _signParts.Length; p++)
                    {
                        if (_signParts[p] != null)
                        {
                            _signParts[p].localPosition = _signBasePos[p] + embedLocalOffset;
                        }
                    }

                    _embedApplied = true;
                    if (diagNow)
                    {
                        _embedDiagDone = true;
                        Debug.Log("[SIGNEMBED] " + gameObject.name + " embedded " + SignEmbedMeters.ToString("0.00") + "m via " + how +
                                  " dir=" + intoWall.ToString("0.00") +
                                  " parts=" + _signParts.Length.ToString());
                    }

                    return;
                }

                // Reset before probing so that any early return below leaves the painting at its
                // authored pose.
                _visual.localPosition = _baseLocalPos;

                Vector3 faceNormal;
                if (!TryGetFaceNormalWorld(_visual, out faceNormal))
                {
                    return;
                }

                // Faces pointing mostly up or down are not wall mounts.
                if (Mathf.Abs(faceNormal.y) >= FloorNormalThreshold)
                {
                    return;
                }

                // Only the horizontal part is used; example: normal (0.3,0.2,0.93) passes the
                // threshold and becomes (0.3,0,0.93), about (0.31,0,0.95) after normalizing.
                Vector3 normalHorizontal = new Vector3(faceNormal.x, 0f, faceNormal.z);
                // Guards Normalize against a near-zero vector.
                if (normalHorizontal.sqrMagnitude < 0.0001f)
                {
                    return;
                }

                normalHorizontal.Normalize();
                // Passed to the probes so the painting's own colliders are not taken for a wall.
                Piece ownPiece = GetComponent<Piece>();

                // Probe both ways along the face normal from five points: the visual's
                // center and 0.3m along its local X and Y axes on each side. The nearest
                // wall in each direction wins.
                Vector3 visualCenterWorld = GetVisualWorldCenter(_visual);
                Vector3 meshX = _visual.right;
                Vector3 meshY = _visual.up;
                Vector3[] probeOrigins = new Vector3[5]
                {
                    visualCenterWorld,
                    visualCenterWorld + meshX * 0.3f,
                    visualCenterWorld - meshX * 0.3f,
                    visualCenterWorld + meshY * 0.3f,
                    visualCenterWorld - meshY * 0.3f
                };

                // float.MaxValue stands for no hit in that direction.
                float forwardDist = float.MaxValue;
                float backwardDist = float.MaxValue;
                Collider forwardCollider = null;
                Collider backwardCollider = null;
                Vector3 forwardNormal = Vector3.zero;
                Vector3 backwardNormal = Vector3.zero;

                for (int p = 0; p < probeOrigins.Length; p++)
                {
                    float candidateForward = NearestWallHit(probeOrigins[p], normalHorizontal, ownPiece, out Collider candidateForwardCollider, out Vector3 candidateForwardNormal);
                    if (candidateForward < forwardDist)
                    {
                        forwardDist = candidateForward;
                        forwardCollider = candidateForwardCollider;
                        forwardNormal = candidateForwardNormal;
                    }

                    float candidateBackward = NearestWallHit(probeOrigins[p], -normalHorizontal, ownPiece, out Collider candidateBackwardCollider, out Vector3 candidateBackwardNormal);
                    if (candidateBackward < backwardDist)
                    {
                        backwardDist = candidateBackward;
                        backwardCollider = candidateBackwardCollider;
                        backwardNormal = candidateBackwardNormal;
                    }
                }

                Vector3 pushDirection;
                Collider wallCollider;
                Vector3 wallNormal;
                // The face normal's sign is arbitrary, so the nearer hit decides the side: a wall
                // along +normal pushes the visual along -normal, away from it for a positive
                // standoff. Ties go to the forward side, and no hit on either side leaves the
                // visual at its base pose.
                if (forwardDist <= backwardDist && forwardDist < float.MaxValue)
                {
                    pushDirection = -normalHorizontal;
                    wallCollider = forwardCollider;
                    wallNormal = forwardNormal;
                }
                else if (backwardDist < float.MaxValue)
                {
                    pushDirection = normalHorizontal;
                    wallCollider = backwardCollider;
                    wallNormal = backwardNormal;
                }
                else
                {
                    return;
                }

                float standoff = ResolveStandoff(wallCollider, wallNormal);
                // A zero standoff, which includes walls missing from the table, leaves the visual
                // unmoved.
                if (Mathf.Approximately(standoff, 0f))
                {
                    return;
                }

                // Negative standoffs, as on the ashwood faces, reverse the push and move the
                // visual toward the wall.
                Vector3 worldOffset = pushDirection * standoff;
                Vector3 localOffset = transform.InverseTransformVector(worldOffset);
                _visual.localPosition = _baseLocalPos + localOffset;

                // Only placed pieces pass true; ghosts move their visual alone.
                if (persistColliders)
                {
                    // Move the box colliders along with the visual.
                    BoxCollider[] boxColliders = GetComponents<BoxCollider>();
                    for (int i = 0; i < boxColliders.Length; i++)
                    {
                        BoxCollider box = boxColliders[i];
                        if (box == null)
                        {
                            continue;
                        }

                        // Only BoxColliders on the root object are shifted, by the same local
                        // offset as the visual; colliders on child objects are not touched.
                        box.center += localOffset;
                    }
                }
            }

            /// <summary>
            /// Searches direct children only, in two passes: first by name, one containing Painting
            /// or ending in _Model with case ignored, then the first child with a MeshRenderer
            /// anywhere below it. Returns null if neither pass matches.
            /// </summary>
            private Transform FindVisualChild()
            {
                Transform root = transform;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    string childName = child.name;

                    if (childName.IndexOf("Painting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        childName.EndsWith("_Model", StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }
                }

                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    if (child.GetComponentInChildren<MeshRenderer>(true) != null)
                    {
                        return child;
                    }
                }

                return null;
            }

            /// <summary>
            /// Builds the bounds of every mesh under the visual in the visual's local space and
            /// takes the axis along which they are thinnest as the face normal. Returns false when
            /// no MeshFilter has a mesh.
            /// </summary>
            private static bool TryGetFaceNormalWorld(Transform visual, out Vector3 normalWorld)
            {
                normalWorld = Vector3.zero;
                bool any = false;
                Bounds local = default;

                MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                {
                    MeshFilter mf = filters[i];
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    Bounds b = mf.sharedMesh.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        // The three low bits of c pick the sign per axis; c = 5 (binary 101) gives
                        // the corner (+x, -y, +z) of the mesh bounds.
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                            (c & 1) == 0 ? -1f : 1f,
                            (c & 2) == 0 ? -1f : 1f,
                            (c & 4) == 0 ? -1f : 1f));
                        // Corners go from mesh-local to world to visual-local, so meshes on nested
                        // children with their own transforms land in one frame.
                        Vector3 worldCorner = mf.transform.TransformPoint(corner);
                        Vector3 visualCorner = visual.InverseTransformPoint(worldCorner);
                        if (!any)
                        {
                            // Seeded from the first corner rather than from a default Bounds,
                            // which would always include the origin.
                            local = new Bounds(visualCorner, Vector3.zero);
                            any = true;
                            continue;
                        }

                        local.Encapsulate(visualCorner);
                    }
                }

                if (!any)
                {
                    return false;
                }

                Vector3 size = local.size;
                // Thinnest axis wins, ties resolved x before y before z; example: size (1.2, 0.8,
                // 0.05) gives forward.
                Vector3 axis = size.x <= size.y && size.x <= size.z
                    ? Vector3.right
                    : size.y <= size.x && size.y <= size.z ? Vector3.up : Vector3.forward;
                // The result is the local +axis; whether it points out of the painting or into the
                // wall is unknown, which is why ApplyStandoff probes both ways.
                normalWorld = visual.TransformDirection(axis).normalized;
                return true;
            }

            /// <summary>
            /// Center of the union of all renderer bounds in world space, falling back to the
            /// visual's pivot when it has no renderers.
            /// </summary>
            private static Vector3 GetVisualWorldCenter(Transform visual)
            {
                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length == 0)
                {
                    return visual.position;
                }

                Bounds b = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    b.Encapsulate(renderers[i].bounds);
                }
                return b.center;
            }

            // Horizontal direction from the painting's root toward the nearest other piece's
            // collider within 1m.
            private bool TryGetWallInwardNormal(out Vector3 intoWall, out string how)
            {
                intoWall = Vector3.zero;
                how = "no wall piece within 1.0m of root";

                Piece own = GetComponent<Piece>();
                Vector3 rootPosition = transform.position;

                // Every layer (~0) within 1 meter of the root pivot, triggers excluded by the
                // query; the loop also skips any trigger that remains.
                Collider[] hits = Physics.OverlapSphere(rootPosition, 1.0f, ~0, QueryTriggerInteraction.Ignore);

                Collider bestCollider = null;
                Vector3 bestInward = Vector3.zero;
                float bestDist = float.MaxValue;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider hc = hits[i];
                    if (hc == null || hc.isTrigger)
                    {
                        continue;
                    }

                    // Only colliders belonging to another Piece count as walls; colliders with no
                    // Piece above them are skipped.
                    Piece pc = hc.GetComponentInParent<Piece>();
                    if (pc == null || pc == own)
                    {
                        continue;
                    }

                    if (hc.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    Vector3 closest = hc.ClosestPoint(rootPosition);
                    Vector3 toRoot = rootPosition - closest;
                    // The vertical part is dropped so the sign only moves sideways.
                    toRoot.y = 0f;
                    float toRootLength = toRoot.magnitude;
                    // When the root sits on or inside the collider, fall back to the
                    // direction from the wall piece's pivot.
                    if (toRootLength < 0.02f)
                    {
                        toRoot = rootPosition - pc.transform.position;
                        toRoot.y = 0f;
                        toRootLength = toRoot.magnitude;
                    }

                    // The pivot fallback also fails when both pivots share x and z; such a
                    // collider gives no direction and is skipped.
                    if (toRootLength < 0.0001f)
                    {
                        continue;
                    }

                    // Ranked by full 3D distance to the closest point, which is 0 for a collider
                    // the root sits in, so such a wall beats any other nearby one.
                    float dist = Vector3.Distance(rootPosition, closest);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestCollider = hc;
                        // The chosen direction points from the root toward the wall, horizontal
                        // and of unit length.
                        bestInward = (-toRoot).normalized;
                    }
                }

                if (bestCollider == null)
                {
                    return false;
                }

                intoWall = bestInward;
                how = "overlap wall @" + bestDist.ToString("0.00") + "m";
                return true;
            }

            // Nearest non-trigger wall hit along the direction, excluding our own piece and
            // anything with a Character attached.
            private static float NearestWallHit(Vector3 origin, Vector3 direction, Piece self, out Collider hitCollider, out Vector3 hitNormal)
            {
                // RaycastAll returns hits in no guaranteed order, so the loop picks the minimum
                // distance itself; triggers are excluded in the query and again in the loop.
                RaycastHit[] hits = Physics.RaycastAll(origin, direction, WallProbeDistance, ~0, QueryTriggerInteraction.Ignore);

                float nearest = float.MaxValue;
                hitCollider = null;
                hitNormal = Vector3.zero;
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit hit = hits[i];
                    Collider hc = hit.collider;
                    if (hc == null || hc.isTrigger)
                    {
                        continue;
                    }

                    if (self != null && hc.GetComponentInParent<Piece>() == self)
                    {
                        continue;
                    }

                    if (hc.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }

                    if (hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        hitCollider = hc;
                        hitNormal = hit.normal;
                    }
                }

                // float.MaxValue when nothing qualifies within 0.8 meters, with hitCollider left
                // null.
                return nearest;
            }

            // Standoff per wall prefab; "|+" / "|-" entries apply to the face whose normal
            // points along / against the wall's closest local axis.
            private static readonly Dictionary<string, float> StandoffByWall = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                { "woodwall|-", 0.13f },
                { "woodwall|+", 0f },
                { "wood_wall_half|-", 0.13f },
                { "wood_wall_half|+", 0f },
                { "woodwall_half|-", 0.13f },
                { "woodwall_half|+", 0f },
                { "wood_wall_quarter|-", 0.13f },
                { "wood_wall_quarter|+", 0f },
                { "woodwall_quarter|-", 0.13f },
                { "woodwall_quarter|+", 0f },
                { "stone_wall_1x1", 0.13f },
                { "stone_wall_2x1", 0.13f },
                { "stone_wall_4x2", 0.13f },
                { "ashwood_wall_2x2|+", -0.03f },
                { "ashwood_wall_2x2|-", 0f },
                { "ashwood_halfwall_1x2|+", -0.03f },
                { "ashwood_halfwall_1x2|-", 0f },
                { "ashwood_quarterwall_1x1|+", -0.03f },
                { "ashwood_quarterwall_1x1|-", 0f }
            };

            /// <summary>
            /// Looks up the standoff for the wall behind a probe hit, naming it by its Piece's
            /// object when it has one, else by the collider's object. Returns 0 for a null collider
            /// or a name not in the table.
            /// </summary>
            private static float ResolveStandoff(Collider wallCol, Vector3 hitNormal)
            {
                if (wallCol == null)
                {
                    return 0f;
                }
                Piece wallPiece = wallCol.GetComponentInParent<Piece>();
                Transform hitTx = wallPiece != null ? wallPiece.transform : wallCol.transform;
                string rawName = wallPiece != null ? wallPiece.gameObject.name : wallCol.gameObject.name;
                // A name like woodwall(Clone) becomes woodwall so spawned instances match the
                // table keys; Trim then removes surrounding whitespace.
                int cloneIndex = rawName.IndexOf("(Clone)", StringComparison.Ordinal);
                if (cloneIndex >= 0)
                {
                    rawName = rawName.Substring(0, cloneIndex);
                }

                rawName = rawName.Trim();
                if (hitTx != null && hitNormal.sqrMagnitude > 0.0001f)
                {
                    // Prefer the per-direction entry (name|+ / name|-) for the axis the hit
                    // normal is closest to.
                    Vector3[] axes = new Vector3[3] { hitTx.right, hitTx.up, hitTx.forward };
                    // The hit normal is compared with the wall's own right, up and forward; the
                    // axis with the largest absolute dot product is taken as the face's axis.
                    int bestAxisIdx = 0;
                    float bestAxisAbsDot = -1f;
                    for (int i = 0; i < 3; i++)
                    {
                        float absDot = Mathf.Abs(Vector3.Dot(hitNormal, axes[i]));
                        if (absDot > bestAxisAbsDot)
                        {
                            bestAxisAbsDot = absDot;
                            bestAxisIdx = i;
                        }
                    }

                    // Example: a hit on a woodwall whose normal equals its -forward gives dot -1
                    // on forward, key woodwall|-, standoff 0.13; the opposite face gets woodwall|+
                    // and 0.
                    string dirKey = rawName + (Vector3.Dot(hitNormal, axes[bestAxisIdx]) >= 0 ? "|+" : "|-");
                    if (StandoffByWall.TryGetValue(dirKey, out float dirStandoff))
                    {
                        return dirStandoff;
                    }
                }

                // Keys without a side suffix, such as the stone walls, are found here and so serve
                // both faces.
                return StandoffByWall.TryGetValue(rawName, out float standoff) ? standoff : 0f;
            }
        }

        // For the listed pieces, keeps only one randomly chosen effect out of the listed
        // destroy sounds when the piece is destroyed.
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class WearNTearRandomDestroySoundPatch
        {
            /// <summary>
            /// Runs before WearNTear.Destroy, so the trimmed list is already on the instance when
            /// Destroy continues.
            /// </summary>
            private static void Prefix(WearNTear __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                Piece piece = __instance.GetComponent<Piece>();
                if (piece == null || !RandomDestroySfxPrefabNames.Contains(GetNormalizedPrefabName(piece)))
                {
                    return;
                }

                EffectList destroyedEffect = __instance.m_destroyedEffect;
                if (destroyedEffect == null || destroyedEffect.m_effectPrefabs == null || destroyedEffect.m_effectPrefabs.Length == 0)
                {
                    return;
                }

                // Splits the list: entries whose prefab name is in RandomOrDestroySfxNames are
                // candidates; everything else, null entries included, is kept in its original
                // order.
                List<EffectList.EffectData> matchingSounds = new List<EffectList.EffectData>();
                List<EffectList.EffectData> retained = new List<EffectList.EffectData>();
                for (int i = 0; i < destroyedEffect.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData data = destroyedEffect.m_effectPrefabs[i];
                    if (data != null && data.m_prefab != null && RandomOrDestroySfxNames.Contains(data.m_prefab.name))
                    {
                        matchingSounds.Add(data);
                    }
                    else
                    {
                        retained.Add(data);
                    }
                }

                // With zero or one candidate there is nothing to choose, so the original list
                // stays untouched.
                if (matchingSounds.Count <= 1)
                {
                    return;
                }

                // Random.Range with int bounds excludes the upper one, so the index runs from 0 to
                // Count - 1; with three candidates one is kept and two dropped. The kept one goes
                // at the end of the list.
                retained.Add(matchingSounds[UnityEngine.Random.Range(0, matchingSounds.Count)]);
                // A new EffectList replaces the field on this instance; the old list object is not
                // changed, and only m_effectPrefabs is set on the new one.
                __instance.m_destroyedEffect = new EffectList { m_effectPrefabs = retained.ToArray() };
            }
        }

        internal sealed partial class MivorioUsagePieceList : IPieceList
        {
            /// <summary>
            /// The wrapped list; each member falls through to it unless Mivorio mode is on.
            /// </summary>
            private readonly IPieceList _inner;
            /// <summary>
            /// Set by UpdateAvailableTags; false until its first call, so the wrapper starts out as
            /// a pure pass-through.
            /// </summary>
            private bool _mivorio;

            public MivorioUsagePieceList(IPieceList inner)
            {
                _inner = inner;
            }

            public string DisplayName
            {
                // The display name always comes from the inner list, in either mode.
                get { return _inner.DisplayName; }
            }

            public bool ShowTags
            {
                // Tags are always shown for the Mivorio table.
                get { return _mivorio || _inner.ShowTags; }
            }

            public bool CanCustomizeTags
            {
                // The fixed Mivorio tags cannot be customized.
                get { return !_mivorio && _inner.CanCustomizeTags; }
            }

            public int TagCount
            {
                // Labels supplies the fixed Mivorio tag rows.
                get { return _mivorio ? Labels.Length : _inner.TagCount; }
            }

            // The Mivorio tag rows have no separator.
            public int TagSeparatorIndex
            {
                get { return _mivorio ? -1 : _inner.TagSeparatorIndex; }
            }

            public void UpdateAvailableTags(PieceTable pieceTable)
            {
                // The mode is decided on each tag update. In Mivorio mode the inner list is not
                // updated and keeps its previous tags.
                _mivorio = DalbeVelPlugin.IsMivorioHammerPieceTablePublic(pieceTable);
                if (!_mivorio)
                {
                    _inner.UpdateAvailableTags(pieceTable);
                }
            }

            public string GetTagDisplayName(int index)
            {
                if (!_mivorio)
                {
                    return _inner.GetTagDisplayName(index);
                }

                // An index outside the Labels range gives an empty string instead of throwing.
                return index >= 0 && index < Labels.Length ? Labels[index] : string.Empty;
            }

            public int GetTagIdByIndex(int index)
            {
                // In Mivorio mode a tag's id is its row index, from 0 to Labels.Length - 1.
                return _mivorio ? index : _inner.GetTagIdByIndex(index);
            }
        }
    }
}
