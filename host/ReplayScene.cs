// Plays the Unity engine's part for SonoTris's replay scene: builds its objects as the scene holds
// them, sends them Awake and Start, then FixedUpdate and Update frame by frame, and draws the board.
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class ReplayScene {
	public readonly ReplayControler replay;
	public readonly TetrisSoundControler sound;
	public readonly Transform menu;
	public readonly Text filename, frame, eventText, score;
	public readonly Toggle playBackward, pause, playForward;
	readonly List<GameObject> objects = new List<GameObject>();

	public ReplayScene() {
		Add<ApplicationControler>("ApplicationControler", null).order = new Data.StageId[] { Data.StageId.ASTEROID, Data.StageId.TETRIS };
		menu = Add<ButtonOrder>("StageMenu", null).transform;
		foreach (Data.StageId stage in new Data.StageId[] { Data.StageId.TETRIS, Data.StageId.ASTEROID }) {
			Add<StageButtonWithTooltip>(stage + "Button", menu).toStage = stage;
		}

		sound = Add<TetrisSoundControler>("TetrisSoundControler", null);
		sound.audioBank = new AK.Wwise.Bank { name = "SonoTris" };
		foreach (FieldInfo f in typeof(TetrisSoundControler).GetFields()) {
			if (f.FieldType == typeof(AK.Wwise.Event)) f.SetValue(sound, new AK.Wwise.Event { name = f.Name });
		}
		Add("BackgroundAndSpeacker", null);
		score = Add<Text>("ScorePanel", null);
		score.gameObject.AddComponent<ScorePanel>();

		Transform panel = Add("ReplayPanel", null, "replayPanel").transform;
		filename = Add<Text>("Filename", panel, "replayPanelFilename");
		frame = Add<Text>("Frame", panel, "replayPanelFrame");
		eventText = Add<Text>("Event", panel, "replayPanelEvent");
		ToggleGroup group = new ToggleGroup();
		playBackward = Add<Toggle>("PlayBackward", panel, "replayPanelPlayBackward");
		pause = Add<Toggle>("Pause", panel, "replayPanelPause");
		playForward = Add<Toggle>("PlayForward", panel, "replayPanelPlayForward");

		replay = Add<ReplayControler>("ReplayControler", null);
		foreach (Toggle t in new Toggle[] { playBackward, pause, playForward }) t.group = group;
		playBackward.onValueChanged = replay.PlayBackward;
		pause.onValueChanged = replay.Pause;
		playForward.onValueChanged = replay.PlayForward;

		Send("Awake");
		Send("Start");
	}

	GameObject Add(string name, Transform parent, string tag = null) {
		GameObject go = new GameObject(name);
		go.tag = tag;
		go.transform.SetParent(parent);
		objects.Add(go);
		return go;
	}
	T Add<T>(string name, Transform parent, string tag = null) where T : Component {
		return Add(name, parent, tag).AddComponent<T>();
	}

	void Send(string message) {
		foreach (GameObject go in objects) {
			go.SendMessage(message);
		}
	}

	// one frame: FixedUpdate then Update, at 50 frames a second
	public void Frame() {
		Time.frameCount++;
		Time.deltaTime = 0.02f;
		Send("FixedUpdate");
		Send("Update");
	}

	// the board, top row first: each cube by its name's first letter, a dot where there is none
	public string Board() {
		char[,] cells = new char[Data.BoardWidth, Data.BoardHeight];
		foreach (SpriteRenderer cube in replay.GetComponentsInChildren<SpriteRenderer>()) {
			int x = Mathf.RoundToInt(cube.transform.localPosition.x);
			int y = Mathf.RoundToInt(cube.transform.localPosition.y);
			if (x >= 0 && x < Data.BoardWidth && y >= 0 && y < Data.BoardHeight) cells[x, y] = cube.gameObject.name[0];
		}
		StringBuilder board = new StringBuilder();
		for (int y = Data.BoardHeight - 1; y >= 0; y--) {
			for (int x = 0; x < Data.BoardWidth; x++) {
				board.Append(cells[x, y] == 0 ? '.' : cells[x, y]);
			}
			board.Append('\n');
		}
		return board.ToString();
	}

	// the engine's end: each object is destroyed and sent OnDestroy
	public void Destroy() {
		foreach (GameObject go in objects) {
			if (go != null) Object.Destroy(go);
		}
	}
}
