// Stand-in of the Unity engine: colliders, layers (LayerMask) and the physics queries (raycasts, sphere
// overlap) tested against the enabled colliders of active scene objects. Boxes are oriented boxes, spheres
// and capsules are exact, a mesh collider counts as the box of its mesh's bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        // The game's layers, by number.
        static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            // The layer names are fixed in this table, whereas Unity reads them from the project's
            // Tags and Layers settings.
            string[] named =
            {
                "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
                "character_net", "character_noenv", "vehicle", "", "", "smoke",
            };
            for (int i = 0; i < 32; i++) s_names[i] = named[i];
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_point, m_normal;
        internal float m_distance;
        internal Collider m_collider;

        public Vector3 point { get => m_point; set => m_point = value; }
        public Vector3 normal { get => m_normal; set => m_normal = value; }
        public float distance { get => m_distance; set => m_distance = value; }
        public Collider collider => m_collider;
    }

    public class Collider : Component
    {
        [SerializeField] bool m_enabled = true;
        [SerializeField] bool m_isTrigger;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get => m_isTrigger; set => m_isTrigger = value; }

        /// <summary>The point of the collider nearest to the given one (the point itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        // Distance along a unit direction to where the ray enters the collider; false when it misses or starts inside.
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        // ---- shared geometry ----

        internal bool BoxClosestPoint(Bounds local, Vector3 p, out Vector3 result)
        {
            Vector3 lp = transform.InverseTransformPoint(p), lo = local.min, hi = local.max;
            var c = new Vector3(Mathf.Clamp(lp.x, lo.x, hi.x), Mathf.Clamp(lp.y, lo.y, hi.y), Mathf.Clamp(lp.z, lo.z, hi.z));
            result = (c - lp).sqrMagnitude < 1e-12f ? p : transform.TransformPoint(c);
            return true;
        }

        internal bool BoxIntersect(Bounds local, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(dir), lo = local.min, hi = local.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            distance = tmin;
            var n = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            n[axis] = (d[axis] > 0f ? -1f : 1f) / (scale[axis] == 0f ? 1f : scale[axis]);
            normal = (transform.rotation * n).normalized;
            return true;
        }

        internal static bool SphereIntersect(Vector3 center, float radius, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 m = origin - center;
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return false;  // starts inside
            float b = Vector3.Dot(m, dir), disc = b * b - c;
            if (b > 0f || disc < 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + dir * distance - center).normalized;
            return true;
        }

        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_center = Vector3.zero, m_size = Vector3.one;
        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_size; set => m_size = value; }

        Bounds Local => new Bounds(m_center, m_size);
        public override Vector3 ClosestPoint(Vector3 position) { BoxClosestPoint(Local, position, out Vector3 r); return r; }
        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) =>
            BoxIntersect(Local, origin, dir, out distance, out normal);
    }

    public sealed class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_center = Vector3.zero;
        [SerializeField] float m_radius = 0.5f;
        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }

        Vector3 WorldCenter => transform.TransformPoint(m_center);
        float WorldRadius => m_radius * MaxScale();

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 d = position - WorldCenter;
            return d.magnitude <= WorldRadius ? position : WorldCenter + d.normalized * WorldRadius;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) =>
            SphereIntersect(WorldCenter, WorldRadius, origin, dir, out distance, out normal);
    }

    public sealed class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_center = Vector3.zero;
        [SerializeField] float m_radius = 0.5f, m_height = 2f;
        [SerializeField] int m_direction = 1;
        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }
        public float height { get => m_height; set => m_height = value; }
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get => m_direction; set => m_direction = value; }

        // The world segment between the centres of the end caps, and the world radius.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int ax = Mathf.Clamp(m_direction, 0, 2);
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != ax) other = Math.Max(other, Math.Abs(s[i]));
            r = m_radius * other;
            float half = Math.Max(0f, m_height * Math.Abs(s[ax]) * 0.5f - r);
            var axis = Vector3.zero;
            axis[ax] = 1f;
            Vector3 c = transform.TransformPoint(m_center), d = (transform.rotation * axis).normalized;
            a = c - d * half;
            b = c + d * half;
        }

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = ClosestOnSegment(a, b, position), d = position - q;
            return d.magnitude <= r ? position : q + d.normalized * r;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            distance = 0f;
            normal = Vector3.zero;
            if ((origin - ClosestOnSegment(a, b, origin)).magnitude <= r) return false;  // starts inside
            float best = float.PositiveInfinity;
            // The side: the ray against the infinite cylinder, kept between the caps.
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len, m = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + dir * t, u);
                    if (t >= 0f && along >= 0f && along <= len) best = t;
                }
            }
            foreach (Vector3 cap in new[] { a, b })
                if (SphereIntersect(cap, r, origin, dir, out float t, out _) && t < best) best = t;
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        [SerializeField] Mesh m_mesh;
        [SerializeField] bool m_convex;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public bool convex { get => m_convex; set => m_convex = value; }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (m_mesh == null) return position;
            BoxClosestPoint(m_mesh.bounds, position, out Vector3 r);
            return r;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return m_mesh != null && BoxIntersect(m_mesh.bounds, origin, dir, out distance, out normal);
        }
    }

    public static class Physics
    {
        // The colliders that queries see: enabled, on active scene objects, in the mask, triggers as asked.
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Object o in new List<Object>(Object.s_live.Values))
            {
                if (!(o is Collider c) || c.m_destroyed) continue;
                GameObject go = c.gameObject;
                // Transforms, flags and components are read as they stand at each call, so a
                // change is seen by the very next query. In Unity, queries run against the physics
                // world, which picks up transform changes only when transforms are synced.
                if (!c.enabled || go == null || !go.activeInHierarchy || !go.scene.IsValid()) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                // Any value but Ignore keeps trigger colliders. This stub has no global
                // queriesHitTriggers setting, which Unity's UseGlobal mode follows.
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.Intersect(origin, dir, out float d, out Vector3 n) || d > maxDistance) continue;
                hits.Add(new RaycastHit { m_point = origin + dir * d, m_normal = n, m_distance = d, m_collider = c });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) result.Add(c);
            return result.ToArray();
        }
    }
}
