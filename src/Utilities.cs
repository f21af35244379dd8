using DG.Tweening;
using UnityEngine;

public static class Utilities {
	const float slideSeconds = 0.5f;

	// A layer's place is at x = 0; it slides in from one screen width to the left, and out to the right.
	public static void Show (GameObject obj) {
		SetX (obj, 0);
		obj.SetActive (true);
	}

	public static void Hide (GameObject obj) {
		obj.SetActive (false);
	}

	public static void ShowFromLeft (GameObject obj, TweenCallback callback = null) {
		SetX (obj, -Screen.width);
		obj.SetActive (true);
		obj.transform.DOLocalMoveX (0, slideSeconds).OnComplete (callback);
	}

	public static void HideToRight (GameObject obj, TweenCallback callback = null) {
		obj.transform.DOLocalMoveX (Screen.width, slideSeconds).OnComplete (delegate() {
			obj.SetActive (false);
			if (callback != null) {
				callback ();
			}
		});
	}

	static void SetX (GameObject obj, float x) {
		Vector3 position = obj.transform.localPosition;
		obj.transform.localPosition = new Vector3 (x, position.y, position.z);
	}

	// PlayerPrefs holds no long, so it is kept as a string.
	public static long GetLong (string key, long defaultValue = 0) {
		return long.Parse (PlayerPrefs.GetString (key, defaultValue.ToString ()));
	}

	public static void SetLong (string key, long value) {
		PlayerPrefs.SetString (key, value.ToString ());
	}
}
