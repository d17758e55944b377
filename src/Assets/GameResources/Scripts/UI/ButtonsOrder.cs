/*
 * Orders the stage buttons under this object as ApplicationControler lists the stages: each button
 * is keyed by its target stage, then given sibling index i.
 */
using System.Collections.Generic;
using UnityEngine;

public class ButtonOrder : MonoBehaviour {
	void Start() {
		Dictionary<Data.StageId, Transform> stageButtons = new Dictionary<Data.StageId, Transform>();
		foreach( StageButtonWithTooltip sb in GetComponentsInChildren<StageButtonWithTooltip>()) {
			stageButtons[sb.toStage] = sb.transform;
		}
		// A stage in the order with no button throws KeyNotFoundException.
		for (int i = 0; i < ApplicationControler.GetInstance().order.Length; i ++) {
			stageButtons[ApplicationControler.GetInstance().order[i]].transform.SetSiblingIndex(i);
		}
	}
}
