using System;
using System.Collections;
using Syretec;

/// <summary>
/// What one read-out attempt actually did.
/// </summary>
public sealed class AnswerNarrationOutcome
{
	/// <summary>True when a voice actually played this time.</summary>
	public bool Heard { get; set; }

	/// <summary>Whole seconds on screen (wait plus playback) this attempt cost.</summary>
	public float Seconds { get; set; }
}

/// <summary>
/// The read-out's patience across one battle's questions: attempts wait for
/// late-arriving audio until two misses in a row, after which only a ready voice
/// is attempted; a heard read-out restores the wait. Per-run state; start a fresh
/// one per battle.
/// </summary>
public sealed class AnswerNarrationPacing
{
	public const int MissesBeforeReadyOnly = 2;

	private int missesInARow;

	/// <summary>True when the next attempt should wait for late-arriving audio.</summary>
	public bool WaitsForLateAudio => missesInARow < MissesBeforeReadyOnly;

	/// <summary>Whether an attempt is worth starting at all this time.</summary>
	public bool ShouldAttempt(bool voiceReady, bool alwaysWaits = false) => voiceReady || alwaysWaits || WaitsForLateAudio;

	/// <summary>
	/// Records how an attempt ended. Capped attempts and attempts stopped from
	/// outside do not count as misses.
	/// </summary>
	public void Record(bool heard, bool capped, bool stoppedFromOutside = false)
	{
		if (heard)
		{
			missesInARow = 0;
			return;
		}

		// Being stopped from outside is not the audio's late arrival: it must not
		// count as a miss against the patience.
		if (!capped && !stoppedFromOutside)
		{
			missesInARow++;
		}
	}

	/// <summary>Back to full patience, e.g. when a new battle begins.</summary>
	public void Reset()
	{
		missesInARow = 0;
	}
}

/// <summary>
/// Which answers are worth reading out at all, and what text the voice says.
/// </summary>
public static class AnswerNarrationPolicy
{
	/// <summary>
	/// The text a read-out for these answers will speak, with the only edit it
	/// ever makes: a line that was shouted (entirely upper case) is read out in
	/// its original capitalization. Lines authored lower or mixed case come
	/// through unchanged.
	/// </summary>
	public static string GetNarrationText(Answer answer)
	{
		if (answer == null)
		{
			return string.Empty;
		}

		var original = answer.OriginalContent;
		// Content counts as shouted only when it equals the original upper-cased in the current
		// culture, compared ordinal; otherwise Content is read as is.
		bool contentIsTheShoutedForm = original != null
			&& string.Equals(
				answer.Content,
				original.ToUpper(Localization.CurrentCulture),
				StringComparison.Ordinal);
		string source = contentIsTheShoutedForm ? original : answer.Content;

		return source?.Trim() ?? string.Empty;
	}

	/// <summary>
	/// Whether reveal narration should speak this answer: narration is on, the
	/// answer holds no drawing, and its text has something to say.
	/// </summary>
	public static bool IsEligible(Answer answer, bool shouldNarrate)
	{
		return shouldNarrate
			&& answer != null
			&& !answer.ContainsDrawing
			&& HasSpeakableContent(GetNarrationText(answer));
	}

	/// <summary>
	/// Whether a read-out of this text would actually say something: it holds at
	/// least one letter or digit.
	/// </summary>
	public static bool HasSpeakableContent(string normalized)
	{
		if (string.IsNullOrEmpty(normalized))
		{
			return false;
		}

		for (int i = 0; i < normalized.Length; i++)
		{
			if (char.IsLetterOrDigit(normalized, i))
			{
				return true;
			}
		}

		return false;
	}
}

/// <summary>
/// A bounded read-out:
/// 1) it waits up to a window for the voice's audio to start,
/// 2) once audio starts, it plays for the clip's own length plus a buffer,
/// 3) the whole attempt ends at a hard ceiling, whichever comes first.
/// After giving up it lets the clip wind down briefly before returning.
/// </summary>
public sealed class BoundedRevealNarration
{
	/// <summary>How long a lingering clip keeps the screen after its caller moves on.</summary>
	public const float WindDownSeconds = 1f;

	private readonly Func<float> nowSeconds;

	/// <summary>Seconds the attempt waits for audio to start before dropping it.</summary>
	public float AudioStartWindowSeconds { get; }

	/// <summary>Seconds between the clip ending and its caller moving on.</summary>
	public float PlaybackBufferSeconds { get; }

	/// <summary>Total seconds (wait plus playback) after which the attempt always ends.</summary>
	public float HardCeilingSeconds { get; }

	/// <summary>On-screen time to reserve for a clip whose length the source cannot report.</summary>
	public float UnknownLengthFallbackSeconds { get; }

	/// <summary>
	/// True when the attempt gave up: audio did not start in time, playback ran
	/// past its deadline, or the hard ceiling was reached.
	/// </summary>
	public bool TimedOut { get; private set; }

	/// <summary>True when the attempt ended at the hard beat ceiling.</summary>
	public bool Capped { get; private set; }

	/// <summary>True when the voice's audio actually started within the attempt.</summary>
	public bool Heard => AudioStartedAfterSeconds >= 0f;

	/// <summary>
	/// Seconds the attempt waited for the voice's audio to start; negative when
	/// it never started.
	/// </summary>
	public float AudioStartedAfterSeconds { get; private set; } = -1f;

