// Stand-in for UniRate, the rate-this-app prompt, which is not on this machine: it counts the events
// and prints them; no prompt is shown.
using UnityEngine;

public class UniRate {
	public static readonly UniRate Instance = new UniRate ();
	int eventCount;

	public void LogEvent (bool canPromptForRating) {
		eventCount++;
		Debug.Log ("UniRate: event " + eventCount + (canPromptForRating ? ", may prompt for rating" : string.Empty));
	}
}
