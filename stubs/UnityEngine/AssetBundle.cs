// Stand-in of the Unity engine: AssetBundle over the placeholder format. A placeholder bundle is UTF-8 text,
// one asset name a line; each listed name loads as a blank model (a child with a unit cube mesh and a
// plain "Standard" material). Loaded models are assets: they belong to no scene.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<string> m_names = new List<string>();
        readonly Dictionary<string, GameObject> m_loaded = new Dictionary<string, GameObject>();

        AssetBundle() { }

        /// <summary>Reads a placeholder bundle; null when the bytes are not UTF-8 text.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary); }
            catch (ArgumentException) { Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'."); return null; }
            var bundle = new AssetBundle { name = "" };
            foreach (string line in text.Split('\n'))
            {
                string n = line.Trim().TrimStart('\uFEFF');
                if (n.Length > 0 && !bundle.m_names.Contains(n)) bundle.m_names.Add(n);
            }
            return bundle;
        }

        /// <summary>The model for a listed name (the same one on each call), null for any other.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !m_names.Contains(name) || !typeof(T).IsAssignableFrom(typeof(GameObject))) return null;
            if (!m_loaded.TryGetValue(name, out GameObject model) || model == null)
                m_loaded[name] = model = MakeModel(name);
            return model as T;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var result = new List<T>();
            foreach (string n in m_names)
            {
                T asset = LoadAsset<T>(n);
                if (asset != null) result.Add(asset);
            }
            return result.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (GameObject model in m_loaded.Values)
                    if (model != null) DestroyImmediate(model);
            m_loaded.Clear();
            DestroyImmediate(this);
        }

        static GameObject MakeModel(string name)
        {
            var root = new GameObject(name) { m_sceneName = null };
            var child = new GameObject(name + "_mesh");
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = UnitCube(name);
            child.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat" };
            return root;
        }

        static Mesh UnitCube(string name)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
            int[] tris =
            {
                0, 2, 1, 1, 2, 3,  // -z
                4, 5, 6, 5, 7, 6,  // +z
                0, 1, 4, 1, 5, 4,  // -y
                2, 6, 3, 3, 6, 7,  // +y
                0, 4, 2, 2, 4, 6,  // -x
                1, 3, 5, 3, 7, 5,  // +x
            };
            var mesh = new Mesh { name = name + "_cube", vertices = v };
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
