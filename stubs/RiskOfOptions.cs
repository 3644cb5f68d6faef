// Stand-in for the Risk Of Options plug-in: the settings screen's manager keeps the description, the icon
// and each option handed to it, in order, with its config entry and the config of its control.
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System.Collections.Generic;
using UnityEngine;

namespace RiskOfOptions {
	public static class ModSettingsManager {
		public static string description;
		public static Sprite icon;
		public static readonly List<BaseOption> options = new();

		public static void SetModDescription(string description) => ModSettingsManager.description = description;
		public static void SetModIcon(Sprite icon) => ModSettingsManager.icon = icon;
		public static void AddOption(BaseOption option) => options.Add(option);
	}
}

namespace RiskOfOptions.OptionConfigs {
	public class BaseOptionConfig { }

	public class IntSliderConfig : BaseOptionConfig {
		public int min;
		public int max = 100;
	}

	public class SliderConfig : BaseOptionConfig {
		public float min;
		public float max = 100f;
		public string FormatString = "{0:0.00}";
	}

	public class IntFieldConfig : BaseOptionConfig {
		public int Min = int.MinValue;
	}
}

namespace RiskOfOptions.Options {
	/// <summary>A control on the settings screen, bound to its config entry</summary>
	public abstract class BaseOption {
		public readonly ConfigEntryBase entry;
		public readonly BaseOptionConfig config;

		protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) {
			this.entry = entry;
			this.config = config;
		}
	}

	public class IntSliderOption : BaseOption {
		public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
	}

	public class SliderOption : BaseOption {
		public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config) { }
	}

	public class IntFieldOption : BaseOption {
		public IntFieldOption(ConfigEntry<int> configEntry, IntFieldConfig config) : base(configEntry, config) { }
	}

	public class CheckBoxOption : BaseOption {
		public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry, null) { }
	}

	public class KeyBindOption : BaseOption {
		public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, null) { }
	}
}
