/*
 * Stops several HurtCollider methods from running for colliders that sit under a MonsterVisual. It
 * also skips PlayerHealth.Hurt for the seeker while the round's invincibility flag is set.
 * MonsterCatalog reads enemy setups from EnemyDirector and keeps one entry per monster name,
 * holding its prefab, a laser flag and its sounds split into roar and attack groups. The catalog
 * is built lazily, sorted by name, and rebuilt when it is empty or after Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HideAndSeekMonster
{
    internal static class MonsterHurtFilter
    {
        /// <summary>
        /// Unity's overloaded != treats a destroyed component as null. GetComponentInParent checks
        /// c's own GameObject first and then its parents.
        /// </summary>
        public static bool IsOurs(Component c) => c != null && c.GetComponentInParent<MonsterVisual>() != null;
    }

    [HarmonyPatch]
    internal static class MonsterHurtColliderBoolPatch
    {
        /// <summary>
        /// Only the names that exist on HurtCollider with a bool return are yielded; a name that is
        /// absent or has another return type is skipped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "CanHit", "EnemyHurt", "PhysObjectHurt", "VehicleImpactRuckusCanHit" })
            {
                var m = AccessTools.Method(typeof(HurtCollider), name);
                if (m != null && m.ReturnType == typeof(bool)) yield return m;
            }
        }

        /// <summary>
        /// Returning false skips the game method and makes the false in __result its answer, so
        /// CanHit, for example, reports no hit for a collider under a MonsterVisual. Every other
        /// collider runs the original unchanged.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, ref bool __result)
        {
            if (!MonsterHurtFilter.IsOurs(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class MonsterHurtColliderVoidPatch
    {
        /// <summary>
        /// Uses the same lookup as the bool patch, but for void methods, which have no result to
        /// set.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "PlayerHurt", "EnemyHurtRigidbody" })
            {
                var m = AccessTools.Method(typeof(HurtCollider), name);
                if (m != null && m.ReturnType == typeof(void)) yield return m;
            }
        }

        /// <summary>
        /// A false return skips the damage method for a MonsterVisual collider; true lets every
        /// other collider run it.
        /// </summary>
        private static bool Prefix(HurtCollider __instance)
        {
            return !MonsterHurtFilter.IsOurs(__instance);
        }
    }

    /// <summary>
    /// While the round makes the monster invincible, the seeker's own health takes no damage.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class SeekerInvinciblePatch
    {
        /// <summary>
        /// Hurt is skipped only when all four hold: the manager exists, the invincibility flag is
        /// on, a seeker is set, and this health belongs to that seeker. Every other player takes
        /// damage normally.
        /// </summary>
        private static bool Prefix(PlayerHealth __instance)
        {
            var manager = HideAndSeekManager.Instance;
            return manager == null || !manager.SeekerInvincibleThisRound || manager.Seeker == null || manager.Seeker.playerHealth != __instance;
        }
    }

    /// <summary>
    /// All monsters of the game, with their own sounds.
    /// </summary>
    internal static class MonsterCatalog
    {
        /// <summary>
        /// All four sound lists start empty and are never null. Ability is worked out again on each
        /// read through Abilities.For rather than stored.
        /// </summary>
        internal class Entry
        {
            public string Name;
            public GameObject Prefab;
            public bool HasLaser;
            public AbilityType Ability => Abilities.For(this);
            public List<AudioClip> RoarClips = new List<AudioClip>();
            public List<AudioClip> AttackClips = new List<AudioClip>();
            public List<Sound> RoarSounds = new List<Sound>();
            public List<Sound> AttackSounds = new List<Sound>();
        }

        /// <summary>
        /// Each entry is matched as a lowercase substring of the monster name, so any name
        /// containing "hidden" is left out of the catalog.
        /// </summary>
        private static readonly string[] Excluded = { "gnome", "banger", "bang", "hidden", "shadow child" };
        /// <summary>
        /// These words are matched as substrings of lowercased Sound field names, so "breathe"
        /// counts as an attack field because it contains "eat".
        /// </summary>
        private static readonly string[] RoarWords = { "roar", "scream", "notice", "growl", "chase", "aggro", "yell", "shout", "hiss", "laugh" };
        private static readonly string[] AttackWords = { "attack", "bite", "slash", "hit", "swing", "stab", "kill", "grab", "eat" };

        private static List<Entry> _entries;
        /// <summary>
        /// Build runs while the list is null or empty. If no monsters were found, every later read
        /// tries again.
        /// </summary>
        public static IReadOnlyList<Entry> Entries
        {
            get
            {
                if (_entries == null || _entries.Count == 0) Build();
                return _entries;
            }
        }

        /// <summary>
        /// Returns null for a null or empty name or when nothing matches. Otherwise it returns the
        /// first entry whose name matches, ignoring case.
        /// </summary>
        public static Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only drops the list; the rebuild happens on the next read of Entries.
        /// </summary>
        public static void Invalidate() => _entries = null;

        private static void Build()
        {
            _entries = new List<Entry>();
            var director = EnemyDirector.instance;
            // Without a director the list stays empty, so the next read of Entries calls Build
            // again.
            if (director == null) return;

            var setups = new List<EnemySetup>();
            void AddAll(List<EnemySetup> list) { if (list != null) setups.AddRange(list.Where(s => s != null)); }
            // A single try covers all four lists, so an exception while reading one keeps the
            // setups already added and skips the rest.
            try
            {
                AddAll(director.enemiesDifficulty1);
                AddAll(director.enemiesDifficulty2);
                AddAll(director.enemiesDifficulty3);
                AddAll(director.enemyList);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Enemy list read failed: " + e.Message); }

            var prefabs = new HashSet<GameObject>();
            // Distinct drops a setup that appears in several lists. The prefabs set then skips a
            // prefab shared by several setups.
            foreach (var setup in setups.Distinct())
            {
                if (setup.spawnObjects == null) continue;
                foreach (var pr in setup.spawnObjects)
                {
                    GameObject prefab = null;
                    try { prefab = pr?.Prefab; } catch (Exception e) { Plugin.Log.LogDebug("Prefab load failed: " + e.Message); }
                    if (prefab == null || !prefabs.Add(prefab)) continue;
                    var ep = prefab.GetComponentInChildren<EnemyParent>(true);
                    if (ep == null) continue;
                    // Without an enemyName, a prefab named "Enemy - Beast" gives "Beast".
                    string name = !string.IsNullOrEmpty(ep.enemyName) ? ep.enemyName : prefab.name.Replace("Enemy - ", "").Trim();
                    if (Excluded.Any(x => name.ToLowerInvariant().Contains(x))) continue;
                    // This duplicate check is case-sensitive, unlike Find, so two names that
                    // differ only in case both stay.
                    if (_entries.Any(e => e.Name == name)) continue;

                    var entry = new Entry { Name = name, Prefab = prefab };
                    // The search includes inactive children. If the lookup throws, HasLaser keeps
                    // its default of false.
                    try { entry.HasLaser = prefab.GetComponentInChildren<SemiLaser>(true) != null; }
                    catch { }
                    CollectSounds(prefab, entry);
                    _entries.Add(entry);
                }
            }

            // The sort runs after all adds, so Entries is alphabetical ignoring case, not in
            // spawn-list order.
            _entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Plugin.Log.LogInfo($"Monster catalog: {_entries.Count} monsters");
            foreach (var e in _entries)
                Plugin.Log.LogInfo($"  - {e.Name} (prefab '{e.Prefab.name}', roar sounds {e.RoarClips.Count}, attack sounds {e.AttackClips.Count}{(e.HasLaser ? ", LASER" : "")})");
        }

        /// <summary>
        /// Sounds of a monster. Only real distinct 'Sound' components are used,
        /// never loose AudioClip fields (would mix voices from other monsters).
        /// Split by the field name into roar and attack sounds.
        /// </summary>
        private static void CollectSounds(GameObject prefab, Entry entry)
        {
            var allClips = new List<AudioClip>();
            var wholeSounds = new List<Sound>();

            // Inactive children are included, and null entries in the array are skipped.
            foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                // With these flags, reflection returns the type's own private fields and its
                // public and protected inherited ones, but not private fields declared in base
                // classes. Only fields whose exact type is Sound pass the next check.
                foreach (var f in mb.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(Sound)) continue;
                    Sound s;
                    try { s = f.GetValue(mb) as Sound; } catch { continue; }
                    if (s?.Sounds == null) continue;
                    var clips = s.Sounds.Where(c => c != null).ToList();
                    if (clips.Count == 0) continue;
                    string fname = f.Name.ToLowerInvariant();
                    // A field name can match both word lists and so land in both groups. A field
                    // matching neither list only feeds the fallbacks below.
                    if (RoarWords.Any(fname.Contains))
                    {
                        entry.RoarClips.AddRange(clips);
                        entry.RoarSounds.Add(s);
                    }
                    if (AttackWords.Any(fname.Contains))
                    {
                        entry.AttackClips.AddRange(clips);
                        entry.AttackSounds.Add(s);
                    }
                    allClips.AddRange(clips);
                    // A Sound counts as whole when at least one of its clips is longer than 0.6 s,
                    // e.g. clips of 0.3 s and 1.2 s qualify.
                    if (clips.Any(c => c.length > 0.6f)) wholeSounds.Add(s);
                }
            }

            // The order matters here. The roar fallbacks run first, so an attack list with no
            // match copies roar clips and sounds that may themselves come from the fallback.
            if (entry.RoarClips.Count == 0)
                entry.RoarClips.AddRange(allClips.Where(c => c.length > 0.6f).Take(6));
            if (entry.AttackClips.Count == 0) entry.AttackClips.AddRange(entry.RoarClips);
            if (entry.RoarSounds.Count == 0) entry.RoarSounds.AddRange(wholeSounds.Take(4));
            if (entry.AttackSounds.Count == 0) entry.AttackSounds.AddRange(entry.RoarSounds);
        }
    }
}
