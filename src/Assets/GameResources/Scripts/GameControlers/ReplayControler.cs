/*
 * Replays a recorded log forward or backward, driving the board from log entries instead of player
 * input. FixedUpdate moves a frame counter by one each physics step and replays every entry whose
 * tick has been reached, while step mode replays only the next non-MIDI entry whatever its tick.
 * ReplayOneEvent applies or undoes one entry by moving cubes between the grid, the falling
 * tetromino, the announced queue and a list of loose cubes. It also checks names, colours and
 * positions against the logged data, and Debug.Log reports any mismatch. The local direction flag
 * and the log reader's direction are always switched together, after any entry that was fetched
 * but not yet replayed has been dropped.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/** A GameControler for the replay of log files,
 * Apart of the management of the log I/O, it handles 
 * the verification of the ordering between the real 
 * time execution and the compressed log (the ticks).
 */
public class ReplayControler : GameControler {
	/// <summary>
	/// Current replay frame, compared with entry ticks; it moves one step in the replay direction
	/// per FixedUpdate while playing.
	/// </summary>
	int frameCount;
	/// <summary>
	/// Entry already read from the log but not yet replayed; null makes the next FixedUpdate read a
	/// new one.
	/// </summary>
	LogControler.LogEntry current;
	/// <summary>
	/// Replay direction; every change is mirrored to LogControler.SetForward so the reader returns
	/// entries in the same order.
	/// </summary>
	bool forward = true;
	/// <summary>
	/// Set by StepForward/StepBackward so one paused FixedUpdate replays exactly one non-MIDI
	/// entry.
	/// </summary>
	bool step;
	/// <summary>
	/// Cubes held between paired entries, such as a released tetromino's cubes awaiting their
	/// RELEASE_CUBE entries or a cleared line awaiting DESTROY_CUBE; null when nothing is held.
	/// </summary>
	List<GameObject> cubes;

	GameObject replayPanel;
	Text replayPanelFilename;
	Text replayPanelEvent;
	Text replayPanelFrame;
	Toggle replayPanelPlayBackward;
	Toggle replayPanelPause;
	Toggle replayPanelPlayForward;

	/// <summary>
	/// Runs the base Awake first, then looks up each panel widget by tag; a missing tag gives null
	/// and the GetComponent call throws.
	/// </summary>
	private void Awake() {
		base.Awake();
		replayPanel = GameObject.FindGameObjectWithTag("replayPanel");
		replayPanelFilename= GameObject.FindGameObjectWithTag("replayPanelFilename").GetComponent<Text>();
		replayPanelEvent = GameObject.FindGameObjectWithTag("replayPanelEvent").GetComponent<Text>();
		replayPanelFrame = GameObject.FindGameObjectWithTag("replayPanelFrame").GetComponent<Text>();
                replayPanelPlayBackward = GameObject.FindGameObjectWithTag("replayPanelPlayBackward").GetComponent<Toggle>();
                replayPanelPause = GameObject.FindGameObjectWithTag("replayPanelPause").GetComponent<Toggle>();
                replayPanelPlayForward = GameObject.FindGameObjectWithTag("replayPanelPlayForward").GetComponent<Toggle>();
	}
	public void StartReplay(string filename) {
		ResetGame();
		LogControler.GetInstance().StartLog(filename, LogControler.Mode.READER);
		try {
			// The frame starts at the first entry's tick so the first FixedUpdate replays it at
			// once; if this read throws, the message is logged and frameCount keeps its old value.
			frameCount = LogControler.GetInstance().GetLogEntry(0).tick;
			replayPanelFrame.text = frameCount.ToString();
		} catch {
			Debug.Log("your file seems to be empty or do not respect the expected format");
		}

		replayPanelFilename.text = Path.GetFileNameWithoutExtension(filename);

		disableButtons();
	}
	/// <summary>
	/// Backward, the move is inverted: the rotation sense flips (CLOCK turns counter-clockwise) and
	/// the offset is negated, e.g. (1,0,0) becomes (-1,0,0).
	/// </summary>
	public void DisplayMove(Move direction, Vector3 offset) {
		if (direction == Move.CLOCK || direction == Move.COUNTER) {
			tetromino.Rotate((direction == Move.CLOCK) == forward);
		}
		int mult = (forward)?1:-1;
		tetromino.MoveBy(offset*mult);
	}
	//the board back to empty: every cube goes back to the pool
	public void ResetGame() {
		foreach (GameObject go in grid) {
			if (go != null) CubesPool.GetInstance().ReleaseCube(go);
		}
		if (tetromino != null) CubesPool.GetInstance().ReleaseCubes(tetromino.cubes);
		foreach (Tetromino t in announced) {
			CubesPool.GetInstance().ReleaseCubes(t.cubes);
		}
		if (cubes != null) CubesPool.GetInstance().ReleaseCubes(cubes.ToArray());
		grid = new GameObject[Data.BoardWidth, Data.BoardHeight];
		tetromino = null;
		announced.Clear();
		cubes = null;
		// Dropping current discards an entry that was read but never replayed.
		current = null;
	}

