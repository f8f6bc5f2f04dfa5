/*
 * Registers a BepInEx plugin whose Awake stores its logger in a static field and then loads
 * content. LoadAssets applies every Harmony patch in this assembly and passes the assembly's own
 * folder to OtherLoader for direct loading with the string arguments shown.
 */
using BepInEx;
using System.ComponentModel;
using FistVR;
using System.Reflection;
using System.IO;
using Sodalite.Api;
using Sodalite.ModPanel;
using Sodalite.ModPanel.Components;
using Sodalite.Utilities;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using OtherLoader;

namespace Melvelin.CARV2_Rifle
{
    [BepInPlugin("Melvelin.CARV2_Rifle", "CARV2_Rifle", "1.0.0")]
    [BepInDependency("h3vr.otherloader", "1.3.0")]
    [BepInProcess("h3vr.exe")]
    [Description("Built with MeatKit")]
    public class CARV2_RiflePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Logger;
        /// <summary>
        /// This is resolved from the executing assembly, so it follows the folder the plugin DLL
        /// sits in.
        /// </summary>
        private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private void Awake()
        {
            // This is assigned before LoadAssets so that code running during loading can already
            // use Logger.
            Logger = base.Logger;
            LoadAssets();
        }

        private void LoadAssets()
        {
            Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), "Melvelin.CARV2_Rifle");
            OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "Melvelin.CARV2_Rifle", "", "", "carv_rifle_cod", "");
        }
    }
}
