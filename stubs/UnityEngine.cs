// Stand-in for the Unity engine (UnityEngine): only the members that SonoTris's scripts call.
// Nothing is rendered and nothing runs by itself: whoever plays the engine's part sets Time,
// the keys held for Input, Application.persistentDataPath and Screen, and calls Awake, Start,
// FixedUpdate, Update and OnDestroy through GameObject.SendMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine {
	public class Object {
		internal bool destroyed;

		// as in the engine, a destroyed object compares equal to null
		public static bool operator ==(Object a, Object b) {
			return (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object o) { return o is Object obj && this == obj; }
		public override int GetHashCode() { return base.GetHashCode(); }

		public static T FindObjectOfType<T>() where T : Object {
			foreach (GameObject go in GameObject.all) {
				if (!go.activeSelf) continue;
				foreach (Component c in go.components) {
					if (c is T t) return t;
				}
			}
			return null;
		}

		// destroys a GameObject with its children, sending them OnDestroy
		public static void Destroy(Object obj) {
			// Destruction is immediate in this stub, and a Component passed in throws on the cast,
			// unlike Unity, which defers it to the frame's end and can remove a single component.
			GameObject go = (GameObject)obj;
			foreach (Transform child in go.transform.children.ToArray()) {
				Destroy(child.gameObject);
			}
			go.SendMessage("OnDestroy");
			go.transform.SetParent(null);
			foreach (Component c in go.components) c.destroyed = true;
			go.destroyed = true;
			GameObject.all.Remove(go);
		}
	}

	public class GameObject : Object {
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		public string name;
		public string tag;
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; }

		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
			all.Add(this);
		}
		/// <summary>
		/// No OnEnable or OnDisable is sent here, unlike Unity.
		/// </summary>
		public void SetActive(bool value) { activeSelf = value; }

		public T AddComponent<T>() where T : Component {
			// Unity sends Awake to a new MonoBehaviour at once; this stub sends nothing, so Awake
			// comes only by SendMessage.
			T c = (T)Activator.CreateInstance(typeof(T), true);
			c.gameObject = this;
			components.Add(c);
			return c;
		}
		public T GetComponent<T>() {
			foreach (Component c in components) {
				if (c is T t) return t;
			}
			return default(T);
		}

		// calls the method of that name, public or not, on each component that has one
		public void SendMessage(string methodName) {
			foreach (Component c in components.ToArray()) {
				for (Type t = c.GetType(); t != null; t = t.BaseType) {
					MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
					if (m != null) {
						m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
						break;
					}
				}
			}
		}

		// "/Name" is an object at the root
		public static GameObject Find(string path) {
			bool root = path.StartsWith("/");
			// A path is matched whole against one name, unlike Unity, which walks "parent/child"
			// through the hierarchy.
			return all.Find(go => go.activeSelf && go.name == path.TrimStart('/') && (!root || go.transform.parent == null));
		}
		public static GameObject FindGameObjectWithTag(string tag) {
			// An undefined tag gives null here, unlike Unity, which throws.
			return all.Find(go => go.activeSelf && go.tag == tag);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		// the active ones, this one included
		public T[] GetComponentsInChildren<T>() {
			List<T> found = new List<T>();
			Collect(transform, found);
			return found.ToArray();
		}
		static void Collect<T>(Transform t, List<T> found) {
			if (!t.gameObject.activeSelf) return;
			foreach (Component c in t.gameObject.components) {
				if (c is T x) found.Add(x);
			}
			foreach (Transform child in t.children) Collect(child, found);
		}
	}

	public class MonoBehaviour : Component {}

	public class Transform : Component {
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Vector3 localPosition { get; set; }
		/// <summary>
		/// Only offsets are added, unlike Unity, which also applies the parents' rotation and
		/// scale.
		/// </summary>
		public Vector3 position { get { return parent == null ? localPosition : parent.position + localPosition; } }
		public int childCount { get { return children.Count; } }

		public Transform GetChild(int index) { return children[index]; }
		public void SetParent(Transform p) {
			if (parent != null) parent.children.Remove(this);
			parent = p;
			if (p != null) p.children.Add(this);
		}
		public void SetSiblingIndex(int index) {
			parent.children.Remove(this);
			parent.children.Insert(index, this);
		}
	}

	public class SpriteRenderer : Component {
		public Color color;
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute {
		public TooltipAttribute(string tooltip) {}
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public override bool Equals(object o) { return o is Vector3 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(x, y, z); }
		public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
	}

	public struct Vector2Int {
		public int x, y;
		public Vector2Int(int x, int y) { this.x = x; this.y = y; }
		public static Vector2Int operator -(Vector2Int a, Vector2Int b) { return new Vector2Int(a.x - b.x, a.y - b.y); }
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white { get { return new Color(1f, 1f, 1f); } }
		public static bool operator ==(Color c, Color d) { return c.r == d.r && c.g == d.g && c.b == d.b && c.a == d.a; }
		public static bool operator !=(Color c, Color d) { return !(c == d); }
		public override bool Equals(object o) { return o is Color c && this == c; }
		public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
		public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
	}

	public static class Mathf {
		public static int RoundToInt(float f) { return (int)Math.Round(f); }
	}

	public static class Random {
		static readonly System.Random random = new System.Random();
		// max excluded
		public static int Range(int min, int max) { return random.Next(min, max); }
	}

	public static class Debug {
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogException(Exception e) { Console.WriteLine(e); }
	}

	public enum RuntimePlatform { LinuxPlayer }

	public static class Application {
		public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SonoTris");
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
	}

	public static class SystemInfo {
		public static string deviceUniqueIdentifier { get { return Environment.MachineName; } }
	}

	public static class Time {
		public static int frameCount;
		public static float deltaTime;
	}

	public static class Screen {
		public static int width, height;
		public static float dpi;
	}

	public enum KeyCode { P }

	public static class Input {
		public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
		public static bool GetKey(KeyCode key) { return keysHeld.Contains(key); }
	}

	// public fields, as the engine's serializer
	public static class JsonUtility {
		/// <summary>
		/// IncludeFields still serializes public properties too, unlike Unity's JsonUtility, which
		/// skips properties.
		/// </summary>
		static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
		public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), options); }
		public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
	}
}
