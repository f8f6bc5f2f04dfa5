/*
 * Scene tests for the rifle's parts, each building a small object tree by hand, stepping frames
 * and checking the state the components leave behind. The stock fix tests cover when a gun's base
 * shoulder stock is put back, the ripcord and ratchet tests follow how the bolt drives a handle
 * and a sprocket, and the recoil test checks a per-gun shot kick. The PM40 tests share the Shotgun
 * and Insert helpers to check the reload trigger and the order in which shells are shown in the
 * tube.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class RifleTests : SceneTest
{
    [Fact]
    public void StockFix_RestoresTheBaseStockOnceTheMountedStockComesOff()
    {
        GameObject root = new GameObject("Rifle");
        FVRFireArm gun = root.AddComponent<FVRFireArm>();
        Transform baseStockPos = Child(root, "StockPos").transform;
        gun.HasActiveShoulderStock = true;
        gun.StockPos = baseStockPos;
        root.AddComponent<AttachableStockFix>();
        GameObject stock = Child(root, "Stock");
        FVRFireArmAttachment attachment = stock.AddComponent<FVRFireArmAttachment>();
        stock.AddComponent<AttachableStock>().Attachment = attachment;

        // Mounting the stock clears the gun's stock by hand; the 0.1 s wait shows the fix leaves
        // it cleared while any mount is held.
        attachment.curMount = Child(root, "Mount").AddComponent<FVRFireArmAttachmentMount>();
        gun.HasActiveShoulderStock = false;
        gun.StockPos = null;
        Frames(0.1f);
        Assert.False(gun.HasActiveShoulderStock);
        Assert.Null(gun.StockPos);

        // Once the mount is gone, a single frame is enough for the base StockPos captured at setup
        // to come back.
        attachment.curMount = null;
        Frames(Dt);
        Assert.True(gun.HasActiveShoulderStock);
        Assert.Same(baseStockPos, gun.StockPos);
    }

    [Fact]
    public void StockFix_OnAStockThatMeetsTheGunMountedNeverGivesTheGunTheStocksOwnPosition()
    {
        GameObject stock = new GameObject("Stock");
        FVRFireArmAttachment attachment = stock.AddComponent<FVRFireArmAttachment>();
        stock.AddComponent<AttachableStock>().Attachment = attachment;
        // Here the fix sits on the stock itself, with no gun above it when it is first updated.
        stock.AddComponent<AttachableStockFix>();
        GameObject root = new GameObject("Rifle");
        FVRFireArm gun = root.AddComponent<FVRFireArm>();
        Frames(Dt);

        stock.transform.SetParent(root.transform);
        attachment.curMount = Child(root, "Mount").AddComponent<FVRFireArmAttachmentMount>();
        gun.HasActiveShoulderStock = true;
        // The gun's stock is pointed at the stock's own transform while mounted; after it is
        // removed, the fix must not bring that transform back.
        gun.StockPos = stock.transform;
        Frames(Dt);
        attachment.curMount = null;
        stock.transform.SetParent(null);
        gun.HasActiveShoulderStock = false;
        gun.StockPos = null;
        Frames(0.1f);

        Assert.False(gun.HasActiveShoulderStock);
        Assert.Null(gun.StockPos);
    }

    [Fact]
    public void StockFix_NeverRestoresAGunThatHadNoStockAtCapture()
    {
        GameObject root = new GameObject("Rifle");
        FVRFireArm gun = root.AddComponent<FVRFireArm>();
        root.AddComponent<AttachableStockFix>();
        // The first frame is the capture, and the gun has no stock then, so the stock given later
        // is not one the fix restores.
        Frames(Dt);

        gun.HasActiveShoulderStock = true;
        gun.StockPos = Child(root, "Stock").transform;
        Frames(Dt);
        gun.HasActiveShoulderStock = false;
        gun.StockPos = null;
        Frames(0.1f);

        Assert.False(gun.HasActiveShoulderStock);
        Assert.Null(gun.StockPos);
    }

    [Fact]
    public void Ripcord_PullDrivesTheBoltAndReleaseLetsTheHandleRetractWithIt()
    {
        GameObject root = Prefab("Rifle");
        ClosedBoltWeapon gun = root.AddComponent<ClosedBoltWeapon>();
        gun.Bolt = Child(root, "Bolt").AddComponent<ClosedBolt>();
        Transform basePoint = Child(root, "CordExit", 0f, 0f, -0.1f).transform;
        ClosedBoltRipcordHandle handle = Child(root, "Handle").AddComponent<ClosedBoltRipcordHandle>();
        handle.Weapon = gun;
        handle.BasePoint = basePoint;
        handle.Cable = Child(root, "Cable").transform;
        handle.Cable.localScale = new Vector3(0.02f, 0.03f, 1f);
        root.SetActive(true);
        // The cord direction has length 1 (0.6² + 0.8² = 1), so a multiplier on it is a distance
        // in metres from BasePoint.
        Vector3 cord = new Vector3(0.6f, 0f, -0.8f);
        FVRViveHand hand = new FVRViveHand();
        // The hand faces up, yet the handle is expected to face along the cord, so its rotation
        // comes from the cord and not from the hand.
        hand.Input.Forward = Vector3.up;

        // With the hand 0.175 along the cord, the bolt is expected at lerp 0.5, matching
        // Lerp(0.35, 0, 0.5) = 0.175 used after release, while the handle sits 0.125 out and the
        // cable's z scale equals that length with x and y kept.
        hand.Input.Pos = basePoint.position + cord * 0.175f;
        handle.BeginInteraction(hand);
        Frames(Dt);
        Assert.Equal(FirearmAudioEventType.HandleGrab, gun.PlayedAudioEvents[0]);
        Assert.Equal(0.5f, gun.Bolt.GetBoltLerpBetweenRearAndFore(), 3);
        Near(basePoint.position + cord * 0.125f, handle.transform.position);
        Near(cord, handle.transform.forward);
        Near(new Vector3(0.02f, 0.03f, 0.125f), handle.Cable.localScale);

        // Pulling the hand a full metre out sends the bolt to the rear, but the handle stops at
        // 0.3 along the cord.
        hand.Input.Pos = basePoint.position + cord;
        Frames(Dt);
        Assert.Equal(ClosedBolt.BoltPos.Rear, gun.Bolt.CurPos);
        Near(basePoint.position + cord * 0.3f, handle.transform.position);

        // The release sound is expected at once on EndInteraction, before any frame runs.
        handle.EndInteraction(hand);
        Assert.Equal(FirearmAudioEventType.BoltRelease, gun.PlayedAudioEvents[1]);
        Frames(Dt);
        float boltLerp = gun.Bolt.GetBoltLerpBetweenRearAndFore();
        Assert.InRange(boltLerp, 0.01f, 0.99f);
        // While the bolt runs home, the handle rides with it, from 0.35 out at lerp 0 to BasePoint
        // at lerp 1.
        Near(basePoint.position + cord * Mathf.Lerp(0.35f, 0f, boltLerp), handle.transform.position);
        Frames(0.5f);
        Assert.Equal(ClosedBolt.BoltPos.Forward, gun.Bolt.CurPos);
        Near(basePoint.position, handle.transform.position);
    }

    [Fact]
    public void Ratchet_StepsOncePerArrivalAtTheRearAndTurnsAtItsSpeedFromTheAuthoredAngle()
    {
        GameObject root = new GameObject("Rifle");
        ClosedBoltWeapon gun = root.AddComponent<ClosedBoltWeapon>();
        gun.Bolt = Child(root, "Bolt").AddComponent<ClosedBolt>();
        GameObject sprocket = Child(root, "Sprocket");
        // The authored x of 20 must survive; only z turns.
        sprocket.transform.localEulerAngles = new Vector3(20f, 0f, 10f);
        sprocket.AddComponent<ClosedBoltTransformRatchet>().Weapon = gun;

        gun.Bolt.UpdateHandleHeldState(true, 1f);
        Frames(Dt);
        // After one frame z has moved 360·Dt, so the sprocket turns at 360 degrees per second
        // toward its target.
        Assert.Equal(10f + 360f * Dt, sprocket.transform.localEulerAngles.z, 2);
        Frames(0.5f);
        // Each arrival at the rear adds 15 degrees to the target: 10 + 15 = 25.
        Near(new Vector3(20f, 0f, 25f), sprocket.transform.localEulerAngles, 0.01f);

        // Letting the bolt go forward and holding it back again counts as a second arrival, giving
        // 25 + 15 = 40.
        gun.Bolt.UpdateHandleHeldState(false, 0f);
        Frames(0.5f);
        gun.Bolt.UpdateHandleHeldState(true, 1f);
        Frames(0.5f);
        Near(new Vector3(20f, 0f, 40f), sprocket.transform.localEulerAngles, 0.01f);
    }

    [Fact]
    public void RecoilImpulse_KicksOnlyOnItsOwnFirearmsShotAndEasesBack()
    {
        GameObject root = new GameObject("Rifle");
        FVRFireArm gun = root.AddComponent<FVRFireArm>();
        FVRFireArm otherGun = new GameObject("Other").AddComponent<FVRFireArm>();
        Transform hammer = Child(root, "Hammer").transform;
        Transform slide = Child(root, "Slide").transform;
        PartRecoilImpulse recoil = Child(root, "Recoil").AddComponent<PartRecoilImpulse>();
        // The hammer keeps the default mode and axis and is expected to kick about x.
        recoil.Parts.Add(new PartRecoilImpulse.RecoilPart { Piece = hammer, ImpulseStrength = 0.5f });
        recoil.Parts.Add(new PartRecoilImpulse.RecoilPart
        {
            Piece = slide,
            Mode = PartRecoilImpulse.ImpulseMode.Translation,
            Axis = PartRecoilImpulse.ImpulseAxis.Z,
            Range = new Vector2(0.01f, -0.03f),
            ImpulseStrength = 2f
        });
        // Before any shot the slide rests at Range.x, here 0.01 on z.
        Frames(Dt);
        Near(new Vector3(0f, 0f, 0.01f), slide.localPosition);

        // A shot from a different firearm must leave both parts at rest.
        GM.CurrentSceneSettings.OnShotFired(otherGun);
        Assert.Equal(0f, hammer.localEulerAngles.x, 3);
        Near(new Vector3(0f, 0f, 0.01f), slide.localPosition);

        // The gun's own shot takes the hammer to 22.5 degrees and the slide straight to Range.y,
        // -0.03.
        GM.CurrentSceneSettings.OnShotFired(gun);
        Assert.Equal(22.5f, hammer.localEulerAngles.x, 2);
        Near(new Vector3(0f, 0f, -0.03f), slide.localPosition);
        Frames(Dt);
        // One frame later the hammer is at 18, 80 % of the kick, and within 0.2 s both parts are
        // back at rest.
        Assert.Equal(18f, hammer.localEulerAngles.x, 2);
        Frames(0.2f);
        Assert.Equal(0f, hammer.localEulerAngles.x, 3);
        Near(new Vector3(0f, 0f, 0.01f), slide.localPosition);
    }

    /// <summary>
    /// Builds an active PM40 whose tube has six slots, the given rounds in order from slot 0 and
    /// m_numRounds set to their count; the frame at the end lets the helper see this starting
    /// state.
    /// </summary>
    private static TubeFedShotgun Shotgun(params FVRLoadedRound[] loaded)
    {
        GameObject root = Prefab("PM40");
        TubeFedShotgun shotgun = root.AddComponent<TubeFedShotgun>();
        shotgun.Handle = Child(root, "Pump").AddComponent<TubeFedShotgunHandle>();
        shotgun.Magazine = Child(root, "Tube").AddComponent<FVRFireArmMagazine>();
        shotgun.Magazine.LoadedRounds = new FVRLoadedRound[6];
        loaded.CopyTo(shotgun.Magazine.LoadedRounds, 0);
        shotgun.Magazine.m_numRounds = loaded.Length;
        shotgun.ReloadTriggerWell = Child(root, "Reload trigger");
        shotgun.ReloadTriggerWell.AddComponent<Collider>();
        root.AddComponent<PM40Helper>();
        root.SetActive(true);
        Frames(Dt);
        return shotgun;
    }

    /// <summary>
    /// Writes the round into the next free slot and bumps the count the way a loaded shell would;
    /// the tube from Shotgun has six slots, so at most six rounds fit.
    /// </summary>
    private static void Insert(FVRFireArmMagazine magazine, FVRLoadedRound round)
    {
        magazine.LoadedRounds[magazine.m_numRounds++] = round;
    }

    [Fact]
    public void PM40_ReloadTriggerFollowsTheAllowFlagOfEachHandlePosition()
    {
        TubeFedShotgun shotgun = Shotgun();
        Collider trigger = shotgun.ReloadTriggerWell.GetComponent<Collider>();
        PM40Helper helper = shotgun.GetComponent<PM40Helper>();

        TubeFedShotgunHandle.BoltPos[] positions =
        {
            TubeFedShotgunHandle.BoltPos.Rear, TubeFedShotgunHandle.BoltPos.Forward,
            TubeFedShotgunHandle.BoltPos.ForwardToMid, TubeFedShotgunHandle.BoltPos.Locked,
            TubeFedShotgunHandle.BoltPos.LockedToRear
        };
        // With the default flags, only Forward enables the reload trigger; the loop ends with the
        // handle at LockedToRear.
        foreach (TubeFedShotgunHandle.BoltPos pos in positions)
        {
            shotgun.Handle.CurPos = pos;
            Frames(Dt);
            Assert.Equal(pos == TubeFedShotgunHandle.BoltPos.Forward, trigger.enabled);
        }

        // The handle is still at LockedToRear, so turning on that position's flag enables the
        // trigger without moving the handle.
        helper.AllowLoadingWhenForward = false;
        helper.AllowLoadingWhenLockedToRear = true;
        Frames(Dt);
        Assert.True(trigger.enabled);
        // Forward now disables the trigger because its flag was just turned off.
        shotgun.Handle.CurPos = TubeFedShotgunHandle.BoltPos.Forward;
        Frames(Dt);
        Assert.False(trigger.enabled);
    }

    [Fact]
    public void PM40_InsertedShellsGoToTheFrontInTurn()
    {
        FVRLoadedRound a = new FVRLoadedRound(), b = new FVRLoadedRound(), c = new FVRLoadedRound(), d = new FVRLoadedRound();
        FVRFireArmMagazine tube = Shotgun(a, b).Magazine;

        // Each new shell is shown first, ahead of those loaded before: c gives c, a, b and then d
        // gives d, c, a, b.
        Insert(tube, c);
        Frames(Dt);
        Assert.Equal(new[] { c, a, b }, tube.DisplayedRounds);
        Insert(tube, d);
        Frames(Dt);
        Assert.Equal(new[] { d, c, a, b }, tube.DisplayedRounds);
    }

    [Fact]
    public void PM40_LeavesStartingRoundsAndRemovalsInPlaceAndTakesTwoShellsInOneFrameInTurn()
    {
        FVRLoadedRound a = new FVRLoadedRound(), b = new FVRLoadedRound(), c = new FVRLoadedRound(), d = new FVRLoadedRound();
        FVRFireArmMagazine tube = Shotgun(a, b, c).Magazine;
        // Rounds present at the start are left in their slots and nothing is shown.
        Frames(0.1f);
        Assert.Equal(new[] { a, b, c }, new List<FVRLoadedRound>(tube.LoadedRounds).GetRange(0, 3));
        Assert.Empty(tube.DisplayedRounds);

        // A falling count, as when a round is taken out, adds nothing to the shown rounds.
        tube.m_numRounds = 1;
        Frames(Dt);
        Assert.Empty(tube.DisplayedRounds);

        // Two shells land in slots 1 and 2 in the same frame; both are taken in slot order, so the
        // later d ends up in front: d, c, a.
        Insert(tube, c);
        Insert(tube, d);
        Frames(Dt);
        Assert.Equal(new[] { d, c, a }, tube.DisplayedRounds);
    }
}
