// Stand-in of the Unity engine: materials (property tables), shaders, meshes, mesh filters and renderers
// (world bounds), lights, particle systems and audio sources as plain components.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { BlendProbes = 1 }
    public enum ReflectionProbeUsage { BlendProbes = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // The properties that a new material of this shader starts with.
        internal readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>();

        /// <summary>The shared shader of that name, made on first request.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out Shader s) && s != null) return s;
            // Any name gives a new shader here, stored for later calls, unlike Unity, where
            // Shader.Find returns null for a shader that does not exist. Only "Standard" and
            // "Custom/Vegetation" get default properties, so a material of any other shader starts
            // with none and HasProperty is false until a value is set.
            s = new Shader { name = name };
            if (name == "Standard")
            {
                s.m_defaults["_Color"] = Color.white;
                s.m_defaults["_MainTex"] = null;
                s.m_defaults["_Glossiness"] = 0.5f;
                s.m_defaults["_Metallic"] = 0f;
                s.m_defaults["_BumpMap"] = null;
                s.m_defaults["_EmissionColor"] = Color.black;
                s.m_defaults["_Mode"] = 0f;
                s.m_defaults["_Cutoff"] = 0.5f;
            }
            else if (name == "Custom/Vegetation")
            {
                // The game's vegetation shader: wind sway and player push.
                s.m_defaults["_SwayDistance"] = 0f;
                s.m_defaults["_SwaySpeed"] = 0f;
                s.m_defaults["_PushDistance"] = 0f;
                s.m_defaults["_PushClothMode"] = 0f;
            }
            s_shaders[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        Shader m_shader;
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();
        Dictionary<string, string> m_tags = new Dictionary<string, string>();
        int m_renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            m_shader = source.m_shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                if (value != null)
                    foreach (var kv in value.m_defaults)
                        if (!m_props.ContainsKey(kv.Key)) m_props[kv.Key] = kv.Value;
            }
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// A queue left at -1 always reads as 2000 in this stub, whatever the shader, while Unity
        /// reports the queue that the shader itself sets.
        /// </summary>
        public int renderQueue { get => m_renderQueue < 0 ? 2000 : m_renderQueue; set => m_renderQueue = value; }
        public bool doubleSidedGI { get; set; }

        public string[] shaderKeywords
        {
            get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; }
            set { m_keywords = new HashSet<string>(value ?? new string[0]); }
        }

        /// <summary>True for a property that the material holds (set on it, or given by its shader).</summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);

        T Get<T>(string name, T fallback) => m_props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => Get(name, new Color(0f, 0f, 0f, 0f));
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => m_props[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_props[name + "_ST.offset"] = value;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) m_tags.Remove(tag); else m_tags[tag] = value;
        }

        /// <summary>
        /// searchFallbacks is ignored and only tags set by SetOverrideTag are found; Unity also
        /// finds tags declared in the material's shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) =>
            m_tags.TryGetValue(tag, out string v) ? v : defaultValue;

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
            m_renderQueue = source.m_renderQueue;
            doubleSidedGI = source.doubleSidedGI;
        }

        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        int[][] m_triangles = { new int[0] };
        Bounds m_bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); }
        }

        public int vertexCount => m_vertices.Length;
        /// <summary>
        /// Always true here, unlike Unity, where a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int subMeshCount => m_triangles.Length;

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] t in m_triangles) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                int[] t = (int[])(value ?? new int[0]).Clone();
                foreach (int i in t)
                    if (i < 0 || i >= m_vertices.Length) { Debug.LogError("Mesh.triangles: some indices are referencing out of bounds vertices."); return; }
                m_triangles = new[] { t };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_triangles[submesh].Clone();

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        internal override Object CloneAsset()
        {
            var m = new Mesh { m_vertices = (Vector3[])m_vertices.Clone(), m_bounds = m_bounds };
            m.m_triangles = Array.ConvertAll(m_triangles, t => (int[])t.Clone());
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_enabled = true;
        [SerializeField] Material[] m_materials = new Material[0];
        [NonSerialized] bool m_ownMaterials;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = (Material[])(value ?? new Material[0]).Clone(); m_ownMaterials = false; }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_ownMaterials)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                        if (m_materials[i] != null)
                            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                    m_ownMaterials = true;
                }
                return (Material[])m_materials.Clone();
            }
            set { m_materials = (Material[])(value ?? new Material[0]).Clone(); m_ownMaterials = true; }
        }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>World-space box around the mesh (a point at the position when there is none); as in the
        /// engine, an empty box at the origin while the object is inactive in the hierarchy.</summary>
        public Bounds bounds => !gameObject.activeInHierarchy ? new Bounds(Vector3.zero, Vector3.zero)
            : Geometry.WorldBounds(transform, BoundsMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero));
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        internal override Mesh BoundsMesh => m_mesh;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// With no mesh, bounds here shrink to a point at the renderer's position, unlike Unity,
        /// where a particle system renderer's bounds enclose its particles.
        /// </summary>
        internal override Mesh BoundsMesh => null;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] float m_startSize = 1f, m_startSpeed = 5f, m_rateOverTime = 10f;
        [SerializeField] internal bool m_playing = true;

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float startSizeMultiplier { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public float startSpeedMultiplier { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (withChildren)
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.m_playing = false;
        }
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] float m_intensity = 1f, m_range = 10f;
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] internal bool m_playing;
        public void Stop() => m_playing = false;
    }

    internal static class Geometry
    {
        /// <summary>The world-space box around a local box carried by a transform.</summary>
        public static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}
