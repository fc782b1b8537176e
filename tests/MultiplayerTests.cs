/*
 * Runs the host game in the test process against other players that join it over a local port, and
 * checks that rounds, specials, kills and scores reach every game. HostAs starts the host with a
 * config text and opens a room on a free port, and peers and other games built with that port then
 * join it. Place waits for a peer's avatar to appear on the host before moving it, so Avatar never
 * runs before the player exists. StartRound needs two living players and drives the host's F8
 * menu, and StartHunt also turns off the seeker's own monster choice so the round runs straight
 * into the hunt.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// A 2 second hide phase keeps StartHunt's wait for the hunt text short. HostAs passes this
        /// to Host.Start unless a test gives its own config, and with the empty config the default
        /// HideTime of 30 applies.
        /// </summary>
        private const string ShortRounds = "[Round]\nHideTime = 2\n";

        private static int HostAs(string name, string config = ShortRounds)
        {
            // The port is picked before the host opens its room and then returned, so every peer
            // made later in the test joins this same room.
            int port = Peer.FreePort();
            Host.Start(config, () =>
            {
                // The nickname is set before hosting, so the host's avatar carries this name when
                // Avatar looks players up by playerName.
                PhotonNetwork.NickName = name;
                PhotonNetwork.HostRoom(port);
            });
            return port;
        }

        /// <summary>
        /// First throws when no player has the name, which is why Place waits for the avatar before
        /// reading it.
        /// </summary>
        private static PlayerAvatar Avatar(string name) => SemiFunc.PlayerGetAll().First(p => p.playerName == name);

        /// <summary>Places a peer's avatar in this game once it is there.</summary>
        private static void Place(Peer peer, string name, Vector3 position)
        {
            // Waits in two steps: first until the host has the avatar at all, then, after the peer
            // sends the position, until the host shows it at exactly that spot.
            Host.Until(() => SemiFunc.PlayerGetAll().Any(p => p.playerName == name), name + "'s avatar");
            peer.Avatar(position);
            Host.Until(() => Avatar(name).transform.position == position, name + "'s place");
        }

        private static void StartRound(string seeker, string? monster = null)
        {
            // Living means not deadSet. With fewer than two the start is blocked, as the host's
            // own menu warns in the first test.
            Host.Until(() => SemiFunc.PlayerGetAll().Count(p => !p.deadSet) >= 2, "players");
            Host.Press(Key.F8);
            Host.Click(seeker);
            // With no monster given nothing is clicked, so the menu's current monster choice
            // stays.
            if (monster != null) Host.Click(monster);
            Host.Click("START ROUND");
        }

        private static void StartHunt(string seeker, string? monster = null)
        {
            // With this setting off the seeker gets no choice screen, so the hunt starts by itself
            // after the hide phase. The value is not set back here.
            Plugin.SeekerChoosesMonster.Value = false;
            StartRound(seeker, monster);
            Host.Until(() => Host.Screen.Contains("Hunt: "), "the hunt");
        }

        [Fact]
        public void OnlyTheHostStartsRoundsAndOnlyWithTwoLivingPlayers()
        {
            // Alone in the room, the menu shows the two-player warning and draws START ROUND
            // disabled.
            int port = HostAs("Alice");
            Host.Press(Key.F8);
            Assert.Contains("At least 2 living players are needed.", Host.Screen);
            Assert.Contains(GUI.LastPass, d => d.Text == "START ROUND" && !d.Enabled);

            port = Peer.FreePort();
            // A separate session now hosts as Carol on a new port and this game joins it as Bob,
            // so the game under test is not the master: it sees the menu and the scores but gets
            // no start button.
            var master = Session.Host(port, "Carol");
            Host.Start("", () =>
            {
                PhotonNetwork.NickName = "Bob";
                PhotonNetwork.JoinRoom("127.0.0.1", port);
            });
            Host.Press(Key.F8);
            Assert.Contains("Only the host can start a round.", Host.Screen);
            Assert.Contains("Scores\n(no scored round yet)", Host.Screen);
            Assert.DoesNotContain("START ROUND", Host.Screen);
            master.Close();
        }

        [Fact]
        public void TheRoundReachesEveryGameAndTheSeekersChoiceFollows()
        {
            // With the empty config the defaults hold: the seeker picks their own monster and
            // hiding lasts 30 seconds, long enough for the checks and the choice below.
            int port = HostAs("Alice", "");
            using var bob = new OtherGame("Bob", port);
            StartRound("Bob", "Clown");
            Host.Until(() => Host.Screen.Contains("HIDE! Bob is the Clown – "), "the hiders' banner");
            Assert.Contains("★ Special: Laser – Fires a laser", Host.Screen);
            // Bob's body renderers are read once. They are hidden while he is the monster, with
            // the MonsterVisual at his position, and the same list is checked again after the
            // abort.
            var body = Avatar("Bob").playerAvatarVisuals.meshParent.GetComponentsInChildren<Renderer>();
            Assert.All(body, r => Assert.False(r.enabled));
            Assert.Equal(Avatar("Bob").transform.position, Object.FindObjectOfType<MonsterVisual>().transform.position);

            // Bob's own game shows the choice screen, and picking Huntsman there changes the
            // banner on the host from Clown to Huntsman.
            bob.UntilScreen("YOU ARE THE MONSTER");
            Assert.Contains("CHOOSE YOUR MONSTER", bob.Screen());
            bob.Do("click Huntsman");
            Host.Until(() => Host.Screen.Contains("HIDE! Bob is the Huntsman – "), "the choice");

            Host.Press(Key.F8);
            Host.Click("Abort round");
            // Aborting shows Bob's body again, and the message reaches Bob's game as well.
            Assert.Contains("Round aborted.", Host.Screen);
            Assert.All(body, r => Assert.True(r.enabled));
            bob.UntilScreen("Round aborted.");
        }

        [Fact]
        public void TheSeekersAttackAndTouchKillOnTheHostScoreAndResetEverywhere()
        {
            int port = HostAs("Alice");
            using var bob = new OtherGame("Bob", port);
            // Carol is a plain peer that only reports its avatar, while Bob is a whole game driven
            // by text commands.
            using var carol = new Peer("Carol", port);
            // Carol stands far off at (10, 0, 10), so Bob's first attack near the origin can reach
            // only Alice.
            Place(carol, "Carol", new Vector3(10f, 0f, 10f));
            StartHunt("Bob");
            // Bob moves to (0, 0, 2) and turns to yaw 180, facing back toward the origin 2 m away,
            // inside the default attack range of 2.8 m.
            bob.Do("move 0 0 2");
            bob.Do("look 180 0");
            bob.Do("wait 0.5");
            bob.Do("mouse left");
            Host.Until(() => Host.Me.deadSet, "Alice's death");
            Assert.Equal(0, Host.Me.playerHealth.health);
            Assert.Contains("Alice got eaten!", Host.Screen);
            bob.UntilScreen("Alice got eaten!");

            // Bob steps to (10, 0, 10.5), 0.5 m from Carol and within the default touch range of 1
            // m, so the host kills Carol without an attack.
            bob.Do("move 10 0 10.5");
            Host.Until(() => Host.Screen.Contains("Carol got eaten!"), "the touch kill");
            // Carol's peer then reports its own avatar dead, and with both hiders out the seeker
            // wins.
            carol.Avatar(new Vector3(10f, 0f, 10f), dead: true);
            Host.Until(() => Host.Screen.Contains("Bob (monster) wins!"), "the seeker's win");
            // Bob gets +2 for his two catches, Carol, out last, gets 2, and Alice, out first, gets
            // 0. Bob's game shows the same entries indented.
            Assert.Contains("Scores\n1. Bob  (monster)\n+2\n2\n2. Carol\n+2\n2\n3. Alice\n+0\n0", Host.Screen);
            bob.UntilScreen("1. Bob  (monster)\n  +2\n  2");

            Host.Press(Key.F8);
            // The menu lists running totals one per line. Resetting on the host also clears Bob's
            // list, which his F8 menu then shows as empty.
            Assert.Contains("1. Bob  2\n2. Carol  2\n3. Alice  0", Host.Screen);
            Host.Click("Reset scores");
            bob.Do("key F8");
            bob.UntilScreen("(no scored round yet)");
        }

        /// <summary>
        /// The hiders' red overlay is a drawn texture with red 0.8, no green and some alpha.
        /// </summary>
        private static bool RedFlash => GUI.LastPass.Any(d => d.Kind == "texture" && d.Color.r == 0.8f && d.Color.g == 0f && d.Color.a > 0f);

        [Fact]
        public void TheEchoAndTheSpecialsReachTheHiders()
        {
            int port = HostAs("Alice");
            using var bob = new OtherGame("Bob", port);
            StartHunt("Bob", "Bowtie");
            // Bob, 3 m away, uses the echo on the right mouse button, the default RoarBinding.
            // Alice's screen gets the warning and the red flash, and Bob's gets the count of
            // hiders nearby.
            bob.Do("move 0 0 3");
            bob.Do("wait 0.3");
            bob.Do("mouse right");
            Host.Until(() => Host.Screen.Contains("ECHOED! The monster knows which direction you're in.") && RedFlash, "the echo");
            bob.UntilScreen("ECHO: 1 hider(s) nearby");
            // F fires the special beside its binding, which the HUD shows as "G | F" in
            // RulesTests. Bowtie's special stuns Alice.
            bob.Do("key F");
            Host.Until(() => Host.Screen.Contains("Stunned!"), "the stun");
            // While stunned, a one-second walk covers 0.75 m, a quarter of the 3 m that an
            // unhindered one-second walk covers in RulesTests.
            PlayerController.instance.Walk(Vector3.right, 1f);
            Host.Seconds(1f);
            Assert.Equal(0.75f, Host.Me.transform.position.x, 2);

            Host.Press(Key.F8);
            Host.Click("Abort round");
            Host.Press(Key.F8);
            // Peeper's special brings the see-through-walls warning and the red flash.
            StartHunt("Bob", "Peeper");
            bob.Do("key F");
            Host.Until(() => Host.Screen.Contains("The monster sees you through walls!") && RedFlash, "the reveal");

            Host.Press(Key.F8);
            Host.Click("Abort round");
            Host.Press(Key.F8);
            StartHunt("Bob", "Clown");
            // Bob at (0, 0, 4) turns to yaw 90, facing east, so the laser's second point lies
            // beyond x = 5 and Alice lives. Turning with "look 180 15" then brings the beam onto
            // her.
            bob.Do("move 0 0 4");
            bob.Do("look 90 0");
            bob.Do("wait 0.5");
            bob.Do("key F");
            var beam = Object.FindObjectOfType<MonsterVisual>().GetComponentInChildren<SemiLaser>().lineRenderer;
            Host.Until(() => beam.enabled && beam.GetPosition(1).x > 5f, "the beam to the east");
            Assert.False(Host.Me.deadSet);
            bob.Do("look 180 15");
            Host.Until(() => Host.Me.deadSet, "the beam turned onto Alice");
        }

        [Fact]
        public void TheRoundEndsOnTimeWhenTheMonsterDiesAndSilentlyWhenItsGameLeavesOrTheLevelCloses()
        {
            // One second of hiding and two of hunting, so the first round soon ends on time with
            // the hiders winning. The second ends when Dave's peer reports Dave dead.
            int port = HostAs("Alice", "[Round]\nHideTime = 1\nRoundTime = 2\n");
            using var dave = new Peer("Dave", port);
            Place(dave, "Dave", new Vector3(20f, 0f, 20f));
            StartHunt("Dave");
            Host.Until(() => Host.Screen.Contains("The hiders survived and win!"), "the time out");
            StartHunt("Dave");
            dave.Avatar(new Vector3(20f, 0f, 20f), dead: true);
            Host.Until(() => Host.Screen.Contains("The monster (Dave) is dead – the hiders win!"), "the monster's death");

            // Sixty seconds of hunt, so neither of the next rounds can end on time before the
            // level unloads or Erin leaves.
            Plugin.RoundTime.Value = 60f;
            // Erin is not in a using block because the test disposes her mid-round to make her
            // leave.
            var erin = new Peer("Erin", port);
            Place(erin, "Erin", new Vector3(-20f, 0f, 20f));
            StartHunt("Erin");
            // Unloading the level must end the round within two frames and show no abort message.
            LevelLoader.Unload();
            Host.Frames(2);
            Assert.False(HideAndSeekManager.Instance!.RoundActive);
            Assert.DoesNotContain("Round aborted.", Host.Screen);
            LevelLoader.Load();
            StartHunt("Erin");
            // Erin, the seeker, leaving also ends the round, again without the abort message.
            erin.Dispose();
            Host.Until(() => !HideAndSeekManager.Instance.RoundActive, "the end without Erin");
            Assert.DoesNotContain("Round aborted.", Host.Screen);
        }

        [Fact]
        public void MessagesFromPlayersWhoMayNotSendThemAreIgnored()
        {
            int port = HostAs("Alice");
            using var mallory = new Peer("Mallory", port);
            using var trent = new Peer("Trent", port);
            Place(mallory, "Mallory", new Vector3(5f, 0f, 5f));
            Place(trent, "Trent", new Vector3(-5f, 0f, 5f));
            // Mallory is neither host nor seeker and raises event 147 with this payload, and the
            // host must still have no round afterwards.
            mallory.Raise(147, new object[] { "HNSM", 1, mallory.ViewId, 1f, 60f, 1f, true, false, false, 1f, new[] { 1001 }, "Clown", 2.8f, false });
            Host.RealSeconds(0.5f);
            Assert.False(HideAndSeekManager.Instance!.RoundActive);

            StartHunt("Trent");
            // The same payload comes first from Mallory, who is not the seeker, and is ignored
            // with a log line. It then comes from Trent, the seeker, and kills Alice.
            var attack = new object[] { "HNSM", 4, new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) };
            mallory.Raise(147, attack);
            Host.RealSeconds(0.5f);
            Assert.False(Host.Me.deadSet);
            Assert.Contains("[Monster] attack ignored (sender 2 is seeker: False", Host.Log);
            trent.Raise(147, attack);
            Host.Until(() => Host.Me.deadSet, "the seeker's attack");
        }

        [Fact]
        public void ScoresGivePlacesByCatchOrderAndAPointPerCatchToTheSeeker()
        {
            // One second of hiding and four of hunting, so the round ends on time with Kim still
            // alive.
            int port = HostAs("Alice", "[Round]\nHideTime = 1\nRoundTime = 4\n");
            var names = new[] { "Hank", "Ivy", "Jon", "Kim" };
            var hiders = names.Select(n => new Peer(n, port)).ToArray();
            // Hank, Ivy, Jon and Kim stand 5 m apart on z = 10, at x = 5, 10, 15 and 20.
            for (int i = 0; i < 4; i++) Place(hiders[i], names[i], new Vector3(5f + 5f * i, 0f, 10f));
            StartHunt("Alice");
            // Hank's peer reports his death, which makes him the first out.
            hiders[0].Avatar(new Vector3(5f, 0f, 10f), dead: true);
            Host.Until(() => Avatar("Hank").deadSet, "Hank out first");

            // Alice, the seeker, stands at (10, 0, 8), 2 m from Ivy and inside the default 2.8 m
            // attack range, and attacks with the left mouse button.
            PlayerController.instance.Teleport(new Vector3(10f, 0f, 8f));
            Host.Press(Mouse.current.leftButton);
            Host.Until(() => Host.Screen.Contains("Ivy got eaten!"), "the seeker's catch");
            // Ivy and Jon go out in the same frame.
            hiders[1].Avatar(new Vector3(10f, 0f, 10f), dead: true);
            // Ivy's peer also sends Jon's death under Jon's view id, so both deaths arrive
            // together. The 300 ms of real time let them arrive before the single frame that
            // handles them.
            hiders[1].Avatar(new Vector3(15f, 0f, 10f), dead: true, viewId: hiders[2].ViewId);
            System.Threading.Thread.Sleep(300);
            Host.Frames(1);
            Assert.True(Avatar("Jon").deadSet);
            Host.Until(() => Host.Screen.Contains("The hiders survived and win!"), "the time out");
            // Kim, never caught, gets the most. Ivy and Jon, out in the same frame, get the same
            // +3. Alice gets +1 for catching Ivy, the only catch made by the seeker, and Hank,
            // first out, gets 0.
            Assert.Contains("Scores\n1. Kim\n+4\n4\n2. Ivy\n+3\n3\n3. Jon\n+3\n3\n4. Alice  (monster)\n+1\n1\n5. Hank\n+0\n0", Host.Screen);
            // The hiders were made outside using blocks, so they are disposed here.
            foreach (var h in hiders) h.Dispose();
        }
    }
}
