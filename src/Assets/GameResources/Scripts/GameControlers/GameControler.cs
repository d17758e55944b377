using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/** The board of a game: the falling tetromino, the grid of the
 * released cubes and the queue of the announced tetrominoes.
 */
public class GameControler : MonoBehaviour {
	//the first names of LogControler.EventType, in the same order
	public enum Move { DROP, DOWN, LEFT, RIGHT, CLOCK, COUNTER, FALL }

	[Tooltip("The on-screen move buttons")] public Button[] moveButtons = new Button[0];

	protected Tetromino tetromino;
	protected GameObject[,] grid;
	protected Queue<Tetromino> announced;
	protected bool paused;
	protected ScorePanel scorePanel;

	protected void Awake() {
		grid = new GameObject[Data.BoardWidth, Data.BoardHeight];
		announced = new Queue<Tetromino>();
		scorePanel = FindObjectOfType<ScorePanel>();
	}

	protected void AnnounceTetromino(TetrominoType type) {
		announced.Enqueue(TetrominoControler.GetInstance().GetTetromino(transform, type));
		PlaceAnnounced();
	}

	//the announced tetrominoes stand in line beside the board, the next one on top
	protected void PlaceAnnounced() {
		int i = 0;
		foreach (Tetromino t in announced) {
			t.MoveTo(new Vector3(Data.BoardWidth + 3, Data.BoardHeight - 3 - 3*i, 0));
			i++;
		}
	}

	protected void LaunchTetromino() {
		tetromino = announced.Dequeue();
		tetromino.MoveTo(new Vector3(Data.BoardWidth/2 - 1, Data.BoardHeight - 2, 0));
		PlaceAnnounced();
		LogControler.GetInstance().Launch(tetromino);
	}

	//the cubes above the line go down one row
	protected void MakesCubesFall(uint line) {
		for (int y = (int)line + 1; y < Data.BoardHeight; y++) {
			for (int x = 0; x < Data.BoardWidth; x++) {
				if (grid[x,y] != null) {
					grid[x,y].transform.localPosition -= new Vector3(0,1,0);

					grid[x,y-1] = grid[x,y];
					grid[x,y] = null;
				}
			}
		}
	}

	protected void disableButtons() {
		foreach (Button bt in moveButtons) {
			bt.interactable = false;
		}
	}
}
