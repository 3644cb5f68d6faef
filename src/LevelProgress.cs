using System;
using System.Numerics;

namespace UncapPlayerLevel {
	/// <summary>The level-up rules a body is measured against</summary>
	internal readonly struct LevelSettings {
		/// <summary>
		/// A Growth of 1000 is 100 percent, so 1100 means each level-up costs ten percent more than
		/// the last.
		/// </summary>
		public const int GROWTH_SCALE = 1000;
		
		/// <summary>What the first level-up costs</summary>
		public readonly int InitialCost;
		/// <summary>The highest level that can be reached</summary>
		public readonly uint MaxLevel;
		/// <summary>How many levels each level-up gains</summary>
		public readonly uint LevelsPerLevelUp;
		/// <summary>How much each level-up costs more than the last, in thousandths</summary>
		public readonly int Growth;
		
		public LevelSettings(int initialCost, int maxLevel, int levelsPerLevelUp, float growthPercent) {
			InitialCost = Math.Max(1, initialCost);
			MaxLevel = (uint)Math.Max(1, maxLevel);
			LevelsPerLevelUp = (uint)Math.Max(1, levelsPerLevelUp);
			
			// Growth is kept in thousandths; no growth leaves every level-up at the same cost
			var scaled = Math.Round(growthPercent * 10d);
			// A growth of 10 percent gives 100, which is below the scale and is stored as 1000, a
			// flat cost; 110 percent gives 1100.
			Growth = scaled > GROWTH_SCALE ? (int)Math.Min(scaled, int.MaxValue) : GROWTH_SCALE;
		}
		
		/// <summary>Whether each level-up costs the same as the last</summary>
		public bool IsFlat => Growth == GROWTH_SCALE;
	}

	/// <summary>Where a body sits in leveling, with the level-up rules given on each call</summary>
	internal sealed class LevelProgress {
		/// <summary>The level-up cost's fraction bits, so a re-rolled cost can change by less than a percent</summary>
		private const int COST_FRACTION_BITS = 16;
		/// <summary>The most bits the level-up cost can grow by</summary>
		private const double MAX_COST_BITS = 16777216d;
		/// <summary>The widest any field of a saved body can be</summary>
		private const int MAX_FIELD_BITS = 62;
		
		/// <summary>The fewest level-ups a bulk step must cover</summary>
		private const int BULK_LEVEL_UPS = 64;
		/// <summary>The cost must be at this many bits before an exact bulk step beats going one level-up at a time</summary>
		private const int BULK_MIN_COST_BITS = 20;
		/// <summary>How many level-ups a bulk step holds back for rounding</summary>
		private const int BULK_MARGIN = 2;
		
		/// <summary>Makes many level-ups at once when the experience covers far more than one, growing the cost exactly</summary>
		/// <returns>Whether any level-ups were made</returns>
		private bool TryBulkLevelUps(in LevelSettings settings) {
			if (cost < ((BigInteger)1 << BULK_MIN_COST_BITS)) return false;
			
			// Bits the cost grows by per level-up; with growth 1100 this is log2(1.1), about
			// 0.1375.
			var baseBits = Math.Log(settings.Growth / (double)LevelSettings.GROWTH_SCALE, 2d);
			
			var bulkLogError = Math.Log(settings.Growth / (double)LevelSettings.GROWTH_SCALE - 1d, 2d);
			var logRatio = BigInteger.Log(experience, 2d) - BigInteger.Log(cost, 2d) + bulkLogError;
			// The sum of a geometric run of costs is cost*(g^n-1)/(g-1), so n comes from log2(1 +
			// experience*(g-1)/cost) over log2(g); above 50 bits the 1 no longer matters.
			var log2Sum = logRatio > 50d ? logRatio : Math.Log(1d + Math.Pow(2d, logRatio), 2d);
			// The two level-ups held back leave room for the doubles' rounding, so costToSpend
			// stays under experience.
			var exactLevelUps = Math.Floor(log2Sum / baseBits) - BULK_MARGIN;
			if (double.IsNaN(exactLevelUps) || exactLevelUps < BULK_LEVEL_UPS) return false;
			
			// Level-ups left before the cap, rounded up so a partial step still reaches MaxLevel.
			var remaining = ((ulong)settings.MaxLevel - Level + settings.LevelsPerLevelUp - 1) / settings.LevelsPerLevelUp;
			var levelUps = exactLevelUps >= remaining ? remaining : (ulong)exactLevelUps;
			
			var exactBits = levelUps * baseBits;
			// Recomputes the spent sum for the chosen count; a sum larger than the experience
			// rejects the bulk step and the loop goes one at a time.
			var exactLogCost = exactBits > 50d ? exactBits : Math.Log(Math.Pow(2d, exactBits) - 1d, 2d);
			var costToSpend = BigMath.MultiplyByPowerOfTwo(scaledCost, exactLogCost - bulkLogError) >> COST_FRACTION_BITS;
			if (costToSpend.Sign <= 0 || costToSpend > experience) return false;
			
			experience -= costToSpend;
			Level = (uint)Math.Min(Level + levelUps * settings.LevelsPerLevelUp, settings.MaxLevel);
			SetScaledCost(BigMath.MultiplyByPowerOfTwo(scaledCost, exactBits));
			return true;
		}
		
