using System;
using System.Numerics;

namespace UncapPlayerLevel {
	internal static class BigMath {
		/// <summary>Multiplies exactly by a double, using its mantissa and exponent</summary>
		public static BigInteger Multiply(BigInteger value, double factor) {
			if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0d) return BigInteger.Zero;
			
			var bits = BitConverter.DoubleToInt64Bits(factor);
			// Biased 11-bit exponent; zero marks a subnormal, whose scale equals exponent 1 with
			// no implicit bit.
			var exponent = (int)((bits >> 52) & 0x7FF);
			var mantissa = bits & 0xFFFFFFFFFFFFFL;
			if (exponent == 0) {
				exponent = 1;
			} else {
				// The implicit leading bit of a normal double
				mantissa |= 1L << 52;
			}
			// A double is mantissa*2^(exponent-1075), so 1.5 is 3*2^51 over 2^52.
			exponent -= 1075; // The mantissa's bit 52, over the exponent's bias
			
			var product = value * mantissa;
			return exponent < 0 ? product >> -exponent : product << exponent;
		}

		/// <summary>Multiplies by 2 to the power of any number of bits</summary>
		public static BigInteger MultiplyByPowerOfTwo(BigInteger value, double bits) {
			var whole = Math.Floor(bits);
			// The fraction of the bits is applied exactly through the double, the whole part by a
			// shift, so 2.5 bits multiply by about 1.414 and shift left 2.
			var product = Multiply(value, Math.Pow(2d, bits - whole));
			var shift = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, whole));
			return shift < 0 ? product >> -shift : product << shift;
		}
		
		/// <summary>The ratio of two big numbers, shifted down first so neither overflows a double</summary>
		public static double Divide(BigInteger numerator, BigInteger denominator) {
			if (numerator.Sign <= 0 || denominator.Sign <= 0) return 0d;

			// Both sides are shifted to about 1000 bits, under the double limit near 1024, keeping
			// their ratio.
			var excess = Math.Max(ApproximateBitLength(numerator), ApproximateBitLength(denominator)) - 1000;
			if (excess > 0) {
				numerator >>= excess;
				denominator >>= excess;
				if (denominator.IsZero) return double.PositiveInfinity;
			}
			return (double)numerator / (double)denominator;
		}

		/// <summary>
		/// Rounded up from a logarithm, so an exact power of two gives its exponent, one under its
		/// true bit count.
		/// </summary>
		public static int ApproximateBitLength(BigInteger value) => value.Sign > 0 ? (int)Math.Ceiling(BigInteger.Log(value, 2)) : 0;
	}
}
