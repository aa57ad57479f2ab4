using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs one answer-collection round inside grid mode and reports the outcome.
///
/// Everything travels through IGameSessionPort, so the same flow serves any
/// caller that has a session port. Only one round runs at a time (StartRound ->
/// SubmittingAnswers -> outcome -> GridExploration).
///
/// Plain helper, not a MonoBehaviour.
/// </summary>
public class GridAnswerRoundCoordinator
{
    private IGameSessionPort session;
    private System.Action<Answer> onWinnerPicked;
    private System.Action<Answer> onRoundComplete;
    private System.Action<List<Answer>> onAnswersCollected;
    private bool winnerNotified;

    /// <summary>True between StartRound and CompleteRound/Abort.</summary>
    public bool IsActive { get; private set; }

    /// <summary>True while a CollectOnly round waits for CompleteCollectRound.</summary>
    public bool CollectOnly { get; private set; }

    /// <summary>True while a StartChoiceRound vote collects answers (see StartChoiceRound).</summary>
    public bool IsChoiceRound { get; private set; }

    /// <summary>The active round's prompt (null when no round is active).</summary>
    public string Prompt { get; private set; }

    /// <summary>
    /// True while the active round asks to skip the winner reveal. Reset on
    /// CompleteRound/Abort.
    /// </summary>
    public bool SkipWinnerReveal { get; private set; }

    /// <summary>
    /// Starts a round for prompt, storing both callbacks, and sets
    /// SubmittingAnswers. CompleteRound owns the transition back to
    /// GridExploration; the winning answer arrives via onRoundComplete.
    /// </summary>
    public bool StartRound(
        IGameSessionPort session,
        string prompt,
        System.Action<Answer> onWinnerPicked = null,
        System.Action<Answer> onRoundComplete = null,
        bool playersDraw = false,
        bool skipWinnerReveal = false,
        bool itemDesign = false)
    {
        if (session == null)
        {
            Debug.LogError("[GridAnswerRound] StartRound without a session port");
            return false;
        }

        if (IsActive)
        {
            Debug.LogWarning($"[GridAnswerRound] StartRound refused: a round is already active");
            return false;
        }

        this.session = session;
        // A null prompt becomes an empty string while a round is active. Reset sets it back to
        // null.
        Prompt = prompt ?? string.Empty;
        this.onWinnerPicked = onWinnerPicked;
        this.onRoundComplete = onRoundComplete;
        winnerNotified = false;
        SkipWinnerReveal = skipWinnerReveal;
        IsActive = true;
        // The drawing flags are only ever turned on here. Completing a round leaves them set on
        // the session; only Abort clears them.
        if (playersDraw)
        {
            session.PlayersDraw = true;
        }

        if (itemDesign)
        {
            // Only meaningful together with PlayersDraw.
            if (!playersDraw)
            {
                Debug.LogWarning("[GridAnswerRound] itemDesign without playersDraw; ignoring the flag");
            }
            else
            {
                session.ItemDesignRound = true;
            }
        }

        // Each start clears the paired submitters before sending the prompt and switching state.
        session.ClearPairedSubmitters();
        session.UpdateFirebasePrompt(Prompt);
        session.SetGameState(GameState.SubmittingAnswers);
        Debug.Log($"[GridAnswerRound] Round started: \"{Prompt}\" (drawing: {playersDraw})");
        return true;
    }

    /// <summary>
    /// Starts a VOTE round: no answers to collect, just a pick among prepared
    /// choices. Hands the choices to the session (BeginHostChoiceVote) and the
    /// caller learns the settled choice from onRoundComplete's Answer.
    /// </summary>
    public bool StartChoiceRound(
        IGameSessionPort session,
        string prompt,
        List<Answer> choices,
        System.Action<Answer> onWinnerPicked = null,
        System.Action<Answer> onRoundComplete = null,
        bool skipWinnerReveal = true)
    {
        if (session == null)
        {
            Debug.LogError("[GridAnswerRound] StartChoiceRound without a session port");
            return false;
        }

        if (choices == null || choices.Count == 0)
        {
            Debug.LogError("[GridAnswerRound] StartChoiceRound without choices");
            return false;
        }

        if (IsActive)
        {
            Debug.LogWarning("[GridAnswerRound] StartChoiceRound refused: a round is already active");
            return false;
        }

        this.session = session;
        Prompt = prompt ?? string.Empty;
        this.onWinnerPicked = onWinnerPicked;
        this.onRoundComplete = onRoundComplete;
        winnerNotified = false;
        SkipWinnerReveal = skipWinnerReveal;
        // A choice round does not switch the state to SubmittingAnswers. The vote is started by
        // BeginHostChoiceVote instead. It is completed through CompleteRound, like a normal round.
        IsChoiceRound = true;
        IsActive = true;
        session.ClearPairedSubmitters();
        session.UpdateFirebasePrompt(Prompt);
        session.BeginHostChoiceVote(choices);
        Debug.Log($"[GridAnswerRound] Choice round started: \"{Prompt}\" ({choices.Count} choices)");
        return true;
    }

