/*
 * Drives the debug keys through the plug-in's Update, with pressed keys set by hand in
 * Input.keysDown. With the setting off, F2 drops nothing. With it on, each pressed key drops one
 * droplet of its item from the host's body. Off the server, the keys only log a message.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class DebugKeyTests : GameTest {
	/// <summary>
	/// Matches droplets to an item by comparing the pickup index value with the item index.
	/// </summary>
	private static int Dropped(ItemDef item) => PickupDropletController.droplets.Count(drop => drop.pickup.pickupIndex.value == (int)item.itemIndex);

	[Fact]
	public void DebugKeysDropItemsInFrontOfTheHost() {
		// Registering the player as the local user gives the drops their position and aim.
		LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = player });
		player.transform.position = new Vector3(1f, 2f, 3f);
		player.gameObject.AddComponent<InputBankTest>().aimDirection = new Vector3(0f, -3f, 4f);
		Input.keysDown.Add(KeyCode.F2);
		plugin.Update();
		Assert.Empty(PickupDropletController.droplets);

		Set(UncapPlayerLevel.debugKeys, true);
		plugin.Update();
		// Exactly one droplet: F2's Prayer Beads, at the body's position.
		var (_, position, velocity) = Assert.Single(PickupDropletController.droplets);
		Assert.Equal(1, Dropped(DLC2Content.Items.ExtraStatsOnLevelUp));
		Assert.Equal((1f, 2f, 3f), (position.x, position.y, position.z));
		Assert.Equal((0f, 20f, 5f), (velocity.x, velocity.y, velocity.z));

		Input.keysDown.Clear();
		Input.keysDown.Add(KeyCode.F3);
		Input.keysDown.Add(KeyCode.F4);
		plugin.Update();
		Assert.Equal((1, 1), (Dropped(DLC2Content.Items.OnLevelUpFreeUnlock), Dropped(RoR2Content.Items.GoldOnHit)));

		NetworkServer.active = false;
		Assert.Contains("The debug keys only work for the host", CaptureLog(plugin.Update));
		// The count stays at the three drops made before.
		Assert.Equal(3, PickupDropletController.droplets.Count);
	}
}
