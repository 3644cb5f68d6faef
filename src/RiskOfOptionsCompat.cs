/*
 * Registers the mod's config entries with the Risk Of Options settings menu, together with a
 * description and an icon when one can be found. Init runs the whole registration in one pass, in
 * groups: player levels, bead levels, the Solitude pearl level, the effect and sound toggles with
 * their intervals, and the debug keys. Sliders are bounded by constants on UncapPlayerLevel, and
 * the integer fields for caps and steps have a minimum of 1. LoadIcon looks for an image file
 * beside the plugin or one folder above it and turns it into a sprite.
 */
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UncapPlayerLevel
{
    static class RiskOfOptionsCompat
    {
        public const string GUID = "com.rune580.riskofoptions";

        private const string ICON_FILE = "icon.png";

        public static bool Enabled => Chainloader.PluginInfos.ContainsKey(GUID);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(string pluginLocation)
        {
            ModSettingsManager.SetModDescription("Removes the level cap of 94 and lets you change how much XP a level costs. Only the host's settings count.");

            var icon = LoadIcon(pluginLocation);
            // A Unity object tests false when it is null, so a missing or unreadable icon just
            // leaves the menu without one.
            if (icon) ModSettingsManager.SetModIcon(icon);

            // The initial-cost slider is limited to the MIN_INITIAL_LEVEL_COST to
            // MAX_INITIAL_LEVEL_COST range. The bead group below repeats the same four kinds of
            // option with the same bounds.
            ModSettingsManager.AddOption(new IntSliderOption(UncapPlayerLevel.initialPlayerLevelCost, new IntSliderConfig { min = UncapPlayerLevel.MIN_INITIAL_LEVEL_COST, max = UncapPlayerLevel.MAX_INITIAL_LEVEL_COST }));
            // The format shows at most one decimal and a percent sign. For example, 150 displays
            // as "150%" and 12.34 displays as "12.3%".
            ModSettingsManager.AddOption(new SliderOption(UncapPlayerLevel.playerXpMultiplier, new SliderConfig { min = UncapPlayerLevel.MIN_XP_MULTIPLICATOR, max = UncapPlayerLevel.MAX_XP_MULTIPLICATOR, FormatString = "{0:0.#}%" }));
            // A minimum of 1 stops the menu from accepting a level cap or a levels-per-level-up
            // step of zero or less.
            ModSettingsManager.AddOption(new IntFieldOption(UncapPlayerLevel.maxPlayerLevel, new IntFieldConfig { Min = 1 }));
            ModSettingsManager.AddOption(new IntFieldOption(UncapPlayerLevel.playerLevelPerLevelUps, new IntFieldConfig { Min = 1 }));

            ModSettingsManager.AddOption(new IntSliderOption(UncapPlayerLevel.initialBeadLevelCost, new IntSliderConfig { min = UncapPlayerLevel.MIN_INITIAL_LEVEL_COST, max = UncapPlayerLevel.MAX_INITIAL_LEVEL_COST }));
            ModSettingsManager.AddOption(new SliderOption(UncapPlayerLevel.beadXpMultiplier, new SliderConfig { min = UncapPlayerLevel.MIN_XP_MULTIPLICATOR, max = UncapPlayerLevel.MAX_XP_MULTIPLICATOR, FormatString = "{0:0.#}%" }));
            ModSettingsManager.AddOption(new IntFieldOption(UncapPlayerLevel.maxBeadLevel, new IntFieldConfig { Min = 1 }));
            ModSettingsManager.AddOption(new IntFieldOption(UncapPlayerLevel.beadLevelPerLevelUps, new IntFieldConfig { Min = 1 }));

            // The pearl level gets the same minimum of 1, so the menu can't set a threshold below
            // the first level.
            ModSettingsManager.AddOption(new IntFieldOption(UncapPlayerLevel.solitudePearlLevel, new IntFieldConfig { Min = 1 }));

            ModSettingsManager.AddOption(new CheckBoxOption(UncapPlayerLevel.levelUpEffect));
            // An interval of 0 turns the throttling off.
            ModSettingsManager.AddOption(new IntSliderOption(UncapPlayerLevel.levelUpEffectInterval, new IntSliderConfig { min = 0, max = UncapPlayerLevel.MAX_LEVEL_UP_EFFECT_INTERVAL }));
            ModSettingsManager.AddOption(new CheckBoxOption(UncapPlayerLevel.levelUpSound));
            // The sound and bead effect intervals use the same 0 to MAX_LEVEL_UP_EFFECT_INTERVAL
            // range as the effect interval above.
            ModSettingsManager.AddOption(new IntSliderOption(UncapPlayerLevel.levelUpSoundInterval, new IntSliderConfig { min = 0, max = UncapPlayerLevel.MAX_LEVEL_UP_EFFECT_INTERVAL }));

            ModSettingsManager.AddOption(new CheckBoxOption(UncapPlayerLevel.beadEffect));
            ModSettingsManager.AddOption(new IntSliderOption(UncapPlayerLevel.beadEffectInterval, new IntSliderConfig { min = 0, max = UncapPlayerLevel.MAX_LEVEL_UP_EFFECT_INTERVAL }));

            ModSettingsManager.AddOption(new CheckBoxOption(UncapPlayerLevel.debugKeys));
            // The three spawn key bindings are listed after the debug-keys checkbox that they
            // belong with.
            ModSettingsManager.AddOption(new KeyBindOption(UncapPlayerLevel.spawnPrayerBeadsKey));
            ModSettingsManager.AddOption(new KeyBindOption(UncapPlayerLevel.spawnSolitudeKey));
            ModSettingsManager.AddOption(new KeyBindOption(UncapPlayerLevel.spawnBrittleCrownKey));
        }

        static Sprite LoadIcon(string pluginLocation)
        {
            // pluginLocation is the plugin's file path, so the search starts in the folder that
            // holds it.
            var pluginFolder = Path.GetDirectoryName(pluginLocation);
            var iconPath = Path.Combine(pluginFolder, ICON_FILE);

            if (!File.Exists(iconPath))
            {
                // This is the fallback to the parent folder. For a plugin at
                // plugins/Mod/bin/Mod.dll, the search checks bin and then Mod.
                iconPath = Path.Combine(Path.GetDirectoryName(pluginFolder), ICON_FILE);
            }

            // If neither folder has the file, the method returns null rather than throwing.
            if (!File.Exists(iconPath)) return null;

            var data = File.ReadAllBytes(iconPath);

            // The 2x2 size is only a starting size: LoadImage replaces it with the image's own
            // size. LoadImage returns false for bytes it can't decode, and then no sprite is made.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(data)) return null;

            // The sprite covers the whole texture and has its pivot at the centre.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
