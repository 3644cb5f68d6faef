// Stand-in for the BepInEx loader: the plug-in attributes, the loader's part of BaseUnityPlugin (its info,
// log source and config file), the list of loaded plug-ins, config files read and written for real, and
// log sources that write to the console.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx {
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute {
		public BepInPlugin(string GUID, string Name, string Version) {
			this.GUID = GUID;
			this.Name = Name;
		}

		public string GUID { get; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute {
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
	}

	public class PluginInfo {
		/// <summary>The path of the plug-in's DLL</summary>
		public string Location { get; set; }
	}

	public static class Paths {
		public static string ConfigPath { get; set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour {
		/// <summary>Does the loader's part: the plug-in's info, its log source and its config file</summary>
		protected BaseUnityPlugin() {
			var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info);
			Info = info;
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
		}

		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Bootstrap {
	public static class Chainloader {
		/// <summary>The loaded plug-ins by GUID</summary>
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
	}
}

namespace BepInEx.Logging {
	public class ManualLogSource {
		private readonly string sourceName;

		public ManualLogSource(string sourceName) => this.sourceName = sourceName;

		public void LogDebug(object data) => Log("Debug", data);
		public void LogError(object data) => Log("Error", data);
		public void LogFatal(object data) => Log("Fatal", data);
		public void LogInfo(object data) => Log("Info", data);
		public void LogMessage(object data) => Log("Message", data);
		public void LogWarning(object data) => Log("Warning", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
	}
}

namespace BepInEx.Configuration {
	/// <summary>A file of [Section] headers and Key = value lines, each value under its description as a comment</summary>
	public class ConfigFile {
		private readonly Dictionary<(string, string), string> values = new();
		private readonly List<ConfigEntryBase> entries = new();

		/// <summary>Reads the file where there is one; nothing is written before the first Bind</summary>
		public ConfigFile(string configPath) {
			ConfigFilePath = configPath;
			Reload();
		}

		public string ConfigFilePath { get; }

		/// <returns>An entry holding the file's value where it has one, else the default; the file is saved with it</returns>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
			entries.Add(entry);
			if (values.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
			Save();
			return entry;
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		/// <summary>Reads the file again, into every entry bound so far</summary>
		public void Reload() {
			values.Clear();
			if (File.Exists(ConfigFilePath)) {
				var section = "";
				foreach (var line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim())) {
					var equals = line.IndexOf('=');
					if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
					else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
				}
			}

			foreach (var entry in entries) {
				if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
			}
		}

		public void Save() {
			var text = new StringBuilder();
			foreach (var section in entries.GroupBy(entry => entry.Section)) {
				text.AppendLine($"[{section.Key}]").AppendLine();
				foreach (var entry in section) {
					text.AppendLine($"# {entry.Description.Description}").AppendLine($"{entry.Key} = {entry.GetSerializedValue()}").AppendLine();
				}
			}
			File.WriteAllText(ConfigFilePath, text.ToString());
		}
	}

	public abstract class ConfigEntryBase {
		protected ConfigEntryBase(string section, string key, ConfigDescription description) {
			Section = section;
			Key = key;
			Description = description;
		}

		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }

		public abstract string GetSerializedValue();

		/// <summary>Takes a value as the file writes it; one that won't read leaves the value as it is</summary>
		public abstract void SetSerializedValue(string text);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase {
		private readonly ConfigFile file;
		private T value;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) {
			this.file = file;
			value = Clamp(defaultValue);
		}

		/// <summary>Kept within the acceptable values; setting it saves the file</summary>
		public T Value {
			get => value;
			set {
				this.value = Clamp(value);
				file.Save();
			}
		}

		private T Clamp(T newValue) => Description.AcceptableValues == null ? newValue : (T)Description.AcceptableValues.Clamp(newValue);

		public override string GetSerializedValue() =>
			value is KeyboardShortcut shortcut ? shortcut.MainKey.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);

		public override void SetSerializedValue(string text) {
			try {
				value = Clamp(typeof(T) == typeof(KeyboardShortcut)
					? (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text))
					: (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
			} catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
		}
	}

	public class ConfigDescription {
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase {
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
		public AcceptableValueRange(T minValue, T maxValue) {
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public struct KeyboardShortcut {
		public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

		public KeyCode MainKey { get; }

		public bool IsDown() => Input.GetKeyDown(MainKey);
	}
}
