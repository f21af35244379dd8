// Stand-in for DOTween (DG.Tweening), which is not on this machine: a small working replacement with
// only the members that the game calls. Tweens move linearly over the frames that PlayerLoop runs,
// honour delay, loops, pause and kill, and call OnComplete when they end.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening {
	public delegate void TweenCallback ();
	public delegate T DOGetter<out T> ();
	public delegate void DOSetter<in T> (T value);

	public class Tween {
		internal object target;
		internal float delay;
		internal float duration;
		internal int loops = 1;
		internal bool isRelative;
		internal bool isPaused;
		internal bool isKilled;
		internal bool isComplete;
		internal TweenCallback onComplete;
		internal float position;	// where it starts in its sequence
		internal int loopsDone;
		float elapsed;

		internal float Length {
			get { return delay + duration * loops; }
		}

		public void Kill () {
			isKilled = true;
		}

		public void Play () {
			isPaused = false;
		}

		internal void Step (float dt) {
			elapsed += dt;
			Goto (elapsed);
		}

		// Moves the tween to the time t since it began, playing each loop that it passes to its end.
		internal void Goto (float t) {
			if (isComplete || t < delay) {
				return;
			}
			float time = t - delay;
			while (duration > 0 && loopsDone < loops - 1 && time >= duration * (loopsDone + 1)) {
				Evaluate (duration);
				loopsDone++;
				Rewind ();
			}
			Evaluate (Math.Min (time - duration * loopsDone, duration));
			if (time >= duration * loops) {
				isComplete = true;
				if (onComplete != null) {
					onComplete ();
				}
			}
		}

		internal virtual void Evaluate (float time) {
		}

		internal virtual void Rewind () {
		}
	}

	public class Tweener : Tween {
		// Takes the start value when the tween begins, and gives what sets the value at a fraction of the way.
		readonly Func<bool, Action<float>> setup;
		Action<float> apply;

		internal Tweener (object target, float duration, Func<bool, Action<float>> setup) {
			this.target = target;
			this.duration = duration;
			this.setup = setup;
			DOTween.tweens.Add (this);
		}

		internal override void Evaluate (float time) {
			if (apply == null) {
				apply = setup (isRelative);
			}
			apply ((duration > 0) ? time / duration : 1);
		}
	}

	public class Sequence : Tween {
		readonly List<Tween> tweens = new List<Tween> ();
		float lastPosition;

		internal Sequence () {
			DOTween.tweens.Add (this);
		}

		public Sequence Append (Tween tween) {
			return Insert (duration, tween);
		}

		public Sequence Join (Tween tween) {
			return Insert (lastPosition, tween);
		}

		Sequence Insert (float at, Tween tween) {
			DOTween.tweens.Remove (tween);
			tween.position = at;
			lastPosition = at;
			tweens.Add (tween);
			duration = Math.Max (duration, at + tween.Length);
			return this;
		}

		internal override void Evaluate (float time) {
			foreach (Tween tween in tweens) {
				if (time >= tween.position) {
					tween.Goto (time - tween.position);
				}
			}
		}

		internal override void Rewind () {
			foreach (Tween tween in tweens) {
				tween.loopsDone = 0;
				tween.isComplete = false;
			}
		}
	}

	public static class DOTween {
		internal static readonly List<Tween> tweens = new List<Tween> ();

		public static Sequence Sequence () {
			return new Sequence ();
		}

		// The end value is set when the tween ends.
		public static Tweener To (DOGetter<string> getter, DOSetter<string> setter, string endValue, float duration) {
			return new Tweener (null, duration, relative => f => {
				if (f >= 1) {
					setter (endValue);
				}
			});
		}

		public static Tweener ToAlpha (DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration) {
			return ToFloat (null, () => getter ().a, a => {
				Color color = getter ();
				color.a = a;
				setter (color);
			}, endValue, duration);
		}

		internal static Tweener ToFloat (object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) {
			return new Tweener (target, duration, relative => {
				float from = getter ();
				float to = relative ? from + endValue : endValue;
				return f => setter (from + (to - from) * f);
			});
		}

		public static void PauseAll () {
			foreach (Tween tween in tweens) {
				tween.isPaused = true;
			}
		}

		public static void PlayAll () {
			foreach (Tween tween in tweens) {
				tween.isPaused = false;
			}
		}

		internal static void Update (float dt) {
			foreach (Tween tween in tweens.ToArray ()) {
				if (!tween.isPaused && !tween.isKilled) {
					tween.Step (dt);
				}
			}
			tweens.RemoveAll (tween => tween.isKilled || tween.isComplete);
		}
	}

	public static class TweenSettingsExtensions {
		public static T SetRelative<T> (this T tween) where T : Tween {
			tween.isRelative = true;
			return tween;
		}

		public static T SetDelay<T> (this T tween, float delay) where T : Tween {
			tween.delay = delay;
			return tween;
		}

		public static T SetLoops<T> (this T tween, int loops) where T : Tween {
			tween.loops = loops;
			return tween;
		}

		public static T OnComplete<T> (this T tween, TweenCallback action) where T : Tween {
			tween.onComplete = action;
			return tween;
		}
	}

	public static class ShortcutExtensions {
		public static Tweener DOLocalMoveX (this Transform transform, float endValue, float duration) {
			return DOTween.ToFloat (transform, () => transform.localPosition.x, x => transform.localPosition = new Vector3 (x, transform.localPosition.y, transform.localPosition.z), endValue, duration);
		}

		public static Tweener DOLocalMoveY (this Transform transform, float endValue, float duration) {
			return DOTween.ToFloat (transform, () => transform.localPosition.y, y => transform.localPosition = new Vector3 (transform.localPosition.x, y, transform.localPosition.z), endValue, duration);
		}

		public static Tweener DOScale (this Transform transform, float endValue, float duration) {
			return DOTween.ToFloat (transform, () => transform.localScale.x, s => transform.localScale = new Vector3 (s, s, s), endValue, duration);
		}

		// The scale swings around where it was, less and less, and is back there at the end.
		public static Tweener DOShakeScale (this Transform transform, float duration, float strength) {
			return new Tweener (transform, duration, relative => {
				Vector3 from = transform.localScale;
				return f => {
					float s = strength * (1 - f) * (float)Math.Sin (f * 40);
					transform.localScale = new Vector3 (from.x + s, from.y + s, from.z + s);
				};
			});
		}

		public static void DOKill (this Transform transform, bool complete) {
			foreach (Tween tween in DOTween.tweens.ToArray ()) {
				if (tween.target == transform) {
					if (complete) {
						tween.Goto (tween.Length);
					}
					tween.Kill ();
				}
			}
		}
	}
}
