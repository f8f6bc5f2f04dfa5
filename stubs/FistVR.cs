// Stand-in for the host game's FistVR types that the mod's components call, which cannot be had
// here. Each keeps the plain behaviour the components rest on (interaction, the closed bolt, the
// scene's shot event, AI sensing and target priority, rounds and projectiles); sounds, flashes and
// audio events are only kept where a run can read them. Members marked host are the game's side.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        private FVRViveHand m_hand;

        public bool IsHeld { get; private set; }

        public virtual void Awake()
        {
        }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }

        public virtual void FVRUpdate()
        {
        }

        // Each frame: FVRUpdate, then UpdateInteraction while a hand holds the object.
        protected void Update()
        {
            FVRUpdate();
            if (IsHeld) UpdateInteraction(m_hand);
        }
    }

    /// <summary>
    /// A hand; the host moves it through Input.
    /// </summary>
    public class FVRViveHand
    {
        public HandInput Input = new HandInput();
    }

    public class HandInput
    {
        public Vector3 Pos;
        public Vector3 Forward;
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        public bool IsKinematicLocked { get; private set; }

        public void SetIsKinematicLocked(bool locked)
        {
            IsKinematicLocked = locked;
        }
    }

    public enum FirearmAudioEventType
    {
        HandleGrab,
        BoltRelease
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public bool HasActiveShoulderStock;
        public Transform StockPos;

        /// <summary>
        /// Every audio event played, for the host to read.
        /// </summary>
        public readonly List<FirearmAudioEventType> PlayedAudioEvents = new List<FirearmAudioEventType>();

        public void PlayAudioEvent(FirearmAudioEventType type, float volume)
        {
            PlayedAudioEvents.Add(type);
        }

        /// <summary>
        /// Smoke that builds with each shot and vents from its particle system over the following
        /// frames.
        /// </summary>
        [Serializable]
        public class GasOutEffect
        {
            public GameObject EffectPrefab;
            public Transform Parent;
            public ParticleSystem PSystem;

            private float m_gas;

            public void AddGas(bool flag)
            {
                m_gas += 1f;
            }

            public void GasUpdate(bool flag)
            {
                if (m_gas <= 0f) return;
                PSystem.Emit(1);
                m_gas = Mathf.MoveTowards(m_gas, 0f, Time.deltaTime);
            }
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
    }

    /// <summary>
    /// A bolt between the rear stop (lerp 0) and the front (lerp 1); released, it runs forward in
    /// its frame update. This stand-in has no bolt catch, so it never locks back.
    /// </summary>
    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            ForwardToRear,
            Rear
        }

        // Share of the full travel that the bolt runs forward per second.
        private const float ForwardRate = 8f;

        private float m_lerp = 1f;
        private bool m_isHandleHeld;

        public BoltPos CurPos
        {
            get { return m_lerp >= 1f ? BoltPos.Forward : (m_lerp <= 0f ? BoltPos.Rear : BoltPos.ForwardToRear); }
        }

        /// <summary>
        /// A lerp of 1 is the full pull to the rear.
        /// </summary>
        public void UpdateHandleHeldState(bool held, float lerp)
        {
            m_isHandleHeld = held;
            if (held) m_lerp = 1f - Mathf.Clamp01(lerp);
        }

        public float GetBoltLerpBetweenRearAndFore()
        {
            return m_lerp;
        }

        public bool IsBoltLocked()
        {
            return false;
        }

        public override void FVRUpdate()
        {
            if (!m_isHandleHeld) m_lerp = Mathf.MoveTowards(m_lerp, 1f, ForwardRate * Time.deltaTime);
        }
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public TubeFedShotgunHandle Handle;
        public FVRFireArmMagazine Magazine;
        public GameObject ReloadTriggerWell;
    }

    public class TubeFedShotgunHandle : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            ForwardToMid,
            Locked,
            LockedToRear,
            Rear
        }

        public BoltPos CurPos;
    }

    /// <summary>
    /// The host inserts a round by putting it at index m_numRounds and counting it.
    /// </summary>
    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public int m_numRounds;
        public FVRLoadedRound[] LoadedRounds;

        /// <summary>
        /// The rounds as last shown, front first.
        /// </summary>
        public FVRLoadedRound[] DisplayedRounds = new FVRLoadedRound[0];

        public void UpdateBulletDisplay()
        {
            DisplayedRounds = new FVRLoadedRound[m_numRounds];
            Array.Copy(LoadedRounds, DisplayedRounds, m_numRounds);
        }
    }

    public class FVRLoadedRound
    {
    }

    public class AttachableStock : MonoBehaviour
    {
        public FVRFireArmAttachment Attachment;
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
    }

    public static class GM
    {
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static FVRPlayerBody CurrentPlayerBody;
    }

    public class FVRSceneSettings
    {
        public bool IsSceneLowLight;

        public event Action<FVRFireArm> ShotFiredEvent;

        /// <summary>
        /// Host: a gun has fired.
        /// </summary>
        public void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) ShotFiredEvent(firearm);
        }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
    }

    public interface IFVRDamageable
    {
        void Damage(Damage d);
    }

    public class Damage
    {
        public Vector3 point;
        public float Dam_TotalKinetic;
    }

    public class AIEntity : MonoBehaviour
    {
        public int IFFCode;
        public Transform SensoryFrame;

        public event Action<AIEvent> AIEventReceiveEvent;

        /// <summary>
        /// Host: the entity has sensed something, as the game's senses report it.
        /// </summary>
        public void ReceiveEvent(AIEvent e)
        {
            if (AIEventReceiveEvent != null) AIEventReceiveEvent(e);
        }
    }

    public class AIEvent
    {
        public enum AIEType
        {
        }

        public bool IsEntity;
        public AIEntity Entity;
        public AIEType Type;
        public Vector3 Pos;

        public AIEvent(AIEntity entity, AIEType type, Vector3 pos)
        {
            IsEntity = entity != null;
            Entity = entity;
            Type = type;
            Pos = pos;
        }
    }

    /// <summary>
    /// Keeps the last sighting of each hostile entity, forgets those unseen for the forget time,
    /// and takes the most recently seen as the top target.
    /// </summary>
    [Serializable]
    public class AITargetPrioritySystem
    {
        private class Sighting
        {
            public AIEntity Entity;
            public Vector3 Point;
            public float SeenAt;
        }

        private readonly List<Sighting> m_sightings = new List<Sighting>();
        private Sighting m_top;
        private int m_maxTargets;
        private float m_forgetTime;
        private float m_freshTime;
        private int m_iff;

        public void Init(AIEntity entity, int maxTargets, float forgetTime, float freshTime)
        {
            m_maxTargets = maxTargets;
            m_forgetTime = forgetTime;
            m_freshTime = freshTime;
        }

        /// <summary>
        /// Only the entity's own team is friendly.
        /// </summary>
        public void SetDefaultIFFChart(int iff)
        {
            m_iff = iff;
        }

        public bool IsFriend(int iff)
        {
            return iff == m_iff;
        }

        public void ProcessEvent(AIEvent e)
        {
            if (!e.IsEntity || IsFriend(e.Entity.IFFCode)) return;
            Sighting sighting = m_sightings.Find(s => s.Entity == e.Entity);
            if (sighting == null)
            {
                if (m_sightings.Count >= m_maxTargets)
                {
                    Sighting oldest = m_sightings[0];
                    foreach (Sighting s in m_sightings)
                    {
                        if (s.SeenAt < oldest.SeenAt) oldest = s;
                    }
                    m_sightings.Remove(oldest);
                }
                sighting = new Sighting { Entity = e.Entity };
                m_sightings.Add(sighting);
            }
            sighting.Point = e.Pos;
            sighting.SeenAt = Time.time;
        }

        public void Compute()
        {
            m_sightings.RemoveAll(s => Time.time - s.SeenAt > m_forgetTime);
            m_top = null;
            foreach (Sighting s in m_sightings)
            {
                if (m_top == null || s.SeenAt > m_top.SeenAt) m_top = s;
            }
        }

        public bool HasFreshTarget()
        {
            return m_top != null && Time.time - m_top.SeenAt <= m_freshTime;
        }

        public float GetTimeSinceTopTargetSeen()
        {
            return m_top == null ? float.MaxValue : Time.time - m_top.SeenAt;
        }

        public Vector3 GetTargetPoint()
        {
            return m_top == null ? Vector3.zero : m_top.Point;
        }

        public void DestroySystem()
        {
            m_sightings.Clear();
            m_top = null;
        }
    }

    public class ManagerSingleton<T> where T : class
    {
        /// <summary>
        /// Null until the host sets it.
        /// </summary>
        public static T Instance { get; set; }
    }

    /// <summary>
    /// The ammunition manager; the host fills its catalogue of rounds.
    /// </summary>
    public class AM : ManagerSingleton<AM>
    {
        public readonly Dictionary<KeyValuePair<FireArmRoundType, FireArmRoundClass>, FVRObject> Rounds = new Dictionary<KeyValuePair<FireArmRoundType, FireArmRoundClass>, FVRObject>();

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType roundType, FireArmRoundClass roundClass)
        {
            Instance.Rounds.TryGetValue(new KeyValuePair<FireArmRoundType, FireArmRoundClass>(roundType, roundClass), out FVRObject round);
            return round;
        }
    }

    public enum FireArmRoundType
    {
    }

    public enum FireArmRoundClass
    {
    }

    public class FVRObject
    {
        public GameObject Prefab;

        public GameObject GetGameObject()
        {
            return Prefab;
        }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public GameObject BallisticProjectilePrefab;
        public int NumProjectiles = 1;
        public float ProjectileSpread;

        public bool IsSpent { get; private set; }

        public void Fire()
        {
            IsSpent = true;
        }

        public void Eject(Vector3 position, Vector3 velocity, Vector3 angularVelocity)
        {
            transform.position = position;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body == null) return;
            body.velocity = velocity;
            body.angularVelocity = angularVelocity;
        }
    }

    /// <summary>
    /// Flies in a straight line at the velocity it was fired with.
    /// </summary>
    public class BallisticProjectile : MonoBehaviour
    {
        public float MuzzleVelocityBase = 300f;

        public int Source_IFF { get; private set; }
        public Vector3 Velocity { get; private set; }

        public void SetSource_IFF(int iff)
        {
            Source_IFF = iff;
        }

        public void Fire(float muzzleVelocity, Vector3 direction, FVRFireArm firearm, bool flag)
        {
            Velocity = direction.normalized * muzzleVelocity;
        }

        private void Update()
        {
            transform.position = transform.position + Velocity * Time.deltaTime;
        }
    }

    public class AudioEvent
    {
    }

    public static class SM
    {
        /// <summary>
        /// Every sound played, for the host to read.
        /// </summary>
        public static readonly List<AudioEvent> PlayedSounds = new List<AudioEvent>();

        public static void PlayGenericSound(AudioEvent audioEvent, Vector3 position)
        {
            PlayedSounds.Add(audioEvent);
        }
    }

    public enum MuzzleEffectEntry
    {
    }

    public enum MuzzleEffectSize
    {
    }

    [Serializable]
    public class MuzzleEffect
    {
        public MuzzleEffectEntry Entry;
        public MuzzleEffectSize Size;
        public Transform OverridePoint;
    }

    /// <summary>
    /// Prefabs and particle counts by effect size.
    /// </summary>
    public class MuzzleEffectConfig
    {
        public GameObject[] Prefabs_Highlight;
        public GameObject[] Prefabs_Lowlight;
        public int[] NumParticles_Highlight;
        public int[] NumParticles_Lowlight;
    }

    public static class FXM
    {
        /// <summary>
        /// The muzzle effect table, filled by the host.
        /// </summary>
        public static readonly Dictionary<MuzzleEffectEntry, MuzzleEffectConfig> MuzzleConfigs = new Dictionary<MuzzleEffectEntry, MuzzleEffectConfig>();

        /// <summary>
        /// Where each muzzle flash went off, for the host to read.
        /// </summary>
        public static readonly List<Vector3> MuzzleFlashes = new List<Vector3>();

        public static MuzzleEffectConfig GetMuzzleConfig(MuzzleEffectEntry entry)
        {
            MuzzleConfigs.TryGetValue(entry, out MuzzleEffectConfig config);
            return config;
        }

        public static void InitiateMuzzleFlash(Vector3 position, Vector3 direction, float intensity, Color color, float range)
        {
            MuzzleFlashes.Add(position);
        }
    }
}
