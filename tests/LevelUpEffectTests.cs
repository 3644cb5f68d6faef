/*
 * Checks the level-up ring, the level-up sound and the Prayer Beads golden flash, counting spawned
 * effects by prefab name and sounds by team. Intervals are measured in Time.unscaledTime, which
 * the tests move by hand, so at an interval of 1, a second level-up at the same time shows
 * nothing. The switches and intervals hold only for the player team.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class LevelUpEffectTests : GameTest {
	private static int Shown(string effect) => EffectManager.spawnedEffects.Count(spawned => spawned.prefab.name == effect);
	private static int Rings => Shown("Prefabs/Effects/LevelUpEffect");
	private static int Flashes => Shown("Prefabs/Effects/ExtraStatsOnLevelUpEffect");
	private static int Sounds(TeamIndex team) => LevelUpEffectManager.soundsPlayed.Count(played => played == team);

	/// <summary>One level-up of a team, every level costing 20</summary>
	private void LevelUp(TeamIndex team = TeamIndex.Player) => teamManager.GiveTeamExperience(team, 20);

	[Fact]
	public void LevelUpRingsAndSoundsFollowTheirSwitchesAndIntervals() {
		// With the multiplier at 100, every level costs 20, so each LevelUp is exactly one level.
		Set(UncapPlayerLevel.playerXpMultiplier, 100f);
		LevelUp();
		LevelUp();
		Assert.Equal((1, 1), (Rings, Sounds(TeamIndex.Player)));
		Time.unscaledTime = 1f;
		LevelUp();
		Assert.Equal((2, 2), (Rings, Sounds(TeamIndex.Player)));

		Set(UncapPlayerLevel.levelUpEffectInterval, 0);
		Set(UncapPlayerLevel.levelUpSoundInterval, 0);
		LevelUp();
		LevelUp();
		Assert.Equal((4, 4), (Rings, Sounds(TeamIndex.Player)));

		Set(UncapPlayerLevel.levelUpEffect, false);
		Set(UncapPlayerLevel.levelUpSound, false);
		LevelUp();
		Assert.Equal((4, 4), (Rings, Sounds(TeamIndex.Player)));

		// Other teams keep every effect
		AddCharacter(TeamIndex.Monster);
		LevelUp(TeamIndex.Monster);
		LevelUp(TeamIndex.Monster);
		// The monster's two level-ups at interval 0 with both switches off still give two rings
		// and two sounds.
		Assert.Equal((6, 2), (Rings, Sounds(TeamIndex.Monster)));

		// A new run forgets the times kept
		Set(UncapPlayerLevel.levelUpEffect, true);
		Set(UncapPlayerLevel.levelUpEffectInterval, 1);
		Time.unscaledTime = 5f;
		LevelUp();
		LevelUp();
		// At time 5, the second level-up was held back, leaving 7 rings; after the new Run, the
		// same time shows the eighth.
		Assert.Equal(7, Rings);
		new GameObject().AddComponent<Run>().Start();
		LevelUp();
		Assert.Equal(8, Rings);
	}

	[Fact]
	public void TheGoldenFlashFollowsItsOwnSwitchAndInterval() {
		master.inventory.GiveItem(DLC2Content.Items.ExtraStatsOnLevelUp);
		// 20, 31, 48 and 74 are the first four level costs, so each call is one bead level; the 31
		// at the same time shows no flash.
		master.TrackBeadExperience(20);
		master.TrackBeadExperience(31);
		Assert.Equal(1, Flashes);

		Set(UncapPlayerLevel.beadEffectInterval, 0);
		master.TrackBeadExperience(48);
		Assert.Equal(2, Flashes);
		Set(UncapPlayerLevel.beadEffect, false);
		master.TrackBeadExperience(74);
		// With the flash off, the level still reaches 5.
		Assert.Equal((5u, 2), (master.oldBeadLevel, Flashes));
	}
}
