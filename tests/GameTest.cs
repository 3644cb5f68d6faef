using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UncapPlayerLevel.Tests;

/// <summary>
/// The plug-in is loaded once for the whole run, as the game loads it, with both companions listed; each
/// test starts its own run on the server, with one player, and its changes are undone after it.
/// </summary>
public abstract class GameTest : IDisposable {
	protected const int PlayerTeam = (int)TeamIndex.Player;
	protected static readonly UncapPlayerLevel plugin;

	protected readonly List<Action> undo = new();
	protected readonly TeamManager teamManager;
	protected readonly CharacterMaster master;
	protected readonly CharacterBody player;

	static GameTest() {
		Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
		Chainloader.PluginInfos[UncapPlayerLevel.PLUGIN_GUID] = new PluginInfo { Location = typeof(UncapPlayerLevel).Assembly.Location };
		Chainloader.PluginInfos[ProperSaveCompat.GUID] = new PluginInfo();
		Chainloader.PluginInfos[RiskOfOptionsCompat.GUID] = new PluginInfo();
		plugin = new UncapPlayerLevel();
		plugin.Awake();
	}

	protected GameTest() {
		NetworkServer.active = true;
		Time.unscaledTime = 0f;
		EffectManager.spawnedEffects.Clear();
		LevelUpEffectManager.soundsPlayed.Clear();
		PickupDropletController.droplets.Clear();
		Input.keysDown.Clear();
		LocalUserManager.localUsersList.Clear();

		new GameObject().AddComponent<Run>().Start();
		teamManager = new GameObject().AddComponent<TeamManager>();
		teamManager.Start();
		new GameObject().AddComponent<ExperienceManager>();
		(master, player) = AddCharacter(TeamIndex.Player);
	}

	/// <summary>The player team's level, and its experience and next level cost as the bar shows them</summary>
	protected (uint level, ulong experience, ulong next) Bar =>
		(teamManager.teamLevels[PlayerTeam], teamManager.teamExperience[PlayerTeam], teamManager.teamNextLevelExperience[PlayerTeam]);

	protected (CharacterMaster, CharacterBody) AddCharacter(TeamIndex team) {
		var master = new GameObject().AddComponent<CharacterMaster>();
		master.gameObject.AddComponent<Inventory>();
		master.teamIndex = team;
		var body = new GameObject().AddComponent<CharacterBody>();
		body.level = 1;
		body.gameObject.AddComponent<TeamComponent>().teamIndex = team;
		master.OnBodyStart(body);
		undo.Add(() => UnityEngine.Object.Destroy(body.gameObject));
		return (master, body);
	}

	protected void Set<T>(ConfigEntry<T> entry, T value) {
		var old = entry.Value;
		undo.Add(() => entry.Value = old);
		entry.Value = value;
	}

	protected static string CaptureLog(Action action) {
		var console = Console.Out;
		var log = new StringWriter();
		Console.SetOut(log);
		try {
			action();
		} finally {
			Console.SetOut(console);
		}
		return log.ToString();
	}

	public void Dispose() {
		undo.Reverse();
		undo.ForEach(action => action());
	}
}
