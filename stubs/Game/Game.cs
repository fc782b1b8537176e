// Stand-in for the game's helpers: SemiFunc, the camera, chat and cursor managers.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool RunIsLevel() => LevelLoader.IsLoaded;

    public static List<PlayerAvatar> PlayerGetAll() => LevelLoader.Players.Where(p => p != null).ToList();

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;

    private void Awake() { Instance = this; }
}

public class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active }

    public static ChatManager instance;
    public ChatState chatState = ChatState.Inactive;

    private void Awake() { instance = this; }
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    private float _unlockTimer;

    private void Awake() { instance = this; }

    // Frees the cursor for a while; the game locks it again afterwards.
    public void Unlock(float time)
    {
        _unlockTimer = Mathf.Max(_unlockTimer, time);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private void Update()
    {
        if (_unlockTimer <= 0f || (_unlockTimer -= Time.deltaTime) > 0f) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
