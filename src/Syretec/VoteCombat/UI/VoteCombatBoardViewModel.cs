/*
 * Holds the data behind the vote board and the banners it fires, built once and then read through
 * get-only properties. The board view model replaces null card lists with empty arrays and null
 * banner texts with empty strings, so RowCount, CardOf and any caller can count and loop without
 * null checks. The callout class can only be made through its static factories, each fixing kind,
 * turn, card id and side, and ForOutcome picks one of them from an encounter outcome.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    // What the vote board shows for one snapshot: the turn and phase, both sides' cards,
    // the vote tally and the banner texts. Pure data, unity-free.
    public sealed class VoteCombatBoardViewModel
    {
        /// <summary>
        /// Turn 0, Intro phase, no cards and a zero tally; the constructor turns the null lists
        /// into empty arrays, so Empty has zero rows.
        /// </summary>
        public static readonly VoteCombatBoardViewModel Empty = new VoteCombatBoardViewModel(0,
            VoteCombatPhase.Intro, null, null, 0, 0, false, null, string.Empty, string.Empty, string.Empty);

        public VoteCombatBoardViewModel(int turn, VoteCombatPhase phase,
            IReadOnlyList<VoteCardViewModel> playerCards, IReadOnlyList<VoteCardViewModel> enemyCards,
            int votedCount, int voterTotal, bool hasGhosts, string executingCardId,
            string attackBannerText, string blockBannerText, string ghostLegendText)
        {
            Turn = turn;
            Phase = phase;
            PlayerCards = playerCards ?? Array.Empty<VoteCardViewModel>();
            EnemyCards = enemyCards ?? Array.Empty<VoteCardViewModel>();
            VotedCount = votedCount;
            VoterTotal = voterTotal;
            HasGhosts = hasGhosts;
            // Unlike the banner texts this id stays null when null, and CardOf(null) returns null,
            // so it can be passed straight to CardOf.
            ExecutingCardId = executingCardId;
            AttackBannerText = attackBannerText ?? string.Empty;
            BlockBannerText = blockBannerText ?? string.Empty;
            GhostLegendText = ghostLegendText ?? string.Empty;
        }

        public int Turn { get; }
        public VoteCombatPhase Phase { get; }
        public IReadOnlyList<VoteCardViewModel> PlayerCards { get; }
        public IReadOnlyList<VoteCardViewModel> EnemyCards { get; }
        public int VotedCount { get; }
        public int VoterTotal { get; }
        public bool HasGhosts { get; }
        public string ExecutingCardId { get; }
        public string AttackBannerText { get; }
        public string BlockBannerText { get; }
        public string GhostLegendText { get; }

        // Rows needed to lay both sides side by side.
        public int RowCount
        {
            // Three player cards against five enemy cards gives 5 rows.
            get { return Math.Max(PlayerCards.Count, EnemyCards.Count); }
        }

        // The card with this id on either side, player cards first; null when absent.
        public VoteCardViewModel CardOf(string cardId)
        {
            // Without this early return a null id would match the first card whose CardId is also
            // null.
            if (cardId == null)
                return null;
            foreach (var card in PlayerCards)
            {
                // Ordinal, case-sensitive comparison; when both sides hold the same id the player
                // card is found first and returned.
                if (card.CardId == cardId)
                    return card;
            }
            foreach (var card in EnemyCards)
            {
                if (card.CardId == cardId)
                    return card;
            }
            return null;
        }
    }

    // The banners the vote stage fires: combat start, a new turn, a card callout and the
    // encounter's end. Pure data, unity-free.
    public sealed class VoteCombatCallout
    {
        /// <summary>
        /// Private, so every callout comes from one of the factories below and kind, turn, card id
        /// and side always agree.
        /// </summary>
        private VoteCombatCallout(VoteCombatCalloutKind kind, int turn, string cardId, CombatSide side)
        {
            Kind = kind;
            Turn = turn;
            CardId = cardId;
            Side = side;
        }

        public VoteCombatCalloutKind Kind { get; }
        public int Turn { get; }
        public string CardId { get; }
        public CombatSide Side { get; }

        public static VoteCombatCallout CombatBegins()
        {
            // Only NewTurn sets a turn and only Card sets a card id; the other kinds keep Turn at
            // 0 and CardId null.
            return new VoteCombatCallout(VoteCombatCalloutKind.CombatBegins, 0, null, CombatSide.Player);
        }

        public static VoteCombatCallout NewTurn(int turn)
        {
            return new VoteCombatCallout(VoteCombatCalloutKind.NewTurn, turn, null, CombatSide.Player);
        }

        public static VoteCombatCallout Card(string cardId, CombatSide side)
        {
            return new VoteCombatCallout(VoteCombatCalloutKind.CardCallout, 0, cardId, side);
        }

        public static VoteCombatCallout Victory()
        {
            return new VoteCombatCallout(VoteCombatCalloutKind.Victory, 0, null, CombatSide.Player);
        }

        public static VoteCombatCallout Defeat()
        {
            return new VoteCombatCallout(VoteCombatCalloutKind.Defeat, 0, null, CombatSide.Player);
        }

        public static VoteCombatCallout Fled()
        {
            return new VoteCombatCallout(VoteCombatCalloutKind.Fled, 0, null, CombatSide.Player);
        }

        public static VoteCombatCallout EnemiesFled()
        {
            // The one factory other than Card whose side is Enemy.
            return new VoteCombatCallout(VoteCombatCalloutKind.EnemiesFled, 0, null, CombatSide.Enemy);
        }

        // A win reads as EnemiesFled when the enemies fled, otherwise Victory; a loss is
        // Defeat; anything else is Fled.
        public static VoteCombatCallout ForOutcome(EncounterOutcome outcome)
        {
            // A null outcome yields a null callout, so callers must check the result before firing
            // it.
            if (outcome == null)
                return null;
            switch (outcome.Result)
            {
                case CombatResult.Win:
                    return outcome.EnemiesFled ? EnemiesFled() : Victory();
                case CombatResult.Loss:
                    return Defeat();
                // Every result other than Win and Loss lands here, so any further CombatResult
                // value would also read as Fled.
                default:
                    return Fled();
            }
        }
    }
}
