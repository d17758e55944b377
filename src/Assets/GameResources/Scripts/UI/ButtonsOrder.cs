using System.Collections.Generic;
using UnityEngine;

public class ButtonOrder : MonoBehaviour {
	void Start() {
		Dictionary<Data.StageId, Transform> btArray2 = new Dictionary<Data.StageId, Transform>();
		foreach( StageButtonWithTooltip sb in GetComponentsInChildren<StageButtonWithTooltip>()) {
			btArray2[sb.toStage] = sb.transform;
		}
		for (int i = 0; i < ApplicationControler.GetInstance().order.Length; i ++) {
			btArray2[ApplicationControler.GetInstance().order[i]].transform.SetSiblingIndex(i);
		}
	}
}
