/*
 * Adapts the OnLevelUpFreeUnlock item to levels that can jump by many at once and to XP costs that
 * can exceed the game's numbers. OnCalculatedLevelChanged hands out FreeUnlocks buffs for the
 * extra levels crossed in one change. LevelThresholdCheck turns the item into Pearls at the
 * configured level. GiveMoneyWithOnLevelUpFreeUnlock turns money into XP scaled by the team's
 * tracked next-level cost, which it gets from TeamManagerHooks. XP too large for an orb is routed
 * through TeamManagerHooks.GiveExperience instead.
 */
using RoR2;
using RoR2.Items;
using System;
using System.Numerics;
using UnityEngine.Networking;

namespace UncapPlayerLevel
{
    static class SolitudeHooks
    {
        public static void Init()
        {
            On.RoR2.CharacterMaster.GiveMoneyWithOnLevelUpFreeUnlock += GiveMoneyWithOnLevelUpFreeUnlock;
            On.RoR2.CharacterBody.OnCalculatedLevelChanged += OnCalculatedLevelChanged;
            On.RoR2.Items.OnLevelUpFreeUnlockBehavior.LevelThresholdCheck += LevelThresholdCheck;
        }

        static void OnCalculatedLevelChanged(On.RoR2.CharacterBody.orig_OnCalculatedLevelChanged orig, CharacterBody self, float oldLevel, float newLevel)
        {
            orig(self, oldLevel, newLevel);

            // This counts the whole levels crossed beyond the first. For example, going from 4.7
            // to 7.2 gives 7 - 4 - 1 = 2, while a single level gives 0 and returns early.
            var amount = Math.Floor(newLevel) - Math.Floor(oldLevel) - 1;
            // The method runs only on the server, and only for a body with an inventory. An old
            // level below 1 is skipped.
            if (!NetworkServer.active || oldLevel < 1 || amount < 1 || !self.inventory) return;

            var stack = self.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock);
            if (stack <= 0) return;

            var buffIndex = DLC2Content.Buffs.FreeUnlocks.buffIndex;
            var buffCount = self.GetBuffCount(buffIndex);
            // Each extra level gives one buff per stack. The total is clamped so that the buff
            // count never goes past int.MaxValue.
            var added = (int)Math.Min(amount * stack, int.MaxValue - buffCount);

            self.SetBuffCount(buffIndex, buffCount + added);
            if (self.master)
            {
                // The sum is widened to ulong before adding so it can't wrap. It is then capped at
                // int.MaxValue.
                self.master.trackedFreeUnlocks = (uint)Math.Min((ulong)self.master.trackedFreeUnlocks + (uint)added, (ulong)int.MaxValue);
            }
        }

        static void LevelThresholdCheck(On.RoR2.Items.OnLevelUpFreeUnlockBehavior.orig_LevelThresholdCheck orig, OnLevelUpFreeUnlockBehavior self)
        {
            // The original method is never called, so the game's own threshold never applies.
            // Below the configured level nothing happens; at or above it, up to the whole stack
            // becomes Pearls.
            if (self.body.level < UncapPlayerLevel.SolitudePearlLevel) return;

            var transformation = new Inventory.ItemTransformation
            {
                originalItemIndex = DLC2Content.Items.OnLevelUpFreeUnlock.itemIndex,
                newItemIndex = RoR2Content.Items.Pearl.itemIndex,
                maxToTransform = self.stack,
                transformationType = ItemTransformationTypeIndex.Default
            };

            transformation.TryTransform(self.body.inventory, out _);
        }

        static void GiveMoneyWithOnLevelUpFreeUnlock(On.RoR2.CharacterMaster.orig_GiveMoneyWithOnLevelUpFreeUnlock orig, CharacterMaster self, uint amount)
        {
            // When the team has no tracked LevelProgress, such as on a client, the game's own
            // method runs unchanged.
            if (!TeamManagerHooks.TryGetNextLevelCost(self.teamIndex, out var costForNextLevel))
            {
                orig(self, amount);
                return;
            }

            self.moneyEarnedSoFar += amount;

            var body = self.GetBody();
            // The money is still added to the running total here. Returning when costOfSmallChest
            // is 0 avoids dividing by zero just below.
            if (!body || !body.inventory || CharacterMaster.costOfSmallChest == 0) return;

            // The stack is clamped to the range 1 to maxStacks, so an empty or huge inventory
            // still gives a defined factor.
            var stack = Math.Max(1, Math.Min(body.inventory.GetItemCountEffective(DLC2Content.Items.OnLevelUpFreeUnlock), (int)CharacterMaster.maxStacks));
            // The factor is the fraction of a level earned per unit of money: (chestPerLevelFactor
            // + (stack - 1) × stackingBonus) / costOfSmallChest.
            var chestPerLevelFactor = (double)(CharacterMaster.chestPerLevelFactor + (stack - 1) * CharacterMaster.stackingBonus) / CharacterMaster.costOfSmallChest;
            // Because the XP scales with the tracked next-level cost, a level costs the same money
            // however high the level is.
            var earnedBigXp = BigMath.Multiply(costForNextLevel, chestPerLevelFactor * self.moneyEarnedSoFar);

            if (earnedBigXp.Sign <= 0) return;

            // The XP just earned is converted back into money, rounded up, and subtracted.
            // Whatever the XP's rounding didn't cover stays in moneyEarnedSoFar, floored at 0.
            var moneyForLevels = Math.Ceiling(BigMath.Divide(earnedBigXp, costForNextLevel) / chestPerLevelFactor);
            self.moneyEarnedSoFar = (float)Math.Max(0.0, self.moneyEarnedSoFar - moneyForLevels);

            var awardedXp = BigInteger.Zero;
            if (ExperienceManager.instance)
            {
                // Orbs carry at most maxXPDisplay as a ulong. If there is no ExperienceManager,
                // awardedXp stays 0 and all of the XP goes through GiveExperience instead.
                awardedXp = BigInteger.Min(earnedBigXp, CharacterMaster.maxXPDisplay);

                var positionOffset = body.transform.position + CharacterMaster.RandomPointOnUnitSphere() * CharacterMaster.orbSpawnDistance;
                ExperienceManager.instance.AwardExperience(positionOffset, body, (ulong)awardedXp);
            }

            TeamManagerHooks.GiveExperience(self.teamIndex, earnedBigXp - awardedXp);
        }
    }
}
