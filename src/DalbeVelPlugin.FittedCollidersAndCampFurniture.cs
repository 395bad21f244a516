/*
 * Builds sets of box colliders that follow a mesh's shape more closely than one bounding box, and
 * builds placeable furniture pieces from models found inside a camp location prefab. The four
 * collider builders read the renderer's mesh vertices and convert them into the collider owner's
 * space. They group the vertices into grid cells, slabs along an axis, or buckets along a curve,
 * and add one box per non-empty group; each ends in a single bounds box when the mesh is missing
 * or unreadable. TryCreateVanillaFurniturePieces drives the piece path. It finds the camp prefab
 * through FindHildirCampPrefab, which may load a soft reference by reflection and keep it in
 * _heldHildirCampSoftReference, takes child models with FindChildByName, and passes each to
 * CreateRuntimeHildirPiece. New pieces are appended to _loadedPrefabs, which the ContainsPrefab
 * checks consult before creating each piece.
 */
using UnityEngine;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds one BoxCollider to colliderParent for each occupied cube of side cellSize in
        /// colliderParent's local space, sized to the vertices that fall inside that cube. The
        /// boxes sit directly on colliderParent and share its transform. cellSize is used as a
        /// divisor and is expected to be positive; smaller cells give more, tighter boxes at the
        /// cost of more components.
        /// </summary>
        private static void AddGridClusteredTightBoxColliders(UnityEngine.GameObject colliderParent, UnityEngine.Renderer renderer, float cellSize, bool isTrigger = false)
        {
            UnityEngine.MeshFilter meshFilter = renderer.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.Mesh sourceMesh = meshFilter != null ? meshFilter.sharedMesh : null;
            // An absent or non-readable mesh exposes no vertex data, so one box covering the
            // renderer's world bounds is added instead, with the same trigger flag.
            if (sourceMesh == null || !sourceMesh.isReadable)
            {
                UnityEngine.BoxCollider fallbackCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                fallbackCollider.center = colliderParent.transform.InverseTransformPoint(GetRendererWorldBounds(renderer).center);
                fallbackCollider.size = GetRendererWorldBounds(renderer).size;
                fallbackCollider.isTrigger = isTrigger;
                return;
            }

            UnityEngine.Vector3[] vertices = sourceMesh.vertices;
            UnityEngine.Transform meshTransform = renderer.transform;
            UnityEngine.Transform colliderTransform = colliderParent.transform;
            System.Collections.Generic.Dictionary<string, UnityEngine.Vector3> mins =
                new System.Collections.Generic.Dictionary<string, UnityEngine.Vector3>();
            System.Collections.Generic.Dictionary<string, UnityEngine.Vector3> maxs =
                new System.Collections.Generic.Dictionary<string, UnityEngine.Vector3>();

            for (int i = 0; i < vertices.Length; i++)
            {
                // Each vertex goes from mesh space to world space through the renderer's
                // transform, then into colliderParent's space, because BoxCollider center and size
                // are read in the space of the object that carries them.
                UnityEngine.Vector3 worldPoint = meshTransform.TransformPoint(vertices[i]);
                UnityEngine.Vector3 localPoint = colliderTransform.InverseTransformPoint(worldPoint);
                int x = UnityEngine.Mathf.FloorToInt(localPoint.x / cellSize);
                int y = UnityEngine.Mathf.FloorToInt(localPoint.y / cellSize);
                int z = UnityEngine.Mathf.FloorToInt(localPoint.z / cellSize);
                // Cell key example: with cellSize 0.5, the local point (1.2, -0.1, 0.74) gives
                // floor(2.4)=2, floor(-0.2)=-1 and floor(1.48)=1, so the key is "2_-1_1".
                // FloorToInt keeps slightly negative coordinates in their own cell instead of
                // folding them into cell 0.
                string key = x + "_" + y + "_" + z;

                // The first vertex in a cell seeds both min and max, and later vertices widen
                // them, so mins and maxs always hold the same keys.
                if (mins.TryGetValue(key, out UnityEngine.Vector3 currentMin))
                {
                    mins[key] = UnityEngine.Vector3.Min(currentMin, localPoint);
                    maxs[key] = UnityEngine.Vector3.Max(maxs[key], localPoint);
                }
                else
                {
                    mins[key] = localPoint;
                    maxs[key] = localPoint;
                }
            }

            foreach (string key in mins.Keys)
            {
                UnityEngine.Vector3 min = mins[key];
                UnityEngine.Vector3 max = maxs[key];
                // Each box spans its cell's vertex extremes, not the whole cell, so empty parts of
                // a cell stay open. The 0.05 floor per axis keeps a single vertex or a flat face
                // from giving a zero-thickness box: extent (0.3, 0, 0.2) becomes (0.3, 0.05, 0.2).
                UnityEngine.Vector3 size = UnityEngine.Vector3.Max(max - min, new UnityEngine.Vector3(0.05f, 0.05f, 0.05f));
                UnityEngine.Vector3 center = (min + max) * 0.5f;

                UnityEngine.BoxCollider clusterCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                clusterCollider.center = center;
                clusterCollider.size = size;
                clusterCollider.isTrigger = isTrigger;
            }
        }

        /// <summary>
        /// Cuts the mesh into segments equal slabs along the diagonal of its world bounding box and
        /// adds one BoxCollider per non-empty slab to colliderParent. AddCurveFittedBoxColliders
        /// also falls back to this method. A segments value of 1 or less, or a mesh without
        /// readable vertices, yields one bounds box instead.
        /// </summary>
        private static void AddSegmentedTightBoxColliders(UnityEngine.GameObject colliderParent, UnityEngine.Renderer renderer, int segments)
        {
            UnityEngine.MeshFilter meshFilter = renderer.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.Mesh sourceMesh = meshFilter != null ? meshFilter.sharedMesh : null;
            if (sourceMesh == null || !sourceMesh.isReadable || segments <= 1)
            {
                UnityEngine.BoxCollider fallbackCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                fallbackCollider.center = colliderParent.transform.InverseTransformPoint(GetRendererWorldBounds(renderer).center);
                fallbackCollider.size = GetRendererWorldBounds(renderer).size;
                fallbackCollider.isTrigger = false;
                return;
            }

            UnityEngine.Vector3[] vertices = sourceMesh.vertices;
            UnityEngine.Transform meshTransform = renderer.transform;
            // World positions are computed once and reused by the range pass and by every segment
            // pass, each of which loops over all vertices.
            UnityEngine.Vector3[] worldVertices = new UnityEngine.Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                worldVertices[i] = meshTransform.TransformPoint(vertices[i]);
            }

            UnityEngine.Bounds bounds = GetRendererWorldBounds(renderer);
            // The axis is the normalized bounds size, which is the direction from the bounds' min
            // corner to its max corner, so slicing follows the box diagonal rather than a
            // coordinate axis. A near-zero size falls back to forward so that a zero vector is
            // never normalized.
            UnityEngine.Vector3 axis = bounds.size.sqrMagnitude > 0.0001f ? bounds.size.normalized : UnityEngine.Vector3.forward;
            float minProjection = float.MaxValue;
            float maxProjection = float.MinValue;
            foreach (UnityEngine.Vector3 point in worldVertices)
            {
                // Projections are measured from bounds.min; only differences between them matter,
                // and this origin keeps values non-negative for points inside the bounds.
                float projection = UnityEngine.Vector3.Dot(point - bounds.min, axis);
                if (projection < minProjection) minProjection = projection;
                if (projection > maxProjection) maxProjection = projection;
            }

            float span = maxProjection - minProjection;
            // A spread under 0.01 along the axis leaves nothing useful to slice, so a single
            // bounds box is added.
            if (span < 0.01f)
            {
                UnityEngine.BoxCollider fallbackCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                fallbackCollider.center = colliderParent.transform.InverseTransformPoint(bounds.center);
                fallbackCollider.size = bounds.size;
                fallbackCollider.isTrigger = false;
                return;
            }

            for (int segment = 0; segment < segments; segment++)
            {
                // Slab limits example: with minProjection 0, span 1 and 4 segments, segment 1
                // covers 0.25 to 0.5, widened by 0.02 to 0.23..0.52. Neighbouring slabs therefore
                // share border vertices, and their boxes overlap instead of leaving gaps.
                float start = minProjection + span * segment / segments - 0.02f;
                float end = minProjection + span * (segment + 1) / segments + 0.02f;
                // Nullable vectors mark a slab that has not seen a vertex yet, so an empty slab is
                // told apart from one whose extremes happen to be the zero vector.
                System.Nullable<UnityEngine.Vector3> min = default;
                System.Nullable<UnityEngine.Vector3> max = default;

                foreach (UnityEngine.Vector3 point in worldVertices)
                {
                    float projection = UnityEngine.Vector3.Dot(point - bounds.min, axis);
                    if (projection < start || projection > end) continue;
                    if (min == null)
                    {
                        min = point;
                        max = point;
                    }
                    else
                    {
                        min = UnityEngine.Vector3.Min(min.Value, point);
                        max = UnityEngine.Vector3.Max(max.Value, point);
                    }
                }

                // A slab with no vertices in range is skipped, so fewer than segments boxes may be
                // added.
                if (min == null) continue;
                // The box is the world-axis-aligned extent of the slab's vertices, floored at 0.05
                // per axis; only the center is converted into colliderParent's space.
                UnityEngine.Vector3 worldSize = UnityEngine.Vector3.Max(
                    max.Value - min.Value,
                    new UnityEngine.Vector3(0.05f, 0.05f, 0.05f));
                UnityEngine.Vector3 worldCenter = (min.Value + max.Value) * 0.5f;

                UnityEngine.BoxCollider segmentCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                segmentCollider.center = colliderParent.transform.InverseTransformPoint(worldCenter);
                segmentCollider.size = worldSize;
                segmentCollider.isTrigger = false;
            }
        }

        /// <summary>
        /// Cuts the mesh into segments slabs along whichever of colliderParent's local x or z
        /// extents is longer, and adds one BoxCollider per non-empty slab. The cuts are vertical,
        /// so each box keeps the full local height of the vertices it holds. Fewer than 2 segments
        /// or an unreadable mesh gives one renderer-bounds box.
        /// </summary>
        private static void AddHorizontalSegmentedTightBoxColliders(UnityEngine.GameObject colliderParent, UnityEngine.Renderer renderer, int segments)
        {
            UnityEngine.MeshFilter meshFilter = renderer.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.Mesh sourceMesh = meshFilter != null ? meshFilter.sharedMesh : null;
            if (sourceMesh == null || !sourceMesh.isReadable || segments < 2)
            {
                UnityEngine.BoxCollider fallbackCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                fallbackCollider.center = colliderParent.transform.InverseTransformPoint(GetRendererWorldBounds(renderer).center);
                fallbackCollider.size = GetRendererWorldBounds(renderer).size;
                fallbackCollider.isTrigger = false;
                return;
            }

            UnityEngine.Vector3[] vertices = sourceMesh.vertices;
            // An empty vertex array returns without adding any collider.
            if (vertices == null || vertices.Length == 0)
            {
                return;
            }

            UnityEngine.Transform meshTransform = meshFilter.transform;
            UnityEngine.Vector3[] localVertices = new UnityEngine.Vector3[vertices.Length];
            // The bounds start at the first converted vertex with zero size, so Encapsulate grows
            // them over real points only and never also covers the origin.
            UnityEngine.Bounds localBounds = new UnityEngine.Bounds(
                colliderParent.transform.InverseTransformPoint(meshTransform.TransformPoint(vertices[0])),
                UnityEngine.Vector3.zero);
            for (int i = 0; i < vertices.Length; i++)
            {
                localVertices[i] = colliderParent.transform.InverseTransformPoint(meshTransform.TransformPoint(vertices[i]));
                localBounds.Encapsulate(localVertices[i]);
            }

            float horizontalSpan = UnityEngine.Mathf.Max(localBounds.size.x, localBounds.size.z);
            // Tall or tiny shapes are not sliced: a horizontal span below 0.08, or a height above
            // 1.35 times that span, gives one box over the local bounds. Example: local size (0.6,
            // 0.9, 0.3) has span 0.6, and 0.9 > 0.81, so it stays one box.
            if (horizontalSpan < 0.08f || localBounds.size.y > horizontalSpan * 1.35f)
            {
                UnityEngine.BoxCollider fallbackCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                fallbackCollider.center = localBounds.center;
                fallbackCollider.size = UnityEngine.Vector3.Max(localBounds.size, new UnityEngine.Vector3(0.04f, 0.04f, 0.04f));
                fallbackCollider.isTrigger = false;
                return;
            }

            // When x and z extents are equal, the split runs along x.
            bool splitX = localBounds.size.x >= localBounds.size.z;
            float start = splitX ? localBounds.min.x : localBounds.min.z;
            float span = (splitX ? localBounds.max.x : localBounds.max.z) - start;

            for (int segment = 0; segment < segments; segment++)
            {
                // Each slab is widened by 0.012 on both sides, so border vertices count in both
                // neighbours and adjacent boxes overlap.
                float minProjection = start + span * segment / segments - 0.012f;
                float maxProjection = start + span * (segment + 1) / segments + 0.012f;
                bool hasPoint = false;
                // hasPoint, not this starting value, decides whether the slab got data; the
                // zero-centered bounds are replaced by the first vertex in range.
                UnityEngine.Bounds segmentBounds = new UnityEngine.Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.zero);

                foreach (UnityEngine.Vector3 point in localVertices)
                {
                    float projection = splitX ? point.x : point.z;
                    if (projection < minProjection || projection > maxProjection)
                    {
                        continue;
                    }

                    if (!hasPoint)
                    {
                        segmentBounds = new UnityEngine.Bounds(point, UnityEngine.Vector3.zero);
                        hasPoint = true;
                    }
                    else
                    {
                        segmentBounds.Encapsulate(point);
                    }
                }

                if (!hasPoint)
                {
                    continue;
                }

                UnityEngine.BoxCollider segmentCollider = colliderParent.AddComponent<UnityEngine.BoxCollider>();
                segmentCollider.center = segmentBounds.center;
                // Boxes are padded by 0.012 per axis and floored at 0.04, so a slab that is flat
                // in one direction still gets some thickness.
                segmentCollider.size = UnityEngine.Vector3.Max(segmentBounds.size + new UnityEngine.Vector3(0.012f, 0.012f, 0.012f),
                    new UnityEngine.Vector3(0.04f, 0.04f, 0.04f));
                segmentCollider.isTrigger = false;
            }
        }

        /// <summary>
        /// Fits a chain of rotated boxes along a curved mesh. It finds the main direction of the
        /// vertices, cuts them into segments buckets along it, and turns each bucket's box to
        /// follow the path between its neighbours. Each box sits on its own child object of
        /// colliderParent on layer 10, so its rotation can differ from the parent's. Fewer than 3
        /// segments, fewer than 4 vertices, an unreadable mesh or a span below 0.01 hand off to
        /// AddSegmentedTightBoxColliders.
        /// </summary>
        private static void AddCurveFittedBoxColliders(UnityEngine.GameObject colliderParent, UnityEngine.Renderer renderer, int segments)
        {
            UnityEngine.MeshFilter meshFilter = renderer.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.Mesh sourceMesh = meshFilter != null ? meshFilter.sharedMesh : null;
            if (sourceMesh == null || !sourceMesh.isReadable || segments < 3)
            {
                // Mathf.Max(segments, 12) means the fallback never uses fewer than 12 slabs; a
                // segments value of 2 becomes 12.
                AddSegmentedTightBoxColliders(colliderParent, renderer, UnityEngine.Mathf.Max(segments, 12));
                return;
            }

            UnityEngine.Vector3[] vertices = sourceMesh.vertices;
            if (vertices == null || vertices.Length < 4)
            {
                AddSegmentedTightBoxColliders(colliderParent, renderer, UnityEngine.Mathf.Max(segments, 12));
                return;
            }

            UnityEngine.Vector3[] localVertices = new UnityEngine.Vector3[vertices.Length];
            UnityEngine.Vector3 average = UnityEngine.Vector3.zero;
            UnityEngine.Transform meshTransform = meshFilter.transform;
            for (int i = 0; i < vertices.Length; i++)
            {
                localVertices[i] = colliderParent.transform.InverseTransformPoint(meshTransform.TransformPoint(vertices[i]));
                average += localVertices[i];
            }
            // average is the centroid of the vertices in colliderParent space; the covariance sums
            // and all later projections are taken relative to it.
            average /= localVertices.Length;

            // These six sums are the distinct entries of the symmetric 3x3 scatter matrix of the
            // vertices. They are not divided by the count, because only the direction of the
            // matrix-times-vector product is used.
            float covXX = 0f;
            float covXY = 0f;
            float covXZ = 0f;
            float covYY = 0f;
            float covYZ = 0f;
            float covZZ = 0f;
            UnityEngine.Bounds localBounds = new UnityEngine.Bounds(localVertices[0], UnityEngine.Vector3.zero);
            foreach (UnityEngine.Vector3 point in localVertices)
            {
                UnityEngine.Vector3 d = point - average;
                covXX += d.x * d.x;
                covXY += d.x * d.y;
                covXZ += d.x * d.z;
                covYY += d.y * d.y;
                covYZ += d.y * d.z;
                covZZ += d.z * d.z;
                localBounds.Encapsulate(point);
            }

            // Starting from the bounds diagonal, the loop repeatedly multiplies by the scatter
            // matrix and normalizes (power iteration), which turns the axis toward the direction
            // of greatest vertex spread. The 12 rounds are a fixed budget, not a convergence test.
            UnityEngine.Vector3 axis = localBounds.size.sqrMagnitude > 0.0001f ? localBounds.size.normalized : UnityEngine.Vector3.right;
            for (int iteration = 0; iteration < 12; iteration++)
            {
                UnityEngine.Vector3 next = new UnityEngine.Vector3(
                    covXX * axis.x + covXY * axis.y + covXZ * axis.z,
                    covXY * axis.x + covYY * axis.y + covYZ * axis.z,
                    covXZ * axis.x + covYZ * axis.y + covZZ * axis.z);
                // A near-zero product means the points have no spread along the current direction,
                // and normalizing it would give no usable direction, so the previous axis is kept.
                if (next.sqrMagnitude < 1e-8f)
                {
                    break;
                }
                axis = next.normalized;
            }

            float minProjection = float.MaxValue;
            float maxProjection = float.MinValue;
            foreach (UnityEngine.Vector3 point in localVertices)
            {
                // Projecting onto axis from the centroid gives each vertex's position along the
                // main direction; the min and max give the span that the buckets divide.
                float projection = UnityEngine.Vector3.Dot(point - average, axis);
                minProjection = UnityEngine.Mathf.Min(minProjection, projection);
                maxProjection = UnityEngine.Mathf.Max(maxProjection, projection);
            }

            float span = maxProjection - minProjection;
            if (span < 0.01f)
            {
                AddSegmentedTightBoxColliders(colliderParent, renderer, UnityEngine.Mathf.Max(segments, 12));
                return;
            }

            System.Collections.Generic.List<UnityEngine.Vector3>[] buckets =
                new System.Collections.Generic.List<UnityEngine.Vector3>[segments];
            foreach (UnityEngine.Vector3 point in localVertices)
            {
                // Bucket example: with span 2 and 8 segments, a vertex 1.3 past minProjection gets
                // floor(1.3 / 2 * 8) = floor(5.2) = 5. The vertex at maxProjection computes
                // exactly 8, and the clamp puts it into bucket 7.
                int bucket = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.FloorToInt((UnityEngine.Vector3.Dot(point - average, axis) - minProjection) / span * segments),
                    0,
                    segments - 1);
                // Lists are created only when needed, so empty buckets stay null; both null and
                // empty buckets are treated as missing below.
                if (buckets[bucket] == null) buckets[bucket] = new System.Collections.Generic.List<UnityEngine.Vector3>();
                buckets[bucket].Add(point);
            }

            UnityEngine.Vector3[] centers = new UnityEngine.Vector3[segments];
            bool[] hasBucket = new bool[segments];
            for (int bucket = 0; bucket < segments; bucket++)
            {
                if (buckets[bucket] == null || buckets[bucket].Count == 0) continue;
                UnityEngine.Bounds bucketBounds = new UnityEngine.Bounds(buckets[bucket][0], UnityEngine.Vector3.zero);
                for (int i = 1; i < buckets[bucket].Count; i++) bucketBounds.Encapsulate(buckets[bucket][i]);
                // Each bucket's center is the center of its axis-aligned bounds in colliderParent
                // space. It is used as the child's position and to estimate the tangent.
                centers[bucket] = bucketBounds.center;
                hasBucket[bucket] = true;
            }

            for (int bucket = 0; bucket < segments; bucket++)
            {
                if (!hasBucket[bucket]) continue;
                // The nearest filled buckets on each side are found by skipping empty ones, so
                // gaps in the vertex distribution do not break the chain.
                int previous = bucket - 1;
                while (previous >= 0 && !hasBucket[previous]) previous--;
                int next = bucket + 1;
                while (next < segments && !hasBucket[next]) next++;
                // The tangent is the difference between the two filled neighbours when both exist,
                // a one-sided difference at either end, and the main axis for a lone bucket.
                // Coinciding centers also fall back to the axis.
                UnityEngine.Vector3 tangent = previous >= 0 && next < segments
                    ? centers[next] - centers[previous]
                    : next < segments ? centers[next] - centers[bucket]
                    : previous >= 0 ? centers[bucket] - centers[previous] : axis;
                if (tangent.sqrMagnitude < 1e-6f) tangent = axis;

                // FromToRotation maps local +X onto the tangent, so each box's x size runs along
                // the curve and its y and z sizes run across it.
                UnityEngine.Quaternion orientation =
                    UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.right, tangent.normalized);
                UnityEngine.Quaternion inverse = UnityEngine.Quaternion.Inverse(orientation);
                // Bucket points move into the rotated frame by subtracting the bucket center and
                // applying the inverse rotation, which makes their bounds the tight box in that
                // frame. fittedBounds.center is then an offset from the child's position.
                UnityEngine.Vector3 firstLocalPoint = inverse * (buckets[bucket][0] - centers[bucket]);
                UnityEngine.Bounds fittedBounds = new UnityEngine.Bounds(firstLocalPoint, UnityEngine.Vector3.zero);
                for (int i = 1; i < buckets[bucket].Count; i++)
                    fittedBounds.Encapsulate(inverse * (buckets[bucket][i] - centers[bucket]));
                // Child names carry the bucket index, so the numbering skips values where buckets
                // were empty.
                UnityEngine.GameObject child = new UnityEngine.GameObject("Mivorio_CurveHitbox_" + bucket)
                {
                    layer = 10
                };
                // SetParent with false keeps local values, and the next lines set them explicitly
                // to place the child at the bucket center in colliderParent space.
                child.transform.SetParent(colliderParent.transform, false);
                child.transform.localPosition = centers[bucket];
                child.transform.localRotation = orientation;
                child.transform.localScale = UnityEngine.Vector3.one;
                UnityEngine.BoxCollider collider = child.AddComponent<UnityEngine.BoxCollider>();
                collider.center = fittedBounds.center;
                // The padding is 0.035 along the tangent, so neighbouring boxes overlap, and 0.012
                // across; the floor keeps each box at least 0.035 by 0.025 by 0.025.
                collider.size = UnityEngine.Vector3.Max(
                    fittedBounds.size + new UnityEngine.Vector3(0.035f, 0.012f, 0.012f),
                    new UnityEngine.Vector3(0.035f, 0.025f, 0.025f));
                collider.isTrigger = false;
            }
        }

        /// <summary>
        /// Adds the runtime furniture pieces that are not yet in _loadedPrefabs: two sofas and a
        /// table built from child models of the camp location, and a crate built from a network
        /// prefab. It returns true when at least one creation call reported success, tracked by the
        /// |= accumulations. Each piece is tried independently, so one missing source does not stop
        /// the others.
        /// </summary>
        private bool TryCreateVanillaFurniturePieces()
        {
            bool needsHildirPieces = !ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Left")
                || !ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Right")
                || !ContainsPrefab(_loadedPrefabs, "Mivorio_Table_Hildir");

            bool createdDynamicHildirPiece = false;
            // Runtime icon files are looked up in the folder that holds the plugin assembly.
            string basePath = Path.GetDirectoryName(Info.Location);

            // The camp prefab is searched for only when one of the three camp pieces is missing,
            // because finding it may scan every location or load an asset.
            if (needsHildirPieces)
            {
                UnityEngine.GameObject hildirCamp = FindHildirCampPrefab();
                if (hildirCamp != null)
                {
                    // Icons of already loaded pieces are passed to LoadRuntimeIcon as fallbacks;
                    // the table prefers the wooden table icon, then the feasting table icon.
                    UnityEngine.Sprite victorianIcon = FindLoadedPieceIcon("Mivorio_Sofa_Victorian_Left");
                    UnityEngine.Sprite woodenTableIcon = FindLoadedPieceIcon("Mivorio_Table_Wooden")
                        ?? FindLoadedPieceIcon("Mivorio_Table_Feasting");

                    if (!ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Left"))
                    {
                        UnityEngine.GameObject source = FindChildByName(hildirCamp, "hildir_divan");
                        UnityEngine.Sprite icon = LoadRuntimeIcon(basePath, "HildirSofaLeftIcon.png", "HildirSofaLeftIcon", victorianIcon);
                        createdDynamicHildirPiece |= CreateRuntimeHildirPiece(source, "Mivorio_HildirSofa_Left", "Hildir Sofa Left",
                            "A comfortable divan from Hildir's camp.", icon, addChair: true, mirroredChair: false);
                    }

                    if (!ContainsPrefab(_loadedPrefabs, "Mivorio_HildirSofa_Right"))
                    {
                        // The right sofa uses the child model whose name ends in 1 and is the only
                        // piece passed mirroredChair: true; the table gets no chair at all.
                        UnityEngine.GameObject source = FindChildByName(hildirCamp, "hildir_divan1");
                        UnityEngine.Sprite icon = LoadRuntimeIcon(basePath, "HildirSofaRightIcon.png", "HildirSofaRightIcon", victorianIcon);
                        createdDynamicHildirPiece |= CreateRuntimeHildirPiece(source, "Mivorio_HildirSofa_Right", "Hildir Sofa Right",
                            "A mirrored comfortable divan from Hildir's camp.", icon, addChair: true, mirroredChair: true);
                    }

                    if (!ContainsPrefab(_loadedPrefabs, "Mivorio_Table_Hildir"))
                    {
                        UnityEngine.GameObject source = FindChildByName(hildirCamp, "hildir_table");
                        UnityEngine.Sprite icon = LoadRuntimeIcon(basePath, "HildirTableIcon.png", "HildirTableIcon", woodenTableIcon);
                        createdDynamicHildirPiece |= CreateRuntimeHildirPiece(source, "Mivorio_Table_Hildir", "Hildir Table",
                            "A finely made wooden table from Hildir's camp.", icon, addChair: false, mirroredChair: false);
                    }
                }
            }

            if (!ContainsPrefab(_loadedPrefabs, "Mivorio_DvergrCrate"))
            {
                // The crate source is looked up through FindZNetPrefab first, then through
                // ZNetScene's own prefab table when a scene instance exists; a null source is
                // still passed on.
                UnityEngine.GameObject source = FindZNetPrefab("dvergrprops_crate");
                if (source == null && ZNetScene.instance != null)
                {
                    source = ZNetScene.instance.GetPrefab("dvergrprops_crate");
                }
                UnityEngine.Sprite shortIcon = FindLoadedPieceIcon("Mivorio_Wooden_ShortCrate");
                UnityEngine.Sprite icon = LoadRuntimeIcon(basePath, "DvergrCrateIcon.png", "DvergrCrateIcon", shortIcon);
                createdDynamicHildirPiece |= CreateRuntimeDvergrCrate(source, icon);
            }

            return createdDynamicHildirPiece;
        }

        /// <summary>
        /// Finds the camp location prefab in three tiers. It first tries an asset already held from
        /// an earlier load, then the location list kept by ZoneSystem, read by reflection, and
        /// finally any loaded GameObject named Hildir_camp. It returns null when all three fail.
        /// </summary>
        private UnityEngine.GameObject FindHildirCampPrefab()
        {
            // A reference stored by LoadAndHoldSoftReference makes later calls return here without
            // rescanning.
            UnityEngine.GameObject fromSoftReference = GetSoftReferenceAsset(_heldHildirCampSoftReference);
            if (fromSoftReference != null)
            {
                return fromSoftReference;
            }

            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null)
            {
                // m_locations is read by reflection and only enumerated, so a missing field or a
                // value that is not enumerable just skips this tier.
                FieldInfo locationsField = AccessTools.Field(typeof(ZoneSystem), "m_locations");
                System.Collections.IEnumerable locations = locationsField == null
                    ? null
                    : locationsField.GetValue(zoneSystem) as System.Collections.IEnumerable;
                if (locations != null)
                {
                    foreach (object location in locations)
                    {
                        if (location == null) continue;
                        Type locationType = location.GetType();
                        // Each entry's fields are looked up on its runtime type, public or not,
                        // and any field that is missing reads as null.
                        FieldInfo prefabNameField = locationType.GetField("m_prefabName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        FieldInfo nameField = locationType.GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        FieldInfo prefabField = locationType.GetField("m_prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                        string prefabName = prefabNameField == null ? null : prefabNameField.GetValue(location) as string;
                        string locationName = nameField == null ? null : nameField.GetValue(location) as string;
                        object softReference = prefabField == null ? null : prefabField.GetValue(location);
                        if (softReference == null) continue;

                        // References whose IsValid reports false are skipped; a reference with no
                        // such property is still tried.
                        PropertyInfo isValidProperty = softReference.GetType().GetProperty("IsValid", BindingFlags.Instance | BindingFlags.Public);
                        if (isValidProperty != null)
                        {
                            object validValue = isValidProperty.GetValue(softReference, null);
                            if (validValue is bool && !(bool)validValue) continue;
                        }

                        PropertyInfo idProperty = softReference == null ? null : softReference.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                        string softReferenceName = idProperty == null ? null : idProperty.GetValue(softReference, null) as string;
                        // A location matches when its prefab name or its name equals Hildir_camp
                        // ignoring case, or when the soft reference's Name contains that text
                        // anywhere. A match that fails to load lets the scan continue to later
                        // entries.
                        if (string.Equals(prefabName, "Hildir_camp", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(locationName, "Hildir_camp", StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrEmpty(softReferenceName) && softReferenceName.IndexOf("Hildir_camp", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            UnityEngine.GameObject loaded = LoadAndHoldSoftReference(softReference);
                            if (loaded != null)
                            {
                                return loaded;
                            }
                        }
                    }
                }
            }

            // Resources.FindObjectsOfTypeAll also returns inactive objects and assets that are not
            // in a scene, so a prefab already in memory can be found here. The first exact name
            // match, ignoring case, is returned.
            foreach (UnityEngine.GameObject gameObject in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.GameObject>())
            {
                if (gameObject == null) continue;
                if (string.Equals(gameObject.name, "Hildir_camp", StringComparison.OrdinalIgnoreCase))
                {
                    return gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads a soft reference synchronously through the reflected Load and
        /// WaitForLoadToComplete methods, then calls HoldReference. It stores the reference in
        /// _heldHildirCampSoftReference so FindHildirCampPrefab can reuse the asset. Any reflection
        /// or load exception is logged as a warning and yields null.
        /// </summary>
        private UnityEngine.GameObject LoadAndHoldSoftReference(object softReference)
        {
            if (softReference == null) return null;

            try
            {
                Type type = softReference.GetType();
                PropertyInfo isLoadedProperty = type.GetProperty("IsLoaded", BindingFlags.Instance | BindingFlags.Public);
                // A type without IsLoaded counts as not loaded, so loading is attempted.
                bool isLoaded = isLoadedProperty != null && (bool)isLoadedProperty.GetValue(softReference, null);
                if (!isLoaded)
                {
                    // Only parameterless public methods are looked up, and a missing method is
                    // skipped rather than treated as an error.
                    MethodInfo load = type.GetMethod("Load", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (load != null)
                    {
                        load.Invoke(softReference, null);
                    }

                    MethodInfo waitForLoad = type.GetMethod("WaitForLoadToComplete", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (waitForLoad != null)
                    {
                        waitForLoad.Invoke(softReference, null);
                    }
                }

                UnityEngine.GameObject asset = GetSoftReferenceAsset(softReference);
                // Nothing is held or stored when the asset is still missing or is not a
                // GameObject, so a later search can try again.
                if (asset == null) return null;

                MethodInfo hold = type.GetMethod("HoldReference", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (hold != null)
                {
                    hold.Invoke(softReference, null);
                }

                // The reference is stored only after its asset was obtained and HoldReference was
                // attempted.
                _heldHildirCampSoftReference = softReference;
                return asset;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not load Hildir_camp through ZoneSystem: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the public Asset property by reflection; a reference without that property, or
        /// whose asset is not a GameObject, gives null.
        /// </summary>
        private static UnityEngine.GameObject GetSoftReferenceAsset(object softReference)
        {
            if (softReference == null)
            {
                return null;
            }

            PropertyInfo assetProperty = softReference.GetType().GetProperty("Asset", BindingFlags.Instance | BindingFlags.Public);
            if (assetProperty == null)
            {
                return null;
            }

            object asset = assetProperty.GetValue(softReference, null);
            return asset as UnityEngine.GameObject;
        }

        /// <summary>
        /// Returns the first object in root's hierarchy whose name equals childName ignoring case,
        /// searching root itself and inactive children too. A null root or no match gives null.
        /// With duplicate names, the earliest in GetComponentsInChildren order wins.
        /// </summary>
        private static UnityEngine.GameObject FindChildByName(UnityEngine.GameObject root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            UnityEngine.Transform[] transforms = root.GetComponentsInChildren<UnityEngine.Transform>(true);
            foreach (UnityEngine.Transform transform in transforms)
            {
                if (transform == null) continue;
                if (string.Equals(transform.name, childName, StringComparison.OrdinalIgnoreCase))
                {
                    return transform.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a source model into a placeable piece. It clones an existing loaded piece prefab
        /// for its network and Piece components, hides the template's look, attaches a copy of the
        /// source visuals, optionally adds a seat, sets the Piece data and registers the result. It
        /// returns false with a warning when the source, a template or the copied visuals are
        /// missing.
        /// </summary>
        private bool CreateRuntimeHildirPiece(UnityEngine.GameObject source, string prefabName, string displayName,
            string description, UnityEngine.Sprite icon, bool addChair, bool mirroredChair)
        {
            if (source == null)
            {
                Logger.LogWarning(prefabName + " skipped because its source model was not found in Hildir_camp.");
                return false;
            }

            // Sofas prefer the victorian sofa prefab and the table prefers the wooden table. A
            // template without a ZNetView is replaced by the first loaded prefab that has both
            // Piece and ZNetView.
            UnityEngine.GameObject placeholderTemplate = FindLoadedPrefab(addChair ? "Mivorio_Sofa_Victorian_Left" : "Mivorio_Table_Wooden");
            if (placeholderTemplate == null || placeholderTemplate.GetComponent<ZNetView>() == null)
            {
                placeholderTemplate = null;
                foreach (UnityEngine.GameObject loaded in _loadedPrefabs)
                {
                    if (loaded == null || loaded.GetComponent<Piece>() == null || loaded.GetComponent<ZNetView>() == null) continue;
                    placeholderTemplate = loaded;
                    break;
                }
            }
            if (placeholderTemplate == null)
            {
                Logger.LogWarning(prefabName + " skipped because no safe decorative Piece template was found.");
                return false;
            }

            // EnsureRuntimePrefabContainer provides _runtimePrefabContainer, which the clone is
            // parented to below.
            EnsureRuntimePrefabContainer();

            // Instantiating a vanilla ZNetView/Piece prefab also instantiates its network hierarchies.
            // Temporarily disable the template shell while cloning so none of those components can
            // register until we immediately sanitize and disable the finished runtime piece.
            bool templateWasActive = placeholderTemplate.activeSelf;
            placeholderTemplate.SetActive(false);
            UnityEngine.GameObject clone;
            // The finally block restores the template's own active flag even if Instantiate
            // throws, so the loaded template is never left disabled.
            try
            {
                clone = UnityEngine.Object.Instantiate(placeholderTemplate);
            }
            finally
            {
                placeholderTemplate.SetActive(templateWasActive);
            }
            // The clone stays inactive while it is parented, stripped and refitted, and is
            // activated only after its Piece data and configuration are set.
            clone.name = prefabName;
            clone.SetActive(false);
            // Parenting with worldPositionStays false and resetting position, rotation and scale
            // leave the prefab root neutral relative to the container.
            clone.transform.SetParent(_runtimePrefabContainer.transform, false);
            clone.transform.localPosition = UnityEngine.Vector3.zero;
            clone.transform.localRotation = UnityEngine.Quaternion.identity;
            clone.transform.localScale = UnityEngine.Vector3.one;

            // Hide the template's visuals and drop its colliders.
            UnityEngine.Renderer[] templateRenderers = clone.GetComponentsInChildren<UnityEngine.Renderer>(true);
            for (int i = templateRenderers.Length - 1; i >= 0; i--) templateRenderers[i].enabled = false;
            UnityEngine.Collider[] templateColliders = clone.GetComponentsInChildren<UnityEngine.Collider>(true);
            // DestroyImmediate removes the template colliders at once, so they are already gone
            // before the visual is attached and the clone is registered.
            for (int i = templateColliders.Length - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(templateColliders[i]);

            // The copied visual is the only visible content. When copying fails, the half-built
            // clone is destroyed so nothing partial is left under the container.
            UnityEngine.GameObject visual = CloneHildirVisualGeometry(source, prefabName + "_Visual");
            if (visual == null)
            {
                UnityEngine.Object.DestroyImmediate(clone);
                Logger.LogWarning(prefabName + " skipped because no visible Hildir mesh could be copied.");
                return false;
            }
            // The visual sits at the clone's origin with identity rotation and unit scale, so it
            // keeps the source model's own proportions.
            visual.transform.SetParent(clone.transform, false);
            visual.transform.localPosition = UnityEngine.Vector3.zero;
            visual.transform.localRotation = UnityEngine.Quaternion.identity;
            visual.transform.localScale = UnityEngine.Vector3.one;
            UnityEngine.Renderer[] cloneRenderers = visual.GetComponentsInChildren<UnityEngine.Renderer>(true);
            // Every renderer under the visual is enabled and the visual is activated, whatever
            // state they were copied in.
            for (int i = 0; i < cloneRenderers.Length; i++) cloneRenderers[i].enabled = true;
            visual.SetActive(true);
            // Chair components copied from the source are removed before AddHildirChair runs, so a
            // seated piece has only the chair added here and the table has none.
            Chair[] sourceChairs = visual.GetComponentsInChildren<Chair>(true);
            for (int i = sourceChairs.Length - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(sourceChairs[i]);
            }
            if (addChair)
            {
                AddHildirChair(visual, displayName, mirroredChair);
            }

            // Keep source artwork untouched: do not scale it in the world prefab.
            UnityEngine.Collider[] cloneColliders = visual.GetComponentsInChildren<UnityEngine.Collider>(true);
            // When the copied visual has no collider, one box over its renderer bounds is added so
            // the piece still collides; the bounds center is converted into the visual's local
            // space.
            if (cloneColliders.Length == 0)
            {
                UnityEngine.Bounds bounds = CalculateRendererBounds(visual);
                UnityEngine.BoxCollider fallback = visual.AddComponent<UnityEngine.BoxCollider>();
                fallback.center = visual.transform.InverseTransformPoint(bounds.center);
                fallback.size = bounds.size;
            }

            Piece piece = clone.GetComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = description;
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_icon = icon;
            piece.m_craftingStation = null;
            // The cost is four FineWood, and if ParseRequirements returns null an empty array is
            // used, so m_resources is never null. No crafting station is required.
            piece.m_resources = ParseRequirements("FineWood:4") ?? new Piece.Requirement[0];

            // The clone goes into _loadedPrefabs, which the ContainsPrefab checks in
            // TryCreateVanillaFurniturePieces read, and into _piecePrefabs. EnsurePieceConfig then
            // takes it up, and RegisterLateZNetPrefab runs only after the clone is active.
            _loadedPrefabs.Add(clone);
            _piecePrefabs.Add(clone);
            EnsurePieceConfig(clone);
            clone.SetActive(true);
            RegisterLateZNetPrefab(clone);
            Logger.LogInfo("Loaded " + prefabName + " from Hildir_camp using " + placeholderTemplate.name + " as its gameplay template.");
            return true;
        }
    }
}
