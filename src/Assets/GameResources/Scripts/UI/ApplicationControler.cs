using UnityEngine;

/** The application: the stages in menu order, and the upload of the logs. */
public class ApplicationControler : MonoBehaviour {
	[Tooltip("The stages in menu order")] public Data.StageId[] order;

	private static ApplicationControler instance = null;
	public static ApplicationControler GetInstance() {
		if (instance == null) {
			instance = FindObjectOfType<ApplicationControler>();
		}
		return instance;
	}

	void Update() {
		LogControler.GetInstance().ManageFilesToSend();
	}
}
