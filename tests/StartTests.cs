/*
 * Starts the plug-in again, as the game's next launch would, and checks what the start leaves
 * behind: the config file, the mod's entry in the network mod list, the hooks and options it adds,
 * and how it takes over an older config file. Restart snapshots every writable static field of the
 * game and the plug-in, the plug-in list and the options, and queues their return in undo, so a
 * second plug-in's state does not reach later tests. Hooks are counted as the growth of each
 * static delegate's invocation list.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using System.Reflection;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class StartTests : GameTest {
	private const string ConfigFile = "sytara.UncapPlayerLevel.cfg";
	private const string OldConfigFile = "SelraVo.UncapPlayerLevel.cfg";

	/// <summary>
	/// Generic type definitions are skipped because their statics can't be read without type
	/// arguments, and readonly and const fields because they can't be set back.
	/// </summary>
	private static IEnumerable<FieldInfo> Statics => typeof(Run).Assembly.GetTypes().Concat(typeof(UncapPlayerLevel).Assembly.GetTypes())
		.Where(type => !type.ContainsGenericParameters)
		.SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
		.Where(info => !info.IsInitOnly && !info.IsLiteral);

	/// <summary>How many handlers each event of the game and the companions holds</summary>
	private static Dictionary<string, int> Handlers() => Statics
		.Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType) && !field.Name.StartsWith("<"))
		.ToDictionary(field => $"{field.DeclaringType.FullName}.{field.Name}", field => ((Delegate)field.GetValue(null))?.GetInvocationList().Length ?? 0);

	/// <summary>Starts the plug-in again on a config folder, as the game's next start would; all it changed is put back after the test</summary>
	private string Restart(string folder, bool companions = false) {
		var statics = Statics.ToDictionary(field => field, field => field.GetValue(null));
		var infos = Chainloader.PluginInfos.ToList();
		var options = ModSettingsManager.options.ToList();
		undo.Add(() => {
			foreach (var (field, value) in statics) field.SetValue(null, value);
			Chainloader.PluginInfos.Clear();
			infos.ForEach(info => Chainloader.PluginInfos.Add(info.Key, info.Value));
			ModSettingsManager.options.Clear();
			ModSettingsManager.options.AddRange(options);
		});

		// Each start sees exactly the chosen set of companions, and undo puts the original list
		// back.
		foreach (var guid in new[] { ProperSaveCompat.GUID, RiskOfOptionsCompat.GUID }) {
			if (companions) Chainloader.PluginInfos[guid] = new PluginInfo();
			else Chainloader.PluginInfos.Remove(guid);
		}
		Paths.ConfigPath = folder;
		// The start's log goes to the console, and it is returned so tests can look for warnings.
		return CaptureLog(() => new UncapPlayerLevel().Awake());
	}

	private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

	[Fact]
	public void StartBindsTheSettingsListsTheModAndInstallsEveryHook() {
		var before = Handlers();
		var folder = NewFolder();
		Restart(folder);

		var lines = File.ReadAllLines(Path.Combine(folder, ConfigFile));
		// The sections come in this order with 19 settings; Player and Beads share the same four
		// names, so each of those lines appears twice.
		Assert.Equal(new[] { "[Player]", "[Beads]", "[Solitude]", "[Effects]", "[Debug]" }, lines.Where(line => line.StartsWith("[")));
		Assert.Equal(new[] {
			"Initial level cost = 20", "Max level = 2147483647", "How many levels per level up = 1", "XP multiplicator = 155",
			"Initial level cost = 20", "Max level = 2147483647", "How many levels per level up = 1", "XP multiplicator = 155",
			"Pearl level = 2147483647",
			"Level up effect = True", "Level up effect interval = 1", "Level up sound = True", "Level up sound interval = 1",
			"Prayer Beads effect = True", "Prayer Beads effect interval = 1",
			"Debug keys = False", "Spawn Prayer Beads = F2", "Spawn Longstanding Solitude = F3", "Spawn Brittle Crown = F4"
		}, lines.Where(line => line.Contains(" = ")));
		// The mod lists itself under its GUID and version.
		Assert.Contains("sytara.UncapPlayerLevel;2.0.2", NetworkModCompatibilityHelper.networkModList);

		var added = Handlers().ToDictionary(pair => pair.Key, pair => pair.Value - before[pair.Key]);
		var hooks = added.Where(pair => pair.Key.StartsWith("On.")).ToList();
		// Each On. field is a game hook event; all 16 gained exactly one handler, so none is
		// hooked twice.
		Assert.Equal(16, hooks.Count);
		Assert.All(hooks, pair => Assert.Equal(1, pair.Value));
		// Without the companions listed, no save handler is added, and the options stay at the 19
		// from the first start.
		Assert.Equal(0, added["ProperSave.Data.SaveFile.OnGatherSaveData"]);
		Assert.Equal(19, ModSettingsManager.options.Count);

		// With the companions listed, their parts start too
		var options = ModSettingsManager.options.Count;
		before = Handlers();
		Restart(NewFolder(), companions: true);
		// With them listed, the start adds one save handler and another 19 options.
		Assert.Equal(1, Handlers()["ProperSave.Data.SaveFile.OnGatherSaveData"] - before["ProperSave.Data.SaveFile.OnGatherSaveData"]);
		Assert.Equal(options + 19, ModSettingsManager.options.Count);
	}

	[Fact]
	public void AnEditedSettingIsReadOnTheNextStartWithinItsRange() {
		var folder = NewFolder();
		Restart(folder);
		var path = Path.Combine(folder, ConfigFile);
		File.WriteAllText(path, File.ReadAllText(path).Replace("Max level = 2147483647", "Max level = 150").Replace("Initial level cost = 20", "Initial level cost = 5000"));

		Restart(folder);
		// 5000 is read back clamped to the top of its range, 1024, while 150 is in range and also
		// reaches Settings.MaxLevel.
		Assert.Equal((150, 1024), (UncapPlayerLevel.maxPlayerLevel.Value, UncapPlayerLevel.initialPlayerLevelCost.Value));
		Assert.Equal(150u, UncapPlayerLevel.Settings.MaxLevel);
	}

	[Fact]
	public void TheOldSettingsAreTakenOver() {
		var folder = NewFolder();
		var old = Path.Combine(folder, OldConfigFile);
		File.WriteAllText(old, "[Player]\nMax level = 150\n");
		Restart(folder);
		// The old file is taken over and removed, and its value is read.
		Assert.False(File.Exists(old));
		Assert.Equal(150, UncapPlayerLevel.maxPlayerLevel.Value);

		// Where both exist, the current file stays as it is
		File.WriteAllText(old, "[Player]\nMax level = 7\n");
		// With the current file present, the old one stays in place and its 7 is ignored.
		Restart(folder);
		Assert.True(File.Exists(old));
		Assert.Equal(150, UncapPlayerLevel.maxPlayerLevel.Value);

		// An old file that can't be taken over, here a link to nothing, leaves a warning and the defaults
		folder = NewFolder();
		File.CreateSymbolicLink(Path.Combine(folder, OldConfigFile), Path.Combine(folder, "missing.cfg"));
		Assert.Contains("[Warning: UncapPlayerLevel] Could not take over the old config file", Restart(folder));
		// After the failed takeover, Max level keeps its default of int.MaxValue.
		Assert.Equal(int.MaxValue, UncapPlayerLevel.maxPlayerLevel.Value);
	}
}
