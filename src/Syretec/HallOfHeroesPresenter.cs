/*
 * Drives the Hall of Heroes scene through the UI manager and the stage component on its backdrop.
 * Enter preloads the guide character, swaps in the hall backdrop and waits out the transition; its
 * callback, OnBackdropReady, finds the stage and stands Eloil in it. Until that stage is found,
 * the stage-facing calls do nothing or hand back null. ShowRound, UpdateRound and EndRound bracket
 * each drawing round: pens and timer are made lazily on ShowRound, and EndRound destroys the pens.
 * Drawings loaded here are adopted by the stage, which destroys them on ReleaseDrawing or on its
 * own teardown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec.Dungeon;
using Syretec.ReadingPrompt;
using UnityEngine;
using UnityEngine.Networking;

namespace Syretec
{
	/// <summary>
	/// The presenter for the Hall of Heroes. It stands Eloil in the hall, speaks her voiced lines,
	/// and runs each round's live polaroid, pens and timer on the hall's stage.
	/// </summary>
	public sealed class HallOfHeroesPresenter : IHallOfHeroesPresenter
	{
		public const string EnvironmentId = "HallOfHeroes";
		public const string EloilCastId = "eloil";
		private static readonly Rect TimerPlace = new Rect(0.855f, 0.400f, 0.130f, 0.240f);
		private readonly GameUIManager ui;
		private readonly MonoBehaviour host;
		private readonly Func<string, string> nameOf;
		/// <summary>
		/// Stays null until OnBackdropReady finds the component, and stays null for good if the
		/// backdrop lacks one.
		/// </summary>
		private HallOfHeroesStage stage;
		private GroupDrawingPenLayer pens;
		private ScenePhaseTimer timer;
		/// <summary>
		/// Set for the whole of a Say run so a second Say waits instead of interleaving its lines
		/// and speaking flags.
		/// </summary>
		private bool speaking;
		public HallOfHeroesPresenter(GameUIManager ui, MonoBehaviour host, Func<string, string> nameOf)
		{
			this.ui = ui;
			this.host = host;
			this.nameOf = nameOf;
		}
		public IEnumerator Enter()
		{
			// The guide is preloaded and waited on before the transition whose callback loads her
			// into the stage's slot.
			Task preload = CharacterPrefabAddressableService.Instance.PreloadCharactersAsync(new[] { CharacterId.ArcherGuide });
			while (!preload.IsCompleted) yield return null;
			ui.ReturnToSceneStage(new EnvironmentTransitionSpec { EnvironmentId = EnvironmentId }, OnBackdropReady);
			// One frame passes before IsTransitioning is polled.
			yield return null;
			while (ui.backgroundManager.IsTransitioning) yield return null;
		}
		public IEnumerator Say(IReadOnlyList<ScriptedLine> lines)
		{
			// The hall waits out any lines still being said before it takes the voice over.
			while (speaking) yield return null;
			speaking = true;
			// The finally hides the prompt and clears the flag when the iterator finishes or is
			// disposed, so a cut-short Say does not leave later ones waiting forever.
			try
			{
				string speakerName = Localization.T("lions-labyrinth.startingRoom.ally.name");
				foreach (ScriptedLine scriptedLine in lines)
				{
					string text = scriptedLine.Resolve();
					// Unvoiced lines keep voiced at 0, so the prompt gets the text-loop sound
					// instead and the hold time is worked from the text alone.
					float voiced = DialogueVoiceover.CanVoice(scriptedLine, null)
						? DialogueVoiceover.Play(scriptedLine.Key)
						: 0f;
					ui.ShowPrompt(text, true, null, PromptHeightPolicy.Compact,
						speakerName, voiced <= 0f ? SoundEffectDungeon.TextLoop.ToSoundEffectKey() : null, EloilCastId);
					ui.backgroundManager.SetSpeaking(EloilCastId, true);
					yield return new WaitForSecondsRealtime(ScriptedDialogueSequence.LineHoldSeconds(text, voiced));
					ui.backgroundManager.SetSpeaking(EloilCastId, false);
				}
			}
			finally
			{
				ui.HidePrompt();
				speaking = false;
			}
		}
		///<see cref="IHallOfHeroesPresenter.ShowRound"/>
		public void ShowRound(GroupDrawingRound round, string caption)
		{
			if (stage == null) return;
			stage.ShowLiveDrawing(round.Texture, caption);
			// Made once and reused; EndRound destroys the pens, so the next ShowRound builds fresh
			// ones, while the timer is only hidden and kept.
			if (pens == null) pens = GroupDrawingPenLayer.Create(stage.LivePhotoRect, stage.CaptionFont);
			if (timer == null) timer = new ScenePhaseTimer(ui);
			ui.PlayerGridUI.SetGridActive(true);
			ui.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible);
		}
		///<see cref="IHallOfHeroesPresenter.UpdateRound"/>
		public void UpdateRound(GroupDrawingRound round, float secondsLeft)
		{
			if (pens != null) pens.Show(round.RecentPens(1.4f), Time.realtimeSinceStartup, SlotColour, nameOf);
			// Rounds up so the display reaches 0 only at the very end: 2.1 seconds left shows 3,
			// and 0.2 shows 1.
			timer?.Show(TimerPlace, Mathf.CeilToInt(secondsLeft));
			// A human drawer's slot shows whether her drawing is done; companions do not count.
			foreach (PlayerSlot slot in ui.PlayerGridUI.Slots)
			{
				if (slot == null || slot.IsCompanion) continue;
				// Slots of players outside this round's drawers keep whatever status they had.
				if (!round.Drawers.Contains(slot.PlayerId)) continue;
				slot.SetAnswerStatus(round.IsDone(slot.PlayerId));
			}
		}
		///<see cref="IHallOfHeroesPresenter.EndRound"/>
		public void EndRound()
		{
			timer?.Hide();
			if (pens != null) UnityEngine.Object.Destroy(pens.gameObject);
			// Cleared so the next ShowRound creates a new pen layer rather than touching a
			// destroyed one.
			pens = null;
			ui.PlayerGridUI.ResetPlayerAnswerStatuses();
			ui.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow);
		}
		///<see cref="IHallOfHeroesPresenter.HideLiveDrawing"/>
		public void HideLiveDrawing()
		{
			if (stage != null) stage.HideLiveDrawing();
		}
		///<see cref="IHallOfHeroesPresenter.LoadDrawing"/>
		public Texture LoadDrawing(byte[] png)
		{
			if (stage == null) return null;
			Texture2D texture = DrawingImage.BuildTexture(png, out string error);
			if (texture == null)
			{
				Debug.LogWarning("[HallOfHeroesPresenter] A stone's drawing would not decode: " + error);
				return null;
			}
			// Uploads without mipmaps and drops the CPU copy, so the texture can no longer be read
			// back from script.
			texture.Apply(false, true);
			// From here the stage owns the texture; callers give it back through ReleaseDrawing.
			stage.AdoptDrawing(texture);
			return texture;
		}
		///<see cref="IHallOfHeroesPresenter.LoadDrawingFile"/>
		public void LoadDrawingFile(string path, Action<Texture> loaded)
		{
			if (stage == null)
			{
				// With no stage the callback fires at once, synchronously, with null.
				loaded(null);
				return;
			}
			host.StartCoroutine(LoadFile(path, loaded));
		}
		///<see cref="IHallOfHeroesPresenter.ReleaseDrawing"/>
		public void ReleaseDrawing(Texture drawing)
		{
			if (stage != null) stage.ReleaseDrawing(drawing);
		}
		private IEnumerator LoadFile(string path, Action<Texture> loaded)
		{
			using UnityWebRequest request = UnityWebRequestTexture.GetTexture(new Uri(path).AbsoluteUri, true);
			yield return request.SendWebRequest();
			Texture2D texture = request.result == UnityWebRequest.Result.Success
				? DownloadHandlerTexture.GetContent(request)
				: null;
			if (texture == null)
				Debug.LogWarning("[HallOfHeroesPresenter] A stone's drawing would not load from " + path + ": " + request.error);
			else if (stage == null)
			{
				// The stage went away during the download, so the texture is destroyed and the
				// callback receives null.
				UnityEngine.Object.Destroy(texture);
				texture = null;
			}
			else
			{
				texture.wrapMode = TextureWrapMode.Clamp;
				stage.AdoptDrawing(texture);
			}
			// Called on every outcome: failure, stage gone, or success.
			loaded(texture);
		}
		///<see cref="IHallOfHeroesPresenter.SetWall"/>
		public void SetWall(Func<long, HallOfHeroesStoneContent> stoneAt)
		{
			if (stage != null) stage.StoneAt = stoneAt;
		}
		///<see cref="IHallOfHeroesPresenter.TravelToStone"/>
		public IEnumerator TravelToStone(long stone)
		{
			if (stage == null) yield break;
			yield return stage.TravelToStone(stone);
		}
		///<see cref="IHallOfHeroesPresenter.StartPanBack"/>
		public void StartPanBack(long fromStone)
		{
			if (stage == null) return;
			// The back-pass runs beside whatever follows, on the host.
			host.StartCoroutine(stage.PanTo(HallOfHeroesWallLayout.ViewXForStone(1), HallOfHeroesWallLayout.PanBackSeconds(fromStone)));
		}
		private void OnBackdropReady()
		{
			GameObject backdrop = ui.backgroundManager.GetCurrentCustomBackgroundInstance();
			stage = backdrop != null ? backdrop.GetComponent<HallOfHeroesStage>() : null;
			if (stage == null)
			{
				Debug.LogError("[HallOfHeroesPresenter] The HallOfHeroes backdrop has no HallOfHeroesStage");
				return;
			}
			if (stage.EloilSlot != null)
				stage.EloilSlot.LoadViaCharacterId(CharacterId.ArcherGuide);
			// Registered under EloilCastId, the same id Say uses to toggle her speaking state.
			QuestCharacter eloil = new QuestCharacter(
				EloilCastId,
				CharacterId.ArcherGuide,
				Localization.T("lions-labyrinth.startingRoom.ally.name"),
				string.Empty,
				SceneCharacterType.InScene);
			ui.backgroundManager.SetupQuestCharacters(new List<QuestCharacter> { eloil });
			ui.backgroundManager.ShowCharacter(EloilCastId, false);
		}
		/// <summary>The colour of a player's roster slot background, white when the slot does not say.</summary>
		private Color SlotColour(string playerId)
		{
			PlayerSlot slot = ui.PlayerGridUI.GetSlotByPlayerId(playerId);
			// White when the player has no slot or the slot has no background image.
			return slot != null && slot.backgroundImage != null ? slot.backgroundImage.color : Color.white;
		}
	}
}
