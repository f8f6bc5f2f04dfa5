/*
 * Drives a placeable automated turret in the game: it deploys when not held, sweeps a yaw arc,
 * hands targeting to the game's AI priority system, aims separate or combined yaw and pitch
 * pivots, and fires ballistic projectiles with casings, muzzle effects and recoil animation. Awake
 * resolves transforms, ammo prefabs and effect objects and starts in Deploying. Update then runs
 * one state handler per frame, followed by rotor, recoil and gas animation. Sight events from the
 * attached AIEntity reach the priority system through EventReceive, and every targeting state
 * queries that same system for a fresh target. Damage, lifetime expiry and empty ammo all lead to
 * Decommission, which marks the sentry dead, spawns effects and debris and destroys the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using FistVR;
using Sodalite.Api;
using Sodalite.ModPanel;

public class SimplifiedSentryGun : MonoBehaviour, IFVRDamageable
{
    /// <summary>
    /// Lifecycle states stepped by UpdateStateMachine. Dormant is forced every frame while the
    /// sentry is held, and Dead is set only by Decommission. Each of the remaining five maps to one
    /// Update handler.
    /// </summary>
    public enum SentryState
    {
        Dormant,
        Deploying,
        Scanning,
        Acquiring,
        Engaging,
        /// <summary>
        /// Entered from Engaging when the top target goes stale. It aims at the last known point
        /// for LingerDuration and can return straight to Engaging, skipping the lock-on delay.
        /// </summary>
        TargetLost,
        Dead
    }

    /// <summary>
    /// Pose pair for a part that moves during deployment. UpdateAnimatedComponents blends each
    /// enabled channel by deploy progress: 0 gives the powered-down values and 1 the powered-up
    /// ones. A channel whose flag is off is left untouched.
    /// </summary>
    [Serializable]
    public class SentryAnimatedComponent
    {
        [Tooltip("Target transform to animate.")]
        public Transform TargetTransform;
        [Tooltip("If true, interpolates local position between powered down and powered up values.")]
        public bool AnimatePosition;
        [Tooltip("Local position when powered down.")]
        public Vector3 PoweredDownPosition;
        [Tooltip("Local position when powered up.")]
        public Vector3 PoweredUpPosition;
        [Tooltip("If true, interpolates local rotation between powered down and powered up values.")]
        public bool AnimateRotation;
        [Tooltip("Local Euler rotation when powered down.")]
        public Vector3 PoweredDownEuler;
        [Tooltip("Local Euler rotation when powered up.")]
        public Vector3 PoweredUpEuler;
    }

    /// <summary>
    /// Per-part recoil description. ExecuteShot sets CurrentImpulse to 1 on every entry, and
    /// UpdateFiringActionComponents decays it, scaling both offsets by the remaining impulse around
    /// the rest pose captured in Awake.
    /// </summary>
    [Serializable]
    public class SentryFiringActionComponent
    {
        [Tooltip("Target transform that moves or vibrates when firing (bolt, trigger, carry handle, antenna).")]
        public Transform TargetTransform;
        [Tooltip("Local position offset applied at peak recoil/firing impulse.")]
        public Vector3 RecoilPositionOffset;
        [Tooltip("Local rotation (Euler) offset applied at peak recoil/firing impulse.")]
        public Vector3 RecoilEulerOffset;
        /// <summary>
        /// Units of impulse removed per second, so the default 25 brings a part from full recoil
        /// (1) back to rest in 0.04 s.
        /// </summary>
        [Tooltip("Speed at which the component snaps back to resting position.")]
        public float ReturnSpeed = 25f;
        [Tooltip("If true, adds random jitter to the offset for loose/vibrating components like handles or antennas.")]
        public bool AddRandomJitter;

        /// <summary>
        /// Rest pose captured once in Awake. Recoil offsets are always applied relative to it, and
        /// it is written back every frame a part has no impulse, so runtime edits to the transform
        /// are overwritten.
        /// </summary>
        [HideInInspector] public Vector3 InitialLocalPosition;
        [HideInInspector] public Quaternion InitialLocalRotation;
        /// <summary>
        /// Ranges from 0 to 1; it is set to 1 by each shot and moved toward 0 at ReturnSpeed each
        /// frame.
        /// </summary>
        [HideInInspector] public float CurrentImpulse;
    }

    /* ================= [ FACTION & TEAM ] ================= */
    [Header("Faction and Team")]
    [Tooltip("IFF team code for this sentry. 0 is friendly to the player, 1+ is hostile.")]
    public int SentryIFF = 0;

    /// <summary>
    /// If left empty, Awake takes the first AIEntity found in the children. Its IFF code is
    /// overwritten with SentryIFF, and Start subscribes EventReceive to its events.
    /// </summary>
    [Tooltip("Reference to the AIEntity component, typically placed on a dedicated child GameObject on the AIEntity layer.")]
    public AIEntity Entity;

    /// <summary>
    /// Re-created in Awake if serialization left it null, then initialised against Entity in Start.
    /// Every targeting state calls Compute on it before reading the top target.
    /// </summary>
    [Tooltip("H3VR native target priority system.")]
    public AITargetPrioritySystem Priority = new AITargetPrioritySystem();

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /* ================= [ HEALTH & DAMAGE ] ================= */
    [Header("Health and Damage")]
    [Tooltip("Total hit points before destruction.")]
    public float Health = 300.0f;

    /// <summary>
    /// Hits are matched by their distance to these colliders' bounds rather than by the collider
    /// that was hit; see Damage.
    /// </summary>
    [Tooltip("Optional list of colliders that receive damage. If empty, all colliders on this object receive damage.")]
    public List<Collider> DamageableColliders = new List<Collider>();

    [Tooltip("Prefab spawned when the sentry is destroyed.")]
    public GameObject ExplosionPrefab;

    [Tooltip("Optional debris prefabs spawned upon destruction.")]
    public List<GameObject> DestructionDebris = new List<GameObject>();

    /* ================= [ LIFETIME & AMMUNITION ] ================= */
    [Header("Lifetime and Ammunition")]
    [Tooltip("If true, the sentry will automatically expire after a set time.")]
    public bool UsesLifetime = true;

    /// <summary>
    /// Counted down only while the sentry is not held, because Update returns early for a held
    /// sentry before the lifetime step. The countdown starts in Awake, so deployment time is part
    /// of this duration.
    /// </summary>
    [Tooltip("Operational duration in seconds before powering down or detonating.")]
    public float LifetimeDuration = 90.0f;

    [Tooltip("Total ammunition capacity.")]
    public int MaxAmmo = 500;

    /// <summary>
    /// Decremented once per shot regardless of how many projectiles the round spawns. Nothing here
    /// refills it or clamps it to MaxAmmo.
    /// </summary>
    [Tooltip("Current remaining ammunition.")]
    public int CurrentAmmo = 500;

    /// <summary>
    /// Either way the sentry ends in Decommission. True triggers it right after the last round.
    /// False triggers it on the next shot that comes due with no ammo.
    /// </summary>
    [Tooltip("If true, the sentry explodes when out of ammo. If false, it powers down.")]
    public bool ExplodesOnEmpty = false;

    /* ================= [ TRANSFORMS & HIERARCHY ] ================= */
    [Header("Transforms and Mechanical Hierarchy")]
    [Tooltip("Root anchor orientation transform. Defaults to this transform if null.")]
    public Transform BaseTransform;

    /// <summary>
    /// Awake chains the defaults: a null yaw pivot becomes BaseTransform, and a null pitch pivot
    /// becomes the yaw pivot. When both end up as the same transform, AimTowardPoint switches to
    /// its single-pivot branch.
    /// </summary>
    [Tooltip("Horizontal swivel pivot transform. Rotates yaw left and right.")]
    public Transform YawTransform;

    [Tooltip("Vertical elevation pivot transform. Tilts pitch up and down.")]
    public Transform PitchTransform;

    /// <summary>
    /// ExecuteShot cycles through these in order, one per shot. Aiming, effect placement and the
    /// friendly-fire ray always use the first entry.
    /// </summary>
    [Tooltip("Array of muzzle exit points for single, alternating, or multi-barrel firing.")]
    public List<Transform> Muzzles = new List<Transform>();

    [Tooltip("Transform where spent bullet casings are ejected.")]
    public Transform EjectionPort;

    [Tooltip("Optional spinning barrel cluster for miniguns.")]
    public Transform BarrelRotor;

    /// <summary>
    /// Interpreted in BarrelRotor's own local space, because the rotation uses Space.Self.
    /// </summary>
    [Tooltip("Local axis around which the barrel rotor spins.")]
    public Vector3 RotorSpinAxis = Vector3.forward;

    [Tooltip("Maximum rotational speed of the barrel rotor in degrees per second.")]
    public float RotorMaxSpeed = 1440.0f;

    /// <summary>
    /// A zero mask is replaced in Awake by the agent body and entity layers. If that lookup still
    /// yields zero, every layer is used.
    /// </summary>
    [Tooltip("Layer mask containing detectable AI entities for friendly fire line checks.")]
    public LayerMask FriendlyFireMask;

    /* ================= [ PROCEDURAL DEPLOYMENT & ANIMATION ] ================= */
    [Header("Procedural Deployment and Animated Components")]
    [Tooltip("Duration in seconds for the deployment power-up sequence.")]
    public float DeployDuration = 1.5f;

    [Tooltip("If true, procedurally tilts the pitch pivot from a resting droop to level during boot up.")]
    public bool UseProceduralPitchDeploy = true;

    /// <summary>
    /// Applied as the local X Euler angle of the pitch pivot. Its absolute value also sets the
    /// deploy pitch speed: 45 degrees over the default 1.5 s deploy gives 30 degrees per second.
    /// </summary>
    [Tooltip("Resting pitch angle in degrees when dormant, unpowered, or destroyed.")]
    public float PowerDownPitchAngle = -45.0f;

    [Tooltip("List of individual components that procedurally animate between power-down and power-up states.")]
    public List<SentryAnimatedComponent> AnimatedComponents = new List<SentryAnimatedComponent>();

    /* ================= [ MECHANICAL ACTION & RECOIL ] ================= */
    [Header("Mechanical Action and Recoil Components")]
    [Tooltip("List of mechanical components (bolt, trigger, carry handle, antenna) that animate upon each shot.")]
    public List<SentryFiringActionComponent> FiringActionComponents = new List<SentryFiringActionComponent>();

    /* ================= [ AMMUNITION & PROJECTILES ] ================= */
    [Header("Ammunition Configuration")]
    [Tooltip("If true, resolves projectile and spent casing data from H3VR native round catalogs via AM.")]
    public bool UseAmmoCatalog = true;

    /// <summary>
    /// Read only in Awake, together with RoundClass. Changing either afterwards does not affect the
    /// cached projectile or casing prefab.
    /// </summary>
    [Tooltip("Native caliber type selected from the game catalog.")]
    public FireArmRoundType RoundType = (FireArmRoundType)13;

    [Tooltip("Specific round class for the selected caliber.")]
    public FireArmRoundClass RoundClass = (FireArmRoundClass)1;

    [Tooltip("Custom ballistic projectile prefab used when UseAmmoCatalog is false.")]
    public GameObject CustomProjectilePrefab;

    [Tooltip("Custom spent casing prefab used when UseAmmoCatalog is false.")]
    public GameObject CustomCasingPrefab;

    /// <summary>
    /// Applied only when the cached projectile prefab is exactly CustomProjectilePrefab and this
    /// value is positive. Catalog rounds keep the projectile's own base velocity.
    /// </summary>
    [Tooltip("Muzzle velocity override used when firing custom projectiles.")]
    public float CustomMuzzleVelocity = 800.0f;

    /* ================= [ WEAPON FIRING & RATE OF FIRE ] ================= */
    [Header("Weapon Firing Parameters")]
    [Tooltip("Cyclic rate of fire in rounds per minute.")]
    public float FireRateRPM = 600.0f;

    /// <summary>
    /// In full auto, a shot fires every refire interval while aimed. Otherwise shots come in bursts
    /// of BurstCountMin to BurstCountMax inclusive, separated by BurstCooldown.
    /// </summary>
    [Tooltip("If true, fires continuously while tracking. If false, fires in controlled bursts.")]
    public bool IsFullAuto = true;

    /// <summary>
    /// Integer Random.Range excludes its upper bound, hence BurstCountMax + 1 at the call sites.
    /// The defaults give 3, 4 or 5 shots.
    /// </summary>
    [Tooltip("Minimum shots fired in a single burst.")]
    public int BurstCountMin = 3;

    [Tooltip("Maximum shots fired in a single burst.")]
    public int BurstCountMax = 5;

    [Tooltip("Cooldown pause duration in seconds between bursts.")]
    public float BurstCooldown = 0.5f;

    /// <summary>
    /// Counted only in the Engaging state and reset on each entry to it, so every engagement waits
    /// this long before its first shot. A positive value also spins the rotor during Acquiring.
    /// </summary>
    [Tooltip("Delay in seconds for motor spool-up before firing commences.")]
    public float SpoolUpTime = 0.0f;

    /// <summary>
    /// Added to the round's own spread. Each projectile gets a random offset of up to the total, in
    /// degrees, about the muzzle's local X and Y axes.
    /// </summary>
    [Tooltip("Shot inaccuracy cone angle in degrees.")]
    public float AccuracySpread = 1.2f;

    [Tooltip("Impulse speed at which spent brass casings are ejected.")]
    public float EjectionSpeed = 3.5f;

    [Tooltip("Random velocity jitter applied to ejected casings.")]
    public float EjectionJitter = 0.5f;

    /* ================= [ NATIVE MUZZLE EFFECTS & VISUALS ] ================= */
    [Header("Native Muzzle Effects")]
    [Tooltip("Array of native H3VR muzzle effect configurations (flashes, smoke, sparks). No custom particle assets required.")]
    public MuzzleEffect[] MuzzleEffects;

    /// <summary>
    /// Substituted in InitMuzzleEffects for any entry whose Size equals the raw enum value this
    /// field defaults to.
    /// </summary>
    [Tooltip("Default size category for native H3VR muzzle effects.")]
    public MuzzleEffectSize DefaultMuzzleEffectSize = (MuzzleEffectSize)1;

    [Tooltip("Optional custom particle system override for non-standard weapons like plasma or lasers.")]
    public ParticleSystem CustomMuzzleFlash;

    [Tooltip("Optional targeting laser or spotlight GameObject.")]
    public GameObject TargetingLaser;

    /// <summary>
    /// Awake instantiates each entry's prefab under its Parent and stores the found particle system
    /// back on the entry. UpdateGasOutEffects only ticks entries whose system was found.
    /// </summary>
    [Tooltip("Array of native H3VR gas out effects that vent smoke from muzzles, ejection ports, and chambers.")]
    public FVRFireArm.GasOutEffect[] GasOutEffects;

    /* ================= [ AUDIO & SFX ] ================= */
    [Header("Audio Events")]
    [Tooltip("Sound played during the initial power-up boot sequence.")]
    public AudioEvent AudEvent_BootUp;

    [Tooltip("Warning tone played upon locking onto an enemy.")]
    public AudioEvent AudEvent_Acquired;

    [Tooltip("Sound played on each round discharged.")]
    public AudioEvent AudEvent_Fire;

    [Tooltip("Sound played when attempting to fire with zero ammunition.")]
    public AudioEvent AudEvent_DryFire;

    [Tooltip("Sound played when the turret shuts down or powers off.")]
    public AudioEvent AudEvent_Shutdown;

    [Tooltip("Sound played when the turret is destroyed.")]
    public AudioEvent AudEvent_Destroyed;

    /// <summary>
    /// YawSpeed also sets how fast the scan angle advances. AimTowardPoint uses the larger of the
    /// two speeds when yaw and pitch share one pivot.
    /// </summary>
    [Header("Aiming and Motor Limits")]
    [Tooltip("Horizontal rotation speed in degrees per second.")]
    public float YawSpeed = 90.0f;
    [Tooltip("Vertical rotation speed in degrees per second.")]
    public float PitchSpeed = 60.0f;
    /// <summary>
    /// Used as a per-second Lerp rate: at 60 fps, the default 8 closes about 13 percent of the gap
    /// each frame. A frame long enough that delta time times speed reaches 1 snaps straight to the
    /// target, because Lerp clamps its factor.
    /// </summary>
    [Tooltip("Smoothing speed applied to incoming target coordinates to prevent jitter from Sosig segment cycling.")]
    public float TargetSmoothingSpeed = 8.0f;
    /// <summary>
    /// Measured from the aim reference's forward to the smoothed target point. Above the limit,
    /// Engaging keeps aiming but does not advance its refire or burst timers.
    /// </summary>
    [Tooltip("Maximum angular error in degrees between the muzzle forward vector and target before firing is allowed.")]
    public float FiringAngleLimit = 10.0f;
    [Tooltip("Maximum horizontal scanning sweep angle in degrees relative to the base forward heading.")]
    public float ScanAngle = 50.0f;
    [Tooltip("Pause duration in seconds at each end of the scanning sweep before reversing direction.")]
    public float ScanPauseDuration = 0.75f;
     /// <summary>
     /// Pitch is clamped to the range from -MaxPitchUp to MaxPitchDown on the local X angle,
     /// because a negative X rotation raises the forward axis in Unity.
     /// </summary>
     [Tooltip("Maximum upward elevation angle in degrees.")]
    public float MaxPitchUp = 35.0f;
    [Tooltip("Maximum downward depression angle in degrees.")]
    public float MaxPitchDown = 30.0f;

    [Header("Targeting and Sensing")]
    [Tooltip("Delay in seconds between locking onto a target and firing the first shot.")]
    public float LockOnDelay = 0.35f;
    /// <summary>
    /// Compared with the priority system's time since the top target was seen. Every state uses the
    /// same test, so a target seen within this window counts as present without current sight.
    /// </summary>
    [Tooltip("Maximum duration in seconds the turret continues firing at a target after losing visual contact.")]
    public float MaxBlindFireTime = 1.0f;
    /// <summary>
    /// Time spent in TargetLost aiming at the last smoothed point. A fresh target within this
    /// window returns straight to Engaging.
    /// </summary>
    [Tooltip("Duration in seconds to linger at the last known target position before resuming scanning.")]
    public float LingerDuration = 1.5f;
    [Tooltip("If true, checks for friendly entities in the line of fire before shooting.")]
    public bool CheckFriendlyFire = true;

    /// <summary>
    /// Optional. When present, it lets Update detect being held and lets the sentry toggle
    /// kinematic locking on deploy, pickup and decommission.
    /// </summary>
    private FVRPhysicalObject m_physObj;
    /// <summary>
    /// Resolved once in Awake, from the catalog round or the custom prefab. While null, ExecuteShot
    /// fires nothing and spends no ammo.
    /// </summary>
    private GameObject m_cachedProjectilePrefab;
    /// <summary>
    /// Holds the catalog round prefab, or CustomCasingPrefab when the catalog is skipped.
    /// EjectCasing compares the two to choose its path.
    /// </summary>
    private GameObject m_cachedRoundPrefab;
    /// <summary>
    /// Projectiles per shot, at least 1. It comes from the round's projectile count, or stays 1 for
    /// custom prefabs.
    /// </summary>
    private int m_cachedNumProjectiles;
    private float m_cachedSpread;

    /// <summary>
    /// The initialiser gives Dormant, but Awake sets Deploying before the first Update.
    /// </summary>
    private SentryState m_state = SentryState.Dormant;
    /// <summary>
    /// Shared elapsed-time counter reset on most transitions. Deploying, Acquiring and TargetLost
    /// read it; Scanning and Engaging do not.
    /// </summary>
    private float m_stateTimer;
    private float m_lifetimeTimer;
    private float m_scanPauseTimer;
    /// <summary>
    /// Accumulates time toward the next shot and is zeroed when a shot fires. Leftover time is
    /// dropped, so at most one shot fires per frame.
    /// </summary>
    private float m_refireTimer;
    private float m_burstCooldownTimer;
    private int m_burstShotsRemaining;
    private float m_spoolTimer;
    private float m_currentRotorSpeed;
    private Vector3 m_lastKnownTargetPos;
    private Vector3 m_smoothedTargetPos;
    /// <summary>
    /// Either +1 or -1; it flips each time the sweep reaches plus or minus ScanAngle.
    /// </summary>
    private float m_scanDirection = 1.0f;
    /// <summary>
    /// Sweep yaw in degrees relative to the yaw pivot's parent, kept within plus or minus
    /// ScanAngle.
    /// </summary>
    private float m_currentScanAngle;
    /// <summary>
    /// 0 means fully powered down and 1 fully deployed; it drives the animated components.
    /// </summary>
    private float m_deployProgress;
    /// <summary>
    /// Set only by Decommission. Once it is true, Update and Damage return immediately.
    /// </summary>
    private bool m_isDead;
    private int m_muzzleIndex;
    /// <summary>
    /// Reused buffer for the friendly-fire raycast, sized in Awake for 8 hits. Hits beyond that are
    /// not reported.
    /// </summary>
    private RaycastHit[] m_friendlyFireHits;
    /// <summary>
    /// Filled by InitMuzzleEffects; Decommission destroys the spawned objects and clears the list.
    /// </summary>
    private List<SentryMuzzlePSystem> m_muzzleSystems;

    /// <summary>
    /// Particle system spawned for one muzzle effect entry, with the per-shot particle count chosen
    /// for the scene's lighting. A null OverridePoint means ExecuteShot moves it to the firing
    /// muzzle on each shot.
    /// </summary>
    private class SentryMuzzlePSystem
    {
        public ParticleSystem PSystem;
        public Transform OverridePoint;
        public int NumParticlesPerShot;
    }

    /* ================= [ UNITY LIFECYCLE ] ================= */
    private void Awake()
    {
        // Resolves references, ammo prefabs and effect objects, and poses the sentry in its
        // powered-down shape. It then starts the lifetime and the Deploying state. Start relies on
        // Entity and Priority being settled here.
        m_physObj = GetComponent<FVRPhysicalObject>();

        if (Entity == null)
        {
            Entity = GetComponentInChildren<AIEntity>();
        }

        if (Entity != null)
        {
            Entity.IFFCode = SentryIFF;
            // PitchTransform is still the inspector value at this point, because the transform
            // defaults are filled further down. With none set, the root transform becomes the
            // sensory frame.
            if (Entity.SensoryFrame == null)
            {
                Entity.SensoryFrame = PitchTransform != null ? PitchTransform : transform;
            }
        }

        if (Priority == null)
        {
            Priority = new AITargetPrioritySystem();
        }

        if (FriendlyFireMask.value == 0)
        {
            FriendlyFireMask = LayerMask.GetMask("AgentBody", "AIEntity");
            if (FriendlyFireMask.value == 0) FriendlyFireMask = ~0;
        }

        m_friendlyFireHits = new RaycastHit[8];
        m_scanDirection = 1.0f;
        m_currentScanAngle = 0.0f;
        m_scanPauseTimer = 0.0f;
        m_deployProgress = 0.0f;
        m_cachedNumProjectiles = 1;
        m_cachedSpread = 0.0f;

        if (BaseTransform == null) BaseTransform = transform;
        if (YawTransform == null) YawTransform = BaseTransform;
        if (PitchTransform == null) PitchTransform = YawTransform;

        // Resolve Ammo Catalog
        if (UseAmmoCatalog)
        {
            // Without the ammo manager instance the catalog cannot be queried, so the custom
            // prefabs are used even though UseAmmoCatalog is set.
            if (ManagerSingleton<AM>.Instance != null)
            {
                // When no round or no FVRFireArmRound is found, the projectile prefab stays null
                // and ExecuteShot later returns without firing. The custom prefabs are not used as
                // a fallback on this path.
                FVRObject roundObj = AM.GetRoundSelfPrefab(RoundType, RoundClass);
                if (roundObj != null)
                {
                    GameObject roundGO = roundObj.GetGameObject();
                    if (roundGO != null)
                    {
                        m_cachedRoundPrefab = roundGO;
                        FVRFireArmRound roundComp = roundGO.GetComponent<FVRFireArmRound>();
                        if (roundComp != null)
                        {
                            m_cachedProjectilePrefab = roundComp.BallisticProjectilePrefab;
                            // Clamped so that a round reporting zero projectiles still fires one.
                            m_cachedNumProjectiles = Mathf.Max(1, roundComp.NumProjectiles);
                            m_cachedSpread = roundComp.ProjectileSpread;
                        }
                    }
                }
            }
            else
            {
                m_cachedProjectilePrefab = CustomProjectilePrefab;
                m_cachedRoundPrefab = CustomCasingPrefab;
            }
        }
        else
        {
            m_cachedProjectilePrefab = CustomProjectilePrefab;
            m_cachedRoundPrefab = CustomCasingPrefab;
        }

        // Snaps every animated part to its powered-down pose, so deployment starts from progress
        // 0.
        UpdateAnimatedComponents(0.0f);
        if (UseProceduralPitchDeploy && PitchTransform != null)
        {
            PitchTransform.localRotation = Quaternion.Euler(PowerDownPitchAngle, 0, 0);
        }

        // Rest poses are recorded once here. UpdateFiringActionComponents restores them every
        // frame a part has no impulse.
        for (int i = 0; i < FiringActionComponents.Count; i++)
        {
            SentryFiringActionComponent comp = FiringActionComponents[i];
            if (comp != null && comp.TargetTransform != null)
            {
                comp.InitialLocalPosition = comp.TargetTransform.localPosition;
                comp.InitialLocalRotation = comp.TargetTransform.localRotation;
                comp.CurrentImpulse = 0f;
            }
        }

        InitMuzzleEffects();

        if (GasOutEffects != null)
        {
            for (int i = 0; i < GasOutEffects.Length; i++)
            {
                FVRFireArm.GasOutEffect effect = GasOutEffects[i];
                if (effect != null && effect.EffectPrefab != null && effect.Parent != null)
                {
                    // Spawned at the parent's pose and then parented, so the smoke follows the
                    // muzzle or port it belongs to.
                    GameObject gasGo = Instantiate(effect.EffectPrefab, effect.Parent.position, effect.Parent.rotation);
                    gasGo.transform.SetParent(effect.Parent);
                    effect.PSystem = gasGo.GetComponent<ParticleSystem>();
                }
            }
        }

        m_lifetimeTimer = LifetimeDuration;
        m_state = SentryState.Deploying;
        m_stateTimer = 0.0f;

        if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Initialized on object: " + gameObject.name);
    }

    /// <summary>
    /// Subscribes to the entity's events and initialises the priority system with this sentry's IFF
    /// chart. OnDestroy removes the subscription.
    /// </summary>
    private void Start()
    {
        if (Entity != null)
        {
            Entity.AIEventReceiveEvent += EventReceive;
            if (Priority != null)
            {
                Priority.Init(Entity, 5, 5f, 3.0f);
                Priority.SetDefaultIFFChart(SentryIFF);
            }
        }

        if (AudEvent_BootUp != null)
        {
            SM.PlayGenericSound(AudEvent_BootUp, transform.position);
        }

        // The laser stays off until deployment completes in UpdateDeploying.
        if (TargetingLaser != null) TargetingLaser.SetActive(false);
    }

    /// <summary>
    /// Unsubscribes so the entity no longer calls into this component after it is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (Entity != null)
        {
            Entity.AIEventReceiveEvent -= EventReceive;
        }
    }

    /// <summary>
    /// Receives AI events from Entity. A Dead or Dormant sentry ignores everything, events from
    /// entities the priority system counts as friends are dropped, and only one event type is fed
    /// to the priority system. While Scanning, a qualifying event switches to Acquiring at once,
    /// without waiting for the next UpdateScanning.
    /// </summary>
    public void EventReceive(AIEvent e)
    {
        if (m_state == SentryState.Dead || m_state == SentryState.Dormant) return;

        if (e.IsEntity && Priority != null && Priority.IsFriend(e.Entity.IFFCode)) return;

        if (e.Type == (AIEvent.AIEType)1)
        {
            if (Priority != null)
            {
                Priority.ProcessEvent(e);
                if (m_state == SentryState.Scanning)
                {
                    Priority.Compute();
                    if (Priority.HasFreshTarget() && Priority.GetTimeSinceTopTargetSeen() <= MaxBlindFireTime)
                    {
                        m_smoothedTargetPos = Priority.GetTargetPoint();
                        m_lastKnownTargetPos = m_smoothedTargetPos;
                        m_state = SentryState.Acquiring;
                        m_stateTimer = 0.0f;
                        if (AudEvent_Acquired != null) SM.PlayGenericSound(AudEvent_Acquired, transform.position);
                        if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Visual contact acquired. Entering Acquiring state.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per-frame driver, and the order matters. A held sentry retracts and returns before the
    /// lifetime countdown. An expired lifetime decommissions before the state machine runs, so
    /// nothing fires on the frame the sentry dies.
    /// </summary>
    private void Update()
    {
        if (m_isDead) return;

        if (m_physObj != null && m_physObj.IsHeld)
        {
            // Forcing Dormant sends the sentry through Deploying again on release, where progress
            // is recomputed from a timer starting at 0.
            m_state = SentryState.Dormant;
            m_physObj.SetIsKinematicLocked(false);
            // Retracts at the rate deployment advances: with the default 1.5 s, progress drops by
            // 1/1.5 per second, so a fully deployed sentry folds in 1.5 s.
            m_deployProgress = Mathf.MoveTowards(m_deployProgress, 0.0f, 1.0f / Mathf.Max(0.01f, DeployDuration) * Time.deltaTime);
            UpdateAnimatedComponents(m_deployProgress);
            if (TargetingLaser != null) TargetingLaser.SetActive(false);

            if (PitchTransform != null && UseProceduralPitchDeploy)
            {
                PitchTransform.localRotation = Quaternion.RotateTowards(PitchTransform.localRotation, Quaternion.Euler(PowerDownPitchAngle, 0, 0), PitchSpeed * Time.deltaTime);
            }
            return;
        }

        if (UsesLifetime)
        {
            m_lifetimeTimer -= Time.deltaTime;
            if (m_lifetimeTimer <= 0.0f)
            {
                Decommission();
                return;
            }
        }

        // The animation steps run after the state machine, so they see this frame's state and any
        // new shot impulse.
        UpdateStateMachine();
        UpdateRotorAnimation();
        UpdateFiringActionComponents();
        UpdateGasOutEffects();
    }

    /// <summary>
    /// Dispatches to one handler per state. Dormant only occurs after the sentry has been held, and
    /// it immediately restarts deployment.
    /// </summary>
    private void UpdateStateMachine()
    {
        switch (m_state)
        {
            case SentryState.Dormant:
                m_state = SentryState.Deploying;
                m_stateTimer = 0.0f;
                break;

            case SentryState.Deploying:
                UpdateDeploying();
                break;

            case SentryState.Scanning:
                UpdateScanning();
                break;

            case SentryState.Acquiring:
                UpdateAcquiring();
                break;

            case SentryState.Engaging:
                UpdateEngaging();
                break;

            case SentryState.TargetLost:
                UpdateTargetLost();
                break;

            case SentryState.Dead:
                break;
        }
    }

    /// <summary>
    /// Advances deployment from the state timer: with the default 1.5 s, half a second in gives
    /// progress 0.33. Completion locks the physics object kinematic, turns the laser on and moves
    /// to Scanning.
    /// </summary>
    private void UpdateDeploying()
    {
        m_stateTimer += Time.deltaTime;
        m_deployProgress = Mathf.Clamp01(m_stateTimer / Mathf.Max(0.01f, DeployDuration));
        UpdateAnimatedComponents(m_deployProgress);

        if (UseProceduralPitchDeploy && PitchTransform != null)
        {
            // The powered-up pitch pose is the identity rotation, approached at a speed that lets
            // the droop close just as progress reaches 1.
            Quaternion poweredUpRot = Quaternion.identity;
            PitchTransform.localRotation = Quaternion.RotateTowards(PitchTransform.localRotation, poweredUpRot, Mathf.Abs(PowerDownPitchAngle) / Mathf.Max(0.01f, DeployDuration) * Time.deltaTime);
        }

        if (m_deployProgress >= 1.0f)
        {
            if (m_physObj != null) m_physObj.SetIsKinematicLocked(true);
            m_state = SentryState.Scanning;
            m_stateTimer = 0.0f;
            if (TargetingLaser != null) TargetingLaser.SetActive(true);
            if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Deployment complete. Entering Scanning state.");
        }
    }

    /// <summary>
    /// Checks for a target first and advances the sweep only if none qualifies. The sweep moves at
    /// YawSpeed, pauses at each end for ScanPauseDuration and reverses. With YawSpeed 90 and
    /// ScanAngle 50, it goes from centre to an edge in about 0.56 s, then about 1.1 s from edge to
    /// edge.
    /// </summary>
    private void UpdateScanning()
    {
        if (Priority != null)
        {
            Priority.Compute();
            if (Priority.HasFreshTarget() && Priority.GetTimeSinceTopTargetSeen() <= MaxBlindFireTime)
            {
                m_smoothedTargetPos = Priority.GetTargetPoint();
                m_lastKnownTargetPos = m_smoothedTargetPos;
                m_state = SentryState.Acquiring;
                m_stateTimer = 0.0f;
                if (AudEvent_Acquired != null) SM.PlayGenericSound(AudEvent_Acquired, transform.position);
                if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Visual contact acquired. Entering Acquiring state.");
                return;
            }
        }

        if (m_scanPauseTimer > 0.0f)
        {
            m_scanPauseTimer -= Time.deltaTime;
        }
        else
        {
            m_currentScanAngle += m_scanDirection * YawSpeed * Time.deltaTime;
            if (Mathf.Abs(m_currentScanAngle) >= ScanAngle)
            {
                // Clamping removes the last step's overshoot, so the reverse sweep starts exactly
                // at the limit.
                m_currentScanAngle = Mathf.Clamp(m_currentScanAngle, -ScanAngle, ScanAngle);
                m_scanDirection = -m_scanDirection;
                m_scanPauseTimer = ScanPauseDuration;
            }
        }

        Quaternion targetYaw = Quaternion.Euler(0, m_currentScanAngle, 0);
        // The pivot chases the scan angle at YawSpeed, so after tracking elsewhere it swings back
        // at that rate rather than jumping.
        YawTransform.localRotation = Quaternion.RotateTowards(YawTransform.localRotation, targetYaw, YawSpeed * Time.deltaTime);

        // Only a separate pitch pivot is levelled here; when one transform does both, the yaw
        // rotation above already zeroes pitch.
        if (PitchTransform != null && PitchTransform != YawTransform)
        {
            PitchTransform.localRotation = Quaternion.RotateTowards(PitchTransform.localRotation, Quaternion.identity, PitchSpeed * Time.deltaTime);
        }
    }

    /// <summary>
    /// Tracks the smoothed target for LockOnDelay seconds before firing is allowed, and losing the
    /// target returns to Scanning rather than TargetLost. On lock, it resets the shot, burst and
    /// spool timers and draws a new burst size.
    /// </summary>
    private void UpdateAcquiring()
    {
        if (Priority == null)
        {
            m_state = SentryState.Scanning;
            return;
        }

        Priority.Compute();
        if (!Priority.HasFreshTarget() || Priority.GetTimeSinceTopTargetSeen() > MaxBlindFireTime)
        {
            m_state = SentryState.Scanning;
            return;
        }

        Vector3 rawTarget = Priority.GetTargetPoint();
        if (TargetSmoothingSpeed > 0.0f)
        {
            // m_smoothedTargetPos was seeded with the raw point on entry, so smoothing starts at
            // the target rather than at a stale position.
            m_smoothedTargetPos = Vector3.Lerp(m_smoothedTargetPos, rawTarget, Time.deltaTime * TargetSmoothingSpeed);
        }
        else
        {
            m_smoothedTargetPos = rawTarget;
        }

        m_lastKnownTargetPos = m_smoothedTargetPos;
        AimTowardPoint(m_lastKnownTargetPos);

        m_stateTimer += Time.deltaTime;
        if (m_stateTimer >= LockOnDelay)
        {
            m_state = SentryState.Engaging;
            m_refireTimer = 0.0f;
            m_burstCooldownTimer = 0.0f;
            m_burstShotsRemaining = UnityEngine.Random.Range(BurstCountMin, BurstCountMax + 1);
            m_spoolTimer = 0.0f;
            if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Lock-on established. Entering Engaging state.");
        }
    }

    /// <summary>
    /// Fires while the target stays fresh. It keeps aiming every frame, waits out any spool-up,
    /// then advances fire timers only while within FiringAngleLimit. Losing the target starts
    /// TargetLost with a zeroed timer.
    /// </summary>
    private void UpdateEngaging()
    {
        if (Priority == null)
        {
            m_state = SentryState.TargetLost;
            m_stateTimer = 0.0f;
            return;
        }

        Priority.Compute();
        if (!Priority.HasFreshTarget() || Priority.GetTimeSinceTopTargetSeen() > MaxBlindFireTime)
        {
            m_state = SentryState.TargetLost;
            m_stateTimer = 0.0f;
            if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Target lost or eliminated. Entering TargetLost state.");
            return;
        }

        Vector3 rawTarget = Priority.GetTargetPoint();
        if (TargetSmoothingSpeed > 0.0f)
        {
            m_smoothedTargetPos = Vector3.Lerp(m_smoothedTargetPos, rawTarget, Time.deltaTime * TargetSmoothingSpeed);
        }
        else
        {
            m_smoothedTargetPos = rawTarget;
        }

        m_lastKnownTargetPos = m_smoothedTargetPos;
        AimTowardPoint(m_lastKnownTargetPos);

        if (SpoolUpTime > 0.0f && m_spoolTimer < SpoolUpTime)
        {
            m_spoolTimer += Time.deltaTime;
            return;
        }

        if (!IsAimedAtTarget(m_lastKnownTargetPos)) return;

        // Floored at 1 RPM to avoid dividing by zero. The default 600 gives a 0.1 s interval.
        float rpm = Mathf.Max(1.0f, FireRateRPM);
        float refireInterval = 60.0f / rpm;

        if (IsFullAuto)
        {
            m_refireTimer += Time.deltaTime;
            if (m_refireTimer >= refireInterval)
            {
                m_refireTimer = 0.0f;
                ExecuteShot();
            }
        }
        else
        {
            // The cooldown only counts down on frames where the muzzle is aimed, because the aim
            // check returns earlier otherwise.
            if (m_burstCooldownTimer > 0.0f)
            {
                m_burstCooldownTimer -= Time.deltaTime;
                return;
            }

            m_refireTimer += Time.deltaTime;
            if (m_refireTimer >= refireInterval)
            {
                m_refireTimer = 0.0f;
                ExecuteShot();
                // A shot that ExecuteShot skips, because of friendly fire or a missing muzzle or
                // prefab, still counts toward the burst here.
                m_burstShotsRemaining--;
                if (m_burstShotsRemaining <= 0)
                {
                    m_burstCooldownTimer = BurstCooldown;
                    m_burstShotsRemaining = UnityEngine.Random.Range(BurstCountMin, BurstCountMax + 1);
                }
            }
        }
    }

    /// <summary>
    /// Keeps pointing at the last smoothed target point. After LingerDuration it resumes scanning.
    /// A fresh target before then returns directly to Engaging, with the spool timer reset but
    /// without the lock-on delay or acquire sound.
    /// </summary>
    private void UpdateTargetLost()
    {
        AimTowardPoint(m_lastKnownTargetPos);
        m_stateTimer += Time.deltaTime;

        // Checked before the reacquire test, so on the frame the linger expires the sentry returns
        // to Scanning even with a fresh target. UpdateScanning then picks that target up through
        // Acquiring.
        if (m_stateTimer >= LingerDuration)
        {
            m_state = SentryState.Scanning;
            m_stateTimer = 0.0f;
            if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Target lost timeout expired. Resuming scanning.");
            return;
        }

        if (Priority != null)
        {
            Priority.Compute();
            if (Priority.HasFreshTarget() && Priority.GetTimeSinceTopTargetSeen() <= MaxBlindFireTime)
            {
                m_smoothedTargetPos = Priority.GetTargetPoint();
                m_lastKnownTargetPos = m_smoothedTargetPos;
                m_state = SentryState.Engaging;
                m_spoolTimer = 0.0f;
                if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Target reacquired. Entering Engaging state.");
            }
        }
    }

    /// <summary>
    /// Rotates the pivots toward a world point at their motor speeds, clamping pitch. A single
    /// shared pivot gets a full look rotation in its parent's space. With separate pivots, the yaw
    /// pivot turns toward the point flattened onto its parent's horizontal plane, and the pitch
    /// pivot takes the elevation angle.
    /// </summary>
    private void AimTowardPoint(Vector3 worldPoint)
    {
        if (PitchTransform != null && PitchTransform == YawTransform)
        {
            Transform parentRef = YawTransform.parent != null ? YawTransform.parent : BaseTransform;
            Vector3 localDir = parentRef.InverseTransformDirection(worldPoint - YawTransform.position);
            // Points closer than about 3 cm (squared length 0.001) give no stable direction, so
            // the pose is left as is.
            if (localDir.sqrMagnitude > 0.001f)
            {
                Quaternion desiredLocalRot = Quaternion.LookRotation(localDir.normalized, Vector3.up);
                
                Vector3 euler = desiredLocalRot.eulerAngles;
                // eulerAngles returns 0 to 360, so values above 180 are mapped to negatives before
                // clamping: 330 becomes -30, a 30 degree upward tilt.
                float pitch = euler.x > 180 ? euler.x - 360 : euler.x;
                
                pitch = Mathf.Clamp(pitch, -MaxPitchUp, MaxPitchDown);
                desiredLocalRot = Quaternion.Euler(pitch, euler.y, 0);

                // Yaw and pitch move as one rotation here, so the faster of the two speeds limits
                // both.
                YawTransform.localRotation = Quaternion.RotateTowards(YawTransform.localRotation, desiredLocalRot, Mathf.Max(YawSpeed, PitchSpeed) * Time.deltaTime);
            }
        }
        else
        {
            Transform parentYaw = YawTransform.parent != null ? YawTransform.parent : BaseTransform;
            Vector3 localPoint = parentYaw.InverseTransformPoint(worldPoint);
            // Dropping the height keeps the yaw pivot from tilting.
            Vector3 flatLocal = new Vector3(localPoint.x, 0.0f, localPoint.z);

            if (flatLocal.sqrMagnitude > 0.001f)
            {
                Quaternion targetYawRot = Quaternion.LookRotation(flatLocal, Vector3.up);
                YawTransform.localRotation = Quaternion.RotateTowards(YawTransform.localRotation, targetYawRot, YawSpeed * Time.deltaTime);
            }

            if (PitchTransform != null)
            {
                Transform parentPitch = PitchTransform.parent != null ? PitchTransform.parent : YawTransform;
                Vector3 dir = worldPoint - PitchTransform.position;
                Vector3 localDir = parentPitch.InverseTransformDirection(dir);
                // Elevation comes from height over horizontal distance in the pitch parent's
                // space, negated to match Unity's X sign. A point 1 m up and 1 m out gives
                // atan2(1, 1) = 45, hence -45, which the default MaxPitchUp clamps to -35.
                float pitchAngle = -Mathf.Atan2(localDir.y, Mathf.Sqrt(localDir.x * localDir.x + localDir.z * localDir.z)) * Mathf.Rad2Deg;
                pitchAngle = Mathf.Clamp(pitchAngle, -MaxPitchUp, MaxPitchDown);

                // Only X is set, so any Y or Z rotation on the pitch pivot is driven back to zero;
                // yaw comes from the parent pivot.
                Quaternion targetPitchRot = Quaternion.Euler(pitchAngle, 0.0f, 0.0f);
                PitchTransform.localRotation = Quaternion.RotateTowards(PitchTransform.localRotation, targetPitchRot, PitchSpeed * Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Compares the aim reference's forward with the direction to the point. A point within about 3
    /// cm counts as aimed, which avoids an undefined angle.
    /// </summary>
    private bool IsAimedAtTarget(Vector3 targetPoint)
    {
        Transform aimRef = GetAimReferenceTransform();
        Vector3 dirToTarget = targetPoint - aimRef.position;
        if (dirToTarget.sqrMagnitude < 0.001f) return true;

        float angle = Vector3.Angle(aimRef.forward, dirToTarget.normalized);
        return angle <= FiringAngleLimit;
    }

    /// <summary>
    /// Prefers the first muzzle, then the pitch, yaw and base pivots in that order. It serves
    /// aiming checks, effect placement and the friendly-fire ray.
    /// </summary>
    private Transform GetAimReferenceTransform()
    {
        if (Muzzles.Count > 0 && Muzzles[0] != null)
        {
            return Muzzles[0];
        }
        if (PitchTransform != null) return PitchTransform;
        if (YawTransform != null) return YawTransform;
        return BaseTransform;
    }

    /// <summary>
    /// Fires one round from the next muzzle. It checks ammo and line of fire, spends a round,
    /// spawns its projectiles and ejects a casing. It then triggers flash, gas, recoil and sound,
    /// and decommissions after the last round in explode mode.
    /// </summary>
    private void ExecuteShot()
    {
        // With ExplodesOnEmpty false, an empty sentry plays the dry-fire sound once when a shot
        // comes due, then powers down.
        if (CurrentAmmo <= 0)
        {
            if (AudEvent_DryFire != null) SM.PlayGenericSound(AudEvent_DryFire, transform.position);
            Decommission();
            return;
        }

        // A blocked shot spends no ammo and triggers no effects.
        if (CheckFriendlyFire && IsFriendlyInLineOfFire())
        {
            return;
        }

        Transform activeMuzzle = GetActiveMuzzle();
        // Ammo is taken only after both references are known, so a sentry with no muzzle or
        // projectile prefab keeps its rounds.
        if (activeMuzzle == null || m_cachedProjectilePrefab == null) return;

        CurrentAmmo--;

        for (int count = 0; count < m_cachedNumProjectiles; count++)
        {
            // Each projectile starts from the muzzle rotation and gets its own random deviation,
            // so multi-projectile rounds scatter.
            Quaternion fireRot = activeMuzzle.rotation;
            float totalSpread = AccuracySpread + m_cachedSpread;
            if (totalSpread > 0.01f)
            {
                // The jitter is a point in a disc whose radius is totalSpread degrees, applied as
                // pitch and yaw in the muzzle's frame. With the defaults and a spread-free round,
                // that is at most 1.2 degrees.
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * totalSpread;
                fireRot *= Quaternion.Euler(jitter.x, jitter.y, 0.0f);
            }

            GameObject projGo = Instantiate(m_cachedProjectilePrefab, activeMuzzle.position, fireRot);
            BallisticProjectile proj = projGo.GetComponent<BallisticProjectile>();
            if (proj != null)
            {
                proj.SetSource_IFF(SentryIFF);
                float vel = proj.MuzzleVelocityBase;
                if (m_cachedProjectilePrefab == CustomProjectilePrefab && CustomMuzzleVelocity > 0) vel = CustomMuzzleVelocity;

                proj.Fire(vel, projGo.transform.forward, null, true);
            }
        }

        EjectCasing();

        if (CustomMuzzleFlash != null)
        {
            CustomMuzzleFlash.Play();
        }

        if (m_muzzleSystems != null)
        {
            for (int i = 0; i < m_muzzleSystems.Count; i++)
            {
                SentryMuzzlePSystem msys = m_muzzleSystems[i];
                if (msys != null && msys.PSystem != null)
                {
                    if (msys.OverridePoint == null)
                    {
                        // Systems without an override point follow the firing muzzle, which
                        // matters when several muzzles alternate.
                        msys.PSystem.transform.position = activeMuzzle.position;
                        msys.PSystem.transform.rotation = activeMuzzle.rotation;
                    }
                    msys.PSystem.Emit(msys.NumParticlesPerShot);
                }
            }
        }

        FXM.InitiateMuzzleFlash(activeMuzzle.position, activeMuzzle.forward, 0.65f, new Color(1.0f, 0.9f, 0.77f), 1.0f);

        if (GasOutEffects != null)
        {
            for (int i = 0; i < GasOutEffects.Length; i++)
            {
                if (GasOutEffects[i] != null)
                {
                    GasOutEffects[i].AddGas(false);
                }
            }
        }

        for (int i = 0; i < FiringActionComponents.Count; i++)
        {
            SentryFiringActionComponent comp = FiringActionComponents[i];
            if (comp != null)
            {
                // Every recoil part is set back to full impulse on each shot, even if the previous
                // shot's recoil has not settled.
                comp.CurrentImpulse = 1.0f;
            }
        }

        if (AudEvent_Fire != null) SM.PlayGenericSound(AudEvent_Fire, activeMuzzle.position);

        if (CurrentAmmo <= 0 && ExplodesOnEmpty)
        {
            Decommission();
        }
    }

    /// <summary>
    /// Spawns a spent casing at the ejection port, thrown along the port's right axis at
    /// EjectionSpeed plus random jitter, with a random spin. A catalog round is told to Fire and
    /// then Eject with that motion. A custom casing just gets its rigidbody velocities set.
    /// </summary>
    private void EjectCasing()
    {
        if (EjectionPort == null) return;

        // Comparing against CustomCasingPrefab separates a catalog round from the custom fallback,
        // since m_cachedRoundPrefab may hold either.
        if (UseAmmoCatalog && m_cachedRoundPrefab != null && m_cachedRoundPrefab != CustomCasingPrefab)
        {
            GameObject casingGo = Instantiate(m_cachedRoundPrefab, EjectionPort.position, EjectionPort.rotation);
            FVRFireArmRound roundComp = casingGo.GetComponent<FVRFireArmRound>();
            if (roundComp != null)
            {
                roundComp.Fire();
                Vector3 force = EjectionPort.right * EjectionSpeed + UnityEngine.Random.insideUnitSphere * EjectionJitter;
                Vector3 torque = UnityEngine.Random.insideUnitSphere * 20.0f;
                roundComp.Eject(EjectionPort.position, force, torque);
            }
        }
        else if (CustomCasingPrefab != null)
        {
            GameObject casingGo = Instantiate(CustomCasingPrefab, EjectionPort.position, EjectionPort.rotation);
            Rigidbody rb = casingGo.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = EjectionPort.right * EjectionSpeed + UnityEngine.Random.insideUnitSphere * EjectionJitter;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 20.0f;
            }
        }
    }

    /// <summary>
    /// Round-robin over the muzzles: with three, successive shots use 0, 1, 2, 0. A null entry
    /// still uses up its turn and is returned, and ExecuteShot then fires nothing.
    /// </summary>
    private Transform GetActiveMuzzle()
    {
        if (Muzzles.Count == 0) return null;
        Transform t = Muzzles[m_muzzleIndex];
        m_muzzleIndex = (m_muzzleIndex + 1) % Muzzles.Count;
        return t;
    }

    /// <summary>
    /// Spins up while Engaging, or while Acquiring when a spool-up time is set, and spins down
    /// otherwise. Speed changes by twice RotorMaxSpeed per second, so the default 1440 is reached
    /// from rest in 0.5 s.
    /// </summary>
    private void UpdateRotorAnimation()
    {
        if (BarrelRotor == null) return;

        float targetSpeed = (m_state == SentryState.Engaging || (m_state == SentryState.Acquiring && SpoolUpTime > 0.0f)) ? RotorMaxSpeed : 0.0f;
        m_currentRotorSpeed = Mathf.MoveTowards(m_currentRotorSpeed, targetSpeed, RotorMaxSpeed * 2.0f * Time.deltaTime);

        if (m_currentRotorSpeed > 0.1f)
        {
            float angle = m_currentRotorSpeed * Time.deltaTime;
            BarrelRotor.Rotate(RotorSpinAxis, angle, Space.Self);
        }
    }

    /// <summary>
    /// Blends each animated part between its two poses by progress, clamped to the range 0 to 1.
    /// Rotation is slerped between the two Euler poses.
    /// </summary>
    private void UpdateAnimatedComponents(float progress)
    {
        float t = Mathf.Clamp01(progress);
        for (int i = 0; i < AnimatedComponents.Count; i++)
        {
            SentryAnimatedComponent comp = AnimatedComponents[i];
            if (comp == null || comp.TargetTransform == null) continue;

            if (comp.AnimatePosition)
            {
                comp.TargetTransform.localPosition = Vector3.Lerp(comp.PoweredDownPosition, comp.PoweredUpPosition, t);
            }

            if (comp.AnimateRotation)
            {
                comp.TargetTransform.localRotation = Quaternion.Slerp(Quaternion.Euler(comp.PoweredDownEuler), Quaternion.Euler(comp.PoweredUpEuler), t);
            }
        }
    }

    /// <summary>
    /// Decays each part's impulse and poses the part at rest plus the scaled offset. Once impulse
    /// is at or below 0.001, the part snaps exactly to rest. With an offset of (0, 0, -0.02) and
    /// impulse 0.5, the part sits 1 cm back.
    /// </summary>
    private void UpdateFiringActionComponents()
    {
        for (int i = 0; i < FiringActionComponents.Count; i++)
        {
            SentryFiringActionComponent comp = FiringActionComponents[i];
            if (comp == null || comp.TargetTransform == null) continue;

            if (comp.CurrentImpulse > 0.001f)
            {
                comp.CurrentImpulse = Mathf.MoveTowards(comp.CurrentImpulse, 0.0f, comp.ReturnSpeed * Time.deltaTime);
                float t = comp.CurrentImpulse;

                Vector3 posOffset = comp.RecoilPositionOffset * t;
                Vector3 rotOffset = comp.RecoilEulerOffset * t;

                // Jitter adds up to 5 mm and 5 degrees at full impulse, shrinking with the
                // impulse.
                if (comp.AddRandomJitter && t > 0.01f)
                {
                    posOffset += UnityEngine.Random.insideUnitSphere * (0.005f * t);
                    rotOffset += UnityEngine.Random.insideUnitSphere * (5.0f * t);
                }

                comp.TargetTransform.localPosition = comp.InitialLocalPosition + posOffset;
                comp.TargetTransform.localRotation = comp.InitialLocalRotation * Quaternion.Euler(rotOffset);
            }
            else
            {
                comp.TargetTransform.localPosition = comp.InitialLocalPosition;
                comp.TargetTransform.localRotation = comp.InitialLocalRotation;
            }
        }
    }

    /// <summary>
    /// Ticks each gas effect that got a particle system in Awake, on every frame the sentry is
    /// alive and not held.
    /// </summary>
    private void UpdateGasOutEffects()
    {
        if (GasOutEffects != null)
        {
            for (int i = 0; i < GasOutEffects.Length; i++)
            {
                FVRFireArm.GasOutEffect effect = GasOutEffects[i];
                if (effect != null && effect.PSystem != null)
                {
                    effect.GasUpdate(true);
                }
            }
        }
    }

    /* ================= [ NATIVE MUZZLE EFFECTS CONVERSION ] ================= */
    private void InitMuzzleEffects()
    {
        // Builds particle systems from the native muzzle effect entries. The list is created even
        // when there are no entries, so later loops can rely on it. The lighting variant is chosen
        // once, so later changes to scene lighting do not swap prefabs.
        m_muzzleSystems = new List<SentryMuzzlePSystem>();
        if (MuzzleEffects == null || MuzzleEffects.Length == 0) return;

        Transform aimRef = GetAimReferenceTransform();
        bool isLowLight = GM.CurrentSceneSettings != null && GM.CurrentSceneSettings.IsSceneLowLight;

        for (int i = 0; i < MuzzleEffects.Length; i++)
        {
            MuzzleEffect eff = MuzzleEffects[i];
            // Entries whose Entry is the enum's zero value are skipped, as are entries with no
            // config or no prefab for the chosen size.
            if (eff.Entry == (MuzzleEffectEntry)0) continue;

            MuzzleEffectConfig config = FXM.GetMuzzleConfig(eff.Entry);
            if (config == null) continue;

            MuzzleEffectSize size = (eff.Size == (MuzzleEffectSize)1) ? DefaultMuzzleEffectSize : eff.Size;
            // The size's integer value indexes the config's prefab and particle-count arrays
            // directly.
            int sizeIndex = (int)size;

            GameObject prefab = isLowLight ? config.Prefabs_Lowlight[sizeIndex] : config.Prefabs_Highlight[sizeIndex];
            if (prefab == null) continue;

            Transform spawnParent = (eff.OverridePoint != null) ? eff.OverridePoint : aimRef;
            GameObject spawnedGo = Instantiate(prefab, spawnParent.position, spawnParent.rotation);

            // Parenting and then zeroing the local pose pins the system exactly on the spawn
            // point.
            spawnedGo.transform.SetParent(spawnParent);
            spawnedGo.transform.localPosition = Vector3.zero;
            spawnedGo.transform.localEulerAngles = Vector3.zero;

            SentryMuzzlePSystem msys = new SentryMuzzlePSystem();
            msys.PSystem = spawnedGo.GetComponent<ParticleSystem>();
            msys.OverridePoint = eff.OverridePoint;
            msys.NumParticlesPerShot = isLowLight ? config.NumParticles_Lowlight[sizeIndex] : config.NumParticles_Highlight[sizeIndex];

            m_muzzleSystems.Add(msys);
        }
    }

    /// <summary>
    /// Casts a ray from the aim reference along its forward, out to the distance of the last known
    /// target. It returns true for the first hit that belongs to a same-IFF entity, or, when the
    /// sentry's IFF is 0, to the player's body. Hits on the sentry's own hierarchy are ignored, and
    /// the ray follows the current barrel direction rather than the direction to the target.
    /// </summary>
    private bool IsFriendlyInLineOfFire()
    {
        Transform aimRef = GetAimReferenceTransform();
        Vector3 origin = aimRef.position;
        Vector3 dir = aimRef.forward;
        float range = Vector3.Distance(origin, m_lastKnownTargetPos);

        int hitCount = Physics.RaycastNonAlloc(new Ray(origin, dir), m_friendlyFireHits, range, FriendlyFireMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = m_friendlyFireHits[i];
            if (hit.collider == null) continue;
            if (hit.collider.transform.root == transform.root) continue;

            AIEntity entity = hit.collider.GetComponent<AIEntity>();
            // The entity may sit on a parent of the hit collider, so the parent chain is searched
            // as well.
            if (entity == null) entity = hit.collider.GetComponentInParent<AIEntity>();

            if (entity != null && entity.IFFCode == SentryIFF)
            {
                return true;
            }

            // With IFF 0 the player's body counts as friendly and blocks fire.
            if (SentryIFF == 0 && GM.CurrentPlayerBody != null)
            {
                if (hit.transform.root == GM.CurrentPlayerBody.transform.root)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /* ================= [ DAMAGE & DESTRUCTION ] ================= */
    public void Damage(Damage d)
    {
        // Ignores damage once dead. When DamageableColliders has entries, a hit counts only if its
        // point lies within 15 cm (squared distance 0.0225) of some listed collider's bounds. Only
        // kinetic damage is subtracted, and reaching zero health decommissions.
        if (m_isDead) return;

        if (DamageableColliders.Count > 0)
        {
            bool isValidHit = false;
            for (int i = 0; i < DamageableColliders.Count; i++)
            {
                Collider c = DamageableColliders[i];
                if (c == null) continue;

                Vector3 closestPoint = c.ClosestPointOnBounds(d.point);
                if ((closestPoint - d.point).sqrMagnitude < 0.0225f)
                {
                    isValidHit = true;
                    break;
                }
            }

            if (!isValidHit) return;
        }

        float damage = d.Dam_TotalKinetic;
        Health -= damage;

        if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Took damage: " + damage + ". Remaining Health: " + Health);

        if (Health <= 0.0f)
        {
            Decommission();
        }
    }

    /// <summary>
    /// Ends the sentry once, and repeat calls return immediately. It stops targeting, releases the
    /// kinematic lock, folds parts back, and plays the destroyed sound or else the shutdown one. It
    /// then removes muzzle effects, spawns the explosion and debris, and destroys the object after
    /// 0.1 s.
    /// </summary>
    public void Decommission()
    {
        if (m_isDead) return;
        m_isDead = true;
        // Setting these first stops Update, Damage and EventReceive from acting during the 0.1 s
        // before destruction.
        m_state = SentryState.Dead;

        if (Priority != null)
        {
            Priority.DestroySystem();
        }

        if (m_physObj != null)
        {
            m_physObj.SetIsKinematicLocked(false);
        }

        if (TargetingLaser != null) TargetingLaser.SetActive(false);
        UpdateAnimatedComponents(0.0f);

        if (PitchTransform != null && UseProceduralPitchDeploy)
        {
            PitchTransform.localRotation = Quaternion.Euler(PowerDownPitchAngle, 0, 0);
        }

        if (AudEvent_Destroyed != null) SM.PlayGenericSound(AudEvent_Destroyed, transform.position);
        else if (AudEvent_Shutdown != null) SM.PlayGenericSound(AudEvent_Shutdown, transform.position);

        if (m_muzzleSystems != null)
        {
            for (int i = 0; i < m_muzzleSystems.Count; i++)
            {
                if (m_muzzleSystems[i] != null && m_muzzleSystems[i].PSystem != null)
                {
                    Destroy(m_muzzleSystems[i].PSystem.gameObject);
                }
            }
            m_muzzleSystems.Clear();
        }

        if (ExplosionPrefab != null)
        {
            Instantiate(ExplosionPrefab, transform.position, transform.rotation);
        }

        if (DestructionDebris.Count > 0)
        {
            for (int i = 0; i < DestructionDebris.Count; i++)
            {
                if (DestructionDebris[i] != null)
                {
                    GameObject debrisGo = Instantiate(DestructionDebris[i], transform.position, UnityEngine.Random.rotation);
                    Rigidbody debrisRb = debrisGo.GetComponent<Rigidbody>();
                    if (debrisRb != null)
                    {
                        // Each piece gets up to 4 m/s in a random direction plus 2 m/s upward,
                        // biasing the scatter upward.
                        debrisRb.velocity = UnityEngine.Random.insideUnitSphere * 4.0f + Vector3.up * 2.0f;
                        debrisRb.angularVelocity = UnityEngine.Random.insideUnitSphere * 15.0f;
                    }
                }
            }
        }

        if (EnableDebugLogging) Debug.Log("[SimplifiedSentryGun] Sentry destroyed/decommissioned.");
        Destroy(gameObject, 0.1f);
    }

    /// <summary>
    /// Draws the scan limits as two 40-unit lines at plus and minus ScanAngle around the base's up
    /// axis, shown when the object is selected in the editor.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Transform b = BaseTransform != null ? BaseTransform : transform;
        Vector3 basePos = b.position;
        Vector3 forward = b.forward;
        Vector3 up = b.up;

        Gizmos.color = Color.cyan;
        Quaternion leftRot = Quaternion.AngleAxis(-ScanAngle, up);
        Quaternion rightRot = Quaternion.AngleAxis(ScanAngle, up);
        Gizmos.DrawLine(basePos, basePos + (leftRot * forward * 40.0f));
        Gizmos.DrawLine(basePos, basePos + (rightRot * forward * 40.0f));
    }
}
