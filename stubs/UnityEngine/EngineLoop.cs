// Stand-in of the Unity engine: the player loop (EngineLoop, stepped by the host), MonoBehaviour messages,
// coroutines and their yield instructions, Time, Debug, UnityException and the scene manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's handle on the engine. Step runs whole frames of 1/60 s: Start for new behaviours, Update,
    /// invokes and coroutines, LateUpdate, end-of-frame coroutines, then the deferred Destroy calls.
    /// Reset destroys every live object and clears the registry and the clock.
    /// </summary>
    public static class EngineLoop
    {
        internal const float FrameTime = 1f / 60f;

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static bool s_inFrame, s_endOfFramePhase;
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) RunFrame();
        }

        public static void Reset()
        {
            FlushDestroys();
            foreach (Object o in new List<Object>(Object.s_live.Values))
                if (o is GameObject go && go.transform.m_parent == null && !go.m_destroyed) go.DestroyNow();
            foreach (Object o in new List<Object>(Object.s_live.Values))
                if (!o.m_destroyed) o.DestroyNow();
            Object.ResetRegistry();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            Shader.s_shaders.Clear();
            RenderTexture.active = null;
            Time.s_time = 0;
            Time.s_frameCount = 0;
            Random.InitState(0);
        }

        static void RunFrame()
        {
            FlushDestroys();
            s_inFrame = true;
            s_endOfFramePhase = false;
            try
            {
                Time.s_frameCount++;
                Time.s_time += FrameTime;
                s_behaviours.RemoveAll(b => b.m_destroyed);
                var snapshot = s_behaviours.ToArray();
                foreach (MonoBehaviour b in snapshot)
                {
                    if (b.m_destroyed || b.m_started || !b.m_awoken || !b.isActiveAndEnabled) continue;
                    b.m_started = true;
                    object r = CallMessage(b, "Start");
                    if (r is IEnumerator e && !b.m_destroyed && b.isActiveAndEnabled) b.StartCoroutine(e);
                }
                foreach (MonoBehaviour b in snapshot)
                    if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) CallMessage(b, "Update");
                RunInvokes(snapshot);
                RunCoroutines();
                foreach (MonoBehaviour b in snapshot)
                    if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) CallMessage(b, "LateUpdate");
                s_endOfFramePhase = true;
                RunCoroutines();
            }
            finally
            {
                s_endOfFramePhase = false;
                s_inFrame = false;
            }
            FlushDestroys();
        }

        static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        static void RunInvokes(MonoBehaviour[] snapshot)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.m_destroyed || b.m_invokes.Count == 0 || !b.m_gameObject.activeInHierarchy) continue;
                foreach (MonoBehaviour.Invocation inv in b.m_invokes.ToArray())
                {
                    if (inv.nextTime > Time.s_time + 1e-6 || !b.m_invokes.Contains(inv)) continue;
                    inv.nextTime += Math.Max(inv.rate, FrameTime);
                    MethodInfo m = FindMessage(b.GetType(), inv.method);
                    if (m == null) { Debug.LogError($"Trying to Invoke method: {b.GetType().Name}.{inv.method} couldn't be called."); continue; }
                    Call(b, m);
                    if (b.m_destroyed) break;
                }
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (co.IsReady()) { Advance(co); ResumeWaiters(co); }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // A coroutine that yielded another one goes on as soon as that one ends.
        static void ResumeWaiters(Coroutine finished)
        {
            if (!finished.m_done) return;
            foreach (Coroutine w in s_coroutines.ToArray())
                if (!w.m_done && w.m_waitKind == Coroutine.Wait.Coroutine && w.m_wait == finished) { Advance(w); ResumeWaiters(w); }
        }

        /// <summary>Runs a coroutine until its next wait.</summary>
        internal static void Advance(Coroutine co)
        {
            co.m_wait = null;
            co.m_waitKind = Coroutine.Wait.None;
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.m_done = true; return; }
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) co.m_done = true;
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.m_done) continue;
                        co.m_waitKind = Coroutine.Wait.Coroutine;
                        co.m_wait = other;
                        return;
                    case WaitForSeconds w:
                        co.m_waitKind = Coroutine.Wait.Time;
                        co.m_resumeTime = Time.s_time + w.m_seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_waitKind = Coroutine.Wait.EndOfFrame;
                        co.m_resumeFrame = s_inFrame && !s_endOfFramePhase ? Time.s_frameCount : Time.s_frameCount + 1;
                        return;
                    default:  // null and anything else: the next frame
                        co.m_waitKind = Coroutine.Wait.NextFrame;
                        co.m_resumeFrame = Time.s_frameCount + 1;
                        return;
                }
            }
        }

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            s_messages[(type, name)] = m;
            return m;
        }

        /// <summary>Calls a message (Awake, Start, ...) if the object's class has it; exceptions are logged.</summary>
        internal static object CallMessage(Object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            return m == null ? null : Call(target, m);
        }

        static object Call(Object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
            return null;
        }

        /// <summary>Brings the behaviours under a GameObject up to date with its active state: Awake, OnEnable, OnDisable.</summary>
        internal static void RefreshHierarchy(GameObject root)
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in root.Walk(true))
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb) list.Add(mb);
            foreach (MonoBehaviour mb in list)
            {
                if (mb.m_destroyed || mb.m_gameObject == null) continue;
                bool active = mb.m_gameObject.activeInHierarchy;
                if (active && !mb.m_awoken)
                {
                    mb.m_awoken = true;
                    CallMessage(mb, "Awake");
                    if (mb.m_destroyed) continue;
                }
                bool on = mb.m_awoken && mb.isActiveAndEnabled;
                if (on && !mb.m_onEnableCalled) { mb.m_onEnableCalled = true; CallMessage(mb, "OnEnable"); }
                else if (!on && mb.m_onEnableCalled) { mb.m_onEnableCalled = false; CallMessage(mb, "OnDisable"); }
            }
        }

        internal static void ActivateHierarchy(GameObject root) => RefreshHierarchy(root);

        /// <summary>OnDisable and OnDestroy for a behaviour being destroyed; its coroutines and invokes stop.</summary>
        internal static void TearDown(MonoBehaviour mb)
        {
            if (mb.m_destroyed) return;
            if (mb.m_onEnableCalled) { mb.m_onEnableCalled = false; CallMessage(mb, "OnDisable"); }
            if (mb.m_awoken) CallMessage(mb, "OnDestroy");
            mb.StopAllCoroutines();
            mb.m_invokes.Clear();
        }
    }

    /// <summary>
    /// Only deltaTime is public here, and it is always 1/60 s because every frame adds the same
    /// fixed step. Unity's Time also exposes time, frameCount and more, and its deltaTime follows
    /// the real time between frames.
    /// </summary>
    public static class Time
    {
        internal static double s_time;
        internal static int s_frameCount;

        public static float deltaTime => EngineLoop.FrameTime;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Time, EndOfFrame, Coroutine }

        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal Wait m_waitKind;
        internal object m_wait;
        internal int m_resumeFrame;
        internal double m_resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool IsReady()
        {
            switch (m_waitKind)
            {
                case Wait.NextFrame: return !EngineLoop.s_endOfFramePhase && Time.s_frameCount >= m_resumeFrame;
                case Wait.Time: return !EngineLoop.s_endOfFramePhase && Time.s_time + 1e-6 >= m_resumeTime;
                case Wait.EndOfFrame: return EngineLoop.s_endOfFramePhase && Time.s_frameCount >= m_resumeFrame;
                case Wait.Coroutine: return ((Coroutine)m_wait).m_done;
                default: return true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>
    /// Messages go straight to standard output with a plain text prefix. Unity's Debug writes to
    /// its own log and console instead.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This Scene holds only a name and offers only IsValid, which is false for assets. Unity's
    /// Scene also exposes name, isLoaded and other members.
    /// </summary>
    public struct Scene
    {
        readonly string m_name;
        internal Scene(string name) { m_name = name; }
        public bool IsValid() => m_name != null;
    }

    /// <summary>
    /// This SceneManager has no public members, so there is no GetActiveScene or LoadScene as in
    /// Unity; it only holds the scene names used for root objects.
    /// </summary>
    public static class SceneManager
    {
        internal const string ActiveSceneName = "main";
        internal const string DontDestroyOnLoadSceneName = "DontDestroyOnLoad";
    }
}
