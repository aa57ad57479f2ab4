using Syretec.VoteCombat.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
	/// All of the prompt's speech bubbles, in one layer. Each popped bubble is a pooled
	/// SpeechBubbleView and owns a line; the coordinator places and times it.
	public sealed class SpeechBubbleLayer : MonoBehaviour, IPromptBubbles
	{
		[SerializeField] SpeechBubbleView template;
		[SerializeField] TMP_FontAsset duper;

		/// <summary>
		/// Returned views are stacked here inactive; Take pops the most recently returned one, so a
		/// view is reused only after Return has settled its motions.
		/// </summary>
		readonly List<SpeechBubbleView> pool = new();
		/// <summary>
		/// At most one bubble per line number: Pop releases any bubble the line already has before
		/// taking a new one.
		/// </summary>
		readonly Dictionary<int, SpeechBubbleView> showing = new();
		TMP_FontAsset font;
		bool fallback;

		public IReadOnlyCollection<int> Showing => showing.Keys;
		public SpeechBubbleView ViewOf(int line) => showing.TryGetValue(line, out var view) ? view : null;
		public TMP_FontAsset Duper => duper;
		public void CollectFootprints(List<Rect> into)
		{
			foreach (var view in showing.Values) into.Add(view.Footprint);
		}

		/// A duplicate of this layer with nothing in it: the same pipe, its own bubbles.
		public SpeechBubbleLayer CloneEmpty(string name)
		{
			// Instantiate copies the whole hierarchy, live bubbles included, so every copied view
			// but the template is destroyed below.
			var copy = Instantiate(this, transform.parent);
			copy.name = name;
			copy.transform.SetSiblingIndex(transform.GetSiblingIndex() + 1);
			// The true argument includes inactive children, so pooled views that are hidden are
			// removed too.
			foreach (var view in copy.GetComponentsInChildren<SpeechBubbleView>(true))
				if (view != copy.template)
					Destroy(view.gameObject);
			return copy;
		}

		/// Settles the message's face: her script, or the civil register when the script
		/// cannot draw it, so every bubble of this message is one face.
		public void Prepare(PromptMessagePlan message)
		{
			ReleaseAll();
			// A null message is measured as empty text.
			font = PromptTextStyle.BodyFontFor(duper, message?.Lines.GetPromptText() ?? string.Empty);
			// True when the script's face could not be used, so the bubbles style themselves for
			// the substitute face.
			fallback = font != duper;
		}

		public void Pop(int line, BubblePlacement bubble, PromptPlannedLine planned, float? clip)
		{
			// Releasing first returns the line's old bubble to the pool before a new one is taken.
			Release(line);
			var view = Take();
			view.name = "Bubble" + line;
			showing[line] = view;
			// Show must run before Pop and Reveal: it resets the scale, lays out the paper and
			// hides the words that Reveal then types.
			view.Show(bubble, planned, font ?? duper, fallback);
			view.Flight.Prepare(bubble, font ?? duper, fallback);
			view.Pop();
			view.Words.Reveal(planned.Text, clip, 0);
		}

		public bool IsTyping(int line) => showing.TryGetValue(line, out var view) && view.Words.IsRevealing;
		public int Shown(int line) => showing.TryGetValue(line, out var view) ? view.Words.ShownCount : 0;
		public void Finish(int line)
		{
			if (showing.TryGetValue(line, out var view)) view.Finish();
		}
		public void Fly(int line, BubbleFlightFrame frame)
		{
			if (showing.TryGetValue(line, out var view)) view.Flight.Apply(frame);
		}
		public void Follow(int line, Vector2 shift)
		{
			if (showing.TryGetValue(line, out var view)) view.Shift(shift);
		}
		public void Release(int line)
		{
			if (!showing.TryGetValue(line, out var view)) return;
			showing.Remove(line);
			Return(view);
		}
		public void ReleaseAll()
		{
			// Copied first, because Release removes keys from the dictionary being walked.
			foreach (var line in new List<int>(showing.Keys))
				Release(line);
		}

		/// The one way a finished bubble leaves: every motion it owns settled first, then
		/// pooled.
		public void Return(SpeechBubbleView view)
		{
			if (view == null) return;
			// The words are shown whole and the tweens completed before pooling, so a reused view
			// never starts mid-type or mid-pop.
			view.Words.ShowAll();
			view.Settle();
			view.gameObject.SetActive(false);
			pool.Add(view);
		}

		public SpeechBubbleView Take()
		{
			SpeechBubbleView view;
			if (pool.Count > 0)
			{
				view = pool[pool.Count - 1];
				pool.RemoveAt(pool.Count - 1);
			}
			else view = Instantiate(template, transform);
			view.gameObject.SetActive(true);
			// Last sibling draws on top, so the newest bubble covers older ones.
			view.transform.SetAsLastSibling();
			return view;
		}
	}
}
