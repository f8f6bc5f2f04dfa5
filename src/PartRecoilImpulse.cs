/*
 * Drives a list of parts through a recoil motion whenever the parent firearm fires. Awake
 * subscribes to the scene's shot-fired event and OnDestroy unsubscribes. Start caches the nearest
 * FVRFireArm on this object or its parents and poses every part at rest. A shot from that firearm
 * sets each part's lerp to its clamped strength, Update eases it back to zero, and ApplyToPart
 * turns the lerp into a rotation or position on one local axis.
 */
using FistVR;
using System;
using System.Collections.Generic;
using UnityEngine;

public class PartRecoilImpulse : MonoBehaviour
{
    [Serializable]
    public class RecoilPart
    {
        public Transform Piece;
        public ImpulseMode Mode = ImpulseMode.Rotation;
        public ImpulseAxis Axis = ImpulseAxis.X;
        public Vector2 Range = new Vector2(0f, 45f);
        public float ReturnSpeed = 5f;
        public float ImpulseStrength = 1f;

        /// <summary>
        /// This is not serialized, so it starts at zero and every part begins at Range.x.
        /// </summary>
        [NonSerialized]
        public float CurrentLerp = 0f;
    }

    public enum ImpulseMode
    {
        Rotation,
        Translation
    }

    public enum ImpulseAxis
    {
        X,
        Y,
        Z
    }

    [Header("Parts")]
    public List<RecoilPart> Parts = new List<RecoilPart>();

    private FVRFireArm m_firearm;

    private void Awake()
    {
        GM.CurrentSceneSettings.ShotFiredEvent += OnShotFired;
    }

    private void OnDestroy()
    {
        if (GM.CurrentSceneSettings != null) GM.CurrentSceneSettings.ShotFiredEvent -= OnShotFired;
    }

    private void Start()
    {
        // Cache the firearm reference (searching up in parents if needed)
        m_firearm = GetComponentInParent<FVRFireArm>();
        // If no firearm is found, m_firearm stays null, and OnShotFired only continues for a
        // firearm argument equal to it.
        if (m_firearm == null) Debug.LogWarning("[PartRecoilImpulse] No FVRFireArm found in parent hierarchy.", this);

        // Apply initial resting state over the defined range
        for (int i = 0; i < Parts.Count; i++) ApplyToPart(Parts[i]);
    }

    private void OnShotFired(FVRFireArm firearm)
    {
        // Every instance receives every shot in the scene, so this limits the motion to the owning
        // gun.
        if (firearm != m_firearm) return;

        // Trigger fresh high-impulse recoil spike
        for (int i = 0; i < Parts.Count; i++)
        {
            // Strength is clamped to the range 0 to 1, so values above 1 still peak at Range.y. A
            // strength of 0.5 with Range (0,45) peaks at 22.5.
            Parts[i].CurrentLerp = Mathf.Clamp01(Parts[i].ImpulseStrength);
            ApplyToPart(Parts[i]);
        }
    }

    private void Update()
    {
        // Smooth recoil-recovery lerp mechanics
        for (int i = 0; i < Parts.Count; i++)
        {
            RecoilPart part = Parts[i];
            if (part.CurrentLerp > 0f)
            {
                // The step scales with deltaTime, so a ReturnSpeed of 5 brings a lerp of 1 back to
                // 0 in 0.2 seconds at any frame rate.
                part.CurrentLerp = Mathf.MoveTowards(part.CurrentLerp, 0f, Time.deltaTime * part.ReturnSpeed);
                ApplyToPart(part);
            }
        }
    }

    private void ApplyToPart(RecoilPart part)
    {
        if (part.Piece == null) return;

        // Interpolate along the configured Vector2 range (Min = rest, Max = peak)
        float val = Mathf.Lerp(part.Range.x, part.Range.y, part.CurrentLerp);

        if (part.Mode == ImpulseMode.Rotation)
        {
            Vector3 euler = part.Piece.localEulerAngles;
            if (part.Axis == ImpulseAxis.X) euler.x = val;
            else if (part.Axis == ImpulseAxis.Y) euler.y = val;
            else euler.z = val;
            part.Piece.localEulerAngles = euler;
        }
        else
        {
            Vector3 pos = part.Piece.localPosition;
            if (part.Axis == ImpulseAxis.X) pos.x = val;
            else if (part.Axis == ImpulseAxis.Y) pos.y = val;
            else pos.z = val;
            part.Piece.localPosition = pos;
        }
    }
}
