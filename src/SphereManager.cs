using System.Collections.Generic;
using UnityEngine;

public class SphereManager : MonoBehaviour {
	public enum SpStatus {
		Normal,
		Linked,
		Erased,
		Danger,
		Dead
	};

	// A sphere that rests with its centre above this line is in danger. Spheres spawn at 5.6.
	const float dangerLine = 4.0f;

	static GameManager gameManager {
		get { return GameObject.Find ("GameManager").GetComponent<GameManager> (); }
	}

	int number;
	public int Number {
		get { return number; }
		set {
			number = value;
			GetComponent<TextMesh> ().text = string.Empty + number;
		}
	}

	SpStatus status;
	public SpStatus Status {
		get { return status; }
		set {
			if (status == SpStatus.Danger && value != SpStatus.Danger) {
				gameManager.DecrementDangerSphereCount ();
			} else if (status != SpStatus.Danger && value == SpStatus.Danger) {
				gameManager.IncrementDangerSphereCount ();
			}
			status = value;

			TextMesh textMesh = GetComponent<TextMesh> ();
			switch (status) {
			case SpStatus.Normal:
				textMesh.color = Color.white;
				break;
			case SpStatus.Linked:
				textMesh.color = Color.yellow;
				break;
			case SpStatus.Danger:
				textMesh.color = Color.red;
				break;
			case SpStatus.Dead:
				textMesh.color = Color.gray;
				break;
			case SpStatus.Erased:
				Destroy (gameObject);
				break;
			}
		}
	}

	public static void SpawnSphere (int number, Vector3 position) {
		GameObject obj = Instantiate (gameManager.spherePrefab, position, Quaternion.identity) as GameObject;
		obj.GetComponent<SphereManager> ().Number = number;
	}

	public void PausePhysics () {
		GetComponent<Rigidbody2D> ().simulated = false;
	}

	public void ResumePhysics () {
		GetComponent<Rigidbody2D> ().simulated = true;
	}

	void Update () {
		Rigidbody2D body = GetComponent<Rigidbody2D> ();
		if (!body.simulated) {
			return;
		}
		bool inDanger = body.velocity.y == 0 && transform.position.y > dangerLine;
		if (status == SpStatus.Normal && inDanger) {
			Status = SpStatus.Danger;
		} else if (status == SpStatus.Danger && !inDanger) {
			Status = SpStatus.Normal;
		}
	}

	// 12 gives 2, 2, 3; a prime gives itself alone.
	static List<int> PrimeFactors (int n) {
		List<int> factors = new List<int> ();
		for (int p = 2; p * p <= n; p++) {
			while (n % p == 0) {
				factors.Add (p);
				n /= p;
			}
		}
		if (n > 1) {
			factors.Add (n);
		}
		return factors;
	}

	void OnMouseDown () {
		if (gameManager.status != GameManager.GmStatus.Game) {
			return;
		}
		List<int> factors = PrimeFactors (number);
		if (factors.Count > 1) {
			// The sphere breaks into its primes, side by side where it was.
			float width = transform.localScale.x;
			for (int i = 0; i < factors.Count; i++) {
				Vector3 position = transform.position;
				SpawnSphere (factors [i], new Vector3 (position.x + (i - (factors.Count - 1) / 2.0f) * width, position.y, position.z));
			}
			gameManager.Play (gameManager.sndSplits);
			Status = SpStatus.Erased;
			return;
		}
		gameManager.isDragging = true;
		gameManager.StartSphereLink (gameObject);
	}

	void OnMouseEnter () {
		if (gameManager.status != GameManager.GmStatus.Game || !gameManager.isDragging || PrimeFactors (number).Count > 1) {
			return;
		}
		gameManager.LinkSphere (gameObject);
	}

	void OnMouseUp () {
		if (gameManager.status != GameManager.GmStatus.Game || !gameManager.isDragging) {
			return;
		}
		gameManager.isDragging = false;
		if (gameManager.linkedSpheres.Count >= 2) {
			gameManager.EraseSphereLink ();
		} else {
			gameManager.AbortSphereLink ();
		}
	}
}