    /// <summary>
    /// Starts a COLLECT-ONLY round: hands out the question and collects the
    /// answers; the caller presents them itself and calls CompleteCollectRound
    /// when done. playersDraw opens the drawing lane (see StartRound).
    /// </summary>
    public bool StartCollectRound(
        IGameSessionPort session,
        string prompt,
        System.Action<List<Answer>> onAnswersCollected,
        bool playersDraw = false,
        bool enemyDesign = false)
    {
        if (session == null)
        {
            Debug.LogError("[GridAnswerRound] StartCollectRound without a session port");
            return false;
        }

        if (IsActive)
        {
            Debug.LogWarning("[GridAnswerRound] StartCollectRound refused: a round is already active");
            return false;
        }

        this.session = session;
        Prompt = prompt ?? string.Empty;
        this.onAnswersCollected = onAnswersCollected;
        CollectOnly = true;
        IsActive = true;
        if (playersDraw)
        {
            session.PlayersDraw = true;
        }

        if (enemyDesign)
        {
            // Only meaningful together with PlayersDraw, like itemDesign in
            // StartRound.
            if (!playersDraw)
            {
                Debug.LogWarning("[GridAnswerRound] enemyDesign without playersDraw; ignoring the flag");
            }
            else
            {
                session.EnemyDesignRound = true;
            }
        }

        session.ClearPairedSubmitters();
        session.UpdateFirebasePrompt(Prompt);
        session.SetGameState(GameState.SubmittingAnswers);
        Debug.Log($"[GridAnswerRound] Collect round started: \"{Prompt}\" (drawing: {playersDraw})");
        return true;
    }

    /// <summary>
    /// Completes a CollectOnly round: returns the session to GridExploration and
    /// hands the answers to the callback. Does nothing unless a CollectOnly round
    /// is active.
    /// </summary>
    public void CompleteCollectRound(List<Answer> answers)
    {
        if (!IsActive || !CollectOnly)
        {
            return;
        }

        // The session and callback are cached before Reset, because Reset nulls them. The state
        // change and callback then run with the coordinator already idle, so the callback can
        // start the next round.
        IGameSessionPort cachedSession = session;
        System.Action<List<Answer>> cachedCallback = onAnswersCollected;
        Reset();
        cachedSession.SetGameState(GameState.GridExploration);
        Debug.Log($"[GridAnswerRound] Collect round complete, back to grid ({answers?.Count ?? 0} answers)");
        // The callback never receives null: missing answers arrive as an empty list.
        cachedCallback?.Invoke(answers ?? new List<Answer>());
    }

    /// <summary>
    /// The answers a collect round presents, de-duped per party member: the first
    /// answer per player in the given order, no empty answers.
    /// </summary>
    internal static List<Answer> FirstAnswerPerPartyMember(
        System.Collections.Generic.IEnumerable<Answer> answers,
        System.Func<string, bool> isInParty)
    {
        var presented = new List<Answer>();
        foreach (Answer answer in answers ?? System.Linq.Enumerable.Empty<Answer>())
        {
            if (answer == null || string.IsNullOrWhiteSpace(answer.Content))
            {
                continue;
            }

            if (string.IsNullOrEmpty(answer.PlayerId) || !isInParty(answer.PlayerId))
            {
                continue;
            }

            // First occurrence wins, so the input order decides which answer is kept when a player
            // answered more than once. Example: answers "a" and then "b" from player P keep "a".
            if (presented.Any(existing => existing.PlayerId == answer.PlayerId))
            {
                continue;
            }

            presented.Add(answer);
        }

        return presented;
    }

    /// <summary>
    /// Reports the winner once per round (see winnerNotified), so objects can
    /// react before the round completes.
    /// </summary>
    public void NotifyWinnerPicked(Answer topAnswer)
    {
        // Later calls in the same round are ignored, as are calls outside an active round.
        if (!IsActive || winnerNotified)
        {
            return;
        }

        winnerNotified = true;
        Debug.Log($"[GridAnswerRound] Winner picked: \"{topAnswer?.Content ?? "<none>"}\"");
        onWinnerPicked?.Invoke(topAnswer);
    }

    /// <summary>
    /// Completes the round: Reset() first, then back to GridExploration, and only
    /// then invoke the callback. Does nothing unless a round is active.
    /// </summary>
    public void CompleteRound(Answer topAnswer)
    {
        if (!IsActive)
        {
            return;
        }

        IGameSessionPort cachedSession = session;
        System.Action<Answer> cachedCallback = onRoundComplete;
        Reset();
        cachedSession.SetGameState(GameState.GridExploration);
        Debug.Log($"[GridAnswerRound] Round complete, back to grid (winner: \"{topAnswer?.Content ?? "<none>"}\")");
        cachedCallback?.Invoke(topAnswer);
    }

    /// <summary>
    /// Aborts without reporting an outcome. Clears the session's drawing flags
    /// and drops the callbacks without invoking either.
    /// </summary>
    public void Abort()
    {
        if (!IsActive)
        {
            return;
        }

        Debug.Log("[GridAnswerRound] Round aborted");
        session.PlayersDraw = false;
        session.ItemDesignRound = false;
        session.EnemyDesignRound = false;
        Reset();
    }

    private void Reset()
    {
        IsActive = false;
        CollectOnly = false;
        IsChoiceRound = false;
        session = null;
        onWinnerPicked = null;
        onRoundComplete = null;
        onAnswersCollected = null;
        winnerNotified = false;
        SkipWinnerReveal = false;
        Prompt = null;
    }
}
