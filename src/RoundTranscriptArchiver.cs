using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;

/// <summary>
/// Buffers per-round chat messages so the host can flush them to the Firebase transcript
/// node at game end. Also captures the resolved top answer of each round.
/// </summary>
public class RoundTranscriptArchiver
{
    public IReadOnlyList<RoundMessage> BufferedMessages => messages;

    /// <summary>
    /// Each round's resolved top answer, in the order they were recorded.
    /// </summary>
    public IReadOnlyList<RoundTopAnswer> TopAnswers => topAnswers;

    private readonly List<RoundMessage> messages = new List<RoundMessage>();
    private readonly List<RoundTopAnswer> topAnswers = new List<RoundTopAnswer>();

    public void AddRound(int roundIndex, string prompt, Answer topAnswer) {
        AddRoundMessage(RoundMessageSender.AI, prompt, roundIndex);
        // A round with no top answer still records the AI prompt.
        if (topAnswer == null) return;
        AddRoundMessage(RoundMessageSender.Player, topAnswer.Content, roundIndex, topAnswer.PlayerId,
            topAnswer.PlayerName, topAnswer.DiceRoll, hasDiceRoll: true);
    }

    /// <summary>
    /// Record a round's resolved top answer. Drawings and blank answers are skipped.
    /// </summary>
    public void AddTopAnswer(Answer topAnswer, string creditedTo,
        IReadOnlyList<string> writerIds) {
        if (topAnswer == null || topAnswer.ContainsDrawing ||
            string.IsNullOrWhiteSpace(topAnswer.Content)) return;
        topAnswers.Add(new RoundTopAnswer(
            topAnswer.Content,
            creditedTo ?? topAnswer.PlayerName,
            writerIds,
            topAnswer.Votes));
    }

    /// <summary>
    /// Append a skill-check round to the transcript: the AI's prompt, then the verdict.
    /// </summary>
    public void AddSkillCheckRound(int roundIndex, string prompt, SkillCheck skillCheck,
                                   bool skillCheckSucceeded) {
        AddRoundMessage(RoundMessageSender.AI, prompt, roundIndex);
        // A null skill check or an unnamed skill uses the localized unknown-skill label.
        string skillName = SkillCheckUtils.DisplayName(skillCheck?.skill) ?? Localization.T("skillCheck.unknownSkill");
        string verdict = Localization.T(
            skillCheckSucceeded ? "skillCheck.transcriptSucceeded" : "skillCheck.transcriptFailed",
            ("skill", skillName));
        AddRoundMessage(RoundMessageSender.Player, verdict, roundIndex);
    }

    /// <summary>
    /// Buffer the combat outcome of the round that ended in an encounter.
    /// ("???" when no enemy names are given.)
    /// </summary>
    public void AddCombatResult(int roundIndex, CombatResult result, string[] enemyNames) {
        string enemyNamesValue = enemyNames is { Length: > 0 } ? Localization.JoinList(enemyNames) : "???";
        try {
            // result is boxed for ToString, so a null CombatResult value is reported through the
            // catch rather than thrown.
            messages.Add(new RoundMessage {
                sender = RoundMessageSender.Combat,
                content = enemyNamesValue,
                combatResult = result.ToString(),
                roundIndex = roundIndex,
                createdAt = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        } catch (Exception e) {
            Debug.LogWarning($"[RoundTranscriptArchiver] Failed to buffer combat result: {e.Message}");
        }
    }

    public void AddRoundMessage(RoundMessageSender sender, string content,
                                int roundIndex, string playerId = null,
                                string playerName = null,
                                int diceRoll = 0, bool hasDiceRoll = false) {
        try {
            // Empty content is dropped here and skipped again at flush time.
            if (string.IsNullOrEmpty(content)) return;
            messages.Add(new RoundMessage {
                sender = sender,
                content = content,
                playerId = playerId,
                playerName = playerName,
                diceRoll = diceRoll,
                hasDiceRoll = hasDiceRoll,
                roundIndex = roundIndex,
                createdAt = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        } catch (Exception e) {
            Debug.LogWarning($"[RoundTranscriptArchiver] Failed to buffer transcript message: {e.Message}");
        }
    }

    /// <summary>
    /// Writes every buffered message to the room's `transcript/messages` node.
    /// </summary>
    public async Task FlushToFirebaseAsync(RoomService roomService) {
        try {
            if (roomService == null || !roomService.IsConnected) {
                Debug.LogWarning("[RoundTranscriptArchiver] Failed to flush transcript to Firebase: RoomService is not connected");
                return;
            }
            // An empty buffer writes nothing, so an existing transcript is not overwritten with an
            // empty list.
            if (messages.Count == 0) return;

            List<object> rows = new List<object>(messages.Count);
            foreach (RoundMessage message in messages) {
                // Rows are filtered rather than failing the whole flush.
                if (message == null || string.IsNullOrEmpty(message.content)) continue;
                Dictionary<string, object> row = new Dictionary<string, object> {
                    { "sender", message.sender.ToString() },
                    { "content", message.content },
                    { "roundIndex", message.roundIndex },
                    { "createdAt", message.createdAt },
                };
                if (!string.IsNullOrEmpty(message.playerId)) row["playerId"] = message.playerId;
                if (!string.IsNullOrEmpty(message.playerName)) row["playerName"] = message.playerName;
                // The dice roll is written only when flagged, so a zero roll still shows on
                // answers that carry one.
                if (message.hasDiceRoll) row["diceRoll"] = message.diceRoll;
                if (!string.IsNullOrEmpty(message.combatResult)) row["combatResult"] = message.combatResult;
                rows.Add(row);
            }
            // SetValue replaces the whole node with the list; the buffer is not cleared
            // afterwards, so a second flush writes the same messages again.
            await roomService.SetValue("transcript/messages", rows);
        } catch (Exception e) {
            // Failures are logged and swallowed, so callers never see an exception from a flush.
            Debug.LogWarning($"[RoundTranscriptArchiver] Failed to flush transcript to Firebase: {e.Message}");
        }
    }
}

/// <summary>
/// One transcript row.
/// </summary>
[Serializable]
public class RoundMessage
{
    public RoundMessageSender sender;
    public string content;
    public string playerId;
    public string playerName;
    public int diceRoll;
    public bool hasDiceRoll;
    /// Combat result name for Combat messages; unused otherwise.
    public string combatResult;
    public int roundIndex;
    /// <summary>
    /// Seconds since the Unix epoch, cast to int.
    /// </summary>
    public int createdAt;
}

/// <summary>
/// One round's resolved top answer and who wrote it.
/// </summary>
public sealed class RoundTopAnswer {
    public RoundTopAnswer(string content, string creditedTo,
        IReadOnlyList<string> writerIds, int votes) {
        Content = content;
        CreditedTo = creditedTo;
        // A null list becomes empty, so WriterIds is never null.
        WriterIds = writerIds ?? Array.Empty<string>();
        Votes = votes;
    }

    public string Content { get; }
    public string CreditedTo { get; }
    public IReadOnlyList<string> WriterIds { get; }
    public int Votes { get; }
}
