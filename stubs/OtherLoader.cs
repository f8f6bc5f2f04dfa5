// Stand-in for the OtherLoader mod, which cannot be had here: it registers the asset bundles that
// a plugin names, in load order, and keeps their paths where a run can read them. Nothing is
// loaded from the bundles.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;

namespace OtherLoader
{
    public static class OtherLoader
    {
        /// <summary>
        /// Every bundle registered, by path, in load order.
        /// </summary>
        public static readonly List<string> RegisteredBundles = new List<string>();

        private static readonly ManualLogSource s_logger = new ManualLogSource("OtherLoader");

        /// <summary>
        /// Each comma-separated bundle name in the three load lists is looked up in the folder.
        /// </summary>
        public static void RegisterDirectLoad(string folderPath, string guid, string dependancy, string loadFirst, string loadAny, string loadLast)
        {
            foreach (string names in new[] { loadFirst, loadAny, loadLast })
            {
                foreach (string name in names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    string path = Path.Combine(folderPath, name);
                    if (File.Exists(path)) RegisteredBundles.Add(path);
                    else s_logger.LogError("Bundle " + name + " of " + guid + " not found in " + folderPath);
                }
            }
        }
    }
}
