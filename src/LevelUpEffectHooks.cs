/*
 * Throttles level-up visuals and sound for the player team. Ring effects and the prayer bead flash
 * are limited per body, and the team level-up sound once overall, each by its own configured
 * interval in seconds of unscaled time. Per-body timestamps are dropped when a body is destroyed,
 * and all timing is reset when a run starts.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace UncapPlayerLevel {
	internal static class LevelUpEffectHooks {
		private static readonly Dictionary<CharacterBody, float> lastRing = new();
		private static readonly Dictionary<CharacterBody, float> lastBeadFlash = new();
		private static float lastSound = float.NegativeInfinity;
		
		public static void Init() {
			On.RoR2.LevelUpEffectManager.OnCharacterLevelUp += OnCharacterLevelUp;
			On.RoR2.LevelUpEffectManager.OnTeamLevelUp += OnTeamLevelUp;
			
			CharacterBody.onBodyDestroyGlobal += body => {
				lastRing.Remove(body);
				lastBeadFlash.Remove(body);
			};
			Run.onRunStartGlobal += _ => {
				lastRing.Clear();
				lastBeadFlash.Clear();
				lastSound = float.NegativeInfinity;
			};
		}
		
		/// <summary>Whether the prayer bead flash may be shown for a body now</summary>
		public static bool CanShowBeadFlash(CharacterBody body) =>
			UncapPlayerLevel.beadEffect.Value && IsDue(lastBeadFlash, body, UncapPlayerLevel.beadEffectInterval);
		
		private static void OnCharacterLevelUp(On.RoR2.LevelUpEffectManager.orig_OnCharacterLevelUp orig, CharacterBody characterBody) {
			// Only player-team bodies are throttled; level-ups of any other team always reach the
			// game's effect.
			if (characterBody && characterBody.teamComponent && characterBody.teamComponent.teamIndex == TeamIndex.Player) {
				if (!UncapPlayerLevel.levelUpEffect.Value || !IsDue(lastRing, characterBody, UncapPlayerLevel.levelUpEffectInterval)) return;
			}
			
			orig(characterBody);
		}
		
		private static void OnTeamLevelUp(On.RoR2.LevelUpEffectManager.orig_OnTeamLevelUp orig, TeamIndex teamIndex) {
			if (teamIndex == TeamIndex.Player) {
				if (!UncapPlayerLevel.levelUpSound.Value) return;
				
				var interval = UncapPlayerLevel.levelUpSoundInterval.Value;
				// An interval of zero or less turns the wait off, so every team level-up plays its
				// sound.
				if (interval > 0) {
					if (Time.unscaledTime - lastSound < interval) return;
					lastSound = Time.unscaledTime;
				}
			}
			
			orig(teamIndex);
		}
		
		/// <summary>Whether the interval since a body's last effect has passed, noting the time if so</summary>
		private static bool IsDue(Dictionary<CharacterBody, float> lastShown, CharacterBody body, ConfigEntry<int> intervalSetting) {
			var interval = intervalSetting.Value;
			// A zero interval or a missing body always passes without recording anything.
			if (interval <= 0 || !body) return true;
			
			// With a 2-second interval, a level-up 1.5 seconds after the last shown effect returns
			// false and leaves the time alone. The window therefore counts from the last effect
			// actually shown, not the last one asked for.
			if (lastShown.TryGetValue(body, out var last) && Time.unscaledTime - last < interval) return false;
			
			lastShown[body] = Time.unscaledTime;
			return true;
		}
	}
}
