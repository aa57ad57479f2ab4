/*
 * Builds the pictogram rows drawn on a dealt vote card from the lines of its face. Compose creates
 * one Context per card, which resolves target keys against the view state, and reads face lines in
 * order until it has two rows. RowFor sends each line either to a fixed square for a few origin
 * keys, to GoldRow for gold lines, or by tone to a square passed through Effect. Effect picks the
 * arrow colour and direction and turns the Recipient into stickers or a caption. Compose then
 * joins two matching rows with TryMerge, mirrors rows on enemy cards, and attaches the corner
 * portrait; RecipientOf uses the same target resolution for a single key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Turns a card's face lines into pictogram rows: an effect square, an arrow and
    /// the recipients it reaches.
    /// </summary>
    public static class VoteCardPictogramComposer
    {
        /// <summary>A recipient: the combatant ids its line names, the caption it falls back to,
        /// the loot pile, or a class portrait when no hero of that class is in the fight.</summary>
        private sealed class Recipient
        {
            readonly List<string> ids;
            readonly string caption;
            readonly bool pile;
            readonly VoteCardCaptionGlyph glyph;
            readonly string portraitKey;
            /// <summary>
            /// The vote slot count. Only the multi-voter form built by Voters sets it; every other
            /// recipient keeps zero, and SameRecipients compares it between captions.
            /// </summary>
            readonly int hoods;

            /// <summary>
            /// Private, so every recipient comes from the factory members below; Party and Caster
            /// are fixed at construction.
            /// </summary>
            Recipient(List<string> ids, string caption, bool pile, bool party,
                VoteCardCaptionGlyph glyph = VoteCardCaptionGlyph.None,
                string portraitKey = null, bool caster = false, int hoods = 0)
            { this.ids = ids; this.caption = caption; this.pile = pile; Party = party; this.glyph = glyph; this.portraitKey = portraitKey; Caster = caster; this.hoods = hoods; }

            public bool Party { get; }
            public bool Caster { get; }
            /// <summary>
            /// True only when there is nothing to draw: no ids, no caption, not the pile and no
            /// class portrait. The glyph and the hood count do not count, so Effect draws such a
            /// line as a lone square with no arrow.
            /// </summary>
            public bool IsNone => (ids == null || ids.Count == 0) && string.IsNullOrEmpty(caption) && !pile && portraitKey == null;

            public static Recipient Of(List<string> ids, string fallbackCaption, bool party) => new(ids, fallbackCaption, false, party);
            public static Recipient Caption(string caption, bool party) => new(null, caption, false, party);
            /// <summary>
            /// One voter glyph with no count when the card has a single voter or only one vote
            /// circle; otherwise the Voters glyph carries the slot count, e.g. three circles and
            /// single false give Voters with hoods 3.
            /// </summary>
            public static Recipient Voters(string caption, bool single, int slots)
                => single || slots == 1
                    ? new(null, caption, false, true, VoteCardCaptionGlyph.Voter)
                    : new(null, caption, false, true, VoteCardCaptionGlyph.Voters, null, false, slots);
            public static Recipient FallenAlly(string caption) => new(null, caption, false, true, VoteCardCaptionGlyph.FallenAlly);
            /// <summary>
            /// Shared instances: None draws nothing and marks the recipient as not party; Pile
            /// draws the loot pile.
            /// </summary>
            public static readonly Recipient None = new(null, null, false, false);
            public static readonly Recipient Pile = new(null, null, true, false);
            /// <summary>The hero whose class this card belongs to; without such a living hero
            /// the class portrait stands in.</summary>
            public static Recipient OfCaster(string combatantId, string classPortraitKey, string caption)
                => combatantId == null
                    ? new(null, caption, false, true, VoteCardCaptionGlyph.None, classPortraitKey, caster: true)
                    : new(new List<string> { combatantId }, caption, false, true, VoteCardCaptionGlyph.None, null, caster: true);

            /// <summary>
            /// Checks in order: the pile, then the caption or class-portrait forms when there are
            /// no ids, then one sticker per id. An Of recipient whose id list came back empty, such
            /// as allEnemies with no living enemy, falls through to its caption here.
            /// </summary>
            public VoteCardPictogramItem Item(Context c, int? lethalAmount)
            {
                if (pile) return VoteCardPictogramItem.LootPile;
                if (ids == null || ids.Count == 0)
                {
                    // The class-portrait sticker has no combatant id and always uses the Party
                    // outline.
                    return portraitKey == null
                        ? VoteCardPictogramItem.OfCaption(caption, glyph, hoods)
                        : VoteCardPictogramItem.OfStickers(new List<VoteCardSticker> { new(null, portraitKey, VoteCardStickerOutline.Party, false) }, caption);
                }
                var stickers = new List<VoteCardSticker>(ids.Count);
                // Each id gets its sticker from the same Context, so outline and lethal marks
                // follow the current state; lethalAmount is null for anything Effect does not
                // treat as harmful.
                foreach (var id in ids) stickers.Add(c.Sticker(id, lethalAmount));
                return VoteCardPictogramItem.OfStickers(stickers, caption);
            }
        }

        /// <summary>The per-card reading of the current face, built once per Compose: the
        /// state it resolves ids against, the card and its face.</summary>
        private sealed class Context
        {
            readonly VoteCombatHostViewState state;
            readonly VoteCardFace face;
            readonly IVoteCombatText text;
            /// <summary>
            /// The target key produced by the card's own target rule. Only a line naming this key
            /// draws the ids the face has already chosen.
            /// </summary>
            readonly string cardTargetKey;

            public Context(VoteCombatHostViewState state, DealtCard card, VoteCardFace face, IVoteCombatText text)
            {
                this.state = state; Card = card; this.face = face; this.text = text;
                // Whether the card is actor-led changes which target key its rule yields.
                var actorLed = VoteCardFaceComposer.IsActorLed(card.Def);
                cardTargetKey = VoteCardTargetKeys.ForTargetRule(card.Def.Target, card.Side, actorLed);
                // The seat count is the number of vote circles the renderer builds for this card.
                VoteSlots = VoteCardViewBuilder.BuildCircles(state, card, state.TallyOf(card.CardId), out _).Count;
            }

            public DealtCard Card { get; }
            /// <summary>
            /// Feeds every Voters recipient, so the number of voter hoods matches the number of
            /// vote circles.
            /// </summary>
            public int VoteSlots { get; }
            /// <summary>
            /// Without a text service the raw key is returned, so captions and labels still show
            /// something.
            /// </summary>
            public string Text(string key) => text != null ? text.Format(key) : key;
            /// <summary>The unit word for a key, or null without one.</summary>
            public string Unit(string unitKey) => string.IsNullOrEmpty(unitKey) ? null : Text(unitKey);
            public string Stat(CharacterStat stat) => text != null ? text.StatName(stat) : stat.ToString();
            public string Action(string actionId) => text != null ? text.ActionName(actionId) : actionId;
            /// <summary>
            /// Null when the line has no note key; without a text service the note key itself is
            /// shown.
            /// </summary>
            public string Note(VoteCardFaceLine line) => string.IsNullOrEmpty(line.NoteKey) ? null
                : text != null ? VoteCardDescriptionRenderer.NoteText(text, line) : line.NoteKey;
            /// <summary>
            /// Maps a target key to its scope key and formats that. When no scope key exists the
            /// target key itself is formatted. Only an empty key yields null.
            /// </summary>
            public string Scope(string targetKey) => string.IsNullOrEmpty(targetKey) ? null
                : Text(VoteCardFaceComposer.ScopeForTarget(targetKey) ?? targetKey);

            /// <summary>
            /// Recipient.None when the card has no actor. Party is decided by the actor's side, or
            /// by the card's side when the actor is not found in the state.
            /// </summary>
            public Recipient ActorRecipient()
            {
                var actorId = Card.ActorId;
                if (string.IsNullOrEmpty(actorId)) return Recipient.None;
                var actor = state.CombatantOf(actorId);
                return Recipient.Of(new List<string> { actorId }, null,
                    actor != null ? actor.Side == CombatSide.Player : Card.Side == CombatSide.Player);
            }

            /// <summary>
            /// Order matters. The pile, the actor and the caster keys are handled first. Then comes
            /// the card's own target key with its chosen ids. Only then does the switch resolve a
            /// key by side or by caption.
            /// </summary>
            public Recipient Resolve(string key)
            {
                if (string.IsNullOrEmpty(key)) return Recipient.None;
                if (key == "voteCombat.target.thePile") return Recipient.Pile;
                if (key == "voteCombat.target.itself") return ActorRecipient();
                // theCaster is special only on a card that requires a character. On any other card
                // the key falls through and becomes a party caption, because IsPartyKey treats
                // theCaster as party.
                if (key == "voteCombat.target.theCaster" && Card.Def.RequiresCharacter is { } owner)
                    return Recipient.OfCaster(HeroOf(owner.ToString()), VoteCombatPortraitKey.Character(owner.ToString()), Scope(key));
                var party = IsPartyKey(key);

                // Ordinal match. When the face has no chosen ids, the same key still reaches the
                // switch and resolves by side, e.g. allEnemies then draws every living enemy.
                if (string.Equals(key, cardTargetKey, StringComparison.Ordinal)
                    && face.TargetIds.Count > 0)
                    return Recipient.Of(AdmittedTargets(), Scope(key), party);

                switch (key)
                {
                    // The alive flag splits the living from the dead, so allEnemies and
                    // deadEnemies never share a combatant.
                    case "voteCombat.target.allEnemies": return Recipient.Of(Side(CombatSide.Enemy, true), Scope(key), false);
                    case "voteCombat.target.allPlayers":
                    case "voteCombat.target.allAllies": return Recipient.Of(Side(CombatSide.Player, true), Scope(key), true);
                    case "voteCombat.target.deadEnemies": return Recipient.Of(Side(CombatSide.Enemy, false), Scope(key), false);
                    case "voteCombat.target.deadAllies": return Recipient.Of(Side(CombatSide.Player, false), Scope(key), party: true);
                    case "voteCombat.target.eachVoter": return Recipient.Voters(Scope(key), false, VoteSlots);
                    case "voteCombat.target.theVoter": return Recipient.Voters(Scope(key), true, VoteSlots);
                    // Both keys draw a caption with the fallen-ally glyph and no stickers, so no
                    // particular dead ally is named.
                    case "voteCombat.target.aDeadAlly":
                    case "voteCombat.target.theRichestDeadAlly": return Recipient.FallenAlly(Scope(key));
                    // Any other key becomes a caption only; its party flag comes from the wording
                    // of the key.
                    default: return Recipient.Caption(Scope(key), party);
                }
            }

            /// <summary>The face's target ids the card admits; ids unknown to the state are kept.</summary>
            private List<string> AdmittedTargets()
            {
                var ids = new List<string>(face.TargetIds.Count);
                foreach (var id in face.TargetIds)
                {
                    var target = state.CombatantOf(id);
                    // An id missing from the state is kept. Sticker later treats it as alive and
                    // takes its outline from the card's side.
                    if (target == null || Card.Def.Admits(target)) ids.Add(id);
                }
                return ids;
            }

            /// <summary>
            /// Returns the first living, human, player-side combatant whose character id matches
            /// exactly. Null sends OfCaster to the class portrait form.
            /// </summary>
            string HeroOf(string characterId)
            {
                foreach (var c in state.Combatants)
                    if (c != null && c.Side == CombatSide.Player && c.IsAlive && c.IsHuman
                        && string.Equals(c.CharacterId, characterId, StringComparison.Ordinal))
                        return c.Id;
                return null;
            }

            /// <summary>
            /// Follows the order of state.Combatants. SameRecipients compares ids in that order, so
            /// two lines that resolve to the same side produce equal recipients.
            /// </summary>
            List<string> Side(CombatSide side, bool alive)
            {
                var ids = new List<string>();
                foreach (var c in state.Combatants)
                    if (c != null && c.Side == side && c.IsAlive == alive) ids.Add(c.Id);
                return ids;
            }

            /// <summary>
            /// The outline is Fallen for a known dead combatant, Foe for a living enemy and Party
            /// otherwise. An unknown id counts as alive and is outlined Foe on a player card and
            /// Party on an enemy card.
            /// </summary>
            public VoteCardSticker Sticker(string id, int? lethalAmount)
            {
                var combatant = state.CombatantOf(id);
                var alive = combatant == null || combatant.IsAlive;
                var outline = !alive ? VoteCardStickerOutline.Fallen
                    : combatant != null && combatant.Side == CombatSide.Enemy ? VoteCardStickerOutline.Foe
                    : VoteCardStickerOutline.Party;
                if (combatant == null && alive)
                    outline = Card.Side == CombatSide.Player ? VoteCardStickerOutline.Foe : VoteCardStickerOutline.Party;
                // Lethal only for a known living combatant whose Hp is between 1 and the amount.
                // With an amount of 5, Hp 4 is marked and Hp 6 is not.
                var lethal = alive && combatant != null && lethalAmount.HasValue
                    && combatant.Hp > 0 && combatant.Hp <= lethalAmount.Value;
                return new VoteCardSticker(id, VoteCardViewBuilder.PortraitFor(state, id), outline, lethal);
            }

            /// <summary>Reads the recipient key: voters, the caster and keys naming players or
            /// allies are the party; everyone else is not.</summary>
            static bool IsPartyKey(string key)
            {
                // Voter and caster keys are party, and everyone is not, whatever their wording.
                if (key == "voteCombat.target.eachVoter" || key == "voteCombat.target.theVoter" || key == "voteCombat.target.theCaster")
                    return true;
                if (key == "voteCombat.target.everyone") return false;
                // Strips the target prefix and then looks for case-sensitive substrings.
                // allPlayers matches Player and aDeadAlly matches Ally. allAllies matches only
                // through the Allies check, because Allies does not contain Ally. allEnemies
                // matches nothing and is not party.
                var role = key.StartsWith("voteCombat.target.", StringComparison.Ordinal)
                    ? key.Substring("voteCombat.target.".Length) : key;
                return role.IndexOf("Player", StringComparison.Ordinal) >= 0
                    || role.IndexOf("Ally", StringComparison.Ordinal) >= 0
                    || role.IndexOf("Allies", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>
        /// Anchored and digits only. Group 1 is an optional multiplier before ×, group 2 the die
        /// count, group 3 the faces and group 4 an optional plus bonus.
        /// </summary>
        static readonly Regex DiceNotation = new(@"^(?:(\d+)×)?(\d+)d(\d+)(?:\+(\d+))?$", RegexOptions.CultureInvariant);

        public static VoteCardPictogram Compose(VoteCombatHostViewState state, DealtCard card, VoteCardFace face, IVoteCombatText text)
        {
            // A missing card or face yields the empty pictogram. A missing state is replaced by
            // the empty view state, so Context never sees null.
            if (card == null || face == null) return VoteCardPictogram.Empty;
            state = state ?? VoteCombatHostViewState.Empty;

            var c = new Context(state, card, face, text);
            var rows = new List<VoteCardPictogramRow>(2);
            foreach (var line in face.Lines)
            {
                // At most two rows, taken in face order; lines after the second row are never read
                // and a null row takes no place.
                if (rows.Count >= 2) break;
                var row = RowFor(c, line);
                if (row != null) rows.Add(row);
            }

            // The merge runs before mirroring, so TryMerge always compares rows in their
            // unmirrored direction.
            if (rows.Count == 2 && TryMerge(rows[0], rows[1], out var merged))
            {
                rows.Clear();
                rows.Add(merged);
            }

            // An enemy card is played from the enemy side toward the players, so its rows
            // read mirrored.
            if (card.Side == CombatSide.Enemy)
                for (int i = 0; i < rows.Count; i++) rows[i] = rows[i].Mirrored();

            return new VoteCardPictogram(rows, CornerPortraitKey(state, card));
        }

        /// <summary>The corner portrait key for this card: the actor's portrait when the face is
        /// actor-led, else the portrait of the class the card belongs to.</summary>
        public static string CornerPortraitKey(VoteCombatHostViewState state, DealtCard card)
        {
            // A null card or definition yields no portrait.
            var def = card?.Def;
            if (def == null) return null;
            if (VoteCardFaceComposer.IsActorLed(def) && !string.IsNullOrEmpty(card.ActorId))
            {
                var actor = VoteCardViewBuilder.PortraitFor(state, card.ActorId);
                // The portrait key "empty" is turned into null.
                return actor != "empty" ? actor : null;
            }
            return def.RequiresCharacter is { } owner ? VoteCombatPortraitKey.Character(owner.ToString()) : null;
        }

        /// <summary>Two rows with the same arrow and the same recipients, each with a single
        /// square on the left and no arrow label, share one grid line.</summary>
        public static bool TryMerge(VoteCardPictogramRow first, VoteCardPictogramRow second, out VoteCardPictogramRow merged)
        {
            // Example: two rows whose Ownership arrow points right toward the same caption, each
            // with one square, merge into one row holding both squares. A player card's Red rows
            // never merge, because Effect flips them and sets ArrowPointsLeft.
            merged = null;
            if (first == null || second == null) return false;
            if (first.Arrow == VoteCardPictogramArrow.None || first.Arrow != second.Arrow) return false;
            if (first.ArrowPointsLeft || second.ArrowPointsLeft || first.ArrowLabel != null || second.ArrowLabel != null) return false;
            if (first.Left.Kind != VoteCardPictogramItemKind.Square || second.Left.Kind != VoteCardPictogramItemKind.Square) return false;
            if (first.Left.Second != null || second.Left.Second != null) return false;
            if (!SameRecipients(first.Right, second.Right)) return false;
            // The merged row takes the first row's recipient item, so its sticker outlines and
            // lethal marks win.
            merged = new VoteCardPictogramRow(VoteCardPictogramItem.OfSquares(first.Left.Square, second.Left.Square),
                first.Arrow, false, first.Right);
            return true;
        }

        /// <summary>Equal recipients: the same combatant ids in the same order, the same
        /// caption, or both the loot pile.</summary>
        static bool SameRecipients(VoteCardPictogramItem a, VoteCardPictogramItem b)
        {
            // Different kinds never match. Stickers compare combatant ids only, in order, and
            // ignore outline and lethal flags.
            if (a == null || b == null || a.Kind != b.Kind) return false;
            switch (a.Kind)
            {
                case VoteCardPictogramItemKind.Stickers:
                    if (a.Stickers.Count != b.Stickers.Count) return false;
                    for (int i = 0; i < a.Stickers.Count; i++)
                        if (!string.Equals(a.Stickers[i].CombatantId, b.Stickers[i].CombatantId, StringComparison.Ordinal)) return false;
                    return true;
                case VoteCardPictogramItemKind.Caption:
                    // Captions must match in glyph, hood count and text, so an each-voter caption
                    // and a single-voter caption never merge.
                    return a.Glyph == b.Glyph && a.Hoods == b.Hoods && string.Equals(a.Caption, b.Caption, StringComparison.Ordinal);
                case VoteCardPictogramItemKind.LootPile:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The item a target key resolves to on this card's face.</summary>
        internal static VoteCardPictogramItem RecipientOf(VoteCombatHostViewState state, DealtCard card, VoteCardFace face, IVoteCombatText text, string targetKey)
        {
            // Without a card definition or a face the result is the empty item.
            if (card?.Def == null || face == null) return VoteCardPictogramItem.None;
            var c = new Context(state ?? VoteCombatHostViewState.Empty, card, face, text);
            var recipient = c.Resolve(targetKey);
            // No lethal amount is passed, so no sticker from this path is marked lethal.
            return recipient.Item(c, null);
        }

        static VoteCardPictogramRow RowFor(Context c, VoteCardFaceLine line)
        {
            // These origin keys are checked before any target is resolved, so their line's target
            // key is ignored.
            switch (line.OriginKey)
            {
                // Flee, enemiesFlee and nothing draw a single icon square with no arrow and no
                // recipient.
                case "voteCombat.desc.flee": return Single(new VoteCardSquare(VoteCardSquareContent.Icon, null, null, VoteCardSquareInk.Plain, icon: VoteCardFaceIcon.Run));
                case "voteCombat.desc.enemiesFlee": return Single(new VoteCardSquare(VoteCardSquareContent.Icon, null, null, VoteCardSquareInk.Plain, icon: VoteCardFaceIcon.Run));
                case "voteCombat.desc.nothing": return Single(new VoteCardSquare(VoteCardSquareContent.Icon, null, null, VoteCardSquareInk.Plain, icon: VoteCardFaceIcon.Sparkle));
                case "voteCombat.desc.gold":
                case "voteCombat.desc.goldToPile": case "voteCombat.desc.lootPile":
                case "voteCombat.desc.lootPileAll": case "voteCombat.desc.plunder":
                case "voteCombat.desc.stealFrom": case "voteCombat.desc.stealAllFrom": case "voteCombat.desc.eachVoterGives":
                case "voteCombat.desc.purseToPile": case "voteCombat.desc.lootBody": return GoldRow(c, line);
                case "voteCombat.desc.selfSacrifice":
                    // A skull toward all voters. It is harmful and the voters are party, so Effect
                    // draws a Yellow arrow.
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Icon, null, c.Text("voteCombat.square.kill"), VoteCardSquareInk.Damage,
                        icon: VoteCardFaceIcon.Skull), VoteCardPictogramComposer.Recipient.Voters(c.Scope("voteCombat.target.eachVoter"), false, c.VoteSlots), harmful: true);
                case "voteCombat.desc.minRollKillsVoters":
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Icon, null, c.Text("voteCombat.square.kill"), VoteCardSquareInk.Damage,
                        icon: VoteCardFaceIcon.Skull, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), VoteCardPictogramComposer.Recipient.Voters(c.Scope("voteCombat.target.eachVoter"), false, c.VoteSlots), harmful: true);
            }

            var recipient = c.Resolve(line.TargetKey);
            // Rename is always drawn as harmful. Its square takes Damage ink when the recipient is
            // party and Plain ink otherwise.
            if (line.OriginKey == "voteCombat.desc.rename")
                return Effect(c, new VoteCardSquare(VoteCardSquareContent.Icon, null, null,
                    recipient.Party ? VoteCardSquareInk.Damage : VoteCardSquareInk.Plain,
                    icon: line.Icon, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), recipient, true);
            // A line without a recipient but scoped to the voters is drawn toward the voters.
            if (recipient.IsNone && (line.ScopeKey == "voteCombat.face.scope.eachVoter" || line.ScopeKey == "voteCombat.face.scope.theVoter"))
            {
                // A voter-scoped line uses the single-voter form when its scope says theVoter or
                // the card allows only one voter.
                var single = line.ScopeKey == "voteCombat.face.scope.theVoter" || c.Card.Def.SingleVoter;
                recipient = VoteCardPictogramComposer.Recipient.Voters(
                    c.Scope(single ? "voteCombat.target.theVoter" : "voteCombat.target.eachVoter"), single, c.VoteSlots);
            }

            switch (line.Tone)
            {
                case VoteCardFaceTone.Damage:
                    // KnownAmount gives a lethal amount only for a plain positive number; dice
                    // amounts leave every sticker unmarked.
                    return Effect(c, DamageSquare(c, line, recipient), recipient, harmful: true,
                        lethalAmount: KnownAmount(line));
                case VoteCardFaceTone.Stat:
                    // Shows the value, or "?" without one, with the stat name as label. It is
                    // passed as harmful, so Effect picks a Red or Yellow arrow and lethal marks
                    // can apply.
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Count, line.Value ?? "?", line.Stat.HasValue ? c.Stat(line.Stat.Value) : null,
                        VoteCardSquareInk.Stat, line.Stat, icon: VoteCardFaceIcon.Sparkle,
                        note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), recipient, true, KnownAmount(line));
                case VoteCardFaceTone.Heal:
                    // Heals are never harmful; the heal flag gives the Sign arrow instead of
                    // Ownership.
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Count, Signed(line), c.Unit(line.UnitKey),
                        VoteCardSquareInk.Heal, icon: VoteCardFaceIcon.Sparkle,
                        note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), recipient, false, heal: true);
                case VoteCardFaceTone.Status:
                {
                    var harmful = IsHarmful(line.Status);
                    // A harmful status takes Damage ink on the party and Plain ink on foes; a
                    // beneficial one takes Status ink.
                    var ink = harmful ? (recipient.Party ? VoteCardSquareInk.Damage : VoteCardSquareInk.Plain) : VoteCardSquareInk.Status;
                    // The subject is the value followed by a space and the unit word, or null when
                    // the line has no value.
                    var subject = line.Value != null ? line.Value + " " + c.Unit(line.UnitKey) : null;
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Icon, line.Value, subject, ink,
                        icon: line.Icon, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), recipient, harmful);
                }
                default:
                {
                    // Any other tone shows the action name as label, uses Status ink and is drawn
                    // as not harmful.
                    string label = !string.IsNullOrEmpty(line.ActionId) ? c.Action(line.ActionId) : null;
                    return Effect(c, new VoteCardSquare(VoteCardSquareContent.Icon, null, label, VoteCardSquareInk.Status,
                        icon: line.Icon, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue), recipient, false);
                }
            }
        }

        /// <summary>A damage square: real dice where the notation parses, a skull for a kill
        /// without an amount, else the amount with the damage word.</summary>
        private static VoteCardSquare DamageSquare(Context c, VoteCardFaceLine line, Recipient recipient)
        {
            // Damage to the party is inked as damage; damage to anyone else is plain.
            var ink = recipient.Party ? VoteCardSquareInk.Damage : VoteCardSquareInk.Plain;
            // Real dice only when the icon is Dice and the value parses, e.g. "1d8+3" gives a D8,
            // count 1 and bonus "+3". A Dice value that does not parse falls to the count square
            // and shows its raw text.
            if (line.Icon == VoteCardFaceIcon.Dice && TryParseDice(line.Value, out var dice, out var count, out var bonus))
                return new VoteCardSquare(VoteCardSquareContent.Dice, line.Value, null, ink,
                    dice: dice, diceCount: count, diceBonus: bonus, icon: VoteCardFaceIcon.Dice,
                    note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue);
            // A skull with no amount means a kill and shows the kill label.
            if (line.Icon == VoteCardFaceIcon.Skull && line.Value == null)
                return new VoteCardSquare(VoteCardSquareContent.Icon, null, c.Text("voteCombat.square.kill"), ink,
                    icon: VoteCardFaceIcon.Skull, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue);
            return new VoteCardSquare(VoteCardSquareContent.Count, line.Value ?? "?", c.Text("voteCombat.square.damage"), ink,
                icon: VoteCardFaceIcon.Sparkle, note: c.Note(line), noteKey: line.NoteKey, noteValue: line.NoteValue);
        }

        /// <summary>One consequence: the effect square, the arrow (red or yellow for harm to
        /// foes or to the party, else a heal or neutral arrow) and who receives it.</summary>
        private static VoteCardPictogramRow Effect(Context c, VoteCardSquare square, Recipient recipient,
            bool harmful, int? lethalAmount = null, bool heal = false)
        {
            // This square-only item is reused as the left item, or as the right item when the row
            // is flipped.
            var actor = VoteCardPictogramItem.OfSquare(square);
            // With nothing to point at, the row is the square alone with no arrow.
            if (recipient.IsNone)
                return new VoteCardPictogramRow(actor, VoteCardPictogramArrow.None, false, VoteCardPictogramItem.None);

            // Harm is Yellow toward the party and Red toward anyone else. Non-harm is Sign for
            // heals and Ownership otherwise.
            var neutral = heal ? VoteCardPictogramArrow.Sign : VoteCardPictogramArrow.Ownership;
            var arrow = harmful
                ? (recipient.Party ? VoteCardPictogramArrow.Yellow : VoteCardPictogramArrow.Red)
                : neutral;
            // Only harmful rows pass the lethal amount on to stickers.
            var target = recipient.Item(c, harmful ? lethalAmount : null);
            // A player card's harm to the foes, and a benefit for the card's own class hero,
            // draw with the recipient first.
            bool playerOut = arrow == VoteCardPictogramArrow.Red
                && c.Card.Side == CombatSide.Player;
            // A benefit for the class hero built by OfCaster flips the row, putting the recipient
            // on the left with the arrow pointing left.
            bool ofCompanion = !harmful && recipient.Caster;

            // A per-head amount moves from the square onto the arrow label.
            if (!playerOut && !ofCompanion && VoteCardFaceKeys.IsPerHead(square.NoteKey) && !string.IsNullOrEmpty(square.NoteValue))
                return new VoteCardPictogramRow(
                    VoteCardPictogramItem.OfSquare(square.WithoutNote()), arrow, false, target,
                    VoteCardFaceKeys.PerHeadSign(square.NoteKey) + square.NoteValue, VoteCardFaceIcon.Coin, true);

            if (!(playerOut || ofCompanion))
                return new VoteCardPictogramRow(actor, arrow, false, target);
            return new VoteCardPictogramRow(target, arrow, true, actor);
        }

        /// <summary>
        /// A gold line: who receives the gold, who gives it, and the amount on the arrow.
        /// </summary>
        private static VoteCardPictogramRow GoldRow(Context c, VoteCardFaceLine line)
        {
            // The line's own recipient. Which side it lands on depends on the origin key below.
            var recipient = c.Resolve(line.TargetKey);
            // The voters are one hood or one per vote circle, depending on whether the card allows
            // a single voter.
            var voters = VoteCardPictogramComposer.Recipient.Voters(
                c.Scope(c.Card.Def.SingleVoter ? "voteCombat.target.theVoter" : "voteCombat.target.eachVoter"), c.Card.Def.SingleVoter, c.VoteSlots);
            var caster = c.ActorRecipient();
            var all = c.Text("voteCombat.square.all");
            // May be null; Gold shows "?" for a missing amount.
            var amount = line.Value;
            switch (line.OriginKey)
            {
                case "voteCombat.desc.stealFrom":
                case "voteCombat.desc.stealAllFrom":
                    // On an enemy or companion card the actor takes the gold, else the voters do.
                    var thief = c.Card.Side == CombatSide.Enemy || c.Card.Def.Kind == CardKind.Companion ? caster : voters;
                    return Gold(c, thief, recipient, line.OriginKey == "voteCombat.desc.stealAllFrom" ? all : amount);
                case "voteCombat.desc.lootPile":
                    // With no resolved recipient, the voters take the pile's gold.
                    return Gold(c, recipient.IsNone ? voters : recipient, VoteCardPictogramComposer.Recipient.Pile, amount);
                case "voteCombat.desc.lootPileAll":
                    return Gold(c, recipient.IsNone ? voters : recipient, VoteCardPictogramComposer.Recipient.Pile, all);
                case "voteCombat.desc.plunder":
                    return Gold(c, voters, VoteCardPictogramComposer.Recipient.Pile, all);
                case "voteCombat.desc.eachVoterGives":
                    // The recipient is on the left and the voters on the right.
                    return Gold(c, recipient, voters, amount);
                case "voteCombat.desc.purseToPile":
                    // On an enemy card the actor's purse goes to the pile, else the voters'.
                    return Gold(c, VoteCardPictogramComposer.Recipient.Pile,
                        c.Card.Side == CombatSide.Enemy ? caster : voters, all);
                case "voteCombat.desc.goldToPile":
                    // On a player card the gold comes from all enemies.
                    return Gold(c, VoteCardPictogramComposer.Recipient.Pile,
                        c.Card.Side == CombatSide.Player ? c.Resolve("voteCombat.target.allEnemies") : VoteCardPictogramComposer.Recipient.None, amount);
                // Voters on the left and the looted recipient on the right, with a Yellow
                // left-pointing arrow, the "all" label and a chest icon instead of a coin.
                case "voteCombat.desc.lootBody":
                    return new VoteCardPictogramRow(voters.Item(c, null), VoteCardPictogramArrow.Yellow, true, recipient.Item(c, null),
                        all, VoteCardFaceIcon.Chest);
            }
            // Only the plain gold origin reaches this point. A thePile target resolves to Pile as
            // receiver, with the voters on the right. Otherwise a loot card puts the pile on the
            // right and any other card puts nothing there; an unresolved receiver becomes the
            // voters.
            var gainer = line.TargetKey == "voteCombat.target.thePile" ? voters
                : c.Card.Def.Kind == CardKind.Loot ? VoteCardPictogramComposer.Recipient.Pile : VoteCardPictogramComposer.Recipient.None;
            return Gold(c, recipient.IsNone ? voters : recipient, gainer, amount);
        }

        /// <summary>
        /// The receiver is on the left and the giver on the right of a Yellow arrow that points
        /// left, with the amount, or "?", on a coin label.
        /// </summary>
        private static VoteCardPictogramRow Gold(Context c, Recipient receiver, Recipient giver, string amount)
            => new VoteCardPictogramRow(receiver.Item(c, null), VoteCardPictogramArrow.Yellow, true, giver.Item(c, null),
                string.IsNullOrEmpty(amount) ? "?" : amount, VoteCardFaceIcon.Coin);

        /// <summary>
        /// A square with no arrow and an empty right side.
        /// </summary>
        private static VoteCardPictogramRow Single(VoteCardSquare square)
            => new VoteCardPictogramRow(VoteCardPictogramItem.OfSquare(square), VoteCardPictogramArrow.None, false, VoteCardPictogramItem.None);

        /// <summary>
        /// Reads dice notation such as "2d6", "1d8+3" or "2×1d8" into a die type, a count
        /// and a bonus label; notation with a die the set lacks does not parse.
        /// </summary>
        public static bool TryParseDice(string notation, out DiceType dice, out int count, out string bonus)
        {
            // Failure still leaves D20, a count of 1 and no bonus in the outputs.
            dice = DiceType.D20; count = 1; bonus = null;
            if (string.IsNullOrEmpty(notation)) return false;
            var match = DiceNotation.Match(notation);
            if (!match.Success) return false;
            // The face count must belong to a known die type, so for example "1d7" fails unless
            // some DiceType has seven faces.
            if (!TryDiceType(int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture), out dice)) return false;
            count = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // A plus bonus takes precedence. For "2×1d8+3" the bonus is "+3" and the multiplier is
            // dropped, while "2×1d8" gives "×2".
            if (match.Groups[4].Success) bonus = "+" + match.Groups[4].Value;
            else if (match.Groups[1].Success) bonus = "×" + match.Groups[1].Value;
            // A zero count such as "0d6" matches the pattern but reports failure, with count
            // already set to 0.
            return count >= 1;
        }

        private static bool TryDiceType(int faces, out DiceType dice)
        {
            // Takes the first die type whose face count matches.
            foreach (DiceType d in Enum.GetValues(typeof(DiceType)))
                if (DiceFaces.Of(d) == faces) { dice = d; return true; }
            dice = DiceType.D20; return false;
        }

        /// <summary>
        /// The amount when it is a positive whole number known before any roll; dice
        /// amounts stay unknown.
        /// </summary>
        private static int? KnownAmount(VoteCardFaceLine line)
            => line.Icon != VoteCardFaceIcon.Dice && int.TryParse(line.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v > 0 ? (int?)v : null;

        /// <summary>
        /// A plus sign is added only when the line asks for it and the value is known, so a missing
        /// value stays "?".
        /// </summary>
        private static string Signed(VoteCardFaceLine line)
        {
            string v = line.Value ?? "?";
            return line.Plus && v != "?" ? "+" + v : v;
        }

        /// <summary>
        /// A status is harmful unless it is one of the beneficial ones: shielded,
        /// strengthened, invincible, protecting, protected, invisible.
        /// </summary>
        public static bool IsHarmful(StatusAilmentType? status)
        {
            // A null status is checked as the enum's default value. Any status outside the six
            // listed here, including ones added later, counts as harmful.
            switch (status.GetValueOrDefault())
            {
                case StatusAilmentType.Shielded:
                case StatusAilmentType.Strengthened:
                case StatusAilmentType.Invincible:
                case StatusAilmentType.Protecting:
                case StatusAilmentType.Protected:
                case StatusAilmentType.Invisible:
                    return false;
                default:
                    return true;
            }
        }
    }
}
