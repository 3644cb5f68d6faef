/*
 * When the debug-keys setting is on, each Update checks three configured keys. On the host only, a
 * pressed key drops the matching item as a pickup droplet from the first local user's body.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace UncapPlayerLevel {
	internal static class DebugKeys {		
		public static void Update() {
			if (!UncapPlayerLevel.debugKeys.Value) return;
			
			if (UncapPlayerLevel.spawnPrayerBeadsKey.Value.IsDown()) Spawn(DLC2Content.Items.ExtraStatsOnLevelUp);
			if (UncapPlayerLevel.spawnSolitudeKey.Value.IsDown()) Spawn(DLC2Content.Items.OnLevelUpFreeUnlock);
			if (UncapPlayerLevel.spawnBrittleCrownKey.Value.IsDown()) Spawn(RoR2Content.Items.GoldOnHit);
		}
		
		private static void Spawn(ItemDef item) {
			if (!item || !Run.instance) return;
			
			if (!NetworkServer.active) {
				Log.Warning("The debug keys only work for the host");
				return;
			}
			
			var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
			if (!body) return;
			
			var direction = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
			// Flattening the aim keeps a steep look up or down from steering the throw. The
			// droplet then always gets 20 units up plus 5 along the level heading.
			direction.y = 0f;
			
			var drop = new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex));
			PickupDropletController.CreatePickupDroplet(drop, body.corePosition, Vector3.up * 20f + direction.normalized * 5f, false);
			Log.Info($"Debug key pressed, spawned {item.name}");
		}
	}
}
