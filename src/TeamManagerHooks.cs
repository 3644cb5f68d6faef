/*
 * Keeps, on the server, one LevelProgress per team that holds the true level and BigInteger
 * experience. The game's TeamManager arrays are turned into a copy of those values. Start builds
 * the array, which ProperSave may then restore. GiveTeamExperience feeds each grant into the
 * tracked team. SetTeamExperience and SetTeamLevel replace the game's level calculation by
 * publishing the tracked values. The serialize hooks send level, experience and next-level
 * experience for each dirty team, so clients take the server's numbers. SolitudeHooks and
 * ProperSaveCompat reach the shared state through TryGetNextLevelCost, GiveExperience and
 * TryCreateSaveData.
 */
using RoR2;
using System;
using System.Numerics;
using UnityEngine.Networking;

namespace UncapPlayerLevel
{
    static class TeamManagerHooks
    {
        /// <summary>
        /// The array is indexed by TeamIndex. It stays empty until a server-side Start.
        /// </summary>
        static LevelProgress[] teams = Array.Empty<LevelProgress>();
        /// <summary>
        /// This is set only when a ProperSave load succeeded. It is cleared by the next player-team
        /// grant made while loading.
        /// </summary>
        static bool ignoreSaveReplay;

        public static void Init()
        {
            On.RoR2.TeamManager.Start += Start;
            On.RoR2.TeamManager.GiveTeamExperience += GiveTeamExperience;
            On.RoR2.TeamManager.SetTeamExperience += SetTeamExperience;
            On.RoR2.TeamManager.SetTeamLevel += SetTeamLevel;
            On.RoR2.TeamManager.OnSerialize += OnSerialize;
            On.RoR2.TeamManager.OnDeserialize += OnDeserialize;
        }

        public static bool TryGetNextLevelCost(TeamIndex teamIndex, out BigInteger cost)
        {
            var hasTeam = TryGetTeam(teamIndex, out var team);
            cost = hasTeam ? team.NextLevelCost : BigInteger.Zero;

            return hasTeam;
        }

        /// Gives experience to the team, keeping the part of it that's too big for the game to count.
        public static void GiveExperience(TeamIndex teamIndex, BigInteger amount)
        {
            var teamManager = TeamManager.instance;
            if (!teamManager || amount.Sign <= 0) return;

            // Only the part above ulong.MaxValue is added here and passed to the bead hooks. The
            // capped part goes through the game's method, whose hook adds it to the team. For
            // example, ulong.MaxValue + 10 gives 10 here and ulong.MaxValue through the game.
            if (amount > ulong.MaxValue && TryGetTeam(teamIndex, out var team))
            {
                var overflow = amount - ulong.MaxValue;
                team.AddExperience(overflow, UncapPlayerLevel.Settings);
                PrayerBeadHooks.GiveTeamExperience(teamIndex, overflow);
            }

            teamManager.GiveTeamExperience(teamIndex, (ulong)BigInteger.Min(amount, ulong.MaxValue));
        }

        public static bool TryCreateSaveData(out ProperSaveModel model)
        {
            model = NetworkServer.active && teams.Length > 0 ? ProperSaveModel.From(teams) : null;
            return model != null;
        }

        static bool TryGetTeam(TeamIndex teamIndex, out LevelProgress team)
        {
            var index = (int)teamIndex;
            // Clients, and negative or out-of-range team indices, give no team. Callers then fall
            // back to the game's behaviour.
            team = NetworkServer.active && index >= 0 && index < teams.Length ? teams[index] : null;

            return team != null;
        }

        static void Start(On.RoR2.TeamManager.orig_Start orig, TeamManager self)
        {
            if (NetworkServer.active)
            {
                var settings = UncapPlayerLevel.Settings;

                // A new array with one fresh entry per game team is built on each server Start,
                // before the original method runs.
                teams = new LevelProgress[self.teamLevels.Length];
                for (var i = 0; i < teams.Length; ++i)
                {
                    teams[i] = new LevelProgress(in settings);
                }

                // The flag is only true when ProperSave is loaded and its data was applied.
                // Otherwise the teams start fresh and take the replayed XP normally.
                ignoreSaveReplay = ProperSaveCompat.Enabled && ProperSaveCompat.TryLoad(teams, in settings);
            }

            orig(self);
        }

        static void GiveTeamExperience(On.RoR2.TeamManager.orig_GiveTeamExperience orig, TeamManager self, TeamIndex teamIndex, ulong experience)
        {
            if (TryGetTeam(teamIndex, out var team))
            {
                // The game replays the whole save file the moment someone loads in and grants all of it again
                if (ignoreSaveReplay && teamIndex == TeamIndex.Player && ProperSaveCompat.IsLoading)
                {
                    // Exactly one grant is skipped. Later grants are counted again.
                    ignoreSaveReplay = false;
                }
                else
                {
                    team.AddExperience(experience, UncapPlayerLevel.Settings);
                }
            }

            // The original method runs in every case.
            orig(self, teamIndex, experience);
        }

