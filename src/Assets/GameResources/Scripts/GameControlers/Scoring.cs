using UnityEngine;

/** The score of the game, shown on the score panel. */
public class Scoring {
	private uint score;
	private uint lines;
	private uint level;

	private static Scoring instance;
	private Scoring() {}
	public static Scoring GetInstance() {
		if (instance == null) {
			instance = new Scoring();
		}
		return instance;
	}

	public void ResetScore() {
		score = 0;
		lines = 0;
		level = 0;
		Object.FindObjectOfType<ScorePanel>().SetScore(score, lines, level);
	}
}