		public uint Level { get; private set; }

		/// <summary>How much experience is banked towards the cost, shown without changing the level</summary>
		public BigInteger Experience => pending == 0 ? experience : experience + pending;

		/// <summary>How much experience the next level-up needs</summary>
		public BigInteger NextLevelCost => cost;
		
		private BigInteger scaledCost; // The exact cost, in 1 over 2^COST_FRACTION_BITS
		/// <summary>
		/// Kept at least 1 so the settle loop always uses up experience and the flat path never
		/// divides by zero.
		/// </summary>
		private BigInteger cost; // Rounded down to experience, never 0
		private BigInteger experience;
		
		/// <summary>Experience gained since the last second-level check, kept out of the big-number math on each kill until it's worth it</summary>
		private ulong pending;
		/// <summary>
		/// Between checks pending stays below room, so experience plus pending stays below cost and
		/// no level-up is missed.
		/// </summary>
		private ulong room; // How much more could be gained without a second-level check
		
		private int progressShift;
		private ulong progressCost;
		private ulong progressExperience;
		
		private int packShift;
		private ulong packCost;
		private ulong packExperience;
		
		public LevelProgress(in LevelSettings settings) => Reset(in settings);
		
		/// <summary>Starts again at the first level</summary>
		public void Reset(in LevelSettings settings) {
			Level = 1;
			experience = BigInteger.Zero;
			pending = 0;
			SetScaledCost((BigInteger)settings.InitialCost << COST_FRACTION_BITS);
			Refresh();
		}
		
		/// <summary>Puts the counts back exactly as another copy of this class had them</summary>
		public void Restore(uint level, BigInteger experience, BigInteger nextLevelCost, in LevelSettings settings) {
			Level = Math.Max(1, level);
			this.experience = BigInteger.Max(BigInteger.Zero, experience);
			pending = 0;
			// A saved cost is a whole number, so its fraction bits start at zero.
			SetScaledCost(BigInteger.Max(BigInteger.One, nextLevelCost) << COST_FRACTION_BITS);
			SettleLevelUps(in settings);
		}

		/// <param name="amount">Any size, in the game's own experience units</param>
		public void AddExperience(ulong amount, in LevelSettings settings) {
			if (Level >= settings.MaxLevel) {
				ClearAtCap();
				return;
			}

			// Under the remaining room the gain is only added to pending, skipping big-number math
			// on most kills.
			if (amount < room - pending) {
				pending += amount;
				return;
			}

			experience += pending;
			experience += amount;
			pending = 0;
			SettleLevelUps(in settings);
		}

		/// <summary>Gains experience of any size, using the slow path only when a level-up could happen</summary>
		public void AddExperience(BigInteger amount, in LevelSettings settings) {
			if (Level >= settings.MaxLevel) {
				ClearAtCap();
				return;
			}

			// Only a positive amount below the room fits in pending, which also makes the cast to
			// ulong exact.
			if (amount.Sign > 0 && amount.CompareTo(room - pending) < 0) {
				pending += (ulong)amount;
				return;
			}

			experience += pending;
			if (amount.Sign > 0) experience += amount;
			pending = 0;
			SettleLevelUps(in settings);
		}

		/// <summary>Moves to a level, with its cost and nothing banked towards the next</summary>
		public void SetLevel(uint level, in LevelSettings settings) {
			Level = Math.Min(Math.Max(1, level), settings.MaxLevel);
			experience = BigInteger.Zero;
			pending = 0;

			// Level-ups needed to reach this level from 1; with 3 levels per level-up, level 8
			// takes three.
			var levelUps = (Level - 1ul + settings.LevelsPerLevelUp - 1ul) / settings.LevelsPerLevelUp;
			SetScaledCost(ScaledCostAfter(levelUps, in settings));
			Refresh();
		}
		
		/// <summary>How much experience is banked towards the next level and what that next level costs, scaled to 64 bits for the bar</summary>
		public void GetProgress(out ulong experience, out ulong nextLevelExperience) {
			nextLevelExperience = progressCost;
			// Pending is added at the bar's scale and capped so the bar never shows more than
			// full.
			experience = Math.Min(progressExperience + ShiftRight(pending, progressShift), progressCost);
		}
	
