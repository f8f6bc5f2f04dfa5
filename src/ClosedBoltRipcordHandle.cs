using FistVR;
using System.Linq;
using UnityEngine;

/// <summary>
/// Pull cord that drives a ClosedBoltWeapon's bolt. While held, the bolt follows the pull distance.
/// Once released, the handle follows the bolt.
/// </summary>
public class ClosedBoltRipcordHandle : FVRInteractiveObject
{
    [Tooltip("Reference to the main weapon script. Make sure HasHandle is set to FALSE on the ClosedBoltWeapon component.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("The static point on the weapon receiver where the ripcord cable exits.")]
    public Transform BasePoint;

    [Tooltip("The visual cable mesh. Pivot must be at the base, facing down positive Z.")]
    public Transform Cable;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("The maximum distance in meters the cable can be pulled out to fully cycle the bolt.")]
    public float MaxPullLength = 0.35f;

    [Tooltip("Positional grip offset adjustment along the pull vector.")]
    public float GripOffset = 0.05f;

    private Vector3 m_baseCableScale;
    private float m_curCableLength;
    private Vector3 m_dirToHand = Vector3.zero;

    public override void Awake()
    {
        base.Awake();

        if (Cable != null)
        {
            // Base scale is captured once so the cable keeps its authored X and Y thickness while
            // only Z is stretched.
            m_baseCableScale = Cable.localScale;
        }
        else if (EnableDebugLogging)
        {
            Debug.LogError("[ClosedBoltRipcordHandle] Cable transform reference is missing!");
        }

        // Missing references are only logged when debugging is on; the update methods then return
        // early.
        if (BasePoint == null && EnableDebugLogging)
        {
            Debug.LogError("[ClosedBoltRipcordHandle] BasePoint transform reference is missing!");
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        if (Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.HandleGrab, 1.0f);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[ClosedBoltRipcordHandle] Handle grabbed.");
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (BasePoint == null || Weapon == null || Weapon.Bolt == null)
        {
            return;
        }

        // Compute pull direction vector from base point to hand position
        m_dirToHand = hand.Input.Pos - BasePoint.position;

        // Clamp the pull vector maximum distance
        m_dirToHand = Vector3.ClampMagnitude(m_dirToHand, MaxPullLength);

        // Cable visual calculation
        m_curCableLength = m_dirToHand.magnitude;
        // ClampMagnitude keeps the length at or below MaxPullLength, so lerp is 0..1. With 0.35, a
        // hand 0.175 m from BasePoint gives 0.5. MaxPullLength must stay above zero for this
        // ratio.
        float lerp = Mathf.Clamp01(m_curCableLength / MaxPullLength);

        // Update bolt handle positional lerp state
        Weapon.Bolt.UpdateHandleHeldState(true, lerp);

        // Calculate the positional grip offset, ensuring it does not exit the pull vector
        float handleVisualLength = Mathf.Clamp(m_curCableLength - GripOffset, 0.01f, m_curCableLength);
        // The handle sits GripOffset short of the hand along the cord, never closer than 0.01 m. A
        // 0.2 m pull with 0.05 offset places it at 0.15 m. A zero pull vector normalizes to zero
        // and leaves it at BasePoint.
        transform.position = BasePoint.position + m_dirToHand.normalized * handleVisualLength;

        // Rotate the handle visual mesh to orient with the cable vector
        transform.rotation = Quaternion.LookRotation(m_dirToHand, -hand.Input.Forward);

        // Update the cable mesh scale and rotation
        UpdateCableVisuals();
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        if (Weapon != null && Weapon.Bolt != null)
        {
            Weapon.Bolt.UpdateHandleHeldState(false, 0f);

            // Play bolt release audio on release
            if (!Weapon.Bolt.IsBoltLocked())
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.BoltRelease, 1.0f);
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[ClosedBoltRipcordHandle] Handle released.");
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (BasePoint == null || Weapon == null || Weapon.Bolt == null)
        {
            return;
        }

        // When not held, the handle is placed from the bolt's state, so the cord retracts as the
        // bolt returns. A bolt lerp of 1 (fore) gives length 0, and 0.5 gives 0.175 m with the
        // default MaxPullLength.
        if (!IsHeld)
        {
            // Synchronize handle with the bolt mechanism's resting state interpolation
            float lerp = Weapon.Bolt.GetBoltLerpBetweenRearAndFore();

            // Interpolate cable length (0 when forward, MaxPullLength when rear)
            float targetLength = Mathf.Lerp(MaxPullLength, 0f, lerp);

            // Calculate pull direction (fallback to receiver reverse forward vector)
            Vector3 pullDir = m_dirToHand.magnitude > 0.001f ? m_dirToHand.normalized : -BasePoint.forward;

            // Set the handle visual position along the cable vector
            if (targetLength > 0.002f)
            {
                // Retracts along the last held pull direction. Before the first grab m_dirToHand
                // is zero, so -BasePoint.forward is used.
                transform.position = BasePoint.position + pullDir * targetLength;
                transform.rotation = BasePoint.rotation;
            }
            else
            {
                // Within 2 mm the handle snaps fully home.
                transform.position = BasePoint.position;
                transform.rotation = BasePoint.rotation;
            }

            UpdateCableVisuals();
        }
    }

    private void UpdateCableVisuals()
    {
        if (Cable == null || BasePoint == null)
        {
            return;
        }

        // Direction from base anchor point to handle position
        Vector3 cableVector = transform.position - BasePoint.position;
        float dist = cableVector.magnitude;

        // Below 1 mm the cable is collapsed instead of oriented, since LookRotation has no
        // direction for a near-zero vector.
        if (dist > 0.001f)
        {
            // Anchor cable transform to base point
            Cable.position = BasePoint.position;

            // Orient cable mesh (pivot at base, facing down positive Z)
            Cable.rotation = Quaternion.LookRotation(cableVector, BasePoint.up);

            // Scale along local Z by the distance, keeping X and Y constant
            Cable.localScale = new Vector3(m_baseCableScale.x, m_baseCableScale.y, dist);
        }
        else
        {
            // Collapse cable when closed
            Cable.localScale = new Vector3(m_baseCableScale.x, m_baseCableScale.y, 0.0001f);
        }
    }
}
