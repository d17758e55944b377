// Stand-in for the Unity engine's UI (UnityEngine.UI): only the members that SonoTris's scripts
// and the host program use. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI {
	public class Text : MonoBehaviour {
		public string text;
	}

	public class Button : MonoBehaviour {
		public bool interactable = true;
	}

	public struct ColorBlock {
		public Color normalColor;
	}

	public class ToggleGroup {
		internal readonly List<Toggle> toggles = new List<Toggle>();
	}

	// A toggle turned on turns the others of its group off; each toggle whose value
	// changes calls its handler, the others' first.
	public class Toggle : MonoBehaviour {
		public ColorBlock colors;
		public Action<bool> onValueChanged;
		ToggleGroup toggleGroup;
		bool on;

		public ToggleGroup group {
			get { return toggleGroup; }
			set { toggleGroup = value; value.toggles.Add(this); }
		}
		public bool isOn {
			get { return on; }
			set {
				if (on == value) return;
				on = value;
				if (value && toggleGroup != null) {
					foreach (Toggle other in toggleGroup.toggles) {
						if (other != this) other.isOn = false;
					}
				}
				if (onValueChanged != null) onValueChanged(value);
			}
		}
	}
}
