// Stand-in for the game's player classes: avatar, body, health, controller and grabber.
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour, IOnEventCallback
{
    // Event code of the avatar sync; each game sends its own avatar to the others.
    public const byte SyncEventCode = 151;

    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerHealth playerHealth;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public Vector3 clientPosition;
    public Vector3 clientPositionCurrent;
    private float _syncTimer;

    private void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
    private void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        playerAvatarVisuals.gameObject.SetActive(false);
        Debug.Log(playerName + " died" + (enemyIndex >= 0 ? " (enemy " + enemyIndex + ")" : ""));
    }

    private void Update()
    {
        if (!isLocal || !PhotonNetwork.InRoom) return;
        // The local avatar sends position, yaw and death a few times a second.
        _syncTimer -= Time.deltaTime;
        if (_syncTimer > 0f) return;
        _syncTimer = 0.2f;
        PhotonNetwork.RaiseEvent(SyncEventCode, new object[] { photonView.ViewID, transform.position, transform.eulerAngles.y, deadSet },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendUnreliable);
    }

    public void OnEvent(EventData photonEvent)
    {
        if (isLocal || photonEvent.Code != SyncEventCode || !(photonEvent.CustomData is object[] data) || (int)data[0] != photonView.ViewID) return;
        var pos = (Vector3)data[1];
        transform.position = pos;
        transform.rotation = Quaternion.Euler(0f, (float)data[2], 0f);
        clientPosition = clientPositionCurrent = pos;
        if ((bool)data[3]) PlayerDeath(-1);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;
    public float invincibleTimer;

    private void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }

    // Kept out of line so that a Harmony patch reaches every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (godMode || invincibleTimer > 0f || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log(playerAvatar.playerName + " hurt by " + damage + ", health " + health);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public GameObject cameraGameObject;
    public float MoveSpeed = 3f;
    public float EnergyStart = 100f;
    public float EnergyCurrent = 100f;
    private Vector3 _walkDirection;
    private float _walkTimer, _inputDisableTimer, _speedTimer, _forceTimer;
    private float _speedMultiplier = 1f;
    private Vector3 _force, _velocity;
    private PlayerAvatar _avatar;

    private void Awake()
    {
        instance = this;
        _avatar = GetComponent<PlayerAvatar>();
    }

    public void InputDisable(float time) { _inputDisableTimer = Mathf.Max(_inputDisableTimer, time); }

    public void OverrideSpeed(float speedMulti, float time)
    {
        _speedMultiplier = speedMulti;
        _speedTimer = time;
    }

    public void MoveForce(Vector3 direction, float amount, float time)
    {
        _force = direction.normalized * amount;
        _forceTimer = time;
    }

    public void ForceImpulse(Vector3 force) { _velocity += force; }

    // Host input: walk along a world direction for a while, teleport, look around.
    public void Walk(Vector3 direction, float seconds)
    {
        _walkDirection = new Vector3(direction.x, 0f, direction.z).normalized;
        _walkTimer = seconds;
    }

    public void Teleport(Vector3 position)
    {
        transform.position = position;
        _velocity = Vector3.zero;
    }

    public void Look(float yaw, float pitch)
    {
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        cameraGameObject.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    public bool InputDisabled => _inputDisableTimer > 0f;

    private void Update()
    {
        float dt = Time.deltaTime;
        _inputDisableTimer -= dt;
        if (_speedTimer > 0f && (_speedTimer -= dt) <= 0f) _speedMultiplier = 1f;
        var move = Vector3.zero;
        if (_walkTimer > 0f)
        {
            _walkTimer -= dt;
            if (!InputDisabled && !_avatar.deadSet)
            {
                move = _walkDirection * MoveSpeed * _speedMultiplier;
                EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 5f * dt);
            }
        }
        if (_forceTimer > 0f)
        {
            _forceTimer -= dt;
            move += _force;
        }
        var pos = transform.position;
        // Walls stop the walk and the push; an impulse flies and falls back to the ground.
        _velocity += Physics.gravity * dt;
        var step = (move + new Vector3(_velocity.x, 0f, _velocity.z)) * dt;
        if (step.sqrMagnitude > 0f && Physics.Raycast(pos + Vector3.up, step.normalized, step.magnitude + 0.3f)) step = Vector3.zero;
        pos += step + new Vector3(0f, _velocity.y * dt, 0f);
        float ground = Physics.Raycast(pos + Vector3.up, Vector3.down, out var hit, 50f) ? hit.point.y : 0f;
        if (pos.y <= ground)
        {
            pos.y = ground;
            _velocity = Vector3.zero;
        }
        transform.position = pos;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public float grabDisableTimer;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
    }
}
