// The start: plays Unity's part for the game. It builds the scene that the editor would hold, runs the
// frames, and takes typed touches and button presses from standard input, one a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

public class Program {
	const float frameSeconds = 1.0f / 60;

	static GameManager gameManager;

	// The scene: the scripts' objects, an object for each GameObject field (the prefabs out of the
	// scene), and a blank clip for each AudioClip field.
	public static GameManager BuildScene () {
		PlayerLoop.Reset ();
		GameObject obj = new GameObject ("GameManager");
		gameManager = obj.AddComponent<GameManager> ();
		obj.AddComponent<AudioSource> ();
		obj = new GameObject ("MusicManager");
		MusicManager musicManager = obj.AddComponent<MusicManager> ();
		obj.AddComponent<AudioSource> ();
		new GameObject ("Main Camera").AddComponent<Camera> ();

		foreach (MonoBehaviour script in new MonoBehaviour [] { gameManager, musicManager }) {
			foreach (FieldInfo field in script.GetType ().GetFields ()) {
				if (field.FieldType == typeof (AudioClip)) {
					field.SetValue (script, new AudioClip (field.Name));
				} else if (field.FieldType == typeof (AudioClip [])) {
					field.SetValue (script, new AudioClip [] { new AudioClip (field.Name) });
				} else if (field.FieldType == typeof (GameObject)) {
					obj = new GameObject (field.Name);
					if (field.Name.EndsWith ("Prefab")) {
						obj.AddComponent<TextMesh> ();
						PlayerLoop.MakePrefab (obj);
					} else if (field.Name.StartsWith ("btn")) {
						obj.AddComponent<Image> ();
					} else if (!field.Name.StartsWith ("lyr")) {
						obj.AddComponent<Text> ();
					}
					field.SetValue (script, obj);
				}
			}
		}
		gameManager.spherePrefab.tag = "Sphere";
		gameManager.spherePrefab.AddComponent<SphereManager> ();
		gameManager.spherePrefab.AddComponent<Rigidbody2D> ();
		gameManager.spawnInterval = 1.5f;
		return gameManager;
	}

	// Runs one command, then prints the status line.
	public static void Execute (string line) {
		string [] words = line.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		float seconds = 0;
		if (words.Length == 0) {
			return;
		} else if (words [0] == "wait" && words.Length == 2 && float.TryParse (words [1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) {
			for (int i = 0; i < Math.Round (seconds / frameSeconds); i++) {
				PlayerLoop.RunFrame (frameSeconds);
			}
		} else if (words [0] == "press" && words.Length == 2) {
			gameManager.gameObject.SendMessage (words [1]);
			PlayerLoop.RunFrame (frameSeconds);
		} else if ((words [0] == "tap" && words.Length == 2) || (words [0] == "swipe" && words.Length > 1)) {
			Touch (words.Skip (1));
		} else if (words [0] == "show" && words.Length == 1) {
			Show ();
		} else {
			Console.WriteLine ("unknown command: " + line);
			return;
		}

		string spheres = string.Join (" ", GameObject.FindGameObjectsWithTag ("Sphere").Select (sphere => sphere.GetComponent<SphereManager> ()).Select (sphere => sphere.Number + ":" + sphere.Status));
		Console.WriteLine ("{0} | level {1} | score {2} | point {3} | spheres {4}", gameManager.status, gameManager.Level, gameManager.Score, gameManager.txtPoint.GetComponent<Text> ().text, spheres);
	}

	// Touches the first sphere, drags over the others and releases, as Unity sends it to the spheres.
	static void Touch (IEnumerable<string> numbers) {
		List<GameObject> spheres = new List<GameObject> ();
		foreach (string number in numbers) {
			GameObject sphere = GameObject.FindGameObjectsWithTag ("Sphere").FirstOrDefault (s => !spheres.Contains (s) && s.GetComponent<SphereManager> ().Number.ToString () == number);
			if (sphere == null) {
				Console.WriteLine ("no sphere " + number);
				return;
			}
			spheres.Add (sphere);
		}
		spheres [0].SendMessage ("OnMouseDown");
		foreach (GameObject sphere in spheres.Skip (1)) {
			sphere.SendMessage ("OnMouseEnter");
		}
		spheres [0].SendMessage ("OnMouseUp");
		PlayerLoop.RunFrame (frameSeconds);
	}

	// The shown layers, and each shown text with what it says.
	static void Show () {
		foreach (GameObject obj in PlayerLoop.scene.Where (o => o.activeSelf)) {
			Text text = obj.GetComponent<Text> ();
			TextMesh textMesh = obj.GetComponent<TextMesh> ();
			if (obj.name.StartsWith ("lyr")) {
				Console.WriteLine ("[" + obj.name + "]");
			} else if (text != null || textMesh != null) {
				Console.WriteLine ("  " + obj.name + ": " + ((text != null) ? text.text : textMesh.text).Replace ("\n", " / "));
			}
		}
	}

	static void Main () {
		BuildScene ();
		string line;
		while ((line = Console.ReadLine ()) != null) {
			Execute (line);
		}
	}
}
