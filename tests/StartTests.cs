/*
 * Checks what starting the game leaves behind: a config file listing every entry with its default
 * value, a load line in the log, a manager that outlives an unloaded scene, and Harmony prefixes
 * owned by the plugin on HurtCollider's CanHit and PlayerHurt. The other tests open the menu with
 * F8, check its English and German texts, and check that outside a level it offers no start.
 */
using HarmonyLib;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesEveryConfigEntryAppliesPatchesAndKeepsTheManager()
        {
            Host.Start();
            var cfg = System.IO.File.ReadAllText(Host.ConfigFile);
            // Carriage returns are stripped so the file's line endings don't matter. Each entry is
            // matched together with its newline, so "KillRange = 1" would not pass on a file
            // holding "KillRange = 1.5".
            foreach (var line in new[]
            {
                "Language = English", "MenuKey = F8", "TestMode = false", "TestDummyCount = 4", "HideTime = 30", "RoundTime = 300",
                "SeekerSpeed = 1", "SeekerInfiniteStamina = true", "SeekerInvincible = false", "BlindSeekerWhileHiding = true",
                "DisableEnemies = true", "MonsterScale = 1", "AttackRange = 2.8", "KillRange = 1", "SeekerChoosesMonster = true",
                "MonsterCanGrab = false", "AttackCooldown = 1.5", "RoarCooldown = 8", "LaserCooldown = 10", "LaserDuration = 3",
                "ThirdPerson = true", "CameraDistance = 3.5", "AttackBinding = <Mouse>/leftButton", "RoarBinding = <Mouse>/rightButton",
                "ToggleViewBinding = <Keyboard>/v", "SpecialBinding = <Mouse>/middleButton",
            })
                Assert.Contains(line + "\n", cfg.Replace("\r", ""));
            Assert.Contains("Hide & Seek Monster 1.0.0 loaded", Host.Log);

            // After the scene unloads, the manager instance must still exist.
            UnityEngine.EngineLoop.UnloadScene();
            Assert.True(HideAndSeekManager.Instance != null);
            foreach (var name in new[] { "CanHit", "PlayerHurt" })
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(HurtCollider), name)).Prefixes, p => p.owner == Plugin.Guid);
        }

        [Fact]
        public void F8OpensTheHostMenuAndCloseShutsIt()
        {
            Host.Start();
            Host.Press(Key.F8);
            var screen = Host.Screen;
            foreach (var text in new[]
            {
                "1 · Seeker", "Random", "Player  (you)", "[ON]  Seeker picks their own monster", "Clown\n★ Laser", "Huntsman\n★ Shot",
                "Robe\n★ Sprint", "Headman\n★ Leap attack", "Peeper\n★ X-ray vision", "Rugrat\n★ Throw", "Bowtie\n★ Shockwave",
                "Hide time\n30s", "Attack range\n2.8m", "[OFF]  Monster invincible", "[ON]  Disable normal enemies", "Scores", "START ROUND",
            })
                Assert.Contains(text, screen);
            // Only the seven monsters listed above are offered, and Gnome is not among them.
            Assert.DoesNotContain("Gnome", screen);

            Host.Click("Close");
            Assert.DoesNotContain("START ROUND", Host.Screen);

            // Outside a level the menu shows a notice instead of the start button.
            LevelLoader.Unload();
            Host.Press(Key.F8);
            Assert.Contains("Rounds can only be started inside a level.", Host.Screen);
            Assert.DoesNotContain("START ROUND", Host.Screen);
        }

        [Fact]
        public void DeutschInTheConfigGivesTheGermanMenu()
        {
            Host.Start("[General]\nLanguage = Deutsch\n");
            Host.Press(Key.F8);
            Assert.Contains("RUNDE STARTEN", Host.Screen);
            // The German menu also marks the host's own row with "(du)".
            Assert.Contains("Player  (du)", Host.Screen);
        }
    }
}
