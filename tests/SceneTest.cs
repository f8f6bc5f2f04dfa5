using System;
using FistVR;
using UnityEngine;
using Xunit;

// The stand-in engine is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts each test from an empty scene and plays the host's part.
/// </summary>
public abstract class SceneTest
{
    protected const float Dt = 0.02f;

    protected SceneTest()
    {
        Engine.Reset();
        SM.PlayedSounds.Clear();
        FXM.MuzzleConfigs.Clear();
        FXM.MuzzleFlashes.Clear();
        AM.Instance = null;
        GM.CurrentPlayerBody = null;
    }

    /// <summary>
    /// A root built inactive, so that fields are wired before Awake as in a prefab.
    /// </summary>
    protected static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    protected static GameObject Child(GameObject parent, string name, float x = 0f, float y = 0f, float z = 0f)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        child.transform.localPosition = new Vector3(x, y, z);
        return child;
    }

    protected static void Frames(float seconds)
    {
        for (int i = (int)Math.Round(seconds / Dt); i > 0; i--)
        {
            Engine.Step(Dt);
        }
    }

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
    {
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
    }
}
