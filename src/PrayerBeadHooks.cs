/*
 * Replaces the game's prayer bead experience tracking with an uncapped LevelProgress per master. A
 * gain reuses the cached progress only while the master's four bead fields still match the last
 * write; otherwise it rebuilds the progress from those fields. The gain then applies the bonus and
 * penalty factors, adds the experience and packs the result back into the fields, with a flag and
 * shift in the level storage field. A level gain sets the bead buff and may show the flash, while
 * resets and body starts re-sync on the server.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using UnityEngine.Networking;

namespace UncapPlayerLevel {
	internal static class PrayerBeadHooks {
		/// <summary>The bit of the bead level storage that marks counts written here</summary>
		private const uint UNCAPPED_FLAG = 1U << 31;
		/// <summary>The largest cost shift read back from the storage</summary>
		private const int MAX_SHIFT = 1 << 24;

		/// <summary>
		/// Lets Read hand back the live object instead of unpacking the fields again; cleared when
		/// a run starts.
		/// </summary>
		private static readonly Dictionary<CharacterMaster, WrittenBeads> written = new();

		/// <summary>What the last write of this master's counts was, to catch another mod's overwrite</summary>
		private sealed class WrittenBeads {
			public LevelProgress beads;
			public uint level;
			public ulong experience;
			public ulong nextLevelCost;
			public uint storage;

			/// <summary>
			/// Any mismatch means something else wrote the fields, so Read falls back to rebuilding
			/// from them.
			/// </summary>
			public bool IsStillIn(CharacterMaster master) =>
				master.oldBeadLevel == level && master.beadExperience == experience &&
				master.beadXPNeededForCurrentLevel == nextLevelCost && master.newBeadLevel == storage;
		}

		public static void Init() {
			On.RoR2.CharacterMaster.TrackBeadExperience += TrackBeadExperience;
			On.RoR2.CharacterMaster.OnBeadReset += OnBeadReset;
			On.RoR2.CharacterMaster.OnBodyStart += OnBodyStart;
			
			Run.onRunStartGlobal += _ => written.Clear();
		}
		
		/// <summary>Gives prayer bead experience to each member of the player team</summary>
		public static void GiveTeamExperience(TeamIndex teamIndex, BigInteger amount) {
			// Only the player team gets bead experience; other teams return at once.
			if (teamIndex != TeamIndex.Player) return;
			
			var members = TeamComponent.GetTeamMembers(teamIndex);
			// Each member with a master gets the full amount, not a share of it.
			for (var i = 0; i < members.Count; i++) {
				var body = members[i].GetComponent<CharacterBody>();
				if (body && body.master) GiveExperience(body.master, amount);
			}
		}
		
		/// <returns>Whether the master holds any prayer beads</returns>
		private static bool TryGetFactors(CharacterMaster master, out ulong bonusFactor, out ulong penaltyFactor) {
			var stacks = master.inventory ? master.inventory.GetItemCountEffective(DLC2Content.Items.ExtraStatsOnLevelUp) : 0;
			// The cast truncates, so the bonus rises by one only every four extra stacks: 1 to 4
			// stacks give 0, 5 give 1 and 9 give 2. The penalty likewise stays 0 for nerf counts
			// below 40.
			bonusFactor = (ulong)(0.25f * (stacks - 1));
			penaltyFactor = (ulong)(0.025f * Math.Max(0, master.numberOfBeadStatsGained_XPGainNerf));
			return stacks > 0;
		}
		
		private static void GiveExperience(CharacterMaster master, ulong amount) {
			if (!TryGetFactors(master, out var bonusFactor, out var penaltyFactor)) return;
			
			// Moves to the BigInteger overload whenever amount times (1 + bonus) or amount times
			// penalty could pass 64 bits.
			if (amount > ulong.MaxValue / (bonusFactor + 1) || (penaltyFactor > 0 && amount > ulong.MaxValue / penaltyFactor)) {
				GiveExperience(master, (BigInteger)amount);
				return;
			}
			
			var gained = amount + amount * bonusFactor;
			var lost = amount * penaltyFactor;
			// When the penalty would wipe out the gain, a fifth of it rounded up is kept. For
			// example, gained 12 and lost 20 becomes lost 12 − 3 = 9, leaving 3.
			if (lost >= gained) lost = gained - (gained / 5 + (gained % 5 != 0 ? 1UL : 0UL));
			
			var settings = UncapPlayerLevel.BeadSettings;
			var beads = Read(master, in settings);
			var oldLevel = beads.Level;
			beads.AddExperience(gained - lost, in settings);
			OnExperienceAdded(master, beads, oldLevel);
		}
		
		/// <summary>Gives experience that doesn't fit in 64 bits of any size, scaled by the same factors</summary>
		private static void GiveExperience(CharacterMaster master, BigInteger amount) {
			if (!TryGetFactors(master, out var bonusFactor, out var penaltyFactor)) return;
			
			// Here gained holds only the bonus part, so the total is amount + gained.
			var gained = amount * bonusFactor;
			var lost = amount * penaltyFactor;
			var maximumLoss = amount + gained;
			// This floor keeps the same fifth, rounded up, as the 64-bit path: for 12, lost is
			// 48/5 = 9, leaving 3.
			if (lost >= maximumLoss) lost = maximumLoss * 4 / 5;
			
			var settings = UncapPlayerLevel.BeadSettings;
			var beads = Read(master, in settings);
			var oldLevel = beads.Level;
			beads.AddExperience(amount + gained - lost, in settings);
			OnExperienceAdded(master, beads, oldLevel);
		}
		
		private static void OnExperienceAdded(CharacterMaster master, LevelProgress beads, uint oldLevel) {
			// Every gain is written back first, so the stored fields match the cache even when no
			// level is gained.
			Write(master, beads);
			
			if (beads.Level <= oldLevel) return;
			
			var body = master.GetBody();
			if (!body) return;
			
			// Level 1 means no bead level-ups yet, so the buff is level minus one, capped at
			// int.MaxValue.
			body.SetBuffCount(DLC2Content.Buffs.ExtraStatsOnLevelUpBuff.buffIndex, GetBuffCount(beads));
			if (LevelUpEffectHooks.CanShowBeadFlash(body)) SpawnLevelUpEffect(body);
		}
		
		private static int GetBuffCount(LevelProgress beads) => (int)Math.Min(beads.Level - 1U, int.MaxValue);

		/// <summary>The body's counts, bringing any a saved game left behind</summary>
		private static LevelProgress Read(CharacterMaster master, in LevelSettings settings) {
			if (written.TryGetValue(master, out var previous) && previous.IsStillIn(master)) return previous.beads;

			var beads = new LevelProgress(in settings);
			
			// Counts written here carry the flag; anything else is the game's own experience
			if ((master.newBeadLevel & UNCAPPED_FLAG) != 0) {
				// The low 31 bits hold the shift Pack returned, clamped to 2^24 before Unpack
				// shifts the saved values back up.
				var shift = (int)Math.Min(master.newBeadLevel & int.MaxValue, MAX_SHIFT);
				beads.Unpack(master.oldBeadLevel, master.beadExperience, master.beadXPNeededForCurrentLevel, shift, in settings);
			} else {
				// Without the flag, only the game's raw experience is carried over. It settles
				// from level 1, so it can level up at once.
				beads.AddExperience(master.beadExperience, in settings);
			}
			
			return beads;
		}
		
		/// <param name="beads">What could then be unpacked exactly, and what to compare with later</param>
		private static void Write(CharacterMaster master, LevelProgress beads) {
			// Pack shifts experience and cost down together to fit 64 bits; the shift goes beside
			// the flag in the storage field.
			var shift = beads.Pack(out var experience, out var nextLevelCost);
			master.oldBeadLevel = beads.Level;
			master.beadExperience = experience;
			master.beadXPNeededForCurrentLevel = nextLevelCost;
			master.newBeadLevel = UNCAPPED_FLAG | (uint)shift;
			
			if (!written.TryGetValue(master, out var cache)) {
				cache = new();
				written[master] = cache;
			}
			
			// The cache copies the values back from the master so IsStillIn compares against
			// exactly what was stored.
			cache.beads = beads;
			cache.level = master.oldBeadLevel;
			cache.experience = master.beadExperience;
			cache.nextLevelCost = master.beadXPNeededForCurrentLevel;
			cache.storage = master.newBeadLevel;
		}
		
		private static void SpawnLevelUpEffect(CharacterBody body) {
			var scale = 1f;
			switch (body.hullClassification) {
				case HullClassification.Golem:
					scale = 1.5f;
					break;
				case HullClassification.BeetleQueen:
					scale = 2.5f;
					break;
			}

			scale += Util.ConvertAmplificationPercentageIntoReductionNormalized(body.GetBuffCount(DLC2Content.Buffs.ExtraStatsOnLevelUpBuff) * 0.1f);

			EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ExtraStatsOnLevelUpEffect"), new() {
				origin = body.footPosition,
				scale = scale
			}, true);
		}

		/// <summary>
		/// The original is never called, so all bead experience goes through the uncapped path.
		/// </summary>
		private static void TrackBeadExperience(On.RoR2.CharacterMaster.orig_TrackBeadExperience orig, CharacterMaster self, ulong amount) => GiveExperience(self, amount);

		private static void OnBeadReset(On.RoR2.CharacterMaster.orig_OnBeadReset orig, CharacterMaster self, bool gainedStats) {
			// Keeps the level the game's reset reads within its own limit
			var stuckLevel = (uint)(int.MaxValue - Math.Max(0, self.numberOfBeadStatsGained_XPGainNerf));
			// With a nerf count of 10, a stored level above 2147483637 is lowered to that before
			// the game's reset reads it.
			self.oldBeadLevel = Math.Min(self.oldBeadLevel, stuckLevel);
			
			orig(self, gainedStats);
			
			if (NetworkServer.active) {
				var settings = UncapPlayerLevel.BeadSettings;
				// After the reset, the fields and the cache entry are replaced by a fresh level-1
				// progress.
				Write(self, new(in settings));
			}
		}
		
		private static void OnBodyStart(On.RoR2.CharacterMaster.orig_OnBodyStart orig, CharacterMaster self, CharacterBody body) {
			orig(self, body);
			
			// Brings the bead buff back in line with the stored level
			if (NetworkServer.active && body && self.inventory && self.inventory.GetItemCountEffective(DLC2Content.Items.ExtraStatsOnLevelUp) > 0) {
				var settings = UncapPlayerLevel.BeadSettings;
				// Read may reuse the cache or unpack the saved fields, so a newly started body
				// gets the buff count for its stored bead level.
				body.SetBuffCount(DLC2Content.Buffs.ExtraStatsOnLevelUpBuff.buffIndex, GetBuffCount(Read(self, in settings)));
			}
		}
	}
}
