/*
 * Runs a falling-number puzzle. Update drives a status machine through the title, help, menu,
 * play, pause and game-over screens. While playing, it spawns numbered spheres on a timer and ends
 * the run when spheres stay in danger too long. Transitional states start a layer animation,
 * switch to WaitingAnime at once, and let the animation callback set the next resting state;
 * button handlers change status only when it matches their screen. Linked spheres pass from
 * StartSphereLink and LinkSphere into EraseSphereLink, which scores them through CalculatePoint
 * and AddScore and refreshes the record fields. Records and language load from PlayerPrefs each
 * time the title appears and are saved at game over.
 */
using DG.Tweening;
using Kayac.Lobi.SDK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class GameManager : MonoBehaviour {
	/// <summary>
	/// Most Before and After values are one-frame states: Update's switch acts on them once and
	/// then moves to WaitingAnime or straight on. BeforeGame2 is the exception and stays until its
	/// timer runs out. Title, Help, Menu, Game, Paused and GameOver are resting states that only
	/// button handlers or the game loop leave.
	/// </summary>
	public enum GmStatus {
		WaitingAnime,	//ウェイトアニメ中
		BeforeTitle,	//タイトル前
		Title,			//タイトル画面中
		AfterTitle,		//タイトル終了
		BeforeGame1,	//ゲーム前
		BeforeGame2,	//   〃
		Game,			//ゲーム中
		Paused,			//一時停止中
		BeforeGameOver,	//ゲームオーバー演出前
		GameOver,		//ゲームオーバー演出中
		AfterGameOver,	//ゲームオーバー演出後
		BeforeMenu,		//メニュ前
		Menu,			//メニュ中
		AfterMenu,		//メニュ後
		MenuToTitle,	//メニュー済み→タイトルへ
		BeforeHelp,
		Help,
		AfterHelp
	};

	public GmStatus status;
	/// <summary>
	/// Where AfterMenu, AfterHelp and AfterGameOver go when their transition finishes; the handler
	/// that started the transition sets it.
	/// </summary>
	GmStatus nextStatus;

	/// <summary>
	/// Seconds spent with at least one danger sphere; 0 also means no countdown is running, so
	/// Update starts the countdown when it sees 0 with a non-zero count.
	/// </summary>
	public float secDanger = 0.0f;
	/// <summary>
	/// Changed by the increment and decrement methods and reset by InitGame; Update treats any
	/// non-zero value as danger.
	/// </summary>
	public int dangerSphereCount;
	/// <summary>
	/// Holds a SystemLanguage name; SetLanguage picks English only for the exact English name, and
	/// l() picks Japanese only for the exact Japanese name.
	/// </summary>
	string language;
	public GameObject lyrHighScore;
	public GameObject lyrParamT;
	public GameObject lyrParamB;
	public GameObject lyrGameStart;
	public GameObject lyrGameOver;
	public GameObject lyrTitle;
	public GameObject lyrWall;
	public GameObject lyrMenu;
	public GameObject lyrHelp;
	public GameObject btnPause;
	public GameObject btnResume;
	public GameObject btnBackToTitle;
	/// <summary>
	/// Raised for the start banner in BeforeGame1 and after the game-over animation; in BeforeGame2
	/// the 2-second secToWait timer is what clears it.
	/// </summary>
	bool isWaitingTap;
	float secToWait;
	/// <summary>
	/// Blink loop for the resume button, built in DidPressedPauseButton and killed in
	/// DidPressedResumeButton.
	/// </summary>
	Sequence seq;

	int level;
	/// <summary>
	/// Setting Level also sets the spawn ceiling to 100 x Level squared and redraws the label; for
	/// example, Level 3 gives maxNumber 900 and the text "003".
	/// </summary>
	public int Level
	{
		get { return level; }
		set
		{
			level = value;
			maxNumber = 100 * Level * Level;
			txtLevel.GetComponent<Text> ().text = string.Format ("{0:000}", level);
		}
	}

	long score;		// 得点
	long maxScore;	// 最大点
	/// <summary>
	/// The 19-digit pad fits long.MaxValue exactly; red marks a score pinned there by the overflow
	/// check in AddScore.
	/// </summary>
	public long Score {
		get { return score; }
		set {
			score = value;
			txtScore.GetComponent<Text> ().text = string.Format ("{0:0000000000000000000}", score);
			txtScore.GetComponent<Text> ().color = (score == long.MaxValue) ? Color.red : Color.yellow;
		}
	}
	public string Point {
		set {
			txtPoint.GetComponent<Text> ().text = value;
		}
	}

	public long MaxScore {
		get { return maxScore; }
		set {
			maxScore = value;
			txtMaxScore.GetComponent<Text> ().text = string.Format ("{0:0000000000000000000}", maxScore);
			txtMaxScore.GetComponent<Text> ().color = (maxScore == long.MaxValue) ? Color.red : Color.yellow;
		}
	}

	long maxPrime;
	/// <summary>
	/// Zero shows as "--", the same placeholder MaxChainPoint and MaxSum use for an empty record.
	/// </summary>
	public long MaxPrime {
		get { return maxPrime; }
		set {
			maxPrime = value;
			txtMaxPrime.GetComponent<Text> ().text = (maxPrime == 0) ? "--" : string.Format ("{0}", maxPrime);
		}
	}

	string maxChainStr;
	public string MaxChainStr {
		get { return maxChainStr; }
		set {
			maxChainStr = value;
			txtMaxChainStr.GetComponent<Text> ().text = maxChainStr;
		}
	}

	long maxChainPoint;
	public long MaxChainPoint {
		get { return maxChainPoint; }
		set {
			maxChainPoint = value;
			txtMaxChain.GetComponent<Text> ().text = (maxChainPoint == 0) ? "--" : string.Format ("{0}", maxChainPoint);
			txtMaxChain.GetComponent<Text> ().color = (maxChainPoint == long.MaxValue) ? Color.red : Color.yellow;
		}
	}

	long maxSum;
	public long MaxSum {
		get { return maxSum; }
		set {
			maxSum = value;
			txtMaxSum.GetComponent<Text> ().text = (value == 0) ? "--" : string.Format ("{0}", value);
		}
	}

	long maxFactor;
	public long MaxFactor {
		get { return maxFactor; }
		set {
			maxFactor = value;
			// The stored default is 1 (see LoadPlayerPrefs), so anything under 2 means no power
			// has been recorded yet.
			txtMaxFactor.GetComponent<Text> ().text = (value < 2) ? "--" : string.Format ("{0}", value);
			txtMaxFactor.GetComponent<Text> ().color = (maxFactor == long.MaxValue) ? Color.red : Color.yellow;
		}
	}

	string maxFactorStr;
	public string MaxFactorStr {
		get { return maxFactorStr; }
		set {
			maxFactorStr = value;
			txtMaxFactorStr.GetComponent<Text> ().text = maxFactorStr;
		}
	}

	public bool isDragging;
	/// <summary>
	/// Null when no link has been started; StartSphereLink creates it and AbortSphereLink clears
	/// it.
	/// </summary>
	public List<GameObject> linkedSpheres;

	float secToSpawn;						// 球の生成までの秒数
	public float secAfterLastErase;			// 最後に消してからの秒数
	/// <summary>
	/// Must stay above zero: Update counts down only while secToSpawn is positive, so a zero or
	/// negative interval stops spawning after the first sphere.
	/// </summary>
	public float spawnInterval;				// 球の生成間隔秒数
	/// <summary>
	/// Derived by the Level setter; SpawnSphere draws numbers from 2 up to this value.
	/// </summary>
	public int maxNumber;					// 最大数
	public bool isPaused;
	/// <summary>
	/// Total spawns this run, reset by InitGame and compared against Level * 20 for level-ups.
	/// </summary>
	int countSpawn;

	public GameObject spherePrefab;
	public GameObject thisScorePrefab;
	public GameObject messagePrefab;

	public AudioClip clearSE;
	public AudioClip[] sndHits;
	public AudioClip[] sndSplits;
	public AudioClip sndPop;
	public AudioClip sndGuarded;
	public AudioClip sndErased;
	public AudioClip sndPause;
	public AudioClip sndResume;
	public AudioClip sndOut;

	public GameObject txtLevel;
	public GameObject txtScore;
	public GameObject txtMaxScore;
	public GameObject txtMaxPrime;
	public GameObject txtMaxSum;
	public GameObject txtMaxFactorStr;
	public GameObject txtMaxFactor;
	public GameObject txtMaxChainStr;
	public GameObject txtMaxChain;
	public GameObject txtPoint;

	public GameObject stxtLevel;		//レベル
	public GameObject stxtScore;		//得点
	public GameObject stxtMaxScore;		//最大点
	public GameObject stxtMaxPrime;		//最大素数
	public GameObject stxtMaxSum;		//最大合計
	public GameObject stxtMaxFactor;	//最大乗数
	public GameObject stxtMaxChain;		//最大連鎖数
	public GameObject stxtTitleUpper;	//落ち着くんだ
	public GameObject stxtTitleMain;	//球をつないで
	public GameObject stxtTitleLower;	//落ち着くんだ
	public GameObject stxtHowToPlay;	//遊び方
	public GameObject stxtHelp0;		//落ちてくる数字をタップして素数に分解しよう
	public GameObject stxtHelp1;		//素数はスワイプでつなげると消えます
	public GameObject stxtHelp2;		//同じ素数がたくさん含まれていると高得点！！
	public GameObject stxtBackToTitle;
	public GameObject stxtCancel;

	AudioSource audioSource;
	MusicManager musicManager;

	/// <summary>
	/// Countdown text object currently on screen, or null.
	/// </summary>
	GameObject objCountDown;

	// Use this for initialization
	void Start () {
		audioSource = gameObject.GetComponent<AudioSource> ();
		isDragging = false;

		// Starting at BeforeTitle lets the first Update build the title screen.
		status = GmStatus.BeforeTitle;
		isWaitingTap = false;

		musicManager = GameObject.Find ("MusicManager").GetComponent<MusicManager>();

		/*
		 * カメラの大きさを自動調整
		 */
		float aspect = (float)Screen.width / Screen.height;
		float sz = 5.0f;
		// Screens narrower than 0.6 width to height get a larger orthographic size so more of the
		// world fits across; for a 9:16 screen, aspect 0.5625 gives 5 + 0.0375 x 14.933 ≈ 5.56.
		if (aspect < 0.6) {
			sz = 5.0f + (0.6f - aspect) * 14.933332f;
		}
		Camera c = GameObject.Find ("Main Camera").GetComponent<Camera> ();
		c.orthographicSize = sz;

		objCountDown = null;

		Point = string.Empty;
	}

	// Update is called once per frame
	void Update () {
		// Spawning and danger timing run only in Game, so pause, menus and screen animations
		// freeze them.
		if (status == GmStatus.Game) {
			// InitGame seeds secToSpawn with one frame's time so the first sphere appears on the
			// first Game frame; each spawn then reloads spawnInterval.
			if (secToSpawn > 0) {
				secToSpawn -= Time.deltaTime;
				if (secToSpawn <= 0) {
					SpawnSphere();
					secToSpawn = spawnInterval;
				}
			}

			secAfterLastErase += Time.deltaTime;
			// When no danger sphere is left, the timer resets and the countdown is removed, so a
			// later danger period starts over at 3.
			if (dangerSphereCount == 0) {
				if (secDanger > 0) {
					secDanger = 0;
					StopCountDown ();
				}
			} else {
				int secToDie = 3;	//危険状態になった数値＝残り時間となる
				// The countdown starts only on the first danger frame, while secDanger is still 0;
				// the run ends once more than 3 seconds have accumulated.
				if (secDanger == 0) {
					StartCountDown (secToDie);
				}

				secDanger += Time.deltaTime;
				if (secDanger > secToDie && status == GmStatus.Game) {
					GameOver ();
				}
			}
		}

		// Each transitional case starts its animation and then sets WaitingAnime, which no case
		// handles, so the case runs once and the animation callback picks the next state.
		switch (status) {
		case GmStatus.BeforeTitle:
			HideAllLayers ();
			Utilities.Show (lyrHighScore);
			Utilities.Show (lyrParamB);
			Utilities.ShowFromLeft (lyrTitle, delegate() {
				status = GmStatus.Title;
			});
			status = GmStatus.WaitingAnime;
			// Records and language are reloaded every time the title appears, which also reapplies
			// the label language.
			LoadPlayerPrefs ();

			musicManager.PlayMusic(MusicManager.MsType.musTitle);
			break;

		case GmStatus.Title:
			break;

		case GmStatus.BeforeHelp:
			Utilities.ShowFromLeft (lyrHelp, delegate() {
				status = GmStatus.Help;
			});
			status = GmStatus.WaitingAnime;
			break;

		case GmStatus.Help:
			break;

		case GmStatus.AfterHelp:
			Utilities.HideToRight (lyrHelp, delegate() {
				status = nextStatus;
			});
			status = GmStatus.WaitingAnime;
			break;

		case GmStatus.BeforeMenu:
			// Pausing physics and all tweens here freezes the board; AfterMenu undoes both only
			// once the menu has slid out.
			PausePhysics ();
			DOTween.PauseAll ();
			Utilities.ShowFromLeft (lyrMenu, delegate() {
				status = GmStatus.Menu;
			});
			status = GmStatus.WaitingAnime;
			break;

		case GmStatus.Menu:
			break;

		case GmStatus.AfterMenu:
			Utilities.HideToRight (lyrMenu, delegate() {
				ResumePhysics ();
				DOTween.PlayAll ();
				status = nextStatus;
			});
			status = GmStatus.WaitingAnime;
			break;

		case GmStatus.MenuToTitle:
			// Physics is not resumed on this path, because the same callback destroys every sphere
			// before BeforeTitle.
			Utilities.HideToRight (lyrMenu, delegate() {
				DOTween.PlayAll ();
				Utilities.Hide (lyrWall);
				Utilities.HideToRight (lyrHighScore);
				Utilities.HideToRight (lyrParamB);
				Utilities.HideToRight (lyrParamT, delegate() {
					status = GmStatus.BeforeTitle;
				});
				DestroyAllSpheres ();
			});
			status = GmStatus.WaitingAnime;
			break;

		case GmStatus.AfterTitle:
			Utilities.HideToRight (lyrTitle);
			Utilities.HideToRight (lyrParamB);
			Utilities.HideToRight (lyrHighScore, delegate() {
				status = GmStatus.BeforeGame1;
			});
			status = GmStatus.WaitingAnime;
			musicManager.PlayMusic(MusicManager.MsType.musNone);
			break;

		case GmStatus.BeforeGame1:
			// Resets the run and lays out the play screen in one frame, then hands over to
			// BeforeGame2 to hold the start banner.
			HideAllLayers ();
			InitGame ();

			btnResume.SetActive (false);
			btnPause.SetActive (true);

			Utilities.Show (lyrWall);
			Utilities.Show (lyrHighScore);
			Utilities.Show (lyrParamB);
			Utilities.Show (lyrParamT);
			Utilities.ShowFromLeft (lyrGameStart);
			status = GmStatus.BeforeGame2;
			isWaitingTap = true;
			secToWait = 2.0f;
			break;

		case GmStatus.BeforeGame2:
			if (secToWait > 0.0f) {
				secToWait -= Time.deltaTime;
				if (secToWait <= 0.0f) {
					isWaitingTap = false;
				}
			}

			// Once the wait ends, the banner slides out; the Game state and its music begin only
			// after it has left.
			if (!isWaitingTap) {
				Utilities.HideToRight (lyrGameStart, delegate() {
					status = GmStatus.Game;
					musicManager.PlayMusic(MusicManager.MsType.musGame);
				});
				status = GmStatus.WaitingAnime;
			}
			break;

		case GmStatus.Game:
			break;

		case GmStatus.Paused:
			break;

		case GmStatus.BeforeGameOver:
			Utilities.ShowFromLeft (lyrGameOver, delegate() {
				status = GmStatus.GameOver;
				isWaitingTap = true;
			});
			status = GmStatus.WaitingAnime;
			musicManager.PlayMusic (MusicManager.MsType.musNone);
			Play (sndOut);
			break;

		case GmStatus.GameOver:
			break;

		case GmStatus.AfterGameOver:
			// Reached through the retry or home callbacks, which also set nextStatus to
			// BeforeGame1 or BeforeTitle.
			DestroyAllSpheres ();
			status = nextStatus;
			break;
		}
	}

	public void IncrementDangerSphereCount()
	{
		dangerSphereCount++;
	}
	public void DecrementDangerSphereCount()
	{
		dangerSphereCount--;
	}

	// 多言語対応。言語ファイルを作るまではベタ書きで（うおおおおお
	public void SetLanguage () {
		// Any value other than the English name, including one never set, falls to Japanese
		// labels.
		if (language == SystemLanguage.English.ToString ()) {
			SetLanguageEn ();
		} else { //それ以外は日本語
			SetLanguageJp ();
		}
	}

	public void SetLanguageEn()
	{
		stxtTitleUpper.GetComponent<Text> ().text = "Calm down...";
		stxtTitleMain.GetComponent<Text> ().text = "Connect 'Primes'";
		stxtTitleLower.GetComponent<Text> ().text = "and calm down...";

		stxtLevel.GetComponent<Text> ().text = "Level";
		stxtLevel.GetComponent<Text> ().fontSize = 34;
		stxtScore.GetComponent<Text> ().text = "Score";
		stxtScore.GetComponent<Text> ().fontSize = 36;
		stxtMaxChain.GetComponent<Text> ().text = "Max Point (Sum x Factor)";
		stxtMaxFactor.GetComponent<Text> ().text = "Max Factor";
		stxtMaxPrime.GetComponent<Text> ().text = "Max Prime";
		stxtMaxScore.GetComponent<Text> ().text = "High Score";
		stxtMaxScore.GetComponent<Text> ().fontSize = 36;
		stxtMaxSum.GetComponent<Text> ().text = "Max Sum";
		stxtHowToPlay.GetComponent<Text> ().text = "【How to Play】";
		stxtHelp0.GetComponent<Text> ().text = "Tap the falling numbers to break them down into primes.";
		stxtHelp1.GetComponent<Text> ().text = "Prime numbers disappear when connected by swipe.";
		stxtHelp2.GetComponent<Text> ().text = "Get more score with a lot of the same primes!!";
		stxtBackToTitle.GetComponent<Text> ().text = "Back To Title";
		stxtCancel.GetComponent<Text> ().text = "Cancel";
	}

	public void SetLanguageJp()
	{
		stxtTitleUpper.GetComponent<Text> ().text = "落ちつくんだ…";
		stxtTitleMain.GetComponent<Text> ().text = "『素数』をつないで";
		stxtTitleLower.GetComponent<Text> ().text = "落ちつくんだ…";

		stxtLevel.GetComponent<Text> ().text = "レベル";
		stxtLevel.GetComponent<Text> ().fontSize = 38;
		stxtScore.GetComponent<Text> ().text = "得点";
		stxtScore.GetComponent<Text> ().fontSize = 42;
		stxtMaxChain.GetComponent<Text> ().text = "最大トクテン（ゴウケイxケイスウ）";
		stxtMaxFactor.GetComponent<Text> ().text = "最大ケイスウ";
		stxtMaxPrime.GetComponent<Text> ().text = "最大ソスウ";
		stxtMaxScore.GetComponent<Text> ().text = "最大";
		stxtMaxScore.GetComponent<Text> ().fontSize = 42;
		stxtMaxSum.GetComponent<Text> ().text = "最大ゴウケイ";
		stxtHowToPlay.GetComponent<Text> ().text = "【遊び方】";
		stxtHelp0.GetComponent<Text> ().text = "落ちてくる数字をタップして素数に\n分解しよう";
		stxtHelp1.GetComponent<Text> ().text = "素数はスワイプでつなげると消えます";
		stxtHelp2.GetComponent<Text> ().text = "同じ素数がたくさん含まれていると\n高得点！！";
		stxtBackToTitle.GetComponent<Text> ().text = "タイトルに戻る";
		stxtCancel.GetComponent<Text> ().text = "キャンセル";
	}

	public void LoadPlayerPrefs()
	{
		MaxScore = Utilities.GetLong ("MaxScore");

		MaxPrime = Utilities.GetLong ("MaxPrime");

		MaxChainStr = PlayerPrefs.GetString ("MaxChainStr", "--");
		MaxChainPoint = Utilities.GetLong ("MaxChainPoint");

		// MaxFactor defaults to 1, the no-power value its label shows as "--"; each property
		// setter here also redraws its label.
		MaxFactor = Utilities.GetLong ("MaxFactor", 1);
		MaxFactorStr = PlayerPrefs.GetString ("MaxFactorStr", "--");

		MaxSum = Utilities.GetLong ("MaxSum");

		language = PlayerPrefs.GetString ("Language");
		// With no stored choice, a Japanese system language gives Japanese and any other gives
		// English.
		if (language == string.Empty) {
			if (Application.systemLanguage == SystemLanguage.Japanese) {
				language = SystemLanguage.Japanese.ToString ();
			} else {
				language = SystemLanguage.English.ToString ();
			}
		}

		SetLanguage ();
	}

	/// <summary>
	/// Called only from GameOver in this class, so records and a language change made in the menu
	/// are stored only once a run ends.
	/// </summary>
	public void SavePlayerPrefs()
	{
		Utilities.SetLong ("MaxScore", MaxScore);

		Utilities.SetLong ("MaxPrime", MaxPrime);

		PlayerPrefs.SetString ("MaxChainStr", MaxChainStr);
		Utilities.SetLong ("MaxChainPoint", MaxChainPoint);

		Utilities.SetLong ("MaxFactor", MaxFactor);
		PlayerPrefs.SetString ("MaxFactorStr", MaxFactorStr);

		Utilities.SetLong ("MaxSum", MaxSum);

		PlayerPrefs.SetString ("Language", language);
	}

	void HideAllLayers()
	{
		Utilities.Hide (lyrGameOver);
		Utilities.Hide (lyrGameStart);
		Utilities.Hide (lyrParamT);
		Utilities.Hide (lyrWall);
		Utilities.Hide (lyrTitle);
		Utilities.Hide (lyrParamB);
		Utilities.Hide (lyrHighScore);
		Utilities.Hide (lyrMenu);
		Utilities.Hide (lyrHelp);
	}

	public void InitGame()
	{
		// Going through the Level setter also resets maxNumber to 100.
		Level = 1;
		Score = 0;
		secToSpawn = Time.deltaTime;
		countSpawn = 0;
		secAfterLastErase = 0;
		secDanger = 0;
		dangerSphereCount = 0;
		Point = string.Empty;
	}

	public void StartSphereLink(GameObject firstSphere)
	{
		// A fresh list on each start drops any earlier link; LinkSphere needs this list, so
		// StartSphereLink must come first.
		linkedSpheres = new List<GameObject> ();
		LinkSphere (firstSphere);
	}

	public void LinkSphere(GameObject sphere)
	{
		// Duplicates are ignored, so a sphere dragged over twice adds its number once and cannot
		// inflate a power in CalculatePoint.
		if (linkedSpheres.Contains (sphere)) {
			return;
		}
		linkedSpheres.Add (sphere);

		SphereManager spSphere = sphere.GetComponent<SphereManager> ();
		spSphere.Status = SphereManager.SpStatus.Linked;
	}

	/// <summary>
	/// Returns the sum times the largest prime power among repeated numbers, recording new maximum
	/// primes and powers along the way. For {3,3,2,3}: the sum is 11, 3 appears three times so its
	/// power is 27, and the point is 297. With no repeats, the point is just the sum.
	/// </summary>
	long CalculatePoint(int[] numbers, out long sum, out int factorBase, out int factorPower, out long factor)
	{
		sum = 0;
		factorBase = 0;
		factorPower = 0;
		factor = 1;

		// Each value's count is kept at its first occurrence; later copies keep 1 and are skipped
		// below. For {3,3,2,3} the counts end as {3,1,1,1}.
		int [] powers = new int[numbers.Length];

		for (int i = 0; i < numbers.Length; i++) {
			powers [i] = 1;
			sum += numbers [i];

			//最大素数記録
			if (numbers [i] > MaxPrime) {
				UpdateMaxPrime (numbers [i]);
			}

			// Scanning from index 0 finds the value's first occurrence, so only that slot's count
			// grows.
			for (int j = 0; j < i; j++) {
				if (numbers [i] == numbers [j]) {
					powers [j]++;
					break;
				}
			}
		}

		long largestFactor = 1;		// 前回計算された一番高い乗数
		for (int i = 0; i < numbers.Length; i++) {
			if (powers [i] == 1) {
				continue;
			}

			// Math.Pow works in double, so a result beyond long range is pinned to long.MaxValue
			// before the cast.
			double rawFactor = Math.Pow (numbers [i], powers [i]);
			if (rawFactor >= long.MaxValue) {
				factor = long.MaxValue;
			} else {
				factor = (long)rawFactor;
			}

			// The out factor ends as the power of the last repeated value, not necessarily the
			// largest; it stays 1 only when nothing repeats, which is what EraseSphereLink tests.
			if (factor > largestFactor) {
				largestFactor = factor;
				factorBase = numbers [i];
				factorPower = powers [i];
			}

			//最大乗数記録
			if (factor > MaxFactor) {
				UpdateMaxFactorStr (string.Empty + factorBase + "^" + factorPower);
				UpdateMaxFactor (factor);
			}
		}

		// If dividing back does not give largestFactor, the multiplication overflowed, so the point
		// is pinned to long.MaxValue.
		long point = largestFactor * sum;
		if (point / sum != largestFactor) {
			point = long.MaxValue;
		}
		return point;
	}

	public void EraseSphereLink()
	{
		if (linkedSpheres == null) {
			return;
		}

		// Numbers are read before any sphere is marked Erased; the popup is placed at the average
		// position of the linked spheres, at z -1.
		Vector3 linkVector = Vector3.zero;

		var numbers = new int[linkedSpheres.Count];
		for (var i = 0; i < numbers.Length; i++) {
			SphereManager spSphere = linkedSpheres[i].GetComponent<SphereManager> ();
			numbers [i] = spSphere.Number;
		}

		for (var i = 0; i < numbers.Length; i++) {
			SphereManager spSphere = linkedSpheres[i].GetComponent<SphereManager> ();
			linkVector += spSphere.transform.position;
			spSphere.Status = SphereManager.SpStatus.Erased;
		}
		linkVector /= linkedSpheres.Count;
		// One erase sound per sphere, 0.1 s apart.
		PlayMulti (sndErased, numbers.Length, 0.1f);

		long sum;
		int factorBase;
		int factorPower;
		long factor;
		var chainPoint = CalculatePoint (numbers, out sum, out factorBase, out factorPower, out factor);

		if (sum > MaxSum) {
			UpdateMaxSum (sum);
		}
		// Either the sum alone or, for example, "11 x 3^3" when a power applied; the popup and the
		// Point label add "= 297" in that case.
		string str = string.Empty + sum + ((factor == 1) ? string.Empty : (" x " + factorBase + "^" + factorPower));

		//得点が最大の時に示した素数の計算を記録
		if (chainPoint > MaxChainPoint) {
			UpdateMaxChainStr (str);
			UpdateMaxChainPoint (chainPoint);
		}

		GameObject newObj = Instantiate (thisScorePrefab, new Vector3 (linkVector.x, linkVector.y, -1.0f), Quaternion.identity) as GameObject;
		TextMesh textMesh = newObj.GetComponent<TextMesh> ();

		textMesh.text = "+" + str + ((factor == 1) ? string.Empty : ("\n= " + chainPoint));

		// The popup rises one unit over 2 s and is destroyed at the end; its fade to transparent
		// fills the second half.
		newObj.transform.DOLocalMoveY (1.0f, 2.0f).SetRelative().OnComplete(delegate() {
				Destroy(newObj);
		});

		DOTween.ToAlpha (
			()=> textMesh.color,
			n=> textMesh.color = n,
			0, 1.0f).SetDelay (1.0f);

		Point = str + ((factor == 1) ? string.Empty : (" = " + chainPoint));
		txtPoint.transform.DOShakeScale (0.5f, 1f);

		AddScore (chainPoint);

		// Restarts secAfterLastErase, which Update otherwise grows on every Game frame.
		secAfterLastErase = 0;
	}

	public void UpdateMaxPrime(long number)
	{
		Play (sndPop);
		MaxPrime = number;
		// Running tweens on this label are killed before the new shake starts; CalculatePoint can
		// call this several times within one link.
		txtMaxPrime.transform.DOKill (false);
		txtMaxPrime.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateMaxSum(long number)
	{
		Play (sndPop);
		MaxSum = number;
		txtMaxSum.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateMaxFactorStr(string str)
	{
		Play (sndPop);
		MaxFactorStr = str;
		txtMaxFactorStr.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateMaxFactor(long number)
	{
		Play (sndPop);
		MaxFactor = number;
		txtMaxFactor.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateMaxChainStr(string str)
	{
		Play (sndPop);
		MaxChainStr = str;
		txtMaxChainStr.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateMaxChainPoint(long number)
	{
		Play (sndPop);
		MaxChainPoint = number;
		txtMaxChain.transform.DOShakeScale (0.5f, 1f);
	}

	public void UpdateLevel(int level)
	{
		Play (sndPop);
		Level = level;
		txtLevel.transform.DOShakeScale (0.5f, 1f);
	}

	public void AddScore(long number)
	{
		long prev = Score;

		Score += number;

		//オーバーフローチェック
		if (number > 0 && prev > Score) {
			Score = long.MaxValue;
		}

		txtScore.transform.DOShakeScale (0.5f, 1f);

		// The high score follows Score live, so MaxScore can rise mid-run before GameOver saves
		// it.
		if (Score > MaxScore) {
			MaxScore = Score;
			txtMaxScore.transform.DOShakeScale (0.5f, 1f);
		}
	}

	public void AbortSphereLink()
	{
		// Returns every linked sphere to Normal and drops the list.
		if (linkedSpheres == null) {
			return;
		}
		foreach (var linkedSphere in linkedSpheres) {
			SphereManager spSphere = linkedSphere.GetComponent<SphereManager> ();
			spSphere.Status = SphereManager.SpStatus.Normal;
		}

		linkedSpheres = null;
	}

	public void SpawnSphere()
	{
		// The mean of five uniform values clusters near 0.5, so after mapping to -1..1 and taking
		// the absolute value most draws land near 0, favouring small numbers. The result runs from
		// 2 to maxNumber; at Level 1, a mean of 0.7 gives 0.4 x 98 = 39, plus 2 is 41.
		int number = (int)(Mathf.Abs((UnityEngine.Random.value +UnityEngine.Random.value +UnityEngine.Random.value +UnityEngine.Random.value +UnityEngine.Random.value) / 5.0f * 2 - 1.0f) * (maxNumber - 2)) + 2;
		SphereManager.SpawnSphere (number, new Vector3 (0, 5.6f, 0));
		Play (sndPop);

		countSpawn++;
		// countSpawn is not reset on level-up, so level 1 ends at the 21st spawn and level 2 at
		// the 41st; levels stop at 10, where numbers reach 10000.
		if (Level < 10 && countSpawn > Level * 20) {
			LevelUp ();
		}
	}

	public void LevelUp()
	{
		UpdateLevel (Level + 1);

		GameObject newObj = Instantiate (messagePrefab, new Vector3 (0, 0, -1.0f), Quaternion.identity) as GameObject;
		TextMesh textMesh = newObj.GetComponent<TextMesh> ();

		// The text goes through l(), so it follows the current language.
		textMesh.text = l("レベルアップ！\nレベル ", "LEVEL UP！\nLevel ") + Level;

		newObj.transform.DOLocalMoveY (1.0f, 2.0f).SetRelative().OnComplete(delegate() {
			Destroy(newObj);
		});
	}

	/// <summary>
	/// カウントダウン開始
	/// </summary>
	/// <param name="secToDie">何秒後に死ぬか</param>
	public void StartCountDown(int secToDie)
	{
		// Any earlier countdown object is destroyed first so only one shows.
		if (objCountDown != null) {
			Destroy (objCountDown);
		}

		float scale = 5f;

		objCountDown = Instantiate (messagePrefab, new Vector3 (1.3f, 2.6f, -1.0f), Quaternion.identity) as GameObject;
		TextMesh textMesh = objCountDown.GetComponent<TextMesh> ();
		textMesh.color = Color.red;
		textMesh.fontSize = 100;
		Sequence mySequence = DOTween.Sequence ();

		// The loop runs secToDie + 1 times so the numbers go from secToDie down to 0. Each step lasts
		// 0.01 + 0.5 + 0.49 = 1 second, so the digits line up with the 3-second limit checked in Update.
		for (int i = 0; i < secToDie + 1; i++) {
			//一旦リセット
			mySequence.Append (textMesh.transform.DOScale (scale * 0.1f, 0.01f));
			mySequence.Join (textMesh.transform.DOLocalMoveX (1.3f, 0.01f));
			mySequence.Join (DOTween.ToAlpha (
				() => textMesh.color,
				n => textMesh.color = n,
				0, 0.00f));
			// The zero-length string tween sets the digit at the start of each step, while the
			// text is still transparent.
			mySequence.Join (DOTween.To (() => textMesh.text, n => textMesh.text = n, string.Empty + (secToDie - i), 0.00f));

			//数値を表示
			mySequence.Append (textMesh.transform.DOScale (0.1f, 0.5f));
			mySequence.Join (textMesh.transform.DOLocalMoveX (2.6f, 0.5f));
			mySequence.Join (DOTween.ToAlpha (
				() => textMesh.color,
				n => textMesh.color = n,
				1.0f, 0.5f));

			//同じ大きさで0.99秒 Intervalすると鼓動が乱れるみたいなので。。。
			mySequence.Append (textMesh.transform.DOScale (0.1f, 0.49f));
		}

		// objCountDown is cleared only here, and only while it is still this sequence's object.
		// StopCountDown destroys the object but leaves the reference set, and StartCountDown
		// destroys any old one before making a new one.
		GameObject countDown = objCountDown;
		mySequence.OnComplete (delegate() {
			Destroy(countDown);
			if (objCountDown == countDown) {
				objCountDown = null;
			}
		});
	}

	public void StopCountDown()
	{
		if (objCountDown == null) {
			return;
		}
		Destroy (objCountDown);
	}

	/// <summary>
	/// 落ちてきた球をすべて破壊
	/// </summary>
	public void DestroyAllSpheres()
	{
		// Spheres are found by the "Sphere" tag, as in KillDangerSpheres and both physics methods,
		// so a sphere without that tag is missed by all of them.
		GameObject [] objs = GameObject.FindGameObjectsWithTag ("Sphere");
		foreach (GameObject obj in objs) {
			Destroy (obj);
		}
	}

	/// <summary>
	/// 危険状態の球を死亡させる
	/// </summary>
	public void KillDangerSpheres()
	{
		GameObject [] objs = GameObject.FindGameObjectsWithTag ("Sphere");
		foreach (GameObject obj in objs) {
			SphereManager spSphere = obj.GetComponent<SphereManager> ();
			if (spSphere.Status == SphereManager.SpStatus.Danger) {
				spSphere.Status = SphereManager.SpStatus.Dead;
			}
		}
	}

	public void GameOver()
	{
		if (status != GmStatus.Game) {
			return;
		}

		status = GmStatus.BeforeGameOver;

		SavePlayerPrefs ();

		// ランキング送信
		if (LobiCoreBridge.IsSignedIn ()) {
			// Each call posts a stored record rather than this run's result; SendRankingCallback
			// is referenced only through these string arguments, so renaming it means changing
			// them too.
			LobiRankingAPIBridge.SendRanking ("GameManager", "SendRankingCallback", "MaxScore", MaxScore);
			LobiRankingAPIBridge.SendRanking ("GameManager", "SendRankingCallback", "MaxSum", MaxSum);
			LobiRankingAPIBridge.SendRanking ("GameManager", "SendRankingCallback", "MaxPrime", MaxPrime);
			LobiRankingAPIBridge.SendRanking ("GameManager", "SendRankingCallback", "MaxFactor", MaxFactor);
			LobiRankingAPIBridge.SendRanking ("GameManager", "SendRankingCallback", "MaxChainPoint", MaxChainPoint);
		}

		// Danger spheres turn Dead and all spheres freeze; tweens keep running so the game-over
		// layer can slide in.
		KillDangerSpheres ();
		PausePhysics ();
	}

	// ランキング送信結果のコールバック
	private void SendRankingCallback(string message) {
		Debug.Log(message);
	}

	// 衝突計算を一時停止する、を全ゲームオブジェクトに行う
	public void PausePhysics()
	{
		// Each tagged object needs a SphereManager, because the GetComponent result is used
		// directly.
		var objs = GameObject.FindGameObjectsWithTag ("Sphere");
		foreach (var obj in objs) {
			var spSphere = obj.GetComponent<SphereManager> ();
			spSphere.PausePhysics ();
		}
	}

	// 一時停止時に衝突計算を一時停止していたものを再開する
	public void ResumePhysics()
	{
		var objs = GameObject.FindGameObjectsWithTag ("Sphere");
		foreach (var obj in objs) {
			var spSphere = obj.GetComponent<SphereManager> ();
			spSphere.ResumePhysics ();
		}
	}

	public string l(string strJp, string strEn)
	{
		// Japanese only for the exact Japanese name; any other value gives English.
		if (language == SystemLanguage.Japanese.ToString ()) {
			return strJp;
		} else {
			return strEn;
		}
	}

// イベントハンドラ

	/// <summary>
	/// メニュー画面に行く前の処理
	/// </summary>
	public void DidPressedMenuButton()
	{
		// The menu opens only from play or the title; nextStatus remembers which one so AfterMenu
		// returns there, and Back To Title is shown only during play.
		if (status != GmStatus.Game && status != GmStatus.Title) {
			return;
		}
		btnBackToTitle.SetActive (status == GmStatus.Game);
		nextStatus = status;
		Play (sndPause);
		status = GmStatus.BeforeMenu;
	}

	public void DidPressLanguageButton()
	{
		// Flips between the two names, relabels at once, and closes the menu through AfterMenu.
		if (language == SystemLanguage.Japanese.ToString ()) {
			language = SystemLanguage.English.ToString ();
		} else {
			language = SystemLanguage.Japanese.ToString ();
		}

		SetLanguage ();

		Play (sndPause);
		status = GmStatus.AfterMenu;
	}

	public void DidPressedRetryButton()
	{
		if (status != GmStatus.GameOver) {
			return;
		}
		Play (sndResume);
		// Both target states are set in the slide-out callback, so the sphere cleanup in
		// AfterGameOver waits for the layer to leave.
		Utilities.HideToRight (lyrGameOver, delegate() {
			status = GmStatus.AfterGameOver;
			nextStatus = GmStatus.BeforeGame1;
		});
	}

	public void DidPressedPlayButton()
	{
		if (status != GmStatus.Title) {
			return;
		}
		Play (sndResume);
		status = GmStatus.AfterTitle;
	}

	public void DidPressedShareButton()
	{
		StartCoroutine (Share ());
	}

	public void DidPressedRankingButton()
	{
		LobiRankingBridge.PresentRanking ();
	}

	public void DidPressedResumeButton()
	{
		if (status != GmStatus.Paused) {
			return;
		}
		btnResume.SetActive (false);
		btnPause.SetActive (true);
		// Killing the blink can leave the image mid-fade, so the colour is reset to white.
		seq.Kill ();
		var image = btnResume.GetComponent<Image> ();
		image.color = Color.white;

		ResumePhysics ();

		DOTween.PlayAll ();

		Play (sndResume);
		status = GmStatus.Game;
	}

	public void DidPressedPauseButton()
	{
		if (status != GmStatus.Game) {
			return;
		}
		btnResume.SetActive (true);
		btnPause.SetActive (false);
		var image = btnResume.GetComponent<Image> ();
		// Two near-instant alpha steps, each after a 0.1 s delay, make the resume button blink;
		// the pair repeats 10000 times.
		seq = DOTween.Sequence ();
		seq.Append (DOTween.ToAlpha (
			()=> image.color,
			n=> image.color = n,
			0.0f, 0.01f).SetDelay (0.1f));
		seq.Append (DOTween.ToAlpha (
			()=> image.color,
			n=> image.color = n,
			1.0f, 0.01f).SetDelay (0.1f));
		seq.SetLoops (10000);

		PausePhysics ();

		DOTween.PauseAll ();
		// Play comes after PauseAll, which would otherwise pause this blink along with every other
		// tween.
		seq.Play ();

		Play (sndPause);
		status = GmStatus.Paused;
	}

	public void DidPressedGoTitleButton()
	{
		if (status != GmStatus.Menu) {
			return;
		}
		Play (sndPause);
		status = GmStatus.MenuToTitle;
	}

	public void DidPressedCancelButton()
	{
		if (status != GmStatus.Menu) {
			return;
		}
		Play (sndPause);
		status = GmStatus.AfterMenu;
	}

	public void DidPressHelpOnTitle()
	{
		if (status != GmStatus.Title) {
			return;
		}
		nextStatus = status;
		Play (sndResume);
		status = GmStatus.BeforeHelp;
	}

	public void DidPressOkOnHelp()
	{
		if (status != GmStatus.Help) {
			return;
		}
		Play (sndResume);
		status = GmStatus.AfterHelp;
	}

	public void DidPressHome () {
		if (status != GmStatus.GameOver) {
			return;
		}
		Play (sndResume);
		Utilities.HideToRight (lyrGameOver, delegate() {
			status = GmStatus.AfterGameOver;
			nextStatus = GmStatus.BeforeTitle;
			UniRate.Instance.LogEvent (true);
		});
	}

	public void Play(AudioClip audioClip)
	{
		audioSource.PlayOneShot (audioClip);
	}

	public void Play(AudioClip[] audioClips)
	{
		audioSource.PlayOneShot (audioClips[UnityEngine.Random.Range(0, audioClips.Length)]);
	}

	public void PlayMulti(AudioClip audioClip, int count = 1, float delay = 0.1f)
	{
		StartCoroutine(Play (audioClip, count, delay));
	}
	private IEnumerator Play(AudioClip audioClip, int count, float delay)
	{
		for (int i = 0; i < count; i++) {
			if (i > 0) {
				yield return new WaitForSeconds (delay);
			}
			// Stop cuts whatever the shared source is playing, including other one-shots, before
			// each repeat.
			audioSource.Stop ();
			Play (audioClip);
		}

		yield return new WaitForEndOfFrame ();
	}

	IEnumerator Share () {
		// The game-over layer is hidden so it is left out of the screenshot; it is shown again
		// after sharing.
		Utilities.Hide (lyrGameOver);

		string FILENAME = "screenShot2.png";
		string FULLPATH = Application.persistentDataPath + "/" + FILENAME;
		// The old file is deleted so the File.Exists poll below sees only the new capture.
		File.Delete (FULLPATH);
		Application.CaptureScreenshot (FILENAME);

		Debug.Log ("FULLPATH=" + FULLPATH);
		yield return new WaitForEndOfFrame ();
		yield return new WaitForEndOfFrame ();
		// Polls for up to 60 more frames; sharing goes ahead whether or not the file has appeared.
		for (int i = 0; i < 60; i++) {
			Debug.Log ("Waiting..." + i);
			yield return new WaitForEndOfFrame ();
			if (File.Exists (FULLPATH)) {
				break;
			}
		}

		string dispText = l( "落ちついて" + Score + "点 #素数をつないで落ちつくんだ ", "Score: " + Score + " #calmdownprime ");
		string url = "https://share.example/app";

		SocialConnector.SocialConnector.Share (dispText, url, FULLPATH);
		Utilities.Show (lyrGameOver);
	}

}
