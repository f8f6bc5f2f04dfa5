/*
 * Tests SimplifiedSentryGun by building it the way a prefab would be wired, stepping the engine
 * frame by frame and asserting on its private state, its pivots and the objects, sounds and
 * effects it leaves in the scene. Build creates the sentry on a fresh root; most tests then let it
 * deploy for 1.6 s before feeding it sightings through See and Watch. Watch injects one sighting
 * per frame and records when ammo dropped, so fire timing is measured at the 0.02 s frame
 * resolution. Live counts active objects by name, and State reads the private state field through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

public class SentryTests : SceneTest
{
    private const AIEvent.AIEType Visual = (AIEvent.AIEType)1;

    /// <summary>
    /// Root of the sentry from the most recent Build; a second Build replaces it, so only the last
    /// sentry is reachable here.
    /// </summary>
    private GameObject m_root;
    /// <summary>
    /// Hand passed to BeginInteraction and EndInteraction when a test carries the sentry.
    /// </summary>
    private readonly FVRViveHand m_hand = new FVRViveHand();

    /// <summary>
    /// A sentry wired as its prefab would be: physical object, AI entity child, yaw and pitch
    /// pivots, a muzzle and an ejection port, firing custom bullets.
    /// </summary>
    private SimplifiedSentryGun Build(Action<SimplifiedSentryGun> configure = null)
    {
        // Built inactive so every field below and in configure is set before the sentry wakes,
        // which happens on SetActive(true) at the end.
        m_root = Prefab("Sentry");
        m_root.AddComponent<FVRPhysicalObject>();
        SimplifiedSentryGun sentry = m_root.AddComponent<SimplifiedSentryGun>();
        // See delivers sightings through sentry.Entity, so this child is the entity the sentry
        // listens with.
        Child(m_root, "AI entity").AddComponent<AIEntity>();
        sentry.YawTransform = Child(m_root, "Yaw", 0f, 0.5f, 0f).transform;
        sentry.PitchTransform = Child(sentry.YawTransform.gameObject, "Pitch").transform;
        sentry.Muzzles.Add(Child(sentry.PitchTransform.gameObject, "Muzzle", 0f, 0f, 0.5f).transform);
        sentry.EjectionPort = Child(sentry.PitchTransform.gameObject, "Port").transform;
        // Custom rounds by default; only the catalog tests switch this back on.
        sentry.UseAmmoCatalog = false;
        // The projectile prefab stays inactive, so Live("Bullet") never counts it, only fired
        // copies.
        sentry.CustomProjectilePrefab = Prefab("Bullet");
        sentry.CustomProjectilePrefab.AddComponent<BallisticProjectile>();
        if (configure != null) configure(sentry);
        m_root.SetActive(true);
        return sentry;
    }

    private static SimplifiedSentryGun.SentryState State(SimplifiedSentryGun sentry)
    {
        // Reads the private field by name; if it were renamed GetField would return null and the
        // next line would throw.
        FieldInfo state = typeof(SimplifiedSentryGun).GetField("m_state", BindingFlags.Instance | BindingFlags.NonPublic);
        return (SimplifiedSentryGun.SentryState)state.GetValue(sentry);
    }

    private static AIEntity Entity(int iff, float x, float y, float z)
    {
        AIEntity entity = new GameObject("Entity " + iff).AddComponent<AIEntity>();
        entity.IFFCode = iff;
        entity.transform.position = new Vector3(x, y, z);
        return entity;
    }

    private static void See(SimplifiedSentryGun sentry, AIEntity entity)
    {
        // The event reports the entity's current position, so a moved entity is seen where it now
        // stands.
        sentry.Entity.ReceiveEvent(new AIEvent(entity, Visual, entity.transform.position));
    }

    /// <summary>
    /// Frames in which the sentry sees the entity; returns the times at which shots took ammo.
    /// </summary>
    private static List<float> Watch(SimplifiedSentryGun sentry, AIEntity entity, float seconds)
    {
        List<float> shotTimes = new List<float>();
        // Same rounding as Frames, e.g. 0.34 s gives 17 frames and 0.02 s gives one.
        for (int i = (int)Math.Round(seconds / Dt); i > 0; i--)
        {
            // Ammo is sampled before each frame and compared after it, so a drop marks that
            // frame's time as a shot.
            int ammo = sentry.CurrentAmmo;
            See(sentry, entity);
            Frames(Dt);
            // Only whether ammo fell is checked, so two shots in one frame would still log one
            // time.
            if (sentry.CurrentAmmo < ammo) shotTimes.Add(Time.time);
        }
        return shotTimes;
    }

    private static List<GameObject> Live(string name)
    {
        // Inactive objects, such as prefabs built with Prefab, are left out, as are destroyed
        // ones.
        return Engine.Objects.Where(go => go.activeSelf && go.name == name).ToList();
    }

    /// <summary>
    /// A muzzle effect from the effect table, emitting four particles a shot.
    /// </summary>
    private static void AddMuzzleFlash(SimplifiedSentryGun sentry)
    {
        GameObject flash = Prefab("Flash");
        flash.AddComponent<ParticleSystem>();
        // Registers the flash in the effect table and points the sentry's only muzzle effect at
        // that entry.
        FXM.MuzzleConfigs[(MuzzleEffectEntry)2] = new MuzzleEffectConfig { Prefabs_Highlight = new[] { flash }, NumParticles_Highlight = new[] { 4 } };
        sentry.MuzzleEffects = new[] { new MuzzleEffect { Entry = (MuzzleEffectEntry)2 } };
    }

    private static float Signed(float degrees)
    {
        // Maps Unity's 0–360 euler range onto signed degrees, e.g. 315 becomes -45 and 50 stays
        // 50.
        return degrees > 180f ? degrees - 360f : degrees;
    }

    [Fact]
    public void Deploy_RaisesPitchAndPartsThenScansBetweenTheLimitsPausingAtEachEnd()
    {
        Transform lid = null;
        GameObject laser = null;
        SimplifiedSentryGun sentry = Build(s =>
        {
            lid = Child(m_root, "Lid").transform;
            laser = Child(m_root, "Laser");
            s.TargetingLaser = laser;
            s.AnimatedComponents.Add(new SimplifiedSentryGun.SentryAnimatedComponent
            {
                TargetTransform = lid,
                AnimatePosition = true,
                PoweredUpPosition = new Vector3(0f, 0.1f, 0f),
                AnimateRotation = true,
                PoweredUpEuler = new Vector3(0f, 0f, 90f)
            });
        });
        FVRPhysicalObject body = m_root.GetComponent<FVRPhysicalObject>();
        // Before any frame the pitch pivot rests at -45°, the retracted pose.
        Assert.Equal(-45f, Signed(sentry.PitchTransform.localEulerAngles.x), 2);

        // Frames(0.74f) runs 37 frames, so 0.74 s have passed.
        Frames(0.74f);
        float progress = lid.localPosition.y / 0.1f;
        // The lid's progress must equal the elapsed share of a 1.5 s deploy, here 0.74 / 1.5 ≈
        // 0.493.
        Assert.Equal(0.74f / 1.5f, progress, 3);
        // Pitch rises in step with the lid, so at 0.493 progress it should read -45 × 0.507 ≈
        // -22.8°.
        Assert.Equal(-45f * (1f - progress), Signed(sentry.PitchTransform.localEulerAngles.x), 1);
        // While deploying the body stays free and the laser off; both flip only once scanning
        // starts.
        Assert.False(body.IsKinematicLocked);
        Assert.False(laser.activeSelf);

        // 0.74 + 0.8 = 1.54 s, past the 1.5 s deploy, so the sentry must be scanning with the pose
        // fully raised.
        Frames(0.8f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Scanning, State(sentry));
        Assert.Equal(0f, Signed(sentry.PitchTransform.localEulerAngles.x), 2);
        Near(new Vector3(0f, 0f, 90f), lid.localEulerAngles, 0.01f);
        Assert.True(body.IsKinematicLocked);
        Assert.True(laser.activeSelf);

        List<float> yaws = new List<float>();
        // 200 frames span 4 s, enough for the sweep to reach both ends.
        for (int i = 0; i < 200; i++)
        {
            Frames(Dt);
            yaws.Add(Signed(sentry.YawTransform.localEulerAngles.y));
        }
        Assert.Equal(50f, yaws.Max(), 1);
        Assert.Equal(-50f, yaws.Min(), 1);
        // Frames spent at the +50° end total 0.75–0.8 s, showing the sweep pauses there instead of
        // turning straight back.
        Assert.InRange(yaws.Count(y => y > 49.99f) * Dt, 0.75f, 0.8f);

        Engine.DrawGizmosSelected(m_root);
        // The gizmo lines run 40 m out at ±50° yaw: x = ∓40·sin 50° ≈ ∓30.64, z = 40·cos 50° ≈
        // 25.71, with the negative side first.
        Near(new Vector3(-40f * MathF.Sin(50f * MathF.PI / 180f), 0f, 40f * MathF.Cos(50f * MathF.PI / 180f)), Gizmos.Lines[0].Value, 0.01f);
        Near(new Vector3(40f * MathF.Sin(50f * MathF.PI / 180f), 0f, 40f * MathF.Cos(50f * MathF.PI / 180f)), Gizmos.Lines[1].Value, 0.01f);
    }

    [Fact]
    public void Engage_AimsAfterTheLockOnDelayAndFiresEachShotWithItsEffects()
    {
        AudioEvent acquired = new AudioEvent(), fire = new AudioEvent();
        Transform bolt = null;
        SimplifiedSentryGun sentry = Build(s =>
        {
            // IFF 3 is checked on every bullet below as its Source_IFF.
            s.SentryIFF = 3;
            s.AudEvent_Acquired = acquired;
            s.AudEvent_Fire = fire;
            // A second muzzle 0.1 m to the side, so the flash positions below can show the two
            // muzzles alternating.
            s.Muzzles.Add(Child(s.PitchTransform.gameObject, "Muzzle 2", 0.1f, 0f, 0.5f).transform);
            s.CustomCasingPrefab = Prefab("Casing");
            s.CustomCasingPrefab.AddComponent<Rigidbody>();
            AddMuzzleFlash(s);
            GameObject smoke = Prefab("Smoke");
            smoke.AddComponent<ParticleSystem>();
            s.GasOutEffects = new[] { new FVRFireArm.GasOutEffect { EffectPrefab = smoke, Parent = s.EjectionPort } };
            bolt = Child(s.PitchTransform.gameObject, "Bolt").transform;
            s.FiringActionComponents.Add(new SimplifiedSentryGun.SentryFiringActionComponent { TargetTransform = bolt, RecoilPositionOffset = new Vector3(0f, 0f, -0.05f) });
        });
        // Target at (2, 3, 10) seen from the yaw pivot at height 0.5 gives yaw atan(2/10) ≈ 11.31°
        // and pitch -atan(2.5/√104) ≈ -13.77°.
        AIEntity hostile = Entity(1, 2f, 3f, 10f);
        Frames(1.6f);

        See(sentry, hostile);
        Assert.Equal(SimplifiedSentryGun.SentryState.Acquiring, State(sentry));
        // Acquiring is entered on the first sighting and plays the acquired sound at once.
        Assert.Equal(new[] { acquired }, SM.PlayedSounds);
        // No shot in the first 17 frames, but after one more frame the sentry engages, so the
        // lock-on delay ends between 0.34 and 0.36 s.
        Assert.Empty(Watch(sentry, hostile, 0.34f));
        Watch(sentry, hostile, 0.02f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Engaging, State(sentry));

        float boltKick = 0f;
        List<float> shotTimes = new List<float>();
        for (int i = 0; i < 100; i++)
        {
            shotTimes.AddRange(Watch(sentry, hostile, Dt));
            // Tracks the lowest bolt z seen, since the recoil offset may have settled back by the
            // end.
            boltKick = Math.Min(boltKick, bolt.localPosition.z);
        }
        // Every sentry starts with 500 rounds unless a test sets CurrentAmmo, so shots is the ammo
        // spent over these 2 s.
        int shots = 500 - sentry.CurrentAmmo;
        Assert.True(shots >= 10, shots + " shots");
        Assert.Equal(11.31f, Signed(sentry.YawTransform.localEulerAngles.y), 0);
        Assert.Equal(-13.77f, Signed(sentry.PitchTransform.localEulerAngles.x), 0);
        for (int i = 1; i < shotTimes.Count; i++)
        {
            // Gaps between logged shots stay within 0.1–0.12 s, a 0.1 s cycle rounded to 0.02 s
            // frames.
            Assert.InRange(shotTimes[i] - shotTimes[i - 1], 0.099f, 0.121f);
        }

        List<BallisticProjectile> bullets = Live("Bullet").Select(go => go.GetComponent<BallisticProjectile>()).ToList();
        Assert.Equal(shots, bullets.Count);
        Assert.All(bullets, b => Assert.Equal(3, b.Source_IFF));
        // With no CustomMuzzleVelocity set, custom bullets leave at 800 m/s.
        Assert.All(bullets, b => Assert.Equal(800f, b.Velocity.magnitude, 1));
        Assert.Equal(shots, Live("Casing").Count);
        Assert.Equal(shots, SM.PlayedSounds.Count(e => e == fire));
        // Each shot emits four particles, as configured in AddMuzzleFlash, into the first muzzle's
        // particle system.
        Assert.Equal(4 * shots, sentry.Muzzles[0].GetComponentInChildren<ParticleSystem>().particleCount);
        Assert.True(sentry.EjectionPort.GetComponentInChildren<ParticleSystem>().particleCount > 0);
        Assert.True(boltKick < -0.01f);

        List<Vector3> flashes = FXM.MuzzleFlashes;
        Assert.Equal(shots, flashes.Count);
        int n = flashes.Count;
        // Flashes alternate muzzles: the last and third-last coincide, while the last two sit 0.1
        // m apart, the muzzles' spacing.
        Near(flashes[n - 3], flashes[n - 1], 0.005f);
        Assert.Equal(0.1f, Vector3.Distance(flashes[n - 1], flashes[n - 2]), 2);
    }

    [Fact]
    public void Engage_ClampsPitchToTheUpLimit()
    {
        SimplifiedSentryGun sentry = Build();
        // Target almost straight overhead, far steeper than the pitch may go.
        AIEntity hostile = Entity(1, 0f, 20f, 5f);
        Frames(1.6f);

        Watch(sentry, hostile, 2f);

        // Pitch is held at -35°, so 35° up is the limit.
        Assert.Equal(-35f, Signed(sentry.PitchTransform.localEulerAngles.x), 1);
    }

    [Fact]
    public void BurstMode_FiresBurstsWithinTheCountsThenCoolsDown()
    {
        SimplifiedSentryGun sentry = Build(s =>
        {
            s.IsFullAuto = false;
            s.BurstCountMin = 2;
            s.BurstCountMax = 4;
            s.BurstCooldown = 0.5f;
        });
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        // Six seconds of sightings give room for several whole bursts.
        List<float> shotTimes = Watch(sentry, hostile, 6f);

        List<int> bursts = new List<int> { 1 };
        for (int i = 1; i < shotTimes.Count; i++)
        {
            float gap = shotTimes[i] - shotTimes[i - 1];
            // Gaps under 0.13 s are within a burst; any larger gap must fall in 0.6–0.63 s, the
            // 0.5 s cooldown plus about one 0.1 s cycle.
            if (gap < 0.13f) bursts[bursts.Count - 1]++;
            else
            {
                Assert.InRange(gap, 0.6f, 0.63f);
                bursts.Add(1);
            }
        }
        // The last burst may be cut short when watching stops, so its count is not checked.
        bursts.RemoveAt(bursts.Count - 1);
        Assert.True(bursts.Count >= 3);
        // Each burst fires between BurstCountMin and BurstCountMax shots, 2 to 4 here.
        Assert.All(bursts, count => Assert.InRange(count, 2, 4));
    }

    [Fact]
    public void FriendlyEvents_AreIgnored()
    {
        AudioEvent acquired = new AudioEvent();
        SimplifiedSentryGun sentry = Build(s => s.AudEvent_Acquired = acquired);
        // IFF 0 counts as friendly here, while IFF 1 is used for hostiles throughout.
        AIEntity friend = Entity(0, 0f, 0.5f, 10f);
        Frames(1.6f);

        Watch(sentry, friend, 1f);

        Assert.Equal(SimplifiedSentryGun.SentryState.Scanning, State(sentry));
        // Ignored sightings play no acquired sound either.
        Assert.Empty(SM.PlayedSounds);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FriendlyInTheLineOfFire_HoldsTheShotAtNoCost(bool playerBody)
    {
        // Names layers 8 and 9 so the player body and AI entity colliders below are on the named
        // layers.
        LayerMask.LayerNames[8] = "AgentBody";
        LayerMask.LayerNames[9] = "AIEntity";
        GameObject blocker = new GameObject("Friend");
        if (playerBody) GM.CurrentPlayerBody = blocker.AddComponent<FVRPlayerBody>();
        else blocker.AddComponent<AIEntity>();
        // The torso stands 5 m out at the target's height, directly between the muzzle and the
        // hostile at 10 m.
        GameObject part = Child(blocker, "Torso", 0f, 0.5f, 5f);
        part.layer = playerBody ? 8 : 9;
        part.AddComponent<Collider>();
        SimplifiedSentryGun sentry = Build();
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        Watch(sentry, hostile, 1.5f);
        // The sentry stays engaged while holding fire, with no round spent and no bullet spawned.
        Assert.Equal(SimplifiedSentryGun.SentryState.Engaging, State(sentry));
        Assert.Equal(500, sentry.CurrentAmmo);
        Assert.Empty(Live("Bullet"));

        // Moving the torso to layer 0 clears the block, and the sentry then fires within 0.5 s.
        part.layer = 0;
        Watch(sentry, hostile, 0.5f);
        Assert.True(sentry.CurrentAmmo < 500);
    }

    [Fact]
    public void CatalogRound_SuppliesProjectilesCasingCountAndSpread()
    {
        AM.Instance = new AM();
        GameObject round = Prefab("Round");
        round.AddComponent<Rigidbody>();
        FVRFireArmRound roundComponent = round.AddComponent<FVRFireArmRound>();
        roundComponent.BallisticProjectilePrefab = Prefab("Buckshot");
        roundComponent.BallisticProjectilePrefab.AddComponent<BallisticProjectile>().MuzzleVelocityBase = 400f;
        roundComponent.NumProjectiles = 3;
        roundComponent.ProjectileSpread = 4f;
        // Key under which the sentry's round is looked up; the numeric values are used as they
        // stand.
        KeyValuePair<FireArmRoundType, FireArmRoundClass> key = new KeyValuePair<FireArmRoundType, FireArmRoundClass>((FireArmRoundType)13, (FireArmRoundClass)1);
        AM.Instance.Rounds[key] = new FVRObject { Prefab = round };
        SimplifiedSentryGun sentry = Build(s =>
        {
            s.UseAmmoCatalog = true;
            // Accuracy spread is zeroed, so any pellet deviation can only come from the round's
            // own 4° spread.
            s.AccuracySpread = 0f;
        });
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        while (sentry.CurrentAmmo == 500) Watch(sentry, hostile, Dt);

        // Catalog rounds replace the custom bullet entirely.
        Assert.Empty(Live("Bullet"));
        List<BallisticProjectile> pellets = Live("Buckshot").Select(go => go.GetComponent<BallisticProjectile>()).ToList();
        Assert.Equal(3, pellets.Count);
        Vector3 forward = sentry.Muzzles[0].forward;
        Assert.All(pellets, p => Assert.Equal(400f, p.Velocity.magnitude, 1));
        // All three pellets leave at the round's 400 m/s, within 4.1° of the muzzle's forward and
        // at least one off-axis.
        Assert.All(pellets, p => Assert.InRange(Vector3.Angle(forward, p.Velocity), 0f, 4.1f));
        Assert.Contains(pellets, p => Vector3.Angle(forward, p.Velocity) > 0.01f);
        // The casing is a copy of the round itself, marked spent and thrown out with some speed.
        FVRFireArmRound casing = Live("Round").Single().GetComponent<FVRFireArmRound>();
        Assert.True(casing.IsSpent);
        Assert.True(casing.GetComponent<Rigidbody>().velocity.magnitude > 1f);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void CustomRounds_AreFiredWithoutTheManagerOrWithTheCatalogOff(bool managerPresent, bool useCatalog)
    {
        // Either the manager exists with the catalog off, or the catalog is on with no manager;
        // both must fall back to the custom round.
        if (managerPresent) AM.Instance = new AM();
        SimplifiedSentryGun sentry = Build(s =>
        {
            s.UseAmmoCatalog = useCatalog;
            s.CustomMuzzleVelocity = 650f;
            s.CustomCasingPrefab = Prefab("Casing");
            s.CustomCasingPrefab.AddComponent<Rigidbody>();
        });
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        while (sentry.CurrentAmmo == 500) Watch(sentry, hostile, Dt);

        // The custom velocity of 650 m/s replaces the 800 default.
        Assert.Equal(650f, Live("Bullet").Single().GetComponent<BallisticProjectile>().Velocity.magnitude, 1);
        Assert.Single(Live("Casing"));
    }

    [Fact]
    public void TargetLost_LingersAtTheLastPointThenScansAndASightingWhileLingeringReengages()
    {
        SimplifiedSentryGun sentry = Build();
        // Target off to one side, so the yaw aim differs from the centred rest pose.
        AIEntity hostile = Entity(1, 4f, 0.5f, 10f);
        Frames(1.6f);
        Watch(sentry, hostile, 1.5f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Engaging, State(sentry));

        // Sightings stop here: the sentry is still engaging after 0.96 s and has lost the target
        // by 1.02 s, so it keeps a sighting for about a second.
        Frames(0.96f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Engaging, State(sentry));
        Frames(0.06f);
        Assert.Equal(SimplifiedSentryGun.SentryState.TargetLost, State(sentry));
        Quaternion aim = sentry.YawTransform.localRotation;
        // After 1.44 s more it still lingers with yaw unchanged, and by 1.5 s it resumes scanning.
        Frames(1.44f);
        Assert.Equal(SimplifiedSentryGun.SentryState.TargetLost, State(sentry));
        Assert.Equal(aim.eulerAngles.y, sentry.YawTransform.localEulerAngles.y, 2);
        Frames(0.06f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Scanning, State(sentry));

        Watch(sentry, hostile, 1.5f);
        // Losing the target again, then one sighting while lingering, returns straight to engaging
        // without another lock-on delay.
        Frames(1.1f);
        Assert.Equal(SimplifiedSentryGun.SentryState.TargetLost, State(sentry));
        Watch(sentry, hostile, Dt);
        Assert.Equal(SimplifiedSentryGun.SentryState.Engaging, State(sentry));
    }

    [Fact]
    public void LethalDamage_Decommissions()
    {
        AudioEvent destroyed = new AudioEvent(), shutdown = new AudioEvent();
        GameObject laser = null;
        SimplifiedSentryGun sentry = Build(s =>
        {
            s.Health = 100f;
            s.AudEvent_Destroyed = destroyed;
            s.AudEvent_Shutdown = shutdown;
            s.TargetingLaser = laser = Child(m_root, "Laser");
            s.ExplosionPrefab = Prefab("Explosion");
            GameObject debris = Prefab("Debris");
            debris.AddComponent<Rigidbody>();
            s.DestructionDebris.Add(debris);
            AddMuzzleFlash(s);
        });
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);
        Watch(sentry, hostile, 0.5f);

        // 60 of 100 health leaves 40; the second hit takes it to zero or below and kills it.
        sentry.Damage(new Damage { point = new Vector3(0f, 1f, 0f), Dam_TotalKinetic = 60f });
        Assert.Equal(40f, sentry.Health);
        sentry.Damage(new Damage { point = new Vector3(0f, 1f, 0f), Dam_TotalKinetic = 60f });

        Assert.Equal(SimplifiedSentryGun.SentryState.Dead, State(sentry));
        // Only the destroyed sound plays on death, not the shutdown one.
        Assert.Equal(new[] { destroyed }, SM.PlayedSounds.Where(e => e == destroyed || e == shutdown));
        Assert.Single(Live("Explosion"));
        Assert.True(Live("Debris").Single().GetComponent<Rigidbody>().velocity.magnitude > 0f);
        Assert.False(laser.activeSelf);
        Assert.False(m_root.GetComponent<FVRPhysicalObject>().IsKinematicLocked);
        // Death restores the retracted pitch of -45°, frees the body and switches the laser off.
        Assert.Equal(-45f, Signed(sentry.PitchTransform.localEulerAngles.x), 2);
        sentry.Priority.Compute();
        // Compute runs after death, yet the priority holds no fresh target.
        Assert.False(sentry.Priority.HasFreshTarget());

        // Four frames in, the flash is gone while the root survives; the fifth frame, 0.1 s after
        // death, destroys it, and Unity's overloaded == then reports null.
        Frames(0.08f);
        Assert.Empty(Live("Flash"));
        Assert.True(m_root != null);
        Frames(Dt);
        Assert.True(m_root == null);
    }

    [Fact]
    public void Damage_CountsOnlyWithin15CentimetresOfAListedColliderOrAnywhereWithNoneListed()
    {
        SimplifiedSentryGun listed = Build(s =>
        {
            GameObject body = Child(m_root, "Body", 0f, 0.25f, 0f);
            // Box of half-size 0.25 centred at x = 0, so its surface lies at x = 0.25.
            body.AddComponent<Collider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            s.DamageableColliders.Add(body.GetComponent<Collider>());
        });
        SimplifiedSentryGun unlisted = Build();

        // Hit 0.2 m from the box, beyond 0.15 m, so health stays at the default 300.
        listed.Damage(new Damage { point = new Vector3(0.45f, 0.25f, 0f), Dam_TotalKinetic = 50f });
        Assert.Equal(300f, listed.Health);
        // Hit 0.1 m from the box, within 0.15 m, so 50 damage brings health to 250.
        listed.Damage(new Damage { point = new Vector3(0.35f, 0.25f, 0f), Dam_TotalKinetic = 50f });
        Assert.Equal(250f, listed.Health);
        // With no colliders listed, a hit 30 m away still counts.
        unlisted.Damage(new Damage { point = new Vector3(30f, 0f, 0f), Dam_TotalKinetic = 50f });
        Assert.Equal(250f, unlisted.Health);
    }

    [Fact]
    public void Lifetime_EndsAfterItsDurationOfUnheldTime()
    {
        AudioEvent shutdown = new AudioEvent();
        SimplifiedSentryGun sentry = Build(s =>
        {
            s.LifetimeDuration = 2f;
            s.AudEvent_Shutdown = shutdown;
        });
        FVRPhysicalObject body = m_root.GetComponent<FVRPhysicalObject>();

        // Held time is excluded: 1 s unheld, 1 s held, then 0.96 s unheld makes 1.96 s, under the
        // 2 s lifetime.
        Frames(1f);
        body.BeginInteraction(m_hand);
        Frames(1f);
        body.EndInteraction(m_hand);
        Frames(0.96f);
        Assert.NotEqual(SimplifiedSentryGun.SentryState.Dead, State(sentry));
        // Another 0.06 s passes 2 s and the sentry dies, playing only the shutdown sound.
        Frames(0.06f);

        Assert.Equal(SimplifiedSentryGun.SentryState.Dead, State(sentry));
        Assert.Equal(new[] { shutdown }, SM.PlayedSounds);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Empty_DryFiresOnceThenPowersDownOrDecommissionsOnItsLastRound(bool explodesOnEmpty)
    {
        AudioEvent dryFire = new AudioEvent();
        SimplifiedSentryGun sentry = Build(s =>
        {
            // One round, so the first shot empties it.
            s.CurrentAmmo = 1;
            s.ExplodesOnEmpty = explodesOnEmpty;
            s.AudEvent_DryFire = dryFire;
        });
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        while (sentry.CurrentAmmo == 1) Watch(sentry, hostile, Dt);
        // Exactly one bullet before the next check, whatever the option.
        Assert.Single(Live("Bullet"));
        Watch(sentry, hostile, 0.5f);

        Assert.Equal(SimplifiedSentryGun.SentryState.Dead, State(sentry));
        // With ExplodesOnEmpty the dry fire is skipped; otherwise it plays once, and either way
        // the sentry ends dead with no second bullet.
        Assert.Equal(explodesOnEmpty ? 0 : 1, SM.PlayedSounds.Count(e => e == dryFire));
        Assert.Single(Live("Bullet"));
    }

    [Fact]
    public void Carried_GoesDormantAndRetractsThenRedeploysFromTheStartOnRelease()
    {
        Transform lid = null;
        GameObject laser = null;
        SimplifiedSentryGun sentry = Build(s =>
        {
            lid = Child(m_root, "Lid").transform;
            s.TargetingLaser = laser = Child(m_root, "Laser");
            s.AnimatedComponents.Add(new SimplifiedSentryGun.SentryAnimatedComponent { TargetTransform = lid, AnimatePosition = true, PoweredUpPosition = new Vector3(0f, 0.1f, 0f) });
        });
        FVRPhysicalObject body = m_root.GetComponent<FVRPhysicalObject>();
        AIEntity hostile = Entity(1, 0f, 0.5f, 10f);
        Frames(1.6f);

        // Grabbing takes effect within one frame: dormant, body unlocked, laser off.
        body.BeginInteraction(m_hand);
        Frames(Dt);
        Assert.Equal(SimplifiedSentryGun.SentryState.Dormant, State(sentry));
        Assert.False(body.IsKinematicLocked);
        Assert.False(laser.activeSelf);
        // Sightings while carried don't wake it, and the lid and pitch return to the retracted
        // pose.
        Watch(sentry, hostile, 1.6f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Dormant, State(sentry));
        Assert.Equal(0f, lid.localPosition.y, 3);
        Assert.Equal(-45f, Signed(sentry.PitchTransform.localEulerAngles.x), 2);

        body.EndInteraction(m_hand);
        // Release restarts deploying, so the full 1.5 s must pass again: 0.02 + 1.56 = 1.58 s, and
        // it is scanning.
        Frames(Dt);
        Assert.Equal(SimplifiedSentryGun.SentryState.Deploying, State(sentry));
        Frames(1.56f);
        Assert.Equal(SimplifiedSentryGun.SentryState.Scanning, State(sentry));
        Assert.True(body.IsKinematicLocked);
        Assert.True(laser.activeSelf);
    }
}
