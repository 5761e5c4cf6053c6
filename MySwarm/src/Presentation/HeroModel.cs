using UnityEngine;

namespace MySwarm.Presentation
{
    /// <summary>
    /// The player's model and its animations, imported by <c>Tools/MySwarm/Import character model</c>.
    /// Kept apart from Races.asset: the race re-tune rewrites that file entirely and would occult the asset.
    /// </summary>
    public sealed class HeroModel : ScriptableObject
    {
        /// <summary>Value of prefab.</summary>
        public GameObject Prefab;

        public Material Material, Silhouette;
        public CrowdModel Baked;
        public Vector3 MuzzleLocal;
        public float ModelScale;
        public AnimationClip Idle, RunForward, RunBackward, StrafeLeft, StrafeRight, Shoot, Cast, Death;

        /// <summary>Part, bone, material and spring definitions extracted from the source package.</summary>
        public string[] VisibleAttachments = System.Array.Empty<string>();
        public string UpperBodyRoot = "spine", HipsBone = "hips", WeaponName = "1H_Crossbow", ChestBone = "chest";

        /// <summary>Bone or object name used by the source asset hierarchy.</summary>
        public string HeadBone = "head", UpperArmBone = "upperarm.r", LowerArmBone = "lowerarm.r", HandBone = "hand.r";

        /// <summary>Local up direction of the weapon.</summary>
        public Vector3 WeaponUpLocal = Vector3.up;

        /// <summary>
        /// These arrays start empty rather than null, so a freshly created asset can be iterated
        /// before import fills them.
        /// </summary>
        public string[] MaterialKeys = System.Array.Empty<string>();
        public Material[] Materials = System.Array.Empty<Material>();
        public string FreeArmBone = "";
        public string BlinkShape = "";

        /// <summary>Visual tuning and generated asset value.</summary>
        public SpringChain[] Springs = System.Array.Empty<SpringChain>();

        /// <summary>Visual tuning and generated asset value.</summary>
        public SpringCollider[] SpringColliders = System.Array.Empty<SpringCollider>();
        public float ShootCycle = 0.4f;

        public bool AimArm = true;
    }
}
