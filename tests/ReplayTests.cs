using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ReplayTests : IDisposable {
	ReplayScene scene;
	string logFile;

	public ReplayTests() {
		TestWorld.NewDataPath();
		logFile = GameRecorder.Record();
		scene = new ReplayScene();
	}
	public void Dispose() { scene.Destroy(); }

	GameObject[,] Grid() {
		return (GameObject[,])typeof(GameControler).GetField("grid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.replay);
	}
	// what the board holds: the cubes shown and the grid
	string Snapshot() {
		IEnumerable<string> shown = scene.replay.GetComponentsInChildren<SpriteRenderer>()
			.Select(c => c.gameObject.name + c.transform.localPosition).OrderBy(s => s);
		IEnumerable<string> grid = Grid().Cast<GameObject>().Where(c => c != null)
			.Select(c => c.name + c.transform.localPosition);
		return string.Join(" ", shown) + " | " + string.Join(" ", grid);
	}
	int Frame() { return int.Parse(scene.frame.text); }

	// plays forward to the end, keeping what the board holds once the entries up to each tick are replayed
	Dictionary<int, string> PlayToTheEnd() {
		Dictionary<int, string> states = new Dictionary<int, string>();
		states[Frame() - 1] = Snapshot();
		scene.playForward.isOn = true;
		for (int i = 0; i < 200 && scene.eventText.text != "*** REPLAY OVER ! ***"; i++) {
			scene.Frame();
			states[Frame() - 1] = Snapshot();
		}
		return states;
	}
	// going forward, the entries before the frame shown are replayed, going backward those up to it
	void PlayTo(int frame, Dictionary<int, string> states) {
		bool forward = frame > Frame();
		(forward ? scene.playForward : scene.playBackward).isOn = true;
		for (int i = 0; i < 200 && Frame() != frame; i++) {
			scene.Frame();
			Assert.Equal(states[forward ? Frame() - 1 : Frame()], Snapshot());
		}
		Assert.Equal(frame, Frame());
	}

	[Fact]
	public void ForwardToTheEndTheBoardFollowsTheLog() {
		using (TestWorld.Capture output = new TestWorld.Capture()) {
			scene.replay.StartReplay(logFile);
			scene.playForward.isOn = true;
			for (int i = 0; i < GameRecorder.FirstRelease; i++) scene.Frame();
			Assert.EndsWith(" | I1(0, 0, 0) I0(1, 0, 0) I2(2, 0, 0) I3(3, 0, 0)", Snapshot());
			for (int i = GameRecorder.FirstRelease; i < GameRecorder.LineCleared; i++) scene.Frame();
			Assert.EndsWith(" | J3(4, 0, 0) L3(9, 0, 0)", Snapshot());
			Assert.Equal("Score 100\nLines 1\nLevel 0", scene.score.text);
			for (int i = 0; i < 20; i++) scene.Frame();
			Assert.DoesNotContain("Error !", output.Text);
		}
		Assert.Equal("*** REPLAY OVER ! ***", scene.eventText.text);
		Assert.Equal(Path.GetFileNameWithoutExtension(logFile), scene.filename.text);
		Assert.Contains("PostMIDI synth on TetrisSoundControler NOTE_ON:1:60:90", AkSoundEngine.record);
		Assert.Contains("Post line1 on BackgroundAndSpeacker", AkSoundEngine.record);
	}

	[Fact]
	public void BackwardAndTurningRoundTheBoardFollows() {
		using (TestWorld.Capture output = new TestWorld.Capture()) {
			scene.replay.StartReplay(logFile);
			Dictionary<int, string> states = PlayToTheEnd();
			PlayTo(GameRecorder.LastLaunch - 2, states);
			PlayTo(GameRecorder.GameOver + 1, states);
			PlayTo(GameRecorder.FirstRelease + 3, states);
			PlayTo(GameRecorder.LineCleared + 2, states);
			PlayTo(GameRecorder.FirstRelease - 2, states);
			//the release: six entries, one a step
			scene.pause.isOn = true;
			for (int i = 0; i < 6; i++) {
				scene.replay.StepForward();
				scene.Frame();
			}
			Assert.Equal(states[GameRecorder.FirstRelease], Snapshot());
			for (int i = 0; i < 6; i++) {
				scene.replay.StepBackward();
				scene.Frame();
			}
			Assert.Equal(states[GameRecorder.FirstRelease - 2], Snapshot());
			PlayTo(0, states);
			scene.Frame();
			Assert.DoesNotContain("Error !", output.Text);
		}
		Assert.Equal("*** REPLAY OVER ! ***", scene.eventText.text);
		Assert.Equal(" | ", Snapshot());
	}

	[Fact]
	public void RewindAndUnwindEmptyTheBoardAndThePKeyPauses() {
		using (TestWorld.Capture output = new TestWorld.Capture()) {
			scene.replay.StartReplay(logFile);
			Dictionary<int, string> states = PlayToTheEnd();
			scene.replay.Rewind();
			Assert.Equal(" | ", Snapshot());
			Assert.Equal(1, Frame());
			scene.Frame();
			Assert.Equal(1, Frame());
			PlayTo(GameRecorder.GameOver + 1, states);
			scene.replay.Unwind();
			Assert.Equal(" | ", Snapshot());
			Assert.Equal(GameRecorder.GameOver, Frame());
			PlayTo(GameRecorder.LineCleared, states);
			Input.keysHeld.Add(KeyCode.P);
			scene.Frame();
			Input.keysHeld.Remove(KeyCode.P);
			scene.Frame();
			Assert.DoesNotContain("Error !", output.Text);
		}
		Assert.True(scene.pause.isOn);
		Assert.Equal(GameRecorder.LineCleared, Frame());
	}

	[Fact]
	public void AnEmptyLogIsReported() {
		string empty = Path.Combine(Application.persistentDataPath, "empty.log");
		File.WriteAllText(empty, "");
		using (TestWorld.Capture output = new TestWorld.Capture()) {
			scene.replay.StartReplay(empty);
			scene.playForward.isOn = true;
			scene.Frame();
			Assert.Contains("your file seems to be empty", output.Text);
		}
		Assert.Equal("*** REPLAY OVER ! ***", scene.eventText.text);
	}

	[Fact]
	public void GenerateStatsWritesTheScoreAndThePlacements() {
		scene.replay.StartReplay(logFile);
		scene.replay.GenerateStats();
		string stats = Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(logFile));
		Assert.Equal(new[] { "frame,score,lines,level", "106,100,1,0" }, File.ReadAllLines(stats + "_score_stats.csv"));
		Assert.Equal(new[] { "frame,columnsOfPlacement", "51,[4,3,1,2]", "71,[5,7,6]", "106,[10,8,9]" }, File.ReadAllLines(stats + "_col.csv"));
		Assert.Equal(new[] { "frame,rowOfPlacement", "51,1", "71,1", "106,1" }, File.ReadAllLines(stats + "_row.csv"));
		Assert.Equal(new[] { "frame,maxHeight", "51,1", "71,2", "106,1" }, File.ReadAllLines(stats + "_height.csv"));
		//counted after each cube: the top cube of J and of L first leaves a hole under it
		Assert.Equal(new[] { "frame,holes", "51,0", "51,0", "51,0", "51,0", "71,1", "71,1", "71,0", "71,0", "106,1", "106,0", "106,0", "106,0", "106,0" },
			File.ReadAllLines(stats + "_holes.csv"));
	}
}
