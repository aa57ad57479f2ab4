/*
 * Tracks which items each player or answer used during the current round and applies their effects
 * to a list of answers. The Record methods fill four per-round collections; the Apply and Sanitize
 * methods only read them to change an answer's votes, dice roll or kept item. Nothing is removed
 * until ClearRoundState empties all four, so it has to run between rounds or one round's item use
 * carries into the next. DiceUseRecorded fires only for the two dice item ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemsManager {
    /// <summary>
    /// Each dagger use on an answer removes this many votes, floored at zero: three daggers on an
    /// answer with 12 votes give 12 - 15, clamped to 0.
    /// </summary>
    public const int DaggerVotePenalty = 5;
    public event Action<string> DiceUseRecorded;

    /// <summary>
    /// Sets of players who used a die this round; using the same die twice counts once. Flames are
    /// counted per player, daggers per answer id.
    /// </summary>
    private readonly HashSet<string> luckyDicePlayers = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> terribleDicePlayers = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, int> righteousFlamesByPlayer = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, int> daggerCountsByAnswer = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Any other item id returns before the event is raised. A player can end up in both dice sets;
    /// wherever Lucky is checked first, it wins.
    /// </summary>
    public void RecordDiceUse(string playerId, string itemId) {
        if (string.IsNullOrEmpty(playerId)) return;
        if (itemId == "LuckyDice") {
            luckyDicePlayers.Add(playerId);
        } else if (itemId == "TerribleDice") {
            terribleDicePlayers.Add(playerId);
        } else {
            return;
        }
        DiceUseRecorded?.Invoke(playerId);
    }

    public void RecordRighteousFlames(string playerId) {
        if (string.IsNullOrEmpty(playerId)) return;
        // Starts a player at 1 and increments on each further use.
        righteousFlamesByPlayer[playerId] = righteousFlamesByPlayer.TryGetValue(playerId, out int count) ? count + 1 : 1;
    }

    public void RecordRoguesDagger(string answerId) {
        if (string.IsNullOrEmpty(answerId)) return;
        daggerCountsByAnswer[answerId] = daggerCountsByAnswer.TryGetValue(answerId, out int count) ? count + 1 : 1;
    }

    // A copy of the round's dagger uses per answer, for publishing.
    public Dictionary<string, int> GetDaggerCountsByAnswer() {
        return new Dictionary<string, int>(daggerCountsByAnswer, StringComparer.Ordinal);
    }

    public void ApplyDaggerEffectsToAnswers(List<Answer> answers) {
        if (answers == null || answers.Count == 0) return;
        // With no daggers recorded there is nothing to subtract.
        if (daggerCountsByAnswer.Count == 0) return;

        foreach (Answer answer in answers) {
            if (string.IsNullOrEmpty(answer.Id)) continue;
            if (daggerCountsByAnswer.TryGetValue(answer.Id, out int count) && count > 0) {
                answer.Votes = Mathf.Max(0, answer.Votes - (count * DaggerVotePenalty));
            }
        }
    }

    /// <summary>
    /// Only answers whose player or group kept a die get a fixed roll, 20 for Lucky and 1 for
    /// Terrible; the rest keep the roll they already had.
    /// </summary>
    public void ApplyDiceRollItemEffectsToAnswers(List<Answer> answers) {
        if (answers == null || answers.Count == 0) return;

        foreach (Answer answer in answers) {
            if (string.IsNullOrEmpty(answer.PlayerId)) continue;
            // A group answer takes the die its voices kept: Lucky's 20 if any voice kept it, else Terrible's 1.
            if (answer.GroupDice != null) {
                string teamDie = GroupDie(answer.GroupDice);
                if (teamDie == "LuckyDice") {
                    answer.DiceRoll = 20;
                } else if (teamDie == "TerribleDice") {
                    answer.DiceRoll = 1;
                }
                continue;
            }
            if (luckyDicePlayers.Contains(answer.PlayerId)) {
                answer.DiceRoll = 20;
            } else if (terribleDicePlayers.Contains(answer.PlayerId)) {
                answer.DiceRoll = 1;
            }
        }
    }

    public static bool IsAnswerItem(string itemId) {
        return itemId == "LuckyDice" || itemId == "TerribleDice";
    }

    // Keeps only a die that was really used this round; a group answer keeps the die its voices settle on.
    public void SanitizeAnswerItem(Answer answer) {
        if (answer == null) return;
        answer.Item = answer.GroupDice != null ? GroupDie(answer.GroupDice) : KeptDie(answer.PlayerId, answer.ClaimedItem);
    }

    // A claimed die is kept only if it is a die and the player really used it this round.
    private string KeptDie(string playerId, string claimed) {
        return IsAnswerItem(claimed) && IsPlayerUsingItem(playerId, claimed) ? claimed : null;
    }

    // Lucky wins outright; otherwise the first die any voice kept.
    private string GroupDie(Dictionary<string, string> groupDice) {
        // Keeps the first non-null die in enumeration order. With voices a = Terrible (used) and b
        // = Lucky (used), Lucky is returned at b; with a = Lucky (not used) and b = Terrible
        // (used), a gives null and Terrible is returned.
        string served = null;
        foreach (var voice in groupDice) {
            string die = KeptDie(voice.Key, voice.Value);
            if (die == "LuckyDice") {
                return die;
            }
            if (served == null) {
                served = die;
            }
        }
        return served;
    }

    public bool IsPlayerUsingItem(string playerId, string itemId) {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId)) return false;

        // Flames count only once recorded at least once; any other id, the dagger included, is
        // never reported as in use.
        return itemId switch {
            "LuckyDice" => luckyDicePlayers.Contains(playerId),
            "TerribleDice" => terribleDicePlayers.Contains(playerId),
            "RighteousFlames" => righteousFlamesByPlayer.TryGetValue(playerId, out int count) && count > 0,
            _ => false,
        };
    }

    public void ApplyVoteItemEffectsToAnswers(List<Answer> answers) {
        if (answers == null || answers.Count == 0) return;

        // Each flames use adds 5 votes to every answer by that player, so two uses give +10.
        // Flames are keyed by player, while daggers are keyed by answer id.
        const int voteBonusPerPlayer = 5;
        foreach (Answer answer in answers) {
            if (string.IsNullOrEmpty(answer.PlayerId)) continue;
            if (righteousFlamesByPlayer.TryGetValue(answer.PlayerId, out int count) && count > 0) {
                answer.Votes += voteBonusPerPlayer * count;
            }
        }
    }

    public void ClearRoundState() {
        luckyDicePlayers.Clear();
        terribleDicePlayers.Clear();
        righteousFlamesByPlayer.Clear();
        daggerCountsByAnswer.Clear();
    }
}
