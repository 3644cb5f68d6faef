/*
 * Lets a run's uncapped team levels survive a save and reload through the ProperSave plugin. Init
 * subscribes GatherSaveData, which stores a ProperSaveModel snapshot of each tracked team under
 * SAVE_KEY whenever a save is gathered. TryLoad reads that entry back while a save is loading and
 * restores it into a freshly built LevelProgress array. Experience and next-level cost are kept as
 * strings because they are BigIntegers. TeamManagerHooks checks Enabled before it calls TryLoad,
 * and reads IsLoading only after a load has succeeded.
 */
using BepInEx.Bootstrap;
using JetBrains.Annotations;
using ProperSave;
using ProperSave.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace UncapPlayerLevel
{
    static class ProperSaveCompat
    {
        public const string GUID = "com.KingEnderBrine.ProperSave";

        public static bool Enabled => Chainloader.PluginInfos.ContainsKey(GUID);

        public static bool IsLoading
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Loading.IsLoading;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            SaveFile.OnGatherSaveData += GatherSaveData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryLoad(LevelProgress[] teams, in LevelSettings settings)
        {
            // Outside a load, or with no current save, this returns false, and the caller works
            // the levels out from the game's XP.
            if (!Loading.IsLoading || Loading.CurrentSave == null) return false;

            try
            {
                var model = Loading.CurrentSave.TryGetModdedData<ProperSaveModel>(ProperSaveModel.SAVE_KEY);
                // A null model, or a false result from TryApplyTo, falls through to the warning. A
                // thrown exception is logged as an error and then ends the same way.
                if (model != null && model.TryApplyTo(teams, in settings))
                {
                    Log.Info("Loaded the team levels from the save file");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Couldn't read the team levels from the save file: {e}");
            }

            Log.Warning("The save file has no team levels in it, they will be worked out from the XP the game saved instead");
            return false;
        }

        static void GatherSaveData(Dictionary<string, object> dictionary)
        {
            // TryCreateSaveData gives nothing on clients or before any team array exists. In that
            // case the key is left out, and a later TryLoad finds no model.
            if (TeamManagerHooks.TryCreateSaveData(out var model))
                dictionary[ProperSaveModel.SAVE_KEY] = model;
        }
    }

    class ProperSaveModel
    {
        public const string SAVE_KEY = "UncapPlayerLevel.DATA";

        /// <summary>
        /// The attributes mark these public get/set pairs as used even though no code here reads or
        /// writes them directly.
        /// </summary>
        public string[] TeamExperience { [UsedImplicitly] get; [UsedImplicitly] set; }
        public string[] TeamNextLevelExperience { [UsedImplicitly] get; [UsedImplicitly] set; }
        public uint[] TeamLevel { [UsedImplicitly] get; [UsedImplicitly] set; }

        public static ProperSaveModel From(LevelProgress[] teams)
        {
            return new ProperSaveModel
            {
                TeamExperience = teams.Select(team => team.Experience.ToString()).ToArray(),
                TeamNextLevelExperience = teams.Select(team => team.NextLevelCost.ToString()).ToArray(),
                TeamLevel = teams.Select(team => team.Level).ToArray()
            };
        }

        public bool TryApplyTo(LevelProgress[] teams, in LevelSettings settings)
        {
            if (TeamExperience == null || TeamNextLevelExperience == null || TeamLevel == null)
                return false;

            // Only as many teams as the shortest of the four arrays are restored. For example, a
            // save with 3 teams loaded into 5 teams restores the first 3, and the other 2 keep
            // their fresh state.
            var count = Math.Min(teams.Length, Math.Min(TeamLevel.Length, Math.Min(TeamExperience.Length, TeamNextLevelExperience.Length)));
            var experiences = new BigInteger[count];
            var costs = new BigInteger[count];

            // Every value is parsed before any team is touched, so one bad entry leaves all teams
            // unchanged and returns false.
            for (var i = 0; i < count; ++i)
                if (!BigInteger.TryParse(TeamExperience[i], out experiences[i]) ||
                    !BigInteger.TryParse(TeamNextLevelExperience[i], out costs[i]))
                    return false;

            for (var i = 0; i < count; ++i)
                teams[i].Restore(TeamLevel[i], experiences[i], costs[i], in settings);

            return true;
        }
    }
}
