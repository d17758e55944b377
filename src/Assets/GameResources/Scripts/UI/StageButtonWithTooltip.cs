using UnityEngine;

/** A button of the menu that leads to a stage. */
public class StageButtonWithTooltip : MonoBehaviour {
	[Tooltip("The stage of the button")] public Data.StageId toStage;
}
