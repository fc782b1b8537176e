/*
 * Tests that drive the game's test mode through the Host harness and check what the player would
 * see. Each test starts a round, either by hand (start the host, set Plugin.TestMode, open the F8
 * menu, click START ROUND) or through Host.TestRound with a monster name. It then feeds keys,
 * clicks and movement, advancing simulated time with Host.Seconds and Host.Frames between inputs.
 * Results are read from the Host.Screen text, the GUI.LastPass draw records, Host.Log and the
 * scene itself. The Dummies and Monster properties query the scene again on every read, so counts
 * reflect a kill as soon as it happens.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster.Tests
{
    public class TestModeTests
    {
        /// <summary>
        /// Dead dummies are left out, and the rest are sorted by name. Index order therefore runs
        /// Dummy 1 to Dummy 4, and Last() picks the most recently spawned fifth dummy. With at most
        /// five dummies, name order matches number order.
        /// </summary>
        private static TestDummy[] Dummies => Object.FindObjectsOfType<TestDummy>().Where(d => !d.Dead).OrderBy(d => d.DummyName).ToArray();
        /// <summary>
        /// Returns the first MonsterVisual in the scene, so these tests assume there is exactly one
        /// monster.
        /// </summary>
        private static MonsterVisual Monster => Object.FindObjectOfType<MonsterVisual>();

        [Fact]
        public void StartRoundFreezesAndBlindsTheSeekerAmongARingOfDummies()
        {
            Host.Start();
            Plugin.TestMode.Value = true;
            Host.Press(Key.F8);
            Host.Click("START ROUND");
            Assert.Contains("YOU ARE THE MONSTER", Host.Screen);
            Assert.Contains("The others are hiding... 15s", Host.Screen);
            // While hiding, the seeker is blinded by a black texture that is at least as wide as
            // the screen.
            Assert.Contains(GUI.LastPass, d => d.Kind == "texture" && d.Rect.width >= Screen.width && d.Color == Color.black);
            Assert.Equal(4, Dummies.Length);
            // The four dummies form a ring of radius 5 around the seeker, checked to two decimal
            // places.
            Assert.All(Dummies, d => Assert.Equal(5f, Vector3.Distance(d.transform.position, Host.Me.transform.position), 2));

            // Enter confirms the monster choice and closes the choice screen.
            Host.Press(Key.Enter);
            Assert.Contains(Monster.MonsterName, Host.Screen);
            PlayerController.instance.Walk(Vector3.forward, 2f);
            Host.Seconds(2f);
            // Walking for 2 s during the hiding phase leaves the seeker at the origin, so the
            // seeker is frozen and starts at the origin.
            Assert.Equal(Vector3.zero, Host.Me.transform.position);
            // The 2 s already waited plus 13 s makes the full 15 s hiding phase, after which the
            // hunt timer shows.
            Host.Seconds(13f);
            Assert.Contains("Hunt: ", Host.Screen);
        }

        [Fact]
        public void WithoutTheChoiceTheHidingPhaseLastsThreeSeconds()
        {
            Host.Start();
            Plugin.TestMode.Value = true;
            Plugin.SeekerChoosesMonster.Value = false;
            Host.Press(Key.F8);
            Host.Click("START ROUND");
            // With SeekerChoosesMonster off, the hiding phase drops from 15 s to 3 s.
            Assert.Contains("The others are hiding... 3s", Host.Screen);
            Host.Seconds(3f);
            Assert.Contains("The monster is loose!", Host.Screen);
        }

        [Fact]
        public void TheMonsterIsTheEnemyStrippedToItsVisualsGroundedAnimatedAndVoiced()
        {
            Host.TestRound("Clown");
            var monster = Monster;
            // The search includes inactive objects, so the laser is found even when it is
            // disabled.
            var laser = monster.GetComponentInChildren<SemiLaser>(true);
            Assert.NotNull(laser);
            // The brain, its required rigidbody helper and the Rigidbody go in turn; nothing fails.
            Assert.DoesNotContain(monster.GetComponentsInChildren<Component>(true), c => c is Enemy || c is EnemyRigidbody || c is Rigidbody
                || c is ParticleSystemRenderer || (c is Collider && !c.transform.IsChildOf(laser.transform)));
            Assert.Contains("Model: game enemy", Host.Screen);
            Assert.Contains("(failed: 0)", Host.Screen);
            // The lowest renderer bound sits at y 0, so the model stands on the floor. Line
            // renderers such as the beam are left out of this check.
            Assert.Equal(0f, monster.GetComponentsInChildren<Renderer>().Where(r => !(r is LineRenderer)).Min(r => r.bounds.min.y), 2);

            PlayerController.instance.Walk(Vector3.forward, 1f);
            Host.Seconds(0.5f);
            var animator = monster.GetComponentInChildren<Animator>();
            Assert.True(animator.GetBool("Walking"));
            // The walk lasts 1 s and is checked at 0.5 s, while the animator should still show
            // movement.
            Assert.True(animator.GetFloat("Speed") > 2f);
            Assert.Contains("Last sound: game sound: clown roar", Host.Screen);
            Host.Press(Mouse.current.leftButton);
            Assert.Contains("Last sound: game sound: clown attack", Host.Screen);
        }

        [Fact]
        public void AMonsterWithoutSoundsGrowlsAndOneWithoutMeshesIsTheCustomMonster()
        {
            Host.TestRound("Bowtie");
            Assert.Contains("Last sound: generated growl (monster has no sounds)", Host.Screen);
            Assert.Contains("Model: game enemy", Host.Screen);
            // The catalog is alphabetical with Bowtie first of eight. Seven F9 presses step 1 → 8,
            // which is Spewer.
            for (int i = 0; i < 7; i++) Host.Press(Key.F9);
            Assert.Contains("Monster: Spewer  (8/8)", Host.Screen);
            Assert.Contains("Model: CUSTOM (fallback)", Host.Screen);
            // An unknown monster name still yields a visual, marked as the fallback.
            Assert.True(MonsterVisual.Create(Host.Me, "Nobody", 1f).IsFallback);
        }

        [Fact]
        public void TheChoiceScreenPicksTheMonsterAtOnce()
        {
            Host.Start();
            Plugin.TestMode.Value = true;
            Host.Press(Key.F8);
            // Picking Clown in the menu preselects it, so the choice screen opens with Clown
            // already applied.
            Host.Click("Clown");
            Host.Click("START ROUND");
            Assert.Contains("CHOOSE YOUR MONSTER", Host.Screen);
            Assert.Contains("Huntsman\n★ Shot", Host.Screen);
            Assert.Equal("Clown", Monster.MonsterName);
            // Each selection on the choice screen replaces the monster at once, before Enter
            // confirms.
            Host.Click("Huntsman");
            Assert.Equal("Huntsman", Monster.MonsterName);
            // RightArrow steps to the next catalog entry, from Huntsman to Peeper.
            Host.Press(Key.RightArrow);
            Assert.Equal("Peeper", Monster.MonsterName);
            Host.Press(Key.S);
            Assert.Equal("Spewer", Monster.MonsterName);
            Host.Press(Key.Enter);
            Assert.DoesNotContain("CHOOSE YOUR MONSTER", Host.Screen);
            Assert.Contains("[C] change monster", Host.Screen);
            Host.Press(Key.C);
            // One frame must pass before the reopened choice screen appears on Host.Screen.
            Host.Frames(1);
            Assert.Contains("CHOOSE YOUR MONSTER", Host.Screen);
            Host.Click("Random monster");
            Host.Click("Done");
            Assert.DoesNotContain("CHOOSE YOUR MONSTER", Host.Screen);
        }

        [Fact]
        public void TheHuntIsInThirdPersonWithTheAbilityBarAndTouchKills()
        {
            Host.TestRound("Clown");
            Assert.Contains("The monster is loose!", Host.Screen);
            Assert.Contains("Camera: third person ", Host.Screen);
            Assert.True(ThirdPersonCamera.Working);
            // In third person the main camera still reports the eye position at 1.6 m above the
            // origin.
            Assert.Equal(new Vector3(0f, 1.6f, 0f), Camera.main.transform.position);
            Assert.Contains("LMB\nAttack\nRMB | R\nEcho\nMMB | F\n★ Laser\nV\nCamera", Host.Screen);
            // V toggles the camera mode. Each switch is given two frames before the screen is
            // read.
            Host.Press(Key.V);
            Host.Frames(2);
            Assert.Contains("Camera: first person", Host.Screen);
            Host.Press(Key.V);
            Host.Frames(2);
            Assert.Contains("Camera: third person ", Host.Screen);

            // Dummy 2 sits at z 5, so this places the seeker 0.8 m away, close enough for touch to
            // kill it.
            PlayerController.instance.Teleport(new Vector3(0f, 0f, 4.2f));
            Host.Frames(1);
            Assert.Contains("Dummy 2 got eaten!", Host.Screen);
            Assert.Equal(3, Dummies.Length);
        }

        // Turns the view so that the monster's aim (muzzle to the floor point the view looks at) runs through p.
        private static void AimThrough(Vector3 p)
        {
            // A frame first so MuzzlePosition reflects the current pose.
            Host.Frames(1);
            var m = Monster.MuzzlePosition;
            // Scales the muzzle-to-p step until y reaches 0. With the muzzle at 2 m and p at 0.9
            // m, the factor is 2 / 1.1 ≈ 1.82.
            var q = m + (p - m) * (m.y / (m.y - p.y));
            var cam = Camera.main.transform.position;
            var flat = new Vector3(q.x - cam.x, 0f, q.z - cam.z);
            // Yaw comes from atan2(x, z), so 0° looks along +z. Pitch is positive when q is below
            // the camera, which means looking down.
            PlayerController.instance.Look(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, Mathf.Atan2(cam.y - q.y, flat.magnitude) * Mathf.Rad2Deg);
            // A second frame lets the new look direction take effect before the ability fires.
            Host.Frames(1);
        }

        /// <summary>
        /// Returns an empty string when no attack has been reported yet.
        /// </summary>
        private static string Overlay => Host.Screen.Split('\n').FirstOrDefault(l => l.StartsWith("Last attack:")) ?? "";

        [Fact]
        public void TheAttackLungesAndKillsTheDummyInFrontOnly()
        {
            Host.TestRound("Clown");
            PlayerController.instance.Teleport(new Vector3(0f, 0f, 2.9f));
            Host.Press(Mouse.current.leftButton);
            // From z 2.9, Dummy 2 at z 5 is 2.1 m away, inside the 2.8 m range.
            Assert.Equal("Last attack: HIT Dummy 2 (2.1m)", Overlay);
            Assert.True(Monster.GetComponentInChildren<Animator>().IsTriggerSet("Attack"));

            PlayerController.instance.Teleport(new Vector3(0f, 0f, -2.9f));
            // The tests let 1.5 s pass before each further melee attack.
            Host.Seconds(1.5f);
            Host.Press(Mouse.current.leftButton);
            // Still facing +z, Dummy 4 at z −5 lies straight behind, so the angle is 180° and the
            // attack misses despite the 2.1 m distance.
            Assert.Equal("Last attack: missed – nearest Dummy 4: 2.1m (range 2.8m), angle 180° (max ~70°)", Overlay);
            // Three dummies remain because Dummy 2 was eaten by the first hit.
            Assert.Equal(3, Dummies.Length);

            foreach (var d in Dummies) d.Kill(Vector3.zero);
            Host.Seconds(1.5f);
            Host.Press(Mouse.current.leftButton);
            Assert.Equal("Last attack: missed – no dummies left", Overlay);
        }

        [Fact]
        public void TheRoarEchoesTheDummiesWithin15Metres()
        {
            Host.TestRound("Clown");
            Host.Press(Mouse.current.rightButton);
            Assert.Contains("ECHO: 4 hider(s) nearby", Host.Screen);
            // One ▲ marker is drawn per echoed hider.
            Assert.Equal(4, GUI.LastPass.Count(d => d.Text == "▲"));
            // At (20, 0, 20), every dummy in the radius-5 ring is at least about 23 m away, beyond
            // the 15 m echo.
            PlayerController.instance.Teleport(new Vector3(20f, 0f, 20f));
            Host.Seconds(8f);
            // R is the keyboard alternative to the right mouse button, per the ability bar,
            // pressed after an 8 s wait.
            Host.Press(Key.R);
            Assert.Contains("ECHO: nobody nearby", Host.Screen);
        }

        [Fact]
        public void TheGameLaserChargesThenKillsInItsBeamAndHurtsNobody()
        {
            Host.TestRound("Clown");
            var beam = Monster.GetComponentInChildren<SemiLaser>().lineRenderer;
            AimThrough(new Vector3(0f, 0.9f, 5f));
            Host.Press(Key.F);
            // No kill at 0.5 s but a kill by 0.7 s shows the laser charges before it damages.
            Host.Seconds(0.5f);
            Assert.Equal(4, Dummies.Length);
            Host.Seconds(0.2f);
            Assert.Equal("Last attack: LASER hit Dummy 2", Overlay);
            Assert.True(beam.enabled);
            // The beam turns off within the following 3 s.
            Host.Seconds(3f);
            Assert.False(beam.enabled);

            // Fired at the ground beside the seeker, the beam's hurt collider covers the seeker.
            Host.Seconds(10f);
            PlayerController.instance.Look(0f, 85f);
            Host.Press(Key.F);
            Host.Seconds(2f);
            // Health stays at 100, so the beam does not hurt its own seeker.
            Assert.Equal(100, Host.Me.playerHealth.health);
        }

        [Fact]
        public void AWallStopsTheLaserAndTheShot()
        {
            foreach (var monster in new[] { "Clown", "Huntsman" })
            {
                Host.TestRound(monster);
                PlayerController.instance.Teleport(new Vector3(0f, 0f, 12f));
                // F10 spawns a dummy 4 m along +z from the seeker, so it lands at z 16.
                Host.Press(Key.F10);
                Host.Frames(1);
                Assert.Equal(new Vector3(0f, 0f, 16f), Dummies.Last().transform.position);
                AimThrough(new Vector3(0f, 0.9f, 16f));
                Host.Press(Key.F);
                Host.Seconds(4f);
                // All five dummies survive both the Clown laser and the Huntsman shot.
                Assert.Equal(5, Dummies.Length);
            }
        }

        [Fact]
        public void TheShotKillsTheFirstDummyInLine()
        {
            Host.TestRound("Huntsman");
            PlayerController.instance.Teleport(new Vector3(0f, 0f, -9f));
            // From z −9, aiming at Dummy 4 (z −5) also puts Dummy 2 (z 5) on the same line. Only
            // the first one in line dies.
            AimThrough(new Vector3(0f, 0.9f, -5f));
            Host.Press(Key.F);
            Assert.Equal("Last attack: Shot: Dummy 4", Overlay);
            Assert.Equal(new[] { "Dummy 1", "Dummy 2", "Dummy 3" }, Dummies.Select(d => d.DummyName));
            // The shot leaves a visible tracer line named HNS_Tracer.
            Assert.Contains(Object.FindObjectsOfType<LineRenderer>(), l => l.name == "HNS_Tracer");
        }

        [Fact]
        public void SprintMakesTheSeeker2Point2TimesFasterFor3Seconds()
        {
            Host.TestRound("Robe");
            PlayerController.instance.Teleport(new Vector3(10f, 0f, 0f));
            Host.Press(Key.F);
            PlayerController.instance.Walk(Vector3.forward, 1f);
            Host.Seconds(1f);
            // One second of walking while sprinting covers 6.6 m.
            Assert.Equal(6.6f, Host.Me.transform.position.z, 1);
            // Another 2.5 s puts 3.5 s past the press, so the 3 s sprint is over.
            Host.Seconds(2.5f);
            PlayerController.instance.Walk(Vector3.forward, 1f);
            Host.Seconds(1f);
            // Unsprinted, the next second adds 3.0 m (9.6 − 6.6), and 6.6 / 3.0 gives the factor
            // 2.2.
            Assert.Equal(9.6f, Host.Me.transform.position.z, 1);
        }

        [Fact]
        public void TheLeapPushesTheSeekerAndKillsDummiesWhereItLands()
        {
            Host.TestRound("Headman");
            PlayerController.instance.Teleport(new Vector3(0f, 0f, -2f));
            Host.Press(Key.F);
            // Three frames after the press the seeker is already more than 0.3 m up.
            Host.Frames(3);
            Assert.True(Host.Me.transform.position.y > 0.3f);
            Host.Seconds(1.5f);
            // Starting from z −2, the leap carries the seeker past Dummy 2 at z 5 and back down to
            // the floor.
            Assert.True(Host.Me.transform.position.z > 5f);
            Assert.Equal(0f, Host.Me.transform.position.y, 2);
            Assert.Contains("[Test] Dummy 2 killed by leap", Host.Log);
            Assert.Equal(3, Dummies.Length);
        }

        [Fact]
        public void RevealMarksEveryDummyInViewWithNameAndDistanceFor5Seconds()
        {
            Host.TestRound("Peeper");
            PlayerController.instance.Teleport(new Vector3(0f, 0f, -9f));
            Host.Press(Key.F);
            // From z −9, Dummy 4 at z −5 is 4 m away and Dummy 2 at z 5 is 14 m away.
            Assert.Contains("Dummy 4  4m", Host.Screen);
            Assert.Contains("Dummy 2  14m", Host.Screen);
            // Waiting 5.1 s takes the reveal just past its 5 s span.
            Host.Seconds(5.1f);
            Assert.DoesNotContain("Dummy 4  4m", Host.Screen);
        }

        [Fact]
        public void TheThrownProjectileKillsTheDummyItReachesAndBurstsOnAWall()
        {
            Host.TestRound("Rugrat");
            Host.Press(Key.F);
            Host.Seconds(1f);
            // From the origin the throw reaches Dummy 2 at z 5 within a second.
            Assert.Equal("Last attack: Throw: Dummy 2", Overlay);

            PlayerController.instance.Teleport(new Vector3(0f, 0f, 12f));
            Host.Press(Key.F10);
            Host.Seconds(5f);
            Host.Press(Key.F);
            Host.Seconds(0.3f);
            // The projectile bursts between z 14 and 15, short of the dummy spawned at z 16.
            Assert.Contains(Object.FindObjectsOfType<Renderer>(), r => r.name == "Sphere" && r.transform.position.z > 14f && r.transform.position.z < 15f);
            Host.Seconds(1f);
            // The three ring survivors plus the spawned dummy make four, so the burst killed
            // nobody.
            Assert.Equal(4, Dummies.Length);
        }

        [Fact]
        public void TheShockwaveRingGrowsAndASecondPressInTheCooldownDoesNothing()
        {
            Host.TestRound("Bowtie");
            Host.Press(Key.F);
            Host.Seconds(0.3f);
            // After 0.3 s the shockwave sphere has grown beyond a scale of 5.
            Assert.Contains(Object.FindObjectsOfType<Renderer>(), r => r.name == "Sphere" && r.transform.localScale.x > 5f);
            Host.Press(Key.F);
            // The second press falls inside the cooldown, so "special pressed" is logged only
            // once.
            Assert.Single(Host.Log.Split('\n'), l => l.Contains("special pressed"));
        }

        [Fact]
        public void TestKeysCycleMonstersSpawnDummiesAndToggleTheOverlay()
        {
            Host.TestRound("Spewer");
            // F9 wraps from the last entry, Spewer, to the first, Bowtie.
            Host.Press(Key.F9);
            Assert.Equal("Bowtie", Monster.MonsterName);
            // Shift+F9 steps backward, wrapping from Bowtie to Spewer and then to Rugrat.
            Host.Press(Key.LeftShift, Key.F9);
            Assert.Equal("Spewer", Monster.MonsterName);
            Host.Press(Key.LeftShift, Key.F9);
            Assert.Equal("Rugrat", Monster.MonsterName);
            Host.Press(Key.F10);
            Host.Frames(1);
            Assert.Equal(5, Dummies.Length);
            // With the seeker at the origin, the spawned dummy lands 4 m along +z.
            Assert.Equal(new Vector3(0f, 0f, 4f), Dummies.Last().transform.position);
            // F11 hides the test overlay and a second press shows it again.
            Host.Press(Key.F11);
            Assert.DoesNotContain("=== TEST MODE ===", Host.Screen);
            Host.Press(Key.F11);
            Assert.Contains("=== TEST MODE ===", Host.Screen);
        }

        [Fact]
        public void TheRoundEndsOnTimeOnAbortAndWhenTheMonsterDies()
        {
            Host.TestRound("Clown");
            // The shorter round time applies to the rounds started afterwards.
            Plugin.RoundTime.Value = 5f;
            Host.Press(Key.F8);
            Host.Click("Abort round");
            Assert.Contains("Round aborted.", Host.Screen);
            // Aborting removes every dummy.
            Assert.Empty(Dummies);

            Host.Click("START ROUND");
            // 8.2 s leaves room for a 3 s hiding phase plus the 5 s round time.
            Host.Seconds(8.2f);
            Assert.Contains("The hiders survived and win!", Host.Screen);

            Host.Press(Key.F8);
            Host.Click("START ROUND");
            Host.Seconds(3.1f);
            // 150 damage exceeds the seeker's 100 health, and the round ends two frames later.
            Host.Me.playerHealth.Hurt(150, false, 0);
            Host.Frames(2);
            Assert.Contains("The monster (Player) is dead – the hiders win!", Host.Screen);
        }

        [Fact]
        public void TheAttackConeIsAbout70DegreesAndPointBlankHitsFromBehind()
        {
            Host.TestRound("Clown");
            // Dummy 2 at (0, 0, 5) is 2.5 m away here, at atan2(2.415, 0.647) ≈ 75° from +z. That
            // is within range but outside the cone.
            PlayerController.instance.Teleport(new Vector3(-2.415f, 0f, 4.353f));
            Host.Press(Mouse.current.leftButton);
            Assert.Equal("Last attack: missed – nearest Dummy 2: 2.5m (range 2.8m), angle 75° (max ~70°)", Overlay);
            // Also 2.5 m away, but at atan2(2.165, 1.25) ≈ 60°, inside the cone.
            PlayerController.instance.Teleport(new Vector3(-2.165f, 0f, 3.75f));
            Host.Seconds(1.5f);
            Host.Press(Mouse.current.leftButton);
            Assert.Equal("Last attack: HIT Dummy 2 (2.5m)", Overlay);
            // Dummy 4 at z −5 is 1.1 m away, well inside the range.
            PlayerController.instance.Teleport(new Vector3(0f, 0f, -6.1f));
            Host.Seconds(1.5f);
            Host.Press(Mouse.current.leftButton);
            Assert.Equal("Last attack: HIT Dummy 4 (1.1m)", Overlay);
        }

        [Fact]
        public void TheCatalogLeavesOutExcludedEnemiesAndSortsTheirSounds()
        {
            Host.Start();
            // Names come out in alphabetical order.
            Assert.Equal(new[] { "Bowtie", "Clown", "Headman", "Huntsman", "Peeper", "Robe", "Rugrat", "Spewer" }, MonsterCatalog.Entries.Select(e => e.Name));
            string Clips(System.Collections.Generic.List<AudioClip> clips) => string.Join(",", clips.Select(c => c.name));
            // The lowercase name still finds Huntsman.
            var huntsman = MonsterCatalog.Find("huntsman");
            Assert.Equal(("huntsman roar", "huntsman attack"), (Clips(huntsman.RoarClips), Clips(huntsman.AttackClips)));
            var robe = MonsterCatalog.Find("Robe");
            // Robe's attack clips repeat its roar clip.
            Assert.Equal(("robe roar", "robe roar"), (Clips(robe.RoarClips), Clips(robe.AttackClips)));
            var peeper = MonsterCatalog.Find("Peeper");
            // Peeper uses its idle clip as the roar and has one attack sound.
            Assert.Equal(("peeper idle", 1), (Clips(peeper.RoarClips), peeper.AttackSounds.Count));
            // Bowtie has no roar sounds, which is why it growls in the sound test.
            Assert.Empty(MonsterCatalog.Find("Bowtie").RoarSounds);
            Assert.True(MonsterCatalog.Find("Clown").HasLaser);
        }
    }
}
