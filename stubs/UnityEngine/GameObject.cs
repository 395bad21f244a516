// Stand-in of the Unity engine: GameObject (active state, tag, layer, scene, components), Component,
// Behaviour and MonoBehaviour (coroutines and invokes, run by EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only the name constructor is public here. Unity also has a parameterless constructor and one
    /// that takes component types to add.
    /// </summary>
    public sealed class GameObject : Object
    {
        // The tags that the game's project defines; setting any other throws, as the engine does.
        static readonly HashSet<string> s_tags = new HashSet<string>
        {
            "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController",
            "snappoint", "leaky", "roof", "vegetation", "spawned",
        };

        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";
        // Scene of a root object; null for assets (prefabs loaded from bundles), which are in no scene.
        internal string m_sceneName = SceneManagement.SceneManager.ActiveSceneName;
        readonly Transform m_transform;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool silent)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }

        public string tag
        {
            get => m_tag;
            set
            {
                if (!s_tags.Contains(value ?? "")) throw new UnityException($"Tag: {value} is not defined.");
                m_tag = value;
            }
        }

        public bool CompareTag(string tag) => m_tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            EngineLoop.RefreshHierarchy(this);
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene(m_transform.root.gameObject.m_sceneName);

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = AddComponentSilently(type);
            EngineLoop.RefreshHierarchy(this);
            return c;
        }

        internal Component AddComponentSilently(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"Cannot add component of type {type}.");
            if (type == typeof(Transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in Walk(includeInactive))
                foreach (Component c in go.m_components)
                    if (c is T t) list.Add(t);
            return list.ToArray();
        }

        internal T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform p = m_transform; p != null; p = p.m_parent)
            {
                if (!includeInactive && !p.m_gameObject.activeInHierarchy) continue;
                T t = p.m_gameObject.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        // This object and its descendants, depth first; inactive ones (and what is under them) left out unless asked.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t.m_gameObject;
                for (int i = t.m_children.Count - 1; i >= 0; i--)
                {
                    Transform child = t.m_children[i];
                    if (includeInactive || child.m_gameObject.m_activeSelf) stack.Push(child);
                }
            }
        }

        internal override void OnDestroyNow()
        {
            foreach (Transform child in m_transform.m_children.ToArray())
                child.m_gameObject.DestroyNow();
            for (int i = m_components.Count - 1; i >= 0; i--)
                m_components[i].DestroyAsPartOfObject();
            m_transform.SetParentRaw(null);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);

        internal override void OnDestroyNow() => DestroyAsPartOfObject();

        internal void DestroyAsPartOfObject()
        {
            if (this is MonoBehaviour mb) EngineLoop.TearDown(mb);
            m_gameObject?.m_components.Remove(this);
            if (!m_destroyed) { m_destroyed = true; s_live.Remove(GetInstanceID()); }
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null) EngineLoop.RefreshHierarchy(m_gameObject);
            }
        }

        /// <summary>
        /// This is internal here, so plug-in code cannot read it; in Unity isActiveAndEnabled is
        /// public.
        /// </summary>
        internal bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_onEnableCalled;
        [NonSerialized] internal readonly List<Invocation> m_invokes = new List<Invocation>();

        internal sealed class Invocation
        {
            public string method;
            public double nextTime;
            public float rate;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }

        /// <summary>
        /// This is internal here, so plug-in code cannot call it, while Unity's StopAllCoroutines
        /// is public. There is also no StopCoroutine.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.s_coroutines)
                if (co.m_owner == this) co.m_done = true;
        }

        /// <summary>
        /// InvokeRepeating is the only invoke call in this stub. Unity's Invoke, CancelInvoke and
        /// IsInvoking are absent.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            m_invokes.Add(new Invocation { method = methodName, nextTime = Time.s_time + Math.Max(0f, time), rate = repeatRate });
    }
}
