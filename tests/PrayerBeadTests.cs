using RoR2;
using System.Numerics;
using UnityEngine;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class PrayerBeadTests : GameTest {
	private const string GoldenFlash = "Prefabs/Effects/ExtraStatsOnLevelUpEffect";

	private int BuffCount(CharacterBody body) => body.GetBuffCount(DLC2Content.Buffs.ExtraStatsOnLevelUpBuff);

	[Fact]
	public void PrayerBeadsLevelPastTheCap() {
		master.inventory.GiveItem(DLC2Content.Items.ExtraStatsOnLevelUp);
		teamManager.GiveTeamExperience(TeamIndex.Player, 20);
		Assert.Equal(2u, master.oldBeadLevel);
		Assert.NotEqual(0u, master.newBeadLevel & 1u << 31);
		Assert.Equal(1, BuffCount(player));
		Assert.Single(EffectManager.spawnedEffects, effect => effect.prefab.name == GoldenFlash);

		TeamManagerHooks.GiveExperience(TeamIndex.Player, BigInteger.Pow(2, 300));
		Assert.True(master.oldBeadLevel > 94);
		Assert.Equal((int)master.oldBeadLevel - 1, BuffCount(player));

		// Fields another writer put there, without the flag, are read as they are: 20 experience from level 1
		master.newBeadLevel = 0;
		master.oldBeadLevel = 1;
		master.beadExperience = 20;
		master.TrackBeadExperience(31);
		Assert.Equal(3u, master.oldBeadLevel);

		var body = new GameObject().AddComponent<CharacterBody>();
		master.OnBodyStart(body);
		Assert.Equal(2, BuffCount(body));

		master.OnBeadReset(true);
		Assert.Equal((1u, 0ul), (master.oldBeadLevel, master.beadExperience));
		master.TrackBeadExperience(20);
		Assert.Equal(2u, master.oldBeadLevel);
	}

	/// <summary>A new player holding beads, given experience through the 64-bit path or the big-number one; its bead level and experience</summary>
	private (uint level, ulong experience) Beads(int stacks, int statsGained, ulong amount, bool big = false) {
		var (beadMaster, body) = AddCharacter(TeamIndex.Player);
		beadMaster.inventory.GiveItem(DLC2Content.Items.ExtraStatsOnLevelUp, stacks);
		beadMaster.numberOfBeadStatsGained_XPGainNerf = statsGained;
		if (big) PrayerBeadHooks.GiveTeamExperience(TeamIndex.Player, amount);
		else beadMaster.TrackBeadExperience(amount);
		UnityEngine.Object.Destroy(body.gameObject);
		// The experience is kept scaled by 2^16, the cost's fraction bits
		return (beadMaster.oldBeadLevel, beadMaster.beadExperience >> 16);
	}

	[Fact]
	public void BeadFactorsAndBothPathsAgree() {
		Assert.Equal((2u, 0ul), Beads(stacks: 1, statsGained: 0, amount: 20));
		// A quarter a further stack, truncated: two stacks give no more, five give double
		Assert.Equal((2u, 0ul), Beads(stacks: 2, statsGained: 0, amount: 20));
		Assert.Equal((2u, 20ul), Beads(stacks: 5, statsGained: 0, amount: 20));
		// 2.5 % a stat gained, truncated: 40 stats would take it all, and a fifth is left
		Assert.Equal((1u, 19ul), Beads(stacks: 1, statsGained: 39, amount: 19));
		Assert.Equal((2u, 4ul), Beads(stacks: 1, statsGained: 40, amount: 120));
		Assert.Equal((2u, 20ul), Beads(stacks: 5, statsGained: 40, amount: 40));

		Assert.Equal(Beads(stacks: 1, statsGained: 40, amount: 121), Beads(stacks: 1, statsGained: 40, amount: 121, big: true));
		Assert.Equal(Beads(stacks: 9, statsGained: 80, amount: 999), Beads(stacks: 9, statsGained: 80, amount: 999, big: true));
	}
}
