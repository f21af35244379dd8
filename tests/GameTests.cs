/*
 * Tests each feature of the prime-number sphere game. Every test builds a scene with
 * Program.BuildScene, drives it with text commands through Program.Execute ("wait", "press",
 * "tap", "swipe"), then checks GameManager state, UI texts, tagged spheres and captured console
 * output. The constructor runs once per test, so each test gets a new temp data folder, English
 * locale and fresh scene. StartGame must run before any test that spawns spheres into play.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One test for each job of the game, on the scene that the host builds, driven by the host's commands;
// then the rules that the jobs rest on.
public class GameTests {
	/// <summary>
	/// Captures everything the host writes to the console, such as "ranking …: sent", "Share: …"
	/// and "unknown command", so tests can search it with Contains.
	/// </summary>
	readonly StringWriter output = new StringWriter ();
	GameManager gm;

	public GameTests () {
		// A new Guid for each test instance gives each test its own empty records folder, so a
		// record written in one test cannot show up in another.
		Environment.SetEnvironmentVariable ("PERSISTENT_DATA_PATH", Path.Combine (Path.GetTempPath (), "primes-test-" + Guid.NewGuid ()));
		// Set before BuildScene because the title text follows this variable; the title test later
		// switches it to ja_JP and rebuilds to get the Japanese title.
		Environment.SetEnvironmentVariable ("LANG", "en_US.UTF-8");
		// Redirected before the scene is built so that host output during building and setup is
		// captured as well.
		Console.SetOut (output);
		gm = Program.BuildScene ();
	}

	void Run (params string [] lines) {
		foreach (string line in lines) {
			Program.Execute (line);
		}
	}

	// From the title to play, with the first sphere cleared and no more spawns.
	void StartGame () {
		gm.spawnInterval = 0;
		// The play test shows the banner status at 1.5 s after the press and Game by 3.5 s, so 3.2
		// s falls inside that range. The assert below fails loudly if that timing changes.
		Run ("wait 1", "press DidPressedPlayButton", "wait 3.2");
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		// Unity destroys objects at the end of the frame, so the short wait lets the removal
		// finish before tests count spheres.
		gm.DestroyAllSpheres ();
		Run ("wait 0.02");
	}

	static void Spawn (float x, float y, params int [] numbers) {
		foreach (int number in numbers) {
			// x is incremented after each use, so numbers go one unit apart to the right. For
			// example, Spawn(-1.5f, -4.5f, 3, 3, 2, 3) places spheres at x = -1.5, -0.5, 0.5 and
			// 1.5.
			SphereManager.SpawnSphere (number, new Vector3 (x++, y, 0));
		}
	}

	// A column of ten spheres from the floor: the top one is above the danger line.
	static void SpawnColumn (int top = 7) {
		// Nine 7s fill y = -4.5 through 3.5, then the top sphere goes at 4.5. The top value can be
		// changed so a test can erase it with the 7 directly below it.
		for (int i = 0; i < 9; i++) {
			Spawn (0, -4.5f + i, 7);
		}
		Spawn (0, 4.5f, top);
	}

	static SphereManager [] Spheres () {
		return GameObject.FindGameObjectsWithTag ("Sphere").Select (s => s.GetComponent<SphereManager> ()).ToArray ();
	}

	static string Text (GameObject obj) {
		return obj.GetComponent<Text> ().text;
	}

	// The texts of the popups and messages.
	static string [] Messages () {
		// Popups use TextMesh, not the UI Text that Text() reads. Untagged objects without a
		// TextMesh are dropped by the null filter.
		return GameObject.FindGameObjectsWithTag ("Untagged").Select (o => o.GetComponent<TextMesh> ()).Where (t => t != null).Select (t => t.text).ToArray ();
	}

	[Fact]
	public void TitleShowsRecordsPlaysMusicInSystemLanguage () {
		Utilities.SetLong ("MaxScore", 123);
		Run ("wait 1");
		Assert.Equal (GameManager.GmStatus.Title, gm.status);
		Assert.True (gm.lyrTitle.activeSelf);
		// 123 is zero-padded to 19 digits, the digit count of long.MaxValue.
		Assert.Equal ("0000000000000000123", Text (gm.txtMaxScore));
		Assert.Equal ("Connect 'Primes'", Text (gm.stxtTitleMain));
		AudioSource music = GameObject.Find ("MusicManager").GetComponent<AudioSource> ();
		Assert.True (music.isPlaying);
		Assert.Equal ("bgmTitle", music.clip.name);

		Environment.SetEnvironmentVariable ("LANG", "ja_JP.UTF-8");
		gm = Program.BuildScene ();
		Run ("wait 1");
		Assert.Equal ("『素数』をつないで", Text (gm.stxtTitleMain));
	}

	[Fact]
	public void PlayShowsBannerThenNumbersFallAndLevelRises () {
		Run ("wait 1", "press DidPressedPlayButton", "wait 1.5");
		Assert.Equal (GameManager.GmStatus.BeforeGame2, gm.status);
		Assert.True (gm.lyrGameStart.activeSelf);
		Run ("wait 2");
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Assert.Single (Spheres ());
		Assert.Equal ("001", Text (gm.txtLevel));
		Run ("wait 1.5");
		Assert.Equal (2, Spheres ().Length);

		// Two spheres have already spawned, so 19 more make 21 spawns, which the test expects to
		// reach level 2.
		for (int i = 0; i < 19; i++) {
			gm.SpawnSphere ();
		}
		Assert.Equal ("002", Text (gm.txtLevel));
		Assert.Contains ("LEVEL UP！\nLevel 2", Messages ());
	}

	[Fact]
	public void TapBreaksNumberIntoPrimes () {
		StartGame ();
		Spawn (0, -4.5f, 12);
		Run ("tap 12");
		Assert.Equal (new [] { 2, 2, 3 }, Spheres ().Select (s => s.Number).OrderBy (n => n));
	}

	[Fact]
	public void SwipeErasesPrimesAndScores () {
		StartGame ();
		Spawn (-1.5f, -4.5f, 3, 3, 2, 3);
		// The sum is 3+3+2+3 = 11. The 3 occurs three times, giving 3^3 = 27, while the single 2
		// adds no power, so the point is 11 × 27 = 297.
		Run ("swipe 3 3 2 3");
		Assert.Empty (Spheres ());
		Assert.Equal (297, gm.Score);
		Assert.Equal ("11 x 3^3 = 297", Text (gm.txtPoint));
		Assert.Contains ("+11 x 3^3\n= 297", Messages ());
		Assert.Equal ("0000000000000000297", Text (gm.txtMaxScore));
		Assert.Equal ("3", Text (gm.txtMaxPrime));
		Assert.Equal ("11", Text (gm.txtMaxSum));
		Assert.Equal ("27", Text (gm.txtMaxFactor));
		Assert.Equal ("3^3", Text (gm.txtMaxFactorStr));
		Assert.Equal ("297", Text (gm.txtMaxChain));
		Assert.Equal ("11 x 3^3", Text (gm.txtMaxChainStr));
	}

	[Fact]
	public void TapOnPrimeNeitherBreaksNorErases () {
		StartGame ();
		Spawn (0, -4.5f, 5);
		Run ("tap 5");
		SphereManager sphere = Assert.Single (Spheres ());
		Assert.Equal (SphereManager.SpStatus.Normal, sphere.Status);
		Assert.Null (gm.linkedSpheres);
		Assert.Equal (0, gm.Score);
	}

	[Fact]
	public void PileAboveLineCountsDownToGameOver () {
		StartGame ();
		SpawnColumn ();
		Run ("wait 0.5");
		// The countdown shows 3, 2 and 1 about a second apart, and game over comes at 0.5+1+1+1.2
		// = 3.7 s.
		Assert.Equal (1, gm.dangerSphereCount);
		Assert.Contains ("3", Messages ());
		Run ("wait 1");
		Assert.Contains ("2", Messages ());
		Run ("wait 1");
		Assert.Contains ("1", Messages ());
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Run ("wait 1.2");
		Assert.Equal (GameManager.GmStatus.GameOver, gm.status);
		// Reads the stored record back as a string; a game with no points still saves "0".
		Assert.Equal ("0", PlayerPrefs.GetString ("MaxScore"));
		Assert.Contains (SphereManager.SpStatus.Dead, Spheres ().Select (s => s.Status));
		foreach (string ranking in new [] { "MaxScore", "MaxSum", "MaxPrime", "MaxFactor", "MaxChainPoint" }) {
			Assert.Contains ("ranking " + ranking + ": sent", output.ToString ());
		}
	}

	[Fact]
	public void ErasingTheSphereInDangerStopsTheCountdown () {
		StartGame ();
		SpawnColumn (5);
		Run ("wait 1.5");
		Assert.Equal (1, gm.dangerSphereCount);
		Run ("swipe 5 7", "wait 0.5");
		Assert.Equal (0, gm.dangerSphereCount);
		// A new danger before the first countdown would have ended keeps its own countdown.
		Spawn (0, 3.5f, 7);
		Spawn (0, 4.5f, 7);
		// By now the first danger began about 2 s ago. If its countdown carried over, 2 + 2.3 =
		// 4.3 s would pass the 3.7 s game over, so status Game and a visible "1" show that the
		// countdown restarted.
		Run ("wait 2.3");
		Assert.Equal (1, gm.dangerSphereCount);
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Assert.Contains ("1", Messages ());
	}

	[Fact]
	public void PauseStopsSpheresAndResumeLetsThemFall () {
		StartGame ();
		Spawn (0, 3, 7);
		Run ("press DidPressedPauseButton", "wait 0.5");
		Assert.Equal (GameManager.GmStatus.Paused, gm.status);
		float y = Spheres () [0].transform.position.y;
		Run ("wait 0.5");
		// Compared exactly, because a paused sphere must not move at all.
		Assert.Equal (y, Spheres () [0].transform.position.y);
		Run ("press DidPressedResumeButton", "wait 0.2");
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Assert.True (Spheres () [0].transform.position.y < y);
	}

	[Fact]
	public void MenuSwitchesLanguageCancelsAndGoesBackToTitle () {
		Run ("wait 1", "press DidPressedMenuButton", "wait 0.6");
		Assert.Equal (GameManager.GmStatus.Menu, gm.status);
		// The back-to-title button is hidden when the menu opens from the title and shown when it
		// opens during play, as checked below.
		Assert.False (gm.btnBackToTitle.activeSelf);
		Run ("press DidPressLanguageButton", "wait 0.6");
		Assert.Equal (GameManager.GmStatus.Title, gm.status);
		Assert.Equal ("『素数』をつないで", Text (gm.stxtTitleMain));

		Run ("press DidPressedPlayButton", "wait 3.2", "press DidPressedMenuButton", "wait 0.6");
		Assert.True (gm.btnBackToTitle.activeSelf);
		Run ("press DidPressedCancelButton", "wait 0.6");
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Assert.NotEmpty (Spheres ());
		Spawn (2, -4.5f, 2, 3);
		// The swipe leaves a score popup, so the empty Messages check proves that going to the
		// title also clears popups.
		Run ("swipe 2 3", "press DidPressedMenuButton", "wait 0.6", "press DidPressedGoTitleButton", "wait 3");
		Assert.Equal (GameManager.GmStatus.Title, gm.status);
		Assert.Empty (Spheres ());
		Assert.Empty (Messages ());
	}

	[Fact]
	public void HelpOpensFromTitleAndOkGoesBack () {
		Run ("wait 1", "press DidPressHelpOnTitle", "wait 0.6");
		Assert.Equal (GameManager.GmStatus.Help, gm.status);
		Assert.True (gm.lyrHelp.activeSelf);
		Run ("press DidPressOkOnHelp", "wait 0.6");
		Assert.Equal (GameManager.GmStatus.Title, gm.status);
		Assert.False (gm.lyrHelp.activeSelf);
	}

	void ReachGameOver () {
		SpawnColumn ();
		// Uses the same 3.7 s as the countdown test above.
		Run ("wait 3.7");
		Assert.Equal (GameManager.GmStatus.GameOver, gm.status);
	}

	void ScoreFiveThenLose () {
		StartGame ();
		// 2 and 3 have no repeats, so the point is just their sum of 5, which the share and
		// records tests expect.
		Spawn (2, -4.5f, 2, 3);
		Run ("swipe 2 3");
		ReachGameOver ();
	}

	[Fact]
	public void AfterGameOverRetryPlaysAgainAndHomeGoesToTitle () {
		StartGame ();
		ReachGameOver ();
		Run ("press DidPressedRetryButton", "wait 3.5");
		Assert.Equal (GameManager.GmStatus.Game, gm.status);
		Assert.DoesNotContain (SphereManager.SpStatus.Dead, Spheres ().Select (s => s.Status));
		ReachGameOver ();
		Run ("press DidPressHome", "wait 1");
		Assert.Equal (GameManager.GmStatus.Title, gm.status);
		Assert.Contains ("UniRate: event", output.ToString ());
	}

	[Fact]
	public void ShareWritesScreenshotAndSharesScore () {
		ScoreFiveThenLose ();
		Run ("press DidPressedShareButton", "wait 1.5");
		Assert.True (File.Exists (Path.Combine (Application.persistentDataPath, "screenShot2.png")));
		Assert.Contains ("Share: Score: 5 #calmdownprime", output.ToString ());
		Assert.True (gm.lyrGameOver.activeSelf);
	}

	[Fact]
	public void RankingPresentsTheBoard () {
		Run ("press DidPressedRankingButton");
		Assert.Contains ("Ranking", output.ToString ());
	}

	[Fact]
	public void RecordsSurviveRestart () {
		ScoreFiveThenLose ();
		// Rebuilt with the same data folder variable, so the records saved before are read back.
		gm = Program.BuildScene ();
		Run ("wait 1");
		Assert.Equal ("0000000000000000005", Text (gm.txtMaxScore));
		Assert.Equal ("3", Text (gm.txtMaxPrime));
	}

	[Fact]
	public void PointWithoutRepeatIsTheSumAndOverflowIsClamped () {
		StartGame ();
		Spawn (2, -4.5f, 2, 3, 5);
		Run ("swipe 2 3 5");
		Assert.Equal ("10", Text (gm.txtPoint));

		// Sixty-four 2s spawn at x = -32 through 31. Their sum is 128 and the repeated factor is
		// 2^64, which overflows long, so the score is clamped to long.MaxValue and drawn in red.
		Spawn (-32, -4.5f, Enumerable.Repeat (2, 64).ToArray ());
		Run ("swipe" + string.Concat (Enumerable.Repeat (" 2", 64)));
		Assert.Equal (long.MaxValue, gm.Score);
		Assert.Equal (Color.red, gm.txtScore.GetComponent<Text> ().color);
		Assert.Equal (long.MaxValue.ToString (), Text (gm.txtMaxChain));
	}

	[Fact]
	public void HandlersInTheWrongStatusChangeNothing () {
		Run ("wait 1");
		// Each handler belongs to another screen, so pressing it on the title must leave the
		// status at Title.
		foreach (string handler in new [] { "DidPressedRetryButton", "DidPressHome", "DidPressedResumeButton", "DidPressedCancelButton", "DidPressedGoTitleButton", "DidPressOkOnHelp" }) {
			Run ("press " + handler, "wait 0.6");
			Assert.Equal (GameManager.GmStatus.Title, gm.status);
		}
		Assert.True (gm.lyrTitle.activeSelf);
	}

	[Fact]
	public void HostAnswersUnknownCommandsAndMissingSpheres () {
		// Bad input is reported on the console and the run goes on instead of throwing, so both
		// messages can be checked afterwards.
		Run ("jump", "tap 999");
		Assert.Contains ("unknown command: jump", output.ToString ());
		Assert.Contains ("no sphere 999", output.ToString ());
	}
}
