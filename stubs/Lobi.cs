// Stand-in for the Lobi SDK (Kayac.Lobi.SDK), the sign-in and ranking service, which is not on this
// machine: the player is always signed in, and the rankings are kept in memory for this run.
using System.Collections.Generic;
using UnityEngine;

namespace Kayac.Lobi.SDK {
	public static class LobiCoreBridge {
		public static bool IsSignedIn () {
			return true;
		}
	}

	public static class LobiRankingAPIBridge {
		internal static readonly SortedDictionary<string, long> best = new SortedDictionary<string, long> ();

		// Keeps the best score of each ranking, and answers, as the SDK does, by a message to the named object.
		public static void SendRanking (string gameObjectName, string callbackMethodName, string rankingId, long score) {
			long old;
			if (!best.TryGetValue (rankingId, out old) || score > old) {
				best [rankingId] = score;
			}
			GameObject.Find (gameObjectName).SendMessage (callbackMethodName, "ranking " + rankingId + ": sent " + score + ", best " + best [rankingId]);
		}
	}

	public static class LobiRankingBridge {
		public static void PresentRanking () {
			Debug.Log ("Ranking");
			foreach (KeyValuePair<string, long> ranking in LobiRankingAPIBridge.best) {
				Debug.Log ("  " + ranking.Key + ": " + ranking.Value);
			}
		}
	}
}