	/// <summary>
	/// <paramref name="nowSeconds"/> replaces both the real and the game clock when
	/// given; without it, waiting uses real time and playback uses game time.
	/// </summary>
	public BoundedRevealNarration(
		float audioStartWindowSeconds = 5f,
		float playbackBufferSeconds = 1.5f,
		float hardCeilingSeconds = 20f,
		float unknownLengthFallbackSeconds = 5f,
		Func<float> nowSeconds = null)
	{
		AudioStartWindowSeconds = audioStartWindowSeconds;
		PlaybackBufferSeconds = playbackBufferSeconds;
		HardCeilingSeconds = hardCeilingSeconds;
		UnknownLengthFallbackSeconds = unknownLengthFallbackSeconds;
		this.nowSeconds = nowSeconds;
	}

	/// <summary>
	/// Drives one readout: runs <paramref name="speakRoutineFactory"/> (the voice
	/// synthesis and playback, which reports back when the audio actually starts and
	/// how long the clip is), giving up if nothing arrived within
	/// <see cref="AudioStartWindowSeconds"/>, when playback overruns, or when the
	/// hard ceiling passes. On giving up, <paramref name="interrupt"/> is invoked
	/// and the routine keeps running for <see cref="WindDownSeconds"/> before ending.
	/// </summary>
	public IEnumerator Speak(
		Func<Action<string, float>, IEnumerator> speakRoutineFactory,
		Action interrupt)
	{
		TimedOut = false;
		Capped = false;
		AudioStartedAfterSeconds = -1f;

		if (speakRoutineFactory == null)
		{
			yield break;
		}

		bool audioStarted = false;
		float clipDuration = 0f;
		float playbackStart = 0f;
		// Waiting starts before the factory runs, so any time spent building the routine counts
		// against the window.
		float waitStart = RealNow();

		// Callback run by the routine when audio starts; it fixes the wait time and starts the
		// playback clock.
		IEnumerator work = speakRoutineFactory(delegate(string text, float duration)
		{
			audioStarted = true;
			clipDuration = duration;
			playbackStart = GameNow();
			AudioStartedAfterSeconds = RealNow() - waitStart;
		});
		if (work == null)
		{
			yield break;
		}

		// Drain the work, including nested routines, until it finishes or the
		// policy gives up.
		var stack = new System.Collections.Generic.Stack<IEnumerator>();
		stack.Push(work);
		float leaveBehindAt = 0f;
		while (stack.Count > 0)
		{
			if (!TimedOut)
			{
				// Waiting is measured on the real clock, playback on the game clock.
				float waited = audioStarted ? AudioStartedAfterSeconds : RealNow() - waitStart;
				float playing = audioStarted ? GameNow() - playbackStart : 0f;
				bool gaveUp = !audioStarted && WaitedTooLong(waited);
				bool overran = audioStarted && PlaybackOverran(playing, clipDuration);
				// The ceiling counts wait plus playback, so a long wait leaves less time for
				// playback. Example: 4s wait, ceiling 20s gives 16s of playback.
				bool reached = ReachedTheCeiling(waited + playing);
				if (gaveUp || overran || reached)
				{
					TimedOut = true;
					Capped = reached;
					// Interrupt before winding down: a clip that starts late must
					// not collide with the next audio.
					interrupt?.Invoke();
					// The wind-down is measured on the real clock, so it ends even while game time
					// is paused.
					leaveBehindAt = RealNow() + WindDownSeconds;
				}
			}
			else if (RealNow() >= leaveBehindAt)
			{
				// The wind-down is over.
				yield break;
			}

			var top = stack.Peek();
			if (!top.MoveNext())
			{
				stack.Pop();
				continue;
			}

			// A yielded IEnumerator is run inline as a nested routine; its steps are driven here,
			// so timeouts are checked between them too.
			if (top.Current is IEnumerator child)
			{
				stack.Push(child);
			}
			else
			{
				// Other yields, such as wait instructions, are passed on to the caller's
				// coroutine.
				yield return top.Current;
			}
		}
	}

	/// <summary>
	/// Whether a waiting attempt gives up: once the full audio-start window has
	/// passed without the voice starting.
	/// </summary>
	public bool WaitedTooLong(float waitedSeconds)
	{
		// Equal to the window counts as too long, so a window of 0 gives up on the first check.
		return waitedSeconds >= AudioStartWindowSeconds;
	}

	/// <summary>
	/// Whether playback has run past the clip's own length plus the playback
	/// buffer (or the fallback when the length is unknown).
	/// </summary>
	public bool PlaybackOverran(float playingSeconds, float clipDurationSeconds)
	{
		return playingSeconds
			>= LocalTtsTimingDefaults.ComputePlaybackDeadline(
				clipDurationSeconds, PlaybackBufferSeconds, UnknownLengthFallbackSeconds);
	}

	/// <summary>
	/// Whether the whole attempt (wait plus playback) reaches the hard ceiling.
	/// </summary>
	public bool ReachedTheCeiling(float totalSeconds)
	{
		return totalSeconds >= HardCeilingSeconds;
	}

	private float RealNow()
	{
		// When nowSeconds is injected, real and game time are the same clock, so playback ignores
		// the game's time scale.
		return nowSeconds == null ? UnityEngine.Time.realtimeSinceStartup : nowSeconds();
	}

	private float GameNow()
	{
		return nowSeconds == null ? UnityEngine.Time.time : nowSeconds();
	}
}
