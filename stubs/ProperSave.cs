// Stand-in for the ProperSave plug-in: a save gathers each mod's data when it is made and keeps it as JSON,
// as a save on disk would; whether a save is being loaded, and which, is set by the host's part.
using Newtonsoft.Json;
using ProperSave.Data;
using System;
using System.Collections.Generic;

namespace ProperSave {
	public static class Loading {
		public static bool IsLoading { get; set; }
		public static SaveFile CurrentSave { get; set; }
	}
}

namespace ProperSave.Data {
	public class SaveFile {
		public static event Action<Dictionary<string, object>> OnGatherSaveData;

		private readonly Dictionary<string, string> moddedData = new();

		/// <summary>Asks every handler for its data and keeps it as JSON</summary>
		public SaveFile() {
			var gathered = new Dictionary<string, object>();
			OnGatherSaveData?.Invoke(gathered);
			foreach (var pair in gathered) moddedData[pair.Key] = JsonConvert.SerializeObject(pair.Value);
		}

		/// <returns>The entry read back from its JSON, or the default where the save has none</returns>
		public T TryGetModdedData<T>(string key) => moddedData.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;
	}
}
