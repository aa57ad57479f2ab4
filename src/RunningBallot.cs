using System.Collections.Generic;
using System.Linq;
using Syretec;
using UnityEngine;

/// <summary>
/// The main display's side of a running ballot. Answers are seated at the end as they arrive; removing one closes the gap in the grid and gives its votes back.
/// </summary>
public sealed class RunningBallot
{
    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;
    private readonly RoomService roomService;
    private readonly VotingRevealLedger ledger;

    public RunningBallot(GameManager gameManager, GameUIManager uiManager, RoomService roomService, VotingRevealLedger ledger)
    {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
        this.roomService = roomService;
        this.ledger = ledger;
    }

    public void Seat(Answer answer)
    {
        // New answers go to the end of the ballot.
        gameManager.currentAnswers.Add(answer);

        // Warm the card's voice before the crowd votes; the answer speaks only if its card is read.
        TextSpeaker.PrepareAnswerNarrationIfEligible(answer);

        gameManager.PublishVotingAnswers(gameManager.currentAnswers);
    }

    public void Remove(string answerId)
    {
        List<Answer> seated = gameManager.currentAnswers;
        int index = seated.FindIndex(answer => answer != null && answer.Id == answerId);
        if (index < 0) return;

        // The answer is removed from the list first, so the grid shift and vote reset act on the
        // updated ballot.
        seated.RemoveAt(index);
        TakeCardOffTheGrid(answerId);
        uiManager.AnswerGridUI.FitRows();
        GiveBackVotes(answerId);

        gameManager.PublishVotingAnswers(seated);
        Debug.Log($"[RunningBallot] Removed card {answerId} from the ballot; {seated.Count} cards left");
    }

    // Takes the card out of the reveal order and the grid, and stops its narration if it is being read.
    private void TakeCardOffTheGrid(string answerId)
    {
        // Read before ledger.Remove, which may change ReadingId.
        bool isNarrating = ledger.ReadingId == answerId;
        int position = ledger.Remove(answerId);
        // A card that was never shown has no slot to shift, but its votes are still returned.
        if (position < 0) return;

        // Later cards move up one slot; the last slot empties.
        for (int s = position; s < ledger.Shown.Count; s++)
            uiManager.AnswerGridUI.SetAnswerSlot(s, ledger.Shown[s]);
        uiManager.AnswerGridUI.HideAnswerSlot(ledger.Shown.Count);

        if (isNarrating && TextSpeaker.Instance != null)
            TextSpeaker.Instance.InterruptCurrentSpeech();
    }

    // A card that leaves before the winner roll cannot keep its backers; their votes are reset.
    private void GiveBackVotes(string answerId)
    {
        // Only players whose Vote matches the id are reset. The reset is sent as one patch.
        List<Player> backers = gameManager.players.Values.Where(player => player != null && player.Vote == answerId).ToList();
        if (backers.Count == 0) return;

        Dictionary<string, object> handoff = new Dictionary<string, object>();
        VotingAnswerProcessor.ResetVotes(backers, handoff, clearSubmissions: true);
        roomService.ApplyPatch(handoff);

        Debug.Log($"[RunningBallot] Gave {backers.Count} vote(s) for {answerId} back");
    }
}
