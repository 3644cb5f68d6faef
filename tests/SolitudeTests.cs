using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class SolitudeTests : GameTest {
	private int FreeUnlocks => player.GetBuffCount(DLC2Content.Buffs.FreeUnlocks);

	[Fact]
	public void GoldBecomesLevelsAndSolitudeTurnsIntoPearls() {
		Set(UncapPlayerLevel.solitudePearlLevel, 5);
		master.inventory.GiveItem(DLC2Content.Items.OnLevelUpFreeUnlock);

		// A small chest's cost in gold is one level at the team's exact next cost
		master.GiveMoney(25);
		Assert.Equal((2u, 0ul, 31ul), Bar);
		Assert.Equal((0u, 0f, 1), (master.money, master.moneyEarnedSoFar, FreeUnlocks));

		// Three levels at 31 each cross two levels: the free unlock of the one the game counts, and one more
		master.GiveMoney(75);
		Assert.Equal((4u, 14ul), (Bar.level, Bar.experience));
		Assert.Equal((3, 1u), (FreeUnlocks, master.trackedFreeUnlocks));

		master.GiveMoney(250);
		Assert.Equal(8u, Bar.level);
		Assert.Equal((7, 4u), (FreeUnlocks, master.trackedFreeUnlocks));
		Assert.Equal(0, master.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock));
		Assert.Equal(1, master.inventory.GetItemCountEffective(RoR2Content.Items.Pearl));
		master.GiveMoney(10);
		Assert.Equal(10u, master.money);
	}

	[Fact]
	public void SolitudeLeavesWhatItDoesNotTrack() {
		// Without the item, a change of several levels adds no free unlock
		teamManager.GiveTeamExperience(TeamIndex.Player, 99);
		Assert.Equal((4u, 0), (Bar.level, FreeUnlocks));

		// With it, a change of one level adds only the game's own one a stack
		master.inventory.GiveItem(DLC2Content.Items.OnLevelUpFreeUnlock, 2);
		teamManager.GiveTeamExperience(TeamIndex.Player, 74);
		Assert.Equal((5u, 2, 0u), (Bar.level, FreeUnlocks, master.trackedFreeUnlocks));

		// A small chest costing nothing gives no experience
		var chest = CharacterMaster.costOfSmallChest;
		CharacterMaster.costOfSmallChest = 0;
		undo.Add(() => CharacterMaster.costOfSmallChest = chest);
		master.GiveMoney(25);
		Assert.Equal((5u, 0ul, 25f), (Bar.level, Bar.experience, master.moneyEarnedSoFar));

		// A client keeps the game's own handling
		CharacterMaster.costOfSmallChest = chest;
		NetworkServer.active = false;
		master.GiveMoney(25);
		Assert.Equal((5u, 50f), (Bar.level, master.moneyEarnedSoFar));

		// The Pearl level never stands above the player Max level
		Set(UncapPlayerLevel.solitudePearlLevel, 200);
		Set(UncapPlayerLevel.maxPlayerLevel, 150);
		Assert.Equal(150u, UncapPlayerLevel.SolitudePearlLevel);
	}
}