	void MakesCubesRise(uint line) {
		for (int y = Data.BoardHeight-1; y >= line; y--) {
			for (int x = 0; x < Data.BoardWidth; x++) {
				if(grid[x,y] != null) {
					grid[x,y].transform.localPosition += new Vector3(0,1,0);

					grid[x,y+1] = grid[x,y];
					grid[x,y] = null;
				}
			}
		}
	}

	void FixedUpdate() {
		if (Input.GetKey(KeyCode.P)) {
			replayPanelPause.isOn = true;
			Pause(true);
		}
		// While paused, only a requested step gets past this point.
		if (paused && !step)
			return;
		if (current == null)
			current = LogControler.GetInstance().GetNextEntry();
		if (current == null) { //end of file !
			replayPanelEvent.text = "*** REPLAY OVER ! ***";
			paused  = true;
			step = false;
                        replayPanelPause.isOn = true;
			return;
		} else if (step) { //if replaying events, ignore midievents and synchronize the frame
			while ( current.eventType == LogControler.EventType.MIDI) {
				current = LogControler.GetInstance().GetNextEntry();
				if (current == null)
					return;
			}
			frameCount = current.tick;
			ReplayOneEvent();
			step = false;
			current = null;
		} else {
			// Replays every due entry: tick <= frameCount forward, tick >= frameCount backward.
			// The next entry is read only if it is also due; otherwise current stays null. Forward
			// at frame 10 with ticks 10, 10, 12: both tick-10 entries replay, and the tick-12
			// entry is held until frame 12.
			while(current != null && ((forward  && frameCount >= current.tick) || (!forward && frameCount <= current.tick)))
			{
				ReplayOneEvent();
				if (forward && frameCount >= LogControler.GetInstance().GetNextEntryFrame()
                     		|| (!forward && frameCount <= LogControler.GetInstance().GetNextEntryFrame())) {
					current = LogControler.GetInstance().GetNextEntry();
				} else {
					current = null;
				}
			}
			frameCount += (forward)?+1:-1;
		}
		replayPanelFrame.text = frameCount.ToString();
	}

