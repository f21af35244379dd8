// Stand-in for SocialConnector, the phone's share sheet, which is not on this machine: it prints what
// would be shared.
using System.IO;
using UnityEngine;

namespace SocialConnector {
	public static class SocialConnector {
		public static void Share (string text, string url, string textureUrl) {
			Debug.Log ("Share: " + text + " " + url + " image " + textureUrl + (File.Exists (textureUrl) ? " (there)" : " (missing)"));
		}
	}
}
