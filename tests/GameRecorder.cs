using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Plays a short game as the game does, through GameControler, TetrominoControler and
// LogControler's writer, and returns the path of its log.
class GameRecorder : GameControler {
	LogControler log = LogControler.GetInstance();

	// the ticks of the log's milestones
	public const int FirstRelease = 51, LineCleared = 106, LastLaunch = 111, GameOver = 116;

	public static string Record() {
		GameObject board = new GameObject("Game");
		GameRecorder game = board.AddComponent<GameRecorder>();
		board.SendMessage("Awake");
		string name = game.Play();
		Object.Destroy(board);
		return Path.Combine(Application.persistentDataPath, "SonoTrisLogs", name);
	}

	// three tetrominoes announced, an I turned clockwise and back, I, J and L dropped so
	// that line 0 is full, a T launched, then game over
	string Play() {
		string name = log.GetNewLogName(0);
		Time.frameCount = 1;
		log.StartLog(name, LogControler.Mode.WRITER);
		log.StartGame(0);
		foreach (string t in new string[] { "I", "J", "L" }) Announce(t);
		Launch("T");
		log.MidiEvent(new AkMIDIEventCallbackInfo { byType = AkMIDIEventTypes.NOTE_ON, byChan = 1, byOnOffNote = 60, byVelocity = 90 });
		Turn(true);
		Turn(false);
		for (int i = 0; i < 3; i++) Do(Move.LEFT, -1, 0);
		Time.frameCount += 5;
		log.Action(Move.LEFT, LogControler.EventStatus.FAIL, new Vector3(-1, 0, 0));
		Do(Move.FALL, 0, -1);
		Do(Move.DROP, 0, -17);
		Release();
		Launch("S");
		Do(Move.RIGHT, 1, 0);
		Do(Move.DROP, 0, -18);
		Release();
		Launch("Z");
		for (int i = 0; i < 4; i++) Do(Move.RIGHT, 1, 0);
		Do(Move.DROP, 0, -18);
		Release();
		Launch(null);
		Time.frameCount += 5;
		Tetromino[] next = announced.ToArray();
		log.DestroyBlock(tetromino);
		log.DestroyAnnounced(announced);
		log.DestroyGrid(grid);
		log.Gameover();
		log.StopLog();
		CubesPool.GetInstance().ReleaseCubes(tetromino.cubes);
		foreach (Tetromino t in next) CubesPool.GetInstance().ReleaseCubes(t.cubes);
		foreach (GameObject cube in grid) if (cube != null) CubesPool.GetInstance().ReleaseCube(cube);
		return name;
	}

	void Announce(string type) {
		AnnounceTetromino(TetrominoControler.GetInstance().GetTetrominoType(type));
	}
	void Launch(string next) {
		Time.frameCount += 5;
		LaunchTetromino();
		if (next != null) Announce(next);
	}
	void Do(Move move, int x, int y) {
		Time.frameCount += 5;
		tetromino.MoveBy(new Vector3(x, y, 0));
		log.Action(move, LogControler.EventStatus.DONE, new Vector3(x, y, 0));
	}
	// the first SRS test is always free here
	void Turn(bool clockwise) {
		Time.frameCount += 5;
		int from = tetromino.rotation;
		tetromino.Rotate(clockwise);
		Vector3 kick = tetromino.GetOffsets(from, tetromino.rotation)[0];
		tetromino.MoveBy(kick);
		log.Action(clockwise ? Move.CLOCK : Move.COUNTER, LogControler.EventStatus.DONE, kick);
	}
	// the cubes go to the grid, a full line 0 is destroyed and the cubes above it fall
	void Release() {
		Time.frameCount += 5;
		log.ReleaseBlock(tetromino);
		foreach (GameObject cube in tetromino.cubes) {
			grid[Mathf.RoundToInt(cube.transform.localPosition.x), Mathf.RoundToInt(cube.transform.localPosition.y)] = cube;
		}
		tetromino = null;
		List<GameObject> line = new List<GameObject>();
		for (int x = 0; x < Data.BoardWidth; x++) {
			if (grid[x, 0] != null) line.Add(grid[x, 0]);
		}
		if (line.Count < Data.BoardWidth) return;
		log.SoundFxEvent(TetrisSoundControler.SoundFx.LINE1);
		log.DestroyLine(0, line.ToArray());
		foreach (GameObject cube in line) CubesPool.GetInstance().ReleaseCube(cube);
		for (int x = 0; x < Data.BoardWidth; x++) grid[x, 0] = null;
		MakesCubesFall(0);
		log.Score(100, 1, 0, true);
	}
}
