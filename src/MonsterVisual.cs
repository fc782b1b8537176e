/*
 * Builds and runs a visual-only monster that tracks one player avatar. Create makes a GameObject
 * whose Init looks up a catalog entry, clones and strips its enemy prefab into a "Body" container,
 * or builds a primitive figure when that yields nothing. Init then scales and grounds the model,
 * adds a 3D AudioSource and hides a remote avatar's own renderers. Each LateUpdate copies the
 * follow target's position, eases toward its heading, re-hides the avatar body, grounds the model
 * again twice after spawn and passes the measured speed to Animate, which drives the animator by
 * matching parameter names. PlayAttack, PlayRoar, LaserFrame and SetBodyVisible are called from
 * outside, and OnDestroy re-enables the avatar renderers that HideOriginal switched off.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>
    /// The monster the seeker turns into, as seen by everybody. It follows the seeker avatar
    /// (one monster per player; for remote players the original body is hidden).
    /// Visual: a stripped clone of a game enemy (so it is animated by the game's animators exactly
    /// like the real enemy) with every gameplay script, AI, collider, AudioSource and network sync
    /// removed. If cloning fails, a simple custom monster built from primitives is used.
    /// </summary>
    internal class MonsterVisual : MonoBehaviour
    {
        /// <summary>
        /// The avatar being followed. Once it is destroyed, FollowTarget returns null and
        /// LateUpdate destroys this monster.
        /// </summary>
        private PlayerAvatar _avatar;
        /// <summary>
        /// Set once in Init. It decides the follow target, where the yaw comes from and whether the
        /// avatar body gets hidden.
        /// </summary>
        private bool _isLocal;
        /// <summary>
        /// Root of the shown model, either the container from CloneEnemyVisual or the primitive
        /// root from BuildFallback. GroundBody shifts it vertically and SetBodyVisible toggles it.
        /// </summary>
        private Transform _body;
        /// <summary>
        /// Set only for a cloned enemy whose chosen visual root carries an Animator. For the
        /// fallback model it stays null, so Animate then only moves the fallback rig.
        /// </summary>
        private Animator _animator;
        private AudioSource _audio;
        private MonsterCatalog.Entry _entry;          // null → custom monster
        /// <summary>
        /// Measured model height, 2 m by default. It is overwritten only by measurements above 0.2
        /// m, so a zero size from a body with no visible renderers keeps the previous value.
        /// PlaySound and MuzzlePosition use it.
        /// </summary>
        public float BodyHeight { get; private set; } = 2f;
        public string LastSoundInfo { get; private set; } = "-";
        public string DebugInfo { get; private set; } = "";
        /// <summary>
        /// Name and renderer count of the chosen animator subtree, shown only in DebugInfo.
        /// </summary>
        private string _subtree = "-";
        /// <summary>
        /// Root position at the previous LateUpdate, used to estimate speed from the movement
        /// between frames.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// Avatar renderers that this monster disabled. OnDestroy re-enables exactly these.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

        // refresh hiding of the original avatar body (game may re-enable materials)
        private float _refreshTimer;
        // attack lunge visual
        private float _lungeTimer;
        // own smooth yaw
        private float _yaw;
        /// <summary>
        /// Seconds since spawn. Together with _regrounds it schedules the two delayed GroundBody
        /// calls.
        /// </summary>
        private float _age;
        /// <summary>
        /// Number of delayed re-groundings done so far: 0, 1 or 2.
        /// </summary>
        private int _regrounds;

        // fallback rig parts
        private Transform _jaw;
        private Transform _armL;
        private Transform _armR;
        /// <summary>
        /// Point light in the fallback head. Animate flickers its intensity.
        /// </summary>
        private Light _light;

        /// <summary>
        /// Also "Monster" when a requested name was not found in the catalog.
        /// </summary>
        public string MonsterName => _entry == null ? "Monster" : _entry.Name;
        /// <summary>
        /// True whenever no usable clone was produced: the name was unknown, cloning threw, or the
        /// clone had no renderers.
        /// </summary>
        public bool IsFallback { get; private set; }

        /// <summary>
        /// Returns null for a missing avatar. Otherwise Init runs synchronously before the caller
        /// gets the component, so LateUpdate never sees uninitialised fields.
        /// </summary>
        public static MonsterVisual Create(PlayerAvatar avatar, string monsterName, float scale)
        {
            if (avatar == null) return null;
            var go = new GameObject("HNS_Monster");
            var monster = go.AddComponent<MonsterVisual>();
            monster.Init(avatar, monsterName, scale);
            return monster;
        }

        private void Init(PlayerAvatar avatar, string monsterName, float scale)
        {
            _avatar = avatar;
            _isLocal = GameRefs.IsLocal(avatar);
            // A found entry leads to the clone attempt. A null result leads to the fallback model.
            _entry = MonsterCatalog.Find(monsterName);

            // The root is placed at the target before building. _lastPos is taken after this, so
            // the first speed estimate does not count a jump from the world origin.
            var follow = FollowTarget();
            if (follow != null)
            {
                transform.position = follow.position;
                _yaw = follow.eulerAngles.y;
            }
            _lastPos = transform.position;

            if (_entry != null)
            {
                try
                {
                    // A null result (no renderers) and a logged exception both leave _body null,
                    // so both end in the fallback below.
                    _body = CloneEnemyVisual(_entry.Prefab);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Could not clone '" + _entry.Name + "': " + e.Message);
                }
            }
            else if (!string.IsNullOrEmpty(monsterName))
            {
                Plugin.Log.LogWarning("Monster '" + monsterName + "' not in catalog – using custom monster.");
            }

            // This catches every failure path above, so _body is set after this block.
            if (_body == null)
            {
                IsFallback = true;
                BuildFallback();
            }

            // Scaling happens before GroundBody, so the measured size and foot offset include it.
            // For example, a 2.4 m model with scale 0.5 reports a BodyHeight of 1.2 m.
            _body.localScale *= scale;
            // Moves the root and all descendants, inactive ones included, to layer 0.
            SetLayerRecursive(gameObject, 0);
            // First grounding right after the build. LateUpdate repeats it once the animator pose
            // has settled.
            var size = GroundBody();
            if (size.y > 0.2f)
                BodyHeight = size.y;

            // diagnostics so a misconfigured prefab is obvious in the test-mode overlay
            int renderers = _body.GetComponentsInChildren<Renderer>(true).Length;
            // Lists the controller name and each parameter as name:type, such as "Walk:Bool", so
            // the name matching in InitAnimator and Animate can be checked in the overlay.
            var paramsInfo = "none";
            if (_animator != null && _animator.runtimeAnimatorController != null)
                paramsInfo = _animator.runtimeAnimatorController.name + " [" + string.Join(", ",
                    _animator.parameters.Select(p => p.name + ":" + p.type)) + "]";
            else if (_animator != null)
                paramsInfo = "no controller";

            DebugInfo = "Model: " + (IsFallback ? "CUSTOM (fallback)" : "game enemy")
                + "\nSubtree: " + _subtree
                + "\n" + string.Format("Renderers: {0}   Size: {1:0.0} x {2:0.0} x {3:0.0} m\n", renderers, size.x, size.y, size.z)
                + string.Format("Stripped components: {0} (failed: {1})\n", _stripped, _stripFailed)
                + string.Format("Sounds: roar {0}, attack {1}\n", _entry?.RoarClips.Count ?? 0, _entry?.AttackClips.Count ?? 0)
                + "Animator: " + paramsInfo;
            Plugin.Log.LogInfo("[Monster] '" + MonsterName + "' built for " + (_isLocal ? "local" : "remote") + " player\n" + DebugInfo);

            // Local output used for clips and the generated growl, not for the game's Sound path.
            // It is fully 3D, with linear rolloff from full volume at 3 m to silence at 40 m.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.spatialBlend = 1f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            _audio.minDistance = 3f;
            _audio.maxDistance = 40f;
            _audio.volume = 1f;
            _audio.playOnAwake = false;

            // Runs last, so the avatar body is hidden only once the replacement exists. It does
            // nothing for the local player.
            HideOriginal();
        }

        /// <summary>
        /// Clones an enemy prefab and reduces it to its visuals only (renderers, meshes, animator).
        /// The animator subtree with the most renderers becomes the monster body; a SemiLaser found
        /// in the prefab is kept and moved onto the monster. Components that cannot be removed are
        /// disabled instead.
        /// </summary>
        private Transform CloneEnemyVisual(GameObject prefab)
        {
            // keep the clone inactive while stripping (Awake/Start must not run) and in a holder
            // detached from the avatar
            var holder = new GameObject("HNS_Holder");
            // Instantiating under an inactive parent leaves the clone inactive in the hierarchy,
            // so its scripts do not wake up before they are stripped.
            holder.SetActive(false);
            var clone = Instantiate(prefab, holder.transform);

            // the laser sight is kept (its subtree is not stripped)
            SemiLaser keepLaser = null;
            // A failing lookup is swallowed and treated as a monster without a laser.
            try { keepLaser = clone.GetComponentInChildren<SemiLaser>(true); } catch { }
            // Everything under this transform is excluded from stripping, so the laser keeps all
            // of its own components.
            var keepSubtree = keepLaser != null ? keepLaser.transform : null;

            StripComponents(clone, keepSubtree);

            // root = the animator subtree with the most renderers
            Transform visual = null;
            int visualRenderers = 0;
            // Inactive animators are counted too. An animator's count includes renderers under
            // nested animators, so an enclosing animator scores at least as high as one inside it.
            // Because of the strict >, a later animator replaces an earlier one only with more
            // renderers. For example, 3 then 12 picks the second, but 5 then 5 keeps the first.
            foreach (var anim in clone.GetComponentsInChildren<Animator>(true))
            {
                int rs = anim.GetComponentsInChildren<Renderer>(true).Length;
                if (rs > visualRenderers) { visualRenderers = rs; visual = anim.transform; }
            }
            // With no animator at all, the whole clone root becomes the body.
            if (visual == null) visual = clone.transform;
            _subtree = visual.name + string.Format(" ({0} renderers under animator)", visualRenderers);

            // Only zero renderers makes this method give up. Init then builds the fallback.
            if (visual.GetComponentsInChildren<Renderer>(true).Length == 0)
            {
                Plugin.Log.LogWarning("[Monster] '" + prefab.name + "' has no renderers after stripping – fallback.");
                // The clone is still parented to the holder, so it goes with it.
                Destroy(holder);
                return null;
            }

            // keep the laser alive when the holder is destroyed
            if (keepSubtree != null && !keepSubtree.IsChildOf(visual))
                keepSubtree.SetParent(visual, true);

            // The container has an identity transform under the monster root. Scaling and
            // grounding move the container, while the visual's own transform is reset to its
            // origin.
            var container = new GameObject("Body").transform;
            container.SetParent(transform, false);
            visual.SetParent(container, false);
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            visual.gameObject.SetActive(true);
            // Whatever part of the clone is not under the chosen visual is discarded with the
            // holder.
            Destroy(holder);

            _animator = visual.GetComponent<Animator>();
            if (_animator != null)
            {
                // Root motion is off so the animator cannot move the model away from the position
                // LateUpdate sets. AlwaysAnimate keeps it animating while off-screen or hidden.
                _animator.applyRootMotion = false;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _animator.enabled = true;
                InitAnimator(_animator);
            }

            // the laser part is parented directly to the monster, so hiding the body does not hide it
            if (keepSubtree != null)
            {
                // Keeps its current world pose. Storing it in _gameLaser makes Ability,
                // MuzzlePosition and LaserFrame use the game part.
                keepSubtree.SetParent(transform, true);
                keepSubtree.gameObject.SetActive(true);
                _gameLaser = keepLaser;
                Plugin.Log.LogInfo("[Monster] game laser kept ('" + keepSubtree.name + "')");
            }

            // If no enabled, active, non-particle renderer exists, every non-particle renderer and
            // its GameObject is switched on. Otherwise visibility stays as the prefab set it.
            // Particle renderers are never forced on here.
            bool hasLive = container.GetComponentsInChildren<Renderer>(true).Any(
                r => r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer));
            foreach (var r in container.GetComponentsInChildren<Renderer>(true))
            {
                if (!hasLive && !(r is ParticleSystemRenderer))
                {
                    r.enabled = true;
                    r.gameObject.SetActive(true);
                }
                if (r is SkinnedMeshRenderer smr)
                    smr.updateWhenOffscreen = true;   // first-person player: keep bones updated
            }
            return container;
        }

        /// <summary>
        /// Counters filled by StripComponents and shown only in DebugInfo.
        /// </summary>
        private int _stripped;
        private int _stripFailed;

        /// <summary>
        /// Destroys every component that is not part of the visible model (scripts, colliders,
        /// rigidbodies, audio sources...). Components that other components require (RequireComponent)
        /// are destroyed once nothing needs them anymore.
        /// </summary>
        private void StripComponents(GameObject clone, Transform keepSubtree)
        {
            // The candidates are every component that Keep rejects and that lies outside the laser
            // subtree. IsChildOf is also true for keepSubtree itself, so its own components stay.
            var pending = clone.GetComponentsInChildren<Component>(true)
                .Where(c => c != null && !Keep(c) && (keepSubtree == null || !c.transform.IsChildOf(keepSubtree)))
                .ToList();
            // a few passes so cascades (removal of A unblocks removal of B) are fully handled
            for (int pass = 0; pass < 12 && pending.Count > 0; pass++)
            {
                bool progressed = false;
                // Iterates over a copy because items are removed during the pass. Suppose a script
                // requires a Rigidbody. If the Rigidbody comes first, it is skipped and the script
                // is removed later in the same pass, so the Rigidbody goes in pass two. If the
                // script comes first, both go in one pass.
                foreach (var c in pending.ToArray())
                {
                    // Already destroyed together with something else, so it is simply dropped.
                    if (c == null) { pending.Remove(c); continue; }
                    if (IsRequiredByOther(c)) continue;
                    // Immediate destruction makes the removal visible to IsRequiredByOther later
                    // in the same pass. A deferred Destroy would keep the dependent in
                    // GetComponents until the end of the frame.
                    DestroyImmediate(c);
                    pending.Remove(c);
                    _stripped++;
                    progressed = true;
                }
                // Stops once a pass removes nothing, and after at most 12 passes. A dependency
                // held by a kept component never clears, so such items stay pending.
                if (!progressed) break;
            }
            pending.RemoveAll(c => c == null);
            // Counts the components that survived all passes. They are disabled below if they are
            // Behaviours.
            _stripFailed = pending.Count;
            // anything still alive gets at least disabled
            foreach (var c in pending)
                if (c is Behaviour b) b.enabled = false;
        }

        /// <summary>
        /// Per-type cache of RequireComponent targets, shared by all monsters and filled lazily by
        /// Requires.
        /// </summary>
        private static Dictionary<System.Type, System.Type[]> RequiresCache = new Dictionary<System.Type, System.Type[]>();

        private static System.Type[] Requires(System.Type t)
        {
            if (RequiresCache.TryGetValue(t, out var cached)) return cached;
            var list = new List<System.Type>();
            // Passing true also returns attributes declared on base classes. Each attribute names
            // up to three types, and empty slots are skipped.
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (rc.m_Type0 != null) list.Add(rc.m_Type0);
                if (rc.m_Type1 != null) list.Add(rc.m_Type1);
                if (rc.m_Type2 != null) list.Add(rc.m_Type2);
            }
            var arr = list.ToArray();
            RequiresCache[t] = arr;
            return arr;
        }

        /// <summary>
        /// True when removing c would leave another component on the same GameObject without a type
        /// it requires. For example, with two BoxColliders and a script requiring Collider, either
        /// collider may go (the count is 2), but the last one may not.
        /// </summary>
        private static bool IsRequiredByOther(Component c)
        {
            var type = c.GetType();
            foreach (var other in c.GetComponents<Component>())
            {
                if (other == null || other == c) continue;
                foreach (var req in Requires(other.GetType()))
                {
                    // IsAssignableFrom lets a requirement on a base type such as Collider match
                    // derived components such as BoxCollider.
                    if (!req.IsAssignableFrom(type)) continue;
                    // only removing the last one of its type breaks the dependent
                    if (c.GetComponents(req).Length <= 1) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Brings the cloned enemy animator into a presentable state: sets "big"/"grown" flags,
        /// clears despawn/stun/death/small flags and fires spawn and grow triggers.
        /// </summary>
        private static void InitAnimator(Animator anim)
        {
            // The fallback model and animators without a controller are left alone.
            if (anim == null || anim.runtimeAnimatorController == null) return;
            try
            {
                // Rebuilds the animator's bindings on the moved, reactivated hierarchy before any
                // parameter is set.
                anim.Rebind();
                var init = new List<string>();
                foreach (var p in anim.parameters)
                {
                    // Matching is case-insensitive on substrings. "IsBig" and "Grown" become true,
                    // while "Stunned", "Dead", "Falling" and "SmallMode" become false. The
                    // big/grown test comes first, so a name containing both "big" and "small" is
                    // set true.
                    string n = p.name.ToLowerInvariant();
                    if (p.type == AnimatorControllerParameterType.Bool)
                    {
                        if (n.Contains("big") || n.Contains("grown"))
                        {
                            anim.SetBool(p.nameHash, true);
                            init.Add(p.name + "=true");
                        }
                        else if (n.Contains("despawn") || n.Contains("stun") || n.Contains("dead")
                            || n.Contains("death") || n.Contains("leav") || n.Contains("fall") || n.Contains("small"))
                        {
                            anim.SetBool(p.nameHash, false);
                            init.Add(p.name + "=false");
                        }
                    }
                    else if (p.type == AnimatorControllerParameterType.Trigger)
                    {
                        // "Spawn" fires and "Despawn" does not. "SmallToBig" and "Transform" fire,
                        // while "TransformToSmall" does not, because it contains "small" but no
                        // "tobig".
                        bool spawn = n.Contains("spawn") && !n.Contains("despawn");
                        bool tobig = n.Contains("tobig") || n.Contains("smalltobig")
                            || (n.Contains("transform") && !n.Contains("small"));
                        if (spawn || tobig)
                        {
                            anim.SetTrigger(p.nameHash);
                            init.Add(p.name + "!");
                        }
                    }
                }
                // Evaluates the animator once with zero time, so the changed parameters take
                // effect before Init measures the body.
                anim.Update(0f);
                if (init.Count > 0) Plugin.Log.LogInfo("[Monster] animator init: " + string.Join(", ", init));
            }
            catch (System.Exception e)
            {
                // A failure is only logged. The clone keeps whatever state it reached.
                Plugin.Log.LogWarning("[Monster] animator init failed: " + e.Message);
            }
        }

        /// <summary>
        /// Whitelist for StripComponents: what is needed to draw and animate the model, plus Light
        /// and LODGroup. Particle renderers are not on it.
        /// </summary>
        private static bool Keep(Component c)
        {
            return c is Transform || (c is Renderer && !(c is ParticleSystemRenderer)) || c is MeshFilter || c is Animator
                || c is Light || c is LODGroup;
        }

        /// <summary>
        /// Moves the body so the feet sit on the monster origin. Feet = lowest point of the enabled,
        /// non-particle renderers. Returns the measured model size.
        /// </summary>
        private Vector3 GroundBody()
        {
            // Inactive objects and disabled renderers are skipped. With none left, the body is not
            // moved and a zero size is returned.
            var renderers = _body.GetComponentsInChildren<Renderer>(false)
                .Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
            if (renderers.Length == 0) return Vector3.zero;
            // Starting from the first renderer's bounds, rather than an empty box at the world
            // origin, keeps the origin out of the result.
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            // This is the world-space gap between the lowest renderer point and the monster root.
            // With the root at y 10 and the lowest point at 10.35, the gap is 0.35 and the body
            // moves down 0.35, so the feet touch y 10. A negative gap moves the body up.
            float bottom = bounds.min.y - transform.position.y;
            _body.position -= new Vector3(0f, bottom, 0f);
            return bounds.size;
        }

        // ------------------------------------------------------------------
        // Fallback model (only used if cloning failed)
        // ------------------------------------------------------------------
        private void BuildFallback()
        {
            // Every piece comes from Part without a collider. _jaw, _armL, _armR and _light are
            // kept for Animate.
            _body = new GameObject("Body").transform;
            _body.SetParent(transform, false);

            var skin = new Color(0.07f, 0.03f, 0.04f);
            var plum = new Color(0.35f, 0.04f, 0.05f);
            var bone = new Color(0.85f, 0.82f, 0.7f);
            var eye = new Color(1.0f, 0.1f, 0.05f);

            Part(PrimitiveType.Capsule, _body, new Vector3(0, 1.15f, 0), new Vector3(0.95f, 0.75f, 0.7f), Vector3.zero, skin);
            Part(PrimitiveType.Sphere, _body, new Vector3(0, 1.35f, 0.18f), new Vector3(0.7f, 0.55f, 0.45f), Vector3.zero, plum);
            // Four bone spikes down the back, each 0.22 lower and 0.02 further back than the one
            // before.
            for (int i = 0; i < 4; i++)
                Part(PrimitiveType.Cube, _body, new Vector3(0, 1.75f - i * 0.22f, -0.33f - i * 0.02f),
                    new Vector3(0.06f, 0.22f, 0.06f), new Vector3(-35f, 45f, 0), bone);

            var head = new GameObject("Head").transform;
            head.SetParent(_body, false);
            head.localPosition = new Vector3(0, 2.0f, 0.15f);
            Part(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(0.62f, 0.5f, 0.6f), Vector3.zero, skin);
            Part(PrimitiveType.Cylinder, head, new Vector3(-0.22f, 0.3f, -0.05f), new Vector3(0.07f, 0.22f, 0.07f), new Vector3(-20f, 0, 30f), bone);
            Part(PrimitiveType.Cylinder, head, new Vector3(0.22f, 0.3f, -0.05f), new Vector3(0.07f, 0.22f, 0.07f), new Vector3(-20f, 0, -30f), bone);
            Part(PrimitiveType.Sphere, head, new Vector3(-0.13f, 0.06f, 0.27f), Vector3.one * 0.11f, Vector3.zero, eye, emissive: true);
            Part(PrimitiveType.Sphere, head, new Vector3(0.13f, 0.06f, 0.27f), Vector3.one * 0.11f, Vector3.zero, eye, emissive: true);

            // Animate rotates this pivot about X. The plate and the teeth are its children, so
            // they swing with it.
            _jaw = new GameObject("Jaw").transform;
            _jaw.SetParent(head, false);
            _jaw.localPosition = new Vector3(0, -0.15f, 0.12f);
            Part(PrimitiveType.Cube, _jaw, new Vector3(0, -0.04f, 0.1f), new Vector3(0.42f, 0.08f, 0.3f), Vector3.zero, plum);
            // Five teeth spaced 0.08 apart, from x -0.16 to 0.16.
            for (int i = 0; i < 5; i++)
                Part(PrimitiveType.Cube, _jaw, new Vector3(-0.16f + i * 0.08f, 0.02f, 0.23f), new Vector3(0.03f, 0.08f, 0.03f), Vector3.zero, bone);

            // Shoulder pivots at height 1.6. Animate swings them about X.
            _armL = Arm(_body, -1, skin, bone);
            _armR = Arm(_body, 1, skin, bone);

            Part(PrimitiveType.Capsule, _body, new Vector3(-0.25f, 0.4f, 0), new Vector3(0.28f, 0.42f, 0.28f), Vector3.zero, skin);
            Part(PrimitiveType.Capsule, _body, new Vector3(0.25f, 0.4f, 0), new Vector3(0.28f, 0.42f, 0.28f), Vector3.zero, skin);

            // Sits 0.6 in front of the head in head space. Animate varies its intensity between
            // about 2.2 and 3.4.
            var glow = new GameObject("Glow");
            glow.transform.SetParent(head, false);
            glow.transform.localPosition = new Vector3(0, 0f, 0.6f);
            _light = glow.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = eye;
            _light.range = 4f;
            _light.intensity = 2.5f;
            _light.shadows = LightShadows.None;
        }

        /// <summary>
        /// side is -1 for the left arm and 1 for the right. It mirrors every x offset and z tilt.
        /// The three claws sit at x offsets -0.06, 0 and 0.06 around the hand.
        /// </summary>
        private static Transform Arm(Transform parent, int side, Color skin, Color bone)
        {
            var arm = new GameObject(side < 0 ? "ArmL" : "ArmR").transform;
            arm.SetParent(parent, false);
            arm.localPosition = new Vector3(0.55f * side, 1.6f, 0.05f);
            Part(PrimitiveType.Capsule, arm, new Vector3(0.05f * side, -0.45f, 0.1f), new Vector3(0.2f, 0.45f, 0.2f), new Vector3(-15f, 0, 10f * side), skin);
            for (int i = -1; i <= 1; i++)
                Part(PrimitiveType.Cube, arm, new Vector3(0.08f * side + i * 0.06f, -0.95f, 0.2f), new Vector3(0.03f, 0.2f, 0.03f), new Vector3(-30, 0, 0), bone);
            return arm;
        }

        /// <summary>
        /// The collider that CreatePrimitive adds is destroyed, so the model has no physics
        /// presence.
        /// </summary>
        private static void Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Vector3 euler, Color color, bool emissive = false)
        {
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.transform.localEulerAngles = euler;
            var r = go.GetComponent<Renderer>();
            if (r == null) return;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (emissive)
            {
                // Emissive parts get a new material with an unlit shader, found once and cached in
                // _unlit. If none of the listed shaders exists, they keep the default material.
                if (_unlit == null)
                    _unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
                if (_unlit != null)
                    r.material = new Material(_unlit);
            }
            // Reading r.material gives this renderer its own material instance, so colouring one
            // part does not tint the others.
            r.material.color = color;
        }
        private static Shader _unlit;

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            // Includes inactive children.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        // ------------------------------------------------------------------
        // Follow + animation
        // ------------------------------------------------------------------
        private Transform FollowTarget()
        {
            // A remote player's monster follows that player's visuals object. The local player's
            // monster follows the avatar transform itself.
            if (_avatar == null) return null;
            if (!_isLocal && _avatar.playerAvatarVisuals != null)
                return _avatar.playerAvatarVisuals.transform;
            return _avatar.transform;
        }

        /// <summary>Hides the original character body of the seeker.</summary>
        private void HideOriginal()
        {
            // Skipped for the local player and for avatars without visuals. LateUpdate re-runs it
            // every 0.5 s.
            if (_isLocal || _avatar == null || _avatar.playerAvatarVisuals == null) return;
            // the visible model lives under meshParent – hide exactly its renderers
            var anchor = _avatar.playerAvatarVisuals.meshParent;
            // Without meshParent, every renderer under the visuals object is hidden.
            var container = anchor != null ? anchor.transform : _avatar.playerAvatarVisuals.transform;
            foreach (var r in container.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that were already disabled are not recorded, so OnDestroy leaves them
                // off.
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                if (!_hiddenRenderers.Contains(r)) _hiddenRenderers.Add(r);
            }
        }

        private void LateUpdate()
        {
            var follow = FollowTarget();
            // Once the target is gone the monster removes itself, and OnDestroy then restores the
            // hidden renderers.
            if (follow == null)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = follow.position;

            // The yaw normally comes from the follow target. For the local player the view
            // direction flattened onto the ground replaces it.
            float targetYaw = follow.eulerAngles.y;
            if (_isLocal)
            {
                var view = GameRefs.ViewTransform(_avatar);
                if (view != null)
                {
                    var f = view.forward;
                    f.y = 0f;
                    // Skips views that are nearly straight up or down, where the flattened forward
                    // has no usable heading.
                    if (f.sqrMagnitude > 0.001f) targetYaw = Quaternion.LookRotation(f).eulerAngles.y;
                }
            }
            // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives 1 - e^-0.2 ≈ 0.18, so
            // 18% of the remaining angle closes each frame; at 30 fps it is about 0.33. LerpAngle
            // takes the short way across 0/360.
            _yaw = Mathf.LerpAngle(_yaw, targetYaw, 1f - Mathf.Exp(-12f * Time.deltaTime));
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // re-hide the original body periodically (game may re-enable materials/renderers)
            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = 0.5f;
                HideOriginal();
            }

            // feet sit on the monster origin – the prefab pivots differ per monster.
            // The body is grounded a few times after spawning (animator pose fully applied).
            _age += Time.deltaTime;
            if (_body != null)
            {
                // True at most twice: on the first frame after 0.6 s and on the first frame after
                // 2 s. After that _regrounds stays 2.
                bool needGround = (_regrounds == 0 && _age > 0.6f) || (_regrounds == 1 && _age > 2f);
                if (needGround)
                {
                    _regrounds++;
                    // GroundBody only sees active renderers, so a body hidden in first person is
                    // switched on for the measurement and then restored.
                    bool bodyWasActive = _body.gameObject.activeSelf;
                    if (!bodyWasActive) _body.gameObject.SetActive(true);
                    var size = GroundBody();
                    if (!bodyWasActive) _body.gameObject.SetActive(false);
                    if (size.y > 0.2f)
                        BodyHeight = size.y;
                    Plugin.Log.LogInfo(string.Format("[Monster] '{0}' re-grounded, size {1:0.0} x {2:0.0} x {3:0.0} m",
                        MonsterName, size.x, size.y, size.z));
                }
            }

            // Speed in m/s from this frame's displacement. Moving 0.05 m in a 1/60 s frame gives 3
            // m/s, which sets walk but not run bools in Animate. The Max guards against a zero
            // deltaTime.
            float speed = (transform.position - _lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            _lastPos = transform.position;
            Animate(speed);
        }

        /// <summary>
        /// Drives the cloned enemy animator: real locomotion floats and locomotion bools
        /// (so the prefab's own blend tree picks idle/walk/run), plus attack forcing.
        /// </summary>
        private void Animate(float speed)
        {
            float t = Time.time;
            // The lunge timer counts down only here, once per LateUpdate.
            if (_lungeTimer > 0f) _lungeTimer -= Time.deltaTime;

            if (_animator != null && _animator.runtimeAnimatorController != null)
            {
                // Bools are tested in order, so a name containing both "move" and "run" uses the
                // walk threshold. At 2 m/s, walk bools are true (above 0.3) and run bools false
                // (3.5 not reached). Attack bools stay true while a lunge is running.
                foreach (var p in _animator.parameters)
                {
                    string n = p.name.ToLowerInvariant();
                    if (p.type == AnimatorControllerParameterType.Bool)
                    {
                        if (n.Contains("walk") || n.Contains("move"))
                            _animator.SetBool(p.nameHash, speed > 0.3f);
                        else if (n.Contains("run") || n.Contains("sprint") || n.Contains("chase"))
                            _animator.SetBool(p.nameHash, speed > 3.5f);
                        else if (n.Contains("attack"))
                            _animator.SetBool(p.nameHash, _lungeTimer > 0f);
                    }
                    else if (p.type == AnimatorControllerParameterType.Float)
                    {
                        // Speed and velocity floats receive the raw m/s value.
                        if (n.Contains("speed") || n.Contains("velocity"))
                            _animator.SetFloat(p.nameHash, speed);
                    }
                }
            }

            // fallback rig wiggles (only meaningful for the custom fallback model)
            float amp = Mathf.Clamp01(speed / 4f) * 35f;
            // Arm swing grows with speed up to 35° at 4 m/s, so 2 m/s gives 17.5°. During a lunge,
            // both arms add -70° and the jaw base moves from 10° to 35°, with ±10° sway on top.
            float attack = _lungeTimer > 0f ? -70f : 0f;
            if (_jaw != null)
                _jaw.localEulerAngles = new Vector3((_lungeTimer > 0f ? 35f : 10f) + Mathf.Sin(t * 3f) * 10f, 0, 0);
            if (_armL != null) _armL.localEulerAngles = new Vector3(Mathf.Sin(t * 8f) * amp - 20f + attack, 0, 0);
            if (_armR != null) _armR.localEulerAngles = new Vector3(-Mathf.Sin(t * 8f) * amp - 20f + attack, 0, 0);
            if (_light != null)
                _light.intensity = 2.2f + Mathf.PerlinNoise(t * 4f, 0f) * 1.2f;
        }

        /// <summary>Lunge + attack animation when the monster bites.</summary>
        public void PlayAttack()
        {
            // The 0.45 s lunge drives the attack bools and the fallback pose in Animate. Every
            // trigger with "attack" in its name fires at once.
            _lungeTimer = 0.45f;
            if (_animator != null && _animator.runtimeAnimatorController != null)
            {
                foreach (var p in _animator.parameters)
                    if (p.type == AnimatorControllerParameterType.Trigger && p.name.ToLowerInvariant().Contains("attack"))
                        _animator.SetTrigger(p.nameHash);
            }
            // Custom monsters pass null lists here and end up with the generated growl. Attacks
            // play at volume 1, roars at 1.3.
            PlaySound(_entry?.AttackSounds, _entry?.AttackClips, 1f);
        }

        public void PlayRoar()
        {
            PlaySound(_entry?.RoarSounds, _entry?.RoarClips, 1.3f);
        }

        private void PlaySound(List<Sound> sounds, List<AudioClip> clips, float volume)
        {
            // The sound is emitted at 70% of the body height, with the height capped at 2.5.
            // BodyHeight 2 gives 1.4 m; BodyHeight 4 gives 1.75 m.
            var at = transform.position + Vector3.up * Mathf.Min(BodyHeight, 2.5f) * 0.7f;
            // prefer the game's own Sound system
            if (sounds != null && sounds.Count > 0)
            {
                var sound = sounds[Random.Range(0, sounds.Count)];
                try
                {
                    // Any returned source counts as success. A null return or an exception falls
                    // through to the clip path below.
                    var source = sound.Play(at, volume, 1f, 1f, 1f);
                    if (source != null)
                    {
                        LastSoundInfo = "game sound: " + (source.clip != null ? source.clip.name : "?");
                        return;
                    }
                    LastSoundInfo = "game sound returned no source";
                }
                catch (System.Exception e)
                {
                    LastSoundInfo = "game sound failed: " + e.Message;
                }
            }

            AudioClip clip = null;
            // Picks a random clip. If there are none, the cached growl is used instead.
            if (clips != null && clips.Count > 0) clip = clips[Random.Range(0, clips.Count)];
            if (clip == null)
            {
                clip = Growl();
                LastSoundInfo = "generated growl (monster has no sounds)";
            }
            else
                LastSoundInfo = "audio source: " + clip.name;

            // Without the AudioSource nothing plays, though LastSoundInfo is already set.
            if (_audio == null) return;
            // Requests the clip data before PlayOneShot if it is not loaded yet.
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            // A random pitch for each play, set on the one shared AudioSource.
            _audio.pitch = Random.Range(0.9f, 1.05f);
            _audio.PlayOneShot(clip, volume);
        }

        /// <summary>Procedural low growl used when the monster has no sounds.</summary>
        private static AudioClip Growl()
        {
            // Built once and shared by all monsters through the static _growl.
            if (_growl != null) return _growl;
            int sampleRate = 44100;
            // 1.4 s at 44.1 kHz gives 61,740 mono samples.
            int samples = (int)(sampleRate * 1.4f);
            var data = new float[samples];
            // The fixed seed produces the same noise every time the clip is built.
            var noise = new System.Random(7);
            float phase = 0f;
            float lp = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)sampleRate;
                // The envelope ramps up over the first 1/6 s and down over the last 0.5 s. At t =
                // 0.7, both factors are 1.
                float env = Mathf.Clamp01(t * 6f) * Mathf.Clamp01((1.4f - t) * 2f);
                // A 70 Hz base wobbled by two sines, staying between 30 and 110 Hz.
                float f = 70f + 25f * Mathf.Sin(t * 9f) + 15f * Mathf.Sin(t * 23f);
                phase += 2f * Mathf.PI * f / sampleRate;
                // One-pole low-pass on white noise: each sample keeps 97% of the previous value.
                lp = lp * 0.97f + (float)(noise.NextDouble() * 2 - 1) * 0.03f;
                // Phase grows by 2π per cycle, so phase/π grows by 2. Taking it mod 2 and
                // subtracting 1 gives a sawtooth from -1 to 1.
                float saw = (phase / Mathf.PI) % 2f - 1f;
                data[i] = env * (0.55f * saw + 3f * lp) * 0.6f;
            }
            _growl = AudioClip.Create("HNS_Growl", samples, 1, sampleRate, false);
            _growl.SetData(data, 0);
            return _growl;
        }
        private static AudioClip _growl;

        // ------------------------------------------------------------------
        // Laser sight – the real game part when the monster has one
        // ------------------------------------------------------------------
        private SemiLaser _gameLaser;
        /// <summary>
        /// The plugin's own beam and hit light, created on first use by DrawLine.
        /// </summary>
        private LineRenderer _line;
        private Light _lineLight;
        /// <summary>
        /// Once set, the game laser is not tried again for this monster.
        /// </summary>
        private bool _gameLaserBroken;

        /// <summary>
        /// True when a game laser was kept or the catalog entry reports one.
        /// </summary>
        public bool HasLaser => _gameLaser != null || (_entry != null && _entry.HasLaser);

        /// <summary>The ability of this monster (a kept game laser means the laser ability).</summary>
        public AbilityType Ability => _gameLaser != null ? AbilityType.Laser : Abilities.For(_entry);

        /// <summary>World position the laser starts at.</summary>
        public Vector3 MuzzlePosition
        {
            // With a game laser, this is its shootTransform read through Compat, or the laser's
            // own position. Otherwise it is clamp(0.8 × BodyHeight, 0.8, 3) above the root and 0.3
            // ahead: BodyHeight 2 gives 1.6 m, BodyHeight 5 gives 3 m.
            get
            {
                if (_gameLaser != null)
                {
                    var shoot = Compat.Get<Transform>(_gameLaser, "shootTransform");
                    return shoot != null ? shoot.position : _gameLaser.transform.position;
                }
                return transform.position + Vector3.up * Mathf.Clamp(BodyHeight * 0.8f, 0.8f, 3f) + transform.forward * 0.3f;
            }
        }

        /// <summary>
        /// Renders the laser for this frame. Monsters with the game's SemiLaser use it; if it is
        /// missing, fails or does not activate, the plugin's line renderer is used from then on.
        /// </summary>
        public void LaserFrame(Vector3 start, Vector3 end, bool hitting)
        {
            if (_gameLaser != null && !_gameLaserBroken)
            {
                try
                {
                    // Only a true return counts as active. A false return, like an exception,
                    // marks the game laser broken.
                    if (Compat.Call(_gameLaser, "LaserActive", start, end, hitting))
                    {
                        HideLine();
                        return;
                    }
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[Monster] game laser failed: " + e.Message);
                }
                _gameLaserBroken = true;
            }
            // Reached for monsters without a game laser and for every frame after it broke.
            DrawLine(start, end, hitting);
        }

        /// <summary>
        /// Hides only the plugin line and its hit light.
        /// </summary>
        public void LaserStop()
        {
            HideLine();
        }

        private void DrawLine(Vector3 start, Vector3 end, bool hitting)
        {
            // Built on first use under the monster root. The beam itself is positioned in world
            // space.
            if (_line == null)
            {
                var go = new GameObject("HNS_Laser");
                go.transform.SetParent(transform, false);
                _line = go.AddComponent<LineRenderer>();
                _line.positionCount = 2;
                _line.useWorldSpace = true;
                var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
                if (shader != null) _line.material = new Material(shader);
                _line.startColor = new Color(1f, 0.95f, 0.9f);
                _line.endColor = new Color(1f, 0.1f, 0.05f);
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                var hit = new GameObject("HNS_LaserHit");
                hit.transform.SetParent(go.transform, false);
                _lineLight = hit.AddComponent<Light>();
                _lineLight.type = LightType.Point;
                _lineLight.color = new Color(1f, 0.2f, 0.1f);
                _lineLight.range = 4f;
                _lineLight.intensity = 4f;
            }
            _line.enabled = true;
            // Width pulses between 0.14 and 0.22 about 6.4 times per second. The end is 1.4 times
            // wider than the start.
            float width = 0.18f + Mathf.Sin(Time.time * 40f) * 0.04f;
            _line.startWidth = width;
            _line.endWidth = width * 1.4f;
            _line.SetPosition(0, start);
            _line.SetPosition(1, end);
            if (_lineLight != null)
            {
                // The hit light sits at the beam end and shines only while hitting.
                _lineLight.enabled = hitting;
                _lineLight.transform.position = end;
            }
        }

        private void HideLine()
        {
            if (_line != null) _line.enabled = false;
            if (_lineLight != null) _lineLight.enabled = false;
        }

        /// <summary>Hides or shows the monster's own body (the seeker sees it only in third person).</summary>
        public void SetBodyVisible(bool visible)
        {
            // Changes the active state only when it differs from the requested one.
            if (_body != null && _body.gameObject.activeSelf != visible)
                _body.gameObject.SetActive(visible);
        }

        public void Remove()
        {
            // Destroying the GameObject runs OnDestroy, which restores the hidden avatar
            // renderers.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The null check skips renderers destroyed in the meantime.
            foreach (var r in _hiddenRenderers)
                if (r != null) r.enabled = true;
            _hiddenRenderers.Clear();
        }
    }
}
