/*
 * Reads the mod's settings, applies its Harmony patches and starts the round manager on an object
 * that lasts across scene loads. Awake first binds every setting to the loader's config file under
 * a section and key with a default and stores the entries in static fields, which other classes
 * read through `.Value`. Those statics are null until Awake runs. For that reason, the patches and
 * the manager are started only after every entry is bound. The logger is stored the same way so
 * that static code can write to the plug-in's log.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    /// <summary>The plug-in the loader starts: config, Harmony patches and the round manager.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id below, so every patch this plug-in applies is registered
        /// under this string.
        /// </summary>
        public const string Guid = "hideandseekmonster";
        public const string Name = "Hide & Seek Monster";
        public const string Version = "1.0.0";

        /// <summary>
        /// Holds the logger from BaseUnityPlugin once Awake runs. It is null before that, so static
        /// code must not log earlier.
        /// </summary>
        internal static ManualLogSource Log = null!;

        /// <summary>
        /// Each entry's Value holds the setting at the time it is read. Bind returns the value
        /// already stored in the config file if there is one, and the default only when the key is
        /// new.
        /// </summary>
        internal static ConfigEntry<UiLanguage> Language = null!;
        internal static ConfigEntry<Key> MenuKey = null!;
        internal static ConfigEntry<bool> TestMode = null!;
        internal static ConfigEntry<int> TestDummyCount = null!;
        internal static ConfigEntry<float> HideTime = null!;
        internal static ConfigEntry<float> RoundTime = null!;
        internal static ConfigEntry<float> SeekerSpeed = null!;
        internal static ConfigEntry<bool> SeekerInfiniteStamina = null!;
        internal static ConfigEntry<bool> SeekerInvincible = null!;
        internal static ConfigEntry<bool> BlindSeekerWhileHiding = null!;
        internal static ConfigEntry<bool> DisableEnemies = null!;
        internal static ConfigEntry<float> MonsterScale = null!;
        internal static ConfigEntry<float> AttackRange = null!;
        internal static ConfigEntry<float> KillRange = null!;
        internal static ConfigEntry<bool> SeekerChoosesMonster = null!;
        internal static ConfigEntry<bool> MonsterCanGrab = null!;
        internal static ConfigEntry<float> AttackCooldown = null!;
        internal static ConfigEntry<float> RoarCooldown = null!;
        internal static ConfigEntry<float> LaserCooldown = null!;
        internal static ConfigEntry<float> LaserDuration = null!;
        internal static ConfigEntry<bool> ThirdPerson = null!;
        internal static ConfigEntry<float> CameraDistance = null!;
        /// <summary>
        /// The four control bindings are Input System path strings such as "&lt;Keyboard&gt;/v",
        /// kept as text rather than parsed here.
        /// </summary>
        internal static ConfigEntry<string> AttackBinding = null!;
        internal static ConfigEntry<string> RoarBinding = null!;
        internal static ConfigEntry<string> ToggleViewBinding = null!;
        internal static ConfigEntry<string> SpecialBinding = null!;

        private void Awake()
        {
            // Assigned before anything else so that the binding and patching steps below can
            // already log.
            Log = Logger;
            Language = Config.Bind("General", "Language", UiLanguage.English, "Language of all texts");
            MenuKey = Config.Bind("General", "MenuKey", Key.F8, "Key that opens the Hide & Seek menu");
            TestMode = Config.Bind("Test", "TestMode", false, "Play the monster alone against training dummies");
            TestDummyCount = Config.Bind("Test", "TestDummyCount", 4, "Dummies placed around the monster in test mode");
            HideTime = Config.Bind("Round", "HideTime", 30f, "Seconds the hiders get before the hunt");
            RoundTime = Config.Bind("Round", "RoundTime", 300f, "Seconds the hunt lasts");
            SeekerSpeed = Config.Bind("Round", "SeekerSpeed", 1f, "Speed multiplier of the monster");
            SeekerInfiniteStamina = Config.Bind("Round", "SeekerInfiniteStamina", true, "The monster never runs out of stamina");
            SeekerInvincible = Config.Bind("Round", "SeekerInvincible", false, "The monster takes no damage");
            BlindSeekerWhileHiding = Config.Bind("Round", "BlindSeekerWhileHiding", true, "Black screen for the monster while the others hide");
            DisableEnemies = Config.Bind("Round", "DisableEnemies", true, "Despawn the level's normal enemies during a round");
            MonsterScale = Config.Bind("Round", "MonsterScale", 1f, "Size of the monster body");
            AttackRange = Config.Bind("Round", "AttackRange", 2.8f, "Reach of the monster's attack in metres");
            // KillRange is a separate distance from AttackRange, with a default of 1 m against 2.8
            // m.
            KillRange = Config.Bind("Round", "KillRange", 1f, "Touching a hider this close kills them (metres)");
            SeekerChoosesMonster = Config.Bind("Round", "SeekerChoosesMonster", true, "The seeker picks their own monster while the others hide");
            MonsterCanGrab = Config.Bind("Round", "MonsterCanGrab", false, "The monster may grab objects (open doors)");
            AttackCooldown = Config.Bind("Abilities", "AttackCooldown", 1.5f, "Seconds between attacks");
            RoarCooldown = Config.Bind("Abilities", "RoarCooldown", 8f, "Seconds between roars");
            LaserCooldown = Config.Bind("Abilities", "LaserCooldown", 10f, "Seconds of rest after a laser beam");
            LaserDuration = Config.Bind("Abilities", "LaserDuration", 3f, "Seconds a laser beam lasts");
            ThirdPerson = Config.Bind("Camera", "ThirdPerson", true, "The monster starts the hunt in third person");
            CameraDistance = Config.Bind("Camera", "CameraDistance", 3.5f, "Distance of the third-person camera");
            AttackBinding = Config.Bind("Controls", "AttackBinding", "<Mouse>/leftButton", "Input binding of the attack");
            RoarBinding = Config.Bind("Controls", "RoarBinding", "<Mouse>/rightButton", "Input binding of the roar (R also works)");
            ToggleViewBinding = Config.Bind("Controls", "ToggleViewBinding", "<Keyboard>/v", "Input binding that switches the camera");
            SpecialBinding = Config.Bind("Controls", "SpecialBinding", "<Mouse>/middleButton", "Input binding of the special ability (F also works)");

            // Applies every Harmony patch class found in this assembly, after all config entries
            // exist, so patched code can read them.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // The manager lives on its own GameObject kept across scene loads. In Unity,
            // AddComponent runs the component's Awake at once, so the manager starts while the
            // plug-in is still loading.
            var go = new GameObject("HideAndSeekMonster");
            DontDestroyOnLoad(go);
            go.AddComponent<HideAndSeekManager>();
            Log.LogInfo($"{Name} {Version} loaded");
        }
    }
}
