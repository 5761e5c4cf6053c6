using System;
using System.Collections.Generic;
using UnityEngine;

namespace MySwarm.Presentation;

// Secondary motion for capes, hair and clothing, CPU side. Purely visual state.

[Serializable]
public sealed class SpringJoint
{
    /// Bone name resolved in the animated instance
    public string bone = "";
    /// Bind-pose position in the root's space; it is the tail of the joint before this one, so the
    /// last joint of a chain only marks a tail
    public Vector3 rest;
    /// <summary>
    /// Added to a collider's radius. Both are scaled by the root's lossy Y scale.
    /// </summary>
    public float hitRadius;
    public float stiffness = 1f;
    public float gravity;
    public Vector3 gravityDir = Vector3.down;
    /// Share of velocity lost per simulation step, clamped to 0..1
    public float drag = .4f;
}

[Serializable]
public sealed class SpringChain
{
    /// Root-to-tip
    public SpringJoint[] joints = Array.Empty<SpringJoint>();
    /// <summary>
    /// Indices into the colliders passed to SpringBones. Out-of-range or unresolved entries are
    /// ignored.
    /// </summary>
    public int[] colliders = Array.Empty<int>();
    public string name = "";
    /// How much the chain lags behind root motion (0 = carried fully with the root)
    public float worldInertia;
    /// Drag from the root's own velocity, like air streaming past a moving character
    public float wind;
    /// <summary>
    /// Degrees a tail may swing off its rest direction. Zero or less falls back to 70.
    /// </summary>
    public float maxAngle = 70f;
    /// Optional bone whose rotation the head joint's rest pose blends from; follow is the share taken
    /// from the head's own parent (1 = parent only)
    public string anchor = "";
    public float follow = 1f;
}

[Serializable]
public sealed class SpringCollider
{
    public Vector3 center;
    public float radius;
    public string bone = "";
}

/// One instance's spring chains. Bind poses come from the skinned meshes' bindposes, falling back to
/// the transform hierarchy for bones no mesh binds. Tails simulate in world space and are carried
/// along with root motion by (1 - worldInertia); the result is written back onto the animated bones
/// as a swing relative to their rest direction - animation owns direction, the spring adds the swing.
public sealed class SpringBones
{
    private sealed class Sphere
    {
        /// <summary>
        /// Local is the centre in the bone's bind space, so the sphere follows the animated bone.
        /// </summary>
        public Transform Bone;
        public Vector3 Local;
        public float Radius;
        /// world position, refreshed every step
        public Vector3 World;
    }

    private sealed class Joint
    {
        public Transform Bone;
        public Quaternion RestLocal;
        public Vector3 Axis;
        public float Length;
        public float HitRadius;
        public float Stiffness;
        public float Gravity;
        public float Drag;
        public Vector3 GravityDir;
        public Transform Anchor;
        public Quaternion RestInAnchor;
        public float Follow = 1f;
        public Vector3 Tail;
        public Vector3 PrevTail;
    }

    private sealed class Chain
    {
        public Joint[] Joints;
        public int[] Colliders;
        public float WorldInertia;
        public float MaxAngle;
        public float Wind;
    }

    /// <summary>
    /// Counts simulated joints only. Each chain's tail-only last joint and anything past a
    /// truncation are excluded.
    /// </summary>
    public int JointCount { get; }

    private const float Step = 1f / 60f;
    private const int MaxSteps = 4;
    /// root jumps farther than this restart the chains at rest (respawn, teleport)
    private const float ResetDistance = 3f;

