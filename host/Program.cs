// The host: starts SonoTris's replay scene on the log file given as argument, as the Unity engine
// would, then reads the user's clicks on the replay panel and keys from standard input, one a line.
using System;
using UnityEngine;

public static class Program {
	public static int Main(string[] args) {
		if (args.Length != 1) {
			Console.Error.WriteLine("usage: SonoTris.Host LOGFILE");
			return 2;
		}
		ReplayScene scene = new ReplayScene();
		string order = "";
		// Awake and Start have already run in the constructor, so this shows the buttons' child
		// order after them.
		for (int i = 0; i < scene.menu.childCount; i++) {
			order += " " + scene.menu.GetChild(i).GetComponent<StageButtonWithTooltip>().toStage;
		}
		Console.WriteLine("menu:" + order);
		Console.WriteLine("persistentDataPath: " + Application.persistentDataPath);
		scene.replay.StartReplay(args[0]);
		Print(scene);

		string line;
		while ((line = Console.ReadLine()) != null) {
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			int frames;
			if (words.Length == 0) continue;
			// Re-joining the split words lets extra spaces pass, so "  pause " still matches.
			switch (string.Join(" ", words)) {
				// Turning one on turns its group's other toggles off and calls the replay's
				// handler; one already on does nothing.
				case "forward": scene.playForward.isOn = true; break;
				case "backward": scene.playBackward.isOn = true; break;
				case "pause": scene.pause.isOn = true; break;
				case "step": scene.replay.StepForward(); break;
				case "stepback": scene.replay.StepBackward(); break;
				case "rewind": scene.replay.Rewind(); break;
				case "unwind": scene.replay.Unwind(); break;
				case "stats": scene.replay.GenerateStats(); break;
				case "p":
					// P is held for exactly one frame, so only that frame's scripts see
					// GetKey(KeyCode.P) true.
					Input.keysHeld.Add(KeyCode.P);
					scene.Frame();
					Input.keysHeld.Remove(KeyCode.P);
					break;
				default:
					if (words.Length != 2 || words[0] != "run" || !int.TryParse(words[1], out frames)) {
						Console.WriteLine("unknown command: " + line);
						continue;
					}
					// At 0.02 s a frame, "run 50" plays one second; a count of zero or less runs
					// no frame.
					for (int i = 0; i < frames; i++) scene.Frame();
					break;
			}
			Print(scene);
		}
		scene.Destroy();
		return 0;
	}

	static void Print(ReplayScene scene) {
		Console.WriteLine("file: " + scene.filename.text + "  frame: " + scene.frame.text + "  event: " + scene.eventText.text);
		// The text stays null until something sets it, and its lines are joined onto one.
		Console.WriteLine((scene.score.text ?? "").Replace('\n', ' '));
		Console.Write(scene.Board());
	}
}
