// Stand-in for the game's code, the RoR2 assembly: not the game, only the members that the plug-in calls,
// the joins by which a game call reaches the plug-in's hooks, and lists where the host's part can see what
// a player would (effects, level-up sounds, dropped items). Members the game keeps private are public here,
// as in the publicized assembly the plug-in is written against.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
	/// <summary>
	/// The game's TeamIndex also has None at -1, and Lunar and Void after Monster, so its Count is
	/// larger; here Count is 3, which sizes TeamManager's arrays and TeamComponent's member lists.
	/// </summary>
	public enum TeamIndex { Neutral, Player, Monster, Count }
	public enum ItemIndex { }
	public enum BuffIndex { }
	public enum ItemTransformationTypeIndex { Default }
	public enum HullClassification { Human, Golem, BeetleQueen }

	public class ItemDef : UnityEngine.Object {
		public ItemIndex itemIndex;
	}

	public class BuffDef : UnityEngine.Object {
		public BuffIndex buffIndex;
	}

	public static class RoR2Content {
		public static class Items {
			public static readonly ItemDef GoldOnHit = new() { name = nameof(GoldOnHit), itemIndex = (ItemIndex)0 };
			public static readonly ItemDef Pearl = new() { name = nameof(Pearl), itemIndex = (ItemIndex)1 };
		}
	}

	public static class DLC2Content {
		public static class Items {
			public static readonly ItemDef ExtraStatsOnLevelUp = new() { name = nameof(ExtraStatsOnLevelUp), itemIndex = (ItemIndex)2 };
			public static readonly ItemDef OnLevelUpFreeUnlock = new() { name = nameof(OnLevelUpFreeUnlock), itemIndex = (ItemIndex)3 };
		}

		public static class Buffs {
			public static readonly BuffDef ExtraStatsOnLevelUpBuff = new() { name = nameof(ExtraStatsOnLevelUpBuff), buffIndex = (BuffIndex)0 };
			public static readonly BuffDef FreeUnlocks = new() { name = nameof(FreeUnlocks), buffIndex = (BuffIndex)1 };
		}
	}

	public class Inventory : MonoBehaviour {
		private readonly Dictionary<ItemIndex, int> counts = new();

		public void GiveItem(ItemDef item, int count = 1) => Add(item.itemIndex, count);

		public int GetItemCountEffective(ItemDef item) => Count(item.itemIndex);

		private int Count(ItemIndex item) => counts.TryGetValue(item, out var count) ? count : 0;

		private void Add(ItemIndex item, int count) => counts[item] = Count(item) + count;

		public struct ItemTransformation {
			public ItemIndex originalItemIndex;
			public ItemIndex newItemIndex;
			public int maxToTransform;
			public ItemTransformationTypeIndex transformationType;

			/// <summary>Turns up to maxToTransform of the original item into the new one</summary>
			public bool TryTransform(Inventory inventory, out int transformed) {
				transformed = Math.Min(inventory.Count(originalItemIndex), maxToTransform);
				if (transformed <= 0) return false;

				inventory.Add(originalItemIndex, -transformed);
				inventory.Add(newItemIndex, transformed);
				return true;
			}
		}
	}

	public class TeamComponent : MonoBehaviour {
		private static readonly List<TeamComponent>[] members = { new(), new(), new() };
		private TeamIndex team;

		/// <summary>Setting it moves the component to that team's members</summary>
		public TeamIndex teamIndex {
			get => team;
			set {
				members[(int)team].Remove(this);
				team = value;
				members[(int)team].Add(this);
			}
		}

		public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => members[(int)teamIndex].AsReadOnly();

		protected internal override void OnDestroy() => members[(int)team].Remove(this);
	}

	public class InputBankTest : MonoBehaviour {
		public Vector3 aimDirection;
	}

	public class CharacterBody : MonoBehaviour {
		public static event Action<CharacterBody> onBodyDestroyGlobal;

		public CharacterMaster master;
		public float level;
		public HullClassification hullClassification;
		private readonly Dictionary<BuffIndex, int> buffs = new();

		public Inventory inventory => master ? master.inventory : null;
		public TeamComponent teamComponent => GetComponent<TeamComponent>();
		public InputBankTest inputBank => GetComponent<InputBankTest>();
		public Vector3 corePosition => transform.position;
		public Vector3 footPosition => transform.position;

		public int GetBuffCount(BuffIndex buffIndex) => buffs.TryGetValue(buffIndex, out var count) ? count : 0;
		public int GetBuffCount(BuffDef buffDef) => GetBuffCount(buffDef.buffIndex);
		public void SetBuffCount(BuffIndex buffIndex, int count) => buffs[buffIndex] = count;

		private int SolitudeStack => inventory ? inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock) : 0;

		/// <summary>Takes the team's level; a change runs OnCalculatedLevelChanged and Longstanding Solitude's check</summary>
		public void OnTeamLevelChanged() {
			var oldLevel = level;
			level = TeamManager.instance.teamLevels[(int)teamComponent.teamIndex];
			if (level == oldLevel) return;

			OnCalculatedLevelChanged(oldLevel, level);
			if (SolitudeStack <= 0) return;

			var behavior = GetComponent<Items.OnLevelUpFreeUnlockBehavior>() ?? gameObject.AddComponent<Items.OnLevelUpFreeUnlockBehavior>();
			behavior.body = this;
			behavior.stack = SolitudeStack;
			behavior.LevelThresholdCheck();
		}

		/// <summary>Own body: on a rise, one free unlock a Longstanding Solitude stack, and the level-up event</summary>
		public void OnCalculatedLevelChanged(float oldLevel, float newLevel) => On.RoR2.CharacterBody.OnCalculatedLevelChangedChain((self, from, to) => {
			if (to <= from) return;
			self.SetBuffCount(DLC2Content.Buffs.FreeUnlocks.buffIndex, self.GetBuffCount(DLC2Content.Buffs.FreeUnlocks) + self.SolitudeStack);
			GlobalEventManager.OnCharacterLevelUp(self);
		})(this, oldLevel, newLevel);

		protected internal override void OnDestroy() => onBodyDestroyGlobal?.Invoke(this);
	}

	public class CharacterMaster : MonoBehaviour {
		public static ulong maxXPDisplay = 1_000_000_000;
		public static uint costOfSmallChest = 25;
		public static float chestPerLevelFactor = 1f;
		public static float stackingBonus = 0.5f;
		public static uint maxStacks = 3;
		public static float orbSpawnDistance = 2f;
		private static readonly System.Random random = new();

		public TeamIndex teamIndex;
		public uint money;
		public float moneyEarnedSoFar;
		public uint trackedFreeUnlocks;
		public uint oldBeadLevel;
		public uint newBeadLevel;
		public ulong beadExperience;
		public ulong beadXPNeededForCurrentLevel;
		public int numberOfBeadStatsGained_XPGainNerf;
		private CharacterBody body;

		public Inventory inventory => GetComponent<Inventory>();

		public CharacterBody GetBody() => body;

		public static Vector3 RandomPointOnUnitSphere() =>
			new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f).normalized;

		/// <summary>Gold goes to experience through Longstanding Solitude when the body holds it</summary>
		public void GiveMoney(uint amount) {
			if (body && body.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock) > 0) GiveMoneyWithOnLevelUpFreeUnlock(amount);
			else money += amount;
		}

		public void TrackBeadExperience(ulong amount) =>
			On.RoR2.CharacterMaster.TrackBeadExperienceChain((self, xp) => self.beadExperience += xp)(this, amount);

		public void OnBeadReset(bool gainedStats) =>
			On.RoR2.CharacterMaster.OnBeadResetChain((self, _) => self.beadExperience = 0)(this, gainedStats);

		public void OnBodyStart(CharacterBody body) => On.RoR2.CharacterMaster.OnBodyStartChain((self, started) => {
			self.body = started;
			started.master = self;
		})(this, body);

		public void GiveMoneyWithOnLevelUpFreeUnlock(uint amount) =>
			On.RoR2.CharacterMaster.GiveMoneyWithOnLevelUpFreeUnlockChain((self, gold) => self.moneyEarnedSoFar += gold)(this, amount);
	}

	public class TeamManager : NetworkBehaviour {
		public static TeamManager instance;

		public readonly uint[] teamLevels = new uint[(int)TeamIndex.Count];
		public readonly ulong[] teamExperience = new ulong[(int)TeamIndex.Count];
		public readonly ulong[] teamCurrentLevelExperience = new ulong[(int)TeamIndex.Count];
		public readonly ulong[] teamNextLevelExperience = new ulong[(int)TeamIndex.Count];

		public TeamManager() => instance = this;

		/// <summary>Own body: every team starts at level 1</summary>
		public void Start() => On.RoR2.TeamManager.StartChain(self => {
			for (var i = 0; i < self.teamLevels.Length; i++) self.teamLevels[i] = 1;
		})(this);

		/// <summary>Own body: adds to the team's experience, and gives the amount to each player master's Prayer Beads</summary>
		public void GiveTeamExperience(TeamIndex teamIndex, ulong experience) => On.RoR2.TeamManager.GiveTeamExperienceChain((self, team, amount) => {
			var total = self.teamExperience[(int)team] + amount;
			self.SetTeamExperience(team, total < amount ? ulong.MaxValue : total);
			if (team != TeamIndex.Player) return;

			foreach (var member in TeamComponent.GetTeamMembers(team)) {
				var master = member.GetComponent<CharacterBody>()?.master;
				if (master && master.inventory.GetItemCountEffective(DLC2Content.Items.ExtraStatsOnLevelUp) > 0) master.TrackBeadExperience(amount);
			}
		})(this, teamIndex, experience);

		/// <summary>
		/// Only stores the amount, unlike the game, whose SetTeamExperience also works out the
		/// level, the level thresholds and the level-up calls; here teamLevels and
		/// teamNextLevelExperience change only through SetTeamLevel or a hook.
		/// </summary>
		public void SetTeamExperience(TeamIndex teamIndex, ulong newExperience) =>
			On.RoR2.TeamManager.SetTeamExperienceChain((self, team, amount) => self.teamExperience[(int)team] = amount)(this, teamIndex, newExperience);

		public void SetTeamLevel(TeamIndex teamIndex, uint newLevel) =>
			On.RoR2.TeamManager.SetTeamLevelChain((self, team, level) => self.teamLevels[(int)team] = level)(this, teamIndex, newLevel);

		/// <summary>
		/// Writes nothing and returns false, and OnDeserialize below reads nothing, unlike the
		/// game, which sends each team's experience to clients; here only hooks put data on the
		/// wire.
		/// </summary>
		public bool OnSerialize(NetworkWriter writer, bool initialState) =>
			On.RoR2.TeamManager.OnSerializeChain((self, _, _) => false)(this, writer, initialState);

		public void OnDeserialize(NetworkReader reader, bool initialState) =>
			On.RoR2.TeamManager.OnDeserializeChain((self, _, _) => { })(this, reader, initialState);
	}

	public class Run : MonoBehaviour {
		public static Run instance;
		public static event Action<Run> onRunStartGlobal;

		public float compensatedDifficultyCoefficient = 1f;
		public float ambientLevel = 1f;

		public void Start() {
			instance = this;
			onRunStartGlobal?.Invoke(this);
		}
	}

	public class ExperienceManager : MonoBehaviour {
		public static ExperienceManager instance;

		public ExperienceManager() => instance = this;

		/// <summary>Own body: the orbs reach the body's master's team at once</summary>
		public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount) => On.RoR2.ExperienceManager.AwardExperienceChain(
			(self, _, target, xp) => TeamManager.instance.GiveTeamExperience(target.master.teamIndex, xp))(this, origin, body, amount);
	}

	public class DamageReport {
		public CharacterBody attackerBody;
	}

	public class DeathRewards : MonoBehaviour {
		public CharacterBody characterBody;
		public uint expReward;
		public int spawnValue;

		/// <summary>Own body: the killer gets the reward, 0.3 more a level of the killed body, within 32 bits</summary>
		public void OnKilledServer(DamageReport damageReport) => On.RoR2.DeathRewards.OnKilledServerChain((self, report) => {
			if (!report.attackerBody) return;
			var experience = (ulong)(uint)(self.expReward * (1 + (self.characterBody.level - 1) * 0.3));
			ExperienceManager.instance.AwardExperience(self.characterBody.corePosition, report.attackerBody, experience);
		})(this, damageReport);
	}

	public static class GlobalEventManager {
		public static void OnTeamLevelUp(TeamIndex teamIndex) => LevelUpEffectManager.OnTeamLevelUp(teamIndex);
		public static void OnCharacterLevelUp(CharacterBody body) => LevelUpEffectManager.OnCharacterLevelUp(body);
	}

	public static class LevelUpEffectManager {
		/// <summary>The teams whose level-up sound was played, in order</summary>
		public static readonly List<TeamIndex> soundsPlayed = new();

		public static void OnTeamLevelUp(TeamIndex teamIndex) => On.RoR2.LevelUpEffectManager.OnTeamLevelUpChain(soundsPlayed.Add)(teamIndex);

		public static void OnCharacterLevelUp(CharacterBody characterBody) => On.RoR2.LevelUpEffectManager.OnCharacterLevelUpChain(body =>
			EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LevelUpEffect"), new EffectData { origin = body.footPosition }, true))(characterBody);
	}

	public class EffectData {
		public Vector3 origin;
		public float scale = 1f;
	}

	public static class EffectManager {
		/// <summary>The effects shown, in order</summary>
		public static readonly List<(GameObject prefab, EffectData data)> spawnedEffects = new();

		/// <summary>
		/// Only records the effect; transmit is ignored and nothing is instantiated, unlike the
		/// game.
		/// </summary>
		public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => spawnedEffects.Add((effectPrefab, effectData));
	}

	public static class LegacyResourcesAPI {
		/// <returns>A blank object named by its path</returns>
		public static T Load<T>(string path) where T : UnityEngine.Object, new() => new() { name = path };
	}

	public static class Util {
		public static float ConvertAmplificationPercentageIntoReductionNormalized(float amplificationPercentage) =>
			amplificationPercentage / (100f + amplificationPercentage);
	}

	public static class NetworkModCompatibilityHelper {
		public static IEnumerable<string> networkModList = Array.Empty<string>();
	}

	public class LocalUser {
		public CharacterBody cachedBody;
	}

	public static class LocalUserManager {
		public static readonly List<LocalUser> localUsersList = new();

		public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
	}

	public struct PickupIndex {
		public int value;
	}

	public static class PickupCatalog {
		/// <summary>
		/// Uses the item index itself as the pickup value, unlike the game, which looks the pickup
		/// up in its catalog.
		/// </summary>
		public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new() { value = (int)itemIndex };
	}

	public struct UniquePickup {
		public PickupIndex pickupIndex;

		public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;
	}

	public static class PickupDropletController {
		/// <summary>The droplets made, in order</summary>
		public static readonly List<(UniquePickup pickup, Vector3 position, Vector3 velocity)> droplets = new();

		/// <summary>
		/// Only records the droplet and ignores isCommand; the game would spawn a droplet object
		/// moving from the position with the velocity.
		/// </summary>
		public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isCommand) => droplets.Add((pickup, position, velocity));
	}
}

namespace RoR2.Items {
	public class OnLevelUpFreeUnlockBehavior : MonoBehaviour {
		public CharacterBody body;
		public int stack;

		/// <summary>Own body: nothing; the plug-in's hook decides when the item turns into Pearls</summary>
		public void LevelThresholdCheck() => On.RoR2.Items.OnLevelUpFreeUnlockBehavior.LevelThresholdCheckChain(_ => { })(this);
	}
}
