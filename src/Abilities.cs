/*
 * Assigns each monster catalog entry one ability kind and supplies that kind's cooldown, active
 * time and display colour. For reads a laser flag first, then looks the lowercased name up in a
 * fixed table. A null entry or an unknown name falls back to Sprint. Cooldown and Duration are in
 * seconds and take the Laser values from plugin config, and UnityColor turns the hex string from
 * Color into a Unity colour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>Special ability of a monster.</summary>
    internal enum AbilityType { None, Laser, Shot, Sprint, Leap, Reveal, Throw, Shockwave }

    /// <summary>Per-monster ability assignment.</summary>
    internal static class Abilities
    {
        /// <summary>
        /// Keys are all lowercase and For lowercases the entry name before lookup, so "Clown" and
        /// "CLOWN" both match "clown". A name with extra or different spacing does not match and
        /// gets Sprint.
        /// </summary>
        private static readonly Dictionary<string, AbilityType> ByMonster =
            new Dictionary<string, AbilityType>
        {
            { "clown", AbilityType.Laser },
            { "huntsman", AbilityType.Shot },
            // pure mobility
            { "robe", AbilityType.Sprint },
            { "reaper", AbilityType.Sprint },
            { "animal", AbilityType.Sprint },
            // leapers
            { "headman", AbilityType.Leap },
            { "headgrab", AbilityType.Leap },
            { "upscream", AbilityType.Leap },
            { "snatcher", AbilityType.Leap },
            { "chef", AbilityType.Leap },
            { "tick", AbilityType.Leap },
            { "apex predator", AbilityType.Leap },
            // detection
            { "peeper", AbilityType.Reveal },
            { "mentalist", AbilityType.Reveal },
            { "loom", AbilityType.Reveal },
            { "oogly", AbilityType.Reveal },
            { "elsa", AbilityType.Reveal },
            // thrown attacks
            { "rugrat", AbilityType.Throw },
            { "cleanup crew", AbilityType.Throw },
            { "spewer", AbilityType.Throw },
            { "birthday boy", AbilityType.Throw },
            // area
            { "bowtie", AbilityType.Shockwave },
            { "trudge", AbilityType.Shockwave },
            { "heart hugger", AbilityType.Shockwave },
            { "gambit", AbilityType.Shockwave },
            { "bella", AbilityType.Shockwave },
        };

        public static AbilityType For(MonsterCatalog.Entry e)
        {
            if (e == null) return AbilityType.Sprint;
            // The laser flag is checked before the table. An entry named "bowtie" with HasLaser
            // set therefore gets Laser, not Shockwave.
            if (e.HasLaser) return AbilityType.Laser;
            return ByMonster.TryGetValue(e.Name.ToLowerInvariant(), out var a) ? a : AbilityType.Sprint;
        }

        public static float Cooldown(AbilityType a)
        {
            switch (a)
            {
                // The laser cooldown adds the configured beam duration to the configured gap. With
                // LaserCooldown 10 and LaserDuration 4 this returns 14 seconds.
                case AbilityType.Laser: return Plugin.LaserCooldown.Value + Plugin.LaserDuration.Value;
                case AbilityType.Shot: return 15f;
                case AbilityType.Sprint: return 12f;
                case AbilityType.Leap: return 8f;
                case AbilityType.Reveal: return 20f;
                case AbilityType.Throw: return 5f;
                case AbilityType.Shockwave: return 15f;
                // None and any value not listed get 5 seconds.
                default: return 5f;
            }
        }

        public static float Duration(AbilityType a)
        {
            switch (a)
            {
                case AbilityType.Laser: return Plugin.LaserDuration.Value;
                case AbilityType.Sprint: return 3f;
                case AbilityType.Leap: return 1.2f;
                case AbilityType.Reveal: return 5f;
                case AbilityType.Shockwave: return 2.5f;
                // Shot, Throw and None have no active time and return 0.
                default: return 0f;
            }
        }

        public static string Name(AbilityType a) => L.AbilityName(a);
        public static string Description(AbilityType a) => L.AbilityDescription(a);

        public static string Color(AbilityType a)
        {
            switch (a)
            {
                case AbilityType.Laser: return "#ff5a3c";
                case AbilityType.Shot: return "#ffd34d";
                case AbilityType.Sprint: return "#5ad1ff";
                case AbilityType.Leap: return "#9dff5a";
                case AbilityType.Reveal: return "#d68cff";
                case AbilityType.Throw: return "#ffb347";
                case AbilityType.Shockwave: return "#6f8cff";
                default: return "#a89a9c";
            }
        }

        public static Color UnityColor(AbilityType a)
        {
            // Every string Color returns is in #RRGGBB form, which TryParseHtmlString accepts with
            // alpha 1. The bool it returns is not checked.
            ColorUtility.TryParseHtmlString(Color(a), out var c);
            return c;
        }
    }
}
