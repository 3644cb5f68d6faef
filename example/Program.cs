// The host's part, on the stand-ins: loads the plug-in as BepInEx would, then plays a short run as the game
// would, a player killing monsters of growing level. Run as: dotnet run --project example -- <config folder>
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Plugin = UncapPlayerLevel.UncapPlayerLevel;

var configFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "UncapPlayerLevel");
Directory.CreateDirectory(configFolder);
Paths.ConfigPath = configFolder;
Chainloader.PluginInfos[Plugin.PLUGIN_GUID] = new PluginInfo { Location = typeof(Plugin).Assembly.Location };
new Plugin().Awake();

NetworkServer.active = true;
new GameObject().AddComponent<Run>().Start();
var teamManager = new GameObject().AddComponent<TeamManager>();
teamManager.Start();
new GameObject().AddComponent<ExperienceManager>();

var master = new GameObject().AddComponent<CharacterMaster>();
master.gameObject.AddComponent<Inventory>();
master.teamIndex = TeamIndex.Player;
var player = new GameObject().AddComponent<CharacterBody>();
player.level = 1;
player.gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
master.OnBodyStart(player);

var playerTeam = (int)TeamIndex.Player;
foreach (var level in new[] { 1f, 1e3f, 1e6f, 1e12f, 1e18f, 1e24f, 1e30f }) {
	var monster = new GameObject().AddComponent<CharacterBody>();
	monster.level = level;
	monster.gameObject.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
	var rewards = monster.gameObject.AddComponent<DeathRewards>();
	rewards.characterBody = monster;
	rewards.expReward = 20;
	rewards.OnKilledServer(new DamageReport { attackerBody = player });
	UnityEngine.Object.Destroy(monster.gameObject);

	Console.WriteLine($"Killed a level {level:g3} monster: player level {teamManager.teamLevels[playerTeam]}, " +
		$"experience {teamManager.teamExperience[playerTeam]} of {teamManager.teamNextLevelExperience[playerTeam]}");
}
