namespace UncapPlayerLevel {
	/// <summary>While set, every experience award is left to the game as it counts it.</summary>
	internal static class SuppressExperience {
		public static bool suppressExperience;
	}
}