	void ReplayOneEvent() {
		var logCtrl = LogControler.GetInstance();
		string name;
		int rotation;
                Vector3 pos;
                Color col;
		GameObject go;
		// Forward cases add to this list, so it must exist before the switch.
		if (cubes == null) cubes = new List<GameObject>();

		switch (current.eventType) {
			// Notes play only forward. The flush flag is true when the next entry has another
			// tick, so notes sharing a tick are buffered and posted together.
			case LogControler.EventType.MIDI:
				if (forward)
					TetrisSoundControler.GetInstance().AskMidiEvent(logCtrl.JsonToMidi(current.data), logCtrl.GetNextEntryFrame()!=current.tick);
				break;
			case LogControler.EventType.SOUNDFX:
				TetrisSoundControler.GetInstance().PlaySoundEffect(logCtrl.JsonToSoundFx(current.data));
				break;
			case LogControler.EventType.CREATE_NEXT:
				name= LogControler.GetInstance().JsonToName(current.data);
				replayPanelEvent.text = "CREATE " + name;		
				if (forward) {
					AnnounceTetromino(TetrominoControler.GetInstance().GetTetrominoType(name));			
				} else {
					//erase the last created tetromino
					for (int i=0; i< announced.Count-1; i++)
						announced.Enqueue(announced.Dequeue()); //circle one round
					// The loop above turns the queue Count-1 times so the newest announced
					// tetromino comes first: [A,B,C] becomes [C,A,B] and C is removed, its name
					// checked and its cubes returned to the pool.
					Tetromino erroneous = announced.Dequeue();
					CorrectTetrominoName(erroneous, current.data);
					CubesPool.GetInstance().ReleaseCubes(erroneous.cubes);
					PlaceAnnounced();
				}
				break;
			case LogControler.EventType.LAUNCH:
				name = logCtrl.JsonToName(current.data);
				replayPanelEvent.text = "LAUNCH " + name;
				if (forward) {
					LaunchTetromino();
					CorrectPosition(tetromino.GetPosition(), current.data);		
				} else {
					// Undoing a launch appends the tetromino and turns the queue Count-1 times to
					// bring it first: [B,C] plus A gives [B,C,A], then [A,B,C].
					CorrectPosition(tetromino.GetPosition(), current.data);
					//put back the tetromino in the queue and remove it
					announced.Enqueue(tetromino);
					tetromino = null;						
					//have the first again
					for (int i=0; i< announced.Count-1; i++)
						announced.Enqueue(announced.Dequeue()); //circle one round
					PlaceAnnounced();
				}
				break;
			case LogControler.EventType.DROP:
			case LogControler.EventType.DOWN:
			case LogControler.EventType.LEFT:
			case LogControler.EventType.RIGHT:
			case LogControler.EventType.CLOCK:
			case LogControler.EventType.COUNTER:
			case LogControler.EventType.FALL:
				replayPanelEvent.text = current.eventType.ToString();
				// Only DONE moves are displayed; the cast relies on Move sharing these event
				// types' numeric values.
				if (current.status == LogControler.EventStatus.DONE) {
					DisplayMove((Move)current.eventType, logCtrl.JsonToVector3(current.data, "offset"));
				}
				break;
			case LogControler.EventType.RELEASE_TETRO:
				name = logCtrl.JsonToName(current.data);			
				rotation = (int)logCtrl.JsonToUint(current.data, "rotation");
				replayPanelEvent.text = "RELEASE " + name;
				// Forward, PENDING hands the tetromino's cubes to the loose list for the following
				// RELEASE_CUBE entries. Backward, those entries are undone first and have refilled
				// the list, so the tetromino is rebuilt from it with the logged rotation.
				if (current.status == LogControler.EventStatus.PENDING) {
					if (forward) {
						cubes = new List<GameObject>(tetromino.cubes);
						tetromino = null;
					} else {
						tetromino = new Tetromino(name, cubes.ToArray(), rotation);
						cubes = null;
					}
				}
				break;
			case LogControler.EventType.RELEASE_CUBE:
				name = logCtrl.JsonToName(current.data);
				replayPanelEvent.text = "RELEASE " + name;		
				if (forward) {
					// The cube is found by its logged name and taken out of the list, then checked
					// and stored in grid at its rounded position.
					go = GetCubeInList(cubes, current.data, true);
					CorrectColor(go, current.data);
					CorrectPosition(go.transform.localPosition, current.data);
					int x = Mathf.RoundToInt(go.transform.localPosition.x);
					int y = Mathf.RoundToInt(go.transform.localPosition.y);
					grid[x,y]= go;
				} else {
					// Backward, the logged position selects the grid cell whose cube goes back
					// into the loose list.
					pos = logCtrl.JsonToVector3(current.data, "pos");
					int x = Mathf.RoundToInt(pos.x);
					int y = Mathf.RoundToInt(pos.y);
					CorrectColor(grid[x,y], current.data);
					CorrectName(grid[x,y], current.data);
					if (cubes == null) cubes = new List<GameObject>();
					cubes.Add(grid[x,y]);
					grid[x,y] = null;
				}
				break;
			case LogControler.EventType.DESTROY_TETRO:
				name = logCtrl.JsonToName(current.data);			
				rotation = (int)logCtrl.JsonToUint(current.data, "rotation");
				replayPanelEvent.text = "DESTROY "+ name;
				if (current.status == LogControler.EventStatus.PENDING) {
					if (forward) {
						// Unlike a release, any cubes still held are dropped from the list before
						// the tetromino's cubes are added.
						cubes.Clear();
						cubes.AddRange(tetromino.cubes);
						tetromino = null;
					} else {
						tetromino = new Tetromino(name, cubes.ToArray(), rotation);
						cubes = null;
					}
				}
				break;
			case LogControler.EventType.DESTROY_LINE:
				uint line = logCtrl.JsonToUint(current.data, "line");
				replayPanelEvent.text = "DESTROY LINE " +line +" !";
				if (forward) {
					// PENDING moves the whole row into the loose list for the DESTROY_CUBE
					// entries; DONE makes the rows above fall.
					if (current.status == LogControler.EventStatus.PENDING) {
						for (uint x = 0; x < Data.BoardWidth; x++) {
							if (grid[x,line] == null) {
								ReplayError("Line "+line + " miss a cube at position x="+x);
							} else {
								cubes.Add(grid[x,line]);
								grid[x,line] = null;
							}
						}
					} else { //make the upper ones fall !
						MakesCubesFall(line);
					}
				} else if (current.status == LogControler.EventStatus.PENDING){ //backward
					if (cubes.Count < Data.BoardWidth) {
						ReplayError("Not enougth cubes to recreate a line");
					}
					foreach(GameObject goo in cubes) {
 						int x = Mathf.RoundToInt(goo.transform.localPosition.x);
						int y = Mathf.RoundToInt(goo.transform.localPosition.y);
						grid[x,y] = goo;
					}
					cubes = null;
				} else { //backward make the cube fly again (up)
					MakesCubesRise(line);
				}
				break;
			case LogControler.EventType.DESTROY_CUBE:
				name = logCtrl.JsonToName(current.data);
				replayPanelEvent.text = "DESTROY " +name;
				if (forward) {
					go = GetCubeInList(cubes, current.data, true);
					CorrectColor(go, current.data);
					CorrectPosition(go.transform.localPosition, current.data);
					CubesPool.GetInstance().ReleaseCube(go);
				} else {
					// A destroyed cube is recreated from its logged position, colour and name.
					pos = logCtrl.JsonToVector3(current.data, "pos");
					col = logCtrl.JsonToColor(current.data); 
               				name = logCtrl.JsonToName(current.data);         
					go = CubesPool.GetInstance().GetCube(transform, pos, col, name, false);
					if (cubes == null) cubes = new List<GameObject>();
					cubes.Add(go);
				}
				break;
			case LogControler.EventType.DESTROY_NEXT:
				name = logCtrl.JsonToName(current.data);			
				rotation = (int)logCtrl.JsonToUint(current.data, "rotation");
				replayPanelEvent.text = "DESTROY NEXT " + name;
				if (current.status == LogControler.EventStatus.PENDING) {
					if (forward) {
						cubes.AddRange(announced.Dequeue().cubes);					
					} else {
						// The rebuilt tetromino is appended and turned to the front, where the
						// forward Dequeue took it from.
						announced.Enqueue(new Tetromino(name,cubes.ToArray(),rotation));
						for (int i=0; i< announced.Count-1; i++)
							announced.Enqueue(announced.Dequeue()); //circle one round for synch
						cubes = null;
					}
				}
				break;
			case LogControler.EventType.DESTROY_GRID:
				replayPanelEvent.text = "DESTROY GRID";
				if (current.status == LogControler.EventStatus.PENDING) {
					if (forward) {
						cubes = new List<GameObject>();
						foreach( GameObject g in grid) {
							if (g != null) cubes.Add(g);	
						}
						grid = new GameObject[Data.BoardWidth, Data.BoardHeight];
					} else {
						foreach(GameObject goo in cubes) {
 							int x = Mathf.RoundToInt(goo.transform.localPosition.x);
							int y = Mathf.RoundToInt(goo.transform.localPosition.y);
							grid[x,y] = goo;
						}
						cubes = null;
					}
				}
				break;
			// Score values are absolute, so setting them is the same in both directions.
			case LogControler.EventType.SCORE:
				replayPanelEvent.text = "SCORE";
				uint score = logCtrl.JsonToUint(current.data, "score");
				uint lines = logCtrl.JsonToUint(current.data, "lines");
				uint level = logCtrl.JsonToUint(current.data, "level");
				scorePanel.SetScore(score, lines, level);
				break;
			case LogControler.EventType.PAUSE:
				replayPanelEvent.text = "PAUSE !";
				TetrisSoundControler.GetInstance().StopAllMidiEvents();
				break;
			case LogControler.EventType.RESUME:
				replayPanelEvent.text = "RESUME !";
				break;
			case LogControler.EventType.GAMEOVER:
				replayPanelEvent.text = "GAME OVER !";
				break;
			default:
				replayPanelEvent.text = "Unknown event !!!!";
				break;
		}
                // Board events get a direction prefix and a status suffix, e.g. "UN-SCORE
                // (pending)".
                if (current.eventType != LogControler.EventType.MIDI && current.eventType != LogControler.EventType.SOUNDFX)  {
                        if (!forward) replayPanelEvent.text = "UN-"+replayPanelEvent.text;
                        replayPanelEvent.text+=" (" +current.status.ToString().ToLower() + ")";
                }
	}

