// Stand-in for the game's generated hooks (On.RoR2.*): an event for each hooked method of the game, whose
// handlers the stand-in game method runs around its own body.
using System;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using UnityEngine.Networking;
using Game = RoR2;

namespace On {
	/// <summary>
	/// Unlike MonoMod's On hooks, which detour the game method once when a handler is added, this
	/// stub rebuilds and compiles the whole chain on every call of the game method, so a handler
	/// added or removed counts from the next call.
	/// </summary>
	internal static class HookChain {
		/// <summary>
		/// The game method as its hooks make it: the hook added last runs first, each hook's orig calls
		/// the next, and the last orig is the game's own body.
		/// </summary>
		public static TOrig Build<TOrig>(Delegate hooks, TOrig own) where TOrig : Delegate {
			if (hooks == null) return own;

			var parameters = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			foreach (var hook in hooks.GetInvocationList()) {
				var arguments = parameters.Prepend<Expression>(Expression.Constant(own));
				own = Expression.Lambda<TOrig>(Expression.Invoke(Expression.Constant(hook), arguments), parameters).Compile();
			}
			return own;
		}
	}
}

namespace On.RoR2 {
	public static class TeamManager {
		public delegate void orig_Start(Game.TeamManager self);
		public delegate void hook_Start(orig_Start orig, Game.TeamManager self);
		public static event hook_Start Start;
		internal static orig_Start StartChain(orig_Start own) => HookChain.Build(Start, own);

		public delegate void orig_GiveTeamExperience(Game.TeamManager self, Game.TeamIndex teamIndex, ulong experience);
		public delegate void hook_GiveTeamExperience(orig_GiveTeamExperience orig, Game.TeamManager self, Game.TeamIndex teamIndex, ulong experience);
		public static event hook_GiveTeamExperience GiveTeamExperience;
		internal static orig_GiveTeamExperience GiveTeamExperienceChain(orig_GiveTeamExperience own) => HookChain.Build(GiveTeamExperience, own);

		public delegate void orig_SetTeamExperience(Game.TeamManager self, Game.TeamIndex teamIndex, ulong newExperience);
		public delegate void hook_SetTeamExperience(orig_SetTeamExperience orig, Game.TeamManager self, Game.TeamIndex teamIndex, ulong newExperience);
		public static event hook_SetTeamExperience SetTeamExperience;
		internal static orig_SetTeamExperience SetTeamExperienceChain(orig_SetTeamExperience own) => HookChain.Build(SetTeamExperience, own);

		public delegate void orig_SetTeamLevel(Game.TeamManager self, Game.TeamIndex teamIndex, uint newLevel);
		public delegate void hook_SetTeamLevel(orig_SetTeamLevel orig, Game.TeamManager self, Game.TeamIndex teamIndex, uint newLevel);
		public static event hook_SetTeamLevel SetTeamLevel;
		internal static orig_SetTeamLevel SetTeamLevelChain(orig_SetTeamLevel own) => HookChain.Build(SetTeamLevel, own);

		public delegate bool orig_OnSerialize(Game.TeamManager self, NetworkWriter writer, bool initialState);
		public delegate bool hook_OnSerialize(orig_OnSerialize orig, Game.TeamManager self, NetworkWriter writer, bool initialState);
		public static event hook_OnSerialize OnSerialize;
		internal static orig_OnSerialize OnSerializeChain(orig_OnSerialize own) => HookChain.Build(OnSerialize, own);

		public delegate void orig_OnDeserialize(Game.TeamManager self, NetworkReader reader, bool initialState);
		public delegate void hook_OnDeserialize(orig_OnDeserialize orig, Game.TeamManager self, NetworkReader reader, bool initialState);
		public static event hook_OnDeserialize OnDeserialize;
		internal static orig_OnDeserialize OnDeserializeChain(orig_OnDeserialize own) => HookChain.Build(OnDeserialize, own);
	}

	public static class DeathRewards {
		public delegate void orig_OnKilledServer(Game.DeathRewards self, Game.DamageReport damageReport);
		public delegate void hook_OnKilledServer(orig_OnKilledServer orig, Game.DeathRewards self, Game.DamageReport damageReport);
		public static event hook_OnKilledServer OnKilledServer;
		internal static orig_OnKilledServer OnKilledServerChain(orig_OnKilledServer own) => HookChain.Build(OnKilledServer, own);
	}

	public static class ExperienceManager {
		public delegate void orig_AwardExperience(Game.ExperienceManager self, Vector3 origin, Game.CharacterBody body, ulong amount);
		public delegate void hook_AwardExperience(orig_AwardExperience orig, Game.ExperienceManager self, Vector3 origin, Game.CharacterBody body, ulong amount);
		public static event hook_AwardExperience AwardExperience;
		internal static orig_AwardExperience AwardExperienceChain(orig_AwardExperience own) => HookChain.Build(AwardExperience, own);
	}

