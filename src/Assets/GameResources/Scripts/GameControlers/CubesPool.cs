/*
 * Keeps one shared pool of cube objects. GetCube reuses the most recently released cube, switched
 * back on, or else makes a new one with a SpriteRenderer, and then names, parents, places and
 * colours it. ReleaseCube hides a cube, unparents it and stacks it for the next GetCube.
 */
using System.Collections.Generic;
using UnityEngine;

/** Hands out the cubes of the tetrominoes,
 * the released ones are hidden and kept for reuse.
 */
public class CubesPool {
	private Stack<GameObject> released = new Stack<GameObject>();

	private static CubesPool instance;
	private CubesPool() {}
	public static CubesPool GetInstance() {
		if (instance == null) {
			instance = new CubesPool();
		}
		return instance;
	}

	public GameObject GetCube(Transform parent, Vector3 pos, Color color, string name, bool newTetromino) {
		GameObject cube;
		if (released.Count > 0) {
			cube = released.Pop();
			cube.SetActive(true);
		} else {
			cube = new GameObject(name);
			cube.AddComponent<SpriteRenderer>();
		}
		cube.name = name;
		cube.transform.SetParent(parent);
		cube.transform.localPosition = pos;
		cube.GetComponent<SpriteRenderer>().color = color;
		return cube;
	}

	public void ReleaseCube(GameObject cube) {
		cube.SetActive(false);
		// Unparented and inactive, the cube drops out of its old parent's GetComponentsInChildren,
		// which ReplayScene.Board reads.
		cube.transform.SetParent(null);
		released.Push(cube);
	}
	public void ReleaseCubes(GameObject[] cubes) {
		foreach (GameObject cube in cubes) {
			ReleaseCube(cube);
		}
	}
}
