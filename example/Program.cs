// The mod's start. Does BepInEx's part (the plugin on a GameObject) and the game's part: one scene
// with each component on stand-in objects wired as a prefab would be, frames, and the player's and
// the game's moves (a hand pulls the ripcord, a gun fires, shells go in, an AI sighting).
using System;
using System.Linq;
using FistVR;
using Melvelin.CARV2_Rifle;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// One frame of simulated time; Frames(60) advances Time.time by one second.
    /// </summary>
    private const float FrameTime = 1f / 60f;

    /// <summary>
    /// Runs the three scenes in turn without Engine.Reset, so their objects stay in Engine.Objects
    /// and Time.time keeps counting from one scene into the next.
    /// </summary>
    public static void Main()
    {
        // The new object is active, so AddComponent runs the plugin's Awake at once, and anything
        // it registers is already in RegisteredBundles for the loop below.
        new GameObject("BepInEx").AddComponent<CARV2_RiflePlugin>();
        foreach (string bundle in OtherLoader.OtherLoader.RegisteredBundles)
        {
            Console.WriteLine("Bundle registered: " + bundle);
        }

        Rifle();
        Shotgun();
        Sentry();
    }

    private static void Rifle()
    {
        // Built inactive so that the fields are wired before Awake, as in a prefab.
        GameObject root = new GameObject("CARV2 rifle");
        // While the root is inactive, AddComponent skips Awake on it and on every child made by
        // Child, because none of them is active in the hierarchy.
        root.SetActive(false);
        ClosedBoltWeapon gun = root.AddComponent<ClosedBoltWeapon>();
        gun.HasActiveShoulderStock = true;
        gun.StockPos = Child(root, "StockPos", new Vector3(0f, 0f, -0.4f)).transform;
        // The shoulder-stock state set just above is already in place when this component wakes at
        // SetActive(true).
        root.AddComponent<AttachableStockFix>();
        gun.Bolt = Child(root, "Bolt", Vector3.zero).AddComponent<ClosedBolt>();
        // With the root at the origin, the cord exit sits at (0, 0, -0.1); the hand positions
        // below are offsets from it.
        Transform cordExit = Child(root, "CordExit", new Vector3(0f, 0f, -0.1f)).transform;
        ClosedBoltRipcordHandle handle = Child(root, "Ripcord", Vector3.zero).AddComponent<ClosedBoltRipcordHandle>();
        handle.Weapon = gun;
        handle.BasePoint = cordExit;
        handle.Cable = Child(root, "Cable", Vector3.zero).transform;
        // The cable's z scale is printed as its length in metres after the long pull, so it starts
        // at almost nothing.
        handle.Cable.localScale = new Vector3(0.01f, 0.01f, 0.0001f);
        Transform sprocket = Child(root, "Sprocket", Vector3.zero).transform;
        sprocket.gameObject.AddComponent<ClosedBoltTransformRatchet>().Weapon = gun;
        Transform hammer = Child(root, "Hammer", Vector3.zero).transform;
        root.AddComponent<PartRecoilImpulse>().Parts.Add(new PartRecoilImpulse.RecoilPart { Piece = hammer });
        GameObject stock = Child(root, "Folding stock", Vector3.zero);
        FVRFireArmAttachment attachment = stock.AddComponent<FVRFireArmAttachment>();
        stock.AddComponent<AttachableStock>().Attachment = attachment;
        // Activation wakes the root's components first, then the children's in the order they were
        // made; the next frame runs each behaviour's Start and then its Update.
        root.SetActive(true);
        Frames(1);

        // The game mounts a stock, which takes over the stock state, then takes it off again.
        attachment.curMount = Child(root, "Stock mount", Vector3.zero).AddComponent<FVRFireArmAttachmentMount>();
        gun.StockPos = stock.transform;
        Frames(1);
        attachment.curMount = null;
        gun.HasActiveShoulderStock = false;
        gun.StockPos = null;
        Frames(1);
        // StockPos.gameObject is read here, so this line throws unless a component set StockPos
        // again during the frame above.
        Console.WriteLine("Stock fix: stock taken off, shoulder stock " + gun.HasActiveShoulderStock + " at " + gun.StockPos.gameObject.name);

        FVRViveHand hand = new FVRViveHand();
        // The hand points up and sits straight behind the cord exit, 0.175 m out, at z -0.275.
        hand.Input.Forward = Vector3.up;
        hand.Input.Pos = cordExit.position + new Vector3(0f, 0f, -0.175f);
        // BeginInteraction marks the handle held, so from the next frame Update also calls its
        // UpdateInteraction with this hand.
        handle.BeginInteraction(hand);
        Frames(1);
        Console.WriteLine("Ripcord: " + gun.PlayedAudioEvents.Last() + "; a 0.175 m pull puts the bolt at "
            + (1f - gun.Bolt.GetBoltLerpBetweenRearAndFore()).ToString("F2") + " of its travel, the handle "
            + Vector3.Distance(handle.transform.position, cordExit.position).ToString("F3") + " m out");
        // The bolt clamps the lerp it is given, so however far the hand goes, CurPos can at most
        // reach Rear.
        hand.Input.Pos = cordExit.position + new Vector3(0f, 0f, -0.6f);
        Frames(1);
        Console.WriteLine("Ripcord: a 0.6 m pull takes the bolt to " + gun.Bolt.CurPos + ", cable " + handle.Cable.localScale.z.ToString("F2") + " m");
        handle.EndInteraction(hand);
        Frames(30);
        Console.WriteLine("Ripcord: released, " + gun.PlayedAudioEvents.Last() + "; the bolt is " + gun.Bolt.CurPos
            + ", the handle " + Vector3.Distance(handle.transform.position, cordExit.position).ToString("F3") + " m out");
        Console.WriteLine("Ratchet: one bolt cycle turned the sprocket to " + sprocket.localEulerAngles.z.ToString("F1") + " degrees");

        GM.CurrentSceneSettings.OnShotFired(gun);
        Console.Write("Recoil: a shot kicks the hammer to " + hammer.localEulerAngles.x.ToString("F1") + " degrees");
        Frames(30);
        Console.WriteLine(", half a second later it rests at " + hammer.localEulerAngles.x.ToString("F1"));
    }

    private static void Shotgun()
    {
        GameObject root = new GameObject("PM40");
        root.SetActive(false);
        TubeFedShotgun shotgun = root.AddComponent<TubeFedShotgun>();
        shotgun.Handle = Child(root, "Pump", Vector3.zero).AddComponent<TubeFedShotgunHandle>();
        shotgun.Magazine = Child(root, "Tube", Vector3.zero).AddComponent<FVRFireArmMagazine>();
        // The reload trigger's collider sits 5 m below the gun; its enabled flag is what the
        // printouts read.
        shotgun.ReloadTriggerWell = Child(root, "Reload trigger", new Vector3(0f, -5f, 0f));
        Collider trigger = shotgun.ReloadTriggerWell.AddComponent<Collider>();
        // Four distinct shells, so each displayed round maps back to one letter by its index in
        // this array.
        FVRLoadedRound[] shells = { new FVRLoadedRound(), new FVRLoadedRound(), new FVRLoadedRound(), new FVRLoadedRound() };
        // Room for six rounds; a seventh Insert would throw IndexOutOfRangeException.
        shotgun.Magazine.LoadedRounds = new FVRLoadedRound[6];
        Insert(shotgun.Magazine, shells[0]);
        Insert(shotgun.Magazine, shells[1]);
        root.AddComponent<PM40Helper>();
        root.SetActive(true);
        Frames(1);
        Console.Write("PM40: reload trigger enabled with the pump Forward: " + trigger.enabled);
        shotgun.Handle.CurPos = TubeFedShotgunHandle.BoltPos.Rear;
        Frames(1);
        Console.WriteLine(", at Rear: " + trigger.enabled);

        // The third and fourth shells go in one frame apart, so the helper gets a frame after each
        // insert.
        Insert(shotgun.Magazine, shells[2]);
        Frames(1);
        Insert(shotgun.Magazine, shells[3]);
        Frames(1);
        // DisplayedRounds changes only when UpdateBulletDisplay runs, so this reads what was last
        // shown; a round not in shells would give IndexOf -1 and throw.
        string order = new string(shotgun.Magazine.DisplayedRounds.Select(r => "ABCD"[Array.IndexOf(shells, r)]).ToArray());
        Console.WriteLine("PM40: tube A,B plus C then D feeds as " + string.Join(",", order.ToCharArray()));
    }

    private static void Sentry()
    {
        GameObject root = new GameObject("Sentry");
        root.SetActive(false);
        root.AddComponent<FVRPhysicalObject>();
        SimplifiedSentryGun sentry = root.AddComponent<SimplifiedSentryGun>();
        sentry.EnableDebugLogging = true;
        Child(root, "AI entity", Vector3.zero).AddComponent<AIEntity>();
        sentry.YawTransform = Child(root, "Yaw", new Vector3(0f, 0.5f, 0f)).transform;
        sentry.PitchTransform = Child(sentry.YawTransform.gameObject, "Pitch", Vector3.zero).transform;
        sentry.Muzzles.Add(Child(sentry.PitchTransform.gameObject, "Muzzle", new Vector3(0f, 0f, 0.5f)).transform);
        sentry.EjectionPort = Child(sentry.PitchTransform.gameObject, "Port", Vector3.zero).transform;
        // AM.Instance is never set in this run, so the sentry is given its own projectile prefab
        // instead of the ammo catalogue.
        sentry.UseAmmoCatalog = false;
        sentry.CustomProjectilePrefab = new GameObject("Bullet");
        // Kept inactive, the prefab's own projectile never updates and is left out of the shot
        // count; Instantiate makes each copy active.
        sentry.CustomProjectilePrefab.SetActive(false);
        sentry.CustomProjectilePrefab.AddComponent<BallisticProjectile>();
        sentry.CurrentAmmo = 50;
        AIEntity hostile = new GameObject("Hostile").AddComponent<AIEntity>();
        hostile.IFFCode = 1;
        hostile.transform.position = new Vector3(3f, 0.5f, 10f);
        root.SetActive(true);
        Frames(120);

        // The sentry's AI entity sees the hostile for two seconds, then loses it.
        for (int i = 0; i < 120; i++)
        {
            // Each event carries the hostile and its current position to the sentry entity's
            // AIEventReceiveEvent subscribers.
            sentry.Entity.ReceiveEvent(new AIEvent(hostile, (AIEvent.AIEType)1, hostile.transform.position));
            Frames(1);
        }
        // Counts live projectiles: every active object with a BallisticProjectile, which leaves
        // out the inactive prefab and any copy already destroyed.
        int shots = Engine.Objects.Count(go => go.activeSelf && go.GetComponent<BallisticProjectile>() != null);
        Console.WriteLine("Sentry: fired " + shots + " shots at the hostile, " + sentry.CurrentAmmo + " rounds left");
        Frames(240);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        // SetParent keeps the world pose of the new object, which is at the origin, so the local
        // position is set only after parenting.
        child.transform.SetParent(parent.transform);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static void Insert(FVRFireArmMagazine magazine, FVRLoadedRound round)
    {
        // Writes at the next free index and counts the round, as the host inserts one; the array
        // must have room.
        magazine.LoadedRounds[magazine.m_numRounds++] = round;
    }

    private static void Frames(int count)
    {
        // Each step advances Time.time by FrameTime and runs Start, Update and the destroys that
        // have come due once.
        for (int i = 0; i < count; i++)
        {
            Engine.Step(FrameTime);
        }
    }
}
