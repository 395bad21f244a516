// Stand-in of the Unity engine: UnityEngine.Object (names, instance ids, the registry of live objects,
// Destroy, DontDestroyOnLoad, Find*), Instantiate as a deep copy, Resources, ScriptableObject, HideFlags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_nextId;
        // Every live object, in creation order (ids rise with it).
        internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

        [NonSerialized] readonly int m_id;
        [NonSerialized] string m_name = "";
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_destroyQueued;

        public Object()
        {
            m_id = ++s_nextId;
            s_live[m_id] = this;
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        public override string ToString() => m_destroyed ? "null" : $"{m_name} ({GetType().FullName})";

        // A destroyed object compares equal to null, as in the engine.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;

        // ---- destroy ----

        /// <summary>Destroys the object at the end of the current frame (at the next frame when called outside one).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_destroyQueued || RefuseTransform(obj)) return;
            obj.m_destroyQueued = true;
            EngineLoop.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj) || RefuseTransform(obj)) return;
            obj.DestroyNow();
        }

        static bool RefuseTransform(Object obj)
        {
            if (!(obj is Transform)) return false;
            Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
            return true;
        }

        internal void DestroyNow()
        {
            if (m_destroyed) return;
            OnDestroyNow();
            m_destroyed = true;
            s_live.Remove(m_id);
        }

        // Overridden by GameObject and Component to take down hierarchies and call OnDestroy.
        internal virtual void OnDestroyNow() { }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_sceneName = SceneManagement.SceneManager.DontDestroyOnLoadSceneName;
        }

        // ---- find ----

        static IEnumerable<Object> LiveSnapshot()
        {
            var list = new List<Object>(s_live.Values);
            list.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return list;
        }

        /// <summary>Every live object of type T, assets and inactive objects included.</summary>
        internal static T[] FindAll<T>(bool sceneActiveOnly) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in LiveSnapshot())
            {
                if (!(o is T t) || o.m_destroyed) continue;
                if (sceneActiveOnly && !IsActiveSceneObject(o)) continue;
                result.Add(t);
            }
            return result.ToArray();
        }

        static bool IsActiveSceneObject(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return false;  // assets are not scene objects
            if (!go.scene.IsValid() || !go.activeInHierarchy) return false;
            return !(o is Behaviour b) || b.enabled;
        }

        /// <summary>
        /// The sortMode argument is ignored in this stub, so results always come in ascending
        /// instance-id order, whereas Unity leaves the order unspecified for None and sorts only
        /// for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(true);

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, true, (position, rotation));


        static Object CloneObject(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneHierarchy(go, parent, worldPositionStays, pose, out _);
            if (original is Component c)
            {
                Cloner.CloneHierarchy(c.gameObject, parent, worldPositionStays, pose, out var map);
                return map[c];
            }
            Object copy = original.CloneAsset();
            copy.m_name = original.m_name + "(Clone)";
            return copy;
        }

        /// <summary>Copy of an asset (not a GameObject nor a Component): its fields copied, arrays and tables duplicated.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy;
            try { copy = (Object)Activator.CreateInstance(GetType(), true); }
            catch (MissingMethodException)
            {
                copy = (Object)FormatterServices.GetUninitializedObject(GetType());
                copy.InitAsNew();
            }
            Cloner.CopyFields(this, copy, typeof(Object), new Dictionary<Object, Object>());
            return copy;
        }

        // Gives an uninitialised copy its own id and registry entry.
        internal void InitAsNew()
        {
            typeof(Object).GetField(nameof(m_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++s_nextId);
            m_name = "";
            s_live[m_id] = this;
        }

        internal static void ResetRegistry()
        {
            foreach (Object o in LiveSnapshot()) { o.m_destroyed = true; }
            s_live.Clear();
        }
    }

    /// <summary>The deep copy that Instantiate makes.</summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component oc && !(oc is Transform))
                    CopyFields(oc, pair.Value, typeof(Component), map);
            }
            copy.name = original.name + "(Clone)";
            Transform t = copy.transform, ot = original.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false);
                t.position = pose.Value.Item1;
                t.rotation = pose.Value.Item2;
            }
            else if (parent != null && worldPositionStays)
            {
                t.SetParent(parent, false);
                t.position = ot.position;
                t.rotation = ot.rotation;
            }
            else if (parent != null)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.localPosition = ot.position;
                t.localRotation = ot.rotation;
            }
            EngineLoop.ActivateHierarchy(copy);
            return copy;
        }

        // Creates the GameObjects, Transforms and components, mapping each original to its copy.
        static GameObject CopyObjects(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, silent: true);
            copy.m_activeSelf = original.m_activeSelf;
            copy.m_layer = original.m_layer;
            copy.m_tag = original.m_tag;
            map[original] = copy;
            Transform ot = original.transform, t = copy.transform;
            map[ot] = t;
            t.m_localPosition = ot.m_localPosition;
            t.m_localRotation = ot.m_localRotation;
            t.m_localScale = ot.m_localScale;
            foreach (Component oc in original.m_components)
            {
                if (oc is Transform || oc.m_destroyed) continue;
                map[oc] = copy.AddComponentSilently(oc.GetType());
            }
            foreach (Transform child in ot.m_children.ToArray())
            {
                GameObject cc = CopyObjects(child.gameObject, map);
                cc.transform.SetParentRaw(t);
            }
            return copy;
        }

        /// <summary>
        /// This stub copies every field not marked NonSerialized, including private fields without
        /// SerializeField. Unity's Instantiate copies only serialized fields, which are public ones
        /// or ones marked SerializeField, and leaves the rest at the values the new object's
        /// construction gives.
        /// </summary>
        public static void CopyFields(object from, object to, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != stopAt && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (type.GetEvent(f.Name, Fields) != null) continue;
                    if (!TryCopyValue(f.GetValue(from), map, 0, out object value)) continue;
                    f.SetValue(to, value);
                }
            }
        }

        // Copies a field value: engine objects remapped or shared, plain serialisable data duplicated.
        // False for values that are not copied (delegates, unserialisable classes), leaving the copy's own.
        static bool TryCopyValue(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (value == null || value is string) return true;
            if (value is Object uo)
            {
                result = map.TryGetValue(uo, out Object mapped) ? mapped : uo;
                return true;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is decimal) return true;
            if (value is Delegate || depth > 16) return false;
            if (value is Array arr)
            {
                Type et = t.GetElementType();
                if (et.IsPrimitive || et.IsEnum || (et.IsValueType && et.Namespace == typeof(Object).Namespace))
                {
                    result = arr.Clone();
                    return true;
                }
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopyValue(arr.GetValue(i), map, depth + 1, out object e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                    list.Add(TryCopyValue(item, map, depth + 1, out object e) ? e : null);
                result = list;
                return true;
            }
            if (t.IsValueType || t.IsSerializable)
            {
                if (typeof(IEnumerable).IsAssignableFrom(t) && !t.IsValueType) return false;
                object copy = t.IsValueType ? value : CreatePlain(t);
                if (copy == null) return false;
                if (t.IsValueType) copy = RuntimeCopyStruct(value);
                foreach (Type bt in Chain(t))
                    foreach (FieldInfo f in bt.GetFields(Fields))
                    {
                        if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (TryCopyValue(f.GetValue(value), map, depth + 1, out object e)) f.SetValue(copy, e);
                    }
                result = copy;
                return true;
            }
            return false;
        }

        static IEnumerable<Type> Chain(Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) yield return t;
        }

        static object RuntimeCopyStruct(object boxed) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxed, null);

        static object CreatePlain(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch { return FormatterServices.GetUninitializedObject(t); }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            // This stub sends only Awake, while Unity's CreateInstance also calls OnEnable on the
            // new object.
            EngineLoop.CallMessage(so, "Awake");
            return so;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of type T: scene objects (active or not), prefabs and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(false);
    }
}
