using System.Collections.Generic;
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Third-person view of the monster: each game camera is moved back and up right before it
    /// renders and put back right after, so game logic and OnGUI see the unmoved camera.
    /// </summary>
    internal static class ThirdPersonCamera
    {
        public static bool Active;
        public static float Distance = 3.5f;
        public static float Height = 0.7f;
        public static Vector3 LastOffset { get; private set; }
        public static int AppliedFrame { get; private set; } = -100;
        public static int CamerasMoved { get; private set; }
        public static int GameCameraCount { get; private set; }
        public static string MainCameraName { get; private set; } = "-";

        /// <summary>True when the offset was applied in this or the last frame.</summary>
        public static bool Working => Time.frameCount - AppliedFrame <= 1;

        private static readonly Dictionary<Camera, Vector3> Moved = new Dictionary<Camera, Vector3>();

        public static void Hook()
        {
            // Removing first keeps it to one subscription however often Hook is called.
            Camera.onPreCull -= OnPreCull;
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender -= OnPostRender;
            Camera.onPostRender += OnPostRender;
        }

        private static void OnPreCull(Camera cam)
        {
            var main = GameRefs.MainCamera;
            MainCameraName = main != null ? main.name : "-";
            if (!Active || main == null || cam == null || Moved.ContainsKey(cam)) return;
            // Game cameras are the main camera and the cameras on the same rig.
            var root = main.transform.root;
            if (cam != main && cam.transform.root != root) return;
            if (AppliedFrame != Time.frameCount)
            {
                AppliedFrame = Time.frameCount;
                CamerasMoved = 0;
                GameCameraCount = 0;
                foreach (var c in Camera.allCameras)
                    if (c == main || c.transform.root == root) GameCameraCount++;
            }
            LastOffset = -main.transform.forward * Distance + Vector3.up * Height;
            Moved[cam] = cam.transform.position;
            cam.transform.position += LastOffset;
            CamerasMoved++;
        }

        private static void OnPostRender(Camera cam)
        {
            if (cam == null || !Moved.TryGetValue(cam, out var pos)) return;
            cam.transform.position = pos;
            Moved.Remove(cam);
        }

        /// <summary>Puts back every camera that is still moved.</summary>
        public static void RestoreAll()
        {
            foreach (var kv in Moved)
                if (kv.Key != null) kv.Key.transform.position = kv.Value;
            Moved.Clear();
        }
    }
}
