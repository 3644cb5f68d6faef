using RoR2;
using System.Numerics;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class TeamLevelTests : GameTest {
	[Fact]
	public void TeamExperienceLevelsPastTheCap() {
		Set(UncapPlayerLevel.levelUpSoundInterval, 0);
		foreach (var amount in new ulong[] { 10, 10, 15 }) teamManager.GiveTeamExperience(TeamIndex.Player, amount);
		Assert.Equal((2u, 15ul, 31ul), Bar);
		teamManager.GiveTeamExperience(TeamIndex.Player, 100);
		Assert.Equal((4u, 36ul, 74ul), Bar);
		Assert.Equal(4f, player.level);
		Assert.Equal(2, LevelUpEffectManager.soundsPlayed.Count);

		teamManager.SetTeamLevel(TeamIndex.Player, 3);
		Assert.Equal((3u, 0ul, 48ul), Bar);
		Assert.Equal(3f, player.level);
		Assert.Equal(2, LevelUpEffectManager.soundsPlayed.Count);

		// Each level ten times the one before, from 1: levels 1 to 25 cost (10^25 - 1) / 9, more than 64 bits
		Set(UncapPlayerLevel.initialPlayerLevelCost, 1);
		Set(UncapPlayerLevel.playerXpMultiplier, 1000f);
		teamManager.SetTeamLevel(TeamIndex.Player, 1);
		var cost = BigInteger.Pow(10, 25);
		TeamManagerHooks.GiveExperience(TeamIndex.Player, (cost - 1) / 9 + cost / 2);
		// The bar is shifted down to 62 bits: 10^25 has 84
		Assert.Equal((26u, (ulong)(cost / 2 >> 22), (ulong)(cost >> 22)), Bar);

		Set(UncapPlayerLevel.maxPlayerLevel, 150);
		TeamManagerHooks.GiveExperience(TeamIndex.Player, BigInteger.Pow(2, 3000));
		Assert.Equal((150u, 0ul), (Bar.level, Bar.experience));
	}

	[Fact]
	public void ClientsSeeTheServersLevels() {
		teamManager.GiveTeamExperience(TeamIndex.Player, 135);
		var writer = new NetworkWriter();
		Assert.True(teamManager.OnSerialize(writer, true));

		NetworkServer.active = false;
		player.level = 1;
		var client = new GameObject().AddComponent<TeamManager>();
		client.Start();
		client.OnDeserialize(new NetworkReader(writer.ToArray()), true);
		Assert.Equal(teamManager.teamLevels, client.teamLevels);
		Assert.Equal(teamManager.teamExperience, client.teamExperience);
		Assert.Equal(teamManager.teamNextLevelExperience, client.teamNextLevelExperience);
		Assert.Equal(4f, player.level);

		// Later syncs carry only the teams that changed
		NetworkServer.active = true;
		teamManager.syncVarDirtyBits = 0;
		Assert.False(teamManager.OnSerialize(new NetworkWriter(), false));
		teamManager.GiveTeamExperience(TeamIndex.Monster, 20);
		writer = new NetworkWriter();
		Assert.True(teamManager.OnSerialize(writer, false));
		Assert.Equal(1u << (int)TeamIndex.Monster, new NetworkReader(writer.ToArray()).ReadPackedUInt32());

		NetworkServer.active = false;
		client.OnDeserialize(new NetworkReader(writer.ToArray()), false);
		Assert.Equal(2u, client.teamLevels[(int)TeamIndex.Monster]);
	}

	/// <summary>Starts the teams again with a flat cost of 1024 a level</summary>
	private void UseFlatCost() {
		Set(UncapPlayerLevel.initialPlayerLevelCost, 1024);
		Set(UncapPlayerLevel.playerXpMultiplier, 100f);
		teamManager.Start();
	}

	/// <summary>With a flat cost of 1024 a level, the total experience the player team holds</summary>
	private ulong Total => (Bar.level - 1ul) * 1024 + Bar.experience;

	private void Kill(float level, uint expReward, int spawnValue = 0) {
		var (_, monster) = AddCharacter(TeamIndex.Monster);
		monster.level = level;
		var rewards = monster.gameObject.AddComponent<DeathRewards>();
		rewards.characterBody = monster;
		rewards.expReward = expReward;
		rewards.spawnValue = spawnValue;
		rewards.OnKilledServer(new DamageReport { attackerBody = player });
	}

	[Fact]
	public void KillsWorthMoreThan32BitsCountInFull() {
		UseFlatCost();

		Kill(level: 1e6f, expReward: 1_000_000);
		Assert.Equal((ulong)(1_000_000d * (1d + (1e6 - 1d) * 0.3)), Total);
	}

	[Fact]
	public void KillRewardsFollowTheGameBelow32BitsAndTheSpawnValueAndAmbientLevelAbove() {
		UseFlatCost();

		Kill(level: 11f, expReward: 100);
		Assert.Equal(400ul, Total);

		// The spawn value replaces the reward once it tops 32 bits
		Run.instance.compensatedDifficultyCoefficient = 4f;
		Kill(level: 1f, expReward: 1, spawnValue: int.MaxValue);
		Assert.Equal(400ul + 4ul * int.MaxValue, Total);

		// A level past the int range counts at the run's ambient level where that is higher
		Run.instance.compensatedDifficultyCoefficient = 1f;
		Run.instance.ambientLevel = 1e10f;
		var before = Total;
		Kill(level: 3e9f, expReward: 20);
		Assert.Equal((ulong)(20d * (1d + ((double)1e10f - 1d) * 0.3)), Total - before);
	}
}