        static void SetTeamExperience(On.RoR2.TeamManager.orig_SetTeamExperience orig, TeamManager self, TeamIndex teamIndex, ulong newExperience)
        {
            if (TryGetTeam(teamIndex, out var team))
            {
                // The original method is never called, and newExperience is ignored. The game's
                // arrays take the tracked values instead, and for an untracked team nothing
                // changes.
                Publish(self, teamIndex, team);
            }
        }

        static void SetTeamLevel(On.RoR2.TeamManager.orig_SetTeamLevel orig, TeamManager self, TeamIndex teamIndex, uint newLevel)
        {
            // When the level is unchanged, or the team is untracked, the original method is
            // skipped and nothing is changed or published.
            if (!TryGetTeam(teamIndex, out var team) || team.Level == newLevel) return;

            team.SetLevel(newLevel, UncapPlayerLevel.Settings);
            Publish(self, teamIndex, team);
        }

        static bool OnSerialize(On.RoR2.TeamManager.orig_OnSerialize orig, TeamManager self, NetworkWriter writer, bool initialState)
        {
            var teamCount = self.teamLevels.Length;
            // An initial-state write marks every team. For example, 5 teams give (1 << 5) - 1 =
            // 31, which is binary 11111.
            var dirtyBits = initialState ? (1u << teamCount) - 1 : self.syncVarDirtyBits;
            writer.WritePackedUInt32(dirtyBits);

            if (dirtyBits == 0)
            {
                // When nothing is dirty, only the mask is written, and the false result reports
                // that no team data was sent.
                return false;
            }

            for (var i = 0; i < teamCount; ++i)
            {
                if ((dirtyBits & (1u << i)) == 0) continue;

                // The original serializer is never called. Each dirty team writes its level,
                // experience and next-level experience, in the same order that OnDeserialize reads
                // them back.
                writer.WritePackedUInt32(self.teamLevels[i]);
                writer.WritePackedUInt64(self.teamExperience[i]);
                writer.WritePackedUInt64(self.teamNextLevelExperience[i]);
            }

            return true;
        }

        static void OnDeserialize(On.RoR2.TeamManager.orig_OnDeserialize orig, TeamManager self, NetworkReader reader, bool initialState)
        {
            var teamCount = self.teamLevels.Length;
            // initialState is not needed here, because the writer's mask already marks every team
            // for an initial write.
            var dirtyBits = reader.ReadPackedUInt32();

            for (var i = 0; i < teamCount; ++i)
            {
                if ((dirtyBits & (1u << i)) == 0) continue;

                var level = reader.ReadPackedUInt32();
                var experience = reader.ReadPackedUInt64();
                var nextLevelExperience = reader.ReadPackedUInt64();

                Apply(self, (TeamIndex)i, level, experience, nextLevelExperience);
            }
        }

        static void Publish(TeamManager teamManager, TeamIndex teamIndex, LevelProgress team)
        {
            team.GetProgress(out var experience, out var nextLevelExperience);

            Apply(teamManager, teamIndex, team.Level, experience, nextLevelExperience);

            // The dirty bit makes the next OnSerialize send this team to the clients.
            teamManager.SetDirtyBit(1u << (int)teamIndex);
        }

        static void Apply(TeamManager teamManager, TeamIndex teamIndex, uint level, ulong experience, ulong nextLevelExperience)
        {
            var index = (int)teamIndex;

            var previousLevel = teamManager.teamLevels[index];

            teamManager.teamExperience[index] = experience;
            // Current-level experience isn't part of the network message, so both the server and
            // the clients set it to 0.
            teamManager.teamCurrentLevelExperience[index] = 0;
            teamManager.teamNextLevelExperience[index] = nextLevelExperience;

            // When the level is unchanged, only the numbers are refreshed, and no body is notified
            // and no event is raised.
            if (previousLevel == level) return;

            // The new level is stored before the bodies are told, so they take it, and a level-up
            // event fires only when the level went up.
            teamManager.teamLevels[index] = level;

            var members = TeamComponent.GetTeamMembers(teamIndex);
            for (var i = 0; i < members.Count; i++)
            {
                var body = members[i].GetComponent<CharacterBody>();
                if (body) body.OnTeamLevelChanged();
            }

            // Lowering a level refreshes the bodies but fires no level-up event.
            if (previousLevel < level)
            {
                GlobalEventManager.OnTeamLevelUp(teamIndex);
            }
        }
    }
}