	/// <summary>
	/// Returns the first cube whose name matches the logged name, checked silently; it returns
	/// straight after Remove so the enumeration does not continue over the changed list. With no
	/// match, it logs an error and returns null.
	/// </summary>
	GameObject GetCubeInList(List<GameObject> cubes, string data, bool remove) {
		foreach(GameObject go in cubes) {
			if (CorrectName(go, data, false)) {
				if (remove) cubes.Remove(go);
				return go;
			}
		}
		ReplayError("Cube "+LogControler.GetInstance().JsonToName(data)+" not found !");
		return null;
	}

	/// <summary>
	/// Each Correct method compares one logged value with the scene, logs a ReplayError on mismatch
	/// and returns whether they match.
	/// </summary>
	bool CorrectColor(GameObject cube, string data) {
		Color c1 = LogControler.GetInstance().JsonToColor(data);
		Color c2 = cube.GetComponent<SpriteRenderer>().color;
        	if (c1 != c2)
			ReplayError("The cube is of color "+c2+" instead of "+c1);	
		return c1 == c2;
	}
	/// <summary>
	/// verbose false lets GetCubeInList test names without logging each non-matching cube.
	/// </summary>
	bool CorrectName(GameObject cube, string data, bool verbose = true) {
		string c1 = LogControler.GetInstance().JsonToName(data);
		string c2 = cube.name;
        	if (c1 != c2 && verbose)
			ReplayError("The cube is named "+c2+" instead of "+c1);	
		return c1 == c2;
	}
	/// <summary>
	/// Unity's Vector3 equality is approximate, so tiny float drift does not count as a mismatch.
	/// </summary>
	bool CorrectPosition(Vector3 pos, string data) {
		Vector3 p = LogControler.GetInstance().JsonToVector3(data, "pos");
		if (p != pos) 
			ReplayError("The cube is at position "+pos+" instead of "+p);
		return pos == p;
	}
	bool CorrectTetrominoName(Tetromino tetro, string data) {
		string c1 = LogControler.GetInstance().JsonToName(data);
            	if (c1 != tetro.type.name)
			ReplayError("The tetromino is named "+tetro.type.name+" instead of "+c1);	
		return c1 == tetro.type.name;	
	}
	/// <summary>
	/// Prefixes the message with the current entry, so current must be non-null.
	/// </summary>
	void ReplayError(string e) {
		Debug.Log("tick="+current.tick+" event="+ current.eventType + " status="+current.status+ " data=" +current.data);
		Debug.Log("Error ! "+e);
	}
	public void Unwind() {
		TetrisSoundControler.GetInstance().StopAllMidiEvents();
		paused = true;
                replayPanelPause.isOn = true;

		ResetGame();
		// The reader jumps to the last entry and the frame to its tick; the board and score are
		// emptied, not rebuilt.
		frameCount = LogControler.GetInstance().GotoLastEntry();
		replayPanelFrame.text = frameCount.ToString();
		Scoring.GetInstance().ResetScore();
	}

