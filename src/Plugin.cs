/*
 * Loads an asset bundle embedded in the plugin assembly and registers a fixed list of statue
 * prefabs as hammer build pieces through Jotunn. Awake binds the configuration first, then reads
 * the bundle bytes, adds the build-menu tab and registers each entry of AllRegistrations. For each
 * entry the code prepares the prefab in place: it adds network, piece and wear components, sets
 * comfort groups and sound effects, and attaches interaction components to the three animated
 * statues. Recipes and the tab name come from config entries that InitConfig must bind before
 * registration, otherwise the hard-coded defaults apply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DorleTix
{
    /// <summary>
    /// The three constants below feed the BepInEx plugin identity, and the dependency attribute
    /// makes BepInEx load Jotunn before this plugin.
    /// </summary>
    [BepInPlugin(DorleTixPlugin.PluginGuid, DorleTixPlugin.PluginName, DorleTixPlugin.PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(
        CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.Minor      // Only the Minor value of the version number is matched
    )]
    public class DorleTixPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "welderel.DorleTix";
        public const string PluginName = "DorleTix";
        public const string PluginVersion = "1.0.6";


        /// <summary>
        /// Must match the manifest resource name exactly; GetManifestResourceStream returns null
        /// otherwise, and Awake then logs a warning and stops.
        /// </summary>
        public const string EmbeddedBundleResource = "SyrinoReliscStatues.bundle.syrino_relics";

        /// <summary>
        /// Startup order matters: the config must be bound before the tab name and recipes are read
        /// during registration, and the tab must be added before the pieces that use it.
        /// </summary>
        private void Awake()
        {
            // Binding happens even when the bundle turns out to be missing, so the config file
            // still gets its entries.
            RelicRegistrar.InitConfig(Config);
            Assembly pluginAssembly = Assembly.GetExecutingAssembly();
            // The using block disposes the resource stream once the bytes have been copied out.
            using (Stream stream = pluginAssembly.GetManifestResourceStream(EmbeddedBundleResource))
            {
                if (stream == null)
                {
                    Logger.LogWarning($"Could not find embedded AssetBundle resource '{EmbeddedBundleResource}'.");
                    return;
                }

                // The buffer is sized from the stream length up front, so the loop below fills a
                // single array without resizing.
                byte[] bundleBytes = new byte[stream.Length];
                int totalRead = 0;
                int read;
                // Read may return fewer bytes than requested, so it is called again until it
                // returns 0; once totalRead reaches the length, the requested count is 0 and the
                // loop ends.
                while ((read = stream.Read(bundleBytes, totalRead, bundleBytes.Length - totalRead)) > 0)
                    totalRead += read;

                // If loading returns null, neither the category nor any relic is added, and
                // nothing is logged.
                AssetBundle bundle = AssetBundle.LoadFromMemory(bundleBytes);
                if (bundle != null)
                {
                    // GetAllCategories yields only the configured tab name, so exactly one Hammer
                    // category is added here.
                    foreach (string categoryName in RelicRegistrar.GetAllCategories())
                    {
                        PieceManager.Instance.AddPieceCategory("Hammer", categoryName);
                    }

                    // The success message is logged even if some individual relics were skipped
                    // inside registration.
                    RelicRegistrar.RegisterAllRelics(bundle);
                    Logger.LogInfo("Embedded AssetBundle loaded and registered!");
                }
            }
        }

}

    public static class RelicRegistrar
    {
        /// <summary>
        /// Comfort group values set in RegisterRelic: every prefab ending in _Throne shares the
        /// first value, and each of the two busts gets its own.
        /// </summary>
        private const Piece.ComfortGroup SyrinoThroneComfortGroup = (Piece.ComfortGroup)1381454676;
        private const Piece.ComfortGroup SyrinoWerewolfBustComfortGroup = (Piece.ComfortGroup)1381454679;
        private const Piece.ComfortGroup SyrinoHorseBustComfortGroup = (Piece.ComfortGroup)1381454664;
        /// <summary>
        /// Stays null until InitConfig runs; GetConfiguredHammerTab then falls back to its default.
        /// </summary>
        private static ConfigEntry<string> customHammerTabConfig;
        /// <summary>
        /// Set only after a non-null bundle has been processed, so a call with a null bundle does
        /// not block a later real registration.
        /// </summary>
        private static bool wasAlreadyRegistered = false;
        /// <summary>
        /// Keyed by prefab name, ignoring case. InitConfig fills it and GetConfiguredRequirements
        /// reads it, and a non-empty map also tells InitConfig that binding has already happened.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> recipeConfigs = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One enable flag per rune rock prefab, read by ApplyRuneRockSoundConfig before the prefab
        /// is registered.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> runeRockSoundConfigs = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decides both which sound toggles are bound in the config and which prefabs
        /// ApplyRuneRockSoundConfig may mute.
        /// </summary>
        private static readonly HashSet<string> RuneRockSoundPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RWS_Statue_RuneRock1",
            "RWS_Statue_RuneRock2",
            "RWS_Statue_RuneRock3"
        };
        /// <summary>
        /// Prefabs listed here get the stone hammer placement sound; every other prefab gets the
        /// metal one.
        /// </summary>
        private static readonly HashSet<string> StonePlacementSoundPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RWS_The_White_Throne", "RWS_The_Black_Throne", "RWS_Valkyrie_Statue", "RWS_The_Grey_Throne", "RWS_The_Golden_Throne",
            "RWS_Odin_On_Throne", "RWS_Lion_Statue", "RWS_Horse_Bust", "RWS_Werewolf_Bust", "RWS_Gargoyle_Dog", "RWS_Gargoyle_Statue",
            "RWS_Statue_Dragon", "RWS_Statue_RuneRock1", "RWS_Statue_RuneRock2", "RWS_Statue_RuneRock3", "RWS_Medal_Cthulhu",
            "RWS_Medal_Octopus", "RWS_Medal_Sectarian", "RWS_Statue_Column", "RWS_Statue_Crab", "RWS_Statue_Cthulhu", "RWS_Statue_Demon",
            "RWS_Statue_Fish", "RWS_Statue_Obelisk", "RWS_Statue_Snake"
        };
        /// <summary>
        /// A narrower set than the placement set, so for example RWS_Statue_Column places with the
        /// stone sound but is destroyed with the metal sound.
        /// </summary>
        private static readonly HashSet<string> StoneDestructionSoundPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RWS_The_White_Throne", "RWS_The_Black_Throne", "RWS_Valkyrie_Statue", "RWS_The_Grey_Throne", "RWS_The_Golden_Throne",
            "RWS_Odin_On_Throne", "RWS_Lion_Statue", "RWS_Horse_Bust", "RWS_Werewolf_Bust", "RWS_Gargoyle_Dog", "RWS_Gargoyle_Statue"
        };
        /// <summary>
        /// Binds every config entry and fixes up stored recipe values; it must run before
        /// RegisterAllRelics for the settings to take effect.
        /// </summary>
        public static void InitConfig(ConfigFile config)
        {
            // A second call returns early because recipeConfigs is already filled, so entries are
            // never bound twice.
            if (config == null || recipeConfigs.Count > 0)
                return;

            // The default here matches the fallback used by GetConfiguredHammerTab when the value
            // is blank.
            customHammerTabConfig = config.Bind(
                "General",
                "CustomHammerTab",
                "Syrino",
                "Hammer build-menu tab used by all DorleTix pieces. Restart Valheim after changing this setting.");

            // Each rune rock gets its own boolean under "Rune Rock Sounds", keyed by prefab name
            // and defaulting to sound enabled.
            foreach (string prefabName in RuneRockSoundPrefabs)
            {
                runeRockSoundConfigs[prefabName] = config.Bind(
                    "Rune Rock Sounds",
                    prefabName,
                    true,
                    $"Enable the built-in sound on {prefabName}. Set to false to disable it. Restart Valheim after changing this setting.");
            }

            // Recipe keys are prefab names, and the default text comes from each registration's
            // requirements, for example "Stone:5, RWc_Snake:4".
            foreach (RelicRegistration reg in AllRegistrations)
            {
                ConfigEntry<string> recipeConfig = config.Bind(
                    "Recipes",
                    reg.PrefabName,
                    GetDefaultRecipeText(reg),
                    "Build recipe for this prefab. Format: ItemPrefab:Amount. Separate multiple requirements with commas, for example: RWc_Deer:1,Wood:5. Restart Valheim after changing this setting.");

                // A stored value of Coins:1, in any case and with surrounding whitespace, is
                // overwritten with RWc_Deer:1.
                if (string.Equals(recipeConfig.Value?.Trim(), "Coins:1", StringComparison.OrdinalIgnoreCase))
                {
                    recipeConfig.Value = "RWc_Deer:1";
                }

                // Runs after the rewrite above, so for RWS_Medal_Cthulhu a stored Coins:1 first
                // becomes RWc_Deer:1 and then its default "Stone:5, RWc_Snake:4".
                if (string.Equals(reg.PrefabName, "RWS_Medal_Cthulhu", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(recipeConfig.Value?.Trim(), "RWc_Deer:1", StringComparison.OrdinalIgnoreCase))
                {
                    recipeConfig.Value = GetDefaultRecipeText(reg);
                }

                // Stored even if the value is blank or unparsable; GetConfiguredRequirements
                // decides how to fall back later.
                recipeConfigs[reg.PrefabName] = recipeConfig;
            }
        }
        /// <summary>
        /// Registers every entry in AllRegistrations at most once per process.
        /// </summary>
        public static void RegisterAllRelics(AssetBundle bundle)
        {
            if (wasAlreadyRegistered)
                return;

            if (bundle == null)
                return;

            // RegisterRelic's result is ignored, so an entry whose prefab is missing from the
            // bundle is skipped and the rest still register.
            foreach (RelicRegistration reg in AllRegistrations)
            {
                RegisterRelic(bundle, reg);
            }
            wasAlreadyRegistered = true;
        }

        /// <summary>
        /// Prepares the bundle's prefab in place and hands it to Jotunn. Returns false without side
        /// effects when the bundle, the registration or the prefab name is missing, or when no
        /// GameObject with that name exists in the bundle.
        /// </summary>
        private static bool RegisterRelic(AssetBundle bundle, RelicRegistration reg)
        {
            if (bundle == null)
                return false;

            if (reg == null || string.IsNullOrWhiteSpace(reg.PrefabName))
            {
                return false;
            }

            // The prefab name doubles as the asset name inside the bundle, the config key and the
            // registered piece name.
            GameObject prefab = bundle.LoadAsset<GameObject>(reg.PrefabName);
            if (prefab == null)
            {
                return false;
            }

            // Ensure this exact prefab is what gets registered with the game.
            prefab.name = reg.PrefabName;
            // Done on the bundle prefab itself, so a muted rune rock stays muted in every copy the
            // game spawns from it.
            ApplyRuneRockSoundConfig(reg.PrefabName, prefab);

            // ZNetView is critical for the place hammer to recognize this as a valid piece
            ZNetView zNetView = prefab.GetComponent<ZNetView>();
            // An existing ZNetView from the bundle is reused, and both flags below are forced on
            // either way.
            if (zNetView == null) zNetView = prefab.AddComponent<ZNetView>();
            zNetView.m_persistent = true;
            zNetView.m_syncInitialScale = true;
            // ZSyncTransform is added only when the prefab does not already have one, which avoids
            // a duplicate component.
            if (!prefab.GetComponent<ZSyncTransform>())
                prefab.AddComponent<ZSyncTransform>();

            // Add Piece
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            // Name, description and comfort always come from the registration and replace any
            // values on a Piece that came with the bundle.
            piece.m_name = reg.DisplayName;
            piece.m_description = reg.Description;
            piece.m_comfort = reg.Comfort;

            // Matches by suffix, so RWS_Odin_On_Throne joins the four colored thrones in the
            // shared group. Prefabs that match no branch keep whatever comfort group their Piece
            // already had.
            if (reg.PrefabName.EndsWith("_Throne", StringComparison.OrdinalIgnoreCase))
            {
                piece.m_comfortGroup = SyrinoThroneComfortGroup;
            }
            else if (string.Equals(reg.PrefabName, "RWS_Werewolf_Bust", StringComparison.OrdinalIgnoreCase))
            {
                piece.m_comfortGroup = SyrinoWerewolfBustComfortGroup;
            }
            else if (string.Equals(reg.PrefabName, "RWS_Horse_Bust", StringComparison.OrdinalIgnoreCase))
            {
                piece.m_comfortGroup = SyrinoHorseBustComfortGroup;
            }
            // Lets the piece be placed on surfaces other than the ground.
            piece.m_groundOnly = false;

            // Add WearNTear (basic requirement for pieces)
            WearNTear wear = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
            // A very high health value, set for every relic.
            wear.m_health = 1000000f;
            // Of the four flags, only m_noRoofWear differs from the support settings, which are
            // set explicitly so the piece both supports and wears without support.
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = false;
            wear.m_supports = true;

            if (string.Equals(reg.PrefabName, "RWS_Statue_Column", StringComparison.OrdinalIgnoreCase))
            {
                wear.m_noSupportWear = false;
                wear.m_supports = true;
            }

            // Must come after the WearNTear component exists, because destruction effects live on
            // it.
            ConfigurePlacementAndDestructionEffects(reg.PrefabName, piece, wear);

            // The clip and the sound are looked up by name and passed on as found; either can be
            // null if the bundle lacks it.
            if (string.Equals(reg.PrefabName, "RWS_The_Dark_Angel_Statue", StringComparison.OrdinalIgnoreCase))
            {
                AnimationClip darkAngelClip = FindAnimationClip(bundle, "Mon_BlackDragon31_Btl_Skl08");
                UnityEngine.Object darkAngelSoundAsset = FindAssetByName(bundle, "sfx_RWS_The_Dark_Angel_Statue");
                DarkAngelStatueInteract darkAngelInteract = prefab.GetComponent<DarkAngelStatueInteract>() ?? prefab.AddComponent<DarkAngelStatueInteract>();
                darkAngelInteract.SetAnimationClip(darkAngelClip);
                darkAngelInteract.SetSoundAsset(darkAngelSoundAsset);
            }

            // Uses the dedicated finder, which falls back through several names and excludes the
            // Dark Angel clip.
            if (string.Equals(reg.PrefabName, "RWS_Dragon_Statue", StringComparison.OrdinalIgnoreCase))
            {
                AnimationClip dragonClip = FindDragonAnimationClip(bundle);
                UnityEngine.Object dragonSoundAsset = FindAssetByName(bundle, "sfx_RWS_Dragon_Statue");
                DragonStatueInteract dragonInteract = prefab.GetComponent<DragonStatueInteract>() ?? prefab.AddComponent<DragonStatueInteract>();
                dragonInteract.SetAnimationClip(dragonClip);
                dragonInteract.SetSoundAsset(dragonSoundAsset);
            }

            if (string.Equals(reg.PrefabName, "RWS_Werewolf", StringComparison.OrdinalIgnoreCase))
            {
                AnimationClip werewolfClip = FindAnimationClip(bundle, "werewolf_skeleton_howl");
                UnityEngine.Object werewolfSoundAsset = FindAssetByName(bundle, "sfx_RWS_Werewolf");
                WerewolfStatueInteract werewolfInteract = prefab.GetComponent<WerewolfStatueInteract>() ?? prefab.AddComponent<WerewolfStatueInteract>();
                werewolfInteract.SetAnimationClip(werewolfClip);
                werewolfInteract.SetSoundAsset(werewolfSoundAsset);
            }

            // Optional: Load Thumbnail from bundle
            Sprite thumb = bundle.LoadAsset<Sprite>(reg.PrefabName);
            // The sprite is looked up under the prefab's own name; without one, the icon already
            // on the Piece is kept.
            if (thumb != null) piece.m_icon = thumb;

            // Create Register Config with session-wide hammer tab fallback.
            PieceConfig config = new PieceConfig
            {
                PieceTable = "Hammer",
                Category = GetConfiguredHammerTab(),
                CraftingStation = "piece_workbench",
                Requirements = GetConfiguredRequirements(reg)
            };

            // Register with Jotunn
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config));
            // True means only that the piece was handed to PieceManager.
            return true;
        }

        /// <summary>
        /// Searches in three steps of growing cost: a direct load by exact name, then a
        /// case-insensitive match over all top-level clips, then clips nested as sub-assets of
        /// every asset. Returns null for a null bundle, a blank name or no match.
        /// </summary>
        private static AnimationClip FindAnimationClip(AssetBundle bundle, string clipName)
        {
            if (bundle == null || string.IsNullOrWhiteSpace(clipName))
                return null;

            AnimationClip directClip = bundle.LoadAsset<AnimationClip>(clipName);
            if (directClip != null)
                return directClip;

            // The later steps load every asset in the bundle, so they only run when the direct
            // lookup fails.
            AnimationClip matchedClip = bundle.LoadAllAssets<AnimationClip>()
                .FirstOrDefault(clip => clip != null && string.Equals(clip.name, clipName, StringComparison.OrdinalIgnoreCase));
            if (matchedClip != null)
                return matchedClip;

            // Catches clips stored inside other assets, such as model files, which the earlier
            // steps do not see.
            foreach (string assetName in bundle.GetAllAssetNames())
            {
                AnimationClip[] subAssets = bundle.LoadAssetWithSubAssets<AnimationClip>(assetName);
                AnimationClip subAssetClip = subAssets.FirstOrDefault(clip => clip != null && string.Equals(clip.name, clipName, StringComparison.OrdinalIgnoreCase));
                if (subAssetClip != null)
                    return subAssetClip;
            }

            return null;
        }

        /// <summary>
        /// Same three-step search as FindAnimationClip, but across every asset type, so the first
        /// asset of any type with a matching name wins.
        /// </summary>
        private static UnityEngine.Object FindAssetByName(AssetBundle bundle, string assetName)
        {
            if (bundle == null || string.IsNullOrWhiteSpace(assetName))
                return null;

            UnityEngine.Object directAsset = bundle.LoadAsset<UnityEngine.Object>(assetName);
            if (directAsset != null)
                return directAsset;

            UnityEngine.Object matchedAsset = bundle.LoadAllAssets<UnityEngine.Object>()
                .FirstOrDefault(asset => asset != null && string.Equals(asset.name, assetName, StringComparison.OrdinalIgnoreCase));
            if (matchedAsset != null)
                return matchedAsset;

            foreach (string name in bundle.GetAllAssetNames())
            {
                UnityEngine.Object[] subAssets = bundle.LoadAssetWithSubAssets<UnityEngine.Object>(name);
                UnityEngine.Object subAsset = subAssets.FirstOrDefault(asset => asset != null && string.Equals(asset.name, assetName, StringComparison.OrdinalIgnoreCase));
                if (subAsset != null)
                    return subAsset;
            }

            return null;
        }

        /// <summary>
        /// Picks the clip for the animated dragon statue: the first preferred name that resolves
        /// wins, then any clip whose name contains "dragon", then the single remaining clip if
        /// there is exactly one. The Dark Angel's clip is excluded in both fallbacks so the two
        /// statues don't share it.
        /// </summary>
        private static AnimationClip FindDragonAnimationClip(AssetBundle bundle)
        {
            if (bundle == null)
                return null;

            // Tried in order through FindAnimationClip, so each name also gets the
            // case-insensitive and sub-asset search.
            string[] preferredClipNames = new[]
            {
                "Qishilong_skill09",
                "RWS_Dragon_Statue",
                "RWS_Dragon_Statue_Animation",
                "Dragon_Statue",
                "DragonStatue"
            };

            foreach (string clipName in preferredClipNames)
            {
                AnimationClip clip = FindAnimationClip(bundle, clipName);
                if (clip != null)
                    return clip;
            }

            // Only top-level clips are checked here; nested clips are reached only through the
            // preferred names above.
            AnimationClip[] allClips = bundle.LoadAllAssets<AnimationClip>();
            AnimationClip namedClip = allClips.FirstOrDefault(clip =>
                clip != null &&
                clip.name.IndexOf("dragon", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !string.Equals(clip.name, "Mon_BlackDragon31_Btl_Skl08", StringComparison.OrdinalIgnoreCase));
            if (namedClip != null)
                return namedClip;

            // With top-level clips X and Mon_BlackDragon31_Btl_Skl08, filtering leaves only X, so
            // X is returned; with two or more leftover clips, the result is null.
            AnimationClip[] distinctClips = allClips
                .Where(clip => clip != null && !string.Equals(clip.name, "Mon_BlackDragon31_Btl_Skl08", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return distinctClips.Length == 1 ? distinctClips[0] : null;
        }

        /// <summary>
        /// Sets one placement sound on the piece, and a destruction effect plus a destruction sound
        /// on its WearNTear. It first strips any existing hammer or rock sounds, so the chosen
        /// sound replaces bundle-provided ones instead of adding to them.
        /// </summary>
        private static void ConfigurePlacementAndDestructionEffects(string prefabName, Piece piece, WearNTear wear)
        {
            if (piece == null || wear == null)
                return;

            bool usesStonePlacementSound = !string.IsNullOrWhiteSpace(prefabName) && StonePlacementSoundPrefabs.Contains(prefabName);
            bool usesStoneDestructionSound = !string.IsNullOrWhiteSpace(prefabName) && StoneDestructionSoundPrefabs.Contains(prefabName);
            // PrefabManager may return null for a name it cannot find, and AddEffectIfMissing then
            // leaves that list unchanged.
            GameObject placementSoundPrefab = PrefabManager.Instance.GetPrefab(usesStonePlacementSound ? "sfx_build_hammer_stone" : "sfx_build_hammer_metal");
            GameObject destructionSoundPrefab = PrefabManager.Instance.GetPrefab(usesStoneDestructionSound ? "sfx_rock_destroyed" : "sfx_build_hammer_metal");
            GameObject destructionVfxPrefab = PrefabManager.Instance.GetPrefab("vfx_destroyed");

            // Missing effect lists are created so the remove and add steps below always have a
            // list to work on.
            if (piece.m_placeEffect == null)
            {
                piece.m_placeEffect = new EffectList();
            }

            if (wear.m_destroyedEffect == null)
            {
                wear.m_destroyedEffect = new EffectList();
            }

            // The destruction list also drops sfx_rock_destroyed, so switching between the stone
            // and metal destruction sounds never leaves both.
            RemoveEffectsByName(piece.m_placeEffect, "sfx_build_hammer_metal", "sfx_build_hammer_stone");
            RemoveEffectsByName(wear.m_destroyedEffect, "sfx_build_hammer_metal", "sfx_build_hammer_stone", "sfx_rock_destroyed");

            // The visual effect is added before the sound, which fixes their order in the
            // destroyed-effect list.
            AddEffectIfMissing(piece.m_placeEffect, placementSoundPrefab);
            AddEffectIfMissing(wear.m_destroyedEffect, destructionVfxPrefab);
            AddEffectIfMissing(wear.m_destroyedEffect, destructionSoundPrefab);
        }

        /// <summary>
        /// Rebuilds the array, dropping entries whose prefab name matches any given name, ignoring
        /// case; null entries and entries without a prefab are kept.
        /// </summary>
        private static void RemoveEffectsByName(EffectList effectList, params string[] prefabNames)
        {
            if (effectList == null || effectList.m_effectPrefabs == null || prefabNames == null || prefabNames.Length == 0)
                return;

            // Returns early on a null array, so a list whose array is null stays as it was.
            effectList.m_effectPrefabs = effectList.m_effectPrefabs
                .Where(effect => effect == null
                    || effect.m_prefab == null
                    || !prefabNames.Any(name => string.Equals(effect.m_prefab.name, name, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }

        /// <summary>
        /// Appends the prefab as a new enabled effect unless an entry with the same prefab name,
        /// ignoring case, is already present; a null list or prefab changes nothing.
        /// </summary>
        private static void AddEffectIfMissing(EffectList effectList, GameObject effectPrefab)
        {
            if (effectList == null || effectPrefab == null)
                return;

            // A null array is treated as empty, so the first added effect creates it.
            List<EffectList.EffectData> effects = (effectList.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>()).ToList();
            bool alreadyPresent = effects.Any(effect =>
                effect != null
                && effect.m_prefab != null
                && string.Equals(effect.m_prefab.name, effectPrefab.name, StringComparison.OrdinalIgnoreCase));

            if (alreadyPresent)
                return;

            // A variant of -1 is stored with every effect this method adds.
            effects.Add(new EffectList.EffectData
            {
                m_prefab = effectPrefab,
                m_enabled = true,
                m_variant = -1
            });
            effectList.m_effectPrefabs = effects.ToArray();
        }

        /// <summary>
        /// Mutes a rune rock prefab only when its config toggle exists and is false; any other
        /// prefab, a missing toggle or a true value leaves the prefab untouched.
        /// </summary>
        private static void ApplyRuneRockSoundConfig(string prefabName, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrWhiteSpace(prefabName) || !RuneRockSoundPrefabs.Contains(prefabName))
                return;

            // The toggle is missing when InitConfig has not run, in which case the sound stays on.
            if (!runeRockSoundConfigs.TryGetValue(prefabName, out ConfigEntry<bool> enableSoundConfig) || enableSoundConfig == null || enableSoundConfig.Value)
                return;

            // Passing true includes inactive children, so sound components on disabled child
            // objects are also reached.
            Behaviour[] behaviours = prefab.GetComponentsInChildren<Behaviour>(true);
            foreach (Behaviour behaviour in behaviours)
            {
                // Components are matched by type name, not by type, so any Behaviour whose class
                // is named ZSFX qualifies.
                if (behaviour == null || !string.Equals(behaviour.GetType().Name, "ZSFX", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The play-on-awake flag is cleared before the component is disabled, so it stays
                // off even if something enables the component again.
                DisableZSFXPlayOnAwake(behaviour);
                behaviour.enabled = false;

                // Only AudioSources on the same GameObject as the ZSFX component are affected;
                // sources elsewhere in the hierarchy keep playing.
                AudioSource[] audioSources = behaviour.GetComponents<AudioSource>();
                foreach (AudioSource audioSource in audioSources)
                {
                    if (audioSource == null)
                    {
                        continue;
                    }

                    // Each source is stopped, kept from starting or looping, muted and disabled,
                    // so no single re-enabled setting brings the sound back.
                    audioSource.Stop();
                    audioSource.playOnAwake = false;
                    audioSource.loop = false;
                    audioSource.mute = true;
                    audioSource.enabled = false;
                }
            }
        }


        /// <summary>
        /// Clears a public or private instance bool field named m_playOnAwake through reflection;
        /// if the type has no such field, or it is not a bool, nothing changes.
        /// </summary>
        private static void DisableZSFXPlayOnAwake(Behaviour zsfx)
        {
            if (zsfx == null)
                return;

            Type behaviourType = zsfx.GetType();
            FieldInfo playOnAwakeField = behaviourType.GetField("m_playOnAwake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (playOnAwakeField != null && playOnAwakeField.FieldType == typeof(bool))
            {
                playOnAwakeField.SetValue(zsfx, false);
            }
        }

        /// <summary>
        /// Both Awake's category setup and each piece's PieceConfig call this, so pieces land in
        /// the same tab that was added.
        /// </summary>
        private static string GetConfiguredHammerTab()
        {
            string configuredValue = customHammerTabConfig?.Value?.Trim();
            // A blank or whitespace setting falls back to "Syrino", the same as the config
            // default.
            return string.IsNullOrWhiteSpace(configuredValue) ? "Syrino" : configuredValue;
        }

        /// <summary>
        /// Builds the text default for a recipe config entry, for example "Bronze:10, RWc_Bear:10"
        /// for the Heimdall armour; with no requirements, it falls back to RWc_Deer:1.
        /// </summary>
        private static string GetDefaultRecipeText(RelicRegistration reg)
        {
            if (reg?.Requirements == null || reg.Requirements.Length == 0)
            {
                return "RWc_Deer:1";
            }

            return string.Join(
                ", ",
                reg.Requirements.Select(requirement => $"{requirement.Item}:{requirement.Amount}"));
        }

        /// <summary>
        /// Parses the configured recipe into requirements, falling back to the registration's own
        /// list whenever the config is missing, blank or yields no valid entry.
        /// </summary>
        private static RequirementConfig[] GetConfiguredRequirements(RelicRegistration reg)
        {
            if (reg == null || string.IsNullOrWhiteSpace(reg.PrefabName))
            {
                // For a null registration this returns null.
                return reg?.Requirements;
            }

            // Reached when InitConfig has not run or the prefab has no bound entry.
            if (!recipeConfigs.TryGetValue(reg.PrefabName, out ConfigEntry<string> recipeConfig) || recipeConfig == null)
            {
                return reg.Requirements;
            }

            string configuredValue = recipeConfig.Value;
            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return reg.Requirements;
            }

            List<RequirementConfig> requirements = new List<RequirementConfig>();
            // Commas and semicolons both separate entries, so "Stone:5; Wood:2" and "Stone:5,
            // Wood:2" parse the same.
            string[] entries = configuredValue.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawEntry in entries)
            {
                string entry = rawEntry.Trim();
                int separatorIndex = entry.IndexOf(':');
                // Rejects entries with no colon, a leading colon such as ":3", or a trailing colon
                // such as "Wood:".
                if (separatorIndex <= 0 || separatorIndex >= entry.Length - 1)
                {
                    continue;
                }

                string itemPrefab = entry.Substring(0, separatorIndex).Trim();
                string amountText = entry.Substring(separatorIndex + 1).Trim();

                // The split uses the first colon, so "Wood:5:2" gives the amount text "5:2", which
                // fails to parse and is skipped, as are zero or negative amounts.
                if (string.IsNullOrWhiteSpace(itemPrefab) || !int.TryParse(amountText, out int amount) || amount <= 0)
                {
                    continue;
                }

                // Uses the same per-level amount of 0 and the same true flag as the defaults in
                // AllRegistrations.
                requirements.Add(new RequirementConfig(itemPrefab, amount, 0, true));
            }

            // From "Wood:x, :3" nothing is valid, so the registration's defaults apply; from
            // "Stone:5, Wood:x" only Stone 5 is kept.
            if (requirements.Count == 0)
            {
                return reg.Requirements;
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Returns exactly one name, the configured tab, which Awake adds to the Hammer table
        /// before any piece uses it.
        /// </summary>
        public static IEnumerable<string> GetAllCategories()
        {
            return new[] { GetConfiguredHammerTab() };
        }

        /// <summary>
        /// Sets both the order in which recipe entries are bound and the order of registration.
        /// Each prefab name must match an asset in the bundle, and the name lists above, the
        /// comfort group checks and the animated-statue checks all refer to these names.
        /// </summary>
        public static readonly List<RelicRegistration> AllRegistrations = new List<RelicRegistration>
        {
            new RelicRegistration("RWS_Heimdall_Armour", "Heimdall Armour", new[] { new RequirementConfig("Bronze", 10, 0, true), new RequirementConfig("RWc_Bear", 10, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_The_Dark_Angel_Statue", "The Dark Angel Statue (Animated)", new[] { new RequirementConfig("RWc_Bear", 4, 0, true), new RequirementConfig("RWc_Snake", 3, 0, true), new RequirementConfig("RWc_Wolf", 2, 0, true), new RequirementConfig("RWc_Lion", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_The_Dark_Knight_Armour", "The Dark Knight Armour", new[] { new RequirementConfig("Iron", 10, 0, true), new RequirementConfig("RWc_Snake", 10, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_The_Templar_Armour", "The Templar Armour", new[] { new RequirementConfig("Bronze", 3, 0, true), new RequirementConfig("Silver", 5, 0, true), new RequirementConfig("RWc_Bear", 2, 0, true), new RequirementConfig("RWc_Wolf", 2, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Dragon_Statue", "Dragon Statue (Animated+Saddle)", new[] { new RequirementConfig("RWc_Raven", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Werewolf", "Werewolf Statue (Animated)", new[] { new RequirementConfig("RWc_Snake", 10, 0, true), new RequirementConfig("RWc_Lion", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Werewolf_Mirrored_Left", "Werewolf Statue Left", new[] { new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Werewolf_Mirrored_Right", "Werewolf Statue Right", new[] { new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Gargoyle_Statue", "Gargoyle Statue", new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("RWc_Bear", 1, 0, true), new RequirementConfig("RWc_Snake", 3, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Gargoyle_Dog", "Gargoyle Dog Statue", new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("RWc_Deer", 5, 0, true), new RequirementConfig("RWc_Snake", 3, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Werewolf_Bust", "Werewolf Bust", new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("RWc_Deer", 5, 0, true), new RequirementConfig("RWc_Snake", 2, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_Horse_Bust", "Horse Bust", new[] { new RequirementConfig("BlackMarble", 5, 0, true), new RequirementConfig("RWc_Deer", 1, 0, true), new RequirementConfig("RWc_Snake", 2, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_Lion_Statue", "Lion Statue", new[] { new RequirementConfig("Stone", 40, 0, true), new RequirementConfig("RWc_Deer", 40, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Odin_On_Throne", "Odin On The Throne", new[] { new RequirementConfig("Stone", 120, 0, true), new RequirementConfig("Silver", 120, 0, true), new RequirementConfig("RWc_Wolf", 12, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_The_Golden_Throne", "The Golden Throne", new[] { new RequirementConfig("Stone", 100, 0, true), new RequirementConfig("FlametalNew", 100, 0, true), new RequirementConfig("RWc_Lion", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_The_Grey_Throne", "The Grey Throne", new[] { new RequirementConfig("Stone", 100, 0, true), new RequirementConfig("Iron", 100, 0, true), new RequirementConfig("RWc_Snake", 50, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_The_White_Throne", "The White Throne", new[] { new RequirementConfig("Stone", 100, 0, true), new RequirementConfig("Silver", 100, 0, true), new RequirementConfig("RWc_Wolf", 20, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_The_Black_Throne", "The Black Throne", new[] { new RequirementConfig("Stone", 100, 0, true), new RequirementConfig("BlackMetal", 100, 0, true), new RequirementConfig("RWc_Bear", 100, 0, true) }, "A Syrino statue relic.", RelicLayout.Elevated),
            new RelicRegistration("RWS_Valkyrie_Statue", "A Valkyrie Statue", new[] { new RequirementConfig("RWc_Deer", 3, 0, true), new RequirementConfig("RWc_Bear", 3, 0, true), new RequirementConfig("RWc_Wolf", 3, 0, true), new RequirementConfig("RWc_Lion", 3, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Dragon", "Dragon Statue", new[] { new RequirementConfig("Stone", 20, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_RuneRock1", "Rune Rock 1 Wisplight", new[] { new RequirementConfig("Wisp", 1, 0, true), new RequirementConfig("RWc_Wolf", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_RuneRock2", "Rune Rock 2 Wisplight", new[] { new RequirementConfig("Wisp", 1, 0, true), new RequirementConfig("RWc_Wolf", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_RuneRock3", "Rune Rock 3 Wisplight", new[] { new RequirementConfig("Wisp", 1, 0, true), new RequirementConfig("RWc_Wolf", 1, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Medal_Cthulhu", "Cthulhu Medal", new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("RWc_Snake", 4, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Medal_Octopus", "Octopus Medal", new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("RWc_Snake", 4, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Medal_Sectarian", "Sectarian Medal", new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("RWc_Wolf", 2, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Column", "Stone Column", new[] { new RequirementConfig("Stone", 40, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Crab", "Crab Statue", new[] { new RequirementConfig("Stone", 25, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Cthulhu", "Cthulhu Statue", new[] { new RequirementConfig("Stone", 25, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Demon", "Demon Statue", new[] { new RequirementConfig("Stone", 40, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Fish", "Fish Statue", new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("RWc_Snake", 3, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Obelisk", "Obelisk", new[] { new RequirementConfig("Stone", 30, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
            new RelicRegistration("RWS_Statue_Snake", "Snake Statue", new[] { new RequirementConfig("Stone", 25, 0, true), new RequirementConfig("RWc_Snake", 5, 0, true) }, "A Syrino statue relic.", RelicLayout.Standard),
        };
    }
}
