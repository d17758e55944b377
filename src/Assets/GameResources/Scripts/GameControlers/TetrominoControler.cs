using System.Collections.Generic;
using UnityEngine;

/** A tetromino has a type: name, nau of cubes and positions, etc.
 * it is composed by several cubes and the initial position of these cubes
 * define the tetromino.
 */
public class TetrominoType {
    public string name;
    public string offsets;
    public Vector3[] cubesPos;
    public Color color;
}

/** A tetromino on the grid is an instanciation of a tetromino type.
 * The construction of a tetromino creates the tetromino cubes.
 */
public class Tetromino {
	public TetrominoType type { get; private set; }
	public GameObject[] cubes { get; private set; }
	public int rotation; //the matching is : index in type.cubesPos -> index in cubes

	/// <summary>
	/// Builds the cubes from the type's positions. They are named type name plus index, e.g. "T0",
	/// "T1", which replay matching relies on.
	/// </summary>
	public Tetromino(Transform parent, TetrominoType t) {
		type = t;
		cubes = new GameObject[type.cubesPos.Length];
		for (int i = 0; i < cubes.Length; i++) {
			// The three-argument Color sets alpha to 1, whatever the type's alpha.
			cubes[i] = CubesPool.GetInstance().GetCube(parent, type.cubesPos[i], new Color(type.color.r, type.color.g, type.color.b), type.name+i, true);
		}
		rotation = 0;
	}
	//use for replay where the tetromino does not create the cubes but use cubes provided by the grid.
	public Tetromino(string name, GameObject[] c, int rot) {
		type = TetrominoControler.GetInstance().GetTetrominoType(name);
		cubes = c;
		rotation = rot;
	}

	public Vector3[] GetOffsets(int from, int to) {
		return TetrominoControler.GetInstance().GetOffsets(type.offsets, from, to);
	}

	/// <summary>
	/// Offset from the lowest cube to cubes[0]; on ties the earlier cube wins. Example: cubes[0] at
	/// (4,10), lowest at (5,8) gives (-1,2).
	/// </summary>
	public Vector3 GetBottomOffset() {
		Vector3 offset;
		Vector3 bottom = cubes[0].transform.localPosition;
		offset = bottom;
		for (int i =1; i < cubes.Length; i++) {
			if (cubes[i].transform.localPosition.y < bottom.y) { 
				bottom = cubes[i].transform.localPosition;
			}
		}
		offset -= bottom;
		return offset;
	}
	public Vector3 GetPosition() {
		return cubes[0].transform.localPosition;
	}

	public void MoveBy(Vector3 offset) {
		foreach (GameObject go in cubes) {
			go.transform.localPosition += offset;
		}
	}
	/// <summary>
	/// Keeps the shape: cubes[0] lands exactly on pos and the others keep their offsets from it.
	/// </summary>
	public void MoveTo(Vector3 pos) {
		Vector3 position = GetPosition();
		foreach (GameObject go in cubes) {
			go.transform.localPosition = pos + (go.transform.localPosition - position);
		}
	}

	public void Rotate(bool clockwise) {
		TetrominoControler.GetInstance().Rotate(this, clockwise);
	}

}

/** Handles the tetromino rotation scheme according to their type.
 * Creates the tetromino using a bag.
 */
class TetrominoControler {
	/// <summary>
	/// Static, so the bag is shared and persists across games.
	/// </summary>
	private static List<int> bag;
	private static TetrominoControler instance;
	private TetrominoControler() { bag = new List<int>();  }
	public static TetrominoControler GetInstance() {
		if (instance == null) { 
			instance = new TetrominoControler();
		}
		return instance;
	}

	public TetrominoType GetTetrominoType(string name) {
		return Data.GetInstance().name2type[name];
	}

	public Tetromino GetTetromino(Transform parent, TetrominoType type = null) {
		if (type == null) {
			// Refilled only when empty, with every type twice, e.g. 7 types give 14 draws per
			// refill.
			if (bag.Count == 0) { // kind of bag system
				int count = Data.GetInstance().tetrominoTypes.Length;
				for (int i=0; i < 2*count; i++) {
					bag.Add(i%count);
				}
				//shuffle the bag
				for(int i=0; i < 2*count; i++) {
					int r = Random.Range(0,2*count);
					int tmp = bag[r];
					bag[r]= bag[i];
					bag[i] = tmp;
				}
			}	
			type = Data.GetInstance().tetrominoTypes[bag[0]];
			bag.RemoveAt(0);
		}
		// Logged by name before the cubes are built.
		LogControler.GetInstance().Create(type.name);
		return new Tetromino(parent, type);
	}

	public Vector3[] GetOffsets(string offsetType, int from, int to) {
		// One offset per table row: the entry at state from minus the entry at state to.
		Vector3[] offsets = new Vector3[Data.GetInstance().tetrominoOffsets[offsetType].GetLength(0)];
		for (int i = 0; i < offsets.Length; i++) {
			Vector2Int tmp = Data.GetInstance().tetrominoOffsets[offsetType][i,from] - Data.GetInstance().tetrominoOffsets[offsetType][i,to];
			offsets[i].x= tmp.x;
			offsets[i].y = tmp.y;
		}		
		return offsets;
	}
	int NextState(int current, int size, bool clockwise = true) {
		// Wraps in both directions, e.g. state 0 of 4 counterclockwise gives (−1+4)%4 = 3.
		return (((clockwise)?current+1:current-1)+size) % size;
	}
	public void Rotate(Tetromino tetro, bool clockwise) {
		// cubes[0] is the pivot and never moves.
		Vector3 rotationCenter = tetro.cubes[0].transform.localPosition;
		// Clockwise maps (x,y) to (y,−x), e.g. (1,0) to (0,−1); counterclockwise maps (x,y) to
		// (−y,x).
		Vector2Int[] rotation = (clockwise)?
			new Vector2Int[] {new Vector2Int(0,-1), new Vector2Int(1,0)}:            
			new Vector2Int[] {new Vector2Int(0,1), new Vector2Int(-1,0)}             
			;
		foreach(GameObject go in tetro.cubes) {
			Vector3 goPos = go.transform.localPosition - rotationCenter;
			float x = rotation[0].x * goPos.x + rotation[1].x * goPos.y;
			float y = rotation[0].y * goPos.x + rotation[1].y * goPos.y;
			goPos.x = x;
			goPos.y =y;

			go.transform.localPosition = goPos + rotationCenter;
		}
		// The number of states is the second dimension of the offset table.
		tetro.rotation = NextState(tetro.rotation, Data.GetInstance().tetrominoOffsets[tetro.type.offsets].GetLength(1), clockwise);
	}

}