    public SpringBones(Transform root, SpringChain[] chains, SpringCollider[] colliders)
    {
        _root = root;
        // The first transform with a given name wins, inactive ones included. Later duplicates are
        // never reachable by name.
        var byName = new Dictionary<string, Transform>(StringComparer.Ordinal);
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (!byName.ContainsKey(t.name))
            {
                byName.Add(t.name, t);
            }
        }
        var rest = RestPoses(root);
        _spheres = new Sphere[colliders.Length];
        for (int i = 0; i < colliders.Length; i++)
        {
            var s = colliders[i];
            // An unresolved collider leaves a null slot, so the chains' indices still point at the
            // right entries.
            if (byName.TryGetValue(s.bone, out var bone) && TryRest(bone, rest, out var bp))
            {
                _spheres[i] = new Sphere { Bone = bone, Local = bp.inverse.MultiplyPoint3x4(s.center), Radius = s.radius };
            }
        }
        var built = new List<Chain>();
        for (int c = 0; c < chains.Length; c++)
        {
            var sc = chains[c];
            var joints = new List<Joint>();
            // The last joint only supplies the tail of the one before it.
            for (int i = 0; i + 1 < sc.joints.Length; i++)
            {
                var sj = sc.joints[i];
                // A parent is required because the rest rotation is rebuilt from the parent's live
                // rotation every step.
                if (!byName.TryGetValue(sj.bone, out var bone) || bone.parent == null || !TryRest(bone, rest, out var bp) ||
                    !TryRest(bone.parent, rest, out var parent))
                {
                    break; // truncate at the first unresolvable joint
                }
                // The next joint's rest, taken into this bone's bind space, gives the axis and its
                // length in the root's unscaled space.
                var axis = bp.inverse.MultiplyPoint3x4(sc.joints[i + 1].rest);
                if (axis.sqrMagnitude < 1e-10f)
                {
                    break; // zero-length segment
                }
                joints.Add(new Joint
                {
                    Bone = bone,
                    RestLocal = (parent.inverse * bp).rotation,
                    Axis = axis.normalized,
                    Length = axis.magnitude,
                    HitRadius = sj.hitRadius,
                    Stiffness = sj.stiffness,
                    Gravity = sj.gravity,
                    GravityDir = sj.gravityDir.sqrMagnitude > 1e-8f ? sj.gravityDir.normalized : Vector3.down,
                    Drag = Mathf.Clamp01(sj.drag),
                });
            }
            // Chains with no resolved joint are dropped, so every kept chain has Joints[0], as
            // MaxDeviation and TryTail assume. Kept chains no longer line up with the input
            // indices.
            if (joints.Count == 0)
            {
                continue;
            }
            // Follow of 1 or more means parent only, so the anchor is not resolved.
            if (!string.IsNullOrEmpty(sc.anchor) && sc.follow < 1f && byName.TryGetValue(sc.anchor, out var ab) &&
                TryRest(ab, rest, out var ap) && TryRest(joints[0].Bone, rest, out var hp))
            {
                var head = joints[0];
                head.Anchor = ab;
                // This is the head's bind rotation relative to the anchor's, reapplied to the
                // anchor's live rotation each step.
                head.RestInAnchor = (ap.inverse * hp).rotation;
                head.Follow = Mathf.Clamp01(sc.follow);
                joints[0] = head;
            }
            JointCount += joints.Count;
            built.Add(new Chain
            {
                Joints = joints.ToArray(),
                Colliders = sc.colliders ?? Array.Empty<int>(),
                WorldInertia = Mathf.Clamp01(sc.worldInertia),
                MaxAngle = sc.maxAngle > 0 ? sc.maxAngle : 70f,
                Wind = Mathf.Max(0f, sc.wind),
            });
        }
        _chains = built.ToArray();
    }

    /// Bind poses in the root's space for every bone a SkinnedMeshRenderer binds
    private static Dictionary<Transform, Matrix4x4> RestPoses(Transform root)
    {
        var map = new Dictionary<Transform, Matrix4x4>();
        var w2l = root.worldToLocalMatrix;
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.sharedMesh == null)
            {
                continue;
            }
            var bindposes = smr.sharedMesh.bindposes;
            var bones = smr.bones;
            var toRoot = w2l * smr.transform.localToWorldMatrix;
            // The inverse bindpose is the bone in mesh space, and toRoot carries it into the
            // root's space. Only the shorter array is walked, and the first mesh to bind a bone
            // wins.
            for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
            {
                if (bones[i] != null && !map.ContainsKey(bones[i]))
                {
                    map.Add(bones[i], toRoot * bindposes[i].inverse);
                }
            }
        }
        return map;
    }

    /// Bones no mesh binds compose their rest pose down from the nearest ancestor that has one
    private static bool TryRest(Transform bone, Dictionary<Transform, Matrix4x4> rest, out Matrix4x4 m)
    {
        if (rest.TryGetValue(bone, out m))
        {
            return true;
        }
        if (bone.parent == null || !TryRest(bone.parent, rest, out var pm))
        {
            return false;
        }
        // Local scale is left out. The result is cached in rest, so each ancestor is composed
        // once.
        m = pm * Matrix4x4.TRS(bone.localPosition, bone.localRotation, Vector3.one);
        rest[bone] = m;
        return true;
    }

    /// <summary>
    /// Follow 0 takes the anchor's rotation only and 1 the parent's only.
    /// </summary>
    private static Quaternion RestRotation(Joint j) => j.Anchor == null
        ? j.Bone.parent.rotation * j.RestLocal
        : Quaternion.Slerp(j.Anchor.rotation * j.RestInAnchor, j.Bone.parent.rotation * j.RestLocal, j.Follow);

    /// drops the simulation: the next Update restarts at rest with no fling (respawn, hero swap)
    public void Reset() => _started = false;

    /// One frame. Fixed 60Hz substeps absorb frame jitter; long frames stall at the substep cap.
    /// Pass an unscaled dt so hitstop doesn't freeze secondary motion.
    public void Update(float dt)
    {
        if (_chains.Length == 0)
        {
            return;
        }
        var l2w = _root.localToWorldMatrix;
        // Only the Y scale is read, so lengths and radii assume a uniform root scale.
        var scale = _root.lossyScale.y;
        // Only translation is tested, against 3 squared = 9. The restart frame returns without
        // stepping, so it shows the rest pose.
        if (!_started || (l2w.GetColumn(3) - _lastRoot.GetColumn(3)).sqrMagnitude > ResetDistance * ResetDistance)
        {
            Restart(scale);
            _lastRoot = l2w;
            _started = true;
            _clock = 0f;
            _velocity = Vector3.zero;
            return;
        }
        if (dt > 1e-5f)
        {
            var v = ((Vector3)l2w.GetColumn(3) - (Vector3)_lastRoot.GetColumn(3)) / dt;
            // Smoothing rate is 12 per second. At dt = 1/60 the new sample weighs 1 - e^-0.2 ≈
            // 0.18.
            _velocity = Vector3.Lerp(_velocity, v, 1f - Mathf.Exp(-dt * 12f));
        }
        // drag the points WITH the root since the last update - otherwise a hero
        // yawing in place spins the cape and its mesh between them
        var sincePrev = l2w * _lastRoot.inverse;
        foreach (var chain in _chains)
        {
            float drag = 1f - chain.WorldInertia;
            foreach (var j in chain.Joints)
            {
                // Tail and PrevTail move together, so the carried part adds no velocity.
                // worldInertia 0 carries fully and 1 leaves them in world space.
                j.Tail = Vector3.Lerp(j.Tail, sincePrev.MultiplyPoint3x4(j.Tail), drag);
                j.PrevTail = Vector3.Lerp(j.PrevTail, sincePrev.MultiplyPoint3x4(j.PrevTail), drag);
            }
        }
        _lastRoot = l2w;
        // cap so one giant dt after a pause can't throw the cape
        _clock = Mathf.Min(_clock + dt, Step * MaxSteps);
        // The cap is 4/60 ≈ 0.067 s, so a 0.1 s frame runs four sub-steps and drops the remainder.
        int steps = 0;
        // a hair under Step, so float rounding in the accumulated clock doesn't drop a sub-step
        while (_clock >= 0.01665f && steps < MaxSteps)
        {
            _clock -= Step;
            steps++;
            Simulate(Step, scale);
        }
        // no sub-step this frame: still lay the current tails over the fresh animation
        if (steps == 0)
        {
            Apply();
        }
    }

    private void Simulate(float dt, float rootScale)
    {
        // Collider centres refresh once per sub-step, before any joint moves.
        for (int i = 0; i < _spheres.Length; i++)
        {
            var s = _spheres[i];
            if (s != null)
            {
                s.World = s.Bone.TransformPoint(s.Local);
            }
        }
        foreach (var chain in _chains)
        {
            // Joints go root-to-tip. Writing a bone's rotation moves the heads of later joints,
            // which then read the updated position.
            foreach (var j in chain.Joints)
            {
                var head = j.Bone.position;
                var rest = RestRotation(j);
                var toRest = rest * j.Axis;
                float len = j.Length * rootScale;
                // carried velocity, pull toward rest, gravity and air drag from the root's velocity
                var next = j.Tail + (j.Tail - j.PrevTail) * (1f - j.Drag)
                         + toRest * (j.Stiffness * dt * rootScale)
                         + j.GravityDir * (j.Gravity * dt * rootScale)
                         - _velocity * (chain.Wind * dt);
                next = head + (next - head).normalized * len;
                foreach (int ci in chain.Colliders)
                {
                    if (ci >= 0 && ci < _spheres.Length && _spheres[ci] != null)
                    {
                        var sphere = _spheres[ci];
                        float r = (sphere.Radius + j.HitRadius) * rootScale;
                        var away = next - sphere.World;
                        // A tail at the exact centre has no push-out direction and is left where
                        // it is.
                        if (away.sqrMagnitude < r * r && away.sqrMagnitude > 1e-12f)
                        {
                            next = sphere.World + away.normalized * r;
                            next = head + (next - head).normalized * len;
                        }
                    }
                }
                var wantDir = toRest;
                var curDir = next - head;
                if (Vector3.Angle(wantDir, curDir) > chain.MaxAngle)
                {
                    // maxMagnitudeDelta 0 keeps wantDir's unit length, and the tail is then put
                    // back at segment length.
                    curDir = Vector3.RotateTowards(wantDir, curDir, chain.MaxAngle * Mathf.Deg2Rad, 0f);
                    next = head + curDir.normalized * len;
                }
                // PrevTail takes the pre-step tail, so the constraint corrections carry into the
                // next step's velocity.
                j.PrevTail = j.Tail;
                j.Tail = next;
                // This swings the rest rotation until its axis points at the tail, while twist
                // about the axis stays as in rest.
                j.Bone.rotation = Quaternion.FromToRotation(toRest, next - head) * rest;
            }
        }
    }

    private void Apply()
    {
        foreach (var chain in _chains)
        {
            foreach (var j in chain.Joints)
            {
                var rest = RestRotation(j);
                var toRest = rest * j.Axis;
                // Stored tails are not advanced; only the bones are turned toward them.
                var next = j.Tail - j.Bone.position;
                j.Bone.rotation = Quaternion.FromToRotation(toRest, next) * rest;
            }
        }
    }

    /// Lay every chain along its animated rest direction in the CURRENT pose - no history
    private void Restart(float rootScale)
    {
        foreach (var chain in _chains)
        {
            foreach (var j in chain.Joints)
            {
                var rest = RestRotation(j);
                // Set root-to-tip, so each head already reflects its parent's rest rotation.
                j.Bone.rotation = rest;
                j.Tail = j.Bone.position + rest * j.Axis * (j.Length * rootScale);
                j.PrevTail = j.Tail;
            }
        }
    }

    /// Worst tail-versus-rest divergence in degrees over chains whose head bone name contains
    /// bonePattern (null = all), read from the current pose
    public float MaxDeviation(string bonePattern = null)
    {
        float worst = 0f;
        foreach (var chain in _chains)
        {
            var head = chain.Joints[0];
            // The match is ordinal and case-sensitive, and the result is 0 when nothing matches.
            // Stored tails are read, so the value only means something after Update.
            if (bonePattern != null && !head.Bone.name.Contains(bonePattern))
            {
                continue;
            }
            foreach (var j in chain.Joints)
            {
                var rest = RestRotation(j) * j.Axis;
                worst = Mathf.Max(worst, Vector3.Angle(rest, j.Tail - j.Bone.position));
            }
        }
        return worst;
    }

    /// First chain whose head bone name contains bonePattern, reporting its head tail and where
    /// that tail would rest in the current pose
    public bool TryTail(string bonePattern, out Vector3 tail, out Vector3 restTail)
    {
        foreach (var chain in _chains)
        {
            var head = chain.Joints[0];
            // bonePattern must not be null here, since string.Contains throws on null.
            if (head.Bone.name.Contains(bonePattern))
            {
                tail = head.Tail;
                restTail = head.Bone.position + RestRotation(head) * head.Axis * (head.Length * _root.lossyScale.y);
                return true;
            }
        }
        tail = restTail = Vector3.zero;
        return false;
    }

    private readonly Transform _root;
    private readonly Chain[] _chains;
    private readonly Sphere[] _spheres;
    private Matrix4x4 _lastRoot;
    private Vector3 _velocity;
    private bool _started;
    /// <summary>
    /// Leftover time under one Step. It can dip just below zero.
    /// </summary>
    private float _clock;
}