		/// <returns>How far right the unscaled cost was shifted, for <see cref="Unpack(uint, ulong, ulong, int, in LevelSettings)"/></returns>
		public int Pack(out ulong experience, out ulong nextLevelCost) {
			// Pending is in whole experience but the pack is in scaled units, so it is moved by
			// the difference between the shift and the fraction bits.
			var unscaled = packShift >= COST_FRACTION_BITS ? ShiftRight(pending, packShift - COST_FRACTION_BITS) : pending << (COST_FRACTION_BITS - packShift);
			nextLevelCost = packCost;
			experience = Math.Min(packExperience + unscaled, packCost);
			return packShift;
		}
		
		/// <summary>Unpacks a cost back to its full size, and caches the amounts the bar shows</summary>
		public void Unpack(uint level, ulong experience, ulong nextLevelCost, int shift, in LevelSettings settings) {
			shift = Math.Max(0, shift);
			
			Level = Math.Max(1u, level);
			// Stored experience is scaled like the cost, so the fraction bits are dropped after
			// widening.
			this.experience = ((BigInteger)experience << shift) >> COST_FRACTION_BITS;
			pending = 0;
			// A cost below one whole unit is raised to one.
			SetScaledCost(BigInteger.Max(BigInteger.One << COST_FRACTION_BITS, (BigInteger)nextLevelCost << shift));
			SettleLevelUps(in settings);
		}

		private void SetScaledCost(BigInteger value) {
			scaledCost = value;
			cost = BigInteger.Max(BigInteger.One, scaledCost >> COST_FRACTION_BITS);
		}
		
		/// <summary>A body can still carry experience from before it hit the cap</summary>
		private void ClearAtCap() {
			if (experience.IsZero && pending == 0) return;
			
			experience = BigInteger.Zero;
			pending = 0;
			Refresh();
		}

		/// <summary>Levels up while the cost is met, like the vanilla loop</summary>
		private void SettleLevelUps(in LevelSettings settings) {
			while (Level < settings.MaxLevel && experience >= cost) {
				if (settings.IsFlat) {
					var remaining = ((ulong)settings.MaxLevel - Level + settings.LevelsPerLevelUp - 1) / settings.LevelsPerLevelUp;
					var levelUps = BigInteger.Min(experience / cost, remaining);
					
					experience -= levelUps * cost;
					Level = (uint)BigInteger.Min(Level + levelUps * settings.LevelsPerLevelUp, settings.MaxLevel);
				} else if (!TryBulkLevelUps(in settings)) {
					experience -= cost;
					Level = (uint)Math.Min((ulong)Level + settings.LevelsPerLevelUp, settings.MaxLevel);
					// Each level-up multiplies the exact scaled cost by Growth/1000, so fraction
					// bits carry the rounding forward.
					SetScaledCost(scaledCost * settings.Growth / LevelSettings.GROWTH_SCALE);
				}
			}

			// At the cap nothing is banked, matching ClearAtCap.
			if (Level >= settings.MaxLevel) experience = BigInteger.Zero;
			Refresh();
		}

		/// <summary>Recomputes what is banked between full second-level checks</summary>
		private void Refresh() {
			var remaining = cost - experience;
			room = remaining.Sign <= 0 ? 0 : remaining.CompareTo(ulong.MaxValue) >= 0 ? ulong.MaxValue : (ulong)remaining;
			
			// A cost wider than a long is shifted down to 62 bits so both bar fields fit in a
			// ulong.
			progressShift = cost <= long.MaxValue ? 0 : BigMath.ApproximateBitLength(cost) - MAX_FIELD_BITS;
			progressCost = (ulong)(cost >> progressShift);
			progressExperience = (ulong)BigInteger.Min(experience >> progressShift, progressCost);
			
			packShift = scaledCost <= long.MaxValue ? 0 : BigMath.ApproximateBitLength(scaledCost) - MAX_FIELD_BITS;
			packCost = (ulong)(scaledCost >> packShift);
			// Experience is scaled like the cost before shifting, and capped so a stored value
			// never exceeds the stored cost.
			packExperience = (ulong)BigInteger.Min((experience << COST_FRACTION_BITS) >> packShift, packCost);
		}
		
		/// <summary>
		/// Shifting a ulong by 64 or more wraps in C#, so wide shifts give zero instead.
		/// </summary>
		private static ulong ShiftRight(ulong value, int bits) => bits < 64 ? value >> bits : 0;

		/// <summary>What a level-up costs, scaled, once a number of level-ups have passed</summary>
		private static BigInteger ScaledCostAfter(ulong levelUps, in LevelSettings settings) {
			var cost = (BigInteger)settings.InitialCost << COST_FRACTION_BITS;
			if (levelUps == 0 || settings.IsFlat) return cost;
				
			// Growth in bits is capped at MAX_COST_BITS so a huge level can't make an unbounded
			// number.
			var logCost = Math.Min(levelUps * Math.Log(settings.Growth / (double)LevelSettings.GROWTH_SCALE, 2d), MAX_COST_BITS);
			return BigMath.MultiplyByPowerOfTwo(cost, logCost);
		}
	}
}
