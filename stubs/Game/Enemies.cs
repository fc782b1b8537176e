// Stand-in for the game's enemy classes: director, setups, enemy parents, laser, hurt collider and sounds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() { instance = this; }
}

public class EnemySetup
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public GameObject enableObject;
    public bool Spawned = true;
    public float DespawnedTimer;

    public void Despawn()
    {
        Spawned = false;
        enableObject.SetActive(false);
        DespawnedTimer = 20f;
        Debug.Log(enemyName + " despawned");
    }

    private void Update()
    {
        // A despawned enemy comes back when its timer runs out.
        if (Spawned || (DespawnedTimer -= Time.deltaTime) > 0f) return;
        Spawned = true;
        enableObject.SetActive(true);
        Debug.Log(enemyName + " spawned");
    }
}

// The enemy's brain; it needs its rigidbody helper, which needs the Rigidbody.
[RequireComponent(typeof(EnemyRigidbody))]
public class Enemy : MonoBehaviour
{
    public Sound roarSound;
    public Sound attackSound;
    public Sound idleSound;
}

[RequireComponent(typeof(Rigidbody))]
public class EnemyRigidbody : MonoBehaviour { }

public class SemiLaser : MonoBehaviour
{
    public Transform shootTransform;
    public LineRenderer lineRenderer;
    public HurtCollider hurtCollider;
    private float _activeTimer;

    // Shows the beam for this frame and arms the hurt collider along it.
    public void LaserActive(Vector3 startPosition, Vector3 endPosition, bool isHitting)
    {
        _activeTimer = 0.1f;
        lineRenderer.enabled = true;
        lineRenderer.SetPosition(0, startPosition);
        lineRenderer.SetPosition(1, endPosition);
        var hurt = hurtCollider.transform;
        hurt.position = (startPosition + endPosition) * 0.5f;
        var d = endPosition - startPosition;
        var parentScale = hurt.parent != null ? hurt.parent.lossyScale : Vector3.one;
        hurt.localScale = new Vector3((Mathf.Abs(d.x) + 0.6f) / parentScale.x, (Mathf.Abs(d.y) + 0.6f) / parentScale.y, (Mathf.Abs(d.z) + 0.6f) / parentScale.z);
        hurtCollider.gameObject.SetActive(true);
    }

    private void Update()
    {
        if (_activeTimer <= 0f || (_activeTimer -= Time.deltaTime) > 0f) return;
        lineRenderer.enabled = false;
        hurtCollider.gameObject.SetActive(false);
    }
}

public class HurtCollider : MonoBehaviour
{
    public int playerDamage = 50;
    private readonly Dictionary<PlayerAvatar, float> _hitTimes = new Dictionary<PlayerAvatar, float>();

    // Each game hurts its own player when it is inside the collider's box.
    private void Update()
    {
        var box = GetComponent<Collider>();
        var player = PlayerAvatar.instance;
        if (box == null || player == null || player.deadSet) return;
        if (box.bounds.Contains(player.transform.position + Vector3.up * 0.9f) && CanHit(player)) PlayerHurt(player);
    }

    // A player is hit at most twice a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanHit(PlayerAvatar player)
    {
        if (_hitTimes.TryGetValue(player, out float last) && Time.time - last < 0.5f) return false;
        _hitTimes[player] = Time.time;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerHurt(PlayerAvatar player)
    {
        player.playerHealth.Hurt(playerDamage, true);
    }
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f;

    // Plays one of the clips at a point from a temporary source.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds.Length == 0) return null;
        var clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.Play();
        UnityEngine.Object.Destroy(go, clip.length);
        return source;
    }
}
