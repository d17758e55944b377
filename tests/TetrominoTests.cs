/*
 * tests of pieces and their dealing, each building Tetrominos under a fresh Board object and
 * checking the local positions of their cubes after moves and rotations. One test deals through
 * TetrominoControler while a log is written, then reads the log back to compare. The last test
 * checks the stage menu that ReplayScene builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class TetrominoTests : IDisposable {
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own board.
	/// </summary>
	GameObject board = new GameObject("Board");
	public void Dispose() { UnityEngine.Object.Destroy(board); }

	static Vector3 V(float x, float y) { return new Vector3(x, y, 0); }
	static Vector3[] Positions(Tetromino t) { return t.cubes.Select(c => c.transform.localPosition).ToArray(); }
	static Tetromino New(Transform parent, string type, Vector3 pos) {
		Tetromino t = new Tetromino(parent, Data.GetInstance().name2type[type]);
		t.MoveTo(pos);
		return t;
	}

	// the only test that lets the bag choose: its first fourteen start a bag
	[Fact]
	public void EachTypeIsDealtTwiceInFourteenWithItsCubesAndLogged() {
		// a data path of its own, so this test's log sits in an empty log folder.
		TestWorld.NewDataPath();
		LogControler log = LogControler.GetInstance();
		string name = log.GetNewLogName(0);
		log.StartLog(name, LogControler.Mode.WRITER);
		List<string> dealt = new List<string>();
		for (int i = 0; i < 28; i++) {
			Tetromino t = TetrominoControler.GetInstance().GetTetromino(board.transform);
			dealt.Add(t.type.name);
			for (int c = 0; c < t.cubes.Length; c++) {
				Assert.Equal(t.type.name + c, t.cubes[c].name);
				Assert.Equal(t.type.cubesPos[c], t.cubes[c].transform.localPosition);
				Assert.Equal(t.type.color, t.cubes[c].GetComponent<SpriteRenderer>().color);
				Assert.Same(board.transform, t.cubes[c].transform.parent);
			}
			// each piece's cubes go back to CubesPool once checked.
			CubesPool.GetInstance().ReleaseCubes(t.cubes);
		}
		log.StopLog();
		string[] twice = { "I", "I", "J", "J", "L", "L", "O", "O", "S", "S", "T", "T", "Z", "Z" };
		// sorting each half compares the bag's contents and ignores its order: every type exactly
		// twice in each fourteen.
		Assert.Equal(twice, dealt.Take(14).OrderBy(n => n));
		Assert.Equal(twice, dealt.Skip(14).OrderBy(n => n));
		IEnumerable<LogControler.LogEntry> created = TestWorld.ReadLog(name).Where(e => e.eventType == LogControler.EventType.CREATE_NEXT);
		// the CREATE_NEXT entries must match the deal in the same order.
		Assert.Equal(dealt, created.Select(e => log.JsonToName(e.data)));
	}

	[Fact]
	public void RotateTurnsAboutCubeZeroAndStepsTheState() {
		Tetromino t = New(board.transform, "T", V(4, 10));
		Vector3[] start = Positions(t);
		t.Rotate(true);
		// a clockwise turn keeps cube zero at (4,10) and moves the state from 0 to 1.
		Assert.Equal(new[] { V(4, 10), V(4, 11), V(4, 9), V(5, 10) }, Positions(t));
		Assert.Equal(1, t.rotation);
		t.Rotate(false);
		Assert.Equal(start, Positions(t));
		Assert.Equal(0, t.rotation);
		// turning back from state 0 wraps to 3, and four turns lead back to the same state.
		t.Rotate(false);
		Assert.Equal(3, t.rotation);
		for (int i = 0; i < 4; i++) t.Rotate(true);
		Assert.Equal(3, t.rotation);
		t.Rotate(true);
		Assert.Equal(start, Positions(t));
		Assert.Equal(new[] { V(0, 0), V(-1, 0), V(-1, 1), V(0, -2), V(-1, -2) }, t.GetOffsets(0, 1));
	}

	[Fact]
	public void MoveByMoveToAndTheBottomOffset() {
		// the board's own offset must not show in the local positions asserted below.
		board.transform.localPosition = V(2, -30);
		Tetromino t = New(board.transform, "J", V(4, 18));
		Assert.Equal(new[] { V(4, 18), V(3, 18), V(5, 18), V(3, 19) }, Positions(t));
		t.MoveBy(V(1, -2));
		// moving by (1,-2) takes (4,18) to (5,16), and cube three from (3,19) to (4,17).
		Assert.Equal(V(5, 16), t.GetPosition());
		Assert.Equal(V(4, 17), t.cubes[3].transform.localPosition);
		Assert.Equal(V(0, 0), t.GetBottomOffset());
		t.Rotate(true);
		Assert.Equal(V(0, 1), t.GetBottomOffset());
	}

	[Fact]
	public void ButtonOrderPutsTheMenuInTheApplicationsOrder() {
		ReplayScene scene = new ReplayScene();
		try {
			IEnumerable<Data.StageId> menu = Enumerable.Range(0, scene.menu.childCount).Select(i => scene.menu.GetChild(i).GetComponent<StageButtonWithTooltip>().toStage);
			Assert.Equal(new[] { Data.StageId.ASTEROID, Data.StageId.TETRIS }, menu);
		} finally {
			// the scene is destroyed even when an assertion fails.
			scene.Destroy();
		}
	}
}
