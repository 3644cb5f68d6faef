/*
 * Checks the plug-in against its two companions: the team levels it hands to the save companion
 * and gets back from it, and the settings screen it fills through the options companion. Each test
 * runs on the server run that GameTest sets up. Saved reads the save model straight from the
 * hooks, so a test can compare it before and after a load. Load plays the game's loading of a save
 * by raising the loading flag with the save attached and starting a fresh TeamManager.
 */
using BepInEx.Configuration;
using ProperSave;
using ProperSave.Data;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using System.Numerics;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class CompatTests : GameTest {
	/// <summary>
	/// Yields null when TryCreateSaveData returns false.
	/// </summary>
	private static ProperSaveModel Saved() => TeamManagerHooks.TryCreateSaveData(out var model) ? model : null;

	private void Load(SaveFile save) {
		Loading.IsLoading = true;
		Loading.CurrentSave = save;
		// Resets both static fields in one undo step, so no later test starts while a save still
		// counts as loading.
		undo.Add(() => (Loading.IsLoading, Loading.CurrentSave) = (false, null));
		new GameObject().AddComponent<TeamManager>().Start();
	}

	[Fact]
	public void SavedTeamLevelsAreRestoredExactly() {
		// 3^100 is about 5.2e47, far past a ulong's 1.8e19, so the saved numbers must be strings
		// wider than 64 bits.
		TeamManagerHooks.GiveExperience(TeamIndex.Player, BigInteger.Pow(3, 100));
		var before = Saved();
		var save = new SaveFile();
		// Building a SaveFile raises OnGatherSaveData, as the handler added further down shows,
		// and the plug-in's entry must match the model read straight from the hooks in every
		// field.
		var model = save.TryGetModdedData<ProperSaveModel>("UncapPlayerLevel.DATA");
		Assert.Equivalent(before, model, strict: true);
		Assert.True(BigInteger.Parse(model.TeamNextLevelExperience[PlayerTeam]) > ulong.MaxValue);

		// The game replays the saved experience once while loading; that is not counted again
		Load(save);
		// The amount is not checked: whatever the first grant after the load is, it is not
		// counted, so Saved() still equals before.
		TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 12345);
		Assert.Equivalent(before, Saved(), strict: true);
		TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 1);
		// A grant of 1 lands exactly on the restored BigInteger, so the restored experience is the
		// full value and not a 64-bit cut.
		Assert.Equal(BigInteger.Parse(before.TeamExperience[PlayerTeam]) + 1, BigInteger.Parse(Saved().TeamExperience[PlayerTeam]));

		NetworkServer.active = false;
		// Off the server nothing is gathered under the key.
		Assert.Null(new SaveFile().TryGetModdedData<ProperSaveModel>("UncapPlayerLevel.DATA"));
	}

	[Fact]
	public void ABadSaveLeavesTheTeamsAsTheyWere() {
		var settings = UncapPlayerLevel.Settings;
		var teams = new[] { new LevelProgress(in settings), new LevelProgress(in settings) };
		// A default model holds no team data, so TryApplyTo reports false.
		Assert.False(new ProperSaveModel().TryApplyTo(teams, in settings));

		// Arrays of other lengths fill the teams that all of them have
		var shorter = new ProperSaveModel { TeamLevel = new uint[] { 5, 6, 7 }, TeamExperience = new[] { "3" }, TeamNextLevelExperience = new[] { "100", "200" } };
		// The overlap is one team, since TeamExperience has one entry: teams[0] gets level 5,
		// experience 3 and cost 100, and teams[1] keeps level 1.
		Assert.True(shorter.TryApplyTo(teams, in settings));
		Assert.Equal((5u, new BigInteger(3), new BigInteger(100)), (teams[0].Level, teams[0].Experience, teams[0].NextLevelCost));
		Assert.Equal(1u, teams[1].Level);

		var unreadable = new ProperSaveModel { TeamLevel = new uint[] { 9, 9 }, TeamExperience = new[] { "1", "x" }, TeamNextLevelExperience = new[] { "9", "9" } };
		// "x" is no number, so the whole apply fails and neither team changes; teams[0] keeps
		// level 5, not 9.
		Assert.False(unreadable.TryApplyTo(teams, in settings));
		Assert.Equal((5u, 1u), (teams[0].Level, teams[1].Level));

		// Through the game: the warning, and the experience the game replays is counted
		Action<Dictionary<string, object>> spoil = data => data["UncapPlayerLevel.DATA"] = unreadable;
		// The handler runs after the plug-in's own, replacing its entry with the unreadable model,
		// and is removed right after so no later save is spoiled.
		SaveFile.OnGatherSaveData += spoil;
		var save = new SaveFile();
		SaveFile.OnGatherSaveData -= spoil;
		Assert.Contains("[Warning: UncapPlayerLevel] The save file has no team levels in it", CaptureLog(() => Load(save)));
		TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 20);
		// The failed restore lets the replayed 20 count, and at the default cost of 20 the team
		// reaches level 2.
		Assert.Equal(2u, TeamManager.instance.teamLevels[PlayerTeam]);
	}

	[Fact]
	public void TheSettingsScreenHoldsEverySettingAndChangesTheNextLevelUp() {
		Assert.StartsWith("Removes the level cap of 94", ModSettingsManager.description);
		Assert.Equal((256, 256), (ModSettingsManager.icon.texture.width, ModSettingsManager.icon.texture.height));
		var options = ModSettingsManager.options;
		// 19 options in the config's order: the cost slider first, the multiplier second, a key
		// bind last.
		Assert.Equal(19, options.Count);
		Assert.Same(UncapPlayerLevel.initialPlayerLevelCost, options[0].entry);
		var cost = Assert.IsType<IntSliderConfig>(options[0].config);
		Assert.Equal((1, 1024), (cost.min, cost.max));
		var multiplier = Assert.IsType<SliderConfig>(Assert.IsType<SliderOption>(options[1]).config);
		Assert.Equal((100f, 1000f), (multiplier.min, multiplier.max));
		Assert.IsType<KeyBindOption>(options[18]);

		// Max level is found by its entry rather than its position.
		var maxLevel = Assert.IsType<IntFieldOption>(options.Single(option => option.entry == UncapPlayerLevel.maxPlayerLevel));
		Assert.Equal(1, ((IntFieldConfig)maxLevel.config).Min);
		// Changed through the option's own entry, the max of 3 applies on the next level-up: 2^100
		// experience would go far past level 3, but the bar stops there.
		Set((ConfigEntry<int>)maxLevel.entry, 3);
		TeamManagerHooks.GiveExperience(TeamIndex.Player, BigInteger.Pow(2, 100));
		Assert.Equal(3u, Bar.level);
	}

	[Fact]
	public void TheIconIsTakenFromAFolderUpOrLeftOut() {
		// The icon and the option list are static and Init registers options again, so both are
		// saved here and put back after the test.
		var (icon, options) = (ModSettingsManager.icon, ModSettingsManager.options.ToList());
		undo.Add(() => {
			ModSettingsManager.icon = icon;
			ModSettingsManager.options.Clear();
			ModSettingsManager.options.AddRange(options);
		});
		var folder = Directory.CreateTempSubdirectory().FullName;
		File.Copy(Path.Combine(AppContext.BaseDirectory, "icon.png"), Path.Combine(folder, "icon.png"));

		ModSettingsManager.icon = null;
		// The icon sits one folder above the folder holding the DLL, so it is found; one folder
		// deeper, it is two up and Init leaves the icon unset.
		RiskOfOptionsCompat.Init(Path.Combine(folder, "plugins", "UncapPlayerLevel.dll"));
		Assert.NotNull(ModSettingsManager.icon);

		ModSettingsManager.icon = null;
		RiskOfOptionsCompat.Init(Path.Combine(folder, "plugins", "UncapPlayerLevel", "UncapPlayerLevel.dll"));
		Assert.Null(ModSettingsManager.icon);
	}
}
