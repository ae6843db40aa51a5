/*
 * Awake keeps the instance for the static log helpers, binds the debug hotkey setting and loads
 * the asset bundle from the Assets folder beside the plug-in's DLL. It then subscribes a
 * XenomorphContent to ContentManager's provider collection, so the game asks for the content
 * later. When the bundle fails to load, an error is logged and nothing is subscribed, so no
 * content is added.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2.ContentManagement;
using UnityEngine;

namespace Xenomorph
{
    // The plug-in: binds the config, loads the asset bundle shipped beside it and hands the content
    // to the game's content loading.
    [BepInPlugin(GUID, "Xenomorph", "1.0.0")]
    public class XenomorphMain : BaseUnityPlugin
    {
        public const string GUID = "com.liam.xenomorph";
        private const string BundleName = "xenomorphassets";

        private static XenomorphMain instance;

        public static ConfigEntry<bool> DebugEvolveHotkey { get; private set; }

        private void Awake()
        {
            instance = this;
            DebugEvolveHotkey = Config.Bind("Debug", "DebugEvolveHotkey", false,
                "Ctrl+Shift+R evolves a Life Cycle body to its next form.");

            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", BundleName);
            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (!bundle)
            {
                LogError("Could not load the asset bundle at " + bundlePath + "; the Xenomorph is not added.");
                return;
            }

            var content = new XenomorphContent(bundle);
            ContentManager.collectContentPackProviders += add => add(content);
        }

        /// <summary>
        /// These helpers drop the message while no instance exists, that is, before Awake has run.
        /// </summary>
        public static void LogInfo(string message)
        {
            if (instance) instance.Logger.LogInfo(message);
        }

        public static void LogWarning(string message)
        {
            if (instance) instance.Logger.LogWarning(message);
        }

        public static void LogError(string message)
        {
            if (instance) instance.Logger.LogError(message);
        }
    }
}
