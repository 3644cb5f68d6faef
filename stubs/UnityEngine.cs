// Stand-in for Unity (UnityEngine and UnityEngine.Networking): not the engine, only the members that the
// plug-in calls, with the time, the keys pressed and the server flag left for the host's part to set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {
	public class Object {
		public string name;
		private bool destroyed;

		/// <summary>False for null and for a destroyed object, as the engine's objects compare</summary>
		public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

		/// <summary>Destroys a game object with all its components, each told through its OnDestroy</summary>
		public static void Destroy(Object obj) {
			if (obj is GameObject gameObject) {
				foreach (var component in gameObject.components) {
					component.OnDestroy();
					component.destroyed = true;
				}
			}
			obj.destroyed = true;
		}
	}

	public class GameObject : Object {
		internal readonly List<Component> components = new();

		public GameObject() => transform = AddComponent<Transform>();

		public Transform transform { get; }

		public T AddComponent<T>() where T : Component, new() {
			var component = new T { gameObject = this };
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

		protected internal virtual void OnDestroy() { }
	}

	public class MonoBehaviour : Component { }

	public class Transform : Component {
		public Vector3 position;
		public Vector3 forward = Vector3.forward;
	}

	public struct Vector3 {
		public float x, y, z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 up => new(0f, 1f, 0f);
		public static Vector3 forward => new(0f, 0f, 1f);

		public Vector3 normalized {
			get {
				var magnitude = (float)Math.Sqrt(x * x + y * y + z * z);
				return magnitude > 0f ? this * (1f / magnitude) : default;
			}
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	}

	public struct Vector2 {
		public Vector2(float x, float y) { }
	}

	public struct Rect {
		public Rect(float x, float y, float width, float height) { }
	}

	public static class Time {
		/// <summary>Real seconds since the start, set by the host's part</summary>
		public static float unscaledTime;
	}

	public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

	public static class Input {
		/// <summary>The keys pressed this frame, set by the host's part</summary>
		public static readonly HashSet<KeyCode> keysDown = new();

		public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
	}

	public class Texture2D : Object {
		private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

		public int width, height;

		public Texture2D(int width, int height) {
			this.width = width;
			this.height = height;
		}

		/// <summary>Takes the size of a PNG from its header; anything else is refused</summary>
		public bool LoadImage(byte[] data) {
			if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;

			using var reader = new BinaryReader(new MemoryStream(data, 16, 8));
			width = ReadBigEndian(reader);
			height = ReadBigEndian(reader);
			return true;
		}

		private static int ReadBigEndian(BinaryReader reader) => reader.ReadBytes(4).Aggregate(0, (value, b) => value << 8 | b);
	}

	public class Sprite : Object {
		public Texture2D texture;

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
	}
}

namespace UnityEngine.Networking {
	public static class NetworkServer {
		/// <summary>Whether this is the server, set by the host's part</summary>
		public static bool active;
	}

	public class NetworkBehaviour : MonoBehaviour {
		public uint syncVarDirtyBits;

		public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
	}

	/// <summary>Packs unsigned ints seven bits a byte, the high bit marking that more follow</summary>
	public class NetworkWriter {
		private readonly MemoryStream stream = new();

		public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

		public void WritePackedUInt64(ulong value) {
			for (; value >= 0x80; value >>= 7) stream.WriteByte((byte)(value | 0x80));
			stream.WriteByte((byte)value);
		}

		public byte[] ToArray() => stream.ToArray();
	}

	public class NetworkReader {
		private readonly byte[] buffer;
		private int position;

		public NetworkReader(byte[] buffer) => this.buffer = buffer;

		public uint ReadPackedUInt32() => checked((uint)ReadPackedUInt64());

		public ulong ReadPackedUInt64() {
			ulong value = 0;
			for (var shift = 0; ; shift += 7) {
				var b = buffer[position++];
				value |= (ulong)(b & 0x7F) << shift;
				if (b < 0x80) return value;
			}
		}
	}
}
