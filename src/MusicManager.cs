using UnityEngine;

public class MusicManager : MonoBehaviour {
	public enum MsType {
		musNone,
		musTitle,
		musGame
	};

	public AudioClip bgmTitle;
	public AudioClip bgmGame;

	AudioSource audioSource;

	void Start () {
		audioSource = GetComponent<AudioSource> ();
	}

	// Switches the looping music; the piece that already plays keeps playing.
	public void PlayMusic (MsType type) {
		AudioClip clip = null;
		switch (type) {
		case MsType.musTitle:
			clip = bgmTitle;
			break;
		case MsType.musGame:
			clip = bgmGame;
			break;
		}

		if (clip == null) {
			audioSource.Stop ();
			return;
		}
		if (audioSource.clip == clip && audioSource.isPlaying) {
			return;
		}
		audioSource.clip = clip;
		audioSource.loop = true;
		audioSource.Play ();
	}
}
