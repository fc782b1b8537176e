// Stand-in for Unity's Behaviour and MonoBehaviour: enable state, script messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool _enabled = true;
        [NonSerialized] internal bool awoken, on;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; Sync(); }
        }

        public bool isActiveAndEnabled => on && !destroyed;

        // Brings Awake/OnEnable/OnDisable in line with "object active in hierarchy and enabled".
        internal void Sync()
        {
            if (destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                EngineAwake();
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            bool want = active && _enabled;
            if (want && !on) { on = true; EngineEnable(); }
            else if (!want && on) { on = false; EngineDisable(); }
        }

        // Syncs every behaviour of an object and its children (after SetActive or reparenting).
        internal static void SyncTree(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var c in go.comps.ToArray()) if (c is Behaviour b) b.Sync();
            foreach (var child in go.transform.children.ToArray()) SyncTree(child.gameObject);
        }

        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal int resumeFrame;
        internal Coroutine waitFor;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every awakened, not destroyed MonoBehaviour (the update list).
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        [NonSerialized] internal bool started;

        internal override void EngineAwake() { Live.Add(this); Messages.Call(this, "Awake"); }
        internal override void EngineEnable() => Messages.Call(this, "OnEnable");

        internal override void EngineDisable()
        {
            if (!gameObject.activeInHierarchy) StopAllCoroutines();
            Messages.Call(this, "OnDisable");
        }

        internal override void EngineDestroy()
        {
            StopAllCoroutines();
            Live.Remove(this);
            if (awoken) Messages.Call(this, "OnDestroy");
        }

        // Runs the routine to its first yield now; the rest advances once a frame in EngineLoop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive, unlike Unity, which logs an
            // error and does not start a coroutine on an inactive object.
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Routines.Add(co);
            Advance(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            for (int i = Routines.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Routines[i].owner, this)) { Routines[i].done = true; Routines.RemoveAt(i); }
        }

        // Steps a coroutine until it yields something to wait on, or ends.
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0 || co.owner.destroyed) { co.done = true; Routines.Remove(co); return; }
                var it = co.stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; Routines.Remove(co); return; }
                if (!more) { co.stack.Pop(); continue; }
                var y = it.Current;
                co.resumeFrame = Time.frameCount + 1;
                co.waitUntil = 0f;
                co.waitFor = null;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                // Any other yielded value, such as WaitForEndOfFrame or WaitForFixedUpdate, only
                // waits for the next frame here, whereas Unity resumes at that point of the frame.
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                else if (y is Coroutine other) co.waitFor = other;
                return;
            }
        }

        // Resumes the coroutines whose wait is over (EngineLoop step 4).
        internal static void StepRoutines()
        {
            foreach (var co in Routines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; Routines.Remove(co); continue; }
                if (Time.frameCount < co.resumeFrame || Time.time < co.waitUntil || (co.waitFor != null && !co.waitFor.done)) continue;
                Advance(co);
            }
        }
    }

    // Finds and calls script messages (Awake, Update, ...) by name, any visibility, base classes too.
    internal static class Messages
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (!Cache.TryGetValue(type, out var byName)) Cache[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out var m)) return m;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, f, null, Type.EmptyTypes, null);
            return byName[name] = m;
        }

        // Calls the message if the type has it; exceptions are printed, not thrown.
        internal static void Call(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                // Any message that returns an IEnumerator runs as a coroutine here, while Unity
                // allows this for Start but not for Awake or Update.
                if (r is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
