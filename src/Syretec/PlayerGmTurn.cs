using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Game Master leg of the in-game personality plumbing. It adds the OPT-IN Player GM
    /// branch: <c>PlayerGmManager</c> takes over narration/moderation for one
    /// room when the Game Master seat was put in Player mode at lobby. It rides
    /// the existing <c>PlayerWhisperController</c> production system (the GM
    /// writes operator lines, shown verbatim, into the existing
    /// <c>GmNarrationPanel</c>) and is entirely invisible when no seat is in
    /// Player mode. All the call-site plumbing lives here so <c>GameManager</c>
    /// keeps its thin one-liner shape (it is auto-laid-out).
    /// </summary>
    public static class PlayerGmTurn
    {
        /// <summary>
        /// The banner is re-shown at most once per this many real seconds, so a renamed or newly
        /// seated Game Master shows up within about 5 s and the banner is not re-faded every frame.
        /// </summary>
        private const float BannerRefreshSeconds = 5f;

        /// <summary>
        /// Player-GM takeover for the "who won this check?" line: the
        /// winner is called by the SEAT's own manager (it grants the heroic
        /// item, the stats write, and the banner credit -- one owner, no
        /// doubles). Does nothing when no seat manager owns the line or the
        /// current message still has a follow-up queued.
        /// </summary>
        public static void ShowWinner(GameManager game, Answer winner, string creditedTo)
        {
            PlayerGmController pgm = game.PlayerGm;
            // Each condition returns early and silently: no active player manager, no winner, no
            // hero name yet, or a follow-up still queued on the current message.
            if (pgm?.IsActive != true || winner == null || !game.heroNameSet
                || (game.aiInteractor.currentMessage?.HasNextMessage ?? false))
                return;

            // A drawing answer goes through with empty text, so only its credit and dice roll
            // reach the seat's manager.
            pgm.ShowWinner(winner.ContainsDrawing ? "" : winner.Content, creditedTo, winner.DiceRoll);
        }

        public static bool TryTakeOverNarration(GameManager game)
        {
            // False leaves the normal narration path running, which includes the case where the
            // hero name isn't set yet.
            if (!Narrates(game) || !game.heroNameSet)
                return false;
            // The GM's line owns the dialogue box from now on: retire any line
            // the AI already streamed into it (the resume beat said the tale
            // picks up exactly where that retired line promised) and nothing
            // else runs -- no AI call, no error, no second message.
            game.aiInteractor.currentMessage = null;
            return true;
        }

        public static bool Narrates(GameManager game) => game.PlayerGm?.IsActive ?? false;

        /// <summary>
        /// Whether this peer must show the wait banner for a line that isn't
        /// playing: the seat's manager owes the current beat and no line has
        /// arrived yet. Covers every entry into the beat -- live handoff,
        /// FRESH snapshot or reconnect alike (a rejoin into an owed beat must
        /// not look frozen) -- rather than firing on handoff frames only;
        /// once a line lands <c>currentMessage</c> is non-null again.
        /// </summary>
        public static bool OwesLine(GameManager game)
        {
            return Narrates(game) && game.aiInteractor.currentMessage == null;
        }

        /// <summary>
        /// The whole owed-line beat: fresh opportunity each turn (submission state
        /// resets and the submit row + dice preview open), ownership taken
        /// (the same trigger may re-fire mid-beat without short-circuiting —
        /// the GM still owes this very beat), the "writing..." banner up
        /// while nothing plays (a rejoin into the beat gets it too) and taken
        /// down WITH a takeover crossfade once a line lands and the roll
        /// screen opens.
        /// </summary>
        public static IEnumerator AwaitOwedEntry(GameManager game, bool finalTurn)
        {
            // The state is captured now so the banner coroutine can stop once the game moves to
            // another state, even if the wait never resolves.
            GameState seam = game.currentState;
            return game.PlayerGm.AwaitOwedLine(
                () => game.aiInteractor.currentMessage == null,
                () => game.combatPhaseManager.VoteCombat.IsActive,
                finalTurn,
                playPrompt: text =>
                {
                    // F8: FadeOutEffect dims the screen as part of the normal writing
                    // transition, so the narration prompt has to be visible again here.
                    game.uiManager.ShowPrompt();
                    // The second argument is passed as true for every Game Master line.
                    game.aiInteractor.SetCurrentMessage(new NarrativeMessage(text), true);
                },
                startCombat: entry => game.combatPhaseManager.EnterCombat(entry.ToCheck()),
                showWaiting: () =>
                {
                    // The prompt is hidden while waiting so the empty dialogue box doesn't show
                    // behind the centred banner.
                    game.uiManager.HidePrompt();
                    // F9: this peer owes the beat -- keep a banner in the
                    // centre (the plumbing's WAITING text path, overlay mode)
                    // for as long as it waits, so a felt stall reads as a
                    // diagnosable delay rather than a frozen game (live
                    // evidence 2026-05-26: a 3m32s match of exactly this).
                    game.StartCoroutine(WaitingBanner(game, seam));
                });
        }

        /// <summary>
        /// The "writing..." banner for this peer's game: a centred
        /// overlay-mode banner showing WHO owes the
        /// beat, held until the beat lands or the phase/scene changes.
        /// Reads the room roster live, so a colour change or a
        /// join mid-beat still names the right card; a vanished seat reverts
        /// to the unclaimed wording.
        /// </summary>
        private static IEnumerator WaitingBanner(GameManager game, GameState seam)
        {
            // The banner may load asynchronously, so the coroutine polls once per frame rather
            // than blocking the main thread.
            var load = CutsceneTitleMenu.GetOrInstantiateAsync(null);
            while (!load.IsCompleted)
                yield return null;

            // If the load faulted or was cancelled, or produced nothing, no banner appears and the
            // wait goes on without it.
            CutsceneTitleMenu banner = load.Status == TaskStatus.RanToCompletion
                ? load.Result : null;
            if (banner == null)
                yield break;

            // Zero makes the first pass show the banner right away.
            float refreshAt = 0f;
            while (game.PlayerGm.Waiting && game.currentState == seam)
            {
                // Real time is used, so a zero time scale during the wait doesn't freeze the
                // refresh.
                if (Time.realtimeSinceStartup >= refreshAt)
                {
                    banner.Show(Localization.T("prompt.waitingForGameMaster"),
                        WaitingSubtitle(game), fadeInTime: 0.75f);
                    refreshAt = Time.realtimeSinceStartup + BannerRefreshSeconds;
                }
                yield return null;
            }

            // The banner fades out on every normal exit, whether the line landed or the state
            // changed.
            yield return banner.FadeOutAndWait(0.9f);
        }

        /// <summary>
        /// "&lt;Name&gt; is writing..." from the live seat-bound roster, or the
        /// unclaimed wording while the seat still has no occupant (the GM may
        /// read the roster and claim it mid-beat -- non-intrusive F9 shape 4;
        /// the banner follows on its next refresh).
        /// </summary>
        private static string WaitingSubtitle(GameManager game)
        {
            var players = game.RoomService?.Players;
            // A missing roster or seat id falls through to the unclaimed wording.
            string gmId = PlayerRosterManager.FindGameMasterId(players);
            // If gmId is non-null then players is non-null as well. The same wording also covers a
            // seat id that isn't in the roster or an occupant with no name.
            if (gmId == null
                || !players.TryGetValue(gmId, out Player occupant)
                || string.IsNullOrEmpty(occupant?.Name))
            {
                return Localization.T("prompt.gameMasterSeatEmpty");
            }

            return Localization.T("prompt.gameMasterWriting", ("name", occupant.Name));
        }
    }
}
