using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace MySwarm.Presentation
{
    /// <summary>
    /// The heroine's in-run body: instantiate the model, wire the locomotion
    /// playable graph, and turn the body toward the aim with independent
    /// torso / head controls (gun always aimed). Its muzzle position is
    /// read back so shots leave the barrel instead of materialising at
    /// the character's chest.
    /// </summary>
    public sealed class HeroView
    {
        private const int Idle = 0;
        private const int Forward = 1;
        private const int Backward = 2;
        private const int Left = 3;
        private const int Right = 4;
        private const int LocoCount = 5;

        /// <summary>Yaw turn rate toward the aim, degrees per second.</summary>
        private const float TurnSpeed = 1440f;

        /// <summary>Weight change rate: the body's commitment time.</summary>
        private const float BlendRate = 14f;

        /// <summary>Step-rate cap: a low-cadence clip never fast-forwards.</summary>
        private const float MaxRunRate = 1.45f;

        /// <summary>Angle the shoulder ring holds while aiming.</summary>
        public const float BladeAngle = 20f;

        /// <summary>Portion of the aim turn carried by the spine bone.</summary>
        private const float TorsoStability = 0.5f;

        /// <summary>Reach multiplier on the arm, also scaling the shot playback
        /// rate and the body height written to the shaders.</summary>
        private const float ArmExtension = 1.15f;

        /// <summary>When reaching for the ring, how much of the reach the arm
        /// actually extends or raises. Beyond this the arms just don't go further.</summary>
        private const float MaxReach = 0.97f;

        /// <summary>Lean angle, degrees, a dash tilts the body along its travel.</summary>
        private const float DashLean = 24f;

        /// <summary>Bright-body phase of <see cref="OnHit"/>, seconds.</summary>
        private const float HitFlashDuration = 0.16f;

        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        private static readonly Color HitColor = new Color(1f, 0.28f, 0.22f);
        private static readonly Color DashColor = new Color(0.62f, 0.95f, 1f);
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int OriginId = Shader.PropertyToID("_HeroOrigin");
        private static readonly Color GlowColor = new Color(0.45f, 0.95f, 1f);

        private readonly HeroModel _model;
        private readonly GameObject _go;
        private readonly Transform _transform;
        private readonly Renderer[] _renderers;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly AnimationClip[] _locoClips = new AnimationClip[LocoCount];
        private readonly AnimationClipPlayable[] _loco = new AnimationClipPlayable[LocoCount];
        private readonly float[] _weights = new float[LocoCount];
        private PlayableGraph _graph;
        private AnimationMixerPlayable _locoMixer;
        private AnimationMixerPlayable _bodyMixer;
        private AnimationLayerMixerPlayable _layers;
        private AnimationClipPlayable _shoot;
        private AnimationClipPlayable _death;
        private AnimationClipPlayable _cast;
        private AnimationMixerPlayable _upperMixer;
        private float _castTime = float.MaxValue;
        private float _phase;
        private float _upper;
        private Transform _hips;
        private Transform _spine;
        private Transform _chest;
        private Transform _head;
        private Quaternion _hipsRest = Quaternion.identity;
        private Vector3 _chestFacing = Vector3.forward;
        private Vector3 _headFacing = Vector3.forward;
        private Transform[] _posed = new Transform[0];
        private Vector3[] _posedPosition = new Vector3[0];
        private Quaternion[] _posedRotation = new Quaternion[0];
        private bool _poseSaved;
        private Transform _upperArm;
        private Transform _lowerArm;
        private Transform _hand;
        private float _yaw;
        private bool _hasYaw;
        private float _deathTime;
        private float _shootTime = float.MaxValue;
        private float _hitTime = float.MaxValue;
        private float _lean;
        private Vector3 _leanAxis = Vector3.right;

        /// <summary>Eye blink: every part carrying the face shape gets a
        /// closing pulse at a varying interval, written as its blend-shape
        /// weight.</summary>
        private readonly SkinnedMeshRenderer[] _blinkers = new SkinnedMeshRenderer[0];
        private readonly int[] _blinkIndex = new int[0];
        private float _blinkClock;
        private float _nextBlink = 2.5f;
        private uint _blinkSeed = 2463534242u;
        private const float BlinkLength = 0.16f;

        /// <summary>While set, the body carries a pulsing glow.</summary>
        public bool Invincible;
        private float _glow;
        private const float CastSpeed = 1.5f;

        /// <summary>Cloth and hair. Null when the model has no spring bones.</summary>
        public SpringBones Springs { get; }
        public Transform Weapon { get; private set; }
        public Transform Root => _transform;

        /// <summary>Bones of the aiming arm chain.</summary>
        public Transform UpperArm => _upperArm;

        public Transform LowerArm => _lowerArm;

        public Transform Hand => _hand;

        /// <summary>Chest bone of the rig.</summary>
        public Transform Chest => _chest;

        /// <summary>Head bone of the rig.</summary>
        public Transform Head => _head;

        /// <summary>World direction the chest faces, stored in the bone's
        /// frame so every reader carries it to world last.</summary>
        public Vector3 ChestFacing { get => _chest.rotation * _chestFacing; }

        /// <summary>World direction the head faces, same frame.</summary>
        public Vector3 HeadFacing { get => _head.rotation * _headFacing; }
        public Vector3 Muzzle { get; private set; }
        public float MuzzleDistance { get; private set; }
        public float Scale { get; private set; }

        public HeroView(HeroModel model, float hitboxRadius)
        {
            _model = model;
            // A ModelScale of zero or less means the baked model is fitted to the hitbox instead.
            // Without a baked model the scale is 1.
            if (model.ModelScale > 0f)
            {
                // Hand-authored size.
                Scale = model.ModelScale;
            }
            else
            {
                // Otherwise the baked model is fitted to the hitbox radius.
                Scale = model.Baked != null ? model.Baked.ScaleForRadius(hitboxRadius) : 1f;
            }

            _go = Object.Instantiate(model.Prefab);
            _go.name = "Heroine";
            _transform = _go.transform;
            _transform.localScale = new Vector3(Scale, Scale, Scale);

            var list = new System.Collections.Generic.List<Renderer>();
            foreach (var r in _go.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                // Every skinned part is kept. Other renderers stay only when named in
                // VisibleAttachments, and the rest are deactivated.
                bool keep = r is SkinnedMeshRenderer
                    || System.Array.IndexOf(model.VisibleAttachments, r.name) >= 0;
                r.gameObject.SetActive(keep);
                if (!keep) continue;

                // The silhouette material, when set, is a second slot drawn over the part's own
                // material.
                r.sharedMaterials = model.Silhouette != null
                    ? new[] { MaterialOf(model, r.name), model.Silhouette }
                    : new[] { MaterialOf(model, r.name) };
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = false;
                // Offscreen a skinned part may skip its update and snap to a
                // stale pose on re-entry, so keep it exact.
                if (r is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                // When several parts share WeaponName, the last one found becomes the weapon.
                if (r.name == model.WeaponName) Weapon = r.transform;
                list.Add(r);
            }
            _renderers = list.ToArray();

            if (model.Springs != null && model.Springs.Length > 0)
            {
                Springs = new SpringBones(_transform, model.Springs, model.SpringColliders ?? new SpringCollider[0]);
            }

            if (!string.IsNullOrEmpty(model.BlinkShape))
            {
                // Every body part carrying the face shape blinks together.
                var skinned = new System.Collections.Generic.List<SkinnedMeshRenderer>();
                var index = new System.Collections.Generic.List<int>();
                foreach (var r in list)
                {
                    if (!(r is SkinnedMeshRenderer s) || s.sharedMesh == null) continue;
                    int i = s.sharedMesh.GetBlendShapeIndex(model.BlinkShape);
                    if (i < 0) continue;
                    skinned.Add(s);
                    index.Add(i);
                }
                _blinkers = skinned.ToArray();
                _blinkIndex = index.ToArray();
            }

            var animator = _go.GetComponent<Animator>();
            if (animator == null) animator = _go.AddComponent<Animator>();
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the bones, and so the muzzle read-back, updating while
            // offscreen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            _locoClips[Idle] = model.Idle;
            _locoClips[Forward] = model.RunForward;
            _locoClips[Backward] = model.RunBackward;
            _locoClips[Left] = model.StrafeLeft;
            _locoClips[Right] = model.StrafeRight;

            // The hips' rest rotation is taken from the prefab pose, relative to the root, before
            // the graph first plays. Aim measures the clip lean against it.
            foreach (var t in _go.GetComponentsInChildren<Transform>(includeInactive: true))
            {
                if (t.name == model.HipsBone)
                    _hipsRest = Quaternion.Inverse(_transform.rotation) * t.rotation;
            }

            _graph = PlayableGraph.Create("Heroine");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _locoMixer = AnimationMixerPlayable.Create(_graph, LocoCount);
            for (int i = 0; i < LocoCount; i++)
            {
                // The mixer's input order must match the Idle..Right indices, since the weights
                // are set by those indices.
                _loco[i] = AnimationClipPlayable.Create(_graph, _locoClips[i]);
                _graph.Connect(_loco[i], 0, _locoMixer, i);
            }
            _death = AnimationClipPlayable.Create(_graph, model.Death);
            _bodyMixer = AnimationMixerPlayable.Create(_graph, 2);
            _graph.Connect(_locoMixer, 0, _bodyMixer, 0);
            _graph.Connect(_death, 0, _bodyMixer, 1);
            _shoot = AnimationClipPlayable.Create(_graph, model.Shoot);
            // Without a cast clip the cast slot reuses the shot.
            _cast = AnimationClipPlayable.Create(_graph, model.Cast != null ? model.Cast : model.Shoot);
            _upperMixer = AnimationMixerPlayable.Create(_graph, 2);
            _graph.Connect(_shoot, 0, _upperMixer, 0);
            _graph.Connect(_cast, 0, _upperMixer, 1);
            // Layer 0 is locomotion blended with death. Layer 1 is shot or cast, masked to the
            // upper body, and its weight is set every update.
            _layers = AnimationLayerMixerPlayable.Create(_graph, 2);
            _graph.Connect(_bodyMixer, 0, _layers, 0);
            _graph.Connect(_upperMixer, 0, _layers, 1);
            _layers.SetInputWeight(0, 1f);
            _layers.SetLayerMaskFromAvatarMask(1u, BuildUpperBodyMask());
            AnimationPlayableOutput.Create(_graph, "Heroine", animator).SetSourcePlayable(_layers);
            _graph.Play();

            foreach (var t in _go.GetComponentsInChildren<Transform>(includeInactive: true))
            {
                // Because of the else-if chain, one bone takes only one role. If ChestBone and
                // UpperBodyRoot name the same bone, _spine stays null. When names repeat, the last
                // match wins.
                if (t.name == model.ChestBone) _chest = t;
                else if (t.name == model.UpperBodyRoot) _spine = t;
                else if (t.name == model.HipsBone) _hips = t;
                else if (t.name == model.HeadBone) _head = t;
                else if (t.name == model.UpperArmBone) _upperArm = t;
                else if (t.name == model.LowerArmBone) _lowerArm = t;
                else if (t.name == model.HandBone) _hand = t;
            }
            // The facings are stored in each bone's own frame from the prefab pose, so they turn
            // with the bone.
            if (_chest != null) _chestFacing = Quaternion.Inverse(_chest.rotation) * _transform.forward;
            if (_head != null) _headFacing = Quaternion.Inverse(_head.rotation) * _transform.forward;

            // The bones the aim turns by hand; their clip pose is kept so the
            // turns never stack from frame to frame.
            var posed = new System.Collections.Generic.List<Transform>();
            foreach (var bone in new[] { _spine, _chest, _head, _upperArm, _lowerArm, _hand })
            {
                // This drops duplicates when two roles name the same bone.
                if (bone != null && !posed.Contains(bone)) posed.Add(bone);
            }
            _posed = posed.ToArray();
            _posedPosition = new Vector3[_posed.Length];
            _posedRotation = new Quaternion[_posed.Length];

            // Reset starts the weights at full idle.
            Reset();
        }

        private void Blink(bool dead, float dt)
        {
            if (_blinkers.Length == 0) return;
            // While dead, the eyes are held fully closed at 100.
            float closed = 100f;
            if (!dead)
            {
                _blinkClock += dt;
                // The eyes stay open for _nextBlink seconds, then pulse for BlinkLength, and then
                // the clock restarts.
                if (_blinkClock >= _nextBlink + BlinkLength)
                {
                    _blinkClock = 0f;
                    // xorshift: a deterministic interval sequence
                    _blinkSeed ^= _blinkSeed << 13;
                    _blinkSeed ^= _blinkSeed >> 17;
                    _blinkSeed ^= _blinkSeed << 5;
                    // 2- to 5-second interval
                    _nextBlink = 2f + (_blinkSeed & 0xFFFFu) / 65535f * 3f;
                }
                float local = (_blinkClock - _nextBlink) / BlinkLength;
                // close over the first half, open over the second: a
                // triangle pulse, blendshape range 0-100
                closed = local < 0f ? 0f : 100f * (1f - Mathf.Abs(local * 2f - 1f));
            }
            for (int i = 0; i < _blinkers.Length; i++)
                _blinkers[i].SetBlendShapeWeight(_blinkIndex[i], closed);
        }

        /// <summary>Picks the material for a rendered part, keyed by the
        /// suffix after the object name's last underscore and falling back
        /// to the shared material for anything unlisted.</summary>
        public static Material MaterialOf(HeroModel model, string objectName)
        {
            if (model.MaterialKeys == null || model.MaterialKeys.Length == 0) return model.Material;
            // The key is the text after the last underscore: "Body_Hair" gives "Hair", and a name
            // with no underscore is used whole. Materials is indexed in parallel with
            // MaterialKeys, and an out-of-range index falls back.
            int cut = objectName.LastIndexOf('_');
            string key = cut >= 0 ? objectName.Substring(cut + 1) : objectName;
            int i = System.Array.IndexOf(model.MaterialKeys, key);
            return i >= 0 && i < model.Materials.Length && model.Materials[i] != null
                ? model.Materials[i] : model.Material;
        }

        /// <summary>Avatar mask covering the upper-body subtree, less the free
        /// arm, which keeps the locomotion clip.</summary>
        private AvatarMask BuildUpperBodyMask()
        {
            var mask = new AvatarMask();
            Transform root = null;
            Transform freeArm = null;
            foreach (var t in _go.GetComponentsInChildren<Transform>(includeInactive: true))
            {
                if (t.name == _model.UpperBodyRoot && root == null) root = t;
                if (!string.IsNullOrEmpty(_model.FreeArmBone)
                    && t.name == _model.FreeArmBone && freeArm == null) freeArm = t;
            }
            var paths = new System.Collections.Generic.List<string>();
            if (root != null)
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(includeInactive: true))
                {
                    // This skips the free arm and every bone under it, so they keep the locomotion
                    // clip.
                    if (freeArm != null && (t == freeArm || t.IsChildOf(freeArm))) continue;
                    paths.Add(PathFromRoot(t));
                }
            }
            mask.transformCount = paths.Count;
            for (int i = 0; i < paths.Count; i++)
            {
                mask.SetTransformPath(i, paths[i]);
                mask.SetTransformActive(i, true);
            }
            return mask;
        }

        private string PathFromRoot(Transform t)
        {
            string p = t.name;
            // The path stops below the model root, as the mask expects, for example
            // "Hips/Spine/Chest".
            for (var parent = t.parent; parent != null && parent != _transform; parent = parent.parent)
                p = parent.name + "/" + p;
            return p;
        }

        public void Reset()
        {
            _phase = 0f;
            _hasYaw = false;
            _shootTime = float.MaxValue;
            _castTime = float.MaxValue;
            _upper = 0f;
            _hitTime = float.MaxValue;
            _deathTime = 0f;
            _lean = 0f;
            for (int i = 0; i < LocoCount; i++) _weights[i] = i == Idle ? 1f : 0f;
        }

        /// <summary>
        /// A shot cancels any running cast.
        /// </summary>
        public void OnShot() { _shootTime = 0f; _castTime = float.MaxValue; }

        /// <summary>Starts the cast wind-up.</summary>
        public void OnCast() { _castTime = 0f; }

        /// <summary>Flashes the body in the hit colour for
        /// <see cref="HitFlashDuration"/>.</summary>
        public void OnHit() { _hitTime = 0f; }

        public void Update(Vector3 position, Vector2 aim, Vector2 velocity,
                           float moveSpeed, float fireRate, bool dashing, Vector2 dashDir, bool dead, float dt)
        {
            // Aim heading, turned toward at TurnSpeed.
            float target = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
            // The first update snaps to the aim instead of turning in from 0. Once dead, the yaw
            // is frozen.
            if (!_hasYaw) { _yaw = target; _hasYaw = true; }
            else if (!dead) _yaw = Mathf.MoveTowardsAngle(_yaw, target, TurnSpeed * dt);

            float speed = velocity.magnitude;
            // A dash always counts as full motion. moveSpeed is floored at 0.01 to avoid dividing
            // by zero.
            float intensity = dashing ? 1f : Mathf.Clamp01(speed / Mathf.Max(moveSpeed, 0.01f));

            // World velocity into the body frame: forward and sideways parts.
            float yaw = _yaw * Mathf.Deg2Rad;
            float sy = Mathf.Sin(yaw), cy = Mathf.Cos(yaw);
            float forward = 0f, sideways = 0f;
            if (speed > 0.0001f)
            {
                // These are projections onto the heading (sin, cos) and its right-hand
                // perpendicular, normalised by speed, so each lies in -1 to 1.
                forward = (velocity.x * sy + velocity.y * cy) / speed;
                sideways = (velocity.x * cy - velocity.y * sy) / speed;
            }

            // This is frame-rate independent smoothing. At dt = 1/60, k = 1 - e^(-14/60) ≈ 0.21
            // per frame.
            float k = 1f - Mathf.Exp(-BlendRate * dt);
            Blend(Idle, 1f - intensity, k);
            // The direction parts are squared. Since forward² + sideways² = 1, the four run
            // targets sum to intensity, and with idle the targets sum to 1. At 45°, forward and
            // side each get half.
            Blend(Forward, intensity * Mathf.Max(forward, 0f) * Mathf.Max(forward, 0f), k);
            Blend(Backward, intensity * Mathf.Max(-forward, 0f) * Mathf.Max(-forward, 0f), k);
            Blend(Right, intensity * Mathf.Max(sideways, 0f) * Mathf.Max(sideways, 0f), k);
            Blend(Left, intensity * Mathf.Max(-sideways, 0f) * Mathf.Max(-sideways, 0f), k);

            float total = 0f;
            for (int i = 0; i < LocoCount; i++) total += _weights[i];
            // If every weight has decayed away, idle takes over so the normalisation below never
            // divides by zero.
            if (total < 1e-4f) { _weights[Idle] = 1f; total = 1f; }

            // One shared cycle, its length blended from the clips' own.
            float duration = 0f;
            // The cycle length is the weighted mean of the clip lengths. For example, idle 2 s at
            // 0.5 and run 1 s at 0.5 give 1.5 s.
            for (int i = 0; i < LocoCount; i++) duration += (_weights[i] / total) * _locoClips[i].length;
            // Moving speeds the cycle up, more while dashing.
            float stepRate = Mathf.Lerp(1f, dashing ? 2.2f : MaxRunRate, 1f - _weights[Idle] / total);
            // duration is floored at 0.05 s so that very short clips cannot make the phase step
            // huge.
            if (!dead) _phase += dt * stepRate / Mathf.Max(duration, 0.05f);
            // This keeps the phase in 0 to 1.
            _phase -= Mathf.Floor(_phase);

            for (int i = 0; i < LocoCount; i++)
            {
                _locoMixer.SetInputWeight(i, _weights[i] / total);
                // Every clip is driven at the same normalised phase, so the blended steps stay in
                // sync.
                _loco[i].SetTime(_phase * _locoClips[i].length);
            }

            if (dead) _deathTime += dt; else _deathTime = 0f;
            // Death fades in over 0.08 s, so after 0.04 s its weight is 0.5.
            float deathWeight = dead ? Mathf.Clamp01(_deathTime / 0.08f) : 0f;
            _bodyMixer.SetInputWeight(0, 1f - deathWeight);
            _bodyMixer.SetInputWeight(1, deathWeight);
            // The death time is clamped just short of the clip's end, so the last frame holds. The
            // Death clip must be set.
            _death.SetTime(Mathf.Min(_deathTime, _model.Death.length - 0.001f));

            if (_model.AimArm)
            {
                // The clip plays its wind-up over one fire period.
                float cycle = _model.ShootCycle;
                if (_shootTime < float.MaxValue)
                    _shootTime += dt * Mathf.Max(1f, cycle * fireRate * 1.1f);
                // Once past the cycle, the clip rests on its first frame.
                _shoot.SetTime(_shootTime < cycle ? _shootTime : 0f);

                // The charge wind-up plays over the clip's own length.
                bool casting = _castTime < CastLength;
                // At CastSpeed 1.5 the clip finishes in two thirds of its length.
                if (casting) _castTime += dt * CastSpeed;
                _upperMixer.SetInputWeight(0, casting ? 0f : 1f);
                _upperMixer.SetInputWeight(1, casting ? 1f : 0f);
                _cast.SetTime(casting ? _castTime : 0f);
                _layers.SetInputWeight(1, 1f - deathWeight);
            }
            else UpperBody(fireRate, deathWeight, dt);

            // The dash lean: about the horizontal axis across the travel,
            // held after the dash while it settles back.
            if (dashing && dashDir.sqrMagnitude > 1e-6f)
            {
                // This axis is up × dash direction. Turning about it by a positive angle tips the
                // top of the body toward the travel.
                _leanAxis = new Vector3(dashDir.y, 0f, -dashDir.x);
            }
            // At 360°/s the full 24° lean is reached in about 0.067 s, and it returns at the same
            // rate.
            _lean = Mathf.MoveTowards(_lean, dashing ? DashLean : 0f, dt * 360f);
            // The lean is applied on the world side of the yaw, so it follows the dash direction
            // whatever the heading.
            _transform.SetPositionAndRotation(position, Quaternion.AngleAxis(_lean, _leanAxis) * Quaternion.Euler(0f, _yaw, 0f));
            // The last saved clip pose is put back before evaluating. Any bone the graph leaves
            // unwritten would otherwise keep last frame's hand turns, and those would stack.
            RestoreAnimatedPose();
            // The graph is in manual mode and every clip time was set above, so it is evaluated
            // with zero delta.
            _graph.Evaluate(0f);
            // The pose is saved before Aim so that the saved pose is the clip's, not the turned
            // one.
            SaveAnimatedPose();
            if (!dead && _model.AimArm) Aim();
            Blink(dead, dt);
            // Springs run after the aim so that cloth and hair follow the final pose.
            if (Springs != null) Springs.Update(dt);
            if (Weapon != null)
            {
                // The muzzle is read after the aim, so it matches the barrel as drawn.
                Muzzle = Weapon.TransformPoint(_model.MuzzleLocal);
                // XZ range only.
                Vector3 d = Muzzle - position;
                MuzzleDistance = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            }

            if (_hitTime < float.MaxValue) _hitTime += dt;
            float tint = 0f;
            Color flash = HitColor;
            // A dash overrides any running hit flash with a fixed dash tint.
            if (dashing)
            {
                // Tint only, no emission.
                tint = 0.3f;
                flash = DashColor;
            }
            else if (_hitTime < HitFlashDuration)
            {
                // The hit tint fades linearly from 0.75. Halfway, at 0.08 s, it is 0.375 ×
                // Comfort.Flash.
                tint = 0.75f * (1f - _hitTime / HitFlashDuration) * Comfort.Flash;
            }
            _block.SetVector(TintId, new Vector4(1f, 1f, 1f, tint));
            _block.SetColor(FlashColorId, flash);

            // Invincibility glow: rises fast, fades slowly, and pulses.
            float glowTarget = Invincible && !dead ? 1f : 0f;
            // The glow rises at 14 per second, full in about 0.07 s, and falls at 6 per second, in
            // about 0.17 s.
            _glow = Mathf.MoveTowards(_glow, glowTarget, dt * (glowTarget > _glow ? BlendRate : 6f));
            // Unscaled time keeps the pulse going at any time scale. The multiplier swings between
            // 0.6 and 1.0 at about 2.5 Hz.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 16f);
            _block.SetVector(GlowId, new Vector4(GlowColor.r, GlowColor.g, GlowColor.b, _glow * pulse));

            Vector3 origin = _transform.position;
            // The body's apparent height above its origin.
            float height = _head != null ? Mathf.Max(0.5f, (_head.position.y - origin.y) * ArmExtension) : 0f;
            _block.SetVector(OriginId, new Vector4(origin.x, origin.y, origin.z, height));
            // One property block is shared, so every renderer gets the same values each frame.
            for (int i = 0; i < _renderers.Length; i++) _renderers[i].SetPropertyBlock(_block);
        }

        /// <summary>Length of the cast clip, zero when the model has none.</summary>
        private float CastLength =>
            _model.Cast != null ? _model.Cast.length : 0f;

        /// <summary>Upper-body layer for rigs without the aiming arm: fades the
        /// shot or cast clip in over the locomotion while it plays.</summary>
        private void UpperBody(float fireRate, float deathWeight, float dt)
        {
            // The Shoot clip must be set, even without an aiming arm.
            float length = _model.Shoot.length;
            // A running cast takes the layer ahead of the shot.
            bool casting = _castTime < CastLength;
            bool firing = !casting && _shootTime < length;
            if (casting) _castTime += dt * CastSpeed;
            if (_shootTime < float.MaxValue)
                _shootTime += dt * Mathf.Max(1.2f, length * fireRate * ArmExtension);

            float want = casting || firing ? 1f : 0f;
            // The layer fades in at 20 per second, about 0.05 s, and out at 6 per second.
            _upper = Mathf.MoveTowards(_upper, want, dt * (want > _upper ? BladeAngle : 6f));
            _upperMixer.SetInputWeight(0, casting ? 0f : 1f);
            _upperMixer.SetInputWeight(1, casting ? 1f : 0f);
            _shoot.SetTime(Mathf.Min(_shootTime, length - 0.001f));
            // The time is floored at 0, so a missing cast clip gives 0.
            _cast.SetTime(Mathf.Min(_castTime, Mathf.Max(0f, CastLength - 0.001f)));
            // The layer falls away with the death clip.
            _layers.SetInputWeight(1, _upper * (1f - deathWeight));
        }

        /// <summary>Captures the raw animated local pose of the bones the aim
        /// turns by hand.</summary>
        private void SaveAnimatedPose()
        {
            for (int i = 0; i < _posed.Length; i++)
            {
                _posedPosition[i] = _posed[i].localPosition;
                _posedRotation[i] = _posed[i].localRotation;
            }
            _poseSaved = true;
        }

        private void RestoreAnimatedPose()
        {
            if (!_poseSaved) return;
            for (int i = 0; i < _posed.Length; i++)
                _posed[i].SetLocalPositionAndRotation(_posedPosition[i], _posedRotation[i]);
        }

        /// <summary>Heading of a direction measured clockwise from +Z
        /// about the up axis, in the XZ plane.</summary>
        private static float Yaw(Vector3 v) { return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }

        /// <summary>Turns a bone about a world axis without translating it: both
        /// factors rotate about the bone's own position.</summary>
        private static void Turn(Transform bone, Vector3 axis, float angle)
        {
            bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
        }

        private void Aim()
        {
            if (_chest == null || _upperArm == null || _lowerArm == null || _hand == null || Weapon == null) return;
            // All axes and targets are measured in the body's frame and carried
            // back to world last, so the root's pitch rides along with them.
            Vector3 up = _transform.up;
            Quaternion root = _transform.rotation;
            Quaternion frame = Quaternion.Inverse(root);
            Vector3 shoulder = _transform.position;
            // The pivot, muzzle, gun-up, wrist and grip are read before any turn below. They
            // describe the clip's own pose, and the solve rotates them from there.
            Vector3 pivot = Weapon.position;
            Vector3 aimLocal = Weapon.TransformPoint(_model.MuzzleLocal) - pivot;
            Vector3 upLocal = Weapon.rotation * _model.WeaponUpLocal;
            Vector3 wrist = _hand.position - pivot;
            Quaternion gripLocal = _hand.rotation;

            // Locomotion lean: the hips' pitch and roll against their rest
            // pose, without their yaw.
            Quaternion locoLean = Quaternion.identity;
            if (_hips != null)
            {
                Quaternion delta = frame * _hips.rotation * Quaternion.Inverse(_hipsRest);
                // Pure yaw only: the clip's pitch and roll would otherwise
                // tilt every point the arm solve places against the frame.
                float n = Mathf.Sqrt(delta.y * delta.y + delta.w * delta.w);
                if (n > 1e-6f)
                {
                    Quaternion yawOnly = new Quaternion(0f, delta.y / n, 0f, delta.w / n);
                    Quaternion pitchRoll = delta * Quaternion.Inverse(yawOnly);
                    // This is the inverse of the hips' pitch and roll, carried from the body frame
                    // to world.
                    locoLean = root * Quaternion.Inverse(pitchRoll) * frame;
                }
            }
            if (_spine != null)
            {
                // The spine takes back part of that lean.
                _spine.rotation = Quaternion.Slerp(Quaternion.identity, locoLean, TorsoStability)
                    * _spine.rotation;
            }

            // Spine and chest share the body turn when they are two bones.
            float bodyTurn = Mathf.DeltaAngle(Yaw(frame * ChestFacing), -BladeAngle);
            if (_spine != null && _spine != _chest)
            {
                // With two bones each takes half, so together they still turn by the full
                // bodyTurn.
                Turn(_spine, up, bodyTurn * TorsoStability);
                Turn(_chest, up, bodyTurn * TorsoStability);
            }
            else Turn(_chest, up, bodyTurn);
            // The head is turned back to the root's forward, whatever twist the chest took.
            if (_head != null) Turn(_head, up, -Yaw(frame * HeadFacing));

            // This is read after the torso turns. The hand's height target therefore includes how
            // those turns moved the gun.
            Vector3 aimAt = Weapon.position;

            // Hand pose: the gun turned onto the body's heading and kept upright.
            Quaternion wristRot = Quaternion.AngleAxis(-Yaw(frame * (locoLean * aimLocal)), up) * locoLean;
            Vector3 aimDir = wristRot * aimLocal;
            // upTarget is the gun's sideways axis. The roll about the barrel lays it onto
            // cross(barrel, up), which is horizontal. This is skipped when the barrel or its side
            // axis is degenerate or the barrel points straight up.
            Vector3 upTarget = Vector3.Cross(aimDir, wristRot * upLocal);
            if (aimDir.sqrMagnitude > 1e-8f && upTarget.sqrMagnitude > 1e-8f)
            {
                Vector3 fwdN = aimDir.normalized;
                Vector3 vert = Vector3.Cross(fwdN, up);
                if (vert.sqrMagnitude > 1e-6f)
                    wristRot = Quaternion.AngleAxis(Vector3.SignedAngle(upTarget, vert, fwdN), fwdN) * wristRot;
            }
            Quaternion handRot = wristRot * gripLocal;

            Vector3 aim = frame * (wristRot * wrist);
            Vector3 shoulderLocal = frame * (_upperArm.position - shoulder);
            Vector3 elbowLocal = frame * (_lowerArm.position - shoulder);
            Vector3 wristLocal = frame * (_hand.position - shoulder);

            // The arm's own lengths, measured from the current pose.
            float upper = (elbowLocal - shoulderLocal).magnitude;
            float lower = (wristLocal - elbowLocal).magnitude;
            // A degenerate arm leaves the torso turns applied and the arm as the clip posed it.
            if (upper < 1e-5f || lower < 1e-5f) return;

            // The hand target in the body frame; its depth is solved below.
            Vector3 handle = new Vector3(aim.x, (frame * (aimAt - shoulder)).y + aim.y, 0f);
            float c2x = shoulderLocal.x - handle.x;
            // The elbow's sideways offset from the shoulder is capped at 90% of the upper arm. The
            // part of c2x past that cap falls to the forearm. For example, with upper 0.3 and c2x
            // 0.3, dx is 0.27, residual is 0.03 and yz is about 0.131.
            float rangeX = 0.9f * upper;
            float dx = Mathf.Clamp(c2x, -rangeX, rangeX);
            float residual = c2x - dx;
            float yz = Mathf.Sqrt(upper * upper - dx * dx);
            float depth = Mathf.Sqrt(Mathf.Max(lower * lower - residual * residual, 1e-8f));
            // The reach is capped short of the arm's combined length, so the
            // arm stops at its extension instead of folding back.
            float arm = Mathf.Min((wristLocal - shoulderLocal).magnitude * ArmExtension, (upper + lower) * MaxReach);

            // Shoulder-to-hand distance on the YZ plane, kept reachable and
            // no shorter than the hand's height over the shoulder.
            float rise = handle.y - shoulderLocal.y;
            // dt must stay inside the triangle inequality of yz and depth, or a and h below have
            // no real solution. It must also be at least |rise|, so that run stays real. The lower
            // bounds are applied last, so they win over the upper cap.
            float dt = Mathf.Sqrt(Mathf.Max(arm * arm - c2x * c2x, 0f));
            dt = Mathf.Min(dt, (yz + depth) * MaxReach);
            dt = Mathf.Max(dt, Mathf.Abs(depth - yz) + 0.0001f, Mathf.Abs(rise) + 0.0001f);
            float run = Mathf.Sqrt(dt * dt - rise * rise);
            handle.z = shoulderLocal.z + run;
            float sinT = rise / dt;
            float cosT = run / dt;
            // This is the two-circle intersection. a is the elbow's distance along the
            // shoulder-to-hand line, and h is its offset off that line. The offset (-cosT, sinT)
            // drops the elbow below the line on a level reach.
            float a = (yz * yz - depth * depth + dt * dt) / (2f * dt);
            float h = Mathf.Sqrt(Mathf.Max(yz * yz - a * a, 0f));
            Vector3 dir = new Vector3(shoulderLocal.x - dx,
                                      shoulderLocal.y + sinT * a - cosT * h,
                                      shoulderLocal.z + cosT * a + sinT * h);

            // Each bone turned so the chain lands on the solved elbow and
            // hand, carrying its bend plane along.
            Quaternion upperRot;
            Quaternion lowerRot;
            Vector3 normalA = Vector3.Cross(elbowLocal - shoulderLocal, wristLocal - elbowLocal);
            Vector3 normalB = Vector3.Cross(dir - shoulderLocal, handle - dir);
            // LookRotation with the bend-plane normal as up maps the old bone frame onto the new
            // one. This keeps each bone's twist about the plane. Near-zero normals mean a straight
            // arm, and then the plane is undefined.
            if (normalA.sqrMagnitude > 1e-10f && normalB.sqrMagnitude > 1e-10f)
            {
                upperRot = Quaternion.LookRotation(dir - shoulderLocal, normalB)
                    * Quaternion.Inverse(Quaternion.LookRotation(elbowLocal - shoulderLocal, normalA));
                lowerRot = Quaternion.LookRotation(handle - dir, normalB)
                    * Quaternion.Inverse(Quaternion.LookRotation(wristLocal - elbowLocal, normalA));
            }
            else
            {
                // A straight arm has no bend plane, so each bone is turned
                // directly onto its target.
                upperRot = Quaternion.FromToRotation(elbowLocal - shoulderLocal, dir - shoulderLocal);
                lowerRot = Quaternion.FromToRotation(wristLocal - elbowLocal, handle - dir);
            }
            // The rotations were solved in the body frame. Wrapping them as root * R * frame
            // carries them to world, so the root's lean and yaw ride along.
            Quaternion upper_ = root * upperRot * frame * _upperArm.rotation;
            Quaternion lower_ = root * lowerRot * frame * _lowerArm.rotation;
            // Both world rotations were computed before either is written. The forearm's world
            // rotation is set after its parent moves, so it lands exactly. The hand is set last in
            // world space, which keeps the grip solved above.
            _upperArm.rotation = upper_;
            _lowerArm.rotation = lower_;
            _hand.rotation = handRot;
        }

        private void Blend(int index, float target, float k)
        {
            _weights[index] += (target - _weights[index]) * k;
        }

        /// <summary>
        /// Records every rendered part's current pose relative to the body's
        /// origin, so <see cref="DrawSnapshot"/> can redraw it elsewhere.
        /// Skinned parts are baked; unskinned parts keep their own mesh.
        /// </summary>
        public void Snapshot()
        {
            int n = _renderers.Length;
            // The arrays are sized once, on the first call, from the fixed renderer count.
            if (_snapMesh == null)
            {
                _snapMesh = new Mesh[n];
                _snapMatrix = new Matrix4x4[n];
                _snapOwned = new bool[n];
            }
            // Only the origin's position is taken out, so a snapshot keeps its world orientation.
            var back = Matrix4x4.Translate(-_transform.position);
            for (int i = 0; i < n; i++)
            {
                var sk = _renderers[i] as SkinnedMeshRenderer;
                if (sk != null)
                {
                    // One mesh per renderer, rebaked in place.
                    if (_snapMesh[i] == null)
                    {
                        // Meshes made here are owned and destroyed in Dispose. Shared meshes are
                        // only borrowed.
                        _snapMesh[i] = new Mesh { name = "Leurre" };
                        _snapOwned[i] = true;
                    }
                    // The bake already applies scale, so the matrix below uses unit scale.
                    sk.BakeMesh(_snapMesh[i], true);
                    _snapMatrix[i] = back
                        * Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                }
                else
                {
                    var mf = _renderers[i].GetComponent<MeshFilter>();
                    _snapMesh[i] = mf != null ? mf.sharedMesh : null;
                    _snapMatrix[i] = back * _renderers[i].transform.localToWorldMatrix;
                }
            }
        }

        public void DrawSnapshot(RenderParams rp, Vector3 position)
        {
            // Nothing is drawn before the first Snapshot.
            if (_snapMesh == null) return;
            // The snapshot is only translated, never turned, when redrawn.
            var model = Matrix4x4.Translate(position);
            for (int i = 0; i < _snapMesh.Length; i++)
            {
                var mesh = _snapMesh[i];
                if (mesh == null) continue;
                var m = model * _snapMatrix[i];
                for (int s = 0; s < mesh.subMeshCount; s++)
                    Graphics.RenderMesh(rp, mesh, s, m);
            }
        }

        private Mesh[] _snapMesh;
        private Matrix4x4[] _snapMatrix;
        private bool[] _snapOwned;

        /// <summary>Shows or hides the whole body.</summary>
        public void SetVisible(bool visible)
        {
            // Activation is changed only when it differs.
            if (_go.activeSelf != visible) _go.SetActive(visible);
        }

        public void Dispose()
        {
            if (_graph.IsValid()) _graph.Destroy();
            if (_snapMesh != null)
                for (int i = 0; i < _snapMesh.Length; i++)
                    if (_snapOwned[i] && _snapMesh[i] != null)
                    {
                        // Destroy is deferred in play mode. In the editor, DestroyImmediate is
                        // used.
                        if (Application.isPlaying) Object.Destroy(_snapMesh[i]);
                        else Object.DestroyImmediate(_snapMesh[i]);
                    }
            if (_go == null) return;
            if (Application.isPlaying) Object.Destroy(_go);
            else Object.DestroyImmediate(_go);
        }
    }
}