	public static class LevelUpEffectManager {
		public delegate void orig_OnCharacterLevelUp(Game.CharacterBody characterBody);
		public delegate void hook_OnCharacterLevelUp(orig_OnCharacterLevelUp orig, Game.CharacterBody characterBody);
		public static event hook_OnCharacterLevelUp OnCharacterLevelUp;
		internal static orig_OnCharacterLevelUp OnCharacterLevelUpChain(orig_OnCharacterLevelUp own) => HookChain.Build(OnCharacterLevelUp, own);

		public delegate void orig_OnTeamLevelUp(Game.TeamIndex teamIndex);
		public delegate void hook_OnTeamLevelUp(orig_OnTeamLevelUp orig, Game.TeamIndex teamIndex);
		public static event hook_OnTeamLevelUp OnTeamLevelUp;
		internal static orig_OnTeamLevelUp OnTeamLevelUpChain(orig_OnTeamLevelUp own) => HookChain.Build(OnTeamLevelUp, own);
	}

	public static class CharacterMaster {
		public delegate void orig_TrackBeadExperience(Game.CharacterMaster self, ulong amount);
		public delegate void hook_TrackBeadExperience(orig_TrackBeadExperience orig, Game.CharacterMaster self, ulong amount);
		public static event hook_TrackBeadExperience TrackBeadExperience;
		internal static orig_TrackBeadExperience TrackBeadExperienceChain(orig_TrackBeadExperience own) => HookChain.Build(TrackBeadExperience, own);

		public delegate void orig_OnBeadReset(Game.CharacterMaster self, bool gainedStats);
		public delegate void hook_OnBeadReset(orig_OnBeadReset orig, Game.CharacterMaster self, bool gainedStats);
		public static event hook_OnBeadReset OnBeadReset;
		internal static orig_OnBeadReset OnBeadResetChain(orig_OnBeadReset own) => HookChain.Build(OnBeadReset, own);

		public delegate void orig_OnBodyStart(Game.CharacterMaster self, Game.CharacterBody body);
		public delegate void hook_OnBodyStart(orig_OnBodyStart orig, Game.CharacterMaster self, Game.CharacterBody body);
		public static event hook_OnBodyStart OnBodyStart;
		internal static orig_OnBodyStart OnBodyStartChain(orig_OnBodyStart own) => HookChain.Build(OnBodyStart, own);

		public delegate void orig_GiveMoneyWithOnLevelUpFreeUnlock(Game.CharacterMaster self, uint amount);
		public delegate void hook_GiveMoneyWithOnLevelUpFreeUnlock(orig_GiveMoneyWithOnLevelUpFreeUnlock orig, Game.CharacterMaster self, uint amount);
		public static event hook_GiveMoneyWithOnLevelUpFreeUnlock GiveMoneyWithOnLevelUpFreeUnlock;
		internal static orig_GiveMoneyWithOnLevelUpFreeUnlock GiveMoneyWithOnLevelUpFreeUnlockChain(orig_GiveMoneyWithOnLevelUpFreeUnlock own) => HookChain.Build(GiveMoneyWithOnLevelUpFreeUnlock, own);
	}

	public static class CharacterBody {
		public delegate void orig_OnCalculatedLevelChanged(Game.CharacterBody self, float oldLevel, float newLevel);
		public delegate void hook_OnCalculatedLevelChanged(orig_OnCalculatedLevelChanged orig, Game.CharacterBody self, float oldLevel, float newLevel);
		public static event hook_OnCalculatedLevelChanged OnCalculatedLevelChanged;
		internal static orig_OnCalculatedLevelChanged OnCalculatedLevelChangedChain(orig_OnCalculatedLevelChanged own) => HookChain.Build(OnCalculatedLevelChanged, own);
	}
}

namespace On.RoR2.Items {
	public static class OnLevelUpFreeUnlockBehavior {
		public delegate void orig_LevelThresholdCheck(Game.Items.OnLevelUpFreeUnlockBehavior self);
		public delegate void hook_LevelThresholdCheck(orig_LevelThresholdCheck orig, Game.Items.OnLevelUpFreeUnlockBehavior self);
		public static event hook_LevelThresholdCheck LevelThresholdCheck;
		internal static orig_LevelThresholdCheck LevelThresholdCheckChain(orig_LevelThresholdCheck own) => HookChain.Build(LevelThresholdCheck, own);
	}
}
