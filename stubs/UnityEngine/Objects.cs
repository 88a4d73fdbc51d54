/*
 * Stand-in for Unity's engine (UnityEngine): objects, the scene tree, behaviours, coroutines and
 * the player loop. Unity can't run here, so this plain stand-in lets the plug-in's code run. The
 * host calls EngineLoop.RunFrame for each frame and EngineLoop.Clear to empty the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => _id;
        /// <summary>Destroys at once (Unity waits for the end of the frame); OnDestroy runs first.</summary>
        public static void Destroy(Object obj) { if (!(obj is null) && !obj.destroyed) obj.OnDestroyed(); }
        internal virtual void OnDestroyed() => destroyed = true;
        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => a is null || b is null ? (a is null || a.destroyed) && (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public GameObject(string name) { this.name = name; All.Add(this); AddComponent<Transform>(); }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This is only a flag here. Unlike Unity, activating sends no Awake or OnEnable to
        /// components added while inactive, and deactivating sends no OnDisable.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        /// <summary>Awake, then OnEnable, run at once on an active object.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>(); component.gameObject = this; components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) { behaviour.Send("Awake"); behaviour.Send("OnEnable"); }
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.Skip(1).ToArray()) component.OnDestroyed();
            transform.parent = null; All.Remove(this); base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk().Where(x => includeInactive || x.gameObject.activeInHierarchy).SelectMany(x => x.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var found = t.GetComponent<T>(); if (found != null) return found; } return default; }
        /// <summary>
        /// OnDestroy is sent without a preceding OnDisable, unlike Unity, which disables an enabled
        /// behaviour first.
        /// </summary>
        internal override void OnDestroyed() { if (this is MonoBehaviour behaviour) { behaviour.Send("OnDestroy"); behaviour.StopAllCoroutines(); } gameObject.components.Remove(this); base.OnDestroyed(); }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Position is stored as given and does not move with the parent, unlike Unity, where a
        /// child's world position follows its parent.
        /// </summary>
        public Vector3 position { get; set; }
        /// <summary>
        /// Forward is stored as given, unlike Unity, where setting forward rotates the transform
        /// and reading it gives a unit vector. So aiming at the ship reads back (0, 0, 10).
        /// </summary>
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
        public Transform parent { get => _parent; set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); } }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.ToArray().SelectMany(x => x.Walk()));
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Runs the message method of the most derived class that declares one, private ones included.</summary>
        internal void Send(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType) method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), message)] = method;
            }
            // Like Unity, an exception in a message is logged and the loop goes on.
            try { method?.Invoke(this, null); } catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :Unity] " + e.InnerException); }
        }
        public Coroutine StartCoroutine(IEnumerator routine) { var coroutine = new Coroutine(this, routine); EngineLoop.Coroutines.Add(coroutine); coroutine.Step(); return coroutine; }
        public void StopCoroutine(Coroutine routine) => EngineLoop.Coroutines.Remove(routine);
        public void StopAllCoroutines() => EngineLoop.Coroutines.RemoveAll(x => x.Owner == this);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner; private readonly IEnumerator _routine; internal object Wait; internal float ResumeAt; internal int Frame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _routine = routine; }
        internal void Step()
        {
            Frame = EngineLoop.Frame;
            if (!_routine.MoveNext()) { EngineLoop.Coroutines.Remove(this); return; }
            // Any other yielded value, such as WaitForSeconds or another Coroutine, is never
            // resumed by EngineLoop, while Unity waits one frame or for that coroutine to finish.
            Wait = _routine.Current; if (Wait is WaitForSecondsRealtime w) ResumeAt = Time.unscaledTime + w.Seconds;
        }
    }
    public sealed class WaitForEndOfFrame { }
    public sealed class WaitForSecondsRealtime { internal readonly float Seconds; public WaitForSecondsRealtime(float time) { Seconds = time; } }

    public static class Time { public static float unscaledTime { get; internal set; } }

    /// <summary>The player loop, which the host drives.</summary>
    public static class EngineLoop
    {
        /// <summary>Seconds that Time.unscaledTime advances each frame.</summary>
        public const float FrameStep = 0.1f;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static int Frame;
        public static void RunFrame()
        {
            Frame++; Input.BeginFrame(); GUI.BeginFrame();
            Send("Update");
            // Coroutines waiting for a frame or for time resume after Update, not in the frame that
            // started them; those waiting for the end of the frame resume after OnGUI.
            Resume(x => (x.Wait == null || x.Wait is WaitForSecondsRealtime && Time.unscaledTime >= x.ResumeAt) && x.Frame < Frame);
            // OnGUI runs once per frame here, while Unity calls it at least twice, for layout and
            // repaint, plus once per input event.
            Send("LateUpdate"); Send("OnGUI");
            Resume(x => x.Wait is WaitForEndOfFrame);
            GUI.EndFrame(); Time.unscaledTime += FrameStep;
        }
        /// <summary>Destroys every object in the scene.</summary>
        public static void Clear() { foreach (var root in GameObject.All.Where(x => x.transform.parent == null).ToArray()) Object.Destroy(root); Coroutines.Clear(); }
        private static void Send(string message)
        {
            foreach (var behaviour in GameObject.All.Where(x => x.activeInHierarchy).SelectMany(x => x.components).OfType<MonoBehaviour>().ToArray())
                if (behaviour.enabled && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy) behaviour.Send(message);
        }
        private static void Resume(Func<Coroutine, bool> ready) { foreach (var coroutine in Coroutines.Where(ready).ToArray()) if (Coroutines.Contains(coroutine)) coroutine.Step(); }
    }
}
