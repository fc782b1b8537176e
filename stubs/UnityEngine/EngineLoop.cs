// Stand-in for Unity's player loop (EngineLoop is stand-in only) and Time, Screen, Cursor, Debug.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames by hand: Step advances Time, raises BeforeUpdate, then calls Start on behaviours
    /// not yet started, Update, coroutines and LateUpdate. Each camera's pre-cull and post-render
    /// callbacks then run back to back with nothing drawn between, followed by OnGUI and, last, the
    /// destroys whose time has come. Start, Update and LateUpdate share one snapshot taken after
    /// BeforeUpdate, so a behaviour added later in the frame waits for the next Step there but can
    /// still get OnGUI. Reset destroys every object and clears the object lists, pending destroys,
    /// camera callbacks and clocks between tests.
    /// </summary>
    public static class EngineLoop
    {
        // Objects waiting for Object.Destroy, with the time they go.
        internal static readonly List<KeyValuePair<Object, float>> Pending = new List<KeyValuePair<Object, float>>();

        // Runs before Start/Update each frame (the Photon stand-in dispatches network events here).
        public static event Action BeforeUpdate;

        // Runs one frame of dt seconds.
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            try { BeforeUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }

            var snapshot = MonoBehaviour.Live.ToArray();
            foreach (var b in snapshot)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Call(b, "Start"); }
            foreach (var b in snapshot)
                if (b.started && b.isActiveAndEnabled) Messages.Call(b, "Update");

            MonoBehaviour.StepRoutines();

            foreach (var b in snapshot)
                if (b.started && b.isActiveAndEnabled) Messages.Call(b, "LateUpdate");

            foreach (var cam in Camera.allCameras)
            {
                try
                {
                    Camera.onPreCull?.Invoke(cam);
                    Camera.onPostRender?.Invoke(cam);
                }
                catch (Exception e) { Debug.LogException(e); }
            }

            GUI.BeginPass();
            try
            {
                foreach (var b in MonoBehaviour.Live.ToArray())
                    if (b.isActiveAndEnabled) Messages.Call(b, "OnGUI");
            }
            finally { GUI.EndPass(); }

            var due = Pending.Where(p => p.Value <= Time.time).ToList();
            Pending.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) DestroyNow(p.Key);

            UnityEngine.InputSystem.InputState.EndFrame();
        }

        // Destroys every root object not marked DontDestroyOnLoad, like a scene change.
        public static void UnloadScene()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
        }

        // Destroys everything and clears all engine state (used between tests).
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            GameObject.All.Clear();
            MonoBehaviour.Live.Clear();
            MonoBehaviour.Routines.Clear();
            Pending.Clear();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            AudioSource.History.Clear();
            GUI.ResetState();
            UnityEngine.InputSystem.InputState.Reset();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        // Destroys an object now. A GameObject takes its children and components along.
        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is GameObject go) { DestroyObject(go); return; }
            if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
                // Refused while another component of the object still requires it (the last of its type).
                foreach (var other in c.gameObject.comps)
                {
                    if (other == c || other.destroyed) continue;
                    foreach (var req in RequireComponent.Of(other.GetType()))
                        if (req.IsInstanceOfType(c) && c.gameObject.GetComponents(req).Length <= 1)
                        {
                            Debug.LogError("Can't remove " + c.GetType().Name + " because " + other.GetType().Name + " depends on it");
                            return;
                        }
                }
                DestroyComponent(c);
                return;
            }
            obj.destroyed = true;
        }

        private static void DestroyObject(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyObject(child.gameObject);
            // Behaviours go first, so their OnDestroy still finds the object's other components, like in Unity.
            foreach (var c in go.comps.OrderBy(c => c is Behaviour ? 0 : 1).ToArray()) if (!(c is Transform)) DestroyComponent(c);
            go.transform.SetParentRaw(null);
            go.transform.destroyed = true;
            go.destroyed = true;
            GameObject.All.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (b.on) { b.on = false; b.EngineDisable(); }
                b.EngineDestroy();
            }
            c.destroyed = true;
            c.gameObject.comps.Remove(c);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    // Prints to the console with the level in front.
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }
}
