// Stand-in for the game's level: floor, walls, one avatar per room player, the enemy director with its prefabs and two spawned enemies.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class LevelLoader
{
    public static bool IsLoaded { get; private set; }
    public static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
    private static List<GameObject> _prefabs;

    public static void Load()
    {
        if (IsLoaded) return;
        IsLoaded = true;
        Block("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Block("Wall North", new Vector3(0f, 2f, 30f), new Vector3(60f, 4f, 1f));
        Block("Wall South", new Vector3(0f, 2f, -30f), new Vector3(60f, 4f, 1f));
        Block("Wall East", new Vector3(30f, 2f, 0f), new Vector3(1f, 4f, 60f));
        Block("Wall West", new Vector3(-30f, 2f, 0f), new Vector3(1f, 4f, 60f));
        Block("Wall", new Vector3(0f, 1.5f, 15f), new Vector3(4f, 3f, 0.3f));

        var systems = new GameObject("Game Systems");
        var director = systems.AddComponent<EnemyDirector>();
        systems.AddComponent<ChatManager>();
        systems.AddComponent<CursorManager>();
        systems.AddComponent<CameraUtils>();
        systems.AddComponent<PlayerSpawner>().Sync();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // Built once; again only when the engine was reset and destroyed them.
        if (_prefabs == null || _prefabs[0] == null) _prefabs = BuildPrefabs();
        foreach (var prefab in _prefabs)
        {
            var setup = new EnemySetup { spawnObjects = { new PrefabRef { Prefab = prefab } } };
            (director.enemiesDifficulty1.Count < 4 ? director.enemiesDifficulty1 : director.enemiesDifficulty2).Add(setup);
        }
        SpawnEnemy(director, "Huntsman", new Vector3(12f, 0f, 12f));
        SpawnEnemy(director, "Robe", new Vector3(-12f, 0f, -12f));
    }

    public static void Unload()
    {
        if (!IsLoaded) return;
        IsLoaded = false;
        EngineLoop.UnloadScene();
        Players.Clear();
    }

    private static void Block(string name, Vector3 position, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position;
        go.transform.localScale = size;
    }

    private static void SpawnEnemy(EnemyDirector director, string name, Vector3 position)
    {
        var prefab = _prefabs.First(p => p.GetComponent<EnemyParent>().enemyName == name);
        var enemy = Object.Instantiate(prefab, position, Quaternion.identity);
        director.enemiesSpawned.Add(enemy.GetComponent<EnemyParent>());
    }

    // One avatar for a room player; the local one walks and carries the main camera.
    internal static PlayerAvatar SpawnAvatar(Player player)
    {
        bool local = player.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber;
        var go = new GameObject("Player " + player.NickName);
        go.transform.position = new Vector3((player.ActorNumber - 1) * 2f, 0f, 0f);
        var view = go.AddComponent<PhotonView>();
        view.ViewID = player.ActorNumber * PhotonNetwork.MAX_VIEW_IDS + 1;
        var health = go.AddComponent<PlayerHealth>();
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerHealth = health;
        health.playerAvatar = avatar;
        avatar.playerName = player.NickName;
        avatar.steamID = SteamId(player.NickName);
        avatar.isLocal = local;
        avatar.clientPosition = avatar.clientPositionCurrent = go.transform.position;

        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(go.transform, false);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(visuals.transform, false);
        avatar.playerAvatarVisuals.meshParent = mesh;
        Part(mesh.transform, PrimitiveType.Capsule, new Vector3(0f, 0.8f, 0f), new Vector3(0.6f, 0.8f, 0.6f), false);
        Part(mesh.transform, PrimitiveType.Sphere, new Vector3(0f, 1.75f, 0f), Vector3.one * 0.5f, false);

        if (local)
        {
            PlayerAvatar.instance = avatar;
            var controller = go.AddComponent<PlayerController>();
            go.AddComponent<PhysGrabber>();
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            controller.cameraGameObject = cam;
            CameraUtils.Instance.MainCamera = cam.AddComponent<Camera>();
        }
        Players.Add(avatar);
        Players.Sort((a, b) => a.photonView.ViewID.CompareTo(b.photonView.ViewID));
        Debug.Log("Avatar of " + player.NickName + (local ? " (local)" : "") + " spawned");
        return avatar;
    }

    // A stable 17-digit id from the name, like a Steam id.
    private static string SteamId(string name)
    {
        uint h = 2166136261;
        foreach (char c in name) h = (h ^ c) * 16777619;
        return "7656119" + h.ToString("D10");
    }

    private static GameObject Part(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, bool keepCollider)
    {
        var go = GameObject.CreatePrimitive(type);
        if (!keepCollider) Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.transform.localScale = scale;
        return go;
    }

    // The enemy prefabs, kept across levels like the game's assets.
    private static List<GameObject> BuildPrefabs()
    {
        var holder = new GameObject("Enemy Prefabs");
        Object.DontDestroyOnLoad(holder);
        holder.SetActive(false);
        return new List<GameObject>
        {
            Prefab(holder, "Clown", 1.1f, 0.4f, true, true),
            Prefab(holder, "Huntsman", 1.3f, 0f, true, true),
            Prefab(holder, "Robe", 1f, 0.6f, true, false),
            Prefab(holder, "Headman", 0.9f, 0.2f, false, true),
            Prefab(holder, "Peeper", 0.6f, 1.5f, false, false, idle: true),
            Prefab(holder, "Rugrat", 0.5f, 0f, true, true),
            Prefab(holder, "Bowtie", 1.2f, 0.3f, false, false),
            Prefab(holder, "Gnome", 0.4f, 0f, true, true),
            Prefab(holder, "Spewer", 1f, 0f, true, true, particlesOnly: true),
        };
    }

    private static GameObject Prefab(GameObject holder, string name, float size, float pivotHeight, bool roar, bool attack, bool idle = false, bool particlesOnly = false)
    {
        var root = new GameObject("Enemy - " + name);
        root.transform.SetParent(holder.transform, false);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        var enable = new GameObject("Enable");
        enable.transform.SetParent(root.transform, false);
        parent.enableObject = enable;

        // The brain with its rigidbody, collider, voice and sounds.
        var brain = new GameObject("Controller");
        brain.transform.SetParent(enable.transform, false);
        var enemy = brain.AddComponent<Enemy>();
        brain.AddComponent<EnemyRigidbody>();
        brain.AddComponent<BoxCollider>();
        brain.AddComponent<AudioSource>();
        string low = name.ToLowerInvariant();
        if (roar) enemy.roarSound = Voice(low + " roar", 1.2f, 90f);
        if (attack) enemy.attackSound = Voice(low + " attack", 0.8f, 140f);
        if (idle) enemy.idleSound = Voice(low + " idle", 1.5f, 60f);

        // The animated body, its pivot raised so that the monster must be grounded.
        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(enable.transform, false);
        visuals.transform.localPosition = new Vector3(0f, pivotHeight, 0f);
        visuals.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = name + " Controller",
            parameters = new[]
            {
                Param("Walking", AnimatorControllerParameterType.Bool),
                Param("Chasing", AnimatorControllerParameterType.Bool),
                Param("Speed", AnimatorControllerParameterType.Float),
                Param("Stunned", AnimatorControllerParameterType.Bool),
                Param("Attack", AnimatorControllerParameterType.Trigger),
                Param("Spawn", AnimatorControllerParameterType.Trigger),
                Param("Despawn", AnimatorControllerParameterType.Trigger),
            }
        };
        var dust = new GameObject("Particles");
        dust.transform.SetParent(visuals.transform, false);
        dust.AddComponent<ParticleSystemRenderer>();
        if (!particlesOnly)
        {
            var body = new GameObject("Body");
            body.transform.SetParent(visuals.transform, false);
            body.transform.localPosition = new Vector3(0f, size, 0f);
            body.transform.localScale = new Vector3(0.8f * size, 2f * size, 0.6f * size);
            body.AddComponent<SkinnedMeshRenderer>();
            Part(visuals.transform, PrimitiveType.Sphere, new Vector3(0f, 2.3f * size, 0f), Vector3.one * 0.6f * size, true);
        }

        if (name == "Clown")
        {
            // The laser part: shoot point, beam and the hurt collider it arms.
            var laserGo = new GameObject("Laser");
            laserGo.transform.SetParent(enable.transform, false);
            var laser = laserGo.AddComponent<SemiLaser>();
            laser.shootTransform = new GameObject("Shoot").transform;
            laser.shootTransform.SetParent(laserGo.transform, false);
            laser.shootTransform.localPosition = new Vector3(0f, 2f, 0.4f);
            var beam = new GameObject("Beam");
            beam.transform.SetParent(laserGo.transform, false);
            laser.lineRenderer = beam.AddComponent<LineRenderer>();
            laser.lineRenderer.positionCount = 2;
            laser.lineRenderer.enabled = false;
            var hurt = new GameObject("Hurt");
            hurt.transform.SetParent(laserGo.transform, false);
            hurt.AddComponent<BoxCollider>().isTrigger = true;
            laser.hurtCollider = hurt.AddComponent<HurtCollider>();
            hurt.SetActive(false);
        }
        return root;
    }

    private static AnimatorControllerParameter Param(string name, AnimatorControllerParameterType type) =>
        new AnimatorControllerParameter { name = name, type = type };

    // A short tone as the clip of a monster's sound.
    private static Sound Voice(string name, float seconds, float pitch)
    {
        int samples = (int)(44100 * seconds);
        var data = new float[samples];
        for (int i = 0; i < samples; i++) data[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * pitch * i / 44100f);
        var clip = AudioClip.Create(name, samples, 1, 44100, false);
        clip.SetData(data, 0);
        return new Sound { Sounds = new[] { clip } };
    }
}

// Keeps one avatar per room player: spawns those who joined and removes those who left.
public class PlayerSpawner : MonoBehaviour
{
    private void Update() { Sync(); }

    public void Sync()
    {
        var players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : new[] { PhotonNetwork.LocalPlayer };
        LevelLoader.Players.RemoveAll(a => a == null);
        foreach (var avatar in LevelLoader.Players.ToList())
        {
            if (players.Any(p => p.ActorNumber == avatar.photonView.OwnerActorNr)) continue;
            Debug.Log("Avatar of " + avatar.playerName + " removed");
            LevelLoader.Players.Remove(avatar);
            Destroy(avatar.gameObject);
        }
        foreach (var player in players)
            if (!LevelLoader.Players.Any(a => a.photonView.OwnerActorNr == player.ActorNumber)) LevelLoader.SpawnAvatar(player);
    }
}
