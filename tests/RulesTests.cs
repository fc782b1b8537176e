/*
 * Checks, one rule per test, that the config's entries change what happens in a round on the host.
 * Most tests start a one-player test round with Host.TestRound, naming the monster and adding
 * INI-style config lines, and may call it again to compare a second setting. The others start the
 * game with Host.Start and open the menu with the menu key. Results are read from the drawn screen
 * text, the log, the player's health and position, and Unity state such as the cursor.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Looked up again on every read, so after a second TestRound it gives the monster found at
        /// that time.
        /// </summary>
        private static MonsterVisual Monster => Object.FindObjectOfType<MonsterVisual>();

        [Fact]
        public void AnInvincibleMonsterTakesNoDamage()
        {
            Host.TestRound("Clown", "[Round]\nSeekerInvincible = true\n");
            // 150 damage does nothing during the round: health stays 100 and the hunt goes on.
            // After the abort, 30 damage brings health to 70.
            Host.Me.playerHealth.Hurt(150, false, 0);
            Host.Frames(2);
            Assert.Equal(100, Host.Me.playerHealth.health);
            Assert.Contains("Hunt: ", Host.Screen);
            Host.Press(Key.F8);
            Host.Click("Abort round");
            Host.Me.playerHealth.Hurt(30, false, 0);
            Assert.Equal(70, Host.Me.playerHealth.health);
        }

        [Fact]
        public void NormalEnemiesAreDespawnedDuringARoundOnlyWhenDisabled()
        {
            Host.TestRound("Clown");
            Host.Seconds(1.1f);
            Assert.All(EnemyDirector.instance.enemiesSpawned, e => Assert.False(e.Spawned));
            // A second TestRound in the same test. With DisableEnemies off, the enemies stay
            // spawned after the same wait.
            Host.TestRound("Clown", "[Round]\nDisableEnemies = false\n");
            Host.Seconds(1.1f);
            Assert.All(EnemyDirector.instance.enemiesSpawned, e => Assert.True(e.Spawned));
        }

        [Fact]
        public void TheMonsterGrabsOnlyWhenAllowed()
        {
            Host.TestRound("Clown");
            // A running grab-disable timer keeps the monster from grabbing, and with
            // MonsterCanGrab on it stays 0.
            Assert.True(PhysGrabber.instance.grabDisableTimer > 0f);
            Host.TestRound("Clown", "[Round]\nMonsterCanGrab = true\n");
            Assert.Equal(0f, PhysGrabber.instance.grabDisableTimer);
        }

        [Fact]
        public void MonsterSpeedAndInfiniteStaminaApplyToTheHunt()
        {
            Host.TestRound("Clown", "[Round]\nSeekerSpeed = 1.5\n");
            // From (10, 0, 0), one second forward at 1.5 times speed reaches z = 4.5, so the plain
            // walk speed is 3 m/s. With the default infinite stamina, energy stays above 99.
            PlayerController.instance.Teleport(new Vector3(10f, 0f, 0f));
            PlayerController.instance.Walk(Vector3.forward, 1f);
            Host.Seconds(1f);
            Assert.Equal(4.5f, Host.Me.transform.position.z, 2);
            Assert.True(PlayerController.instance.EnergyCurrent > 99f);

            // Speed is back to the default 1, so one second to the right from the start reaches x
            // = 3. Energy drops below 96 now that stamina is finite.
            Host.TestRound("Clown", "[Round]\nSeekerInfiniteStamina = false\n");
            PlayerController.instance.Walk(Vector3.right, 1f);
            Host.Seconds(1f);
            Assert.Equal(3f, Host.Me.transform.position.x, 2);
            Assert.True(PlayerController.instance.EnergyCurrent < 96f);
        }

        [Fact]
        public void MonsterSizeScalesTheBody()
        {
            Host.TestRound("Clown");
            // The height at the default scale of 1 is the base, and at MonsterScale 2 it must
            // double, to two decimal places.
            float height = Monster.BodyHeight;
            Host.TestRound("Clown", "[Round]\nMonsterScale = 2\n");
            Assert.Equal(2f * height, Monster.BodyHeight, 2);
        }

        [Fact]
        public void HideTimeHuntTimeAndBlindnessShapeThePhases()
        {
            // Host.Start is used so that the config's phase times hold. TestMode is switched on
            // afterwards so START ROUND runs with the host alone, and Enter leaves the monster
            // choice screen.
            Host.Start("[Round]\nHideTime = 7\nRoundTime = 40\nBlindSeekerWhileHiding = false\n");
            Plugin.TestMode.Value = true;
            Host.Press(Key.F8);
            Host.Click("START ROUND");
            Host.Press(Key.Enter);
            Assert.Contains("The others are hiding... 7s", Host.Screen);
            // With BlindSeekerWhileHiding off, no black texture is drawn over the seeker's view.
            Assert.DoesNotContain(GUI.LastPass, d => d.Kind == "texture" && d.Color == Color.black);
            // After the 7 s of hiding, the hunt starts with the full 40 s.
            Host.Seconds(7f);
            Assert.Contains("Hunt: 40s", Host.Screen);
        }

        [Fact]
        public void AttackRangeAndTouchRangeReachFurther()
        {
            // From (0, 0, 1.4) the attack hits Dummy 2 at 3.6 m, beyond the default 2.8 m but
            // inside the range of 4. Then, at (3.2, 0, 0), Dummy 1 is within the touch range of 2
            // and is eaten after one frame.
            Host.TestRound("Clown", "[Round]\nAttackRange = 4\nKillRange = 2\n");
            PlayerController.instance.Teleport(new Vector3(0f, 0f, 1.4f));
            Host.Press(Mouse.current.leftButton);
            Assert.Contains("Last attack: HIT Dummy 2 (3.6m)", Host.Screen);
            PlayerController.instance.Teleport(new Vector3(3.2f, 0f, 0f));
            Host.Frames(1);
            Assert.Contains("Dummy 1 got eaten!", Host.Screen);
        }

        [Fact]
        public void ThirdPersonAtStartAndCameraDistanceComeFromTheConfig()
        {
            Host.TestRound("Clown", "[Camera]\nCameraDistance = 6\n");
            // With the height dropped, the camera sits 6 m straight behind, the configured
            // distance.
            Assert.Equal(new Vector3(0f, 0f, -6f), Vector3.Scale(ThirdPersonCamera.LastOffset, new Vector3(1f, 0f, 1f)));
            Host.TestRound("Clown", "[Camera]\nThirdPerson = false\n");
            Assert.Contains("Camera: first person", Host.Screen);
        }

        [Fact]
        public void TheMenusRulesWriteTheConfigForTheNextStart()
        {
            Host.Start();
            Host.Press(Key.F8);
            // The slide is queued and applied on the next frame, and then the toggle is clicked.
            // Both values land in the config file at once, and a new start from that text shows
            // them in the menu.
            GUI.QueueSlide("Hide time", 12f);
            Host.Frames(1);
            Host.Click("Monster invincible");
            Assert.Equal((12f, true), (Plugin.HideTime.Value, Plugin.SeekerInvincible.Value));
            var cfg = System.IO.File.ReadAllText(Host.ConfigFile);
            Assert.Contains("HideTime = 12\n", cfg);
            Assert.Contains("SeekerInvincible = true\n", cfg);

            Host.Start(cfg);
            Host.Press(Key.F8);
            Assert.Contains("Hide time\n12s", Host.Screen);
            Assert.Contains("[ON]  Monster invincible", Host.Screen);
        }

        [Fact]
        public void DeutschGivesGermanTextsInTheRound()
        {
            // TestMode comes from the [Test] section here rather than from Plugin.TestMode.
            Host.Start("[General]\nLanguage = Deutsch\n[Test]\nTestMode = true\n");
            Host.Press(Key.F8);
            Host.Click("RUNDE STARTEN");
            Assert.Contains("DU BIST DAS MONSTER", Host.Screen);
            Assert.Contains("WÄHLE DEIN MONSTER", Host.Screen);
            Host.Press(Key.Enter);
            Host.Seconds(15f);
            Assert.Contains("Das Monster ist los!", Host.Screen);
            // The German HUD translates the action names but keeps the key labels.
            Assert.Contains("Angriff\nRMB | R\nEcho", Host.Screen);
            Assert.Contains("=== TESTMODUS ===", Host.Screen);
        }

        [Fact]
        public void KeyBindingsFromTheConfigWorkAndShowAndABlankOneFallsBack()
        {
            // The menu moves to F6, and the blank RoarBinding must fall back to the default right
            // mouse button, shown as RMB with R beside it.
            Host.Start("[General]\nMenuKey = F6\n[Controls]\nAttackBinding = <Keyboard>/j\nRoarBinding = \nSpecialBinding = <Keyboard>/g\nToggleViewBinding = <Keyboard>/t\n");
            Plugin.TestMode.Value = true;
            Host.Press(Key.F6);
            Assert.Contains("Close  (F6)", Host.Screen);
            Host.Click("Clown");
            Host.Click("START ROUND");
            // The briefing names each bound key, and the special keeps F beside its G binding.
            Assert.Contains("• J: Attack", Host.Screen);
            Assert.Contains("• G | F: ★ Laser", Host.Screen);
            Host.Press(Key.Enter);
            Host.Seconds(15f);
            Assert.Contains("J\nAttack\nRMB | R\nEcho\nG | F\n★ Laser\nT\nCamera", Host.Screen);
            // J counts an attack, and T switches to first person after one frame.
            Host.Press(Key.J);
            Assert.Contains("Attacks: 1", Host.Screen);
            Host.Press(Key.T);
            Host.Frames(1);
            Assert.Contains("Camera: first person", Host.Screen);
        }

        [Fact]
        public void WhileChatIsOpenTheSeekersKeysDoNothing()
        {
            Host.TestRound("Clown");
            // Chat is put in its active state directly. After that neither the attack click nor F
            // does anything: no attack is counted and no "pressed" line is logged.
            ChatManager.instance.chatState = ChatManager.ChatState.Active;
            Host.Press(Mouse.current.leftButton);
            Host.Press(Key.F);
            Assert.Contains("Attacks: 0", Host.Screen);
            Assert.DoesNotContain("pressed", Host.Log);
        }

        [Fact]
        public void TheMenuAndTheChoiceScreenFreeTheCursor()
        {
            Host.Start();
            // During play the cursor is locked. The menu frees and shows it, and walking input
            // moves nothing while the menu is open.
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Host.Press(Key.F8);
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            PlayerController.instance.Walk(Vector3.forward, 0.5f);
            Host.Seconds(0.5f);
            Assert.Equal(Vector3.zero, Host.Me.transform.position);
            // Half a second after closing, the cursor is locked again.
            Host.Click("Close");
            Host.Seconds(0.5f);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // The monster choice screen after START ROUND also leaves the cursor free.
            Plugin.TestMode.Value = true;
            Host.Press(Key.F8);
            Host.Click("START ROUND");
            Host.Seconds(0.5f);
            Assert.Contains("CHOOSE YOUR MONSTER", Host.Screen);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }
    }
}
