using UnityEngine;
using UnityEngine.UI;

/** Shows the score, the lines and the level on its Text. */
public class ScorePanel : MonoBehaviour {
	public void SetScore(uint score, uint lines, uint level) {
		GetComponent<Text>().text = "Score " + score + "\nLines " + lines + "\nLevel " + level;
	}
}
