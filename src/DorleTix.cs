/*
 * Loads the plugin's statue asset bundle from an embedded resource at startup and hands it to
 * RelicRegistrar once Jotunn reports that prefabs are registered. Also defines the per-relic
 * registration record and how a layout maps to comfort.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DorleTix
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("syrino.currency")]
    public class DorleTix : BaseUnityPlugin
    {
        public const string PluginGUID = "Syrino.RelicsStatues";
        public const string PluginName = "DorleTix";
        public const string PluginVersion = "1.0.1";

        private AssetBundle statuesBundle;

        /// <summary>
        /// Config and piece categories are set up first. If no matching resource exists, the stream
        /// is null, or the bundle fails to load, Awake returns without subscribing, so no relic is
        /// registered.
        /// </summary>
        private void Awake()
        {
            RelicRegistrar.InitConfig(Config);

            // Pre-create any custom piece categories BEFORE prefabs register.
            foreach (string category in RelicRegistrar.GetAllCategories())
            {
                PieceManager.Instance.AddPieceCategory(category);
            }

            Assembly asm = Assembly.GetExecutingAssembly();
            // The bundle is the first embedded resource whose name contains "syrinostatues",
            // ignoring case. If none matches, the plugin registers nothing.
            string bundleResourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(r => r.ToLowerInvariant().Contains("syrinostatues"));

            if (string.IsNullOrEmpty(bundleResourceName))
            {
                return;
            }

            using (Stream s = asm.GetManifestResourceStream(bundleResourceName))
            {
                if (s == null) { return; }
                // The resource stream is copied into memory because AssetBundle.LoadFromMemory
                // takes a byte array.
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    statuesBundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
            }

            if (statuesBundle == null)
            {
                return;
            }

            PrefabManager.OnPrefabsRegistered += RegisterNow;
        }

        /// <summary>
        /// Unsubscribes after the first run, so the relics are registered only once even if the
        /// event fires again.
        /// </summary>
        private void RegisterNow()
        {
            if (statuesBundle == null) { return; }
            RelicRegistrar.RegisterAllRelics(statuesBundle);
            PrefabManager.OnPrefabsRegistered -= RegisterNow;
        }
    }

    /// <summary>
    /// Elevated pieces, the thrones and busts, count toward comfort; Standard pieces do not.
    /// </summary>
    public enum RelicLayout
    {
        Standard,
        Elevated
    }

    /// <summary>
    /// Plain record for one relic: its prefab name in the bundle, display text, build requirements,
    /// description and comfort value.
    /// </summary>
    public class RelicRegistration
    {
        public string PrefabName;
        public string DisplayName;
        public RequirementConfig[] Requirements;
        public string Description;
        public int Comfort;

        public RelicRegistration(string prefab, string display, RequirementConfig[] reqs, string desc, int comfort = 0)
        {
            PrefabName = prefab;
            DisplayName = display;
            Requirements = reqs;
            Description = desc;
            Comfort = comfort;
        }

        /// <summary>
        /// Maps layout to comfort, where Elevated gives 1 and Standard gives 0; for example,
        /// passing RelicLayout.Elevated gives the same result as passing comfort 1.
        /// </summary>
        public RelicRegistration(string prefab, string display, RequirementConfig[] reqs, string desc, RelicLayout layout)
            : this(prefab, display, reqs, desc, layout == RelicLayout.Elevated ? 1 : 0)
        {
        }
    }
}
