/*
 * Tests the team level arithmetic on its own, without a game run: a LevelProgress built from
 * LevelSettings, given experience as ulong or BigInteger, and BigMath's scaling of BigIntegers.
 * The Settings defaults are the config's own: cost 20, no cap, one level a level-up and growth
 * 155.
 */
using System.Numerics;
using Xunit;

namespace UncapPlayerLevel.Tests;

public class LevelProgressTests {
	/// <summary>
	/// Growth is a percentage: 155f makes each level-up cost 1.55 times the one before it, and 100f
	/// keeps the cost flat.
	/// </summary>
	private static LevelSettings Settings(int cost = 20, int max = int.MaxValue, int perLevelUp = 1, float growth = 155f) => new(cost, max, perLevelUp, growth);

	[Fact]
	public void AFlatCostGivesSeveralLevelsPerLevelUp() {
		var settings = Settings(cost: 10, perLevelUp: 3, growth: 100f);
		var progress = new LevelProgress(in settings);
		progress.AddExperience(35ul, in settings);
		// 35 at a flat cost of 10 makes three level-ups of 3 levels each, so level 1 + 9 = 10,
		// with 5 left over and the cost still 10.
		Assert.Equal((10u, new BigInteger(5), new BigInteger(10)), (progress.Level, progress.Experience, progress.NextLevelCost));
	}

	[Fact]
	public void MaxLevelClearsWhatIsBanked() {
		var settings = Settings();
		var progress = new LevelProgress(in settings);
		progress.AddExperience(60ul, in settings);
		// Costs of 20 and then 31 use 51 of the 60, leaving 9 at level 3.
		Assert.Equal((3u, new BigInteger(9)), (progress.Level, progress.Experience));

		var capped = Settings(max: 3);
		// At the max level, any new experience, even 1, clears the bank to zero instead of adding
		// to it.
		progress.AddExperience(1ul, in capped);
		Assert.Equal((3u, BigInteger.Zero), (progress.Level, progress.Experience));
		progress.AddExperience(BigInteger.Pow(2, 100), in capped);
		Assert.Equal((3u, BigInteger.Zero), (progress.Level, progress.Experience));
	}

	[Fact]
	public void ManyLevelUpsAtOnceReachTheLevelThatOneAtATimeWould() {
		var settings = Settings(cost: 1024, growth: 110f);
		var experience = BigInteger.Pow(2, 80);
		var atOnce = new LevelProgress(in settings);
		atOnce.AddExperience(experience, in settings);

		var oneAtATime = new LevelProgress(in settings);
		// Feeds exactly one level's cost per call until the 2^80 runs out, and the two costs need
		// only agree to nine decimal places.
		while (experience >= oneAtATime.NextLevelCost) {
			experience -= oneAtATime.NextLevelCost;
			oneAtATime.AddExperience(oneAtATime.NextLevelCost, in settings);
		}
		Assert.True(atOnce.Level > 400);
		Assert.Equal(oneAtATime.Level, atOnce.Level);
		Assert.Equal(1d, BigMath.Divide(atOnce.NextLevelCost, oneAtATime.NextLevelCost), 9);
	}

	[Fact]
	public void PackThenUnpackGivesBackTheLevelAndCost() {
		var settings = Settings();
		var packed = new LevelProgress(in settings);
		packed.AddExperience(BigInteger.Pow(3, 200), in settings);
		// 3^200 is large enough that Pack returns a positive shift, which Unpack takes back in.
		var shift = packed.Pack(out var experience, out var nextLevelCost);
		Assert.True(shift > 0);

		var unpacked = new LevelProgress(in settings);
		unpacked.Unpack(packed.Level, experience, nextLevelCost, shift, in settings);
		Assert.Equal(packed.Level, unpacked.Level);
		// The cost must agree to 15 places, but the experience only to 12.
		Assert.Equal(1d, BigMath.Divide(unpacked.NextLevelCost, packed.NextLevelCost), 15);
		Assert.Equal(1d, BigMath.Divide(unpacked.Experience, packed.Experience), 12);
	}

	[Fact]
	public void SetLevelTakesThatLevelsCostAndRestoreSettlesWhatItGets() {
		var settings = Settings();
		var progress = new LevelProgress(in settings);
		progress.SetLevel(3, in settings);
		// 20 * 1.55 * 1.55 = 48.05, so level 3 costs 48, with the experience cleared.
		Assert.Equal((3u, BigInteger.Zero, new BigInteger(48)), (progress.Level, progress.Experience, progress.NextLevelCost));
		// Three levels a level-up: level 10 takes three, 20 * 1.55^3
		var threes = Settings(perLevelUp: 3);
		progress.SetLevel(10, in threes);
		Assert.Equal((10u, new BigInteger(74)), (progress.Level, progress.NextLevelCost));

		// 250 against a cost of 100 gives one level-up, leaving 150, which is short of the next
		// cost of 100 * 1.55 = 155.
		progress.Restore(5, 250, 100, in settings);
		Assert.Equal((6u, new BigInteger(150), new BigInteger(155)), (progress.Level, progress.Experience, progress.NextLevelCost));
	}

	[Fact]
	public void BigMathWorksFarPastADoublesRange() {
		var huge = BigInteger.Pow(2, 3000);
		// 2^3000 is far past a double's top, near 1.8e308, yet the results are exact or close: 1.5
		// times gives 3 * 2^2999, a factor of 2^500.5 is 2^500 times the square root of 2, and
		// 2^-3000 brings it down to 1.
		Assert.Equal(3 * BigInteger.Pow(2, 2999), BigMath.Multiply(huge, 1.5));
		Assert.Equal(Math.Sqrt(2), BigMath.Divide(BigMath.MultiplyByPowerOfTwo(huge, 500.5), huge << 500), 12);
		Assert.Equal(BigInteger.One, BigMath.MultiplyByPowerOfTwo(huge, -3000));
		Assert.Equal(0.75, BigMath.Divide(3 * huge, 4 * huge));
	}
}
