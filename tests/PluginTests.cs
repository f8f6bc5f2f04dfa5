/*
 * Checks that starting the mod's plugin registers exactly one asset bundle, named carv_rifle_cod,
 * found in the folder that holds the mod's own assembly.
 */
using System.IO;
using Melvelin.CARV2_Rifle;
using UnityEngine;
using Xunit;

public class PluginTests : SceneTest
{
    [Fact]
    public void Awake_RegistersTheBundleFromBesideTheModsAssembly()
    {
        // The registry is static, so it is emptied first so that the exact-match assert below only
        // sees what this Awake adds.
        OtherLoader.OtherLoader.RegisteredBundles.Clear();

        new GameObject("BepInEx").AddComponent<CARV2_RiflePlugin>();

        string folder = Path.GetDirectoryName(typeof(CARV2_RiflePlugin).Assembly.Location);
        Assert.Equal(new[] { Path.Combine(folder, "carv_rifle_cod") }, OtherLoader.OtherLoader.RegisteredBundles);
    }
}
