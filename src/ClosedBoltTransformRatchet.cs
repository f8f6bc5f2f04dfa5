/*
 * Turns a transform about one local axis by a fixed step each time the weapon's closed bolt
 * arrives at its rear position, then eases it toward that target. Awake seeds both the current and
 * target angle from the transform's existing Euler angle so nothing jumps at start, and Update
 * detects the forward-to-rear edge and moves the angle at a capped speed.
 */
using FistVR;
using System.Linq;
using UnityEngine;

public class ClosedBoltTransformRatchet : MonoBehaviour
{
    [Tooltip("Reference to the ClosedBoltWeapon.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("The transform to rotate. If left unassigned, defaults to this GameObject.")]
    public Transform TargetTransform;

    [Tooltip("The local axis around which the sprocket rotates.")]
    public FVRPhysicalObject.Axis Axis = FVRPhysicalObject.Axis.Z;

    [Tooltip("Degrees to advance each time the bolt cycles rearward (e.g., 15 for 15 degrees).")]
    public float AngleStep = 15f;

    [Tooltip("Speed of rotation in degrees per second.")]
    public float RotationSpeed = 360f;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    private float m_currentAngle;
    private float m_targetAngle;
    private bool m_wasAtRear;

    private void Awake()
    {
        if (TargetTransform == null)
        {
            TargetTransform = transform;
        }

        Vector3 euler = TargetTransform.localEulerAngles;
        // X and Y read their own Euler component; any other Axis value, including Z, falls through
        // to z.
        if (Axis == FVRPhysicalObject.Axis.X)
        {
            m_currentAngle = euler.x;
        }
        else if (Axis == FVRPhysicalObject.Axis.Y)
        {
            m_currentAngle = euler.y;
        }
        else
        {
            m_currentAngle = euler.z;
        }
        m_targetAngle = m_currentAngle;
    }

    private void Update()
    {
        if (Weapon == null || Weapon.Bolt == null || TargetTransform == null)
        {
            return;
        }

        // Only the exact Rear state counts; any other bolt position reads as not at rear.
        bool isAtRear = (Weapon.Bolt.CurPos == ClosedBolt.BoltPos.Rear);

        // Detect straight-edge transition from forward to rear
        if (isAtRear && !m_wasAtRear)
        {
            // This runs once per arrival, because holding the bolt back keeps m_wasAtRear true.
            // Two cycles at the default 15 give a target 30 degrees past the start angle.
            m_targetAngle += AngleStep;

            if (EnableDebugLogging)
            {
                Debug.Log($"[ClosedBoltTransformRatchet] Bolt reached rear. Target angle advanced to: {m_targetAngle}");
            }
        }
        // This is stored on every frame, not only at rear, so the next arrival after the bolt
        // leaves is detected again.
        m_wasAtRear = isAtRear;

        // Smoothly lerp current angle toward the target angle
        if (Mathf.Abs(m_currentAngle - m_targetAngle) > 0.001f)
        {
            // MoveTowards never overshoots the target. At 360 degrees per second and 1/90 second
            // frames it moves 4 degrees a frame, so a 15 degree step takes four frames.
            m_currentAngle = Mathf.MoveTowards(m_currentAngle, m_targetAngle, RotationSpeed * Time.deltaTime);

            // Only the chosen component is replaced, and the other two are read back from the
            // transform on each pass.
            Vector3 euler = TargetTransform.localEulerAngles;
            if (Axis == FVRPhysicalObject.Axis.X)
            {
                euler.x = m_currentAngle;
            }
            else if (Axis == FVRPhysicalObject.Axis.Y)
            {
                euler.y = m_currentAngle;
            }
            else
            {
                euler.z = m_currentAngle;
            }
            TargetTransform.localEulerAngles = euler;
        }
    }
}
