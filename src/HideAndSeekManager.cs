/*
 * Runs a hide-and-seek round where one player is a monster seeker, through a hiding phase and then
 * a hunting phase. Send packs each action into a tagged event that Handle applies on every client,
 * sender included, or applies directly outside a multiplayer room; only the host sends kills,
 * round ends and scores. Update switches phases and runs the per-frame ticks, and OnGUI draws the
 * HUD, the seeker's monster picker and the host menu. OnStart sets the shared round state,
 * EndRoundLocal clears it, and test mode puts local dummies in place of hiders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    /// <summary>Phase of a round.</summary>
    internal enum Phase { None, Hiding, Hunting }

    /// <summary>How a round ended.</summary>
    internal enum Winner { Seeker, Hiders, MonsterDied, Aborted }

    /// <summary>Round flow, monster, combat, test mode and all UI.</summary>
    public class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Assigned in Awake to the instance being woken; nothing in this class ever clears it.
        /// </summary>
        public static HideAndSeekManager? Instance { get; private set; }

        /// <summary>
        /// None means no round is running. OnStart sets Hiding, Update moves Hiding to Hunting when
        /// _phaseEndTime passes, and EndRoundLocal returns it to None.
        /// </summary>
        internal Phase Phase { get; private set; } = Phase.None;
        internal bool RoundActive => Phase != Phase.None;
        /// <summary>
        /// Set by OnStart from the view id in the start message and reset to null by EndRoundLocal;
        /// most per-frame work stops when it is null.
        /// </summary>
        internal PlayerAvatar? Seeker { get; private set; }
        /// <summary>
        /// Copied from the start message so every client holds the host's setting for this round,
        /// not its own config value.
        /// </summary>
        internal bool SeekerInvincibleThisRound { get; private set; }

        /// <summary>
        /// True in singleplayer as well, so the host-only hit tests and round checks also run when
        /// playing alone.
        /// </summary>
        private static bool IsHost => !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Time.time at which the current phase ends: during Hiding it triggers the switch to
        /// Hunting, during Hunting it makes the host end the round as a hiders' win.
        /// </summary>
        private float _phaseEndTime;
        /// <summary>
        /// The values from here down are copied from MsgStart, so every client runs the round with
        /// the host's settings instead of its own config.
        /// </summary>
        private float _roundHuntTime;
        private float _roundSpeed = 1f;
        private bool _roundInfStamina;
        private bool _roundBlind;
        /// <summary>
        /// Horizontal reach of the attack key, checked by HostHandleAttack; overwritten by OnStart
        /// from the host's AttackRange setting.
        /// </summary>
        private float _roundAttackRange = 2.8f;
        /// <summary>
        /// View ids of everyone who started the round as a hider; it records membership only, so
        /// aliveness is checked separately by AliveHiders.
        /// </summary>
        private readonly HashSet<int> _hiderViewIds = new HashSet<int>();
        /// <summary>
        /// Local view preference flipped by the view key and reset from config at each round start;
        /// only the seeker's client uses it.
        /// </summary>
        private bool _thirdPerson = true;

        // local monster
        private MonsterVisual? _monster;
        /// <summary>
        /// Name reported by the created visual, or the requested name when no visual could be
        /// created; used to mark the selected card and for test cycling.
        /// </summary>
        private string _monsterName = "";
        /// <summary>
        /// Time.time stamps: attack and roar can fire again once these pass, and while _lungeUntil
        /// is ahead the seeker moves 1.8 times faster.
        /// </summary>
        private float _attackReadyAt, _roarReadyAt, _lungeUntil;
        /// <summary>
        /// Kept from the start message so a monster switched mid-round (choice or test cycling) is
        /// built at the same scale.
        /// </summary>
        private float _roundScale = 1f;
        /// <summary>
        /// Created in Awake from the configured bindings, with fixed fallbacks; null only before
        /// Awake has run.
        /// </summary>
        private InputAction? _attackAction, _roarAction, _viewAction, _specialAction;
        /// <summary>
        /// Special ability cooldown end; TriggerSpecial sets it locally on the seeker's client at
        /// the moment of the press.
        /// </summary>
        private float _specialReadyAt;

        // monster choice & abilities
        private float _hideDuration = 30f;
        /// <summary>
        /// Whether the seeker may pick the monster during Hiding; Handle rejects MsgChoose when
        /// this is false.
        /// </summary>
        private bool _roundSeekerChooses;
        /// <summary>
        /// Local only: whether this client shows the full-screen monster picker; OnStart opens it
        /// only on the seeker's own client.
        /// </summary>
        private bool _choiceOpen;
        private Vector2 _choiceScroll;
        private GUIStyle? _cardStyle, _cardSelStyle, _chTitle, _chBody, _chBtn, _chBtnMain;
        /// <summary>
        /// One 1x1 texture per colour, so the menu and picker styles do not create a new texture
        /// every time they are built.
        /// </summary>
        private readonly Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
        /// <summary>
        /// Thrown projectiles; each client simulates its own copies from the same MsgSpecial, and
        /// only the host's copies can kill.
        /// </summary>
        private readonly List<Projectile> _projectiles = new List<Projectile>();
        /// <summary>
        /// Seconds between the laser message and the first beam frame; no hits are tested while
        /// charging.
        /// </summary>
        private const float LaserCharge = 0.6f;
        /// <summary>
        /// -1 means no laser; otherwise the beam starts once _laserChargeUntil passes and runs
        /// until _laserEndTime.
        /// </summary>
        private float _laserChargeUntil = -1f;
        private float _laserEndTime = -1f;
        /// <summary>
        /// The seeker client writes its own crosshair aim here every frame; other clients take it
        /// from MsgAim updates.
        /// </summary>
        private Vector3 _laserAim = Vector3.forward;
        /// <summary>
        /// Counts down each frame while the laser is active; at zero it is reset to 0.1 s, so aim
        /// is sent about ten times per second.
        /// </summary>
        private float _aimSendTimer;
        /// <summary>
        /// Time.time stamps at which each effect ends; ClearAbilities zeroes them so nothing
        /// carries over between rounds.
        /// </summary>
        private float _sprintUntil, _revealUntil, _leapUntil, _stunUntil;
        /// <summary>
        /// Flat radius around the roar point that counts for the echo, and how long its arrows stay
        /// on screen.
        /// </summary>
        private const float EchoRange = 15f, EchoTime = 1.5f;
        private float _echoUntil;
        /// <summary>
        /// Positions captured at the moment of the roar; the arrows do not follow targets that move
        /// afterwards.
        /// </summary>
        private readonly List<Vector3> _echoTargets = new List<Vector3>();
        /// <summary>
        /// Runs on every client that accepts a MsgRoar. The seeker's client collects alive hiders
        /// and dummies within 15 m of the roar on the ground plane; any other client flashes red if
        /// its own alive player is that close. Height is ignored, so a hider 14 m away on a floor
        /// above counts while one 16 m away on the same floor does not.
        /// </summary>
        private void OnRoarEcho(Vector3 roarPos)
        {
            // Seeker's sonar: arrows point towards hiders that stayed close to the roar
            if (Seeker != null && GameRefs.IsLocal(Seeker))
            {
                // Drops the previous roar's targets so arrows only point at this roar's snapshot.
                _echoTargets.Clear();
                foreach (var h in AliveHiders())
                    if (FlatDistance(PlayerPos(h), roarPos) <= EchoRange) _echoTargets.Add(PlayerPos(h));
                foreach (var d in AliveDummies())
                    if (FlatDistance(d.transform.position, roarPos) <= EchoRange) _echoTargets.Add(d.transform.position);
                // Arrows are drawn by DrawEchoArrows until this time, 1.5 s from now.
                _echoUntil = Time.time + EchoTime;
                // The banner shows the target count, or a 'nothing found' text when the list
                // stayed empty.
                Banner(_echoTargets.Count > 0 ? L.EchoFound(_echoTargets.Count) : L.EchoNothing, new Color(1f, 0.6f, 0.3f), EchoTime);
                Plugin.Log.LogInfo($"[Monster] echo: {_echoTargets.Count} hider(s) within {EchoRange}m");
            }
            else
            {
                var local = GameRefs.LocalAvatar;
                // Dead hiders and players outside the range get no feedback from the roar.
                if (local != null && IsAlive(local) && FlatDistance(PlayerPos(local), roarPos) <= EchoRange)
                {
                    _flashUntil = Time.time + FlashTime; // hiders feel the roar: short red flash
                    Banner(L.Echoed, new Color(1f, 0.5f, 0.3f), 2f);
                }
            }
        }

        /// <summary>
        /// Draws one arrow per echo target on an ellipse around screen centre, pointing the way the
        /// seeker would have to turn. The offset to the target is rotated by the negative view yaw,
        /// so Atan2(x, z) is the angle measured clockwise from straight ahead. A target directly to
        /// the right gives 90 degrees and sits at centre plus radX pointing right; one behind gives
        /// 180 degrees and sits radY below centre pointing down.
        /// </summary>
        private void DrawEchoArrows(float sw, float sh, float u)
        {
            // Nothing to draw after the echo time or when the roar found no one.
            if (Time.time >= _echoUntil || _echoTargets.Count == 0) return;
            var cam = GameRefs.ViewTransform(Seeker);
            if (cam == null) return;
            var origin = SeekerPosition();
            float yaw = cam.eulerAngles.y;
            // Runs from 1 down to 0 over the echo time.
            float t = (_echoUntil - Time.time) / EchoTime;
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(54 * u), fontStyle = FontStyle.Bold };
            var screenC = new Vector2(sw / 2f, sh / 2f);
            // Ellipse radii as fractions of the screen so arrows stay inside on any aspect ratio.
            float radX = sw * 0.4f, radY = sh * 0.38f;
            foreach (var target in _echoTargets)
            {
                Vector3 rel = Quaternion.Euler(0, -yaw, 0) * (target - origin);
                float ang = Mathf.Atan2(rel.x, rel.z);
                // GUI y grows downwards, so the cosine is negated to put forward targets above
                // centre.
                Vector2 p = screenC + new Vector2(Mathf.Sin(ang) * radX, -Mathf.Cos(ang) * radY);
                // The rotation is applied to GUI.matrix, so the old matrix is restored after each
                // arrow; otherwise every later GUI call in this frame would be rotated too.
                var oldMat = GUI.matrix;
                GUIUtility.RotateAroundPivot(ang * Mathf.Rad2Deg, p);
                // Clamp01(t * EchoTime) is the seconds left capped at one, so arrows stay opaque
                // until the last second and then fade; the sine pulse scales alpha between 0.5 and
                // 1.0.
                GUI.color = new Color(1f, 0.55f, 0.2f, Mathf.Clamp01(t * EchoTime) * (0.75f + 0.25f * Mathf.Sin(Time.time * 14f)));
                GUI.Label(new Rect(p.x - 40 * u, p.y - 40 * u, 80 * u, 80 * u), "▲", style);
                GUI.matrix = oldMat;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// None when no monster visual exists, which TriggerSpecial reports as 'no special'.
        /// </summary>
        private AbilityType CurrentAbility => _monster != null ? _monster.Ability : AbilityType.None;

        /// <summary>
        /// Called on the seeker's client from the special key. The cooldown starts here at the
        /// press, before any client has handled the message. The laser sends only its aim because
        /// every client computes the beam from its own monster's muzzle; other abilities send their
        /// type, origin and aim.
        /// </summary>
        private void TriggerSpecial()
        {
            var ab = CurrentAbility;
            if (ab == AbilityType.None)
            {
                Banner(L.NoSpecial, Color.white, 1.5f);
                return;
            }
            // Presses during the cooldown are ignored without a banner.
            if (Time.time < _specialReadyAt) return;
            _specialReadyAt = Time.time + Abilities.Cooldown(ab);
            Plugin.Log.LogInfo($"[Monster] special pressed: {ab}");
            // laser has its own network message (sustained beam)
            if (ab == AbilityType.Laser)
            {
                Send(MsgLaser, LocalAimDirection());
                return;
            }
            // Without a monster visual the origin falls back to 1.5 m above the seeker's ground
            // position.
            Vector3 origin = _monster != null ? _monster.MuzzlePosition : SeekerPosition() + Vector3.up * 1.5f;
            Send(MsgSpecial, (int)ab, origin, LocalAimDirection());
        }

        /// <summary>
        /// Applied on every client for an accepted MsgSpecial: effects play everywhere, while hit
        /// tests run only on the host. mine is true only on the seeker's own client, which alone
        /// applies its movement and view effects.
        /// </summary>
        private void OnSpecial(AbilityType ability, Vector3 origin, Vector3 dir)
        {
            bool mine = Seeker != null && GameRefs.IsLocal(Seeker);
            // A near-zero direction from a malformed message becomes world forward so later casts
            // have a usable direction.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            var usedByMsg = L.AbilityUsedByMonster(ability);
            // Only the other players get the 'used by monster' banner, and only when a text exists
            // for that ability.
            if (!mine && !string.IsNullOrEmpty(usedByMsg)) Banner(usedByMsg, Abilities.UnityColor(ability), 2f);
            switch (ability)
            {
                case AbilityType.Shot:
                {
                    // The visible tracer stops at the first non-player surface within 60 m, and
                    // that distance is handed to the host so hiders behind the wall are out of
                    // reach.
                    var hit = RayToWall(origin, dir, 60f, out float maxDist);
                    Effects.Tracer(origin, hit, Abilities.UnityColor(ability), 0.07f, 0.35f);
                    if (_monster != null) _monster.PlayAttack();
                    if (IsHost) HostShotHits(origin, dir, maxDist);
                    break;
                }
                case AbilityType.Sprint:
                    // Only the seeker's timer matters: LocalSeekerTick multiplies its speed by 2.2
                    // while it runs.
                    if (mine) _sprintUntil = Time.time + Abilities.Duration(ability);
                    if (_monster != null) _monster.PlayRoar();
                    break;
                case AbilityType.Leap:
                    // Set on every client, but only the host reads it in AbilityTick to kill
                    // anyone the leaping seeker lands near.
                    _leapUntil = Time.time + Abilities.Duration(ability);
                    if (_monster != null) _monster.PlayAttack();
                    // Only the seeker's client owns the PlayerController that DoLeap pushes.
                    if (mine) DoLeap(dir);
                    break;
                case AbilityType.Reveal:
                    // The seeker gets the marker overlay; everyone else gets the short red flash
                    // instead.
                    if (mine) _revealUntil = Time.time + Abilities.Duration(ability);
                    else _flashUntil = Time.time + FlashTime; // hiders feel the scan
                    if (_monster != null) _monster.PlayRoar();
                    break;
                case AbilityType.Throw:
                    // Starting velocity is 17 units along the aim plus 3.5 upward, so the
                    // projectile arcs and falls.
                    _projectiles.Add(new Projectile(origin, dir * 17f + Vector3.up * 3.5f, Abilities.UnityColor(ability)));
                    if (_monster != null) _monster.PlayAttack();
                    break;
                case AbilityType.Shockwave:
                {
                    // The wave is centred on the seeker's current position on this client, falling
                    // back to the sent origin without a seeker.
                    var center = Seeker != null ? PlayerPos(Seeker) : origin;
                    Effects.Shockwave(center + Vector3.up * 0.5f, 20f, Abilities.UnityColor(ability), 0.6f);
                    if (_monster != null) _monster.PlayRoar();
                    var lp = GameRefs.LocalAvatar;
                    // The visual ring has radius 20, but only a non-seeker whose alive player is
                    // within 10 m on the ground plane is stunned.
                    if (!mine && lp != null && IsAlive(lp) && FlatDistance(PlayerPos(lp), center) < 10f)
                    {
                        _stunUntil = Time.time + Abilities.Duration(ability);
                        Banner(L.Stunned, Abilities.UnityColor(ability), 2f);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Flattens the aim so the leap is always horizontal, falling back to world forward when
        /// aiming straight up or down. If the MoveForce call through Compat reports failure, a 0.8
        /// s lunge speed boost is used instead; the upward impulse of 6 plus 4 along the aim is
        /// attempted either way.
        /// </summary>
        private void DoLeap(Vector3 dir)
        {
            var flat = new Vector3(dir.x, 0f, dir.z);
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
            var controller = PlayerController.instance;
            if (!Compat.Call(controller, "MoveForce", flat, 22f, 0.45f))
                _lungeUntil = Time.time + 0.8f;
            Compat.Call(controller, "ForceImpulse", Vector3.up * 6f + flat * 4f);
        }

        /// <summary>
        /// Per-frame work for the timed abilities on every client; kills and leap landings are
        /// decided only on the host.
        /// </summary>
        private void AbilityTick()
        {
            // projectiles fly (host validates hits, clients just animate)
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                var p = _projectiles[i];
                var before = p.Position;
                p.Step(Time.deltaTime);
                // Tests the segment covered this frame; a hit whose collider belongs to a player
                // or the monster does not count as a wall.
                bool wall = Physics.Linecast(before, p.Position, out var hit, ~0, QueryTriggerInteraction.Ignore) && !IsPlayerCollider(hit.collider);
                // Host hit checks run before removal, so a projectile still scores on the frame it
                // reaches a wall.
                if (IsHost && Phase == Phase.Hunting)
                    HostProjectileHits(p);
                // Projectiles also expire after 5 s of flight so misses that never touch anything
                // do not live forever.
                if (wall || p.Dead || p.Age > 5f)
                {
                    if (wall) Effects.Shockwave(hit.point, 1.5f, p.Color, 0.25f);
                    p.Destroy();
                    _projectiles.RemoveAt(i);
                }
            }
            // leap landing
            if (IsHost && Phase == Phase.Hunting && Time.time < _leapUntil && Seeker != null)
            {
                // During the whole leap window the host kills hiders within 2.4 m on the ground
                // plane and 2.5 m in height of the seeker's ground point; dummies only need the
                // flat range.
                var lp = SeekerPosition();
                foreach (var h in AliveHiders())
                    if (FlatDistance(lp, PlayerPos(h)) <= 2.4f && Mathf.Abs(PlayerPos(h).y - lp.y) < 2.5f) HostKill(h);
                foreach (var d in AliveDummies())
                    if (FlatDistance(lp, d.transform.position) <= 2.4f) KillDummy(d, lp, "leap");
            }
            // shockwave stun wears off
            if (Time.time < _stunUntil)
                Compat.Call(PlayerController.instance, "OverrideSpeed", 0.25f, 0.2f);
        }

        /// <summary>
        /// Called at round start and end so projectiles, timers and echo targets from one round
        /// never reach the next.
        /// </summary>
        private void ClearAbilities()
        {
            foreach (var p in _projectiles) p.Destroy();
            _projectiles.Clear();
            _sprintUntil = _revealUntil = _leapUntil = _stunUntil = _echoUntil = 0f;
            _echoTargets.Clear();
        }

        /// <summary>Cast against the world only; distance to first wall.</summary>
        private Vector3 RayToWall(Vector3 origin, Vector3 dir, float range, out float dist)
        {
            // Uses RaycastAll so player and monster colliders can be skipped and the nearest other
            // hit kept. With hits at 3 m on a player and 8 m on a wall, dist becomes 8 and the
            // returned point is 8 m along the ray; with no hit it stays at range.
            dist = range;
            foreach (var hit in Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Ignore))
            {
                if (IsPlayerCollider(hit.collider)) continue;
                if (hit.distance < dist) dist = hit.distance;
            }
            return origin + dir * dist;
        }

        /// <summary>
        /// Treats every target as a point 0.9 m above its feet and projects it onto the ray. A
        /// target counts when it lies between the origin and the current best distance and within
        /// 0.7 m of the ray; best shrinks on each hit, so only the nearest target is killed. For
        /// origin (0,1.5,0) aiming along +z, a hider at (0.5,0,10) is 0.78 m from the ray and
        /// missed.
        /// </summary>
        private void HostShotHits(Vector3 origin, Vector3 dir, float maxDist)
        {
            PlayerAvatar? hitPlayer = null;
            TestDummy? hitDummy = null;
            float best = maxDist;
            foreach (var h in AliveHiders())
            {
                var hp = PlayerPos(h) + Vector3.up * 0.9f;
                float along = Vector3.Dot(hp - origin, dir);
                if (along < 0f || along > best) continue;
                if (Vector3.Distance(origin + dir * along, hp) >= 0.7f) continue;
                // Choosing a player clears any earlier dummy so at most one target is hit.
                best = along; hitPlayer = h; hitDummy = null;
            }
            foreach (var d in AliveDummies())
            {
                var dp = d.transform.position + Vector3.up * 0.9f;
                float along = Vector3.Dot(dp - origin, dir);
                if (along < 0f || along > best) continue;
                if (Vector3.Distance(origin + dir * along, dp) >= 0.7f) continue;
                best = along; hitDummy = d; hitPlayer = null;
            }
            if (hitPlayer != null) HostKill(hitPlayer);
            if (hitDummy != null)
            {
                KillDummy(hitDummy, origin, "shot");
                // Only dummy hits update the test overlay's last-attack line.
                _lastAttackInfo = L.AbilityName(AbilityType.Shot) + ": " + hitDummy.DummyName;
            }
        }

        /// <summary>
        /// Called by the host each frame for each projectile: the first hider or dummy whose chest
        /// point is under 1.1 m away is hit. Marking the projectile Dead lets AbilityTick remove it
        /// this same frame, so one projectile kills at most one target.
        /// </summary>
        private void HostProjectileHits(Projectile p)
        {
            foreach (var h in AliveHiders())
            {
                if (Vector3.Distance(PlayerPos(h) + Vector3.up * 0.9f, p.Position) < 1.1f)
                {
                    HostKill(h);
                    p.Dead = true;
                    return;
                }
            }
            foreach (var d in AliveDummies())
            {
                if (Vector3.Distance(d.transform.position + Vector3.up * 0.9f, p.Position) < 1.1f)
                {
                    KillDummy(d, p.Position, "throw");
                    _lastAttackInfo = L.AbilityName(AbilityType.Throw) + ": " + d.DummyName;
                    p.Dead = true;
                    return;
                }
            }
        }

        /// <summary>Reveal ability: all alive hiders get a marker and their distance, seen on top of walls.</summary>
        private void DrawRevealMarkers(float u)
        {
            // Outside the reveal window nothing is drawn.
            if (Time.time >= _revealUntil) return;
            var cam = GameRefs.MainCamera;
            if (cam == null) return;
            var targets = new List<(Vector3 pos, string label)>();
            foreach (var h in AliveHiders()) targets.Add((PlayerPos(h) + Vector3.up * 1.9f, NameOf(h)));
            foreach (var d in AliveDummies()) targets.Add((d.transform.position + Vector3.up * 2f, d.DummyName));
            if (targets.Count == 0) return;
            // The original camera position is kept for the distance labels and restored at the
            // end.
            var camPos = cam.transform.position;
            // With the third-person camera working, the camera is shifted by its offset so
            // WorldToScreenPoint matches the view the player actually sees.
            if (ThirdPersonCamera.Working) cam.transform.position += ThirdPersonCamera.LastOffset;
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(16 * u) };
            var col = Abilities.UnityColor(AbilityType.Reveal);
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 8f);
            foreach (var (pos, label) in targets)
            {
                var sp = cam.WorldToScreenPoint(pos);
                // A non-positive depth means the point is behind the camera, which would otherwise
                // project mirrored onto the screen.
                if (sp.z <= 0) continue;
                // Converts from camera pixel space to screen space and flips y, because GUI
                // coordinates start at the top left.
                float px = sp.x * Screen.width / cam.pixelWidth;
                float py = Screen.height - sp.y * Screen.height / cam.pixelHeight;
                float s = 18 * u;
                // marker
                GUI.color = new Color(col.r, col.g, col.b, pulse);
                GUI.DrawTexture(new Rect(px - s / 2, py - s / 2, s, s), _white);
                GUI.color = Color.white;
                float dist = Vector3.Distance(camPos, pos);
                GUI.Label(new Rect(px - 120 * u, py + s * 0.6f, 240 * u, 40 * u), $"{label}  {dist:0}m", style);
            }
            // restore original camera position
            cam.transform.position = camPos;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws one slot for attack, roar, the special when the monster has one, and the camera
        /// toggle, centred at the bottom of the screen. A cooling slot shows dimmed colours, the
        /// seconds left, and a bar filling back up: with a 4 s cooldown and 1 s left it is 75
        /// percent wide. The camera slot uses readyAt 0, so it always shows as ready.
        /// </summary>
        private void DrawAbilityBar(float sw, float sh, float u)
        {
            var ab = CurrentAbility;
            var entries = new List<(string key, string label, float readyAt, float cd, Color col)>
            {
                (BindName(_attackAction), L.Attack, _attackReadyAt, Plugin.AttackCooldown.Value, new Color(1f, 0.35f, 0.3f)),
                (BindName(_roarAction), L.Roar, _roarReadyAt, Plugin.RoarCooldown.Value, new Color(1f, 0.6f, 0.3f)),
            };
            if (ab != AbilityType.None)
                entries.Add((BindName(_specialAction), "★ " + Abilities.Name(ab), _specialReadyAt, Abilities.Cooldown(ab), Abilities.UnityColor(ab)));
            entries.Add((BindName(_viewAction), L.Camera, 0f, 1f, new Color(0.7f, 0.7f, 0.75f)));

            float slotW = 170f * u, slotH = 64f * u, gap = 10f * u;
            // With four slots at u = 1 this is 4 × 170 + 3 × 10 = 710 pixels.
            float totalW = entries.Count * slotW + (entries.Count - 1) * gap;
            float x0 = (sw - totalW) / 2f, y0 = sh - slotH - 18f * u;
            var keyStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontSize = Mathf.RoundToInt(13 * u), fontStyle = FontStyle.Bold };
            var labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(18 * u), fontStyle = FontStyle.Bold, wordWrap = true };
            var cdStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontSize = Mathf.RoundToInt(13 * u) };
            foreach (var (key, label, readyAt, cd, col) in entries)
            {
                var slot = new Rect(x0, y0, slotW, slotH);
                float remaining = readyAt - Time.time;
                bool ready = remaining <= 0f;
                GUI.color = new Color(0.05f, 0.04f, 0.045f, 0.85f);
                GUI.DrawTexture(slot, _white);
                GUI.color = ready ? col : new Color(col.r, col.g, col.b, 0.35f);
                // Max(0.01, cd) keeps a zero cooldown setting from dividing by zero.
                GUI.DrawTexture(new Rect(slot.x, slot.yMax - 5f * u, slot.width * (ready ? 1f : 1f - Mathf.Clamp01(remaining / Mathf.Max(0.01f, cd))), 5 * u), _white);
                GUI.color = ready ? new Color(col.r, col.g, col.b, 0.9f) : new Color(1f, 1f, 1f, 0.4f);
                GUI.Label(new Rect(slot.x + 8 * u, slot.y + 4 * u, slot.width, 20 * u), key, keyStyle);
                GUI.color = ready ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.6f);
                GUI.Label(new Rect(slot.x + 4 * u, slot.y + 10 * u, slot.width - 8 * u, slot.height - 14 * u), label, labelStyle);
                GUI.color = Color.white;
                if (!ready) GUI.Label(new Rect(slot.x, slot.y, slot.width - 8 * u, slot.height - 8 * u), $"{remaining:0.0}s", cdStyle);
                x0 += slotW + gap;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Stunned players get a pulsing tint in the shockwave colour, alpha between 0.10 and 0.26.
        /// </summary>
        private void DrawStunOverlay(float sw, float sh)
        {
            if (Time.time >= _stunUntil) return;
            var col = Abilities.UnityColor(AbilityType.Shockwave);
            GUI.color = new Color(col.r, col.g, col.b, 0.18f + 0.08f * Mathf.Sin(Time.time * 12f));
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
            GUI.color = Color.white;
        }

        // ---- local flags ----
        private bool _menuOpen;
        /// <summary>
        /// Last time each Safe part logged an error, used to log each part at most once per 5 s.
        /// </summary>
        private readonly Dictionary<string, float> _errorLogged = new Dictionary<string, float>();

        // ---- test mode ----
        private readonly List<TestDummy> _dummies = new List<TestDummy>();
        /// <summary>
        /// True only for a round started with test mode on; it turns off scoring and the no-hiders
        /// end checks.
        /// </summary>
        private bool _roundTest;
        private int _dummyCounter;
        /// <summary>
        /// Raw presses counted on every client regardless of role, shown in the test overlay.
        /// </summary>
        private int _rawAttackPresses, _rawRoarPresses;
        private int _attackCount, _killCount;
        private GUIStyle? _debugStyle;
        private bool _debugOverlay = true;
        private string _lastError = "none", _lastAttackInfo = "-";

        // ---- scoreboard ----
        private readonly Dictionary<int, float> _hiderOutTime = new Dictionary<int, float>();
        /// <summary>
        /// Names and keys are captured at round start so scores can still be credited to players
        /// who leave before the end.
        /// </summary>
        private readonly Dictionary<int, string> _roundNames = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _roundKeys = new Dictionary<int, string>();
        /// <summary>
        /// Hiders the host ordered killed this round; its count becomes the seeker's points.
        /// </summary>
        private readonly HashSet<int> _seekerKilled = new HashSet<int>();
        /// <summary>
        /// -1 means no scoring is pending; HostSendScores resets it after sending, so a second call
        /// in the same round sends nothing.
        /// </summary>
        private int _roundSeekerId = -1;
        /// <summary>
        /// Running totals across rounds keyed by PlayerKey, so a player keeps points even with a
        /// new view id in the next round.
        /// </summary>
        private readonly Dictionary<string, int> _totals = new Dictionary<string, int>();
        private readonly Dictionary<string, string> _totalNames = new Dictionary<string, string>();
        /// <summary>
        /// Last scoreboard received from the host: parallel arrays in display order; readers
        /// bounds-check the shorter arrays.
        /// </summary>
        private string[] _sbNames = new string[0];
        private int[] _sbRound = new int[0], _sbTotal = new int[0];
        private bool[] _sbSeeker = new bool[0];
        private float _resultsUntil;
        private GUIStyle? _scoreStyle;

        // ---- seeker menu state (host picks monster + settings there) ----
        private readonly Dictionary<int, float> _killCooldown = new Dictionary<int, float>();
        /// <summary>
        /// Host menu choice; a value that no longer matches an alive player is reset to random by
        /// DrawSeekerColumn.
        /// </summary>
        private int _selectedViewId = -1;                // -1 = random seeker
        private string _selectedMonster = RandomMonster; // <random> or monster name
        private const string RandomMonster = "<random>";
        private Vector2 _menuScrollSeeker, _menuScrollMonster, _menuScrollRules;

        // ---- messages ----
        private const byte EventCode = 147;
        /// <summary>
        /// First element of every payload; Handle drops events with this code whose payload does
        /// not start with it.
        /// </summary>
        private const string Magic = "HNSM";
        /// <summary>
        /// Message type ids stored in the second payload element; their argument layouts are fixed
        /// by the casts in Handle.
        /// </summary>
        private const int MsgStart = 1, MsgKill = 2, MsgEnd = 3, MsgAttack = 4, MsgRoar = 5, MsgLaser = 6, MsgAim = 7, MsgChoose = 8, MsgScore = 9, MsgSpecial = 10;

        // ---- visuals ----
        private Texture2D? _white;
        /// <summary>
        /// Built on first use in OnGUI, because GUI.skin is only available there; font sizes are
        /// refreshed every frame.
        /// </summary>
        private GUIStyle? _bigStyle, _hudStyle, _smallStyle;
        private string _bannerText = "";
        private Color _bannerColor = Color.white;
        /// <summary>
        /// Only one banner exists at a time; every Banner call replaces the text, colour and
        /// expiry.
        /// </summary>
        private float _bannerUntil;
        /// <summary>
        /// Length of the red flash; its alpha shrinks linearly to zero over this time.
        /// </summary>
        private const float FlashTime = 0.6f;
        private float _flashUntil;
        /// <summary>
        /// Countdown that limits enemy despawning to once per second.
        /// </summary>
        private float _enemyTick;

        private void Awake()
        {
            // Makes this manager reachable through Instance and hooks the third-person camera
            // before any round starts.
            Instance = this;
            _white = Texture2D.whiteTexture;
            ThirdPersonCamera.Hook();
            _attackAction = MakeAction(Plugin.AttackBinding.Value, "<Mouse>/leftButton");
            _roarAction = MakeAction(Plugin.RoarBinding.Value, "<Mouse>/rightButton");
            // The Input System does not allow editing bindings of an enabled action, hence the
            // disable, add and enable; if anything fails, roar keeps only its configured binding.
            try
            {
                _roarAction.Disable();
                _roarAction.AddBinding("<Keyboard>/r");
                _roarAction.Enable();
            }
            catch { }
            _viewAction = MakeAction(Plugin.ToggleViewBinding.Value, "<Keyboard>/v");
            _specialAction = MakeAction(Plugin.SpecialBinding.Value, "<Mouse>/middleButton");
            // Same pattern: F is added as a second special key, and on failure only the configured
            // binding remains.
            try
            {
                _specialAction.Disable();
                _specialAction.AddBinding("<Keyboard>/f");
                _specialAction.Enable();
            }
            catch { }
        }

        /// <summary>
        /// A blank config value uses the fallback path; a binding string whose construction throws
        /// is also replaced by the fallback. The returned action is already enabled.
        /// </summary>
        private static InputAction MakeAction(string binding, string fallback)
        {
            InputAction a;
            try { a = new InputAction(binding: string.IsNullOrWhiteSpace(binding) ? fallback : binding); }
            catch { a = new InputAction(binding: fallback); }
            a.Enable();
            return a;
        }

        /// <summary>
        /// Registers for Photon event callbacks only while enabled, so a disabled manager receives
        /// no messages.
        /// </summary>
        private void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        private void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        // ------------------------------------------------------------------
        // Update loop
        // ------------------------------------------------------------------
        private void Update()
        {
            // The menu toggle works at any time, with or without a round.
            var kb = Keyboard.current;
            if (kb != null && kb[Plugin.MenuKey.Value].wasPressedThisFrame)
                _menuOpen = !_menuOpen;
            // The seeker's picker also counts as open UI, but only during Hiding on the seeker's
            // own client.
            bool uiOpen = _menuOpen || (_choiceOpen && RoundActive && Phase == Phase.Hiding && Seeker != null && GameRefs.IsLocal(Seeker));
            if (uiOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // also lock the game's own cursor manager and controls so the
                // game does not grab the mouse again right after the toggle
                Compat.Call(Compat.Static("CursorManager", "instance"), "Unlock", 0.2f);
                Compat.Call(PlayerController.instance, "InputDisable", 0.2f);
            }
            // Without a round the third-person camera is switched off and no round work runs.
            if (!RoundActive)
            {
                ThirdPersonCamera.Active = false;
                return;
            }
            // Losing the seeker player or leaving the level ends the round on this client alone,
            // with no banner and no message.
            if (Seeker == null || !InLevel())
            {
                EndRoundLocal(Winner.Aborted, false);
                return;
            }

            // Each client switches to Hunting by its own clock, with no message, and starts the
            // hunt deadline from that moment.
            if (Phase == Phase.Hiding && Time.time >= _phaseEndTime)
            {
                Phase = Phase.Hunting;
                _phaseEndTime = Time.time + _roundHuntTime;
                Banner(L.HuntStarted, new Color(1f, 0.2f, 0.2f), 3f);
                if (_monster != null) _monster.PlayRoar();
            }

            // Every part is wrapped in Safe so an exception in one does not stop the parts after
            // it.
            Safe("input", () =>
            {
                if (_attackAction != null && _attackAction.WasPressedThisFrame()) _rawAttackPresses++;
                if (_roarAction != null && _roarAction.WasPressedThisFrame()) _rawRoarPresses++;
            });
            // Test keys are ignored while the menu is open so menu typing cannot trigger them.
            if (_roundTest && !_menuOpen) Safe("test keys", TestKeys);
            Safe("choice keys", ChoiceKeys);
            Safe("seeker", LocalSeekerTick);
            Safe("laser", LaserTick);
            Safe("abilities", AbilityTick);
            // Only the host runs kills, round-end checks and scoring.
            if (IsHost) Safe("host", HostTick);
        }

        private void LocalSeekerTick()
        {
            // Camera values are computed on every client, but the rest of this method only runs on
            // the seeker's client.
            bool imSeeker = Seeker != null && GameRefs.IsLocal(Seeker);
            ThirdPersonCamera.Active = imSeeker && Phase == Phase.Hunting && _thirdPerson;
            float bodyH = _monster != null ? _monster.BodyHeight : 2f;
            // Keeps the camera clear of large monsters: with body height 4 the distance is at
            // least 5.9 and the height 2.7; with 2 they are 3.7 and 0.7.
            ThirdPersonCamera.Distance = Mathf.Max(Plugin.CameraDistance.Value, bodyH * 1.1f + 1.5f);
            ThirdPersonCamera.Height = Mathf.Clamp(bodyH - 1.3f, 0.6f, 3f);
            if (!imSeeker) return;

            if (_monster != null)
                _monster.SetBodyVisible(ThirdPersonCamera.Working); // own body visible only in 3rd person

            if (!Plugin.MonsterCanGrab.Value)
                Safe("grab", () => Compat.Set(Compat.Static("PhysGrabber", "instance"), "grabDisableTimer", 0.25f));

            var pc = PlayerController.instance;
            // During Hiding the seeker's input is disabled, renewed every frame, so they cannot
            // move or use keys until the hunt starts.
            if (Phase == Phase.Hiding)
            {
                Safe("freeze", () => Compat.Call(pc, "InputDisable", 0.2f));
                return;
            }
            // Multipliers stack: round speed 1.2 while sprinting gives 2.64, and 4.752 during a
            // lunge too; an override is only sent when the product differs from 1.
            Safe("speed", () => { float spd = _roundSpeed * (Time.time < _lungeUntil ? 1.8f : 1f) * (Time.time < _sprintUntil ? 2.2f : 1f); if (!Mathf.Approximately(spd, 1f)) Compat.Call(pc, "OverrideSpeed", spd, 0.2f); });
            // Refills stamina to the EnergyStart value, 100 if it cannot be read, every frame.
            if (_roundInfStamina) Safe("stamina", () => Compat.Set(pc, "EnergyCurrent", Compat.Get<float>(pc, "EnergyStart", 100f)));

            // Keys are not handled while the menu is open or the player is typing.
            if (_menuOpen || GameRefs.IsTyping) return;
            Safe("view key", () => { if (_viewAction != null && _viewAction.WasPressedThisFrame())
            {
                _thirdPerson = !_thirdPerson;
                Plugin.Log.LogInfo($"[Monster] view -> {(_thirdPerson ? "third" : "first")} person (camera: {ThirdPersonCamera.MainCameraName})");
            } });
            // The cooldown and the 0.35 s lunge start locally; the message carries the seeker's
            // ground position and view forward, and the host decides what is hit.
            Safe("attack key", () => { if (_attackAction != null && _attackAction.WasPressedThisFrame() && Time.time >= _attackReadyAt)
            {
                _attackReadyAt = Time.time + Plugin.AttackCooldown.Value;
                _lungeUntil = Time.time + 0.35f;

                var cam = GameRefs.ViewTransform(Seeker);
                Plugin.Log.LogInfo("[Monster] attack pressed");
                Send(MsgAttack, SeekerPosition(), (cam != null ? cam.forward : Seeker.transform.forward));
            } });
            // The roar banner is shown locally right away; the echo and sound run when the message
            // is handled.
            Safe("roar key", () => { if (_roarAction != null && _roarAction.WasPressedThisFrame() && Time.time >= _roarReadyAt)
            {
                _roarReadyAt = Time.time + Plugin.RoarCooldown.Value;

                Plugin.Log.LogInfo("[Monster] roar pressed");
                Banner(L.RoarBanner, new Color(1f, 0.3f, 0.2f), 1f);
                Send(MsgRoar, SeekerPosition());
            } });
            Safe("special key", () => { if (_specialAction != null && _specialAction.WasPressedThisFrame()) TriggerSpecial(); });

            // While the laser is active the seeker's aim is refreshed every frame and sent to
            // others at most every 0.1 s; SendUnreliable sends nothing outside a multiplayer room.
            if (LaserActive())
            {
                _laserAim = LocalAimDirection();
                _aimSendTimer -= Time.deltaTime;
                if (_aimSendTimer <= 0f) { _aimSendTimer = 0.1f; Safe("aim", () => SendUnreliable(MsgAim, _laserAim)); }
            }
        }

        private bool LaserActive() => Time.time < _laserEndTime;

        /// <summary>Aim direction from the raycast crosshair of the active view (ignores the monster and the player).</summary>
        private Vector3 LocalAimDirection()
        {
            // Casts 40 m from the view along its forward; the target is the first hit unless it
            // belongs to a player or the monster, in which case the 40 m point is used. The
            // direction starts at the monster's muzzle, so shots leaving the offset muzzle still
            // meet the crosshair point.
            var view = GameRefs.ViewTransform(Seeker);
            if (view == null) return Seeker != null ? Seeker.transform.forward : Vector3.forward;
            Vector3 from = _monster != null ? _monster.MuzzlePosition : view.position;
            Vector3 target = view.position + view.forward * 40f;
            if (Physics.Raycast(view.position, view.forward, out var hit, 40f, ~0, QueryTriggerInteraction.Ignore) && !IsPlayerCollider(hit.collider))
                target = hit.point;
            var dir = target - from;
            // When muzzle and target almost coincide, the view forward is used instead.
            return dir.sqrMagnitude > 0.01f ? dir.normalized : view.forward;
        }

        /// <summary>
        /// A collider counts as a player when a PlayerAvatar, PlayerController or MonsterVisual is
        /// found on it or a parent; null counts as no player.
        /// </summary>
        private static bool IsPlayerCollider(Collider c) => c != null && (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null || c.GetComponentInParent<MonsterVisual>() != null);

        /// <summary>
        /// Runs on every client with a monster. After the end time LaserStop is called once, and
        /// _laserEndTime is reset to -1 so it is not called again. While charging nothing is drawn;
        /// after that the beam reaches 30 m or the nearest non-player surface.
        /// </summary>
        private void LaserTick()
        {
            if (_monster == null) return;
            if (!LaserActive()) { if (_laserEndTime > 0f) { _monster.LaserStop(); _laserEndTime = -1f; } return; }
            if (Time.time < _laserChargeUntil) return; // still charging
            var from = _monster.MuzzlePosition;
            var dir = _laserAim.sqrMagnitude > 0.01f ? _laserAim.normalized : _monster.transform.forward;
            float range = 30f;
            var end = from + dir * range;
            bool hitWall = false;
            foreach (var rh in Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore))
            {
                if (IsPlayerCollider(rh.collider)) continue;
                // Because range shrinks on each closer hit, only the nearest surface ends the
                // beam.
                if (rh.distance < range) { range = rh.distance; end = rh.point; hitWall = true; }
            }
            _monster.LaserFrame(from, end, hitWall);
            // The beam is drawn on every client, but only the host tests it for kills.
            if (IsHost) HostLaserHits(from, end);
        }

        /// <summary>
        /// Treats the beam as a capsule of radius 0.8 m; every hider and dummy inside it is hit,
        /// with no limit per frame.
        /// </summary>
        private void HostLaserHits(Vector3 a, Vector3 b)
        {
            foreach (var h in AliveHiders())
                if (DistanceToSegment(PlayerPos(h) + Vector3.up * 0.8f, a, b) < 0.8f) HostKill(h);
            foreach (var d in AliveDummies())
                if (DistanceToSegment(d.transform.position + Vector3.up * 0.9f, a, b) < 0.8f)
                {
                    KillDummy(d, a, "laser");
                    _lastAttackInfo = L.LaserHit(d.DummyName);
                }
        }

        /// <summary>
        /// Projects p onto the segment and clamps the fraction into 0..1. For a = (0,0,0), b =
        /// (10,0,0) and p = (12,1,0), t clamps to 1 and the distance to b is about 2.24; a
        /// zero-length segment measures from a.
        /// </summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Host-only round check run every frame. With the option on, game enemies are despawned
        /// once per second. The round ends as MonsterDied when the seeker is dead; during Hunting
        /// hiders within kill range are caught, the seeker wins when no hider or dummy is left, and
        /// the hiders win when the deadline passes. Scores are sent before each end message so
        /// clients have them when the round closes.
        /// </summary>
        private void HostTick()
        {
            if (Plugin.DisableEnemies.Value)
            {
                _enemyTick -= Time.deltaTime;
                if (_enemyTick <= 0f)
                {
                    _enemyTick = 1.0f;
                    DespawnEnemies();
                }
            }

            var hiders = AliveHiders();
            // Elimination times are recorded every frame so each hider's exit time is as exact as
            // the frame rate allows.
            if (!_roundTest) RecordEliminations(hiders);
            if (!IsAlive(Seeker))
            {
                Plugin.Log.LogInfo("[Round] monster died – hiders win");
                HostSendScores();
                Send(MsgEnd, (int)Winner.MonsterDied);
                return;
            }
            if (Phase == Phase.Hunting)
            {
                var seekerPos = SeekerPosition();
                foreach (var h in hiders)
                    if (FlatDistance(seekerPos, PlayerPos(h)) <= Plugin.KillRange.Value && Mathf.Abs(PlayerPos(h).y - seekerPos.y) < 2f) HostKill(h);
                foreach (var d in AliveDummies())
                    if (FlatDistance(seekerPos, d.transform.position) <= Plugin.KillRange.Value) KillDummy(d, seekerPos, "touch");
                // Test rounds never end on an empty field; they run until the timer or an abort.
                if (hiders.Count == 0 && AliveDummies().Count == 0 && !_roundTest) { HostSendScores(); Send(MsgEnd, (int)Winner.Seeker); return; }
                if (Time.time >= _phaseEndTime) { HostSendScores(); Send(MsgEnd, (int)Winner.Hiders); return; }
            }
            else if (Phase == Phase.Hiding && hiders.Count == 0 && !_roundTest)
            {
                Send(MsgEnd, (int)Winner.Aborted);
            }
        }

        /// <summary>
        /// Each victim can be ordered killed at most once every 2 s, so repeated hits while the
        /// death spreads over the network do not resend MsgKill. Outside test mode the victim is
        /// credited to the seeker when the order is sent.
        /// </summary>
        private void HostKill(PlayerAvatar h)
        {
            int viewId = h.photonView.ViewID;
            if (_killCooldown.TryGetValue(viewId, out float until) && Time.time < until) return;
            _killCooldown[viewId] = Time.time + 2f;
            if (!_roundTest) _seekerKilled.Add(viewId);
            Send(MsgKill, viewId);
        }

        private static string PlayerKey(PlayerAvatar p)
        {
            // Uses the player's steamID field when it is non-empty, otherwise 'name:' plus the
            // display name.
            string? steam = Compat.Get<string>(p, "steamID", null);
            return !string.IsNullOrEmpty(steam) ? steam! : ("name:" + NameOf(p));
        }

        /// <summary>
        /// Clears last round's scoring state and records each participant's name and key for this
        /// round. Called only outside test mode, before the start message is sent.
        /// </summary>
        private void HostBeginScoring(PlayerAvatar seeker, IEnumerable<PlayerAvatar> hiders)
        {
            _hiderOutTime.Clear();
            _roundNames.Clear();
            _roundKeys.Clear();
            _seekerKilled.Clear();
            _roundSeekerId = seeker.photonView.ViewID;
            foreach (var pl in hiders.Concat(new[] { seeker }))
            {
                int vid = pl.photonView.ViewID;
                _roundNames[vid] = NameOf(pl);
                _roundKeys[vid] = PlayerKey(pl);
            }
        }

        /// <summary>
        /// Stores the first time each round hider is seen not alive, including hiders who left; a
        /// stored time is never changed, so a revived hider keeps it.
        /// </summary>
        private void RecordEliminations(List<PlayerAvatar> aliveHiders)
        {
            foreach (var id in _hiderViewIds)
            {
                if (!_hiderOutTime.ContainsKey(id) && !aliveHiders.Any(p => p.photonView.ViewID == id))
                    _hiderOutTime[id] = Time.time;
            }
        }

        /// <summary>
        /// Ranks hiders by elimination time and adds the round points to the running totals. A
        /// hider who survived gets the hider count, the first one out gets 0, and anyone else gets
        /// the hider count minus the number who lasted longer. With four hiders out at 10 s, 20 s
        /// and 30 s and one surviving, the points are 0, 2, 3 and 4; the seeker gets one point per
        /// kill ordered.
        /// </summary>
        private void HostSendScores()
        {
            // Test rounds and rounds already scored send nothing.
            if (_roundTest || _roundSeekerId < 0) return;
            // One last pass catches hiders who went down since the previous HostTick.
            RecordEliminations(AliveHiders());
            int hiderCount = _hiderViewIds.Count;
            var round = new Dictionary<int, int>();
            float earliest = _hiderOutTime.Count > 0 ? _hiderOutTime.Values.Min() : float.MaxValue;
            foreach (var id in _hiderViewIds)
            {
                if (!_hiderOutTime.TryGetValue(id, out float t)) { round[id] = hiderCount; continue; } // survived everything
                // Hiders knocked out on the same frame share the same time, so all who tie for
                // earliest get 0.
                if (Mathf.Approximately(t, earliest)) { round[id] = 0; continue; }                    // first one caught
                int betterThanMe = _hiderViewIds.Count(o => o != id && (!_hiderOutTime.TryGetValue(o, out float ot) || ot > t));
                round[id] = Mathf.Max(0, hiderCount - betterThanMe);
            }
            round[_roundSeekerId] = _seekerKilled.Count;
            foreach (var kv in round)
            {
                if (!_roundKeys.TryGetValue(kv.Key, out var key)) continue;
                _totals.TryGetValue(key, out int prev);
                _totals[key] = prev + kv.Value;
                // The latest round name replaces any earlier one for the same key.
                _totalNames[key] = _roundNames[kv.Key];
            }
            // Highest total first; equal totals are ordered by name.
            var keysSorted = _totals.Keys.OrderByDescending(k => _totals[k]).ThenBy(k => _totalNames[k]).ToList();
            var keyToId = _roundKeys.ToDictionary(kv => kv.Value, kv => kv.Key);
            string[] names = keysSorted.Select(k => _totalNames[k]).ToArray();
            // Players in the totals who were not in this round show +0.
            int[] roundPts = keysSorted.Select(k => keyToId.TryGetValue(k, out var id) && round.TryGetValue(id, out int r) ? r : 0).ToArray();
            int[] totals = keysSorted.Select(k => _totals[k]).ToArray();
            bool[] seeker = keysSorted.Select(k => keyToId.TryGetValue(k, out var id) && id == _roundSeekerId).ToArray();
            Plugin.Log.LogInfo("[Score] " + string.Join(", ", names.Select((n, i) => $"{n} +{roundPts[i]} = {totals[i]}")));
            // The final true makes every client show the results panel for 10 s.
            Send(MsgScore, names, roundPts, totals, seeker, true);
            _roundSeekerId = -1;
        }

        /// <summary>
        /// Clears the host totals and broadcasts empty arrays with the panel flag false, which
        /// empties every client's scoreboard.
        /// </summary>
        private void HostResetScores()
        {
            _totals.Clear();
            _totalNames.Clear();
            Send(MsgScore, new string[0], new int[0], new int[0], new bool[0], false);
        }

        /// <summary>
        /// Host check for the attack key. A hider is caught within the round attack range on the
        /// ground plane and 2.5 m in height, when within 1.2 m or when the flat direction to them
        /// has a dot product of at least 0.35 with the seeker's facing, about 69.5 degrees either
        /// side. With range 2.8 a hider 2 m away at 60 degrees is caught; at 80 degrees only within
        /// 1.2 m.
        /// </summary>
        private void HostHandleAttack(Vector3 pos, Vector3 forward)
        {
            if (Phase != Phase.Hunting || Seeker == null) return;
            forward.y = 0f;
            // Height is dropped from the facing so looking up or down does not shrink the cone; a
            // near-vertical view falls back to the seeker's body forward.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Seeker.transform.forward;
            // diagnostic line for every alive hider (helps verify the range setting)
            foreach (var hid in AliveHiders())
                Plugin.Log.LogInfo($"[Monster] attack check: {NameOf(hid)} at {FlatDistance(PlayerPos(hid), pos):0.0}m, height diff {PlayerPos(hid).y - pos.y:0.0}m (range {_roundAttackRange:0.0}m)");
            // Every hider inside the cone is caught; there is no single-target limit as with the
            // shot.
            foreach (var h in AliveHiders())
            {
                var delta = PlayerPos(h) - pos;
                var flat = new Vector3(delta.x, 0f, delta.z);
                float dist = flat.magnitude;
                if (dist > _roundAttackRange || Mathf.Abs(delta.y) > 2.5f) continue;
                // point-blank exception: within 1.2m the hit counts even if not in front
                if (dist <= 1.2f || flat.sqrMagnitude <= 0.001f || Vector3.Dot(flat.normalized, forward) >= 0.35f)
                    HostKill(h);
            }
            // The rest only runs in test rounds and reports the nearest dummy for the overlay.
            if (!_roundTest) return;
            _attackCount++;
            // test dummies: same cone/point-blank rules, plus attack diagnostics
            TestDummy? best = null;
            // The nearest dummy is tracked over all dummies, even out of range, so a miss can
            // report its distance and angle.
            float bestDist = float.MaxValue, bestAngle = 0f;
            bool hitDummy = false;
            foreach (var d in AliveDummies())
            {
                var delta = d.transform.position - pos;
                var flat = new Vector3(delta.x, 0f, delta.z);
                float dist = flat.magnitude;
                float ang = flat.sqrMagnitude > 0.001f ? Vector3.Angle(flat, forward) : 0f;
                if (dist < bestDist) { bestDist = dist; bestAngle = ang; best = d; }
                if (dist > _roundAttackRange) continue;
                if (dist <= 1.2f || flat.sqrMagnitude <= 0.001f || Vector3.Dot(flat.normalized, forward) >= 0.35f)
                { KillDummy(d, pos, "attack"); _lastAttackInfo = L.AttackHit(d.DummyName, dist); hitDummy = true; }
            }
            if (!hitDummy)
                _lastAttackInfo = best == null ? L.AttackMissNoTarget : L.AttackMiss(best.DummyName, bestDist, bestAngle, _roundAttackRange);
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane only: (0,0,0) and (3,10,4) are 5 apart.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // ---------------- Test dummies ----------------
        private List<TestDummy> AliveDummies()
        {
            // Destroyed dummies compare equal to null in Unity and are pruned first; the result is
            // a new list, so callers may kill dummies while iterating it.
            _dummies.RemoveAll(d => d == null);
            return _dummies.Where(d => !d.Dead).ToList();
        }

        private void KillDummy(TestDummy d, Vector3 from, string how)
        {
            // Null or already dead dummies are ignored, so a dummy is never counted twice in the
            // kill tally.
            if (d == null || d.Dead) return;
            d.Kill(from);
            _killCount++;
            Banner(L.Caught(d.DummyName), new Color(1f, 0.35f, 0.2f), 2f);
            if (_monster != null) _monster.PlayAttack();
            Plugin.Log.LogInfo($"[Test] {d.DummyName} killed by {how} at {FlatDistance(from, d.transform.position):0.0}m");
        }

        /// <summary>
        /// Places count dummies at even angles on a circle: 4 dummies land at 0, 90, 180 and 270
        /// degrees; a count of 0 spawns none.
        /// </summary>
        private void SpawnDummyRing(Vector3 center, int count, float radius)
        {
            for (int i = 0; i < count; i++)
            {
                float a = (float)i / count * Mathf.PI * 2f;
                SpawnDummyAt(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
        }

        private void SpawnDummyAt(Vector3 pos)
        {
            // Casts down from 1.5 m above the point over 6 m, so the dummy snaps to ground up to
            // 4.5 m below; with no hit the point is used as given.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore)) pos = hit.point;
            // Dummy numbers start at 1 and keep counting across rounds.
            _dummies.Add(TestDummy.Spawn(pos, ++_dummyCounter));
        }

        private void TestKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // F9 cycles forward through the catalog, or backward with left Shift held; the switch
            // happens on this client only, with no message.
            if (kb[Key.F9].wasPressedThisFrame)
            {
                Plugin.Log.LogInfo("[Test] F9 pressed");
                CycleMonster(kb[Key.LeftShift].isPressed ? -1 : 1);
            }
            if (kb[Key.F10].wasPressedThisFrame && Seeker != null)
            {
                var view = GameRefs.ViewTransform(Seeker);
                var fwd = view != null ? view.forward : Seeker.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.001f) fwd = Seeker.transform.forward;
                // The new dummy lands 4 m ahead of the seeker along the flattened view direction.
                SpawnDummyAt(SeekerPosition() + fwd.normalized * 4f);
                Plugin.Log.LogInfo("[Test] F10 dummy spawned");
            }
            if (kb[Key.F11].wasPressedThisFrame) _debugOverlay = !_debugOverlay;
        }

        private void CycleMonster(int dir)
        {
            var catalog = MonsterCatalog.Entries;
            if (Seeker == null || catalog.Count == 0) { Plugin.Log.LogWarning($"[Test] cannot cycle: seeker {(Seeker == null ? "missing" : "ok")}, catalog {catalog.Count} monsters"); Banner(L.NoMonsters, Color.white, 2f); return; }
            int idx = -1;
            for (int i = 0; i < catalog.Count; i++) if (catalog[i].Name == _monsterName) idx = i;
            // The double modulo keeps the index positive: from index 0 with dir -1 and 5 monsters,
            // (-1 % 5 + 5) % 5 is 4, the last entry.
            idx = ((idx + dir) % catalog.Count + catalog.Count) % catalog.Count;
            SwitchMonster(catalog[idx].Name);
        }

        /// <summary>
        /// Replaces the seeker's monster visual with a new one at the round scale, first stopping
        /// any laser so it cannot outlive the old model.
        /// </summary>
        private void SwitchMonster(string name)
        {
            if (Seeker == null) return;
            _laserEndTime = -1f;
            if (_monster != null) _monster.Remove();
            _monster = MonsterVisual.Create(Seeker, name, _roundScale);
            _monsterName = _monster != null ? _monster.MonsterName : name;
            Banner(_monsterName, new Color(1f, 0.6f, 0.4f), 1.5f);
            if (_monster != null) _monster.PlayRoar();
        }

        private void ClearDummies()
        {
            foreach (var d in _dummies)
                if (d != null) Destroy(d.gameObject);
            _dummies.Clear();
        }

        /// <summary>
        /// For each spawned enemy, requests a despawn and pushes its DespawnedTimer to at least 30;
        /// one failing enemy is logged and skipped without stopping the loop.
        /// </summary>
        private static void DespawnEnemies()
        {
            var edir = EnemyDirector.instance;
            if (edir == null || edir.enemiesSpawned == null) return;
            foreach (var enemyParent in edir.enemiesSpawned)
            {
                if (enemyParent == null) continue;
                try
                {
                    if (Compat.Get<bool>(enemyParent, "Spawned", false)) Compat.Call(enemyParent, "Despawn");
                    if (Compat.Get<float>(enemyParent, "DespawnedTimer", 0f) < 30f) Compat.Set(enemyParent, "DespawnedTimer", 30f);
                }
                catch (Exception e) { Plugin.Log.LogDebug("Despawn failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs an action and swallows any exception. A part logs at most once per 5 s so an error
        /// raised every frame does not flood the log, and the message is kept for the test overlay.
        /// </summary>
        private void Safe(string part, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                if (!_errorLogged.TryGetValue(part, out float last) || Time.time - last > 5f)
                {
                    _errorLogged[part] = Time.time;
                    Plugin.Log.LogError($"[{part}] {e}");
                    _lastError = $"{part}: {e.GetType().Name}: {e.Message}";
                }
            }
        }

        private Vector3 SeekerPosition()
        {
            // Without a seeker the origin is returned, which callers then use as a position.
            if (Seeker == null) return Vector3.zero;
            if (GameRefs.IsLocal(Seeker) && PlayerController.instance != null)
            {
                // On the seeker's own client the controller position is probed downward from 0.2 m
                // above over 3 m, skipping its own collider, so hit tests compare foot-level
                // ground points.
                var pos = PlayerController.instance.transform.position;
                // ground probe so hit tests work at foot level on any terrain
                if (Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<PlayerController>() == null)
                    return hit.point;
                return pos;
            }
            return PlayerPos(Seeker);
        }

        private static Vector3 PlayerPos(PlayerAvatar p)
        {
            // Local players use the controller directly; remote players use synced fields by name.
            if (p == null) return Vector3.zero;
            if (GameRefs.IsLocal(p) && PlayerController.instance != null)
                return PlayerController.instance.transform.position;
            // for remote players the synced client position is smoothly interpolated
            var synced = Compat.Get<Vector3>(p, "clientPositionCurrent", Vector3.zero);
            // A zero vector counts as 'not available', so a player standing exactly at the world
            // origin falls through to the next source.
            if (synced == Vector3.zero)
                synced = Compat.Get<Vector3>(p, "clientPosition", Vector3.zero);
            if (synced != Vector3.zero) return synced;
            if (p.playerAvatarVisuals != null) return p.playerAvatarVisuals.transform.position;
            return p.transform.position;
        }

        private static bool InLevel()
        {
            // Any exception counts as not in a level.
            try { return SemiFunc.RunIsLevel(); }
            catch { return false; }
        }

        private static List<PlayerAvatar> AllPlayers()
        {
            var list = SemiFunc.PlayerGetAll();
            // Drops null entries and players without a photonView, so callers can read ViewID
            // without checks.
            return list != null ? list.Where(p => p != null && p.photonView != null).ToList() : new List<PlayerAvatar>();
        }

        private static bool IsAlive(PlayerAvatar p)
        {
            // A player is alive only when neither disabled nor marked dead; null counts as dead.
            return p != null && !p.isDisabled && !p.deadSet;
        }

        private List<PlayerAvatar> AliveHiders()
        {
            // Builds a new list each call, so host code can kill while iterating it.
            return AllPlayers().Where(p => _hiderViewIds.Contains(p.photonView.ViewID) && IsAlive(p)).ToList();
        }

        private static PlayerAvatar? FindByViewId(int id)
        {
            return AllPlayers().FirstOrDefault(p => p.photonView.ViewID == id);
        }

        private static string NameOf(PlayerAvatar p)
        {
            // Falls back from the game's name lookup to playerName and then to 'Player'; a failing
            // lookup counts as no name.
            if (p == null) return "?";
            try
            {
                var name = SemiFunc.PlayerGetName(p);
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            return string.IsNullOrEmpty(p.playerName) ? "Player" : p.playerName;
        }

        private void Banner(string text, Color color, float seconds)
        {
            _bannerText = text;
            _bannerColor = color;
            _bannerUntil = Time.time + seconds;
        }

        // ------------------------------------------------------------------
        // Networking
        // ------------------------------------------------------------------
        private void Send(int type, params object[] args)
        {
            // Payload layout is [Magic, type, args...]. In a multiplayer room it goes reliably to
            // all clients, this one included, so the sender's own state changes through the same
            // Handle path; otherwise Handle runs directly with sender -1, which both sender checks
            // accept.
            var data = new object[args.Length + 2];
            data[0] = Magic;
            data[1] = type;
            args.CopyTo(data, 2);
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                PhotonNetwork.RaiseEvent(EventCode, data,
                    new RaiseEventOptions { Receivers = ReceiverGroup.All },
                    SendOptions.SendReliable);
            }
            else
            {
                Handle(data, -1); // singleplayer: apply locally
            }
        }

        /// <summary>Fire-and-forget updates (e.g. laser aim) that can be dropped silently.</summary>
        private void SendUnreliable(int type, params object[] args)
        {
            // Sent only to other clients and only in a room; nothing happens in singleplayer,
            // where the local aim is already current.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            var data = new object[args.Length + 2];
            data[0] = Magic;
            data[1] = type;
            args.CopyTo(data, 2);
            PhotonNetwork.RaiseEvent(EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendUnreliable);
        }

        public void OnEvent(EventData photonEvent)
        {
            // Ignores other event codes and payloads that are not an object array.
            if (photonEvent.Code != EventCode) return;
            if (!(photonEvent.CustomData is object[] data)) return;
            Handle(data, photonEvent.Sender);
        }

        private static bool SenderIsMaster(int actor)
        {
            // A negative actor is a local call; with no room there is nobody else who could have
            // sent it.
            if (actor < 0 || PhotonNetwork.CurrentRoom == null) return true;
            var p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            return p != null && p.IsMasterClient;
        }

        private bool SenderIsSeeker(int actor)
        {
            // With no seeker no seeker message is accepted, including local calls.
            if (Seeker == null) return false;
            if (actor < 0 || PhotonNetwork.CurrentRoom == null) return true;
            var view = Seeker.photonView;
            // Owner and creator actor numbers are checked first; the view id test below covers
            // views whose owner fields do not match.
            if (view.OwnerActorNr == actor || view.CreatorActorNr == actor) return true;
            if (view.Owner != null && view.Owner.ActorNumber == actor) return true;
            // fallback: view id prefix encodes the owning actor number
            return view.ViewID / PhotonNetwork.MAX_VIEW_IDS == actor;
        }

        private void Handle(object[] data, int sender)
        {
            // Payloads without the Magic tag are dropped before any cast.
            if (data == null || data.Length < 2 || !(data[0] is string magic) || magic != Magic) return;
            try
            {
                switch ((int)data[1])
                {
                    case MsgStart:
                        if (!SenderIsMaster(sender)) return; // only the lobby host may start rounds
                        // Layout: 2 seeker view id, 3 hide time, 4 hunt time, 5 speed, 6 stamina,
                        // 7 invincible, 8 blind, 9 scale, 10 hider ids, 11 monster, 12 attack
                        // range, and an optional 13 seeker-chooses flag that counts as false when
                        // absent.
                        OnStart((int)data[2], (float)data[3], (float)data[4], (float)data[5], (bool)data[6], (bool)data[7], (bool)data[8], (float)data[9], (int[])data[10], (string)data[11], (float)data[12], data.Length > 13 && (bool)data[13]);
                        break;
                    case MsgKill:
                        if (!SenderIsMaster(sender)) return;
                        OnKill((int)data[2]);
                        break;
                    case MsgEnd:
                        if (!SenderIsMaster(sender)) return;
                        EndRoundLocal((Winner)(int)data[2], true);
                        break;
                    case MsgAttack:
                        // Ignored attacks are logged with the reason; accepted ones play the
                        // attack animation on every client, and only the host tests hits.
                        if (!SenderIsSeeker(sender) || Phase != Phase.Hunting) { Plugin.Log.LogInfo($"[Monster] attack ignored (sender {sender} is seeker: {SenderIsSeeker(sender)}, phase {Phase})"); return; }
                        if (_monster != null) _monster.PlayAttack();
                        if (IsHost) HostHandleAttack((Vector3)data[2], (Vector3)data[3]);
                        break;
                    case MsgSpecial:
                        if (!SenderIsSeeker(sender) || Phase != Phase.Hunting) return;
                        OnSpecial((AbilityType)(int)data[2], (Vector3)data[3], (Vector3)data[4]);
                        break;
                    case MsgLaser:
                        if (!SenderIsSeeker(sender) || Phase != Phase.Hunting) return;
                        // Charge and duration start from this client's receipt time, and the
                        // duration is this client's own LaserDuration setting.
                        _laserAim = (Vector3)data[2];
                        _laserChargeUntil = Time.time + LaserCharge;
                        _laserEndTime = _laserChargeUntil + Plugin.LaserDuration.Value;
                        if (_monster != null) _monster.PlayRoar();
                        Plugin.Log.LogInfo("[Monster] laser fired");
                        break;
                    case MsgScore:
                        if (!SenderIsMaster(sender)) return;
                        _sbNames = (string[])data[2];
                        _sbRound = (int[])data[3];
                        _sbTotal = (int[])data[4];
                        _sbSeeker = (bool[])data[5];
                        // The flag decides whether the results panel shows for 10 s or is hidden
                        // now.
                        _resultsUntil = (bool)data[6] ? Time.time + 10f : 0f;
                        break;
                    case MsgChoose:
                        if (!SenderIsSeeker(sender) || Phase != Phase.Hiding || !_roundSeekerChooses) return;
                        var picked = (string)data[2];
                        // Names not in the catalog are rejected, so a bad name cannot remove the
                        // current monster.
                        if (MonsterCatalog.Find(picked) == null) return;
                        SwitchMonster(picked);
                        Plugin.Log.LogInfo($"[Monster] seeker chose '{picked}'");
                        break;
                    case MsgAim:
                        if (!SenderIsSeeker(sender)) return;
                        // The seeker's own client keeps its local aim instead of the echo of older
                        // values.
                        if (Seeker != null && !GameRefs.IsLocal(Seeker)) _laserAim = (Vector3)data[2];
                        break;
                    case MsgRoar:
                        if (!SenderIsSeeker(sender) || Phase != Phase.Hunting) return;
                        if (_monster != null) { _monster.PlayRoar(); Plugin.Log.LogInfo($"[Monster] roar -> {_monster.LastSoundInfo}"); }
                        OnRoarEcho((Vector3)data[2]);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Bad Hide&Seek message: " + e);
            }
        }

        // ------------------------------------------------------------------
        // Round lifecycle
        // ------------------------------------------------------------------
        private void HostStartRound()
        {
            // Rounds start only on the host, with no round running, inside a level.
            if (!IsHost || RoundActive || !InLevel()) return;
            bool testMode = Plugin.TestMode.Value;
            var players = AllPlayers().Where(IsAlive).ToList();
            // Multiplayer needs two alive players unless test mode is on; with nobody alive no
            // round starts at all.
            if (players.Count < 2 && SemiFunc.IsMultiplayer() && !testMode) return;
            if (players.Count == 0) return;
            // Seeker order: the menu pick if still alive, in test mode the host itself, otherwise
            // a random alive player.
            PlayerAvatar? seeker = _selectedViewId >= 0
                ? players.FirstOrDefault(p => p.photonView.ViewID == _selectedViewId)
                : null;
            if (seeker == null && testMode) seeker = players.FirstOrDefault(p => p.isLocal); // test mode: host seeks too
            if (seeker == null) seeker = players[UnityEngine.Random.Range(0, players.Count)];
            // monster: explicit pick or a random pick from the settings menu
            string monster = _selectedMonster;
            // A random or unknown monster pick becomes a random catalog entry, or an empty name
            // when the catalog is empty.
            var entries = MonsterCatalog.Entries;
            if (monster == RandomMonster || MonsterCatalog.Find(monster) == null)
                monster = entries.Count > 0 ? entries[UnityEngine.Random.Range(0, entries.Count)].Name : "";
            // Every alive player except the seeker hides.
            int[] hiders = players.Where(p => p != seeker).Select(p => p.photonView.ViewID).ToArray();
            _killCooldown.Clear();
            ClearDummies();
            _roundTest = testMode;
            _attackCount = _killCount = 0;
            _lastAttackInfo = "-";
            if (!testMode) HostBeginScoring(seeker, players.Where(p => p != seeker));
            if (testMode)
            {
                // ring of dummies around the seeker, ~5 m away
                var center = GameRefs.IsLocal(seeker) && PlayerController.instance != null
                    ? PlayerController.instance.transform.position : seeker.transform.position;
                // Test mode rings the configured number of dummies 5 m around the seeker.
                SpawnDummyRing(center, Plugin.TestDummyCount.Value, 5f);
                Plugin.Log.LogInfo($"[Test] round start: {_dummies.Count} dummies around {center}");
            }
            // In test mode the hide time is capped at 15 s when the seeker chooses the monster,
            // else at 3 s; HideTime 30 with choosing on gives 15.
            Send(MsgStart, seeker.photonView.ViewID,
                testMode ? Mathf.Min(Plugin.HideTime.Value, Plugin.SeekerChoosesMonster.Value ? 15f : 3f) : Plugin.HideTime.Value,
                Plugin.RoundTime.Value, Plugin.SeekerSpeed.Value,
                Plugin.SeekerInfiniteStamina.Value, Plugin.SeekerInvincible.Value,
                Plugin.BlindSeekerWhileHiding.Value, Plugin.MonsterScale.Value,
                hiders, monster, Plugin.AttackRange.Value, Plugin.SeekerChoosesMonster.Value);
            // The menu closes locally once the start is sent.
            _menuOpen = false;
        }

        /// <summary>
        /// Runs on every client for an accepted MsgStart. Any running round is first ended without
        /// a banner. A client that cannot find the seeker's view id does not start the round;
        /// otherwise all round state is reset and set from the message before the monster is
        /// created.
        /// </summary>
        private void OnStart(int seekerId, float hide, float hunt, float speed,
            bool infStamina, bool invincible, bool blind, float scale, int[] hiders, string monster, float attackRange, bool seekerChooses)
        {
            if (RoundActive) EndRoundLocal(Winner.Aborted, false);
            var seeker = FindByViewId(seekerId);
            if (seeker == null)
            {
                Plugin.Log.LogWarning("Seeker not found for view id " + seekerId);
                return;
            }
            Seeker = seeker;
            _roundHuntTime = hunt;
            _roundSpeed = speed;
            _roundInfStamina = infStamina;
            SeekerInvincibleThisRound = invincible;
            _roundBlind = blind;
            _roundAttackRange = attackRange;
            _roundScale = scale;
            _roundSeekerChooses = seekerChooses;
            // Floored at 1 s so the picker's time bar never divides by zero.
            _hideDuration = Mathf.Max(1f, hide);
            // The picker opens only on the seeker's own client and only when choosing is on.
            _choiceOpen = seekerChooses && GameRefs.IsLocal(seeker);
            _specialReadyAt = 0f;
            _laserEndTime = -1f;
            ClearAbilities();
            _hiderViewIds.Clear();
            foreach (var id in hiders) _hiderViewIds.Add(id);
            _thirdPerson = Plugin.ThirdPerson.Value;
            _attackReadyAt = _roarReadyAt = 0f;
            Phase = Phase.Hiding;
            // The hide timer uses the raw value; only the picker's bar uses the floored duration.
            _phaseEndTime = Time.time + hide;

            _monster = MonsterVisual.Create(seeker, monster, scale);
            _monsterName = _monster != null ? _monster.MonsterName : monster;
            Plugin.Log.LogInfo($"Round started. Seeker: {NameOf(seeker)} as '{_monsterName}', hiders: {hiders.Length}");
        }

        /// <summary>
        /// Every client shows the caught banner and attack animation, but only the victim's own
        /// client damages its player, and only while still alive.
        /// </summary>
        private void OnKill(int victimId)
        {
            var victim = FindByViewId(victimId);
            if (victim == null) return;
            Banner(L.Caught(NameOf(victim)), new Color(1f, 0.35f, 0.2f), 3f);
            if (_monster != null) _monster.PlayAttack();
            if (victim.isLocal && IsAlive(victim))
            {
                var ph = victim.playerHealth;
                try
                {
                    if (ph != null)
                    {
                        // God mode and the invincibility timer are cleared first so the damage
                        // cannot be blocked.
                        Compat.Set(ph, "godMode", false);
                        Compat.Set(ph, "invincibleTimer", 0f);
                        // Damage exceeds both current and maximum health: 100 health gives 1099.
                        int removeAmount = Mathf.Max(Compat.Get<int>(ph, "health", 100), Compat.Get<int>(ph, "maxHealth", 100)) + 999;
                        Compat.Call(ph, "Hurt", removeAmount, false);
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("Hurt failed: " + e.Message); }
                // The follow-up check runs whether or not the damage attempt succeeded.
                StartCoroutine(EnsureDead(victim));
            }
        }

        private IEnumerator EnsureDead(PlayerAvatar victim)
        {
            // Waits 0.4 s, then calls PlayerDeath only if the victim is still alive.
            yield return new WaitForSeconds(0.4f);
            if (victim != null && IsAlive(victim))
            {
                if (!Compat.Call(victim, "PlayerDeath", -1))
                    Plugin.Log.LogError("PlayerDeath could not be called in this game version");
            }
        }

        private void EndRoundLocal(Winner winner, bool showBanner)
        {
            // Does nothing when no round is active, so repeated end messages are harmless.
            if (!RoundActive) return;
            // The name is read before Seeker is cleared so the banner can still show it.
            string seekerName = NameOf(Seeker);
            _laserEndTime = -1f;
            ClearAbilities();
            if (_monster != null) _monster.Remove();
            _monster = null;
            ThirdPersonCamera.Active = false;
            // Puts every camera back where it was, not just deactivating the third-person view.
            ThirdPersonCamera.RestoreAll();
            Phase = Phase.None;
            Seeker = null;
            _hiderViewIds.Clear();
            _killCooldown.Clear();
            SeekerInvincibleThisRound = false;
            ClearDummies();
            _roundTest = false;
            // Local aborts pass false and end without a banner.
            if (!showBanner) return;
            switch (winner)
            {
                case Winner.Seeker:
                    Banner(L.SeekerWins(seekerName), new Color(1f, 0.2f, 0.2f), 8f);
                    break;
                case Winner.Hiders:
                    Banner(L.HidersWin, new Color(0.3f, 1f, 0.4f), 8f);
                    break;
                case Winner.MonsterDied:
                    Banner(L.MonsterDied(seekerName), new Color(0.3f, 1f, 0.4f), 8f);
                    break;
                default:
                    Banner(L.Aborted, Color.white, 4f);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------
        private void EnsureStyles()
        {
            // Sizes are relative to 1080 pixels of screen height: at 1440 the big font becomes 59.
            // Styles are built once, sizes refreshed every call so resolution changes apply.
            float s = Screen.height / 1080f;
            if (_bigStyle == null)
            {
                _bigStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
                _hudStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
                _smallStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold };
            }
            _bigStyle.fontSize = Mathf.RoundToInt(44 * s);
            _hudStyle.fontSize = Mathf.RoundToInt(24 * s);
            _smallStyle.fontSize = Mathf.RoundToInt(20 * s);
        }

        private void OnGUI()
        {
            EnsureStyles();
            float sw = Screen.width, sh = Screen.height, u = sh / 1080f;
            // Whole seconds left, rounded up and never negative.
            int remaining = Mathf.Max(0, Mathf.CeilToInt(_phaseEndTime - Time.time));
            bool imSeeker = RoundActive && Seeker != null && GameRefs.IsLocal(Seeker);

            // round HUD
            if (RoundActive)
            {
                if (imSeeker && Phase == Phase.Hiding)
                {
                    // With the blind option the seeker's screen is solid black for the whole
                    // hiding phase.
                    if (_roundBlind)
                    {
                        GUI.color = Color.black;
                        GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
                    }
                    GUI.color = new Color(1f, 0.15f, 0.15f);
                    ShadowLabel(new Rect(0, sh * 0.36f, sw, 80 * u), L.YouAreSeeker, _bigStyle);
                    GUI.color = new Color(1f, 0.6f, 0.5f);
                    ShadowLabel(new Rect(0, sh * 0.44f, sw, 60 * u), _monsterName, _hudStyle);
                    GUI.color = Color.white;
                    ShadowLabel(new Rect(0, sh * 0.50f, sw, 80 * u), L.WaitForHiders(remaining), _bigStyle);
                    // Reminds the seeker that the picker can be reopened while choosing is still
                    // allowed.
                    if (_roundSeekerChooses && !_choiceOpen)
                    {
                        GUI.color = new Color(1f, 0.8f, 0.6f);
                        ShadowLabel(new Rect(0, sh * 0.6f, sw, 40 * u), L.ReopenChoice, _hudStyle);
                    }
                }
                else if (imSeeker && Phase == Phase.Hunting)
                {
                    // A light red tint marks the seeker's view during the hunt, under the reveal,
                    // echo and ability bar.
                    GUI.color = new Color(0.6f, 0f, 0f, 0.14f);
                    GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
                    GUI.color = Color.white;
                    DrawRevealMarkers(u);
                    DrawEchoArrows(sw, sh, u);
                    DrawAbilityBar(sw, sh, u);
                }
                else if (Phase == Phase.Hiding)
                {
                    GUI.color = new Color(1f, 0.85f, 0.2f);
                    ShadowLabel(new Rect(0, sh * 0.15f, sw, 80 * u), L.HideNow(NameOf(Seeker), _monsterName, remaining), _bigStyle);
                    if (_monster != null)
                    {
                        // Hiders see the monster's special in its own colour during Hiding, so
                        // they know what is coming.
                        GUI.color = Abilities.UnityColor(_monster.Ability);
                        ShadowLabel(new Rect(0, sh * 0.15f + 70 * u, sw, 40 * u), $"★ {L.Special}: {Abilities.Name(_monster.Ability)} – {Abilities.Description(_monster.Ability)}", _hudStyle);
                    }
                }
                // Stun overlay and red flash are shown only to non-seekers, who are the only ones
                // they affect.
                if (!imSeeker) DrawStunOverlay(sw, sh);

                if (!imSeeker && Time.time < _flashUntil)
                {
                    GUI.color = new Color(0.8f, 0f, 0f, 0.35f * ((_flashUntil - Time.time) / FlashTime));
                    GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
                }
                GUI.color = Color.white;
                // The hunt line counts alive hiders plus alive test dummies.
                string hud = Phase == Phase.Hiding
                    ? L.Hiding(remaining)
                    : L.Hunt(remaining, CountAliveHidersLocal());
                ShadowLabel(new Rect(0, 12, sw, 40 * u), hud, _hudStyle);
            }

            // The banner draws over the round HUD, while the later results, picker and menu draw
            // over the banner.
            if (!string.IsNullOrEmpty(_bannerText) && Time.time < _bannerUntil)
            {
                GUI.color = _bannerColor;
                ShadowLabel(new Rect(0, sh * 0.62f, sw, 90 * u), _bannerText, _bigStyle);
            }

            GUI.color = Color.white;
            // Overlay exceptions are stored for display instead of breaking the rest of OnGUI.
            if (RoundActive && _roundTest && _debugOverlay)
            {
                try { DrawDebugOverlay(u); }
                catch (Exception e) { _lastError = "overlay: " + e.Message; }
            }
            if (Time.time < _resultsUntil && _sbNames.Length > 0) DrawResults(sw, sh, u);
            if (_choiceOpen && RoundActive && Phase == Phase.Hiding && imSeeker)
            {
                GUI.color = Color.white;
                try { DrawChoiceScreen(sw, sh, u); }
                catch (Exception e) { _lastError = "choice: " + e.Message; }
            }
            if (_menuOpen)
            {
                try { DrawStartMenu(sw, sh, u); }
                catch (Exception e) { _lastError = "menu: " + e.Message; GUI.color = Color.white; }
            }
        }

        /// <summary>
        /// Test-mode panel built from a single string every frame; the monster index is 1-based, so
        /// an unknown name shows as 0 of N.
        /// </summary>
        private void DrawDebugOverlay(float u)
        {
            if (_debugStyle == null)
                _debugStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false };
            _debugStyle.fontSize = Mathf.RoundToInt(16 * u);
            var catalog = MonsterCatalog.Entries;
            int idx = -1;
            for (int i = 0; i < catalog.Count; i++) if (catalog[i].Name == _monsterName) idx = i;
            string info =
                L.TestModeTitle + "\n" +
                $"Monster: {_monsterName}  ({idx + 1}/{catalog.Count})\n" +
                (_monster != null ? _monster.DebugInfo + "\n" : "") +
                $"Camera: {(ThirdPersonCamera.Active ? (ThirdPersonCamera.Working ? "third person" : "third person NOT WORKING") : "first person")}   Phase: {Phase}\n" +
                $"Last sound: {(_monster != null ? _monster.LastSoundInfo : "-")}\n" +
                $"Dummies alive: {AliveDummies().Count}   Attacks: {_attackCount}   Kills: {_killCount}\n" +
                $"Last attack: {_lastAttackInfo}\n" +
                $"Attack range: {_roundAttackRange:0.0}m   Touch range: {Plugin.KillRange.Value:0.0}m\n" +
                $"[Diag] local seeker: {Seeker != null && GameRefs.IsLocal(Seeker)}  isLocal: {Seeker?.isLocal}  " +
                $"typing: {GameRefs.IsTyping}  camera: {ThirdPersonCamera.MainCameraName} ({ThirdPersonCamera.GameCameraCount} cams) " +
                $"(moved {ThirdPersonCamera.CamerasMoved}, last frame {Time.frameCount - ThirdPersonCamera.AppliedFrame} ago)\n" +
                $"[Diag] clicks L/R: {_rawAttackPresses}/{_rawRoarPresses}  pos: {SeekerPosition():F1}\n" +
                $"[Diag] last error: {_lastError}\n\n{L.TestKeys}";
            float w = 640 * u;
            var r = new Rect(12, 60 * u, w, 500 * u);
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x + 8, r.y + 6, r.width - 16, r.height - 12), info, _debugStyle);
        }

        private void DrawResults(float sw, float sh, float u)
        {
            if (_scoreStyle == null)
                _scoreStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _scoreStyle.fontSize = Mathf.RoundToInt(22 * u);
            // Height covers a title, one row per name and a spare row: 4 names at u = 1 give (2 +
            // 4) × 34 + 20 = 224 pixels.
            float rowH = 34 * u, w = 560 * u, h = (2 + _sbNames.Length) * rowH + 20 * u;
            var r = new Rect((sw - w) / 2, sh * 0.12f, w, h);
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(r, _white);
            GUI.color = new Color(1f, 0.85f, 0.3f);
            GUI.Label(new Rect(r.x + 16 * u, r.y + 8 * u, w, rowH), L.ScoreTitle, _scoreStyle);
            for (int i = 0; i < _sbNames.Length; i++)
            {
                float y = r.y + 8 * u + (i + 1.3f) * rowH;
                // The arrays are bounds-checked separately; a missing entry shows as 0 or not
                // seeker.
                bool isSeeker = i < _sbSeeker.Length && _sbSeeker[i];
                GUI.color = isSeeker ? new Color(1f, 0.45f, 0.4f) : Color.white;
                GUI.Label(new Rect(r.x + 16 * u, y, w * 0.6f, rowH), $"{i + 1}. {_sbNames[i]}{(isSeeker ? "  (" + L.SeekerWord + ")" : "")}", _scoreStyle);
                GUI.color = new Color(0.6f, 1f, 0.6f);
                GUI.Label(new Rect(r.x + w * 0.62f, y, w * 0.18f, rowH), "+" + (i < _sbRound.Length ? _sbRound[i] : 0), _scoreStyle);
                GUI.color = Color.white;
                GUI.Label(new Rect(r.x + w * 0.80f, y, w * 0.20f, rowH), (i < _sbTotal.Length ? _sbTotal[i] : 0).ToString(), _scoreStyle);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Layout-based scoreboard; the reset button appears only with host controls and a
        /// non-empty board.
        /// </summary>
        private void DrawScoreList(bool hostControls)
        {
            GUILayout.Space(6);
            GUILayout.Label(L.ScoreTitle);
            if (_sbNames.Length == 0) GUILayout.Label("  " + L.NoScores);
            for (int i = 0; i < _sbNames.Length; i++)
                GUILayout.Label($"  {i + 1}. {_sbNames[i]}: {(i < _sbTotal.Length ? _sbTotal[i] : 0)}");
            if (hostControls && _sbNames.Length > 0 && GUILayout.Button(L.ResetScores)) HostResetScores();
        }

        private Texture2D Tex(Color c)
        {
            // Destroyed textures compare equal to null in Unity, so a cached texture that was
            // destroyed is rebuilt.
            if (_texCache.TryGetValue(c, out var t) && t != null) return t;
            // Hidden and not saved with the scene, so the cache can keep these textures across
            // scene loads.
            t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            _texCache[c] = t;
            return t;
        }

        private void EnsureChoiceStyles(float u)
        {
            // Styles are built once on the first call inside OnGUI, while sizes and padding are
            // refreshed every call for the current scale.
            if (_cardStyle == null)
            {
                _cardStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true };
                _cardStyle.normal.background = Tex(new Color(0.11f, 0.08f, 0.09f, 0.97f));
                _cardStyle.hover.background = Tex(new Color(0.22f, 0.12f, 0.13f, 1f));
                _cardStyle.active.background = Tex(new Color(0.4f, 0.1f, 0.1f, 1f));
                _cardStyle.normal.textColor = _cardStyle.hover.textColor = _cardStyle.active.textColor = Color.white;
                _cardSelStyle = new GUIStyle(_cardStyle);
                _cardSelStyle.normal.background = Tex(new Color(0.55f, 0.08f, 0.08f, 1f));
                _cardSelStyle.hover.background = Tex(new Color(0.62f, 0.1f, 0.1f, 1f));
                _chTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _chBody = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft };
                _chBtn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _chBtn.normal.background = Tex(new Color(0.18f, 0.16f, 0.17f, 1f));
                _chBtn.hover.background = Tex(new Color(0.28f, 0.24f, 0.25f, 1f));
                _chBtn.normal.textColor = _chBtn.hover.textColor = Color.white;
                _chBtnMain = new GUIStyle(_chBtn);
                _chBtnMain.normal.background = Tex(new Color(0.7f, 0.1f, 0.08f, 1f));
                _chBtnMain.hover.background = Tex(new Color(0.85f, 0.15f, 0.1f, 1f));
            }
            _cardStyle.fontSize = _cardSelStyle.fontSize = Mathf.RoundToInt(19 * u);
            _cardStyle.padding = _cardSelStyle.padding = new RectOffset((int)(12 * u), (int)(10 * u), (int)(9 * u), (int)(6 * u));
            _chTitle.fontSize = Mathf.RoundToInt(34 * u);
            _chBody.fontSize = Mathf.RoundToInt(18 * u);
            _chBtn.fontSize = _chBtnMain.fontSize = Mathf.RoundToInt(20 * u);
        }

        /// <summary>Full screen monster picker shown during the preparation phase to the seeker.</summary>
        private void DrawChoiceScreen(float sw, float sh, float u)
        {
            // Clicking a card sends MsgChoose instead of switching directly; the selection follows
            // _monsterName, so the highlight moves only when the message comes back through
            // Handle. Clicking the selected card sends nothing.
            EnsureChoiceStyles(u);
            var catalog = MonsterCatalog.Entries;
            float remaining = Mathf.Max(0f, _phaseEndTime - Time.time);

            GUI.color = new Color(0f, 0f, 0f, 0.92f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
            GUI.color = Color.white;

            float w = Mathf.Min(sw - 40 * u, 1280 * u);
            float h = Mathf.Min(sh - 40 * u, 820 * u);
            var panel = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            GUI.DrawTexture(panel, Tex(new Color(0.06f, 0.045f, 0.05f, 1f)));
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 4 * u), Tex(new Color(0.8f, 0.1f, 0.08f, 1f)));

            float pad = 24 * u;
            // header
            GUI.color = new Color(1f, 0.25f, 0.2f);
            GUI.Label(new Rect(panel.x + pad, panel.y + 14 * u, w * 0.7f, 50 * u), L.ChooseYourMonster.ToUpperInvariant(), _chTitle);
            GUI.color = Color.white;
            var timerStyle = new GUIStyle(_chTitle) { alignment = TextAnchor.MiddleRight };
            GUI.Label(new Rect(panel.x + w * 0.5f, panel.y + 14 * u, w * 0.5f - pad, 50 * u), $"{Mathf.CeilToInt(remaining)}s", timerStyle);
            GUI.color = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(panel.x + pad, panel.y + 62 * u, w - 2 * pad, 26 * u), L.ChoiceHint(Mathf.CeilToInt(remaining)), _chBody);
            // time bar
            var bar = new Rect(panel.x + pad, panel.y + 92 * u, w - 2 * pad, 6 * u);
            GUI.color = Color.white;
            GUI.DrawTexture(bar, Tex(new Color(1f, 1f, 1f, 0.12f)));
            // The bar shrinks with the hiding time left: 10 s left of 30 fills a third.
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(remaining / _hideDuration), bar.height), Tex(new Color(0.9f, 0.15f, 0.1f, 1f)));

            // layout: card grid left, preview right
            float gridTop = panel.y + 112 * u;
            float gridBottom = panel.yMax - pad;
            float previewW = w * 0.64f;
            var grid = new Rect(panel.x + pad, gridTop, previewW - pad, gridBottom - gridTop);
            // Three columns when the grid is wider than 700u: at 1920×1080 the grid is about 795
            // pixels, giving 3 cards about 252 pixels wide.
            int cols = grid.width > 700 * u ? 3 : 2;
            float gap = 10 * u, cardH = 66 * u;
            // 18u is left for the vertical scrollbar.
            float cardW = (grid.width - 18 * u - gap * (cols - 1)) / cols;
            int rows = Mathf.CeilToInt(catalog.Count / (float)cols);
            var content = new Rect(0, 0, grid.width - 18 * u, rows * (cardH + gap));
            _choiceScroll = GUI.BeginScrollView(grid, _choiceScroll, content);
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                bool sel = entry.Name == _monsterName;
                var r = new Rect((i % cols) * (cardW + gap), (i / cols) * (cardH + gap), cardW, cardH);
                var ab = entry.Ability;
                string abilityLine = $"<color={Abilities.Color(ab)}>★ {Abilities.Name(ab)}</color>";
                string label = $"<b>{entry.Name}</b>\n<size={Mathf.RoundToInt(15f * u)}>{abilityLine}</size>";
                if (GUI.Button(r, label, sel ? _cardSelStyle : _cardStyle) && !sel)
                    Send(MsgChoose, entry.Name);
            }
            GUI.EndScrollView();

            // preview panel right of the cards
            var preview = new Rect(panel.x + previewW + pad * 0.5f, gridTop, w - previewW - pad * 1.5f, gridBottom - gridTop);
            GUI.DrawTexture(preview, Tex(new Color(0.1f, 0.075f, 0.08f, 1f)));
            var cur = MonsterCatalog.Find(_monsterName);
            float px = preview.x + 18 * u, pw = preview.width - 36 * u;
            float py = preview.y + 16 * u;
            GUI.color = new Color(1f, 0.6f, 0.5f);
            GUI.Label(new Rect(px, py, pw, 26 * u), L.YouAre, _chBody);
            GUI.color = Color.white;
            var nameStyle = new GUIStyle(_chTitle) { wordWrap = true, fontSize = Mathf.RoundToInt(30 * u) };
            GUI.Label(new Rect(px, py + 26 * u, pw, 80 * u), _monsterName ?? "?", nameStyle);
            string controls =
                $"<b>{L.Abilities}</b>\n" +
                $"• {BindName(_attackAction)}: {L.AbilityAttack}\n" +
                $"• {BindName(_roarAction)}: {L.AbilityRoar}\n" +
                (cur != null ? $"• <color={Abilities.Color(cur.Ability)}><b>{BindName(_specialAction)}: ★ {Abilities.Name(cur.Ability)}</b>\n   {Abilities.Description(cur.Ability)}</color>\n" : "") +
                $"• {BindName(_viewAction)}: {L.AbilityView}\n\n" +
                $"<color=#bfb3b5>{L.ChoiceInfo}</color>";
            GUI.Label(new Rect(px, py + 110 * u, pw, preview.height - 110 * u - 140 * u), controls, _chBody);
            float buttonY = preview.yMax - 128 * u;
            // Random sends a random catalog name, which can be the current one; nothing is sent
            // with an empty catalog.
            if (GUI.Button(new Rect(px, buttonY, pw, 52 * u), L.RandomMonster, _chBtn) && catalog.Count > 0)
                Send(MsgChoose, catalog[UnityEngine.Random.Range(0, catalog.Count)].Name);
            // Done only closes the picker here; the chosen monster stays.
            if (GUI.Button(new Rect(px, buttonY + 62 * u, pw, 56 * u), L.Done + "  (Enter)", _chBtnMain))
                _choiceOpen = false;
        }

        /// <summary>
        /// Seeker-only keys while choosing: C reopens the picker, Enter closes it, arrows or WASD
        /// move the selection. The step assumes three columns even when the grid drew two, and the
        /// index is clamped, not wrapped: with 10 monsters at index 8, down gives 9.
        /// </summary>
        private void ChoiceKeys()
        {
            if (!RoundActive || Phase != Phase.Hiding || !_roundSeekerChooses || Seeker == null || !GameRefs.IsLocal(Seeker)) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (!_choiceOpen)
            {
                if (kb[Key.C].wasPressedThisFrame) _choiceOpen = true;
                return;
            }
            if (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame)
            {
                _choiceOpen = false;
                return;
            }
            var catalog = MonsterCatalog.Entries;
            if (catalog.Count == 0) return;
            int cols = 3;
            int step = 0;
            if (kb[Key.RightArrow].wasPressedThisFrame || kb[Key.D].wasPressedThisFrame) step = 1;
            else if (kb[Key.LeftArrow].wasPressedThisFrame || kb[Key.A].wasPressedThisFrame) step = -1;
            else if (kb[Key.DownArrow].wasPressedThisFrame || kb[Key.S].wasPressedThisFrame) step = cols;
            else if (kb[Key.UpArrow].wasPressedThisFrame || kb[Key.W].wasPressedThisFrame) step = -cols;
            if (step == 0) return;
            int current = 0;
            // An unknown current name counts as index 0.
            for (int i = 0; i < catalog.Count; i++) if (catalog[i].Name == _monsterName) current = i;
            int next = Mathf.Clamp(current + step, 0, catalog.Count - 1);
            // Only a real change is sent.
            if (catalog[next].Name != _monsterName) Send(MsgChoose, catalog[next].Name);
        }

        private static string BindName(InputAction? a)
        {
            if (a == null) return "?";
            // Any failure while reading the binding shows as '?'.
            try { return a.GetBindingDisplayString(); }
            catch { return "?"; }
        }

        private static string Cooldown(float readyAt)
        {
            float left = readyAt - Time.time;
            // Returns ' (1.5s)' style text while cooling, else an empty string.
            return left > 0 ? $" ({left:0.0}s)" : "";
        }

        private int CountAliveHidersLocal()
        {
            // Same count as AliveHiders plus alive dummies, without allocating the hider list
            // twice.
            return AllPlayers().Count(p => _hiderViewIds.Contains(p.photonView.ViewID) && IsAlive(p)) + AliveDummies().Count;
        }

        private static void ShadowLabel(Rect r, string text, GUIStyle style)
        {
            // cheap drop shadow instead of an outline: two GUI passes
            var prev = GUI.color;
            // The shadow is drawn 2 pixels down and right at 85 percent of the current alpha, then
            // the label in the caller's colour on top.
            GUI.color = new Color(0f, 0f, 0f, prev.a * 0.85f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            GUI.color = prev;
            GUI.Label(r, text, style);
        }

        // ---------------- F8 handling menu ----------------
        private GUIStyle? _mHead, _mSection, _mSmall, _pillOn, _pillOff, _mValue;

        private void EnsureMenuStyles(float u)
        {
            // Reuses the card and button styles and sizes them for this scale before the menu
            // styles are built.
            EnsureChoiceStyles(u); // reuse card styles and button styles
            if (_mHead == null)
            {
                _mHead = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _mSection = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _mSmall = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };
                _mValue = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
                _pillOn = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, richText = true };
                _pillOn.normal.background = Tex(new Color(0.16f, 0.32f, 0.18f, 1f));
                _pillOn.hover.background = Tex(new Color(0.2f, 0.4f, 0.22f, 1f));
                _pillOn.normal.textColor = _pillOn.hover.textColor = Color.white;
                _pillOff = new GUIStyle(_pillOn);
                _pillOff.normal.background = Tex(new Color(0.16f, 0.13f, 0.14f, 1f));
                _pillOff.hover.background = Tex(new Color(0.24f, 0.19f, 0.2f, 1f));
                _pillOff.normal.textColor = _pillOff.hover.textColor = new Color(0.8f, 0.75f, 0.76f);
            }
            _mHead.fontSize = Mathf.RoundToInt(32 * u);
            _mSection.fontSize = Mathf.RoundToInt(20 * u);
            _mSmall.fontSize = Mathf.RoundToInt(16 * u);
            _mValue.fontSize = Mathf.RoundToInt(16 * u);
            _pillOn.fontSize = _pillOff.fontSize = Mathf.RoundToInt(16 * u);
            _pillOn.padding = _pillOff.padding = new RectOffset((int)(12 * u), (int)(8 * u), (int)(6 * u), (int)(6 * u));
        }

        private void DrawStartMenu(float sw, float sh, float u)
        {
            EnsureMenuStyles(u);
            // The three-column host menu needs the host, no running round and a loaded level;
            // otherwise the simple menu is shown.
            bool hostMode = IsHost && !RoundActive && InLevel();
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
            GUI.color = Color.white;

            float w = hostMode ? Mathf.Min(sw - 40 * u, 1400 * u) : Mathf.Min(sw - 40 * u, 640 * u);
            // One row per score entry, at least one, plus two for the host's reset button.
            int teamRows = Mathf.Max(1, _sbNames.Length) + (IsHost && _sbNames.Length > 0 ? 2 : 0);
            // The simple menu's height adds header, status, score rows and padding, then is capped
            // to the screen below.
            float h = 74 * u + 40 * u + (RoundActive ? (IsHost ? 130 * u : 70 * u) : 40 * u) + 50 * u + teamRows * 26 * u + 30 * u;
            if (hostMode) h = Mathf.Min(sh - 40 * u, 860 * u);
            else h = Mathf.Min(sh - 40 * u, h);
            var panel = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            GUI.DrawTexture(panel, Tex(new Color(0.06f, 0.045f, 0.05f, 1f)));
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 4 * u), Tex(new Color(0.8f, 0.1f, 0.08f, 1f)));

            float pad = 24 * u;
            GUI.color = new Color(1f, 0.25f, 0.2f);
            GUI.Label(new Rect(panel.x + pad, panel.y + 12 * u, w - 200 * u, 50 * u), "HIDE & SEEK · MONSTER", _mHead);
            GUI.color = Color.white;
            if (GUI.Button(new Rect(panel.xMax - pad - 120 * u, panel.y + 18 * u, 120 * u, 38 * u), L.Close + "  (" + Plugin.MenuKey.Value + ")", _chBtn))
                _menuOpen = false;

            var body = new Rect(panel.x + pad, panel.y + 74 * u, w - 2 * pad, h - 74 * u - pad);
            if (!hostMode)
            {
                // simple single column (non-host or no level loaded)
                DrawSimpleMenu(body, u);
                return;
            }

            float gap = 16 * u;
            // Seeker list takes 22 percent, the monster grid 42 percent, and rules get what
            // remains after two gaps.
            float c1w = body.width * 0.22f;
            float c2w = body.width * 0.42f;
            float c3w = body.width - c1w - c2w - 2 * gap;
            var col1 = new Rect(body.x, body.y, c1w, body.height);
            var col2 = new Rect(col1.xMax + gap, body.y, c2w, body.height);
            var col3 = new Rect(col2.xMax + gap, body.y, c3w, body.height);
            foreach (var c in new[] { col1, col2, col3 })
                GUI.DrawTexture(c, Tex(new Color(0.1f, 0.075f, 0.08f, 1f)));

            DrawSeekerColumn(col1, u);
            DrawMonsterColumn(col2, u);
            DrawRulesColumn(col3, u);
        }

        private void DrawSeekerColumn(Rect r, float u)
        {
            float pad = 14 * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8 * u, r.width, 32 * u), "1 · " + L.ChooseSeekerShort, _mSection);
            var players = AllPlayers().Where(IsAlive).ToList();
            // A selected player who is gone or dead reverts the choice to random.
            if (_selectedViewId >= 0 && !players.Any(pl => pl.photonView.ViewID == _selectedViewId))
                _selectedViewId = -1;
            var area = new Rect(r.x + pad, r.y + 48 * u, r.width - 2 * pad, r.height - 56 * u);
            float rowH = 50 * u, gap = 8 * u;
            var content = new Rect(0, 0, area.width - 18 * u, (players.Count + 1) * (rowH + gap));
            _menuScrollSeeker = GUI.BeginScrollView(area, _menuScrollSeeker, content);
            float y = 0f;
            // The random row comes first, and is highlighted whenever the choice is -1.
            if (GUI.Button(new Rect(0, y, content.width, rowH), $"<b>{L.Random}</b>", _selectedViewId < 0 ? _cardSelStyle : _cardStyle))
                _selectedViewId = -1;
            y += rowH + gap;
            foreach (var p in players)
            {
                int vid = p.photonView.ViewID;
                string suffix = GameRefs.IsLocal(p) ? $"  <color=#a89a9c>({L.You})</color>" : "";
                if (GUI.Button(new Rect(0, y, content.width, rowH), $"<b>{NameOf(p)}</b>{suffix}", _selectedViewId == vid ? _cardSelStyle : _cardStyle))
                    _selectedViewId = vid;
                y += rowH + gap;
            }
            GUI.EndScrollView();
        }

        private void DrawMonsterColumn(Rect r, float u)
        {
            float pad = 14 * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8 * u, r.width, 32 * u), "2 · " + L.ChooseMonster, _mSection);
            // toggle: seeker picks the monster during preparation
            bool seekerChooses = Plugin.SeekerChoosesMonster.Value;
            var mode = new Rect(r.x + pad, r.y + 46 * u, r.width - 2 * pad, 40 * u);
            // The toggle writes the config value directly; it is copied into the next start
            // message.
            if (GUI.Button(mode, (seekerChooses ? "<color=#7dff8a>[" + L.On + "]</color>  " : "<color=#a89a9c>[" + L.Off + "]</color>  ") + L.SeekerChooses, seekerChooses ? _pillOn : _pillOff))
                Plugin.SeekerChoosesMonster.Value = !seekerChooses;
            GUI.color = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(new Rect(r.x + pad, mode.yMax + 4 * u, r.width - 2 * pad, 44 * u), seekerChooses ? L.StartMonsterHint : L.FixedMonsterHint, _mSmall);
            GUI.color = Color.white;

            var catalog = MonsterCatalog.Entries;
            var grid = new Rect(r.x + pad, mode.yMax + 54 * u, r.width - 2 * pad, r.yMax - mode.yMax - 62 * u);
            // card grid: Random first, then all monsters (abilities shown)
            int cols = 2;
            float gap = 8 * u, rowH = 58 * u;
            int count = catalog.Count + 1;
            // Count includes the Random card: 6 monsters make 7 cards in ceil(3.5) = 4 rows.
            var content = new Rect(0, 0, grid.width - 18 * u, Mathf.CeilToInt(count / (float)cols) * (rowH + gap));
            _menuScrollMonster = GUI.BeginScrollView(grid, _menuScrollMonster, content);
            float cardW = (grid.width - 18 * u - gap) / cols;
            for (int i = 0; i < count; i++)
            {
                var card = new Rect((i % cols) * (cardW + gap), (i / cols) * (rowH + gap), cardW, rowH);
                if (i == 0)
                {
                    string randomLabel = $"<b>{L.Random}</b>\n<size={Mathf.RoundToInt(14 * u)}><color=#a89a9c>{L.RandomMonsterHint}</color></size>";
                    if (GUI.Button(card, randomLabel, _selectedMonster == RandomMonster ? _cardSelStyle : _cardStyle))
                        _selectedMonster = RandomMonster;
                }
                else
                {
                    // Card index 0 is Random, so catalog entries are offset by one.
                    var entry = catalog[i - 1];
                    var ab = entry.Ability;
                    string label = $"<b>{entry.Name}</b>\n<size={Mathf.RoundToInt(14 * u)}><color={Abilities.Color(ab)}>★ {Abilities.Name(ab)}</color></size>";
                    if (GUI.Button(card, label, _selectedMonster == entry.Name ? _cardSelStyle : _cardStyle))
                        _selectedMonster = entry.Name;
                }
            }
            GUI.EndScrollView();
            if (catalog.Count == 0) GUI.Label(new Rect(grid.x, grid.y + 70 * u, grid.width, 60 * u), L.NoMonsters, _mSmall);
        }

        private void DrawRulesColumn(Rect r, float u)
        {
            float pad = 14 * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8 * u, r.width, 32 * u), "3 · " + L.Rules, _mSection);
            float startH = 64 * u;
            GUILayout.BeginArea(new Rect(r.x + pad, r.y + 46 * u, r.width - 2 * pad, r.height - 46 * u - startH - 2 * pad));
            _menuScrollRules = GUILayout.BeginScrollView(_menuScrollRules);
            // Each control writes its config value back every frame; the next HostStartRound reads
            // them.
            Plugin.HideTime.Value = MenuSlider(L.HideTime, Plugin.HideTime.Value, 5f, 120f, "s", 0, u);
            Plugin.RoundTime.Value = MenuSlider(L.RoundTime, Plugin.RoundTime.Value, 30f, 900f, "s", 0, u);
            Plugin.AttackRange.Value = MenuSlider(L.AttackRange, Plugin.AttackRange.Value, 1f, 5f, "m", 1, u);
            Plugin.SeekerSpeed.Value = MenuSlider(L.SeekerSpeed, Plugin.SeekerSpeed.Value, 0.5f, 2.5f, "x", 2, u);
            Plugin.MonsterScale.Value = MenuSlider(L.MonsterSize, Plugin.MonsterScale.Value, 0.5f, 2f, "x", 2, u);
            GUILayout.Space(6 * u);
            Plugin.SeekerInvincible.Value = MenuToggle(L.Invincible, Plugin.SeekerInvincible.Value, u);
            Plugin.DisableEnemies.Value = MenuToggle(L.DisableEnemies, Plugin.DisableEnemies.Value, u);
            Plugin.BlindSeekerWhileHiding.Value = MenuToggle(L.Blind, Plugin.BlindSeekerWhileHiding.Value, u);
            Plugin.MonsterCanGrab.Value = MenuToggle(L.CanGrab, Plugin.MonsterCanGrab.Value, u);
            Plugin.TestMode.Value = MenuToggle(L.TestMode, Plugin.TestMode.Value, u);
            if (Plugin.TestMode.Value) GUILayout.Label("<color=#a89a9c>" + L.TestModeHint + "</color>", _mSmall);
            GUILayout.Space(10 * u);
            GUILayout.Label(L.ScoreTitle, _mSection);
            if (_sbNames.Length == 0) GUILayout.Label("<color=#a89a9c>" + L.NoScores + "</color>", _mSmall);
            for (int i = 0; i < _sbNames.Length; i++)
                GUILayout.Label($"{i + 1}. {_sbNames[i]}  <b>{(i < _sbTotal.Length ? _sbTotal[i] : 0)}</b>", _mSmall);
            if (_sbNames.Length > 0 && GUILayout.Button(L.ResetScores, _chBtn, GUILayout.Height(34 * u)))
                HostResetScores();
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Start is enabled with two alive players, in singleplayer, or in test mode;
            // HostStartRound repeats these checks.
            bool canStart = AllPlayers().Where(IsAlive).Count() >= 2 || !SemiFunc.IsMultiplayer() || Plugin.TestMode.Value;
            var startR = new Rect(r.x + pad, r.yMax - startH - pad, r.width - 2 * pad, startH);
            if (!canStart)
            {
                GUI.color = new Color(1f, 0.6f, 0.5f);
                GUI.Label(new Rect(startR.x, startR.y - 26 * u, startR.width, 24 * u), L.NotEnoughPlayers, _mSmall);
                GUI.color = Color.white;
            }
            // GUI.enabled is reset after the button so later GUI is not greyed out.
            GUI.enabled = canStart;
            var big = new GUIStyle(_chBtnMain) { fontSize = Mathf.RoundToInt(26 * u) };
            if (GUI.Button(startR, L.Start.ToUpperInvariant(), big)) HostStartRound();
            GUI.enabled = true;
        }

        private float MenuSlider(string label, float value, float min, float max, string unit, int decimals, float u)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _mSmall);
            // The label shows the value from before this frame's slider movement.
            GUILayout.Label(value.ToString("F" + decimals) + unit, _mValue, GUILayout.Width(70 * u));
            GUILayout.EndHorizontal();
            value = GUILayout.HorizontalSlider(value, min, max, GUILayout.Height(18 * u));
            GUILayout.Space(6 * u);
            // Whole-number sliders round their result: 37.6 becomes 38.
            if (decimals == 0) value = Mathf.Round(value);
            return value;
        }

        private bool MenuToggle(string label, bool value, float u)
        {
            string text = (value ? "<color=#7dff8a>[" + L.On + "]</color>  " : "<color=#a89a9c>[" + L.Off + "]</color>  ") + label;
            // A click returns the flipped value, which the caller writes back.
            if (GUILayout.Button(text, value ? _pillOn : _pillOff, GUILayout.Height(34 * u))) value = !value;
            GUILayout.Space(4 * u);
            return value;
        }

        private void DrawSimpleMenu(Rect body, float u)
        {
            GUILayout.BeginArea(body);
            // Explains why the host controls are missing: not the host, or no level loaded.
            if (!IsHost) GUILayout.Label(L.HostOnly, _mSmall);
            else if (!InLevel()) GUILayout.Label(L.OnlyInLevel, _mSmall);
            if (RoundActive)
            {
                GUILayout.Label("<b>" + L.RoundRunning + "</b>", _mSmall);
                if (Seeker != null) GUILayout.Label(L.MonsterSpecialInfo(NameOf(Seeker) + ": " + _monsterName, _monster != null ? Abilities.Name(_monster.Ability) : "-"), _mSmall);
                // Abort goes through MsgEnd, so every client ends the round with the aborted
                // banner.
                if (IsHost && GUILayout.Button(L.Abort, _chBtnMain, GUILayout.Height(44 * u))) Send(MsgEnd, (int)Winner.Aborted);
            }
            GUILayout.Space(12 * u);
            GUILayout.Label(L.ScoreTitle, _mSection);
            if (_sbNames.Length == 0) GUILayout.Label("<color=#a89a9c>" + L.NoScores + "</color>", _mSmall);
            for (int i = 0; i < _sbNames.Length; i++)
                GUILayout.Label($"{i + 1}. {_sbNames[i]}  <b>{(i < _sbTotal.Length ? _sbTotal[i] : 0)}</b>", _mSmall);
            // Only the host can reset scores; other clients just see the list.
            if (IsHost && _sbNames.Length > 0 && GUILayout.Button(L.ResetScores, _chBtn, GUILayout.Height(34 * u))) HostResetScores();
            GUILayout.EndArea();
        }
    }
}
