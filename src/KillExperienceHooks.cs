using RoR2;
using System;
using System.Numerics;

namespace UncapPlayerLevel {
	internal static class KillExperienceHooks {
		/// <summary>How much experience each level contributes to the work of a kill</summary>
		private const double EXPERIENCE_PER_LEVEL = 0.3;
		/// <summary>Kill experience up to this is left to the game</summary>
		private const double VANILLA_LIMIT = 4.29e9;
		/// <summary>
		/// A body level at or above this has left the range an int level can reach, so it no longer
		/// follows the run.
		/// </summary>
		private const double STUCK_LEVEL = int.MaxValue + 1d;
		
		/// <summary>The experience worked out by the <c>DeathRewards</c> currently awarding a kill</summary>
		private static BigInteger killExperience;
		
		public static void Init() {
			On.RoR2.DeathRewards.OnKilledServer += OnKilledServer;
			On.RoR2.ExperienceManager.AwardExperience += AwardExperience;
		}
		
		private static void OnKilledServer(On.RoR2.DeathRewards.orig_OnKilledServer orig, DeathRewards self, DamageReport damageReport) {
			// The figure is held only for the awards the original call makes, and cleared in
			// finally so an exception can't leak it into a later kill.
			killExperience = GetExperience(self);
			try {
				orig(self, damageReport);
			} finally {
				killExperience = BigInteger.Zero;
			}
		}
		
		/// <summary>Works out a kill's work the way <c>DeathRewards.OnKilledServer</c> does, but without the 32-bit cap</summary>
		private static BigInteger GetExperience(DeathRewards rewards) {
			var body = rewards.characterBody;
			var run = Run.instance;
			if (!body || !run) return BigInteger.Zero;
			
			var reward = (double)rewards.expReward;
			var spawnValue = (double)rewards.spawnValue * run.compensatedDifficultyCoefficient;
			// Once the spawn value tops the 32-bit range it replaces the stored reward, as a
			// reward that large couldn't have been stored.
			if (spawnValue > uint.MaxValue) reward = spawnValue;
			
			var experience = reward * (1d + (GetLevel(body, run) - 1d) * EXPERIENCE_PER_LEVEL);
			// Kills the game can already count leave killExperience at zero, so AwardExperience
			// passes them straight through.
			if (double.IsNaN(experience) || experience <= VANILLA_LIMIT) return BigInteger.Zero;
			
			return new(Math.Min(experience, double.MaxValue));
		}
		
		/// <summary>A stuck body's own level, or the ambient level a stuck level has stopped reflecting</summary>
		private static double GetLevel(CharacterBody body, Run run) {
			var level = (double)body.level;
			return level >= STUCK_LEVEL ? Math.Max(level, run.ambientLevel) : level;
		}
		
		private static void AwardExperience(On.RoR2.ExperienceManager.orig_AwardExperience orig, ExperienceManager self, UnityEngine.Vector3 origin, CharacterBody body, ulong amount) {
			var total = killExperience;
			// Cleared straight away so only the first award of a kill uses the uncapped figure.
			killExperience = BigInteger.Zero;
			
			if (total.IsZero || SuppressExperience.suppressExperience || !body || !body.master) {
				orig(self, origin, body, amount);
				return;
			}
			
			// As much as the display shows
			var award = BigInteger.Min(total, CharacterMaster.maxXPDisplay);
			orig(self, origin, body, (ulong)award);
			
			// The rest goes to the team
			TeamManagerHooks.GiveExperience(body.master.teamIndex, total - award);
		}
	}
}