	//an entry fetched but not yet due was never replayed: turning round must not count it
	void SkipCurrent() {
		// The reader is turned to the new direction (forward still holds the old one) before one
		// entry is read and discarded, so current is not counted when play turns round.
		if (current != null) {
			LogControler.GetInstance().SetForward(!forward);
			LogControler.GetInstance().GetNextEntry();
			current = null;
		}
	}

	/// <summary>
	/// The toggle's own isOn state decides; MIDI is stopped and current dropped only when direction
	/// really changes.
	/// </summary>
	public void PlayForward(bool isOn) {
		OnToggleValueChanged(replayPanelPlayForward);
		if(replayPanelPlayForward.isOn) {
			if (!forward) TetrisSoundControler.GetInstance().StopAllMidiEvents();
			if (!forward) SkipCurrent();
			forward = true;
			LogControler.GetInstance().SetForward(true);
		}
	}
	/// <summary>
	/// Works only while paused; the next FixedUpdate replays one entry.
	/// </summary>
	public void StepForward() {
		if (paused) {
			if (!forward) TetrisSoundControler.GetInstance().StopAllMidiEvents();
			if (!forward) SkipCurrent();
			forward = true;
			LogControler.GetInstance().SetForward(true);		
			step = true;
		}
	}
	/// <summary>
	/// Pausing stops MIDI notes still sounding; FixedUpdate then idles unless stepping.
	/// </summary>
	public void Pause(bool isOn) { 
		OnToggleValueChanged(replayPanelPause);
		if (replayPanelPause.isOn) {
			TetrisSoundControler.GetInstance().StopAllMidiEvents();
			paused = true;
		} else {
		paused = false;
		}
	}
	/// <summary>
	/// Mirror of StepForward for the backward direction.
	/// </summary>
	public void StepBackward() { 
		if (paused) {
			if (forward) TetrisSoundControler.GetInstance().StopAllMidiEvents();
			if (forward) SkipCurrent();
			forward = false;
			LogControler.GetInstance().SetForward(false);		
			step = true;
		}
	}
	/// <summary>
	/// Mirror of PlayForward for the backward direction.
	/// </summary>
	public void PlayBackward(bool isOn) {
		OnToggleValueChanged(replayPanelPlayBackward);
		if(replayPanelPlayBackward.isOn) {
			if (forward) TetrisSoundControler.GetInstance().StopAllMidiEvents();
			if (forward) SkipCurrent();
			forward = false;
			LogControler.GetInstance().SetForward(false);
		}
	}



	public void Rewind() {
		paused = true;
                replayPanelPause.isOn = true;

		TetrisSoundControler.GetInstance().StopAllMidiEvents();
		ResetGame();
		// Like Unwind, but the reader and frame go to the first entry.
		frameCount = LogControler.GetInstance().GotoFirstEntry();
		replayPanelFrame.text = frameCount.ToString();
		Scoring.GetInstance().ResetScore();
	}

	void OnToggleValueChanged(Toggle tg) {
		// ColorBlock is a struct, so it is copied, edited and assigned back; an on toggle turns
		// orange, an off one white.
		ColorBlock cb = tg.colors;
		if (tg.isOn) {
			cb.normalColor = new Color(1.0f, 0.5f, 0);
		} else {
			cb.normalColor = Color.white;
		}
		tg.colors = cb;	
	}
	public void GenerateStats() {
		LogControler.GetInstance().GenerateStats();
	}
}
