/*
 * Resolves the game's camera, local player and chat state. Each one tries game singletons through
 * Compat first, then falls back to Unity or direct references. When nothing is found the result is
 * null or false, never an exception.
 */
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>Resolves game references robustly (instance code varies across versions).</summary>
    internal static class GameRefs
    {
        public static Camera MainCamera
        {
            get
            {
                // Compat.Static returns null for a missing type or member, and Get on a null
                // target returns null. The chain therefore simply moves on to the next source.
                var cam = Compat.Get<Camera>(Compat.Static("CameraUtils", "Instance"), "MainCamera");
                if (cam != null) return cam;
                cam = Compat.Get<Camera>(Compat.Static("GameDirector", "instance"), "MainCamera");
                if (cam != null) return cam;
                return Camera.main;
            }
        }

        public static Transform ViewTransform(PlayerAvatar fallback)
        {
            var cam = MainCamera;
            if (cam != null) return cam.transform;
            var go = Compat.Get<GameObject>(PlayerController.instance, "cameraGameObject");
            if (go != null) return go.transform;
            // Sources are tried in order: the main camera, then the player controller's camera
            // object, then the given avatar.
            return fallback != null ? fallback.transform : null;
        }

        public static PlayerAvatar LocalAvatar
        {
            get
            {
                if (PlayerAvatar.instance != null) return PlayerAvatar.instance;
                // SemiFunc.PlayerAvatarLocal is used only when the singleton is null. A result
                // that is not a PlayerAvatar gives null.
                return Compat.Call(typeof(SemiFunc), "PlayerAvatarLocal", out var r) ? r as PlayerAvatar : null;
            }
        }

        public static bool IsLocal(PlayerAvatar p) =>
            p != null && (p.isLocal || (LocalAvatar != null && LocalAvatar == p));

        public static bool IsTyping
        {
            get
            {
                var cm = Compat.Static("ChatManager", "instance");
                if (cm == null) return false;
                var state = Compat.Get<object>(cm, "chatState");
                // The state is compared by its name, so the chat enum type is never referenced
                // directly.
                return state != null && state.ToString() == "Active";
            }
        }
    }
}
