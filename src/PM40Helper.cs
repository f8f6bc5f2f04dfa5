/*
 * Gates the tube-fed shotgun's reload trigger collider by handle position and reorders newly added
 * rounds in its magazine array. Start resolves unset references, applies the collider state once
 * and records the round count, and only then sets the flag that lets Update run. On each frame
 * Update checks the collider against five per-position flags. When queue feeding is on, it
 * compares the round count with the last one seen and moves each added round to index 0.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Helper script to dynamically configure the reload trigger collider state based on the
/// tube-fed shotgun handle position (Forward, Forward-To-Mid, Locked, Locked-To-Rear, Rear),
/// and to enforce First-In, First-Out (FIFO) shell queue physics by rearranging inserted
/// rounds to the front/index 0 of the magazine array.
/// </summary>
public class PM40Helper : MonoBehaviour
{
    [Tooltip("Reference to the TubeFedShotgun component.")]
    public TubeFedShotgun Shotgun;

    [Tooltip("Reference to the TubeFedShotgunHandle component.")]
    public TubeFedShotgunHandle Handle;

    [Tooltip("Reference to the internal magazine containing the loaded rounds.")]
    public FVRFireArmMagazine Magazine;

    [Tooltip("Reference to the reload trigger Collider that will be enabled or disabled.")]
    public Collider ReloadTriggerCollider;
    
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If true, loading rounds into the magazine tube is permitted when the handle is at the Forward position.")]
    public bool AllowLoadingWhenForward = true;

    [Tooltip("If true, loading rounds into the magazine tube is permitted when the handle is between Forward and Locked.")]
    public bool AllowLoadingWhenForwardToMid = false;

    [Tooltip("If true, loading rounds into the magazine tube is permitted when the handle is at the Locked position.")]
    public bool AllowLoadingWhenLocked = false;

    [Tooltip("If true, loading rounds into the magazine tube is permitted when the handle is between Locked and Rear.")]
    public bool AllowLoadingWhenLockedToRear = false;

    [Tooltip("If true, loading rounds into the magazine tube is permitted when the handle is at the Rear position.")]
    public bool AllowLoadingWhenRear = false;

    [Tooltip("If true, newly inserted rounds are shifted to index 0 so rounds feed in First-In, First-Out (FIFO) queue order.")]
    public bool EnableQueueFeed = true;

    /// <summary>
    /// This is the round count from the previous check, and the difference to the current count is
    /// how many rounds were added since.
    /// </summary>
    private int m_lastRoundCount = 0;
    /// <summary>
    /// This keeps Update idle until Start has set m_lastRoundCount, so rounds present at start are
    /// not treated as newly inserted.
    /// </summary>
    private bool m_wasInitialized = false;

    public void Awake()
    {
        ResolveReferences();
    }

    public void Start()
    {
        // ResolveReferences only fills fields that are still null, so a second call after Awake
        // keeps inspector assignments and does no harm.
        ResolveReferences();
        UpdateReloadTriggerState();

        if (Magazine != null)
        {
            m_lastRoundCount = Magazine.m_numRounds;
        }

        m_wasInitialized = true;
    }

    public void Update()
    {
        if (!m_wasInitialized) return;

        UpdateReloadTriggerState();

        if (EnableQueueFeed)
        {
            UpdateQueueFeed();
        }
    }

    private void ResolveReferences()
    {
        if (Shotgun == null)
        {
            // Only this GameObject is searched. If nothing is found, the other fields keep their
            // inspector values, and methods that need a null field return early.
            Shotgun = GetComponent<TubeFedShotgun>();
        }

        if (Shotgun != null)
        {
            if (Handle == null)
            {
                Handle = Shotgun.Handle;
            }

            if (Magazine == null)
            {
                Magazine = Shotgun.Magazine;
            }

            if (ReloadTriggerCollider == null && Shotgun.ReloadTriggerWell != null)
            {
                ReloadTriggerCollider = Shotgun.ReloadTriggerWell.GetComponent<Collider>();
            }
        }
    }

    private void UpdateReloadTriggerState()
    {
        if (ReloadTriggerCollider == null || Handle == null) return;

        // A position not matched below leaves this false, so the collider gets disabled.
        bool allowLoading = false;
        TubeFedShotgunHandle.BoltPos pos = Handle.CurPos;

        if (pos == TubeFedShotgunHandle.BoltPos.Forward)
        {
            allowLoading = AllowLoadingWhenForward;
        }
        else if (pos == TubeFedShotgunHandle.BoltPos.ForwardToMid)
        {
            allowLoading = AllowLoadingWhenForwardToMid;
        }
        else if (pos == TubeFedShotgunHandle.BoltPos.Locked)
        {
            allowLoading = AllowLoadingWhenLocked;
        }
        else if (pos == TubeFedShotgunHandle.BoltPos.LockedToRear)
        {
            allowLoading = AllowLoadingWhenLockedToRear;
        }
        else if (pos == TubeFedShotgunHandle.BoltPos.Rear)
        {
            allowLoading = AllowLoadingWhenRear;
        }

        // The write and the log happen only on a change, so the message appears once per
        // transition rather than on every frame.
        if (ReloadTriggerCollider.enabled != allowLoading)
        {
            ReloadTriggerCollider.enabled = allowLoading;

            if (EnableDebugLogging)
            {
                Debug.Log($"[PM40Helper] Reload trigger collider enabled set to: {allowLoading} at handle position: {pos}");
            }
        }
    }

    private void UpdateQueueFeed()
    {
        if (Magazine == null || Magazine.LoadedRounds == null) return;

        int currentCount = Magazine.m_numRounds;

        // Detect if new rounds have been inserted into the tube
        if (currentCount > m_lastRoundCount)
        {
            // With 2 rounds last frame and 4 now, addedCount is 2, and the rounds at indices 2 and
            // 3 are moved in turn.
            int addedCount = currentCount - m_lastRoundCount;

            for (int i = 0; i < addedCount; i++)
            {
                int newRoundIndex = m_lastRoundCount + i;
                // This stops if the count runs past the array length, so no index beyond the end
                // is read.
                if (newRoundIndex >= Magazine.LoadedRounds.Length) break;

                // The newly inserted round sits at the end of the array
                FVRLoadedRound newRound = Magazine.LoadedRounds[newRoundIndex];

                // Shift all existing rounds closer to head by one index
                for (int j = newRoundIndex; j > 0; j--)
                {
                    // The copy goes from the top down so each slot is copied before it is
                    // overwritten, and newRound was saved first because its slot is the first one
                    // overwritten. Trace: [A,B,C,D] with last count 2 becomes [C,A,B,D] and then
                    // [D,C,A,B], so the latest added round ends at index 0.
                    Magazine.LoadedRounds[j] = Magazine.LoadedRounds[j - 1];
                }

                // Place the newly inserted shell at index 0 (the front/head of the feed queue)
                Magazine.LoadedRounds[0] = newRound;
            }

            // Refresh visual round displays on the magazine/tube to match realistic queue sorting
            Magazine.UpdateBulletDisplay();

            if (EnableDebugLogging)
            {
                Debug.Log($"[PM40Helper] Reordered {addedCount} newly inserted round(s) to FIFO queue order. Total rounds: {currentCount}");
            }
        }

        // This is updated on every call, so a drop in count only lowers the baseline and reorders
        // nothing.
        m_lastRoundCount = currentCount;
    }
}
