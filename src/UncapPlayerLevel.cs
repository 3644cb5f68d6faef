/*
 * Sets up a BepInEx plugin that lifts the player level cap and makes level costs configurable. On
 * load, Awake moves an older config file into place, then binds every setting to a public static
 * ConfigEntry. It then registers the plugin for network compatibility and starts the hook classes,
 * which read those entries through Settings, BeadSettings and SolitudePearlLevel. The two
 * compatibility layers start only when their mods are present. Update forwards each frame to the
 * debug key handler.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UncapPlayerLevel
{
    /// <summary>
    /// ProperSave and Risk of Options are soft dependencies. The plugin loads without them, and the
    /// matching compatibility Init calls in Awake are gated on each one's Enabled flag.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    public class UncapPlayerLevel : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID and PLUGIN_VERSION are also joined as "GUID;version" for the network mod list
        /// entry in Awake.
        /// </summary>
        public const string PLUGIN_GUID = "sytara.UncapPlayerLevel";
        public const string PLUGIN_AUTHOR = "sytara";
        public const string PLUGIN_NAME = "UncapPlayerLevel";
        public const string PLUGIN_VERSION = "2.0.2";

        /// <summary>
        /// A config file name under the BepInEx config folder that KeepOldConfig moves to this
        /// plugin's own config path when that path has no file yet.
        /// </summary>
        private const string OLD_CONFIG_FILE = "SelraVo.UncapPlayerLevel.cfg";

        public const int MIN_INITIAL_LEVEL_COST = 1;
        public const int MAX_INITIAL_LEVEL_COST = 1024;
        /// <summary>
        /// These bounds are percentages, not factors. 100 keeps every level at the same cost, and
        /// 155 (the default) makes each level cost 1.55 times the one before it.
        /// </summary>
        public const float MIN_XP_MULTIPLICATOR = 100;
        public const float MAX_XP_MULTIPLICATOR = 1000;

        /// <summary>
        /// The upper bound in seconds shared by all three interval settings; their lower bound is
        /// 0.
        /// </summary>
        public const int MAX_LEVEL_UP_EFFECT_INTERVAL = 60;

        /// <summary>
        /// These fields stay null until Awake binds them, so any static accessor below would throw
        /// a NullReferenceException if it ran before Awake.
        /// </summary>
        public static ConfigEntry<int> initialPlayerLevelCost;
        public static ConfigEntry<int> maxPlayerLevel;
        public static ConfigEntry<int> playerLevelPerLevelUps;
        public static ConfigEntry<float> playerXpMultiplier;

        public static ConfigEntry<int> initialBeadLevelCost;
        public static ConfigEntry<int> maxBeadLevel;
        public static ConfigEntry<int> beadLevelPerLevelUps;
        public static ConfigEntry<float> beadXpMultiplier;

        public static ConfigEntry<int> solitudePearlLevel;

        public static ConfigEntry<bool> levelUpEffect;
        public static ConfigEntry<int> levelUpEffectInterval;
        public static ConfigEntry<bool> levelUpSound;
        public static ConfigEntry<int> levelUpSoundInterval;
        public static ConfigEntry<bool> beadEffect;
        public static ConfigEntry<int> beadEffectInterval;

        public static ConfigEntry<bool> debugKeys;
        public static ConfigEntry<KeyboardShortcut> spawnPrayerBeadsKey;
        public static ConfigEntry<KeyboardShortcut> spawnSolitudeKey;
        public static ConfigEntry<KeyboardShortcut> spawnBrittleCrownKey;

        /// <summary>
        /// Builds a new LevelSettings on every access, so callers always see the current config
        /// values, including changes made while the game runs.
        /// </summary>
        internal static LevelSettings Settings =>
            new LevelSettings(initialPlayerLevelCost.Value, maxPlayerLevel.Value,
                playerLevelPerLevelUps.Value, playerXpMultiplier.Value);

        internal static LevelSettings BeadSettings =>
            new LevelSettings(initialBeadLevelCost.Value, maxBeadLevel.Value,
                beadLevelPerLevelUps.Value, beadXpMultiplier.Value);

        /// <summary>
        /// Raises the configured value to at least 1 and then caps it at the player's max level.
        /// For example, 91 with a max level of 50 gives 50. Because the default is int.MaxValue,
        /// the pearl level falls back to the max level.
        /// </summary>
        internal static uint SolitudePearlLevel =>
            Math.Min((uint)Math.Max(1, solitudePearlLevel.Value), Settings.MaxLevel);

        public void Awake()
        {
            // Runs first so that KeepOldConfig can log its warning.
            Log.Init(Logger);
            // Must come before the Bind calls, because the bindings read whatever file is in place
            // once the move and reload are done.
            KeepOldConfig();

            initialPlayerLevelCost = Config.Bind(
                section: "Player",
                key: "Initial level cost",
                defaultValue: 20,
                configDescription: new ConfigDescription(
                    "How much XP the first level up costs (vanilla is 20)",
                    new AcceptableValueRange<int>(MIN_INITIAL_LEVEL_COST, MAX_INITIAL_LEVEL_COST)));

            // int.MaxValue is the default, which in practice means no cap.
            maxPlayerLevel = Config.Bind(
                section: "Player",
                key: "Max level",
                defaultValue: int.MaxValue,
                configDescription: new ConfigDescription(
                    "The highest level that can be reached (vanilla stops at 94)",
                    new AcceptableValueRange<int>(1, int.MaxValue)));

            playerLevelPerLevelUps = Config.Bind(
                section: "Player",
                key: "How many levels per level up",
                defaultValue: 1,
                configDescription: new ConfigDescription(
                    "How many levels you get per level up (vanilla is 1)",
                    new AcceptableValueRange<int>(1, int.MaxValue)));

            // BepInEx clamps values outside AcceptableValueRange. For example, 50 written in the
            // file is read as 100.
            playerXpMultiplier = Config.Bind(
                section: "Player",
                key: "XP multiplicator",
                defaultValue: 155f,
                configDescription: new ConfigDescription(
                    "How much XP a level up costs compared to the one before it, in percent (vanilla is 155%). 100% means every level costs the same",
                    new AcceptableValueRange<float>(MIN_XP_MULTIPLICATOR, MAX_XP_MULTIPLICATOR)));

            initialBeadLevelCost = Config.Bind(
                section: "Beads",
                key: "Initial level cost",
                defaultValue: 20,
                configDescription: new ConfigDescription(
                    "How much XP the first level of the Prayer Beads costs (vanilla is 20)",
                    new AcceptableValueRange<int>(MIN_INITIAL_LEVEL_COST, MAX_INITIAL_LEVEL_COST)));

            maxBeadLevel = Config.Bind(
                section: "Beads",
                key: "Max level",
                defaultValue: int.MaxValue,
                configDescription: new ConfigDescription(
                    "The highest level the Prayer Beads can reach (vanilla stops at 94)",
                    new AcceptableValueRange<int>(1, int.MaxValue)));

            beadLevelPerLevelUps = Config.Bind(
                section: "Beads",
                key: "How many levels per level up",
                defaultValue: 1,
                configDescription: new ConfigDescription(
                    "How many levels the Prayer Beads get per level up (vanilla is 1)",
                    new AcceptableValueRange<int>(1, int.MaxValue)));

            beadXpMultiplier = Config.Bind(
                section: "Beads",
                key: "XP multiplicator",
                defaultValue: 155f,
                configDescription: new ConfigDescription(
                    "How much XP a level of the Prayer Beads costs compared to the one before it, in percent (vanilla is 155%). 100% means every level costs the same",
                    new AcceptableValueRange<float>(MIN_XP_MULTIPLICATOR, MAX_XP_MULTIPLICATOR)));

            // The Solitude setting is not used directly. The hooks reach it through
            // SolitudePearlLevel, which clamps it.
            solitudePearlLevel = Config.Bind(
                section: "Solitude",
                key: "Pearl level",
                defaultValue: int.MaxValue,
                configDescription: new ConfigDescription(
                    "The level at which Longstanding Solitude turns into a Pearl (vanilla is 91). It always does so when the max level of the player is reached, even if this is set higher",
                    new AcceptableValueRange<int>(1, int.MaxValue)));

            levelUpEffect = Config.Bind(
                section: "Effects",
                key: "Level up effect",
                defaultValue: true,
                description: "Shows the ring of light a player (or one of their allies) gets when they level up. Turn it off to never see it");

            // 0 turns throttling off. Any other value is the minimum gap in seconds per character.
            levelUpEffectInterval = Config.Bind(
                section: "Effects",
                key: "Level up effect interval",
                defaultValue: 1,
                configDescription: new ConfigDescription(
                    "The least time between two rings of light on the same character, in seconds. Past 94 you can level many times a second. 0 shows every single one like vanilla",
                    new AcceptableValueRange<int>(0, MAX_LEVEL_UP_EFFECT_INTERVAL)));

            levelUpSound = Config.Bind(
                section: "Effects",
                key: "Level up sound",
                defaultValue: true,
                description: "Plays the sound when the players level up. Turn it off to never hear it");

            levelUpSoundInterval = Config.Bind(
                section: "Effects",
                key: "Level up sound interval",
                defaultValue: 1,
                configDescription: new ConfigDescription(
                    "The least time between two level up sounds, in seconds. 0 plays every single one like vanilla",
                    new AcceptableValueRange<int>(0, MAX_LEVEL_UP_EFFECT_INTERVAL)));

            beadEffect = Config.Bind(
                section: "Effects",
                key: "Prayer Beads effect",
                defaultValue: true,
                description: "Shows the golden flash when the Prayer Beads level up. Turn it off to never see it");

            beadEffectInterval = Config.Bind(
                section: "Effects",
                key: "Prayer Beads effect interval",
                defaultValue: 1,
                configDescription: new ConfigDescription(
                    "The least time between two flashes of the Prayer Beads on the same player, in seconds. 0 shows every single one like vanilla",
                    new AcceptableValueRange<int>(0, MAX_LEVEL_UP_EFFECT_INTERVAL)));

            // This flag only switches the three shortcut entries below on or off. DebugKeys.Update
            // reads them every frame.
            debugKeys = Config.Bind(
                section: "Debug",
                key: "Debug keys",
                defaultValue: false,
                description: "Turns on the keys below, for trying things out. They only work for the host");

            spawnPrayerBeadsKey = Config.Bind(
                section: "Debug",
                key: "Spawn Prayer Beads",
                defaultValue: new KeyboardShortcut(KeyCode.F2),
                description: "Drops Prayer Beads in front of you");

            spawnSolitudeKey = Config.Bind(
                section: "Debug",
                key: "Spawn Longstanding Solitude",
                defaultValue: new KeyboardShortcut(KeyCode.F3),
                description: "Drops a Longstanding Solitude in front of you");

            spawnBrittleCrownKey = Config.Bind(
                section: "Debug",
                key: "Spawn Brittle Crown",
                defaultValue: new KeyboardShortcut(KeyCode.F4),
                description: "Drops a Brittle Crown in front of you. With a Longstanding Solitude all gold turns into XP, so this is a quick way to a lot of levels");

            // Adds this plugin's "GUID;version" to the game's list of network-relevant mods.
            NetworkModCompatibilityHelper.networkModList =
                NetworkModCompatibilityHelper.networkModList.Append($"{PLUGIN_GUID};{PLUGIN_VERSION}");

            // The hooks start only after every entry is bound, because they read settings through
            // the static accessors above.
            TeamManagerHooks.Init();
            SolitudeHooks.Init();
            PrayerBeadHooks.Init();
            KillExperienceHooks.Init();
            LevelUpEffectHooks.Init();

            if (ProperSaveCompat.Enabled)
            {
                ProperSaveCompat.Init();
            }

            // Info.Location is the path of this plugin's assembly, passed on to the options
            // integration.
            if (RiskOfOptionsCompat.Enabled)
            {
                RiskOfOptionsCompat.Init(Info.Location);
            }
        }

        /// <summary>
        /// Unity calls this once per frame. All debug key handling happens inside DebugKeys.Update.
        /// </summary>
        public void Update()
        {
            DebugKeys.Update();
        }

        private void KeepOldConfig()
        {
            string oldConfigFile = Path.Combine(Paths.ConfigPath, OLD_CONFIG_FILE);
            // Does nothing if there is no old file, and never overwrites a config file that
            // already exists at the new path.
            if (!File.Exists(oldConfigFile) || File.Exists(Config.ConfigFilePath))
            {
                return;
            }

            try
            {
                // Moves the file instead of copying it, so the old file is gone afterward and this
                // migration cannot run a second time. Reload makes the config pick up the moved
                // file before the bindings run.
                File.Move(oldConfigFile, Config.ConfigFilePath);
                Config.Reload();
            }
            catch (Exception ex)
            {
                // A failed move is only logged. Loading goes on, and the bindings write their
                // defaults to the new path.
                Log.Warning($"Could not take over the old config file: {ex.Message}");
            }
        }
    }
}
