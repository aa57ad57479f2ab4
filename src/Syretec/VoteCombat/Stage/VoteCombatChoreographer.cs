using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;
using Syretec.VoteCombat.Host;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Stages resolved combat beats in the arena: cards, blocks, fizzles, deaths, revivals,
    /// flight and endings. The rules only meet this class through the impact callback, which
    /// runs at most once per beat and is dropped when its guard no longer passes.
    /// </summary>
    public sealed class VoteCombatChoreographer
    {
        public const string ShieldVfxKey = "Dungeon/VFX_Shield_Blue";
        public const string CoinLandVfxKey = "Dungeon/VFX_Chest_Open_GoldCoins";
        public const string HealVfxKey = "Dungeon/VFX_Heal_Cast";

        /// <summary>VFX the loaders must have at the ready before the curtain rises.</summary>
        public static readonly IReadOnlyList<string> VfxKeys = new[]
        {
            CoinLandVfxKey,
            "Dungeon/VFX_Ground_SmokePuffs",
            "Dungeon/VFX_Smoke_Explosion",
        };

        /// <summary>The soft light pool under a revived combatant.</summary>
        public static readonly Vector2 RevivePoolSize = new Vector2(2.8f, 2f);
        public static readonly Color RevivePoolColor = new Color(1.75f, 1.56f, 1.12f, 1f);

        /// <summary>How far the revival's rising stars drift sideways and upward.</summary>
        public static readonly Vector2 ReviveRisingSpan = new Vector2(1.95f, 3.3f);

        /// <summary>The response a blocker plays to defend.</summary>
        public const string DefendResponse = "action.defend";

        /// <summary>The attack clip a blocker falls back to when it has no defend response.</summary>
        public const string DefendActionId = "Defend";

        public const float ReviveColumnWidth = 1.8f;
        public const float ReviveColumnHeight = 5.5f;
        public const int ReviveRisingStars = 4;
        public const float ReviveRisingStarSize = 0.26f;
        public const float ReviveRisingStarAlpha = 0.85f;
        public const float ReviveSparkleClearance = 0.72f;
        public const int ReviveFootStars = 3;
        public const int ReviveSparkles = 5;
        public const float ReviveSparkleSize = 0.3f;
        public const float ReviveHopHeight = 0.22f;
        public const float ReviveHopSeconds = 0.36f;
        public const int VictorySparkles = 12;
        public const float VictorySparkleSize = 0.34f;
        public const float VictoryHopHeight = 0.2f;
        public const float VictoryHopStagger = 0.08f;

        /// <summary>At most this many teammates join a strike beyond the focal pair.</summary>
        public const int MaxFlankers = 1;

        /// <summary>How far a flanker steps out to the side of the file ahead of them, in arena meters.</summary>
        public const float FlankAcross = 1.9f;

        /// <summary>How far a flanker steps back from that file: a second line, not a single-file column.</summary>
        public const float FlankBack = 0.55f;

        /// <summary>Extra sideways spacing when a wide body is involved.</summary>
        public const float WideFlankExtra = 0.55f;

        /// <summary>Slack added to a loot grab's float hold beyond the coins' flight.</summary>
        public const float GoldFloatHoldSlackSeconds = 0.5f;

        /// <summary>The response a cheering combatant plays.</summary>
        public const string CheerResponse = "reaction.buffed";

        const string CheerTweenId = "VoteCombatCheer";
        const int StrikeRunSpeed = 5;
        readonly VoteCombatStageContext context;
        readonly VoteCombatStageMarkers markers;
        public VoteCombatStageMarkers Markers => markers;
        public event Action<string, Vector3> VfxRequested;
        public event Action<string, GameObject> VfxSpawned;
        public event Action<GameObject> CoinsInFlight;
        public int ShieldsSpawned { get; private set; }
        public int CheersPlayed { get; private set; }

        /// <summary>Why the last impact never ran (null after one that did).</summary>
        public string LastImpactDropReason { get; private set; }

        /// <summary>The choreography the last card's strike resolved to.</summary>
        public VoteCombatChoreographyChoice LastChoreography { get; private set; }

        bool Up => context.IsUp.Invoke();

        public VoteCombatChoreographer(VoteCombatStageContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            markers = new VoteCombatStageMarkers(context);
        }

        #region Entrance

        /// <summary>The combat rises: every standing rig plays its combat-begin reaction, then the intro and overview shots.</summary>
        public IEnumerator PlayIntro()
        {
            if (!Up) yield break;
            foreach (var visual in context.Rigs.AllVisuals())
            {
                // Downed rigs keep the ground: no battle opening over a corpse.
                if (!(visual.IsInDownedPose)) visual.Representation?.responseHandler?.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_COMBAT_BEGIN);
            }
            var intro = VoteCombatShotPlanner.Intro();
            context.Cut(intro, 0f);
            yield return new WaitForSecondsRealtime(intro.DurationSeconds);
            if (!Up) yield break;

            context.Cut(VoteCombatShotPlanner.Overview(), 0f);
            yield return new WaitForSeconds(context.Scaled(0.5f));
        }

        #endregion

        #region Turns

        /// <summary>A new turn: the audience returns and the camera goes back to the overview.</summary>
        public IEnumerator PlayNewTurn(int turn)
        {
            if (!Up) yield break;

            // Coming out of an execution hold, the audience fades back in and the cut eases over.
            var fromHold = context.ExecutionHold;
            context.FadeInAudience(fromHold ? context.Scaled(1f) : 0f);
            context.Cut(
                VoteCombatShotPlanner.Overview(),
                fromHold ? 0.8f : 0f);

            yield return new WaitForSeconds(context.Scaled(0.25f));
        }

        /// <summary>The execution phase begins: cut to the execution shot, holding a beat when asked to.</summary>
        public IEnumerator PlayExecutionStart()
        {
            if (!Up) yield break;

            context.Cut(VoteCombatShotPlanner.ForExecution(), 1f);

            if (context.ExecutionHold)
            {
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        #endregion

        #region Cards

        /// <summary>
        /// One accepted play: the audience fades, cheering teammates hop, the staged file walks
        /// out, the actor turns to its aim and plays its choreography with the impact on its beat,
        /// then everyone walks home and the audience returns.
        /// </summary>
        public IEnumerator PlayCard(CardPlayRequest request,
                                    Func<IEnumerator> impact,
                                    Func<bool> stillValid,
                                    Func<IEnumerator> afterImpact = null)
        {
            if (request == null) yield break;

            var token = request.ActorId;
            // The guard captures the stage epoch now and reads the actor's epoch lazily, so an
            // actor that changed epoch between planning and impact fails the guard instead of
            // landing a stale hit.
            var guard = new VoteCombatImpactGuard(
                context.Epoch,
                () => context.Registry.EpochOf(token),
                stillValid);
            // One gate is shared by every path below (no stage, actor fell, default response,
            // action choreography), so whichever path reaches the impact first consumes it and the
            // rest do nothing.
            var gate = new ImpactGate(this, guard, impact);

            var cues = VoteCombatStageCues.ForCard(request);
            // Without a stage the beat still resolves: cues play, the gated impact runs, and the
            // tail follows, so the rules never depend on whether anything was drawn.
            if (!Up)
            {
                context.PlayCues(cues);
                yield return gate.Run();
                // The tail rides with the impact even without a stage.
                yield return Tail(afterImpact);
                yield break;
            }

            var targets = LiveIds(request.TargetIds);
            var recipients = new List<string>(targets);
            foreach (string id in LiveIds(request.AffectedIds))
            {
                if (!recipients.Contains(id)) recipients.Add(id);
            }

            // Staging is planned before the audience fades, using only targets that still have a
            // rig; a stillValid that already fails makes PlanStep return null and the card plays
            // from home.
            var stagedIn = StageCard(token, targets, stillValid);

            // Everyone not involved in the card fades out before the strike.
            yield return FadeOutAudience(InTheCard(token, recipients, request.CheeringVoterIds));

            markers.Show(token, recipients);
            context.PlayCues(cues);

            // Each cheering teammate hops in turn, staggered so the cheers read separately.
            foreach (var cheerer in request.CheeringVoterIds)
            {
                // The actor and ghosts never cheer for the actor's own card; downed or missing
                // rigs are skipped before the counter is bumped.
                if (cheerer == token || context.Registry.IsGhost(cheerer)) continue;
                var cheererVisual = context.Rigs.VisualOf(cheerer);
                if (cheererVisual == null || cheererVisual.IsInDownedPose) continue;
                Cheer(cheererVisual);
            CheersPlayed++;

                yield return new WaitForSecondsRealtime(VictoryHopStagger);
            }

            // The file walks out first; the strike runs once everyone is set.
            var steps = stagedIn.Steps;
            yield return StepAll(steps, toSpot: true);
            FaceTheDuel(stagedIn, token);
            var visual = ActorRig(token);
            if (visual == null)
            {
                // The actor fell while walking out: the impact still lands.
                yield return gate.Run();
            }
            else
            {
                const string momentumDefaultResponse = "action.attack.default";
                var aim = AimPoint(request);
                visual.SetFacingDirectionTowardsTargetPosition(aim);
                yield return Model3DCharacterRepresentation.WaitUntilYawSettled(visual.Representation);

                // The actor may have dropped while turning: re-check before performing.
                visual = ActorRig(token);
                if (visual == null)
                {
                    yield return gate.Run();
                }
                else
                {
                    var choice = ChooseChoreography(request, visual);
                    LastChoreography = choice;
                    // A default-kind choice with a response other than the momentum attack plays
                    // as a response with fixed delays; the momentum attack and every non-default
                    // choice go through the action choreography, which calls the gate on its own
                    // impact frame.
                    if (choice.IsKindDefault &&
                        choice.DefaultResponse != momentumDefaultResponse)
                    {
                        yield return PlayDefaultResponse(visual, choice.DefaultResponse, gate, request);
                    }
                    else
                    {
                        yield return visual.PlayActionChoreography(choice.ActionId, gate.Run, () => BuildTargets(request));
                    }
                }
            }

            yield return new WaitForSeconds(context.Scaled(0.35f));

            markers.Clear();
            // The tail runs before the walk home and before the Up check, so it is never skipped
            // because the stage went down.
            yield return Tail(afterImpact);
            if (!Up) yield break;

            yield return ReturnHome(stagedIn);
            FaceOtherLine(token);
            // Every stepped combatant, not only the actor, turns back to face the other line;
            // FaceOtherLine ignores downed or missing rigs.
            foreach (var step in steps)
            {
                FaceOtherLine(step.CombatantId);
            }

            yield return FadeInAudience();
        }

        #endregion

        #region Blocked enemy acts

        /// <summary>An enemy's attack struck and the blockers held it off.</summary>
        /// <remarks>The file steps out, each blocker defends and raises a shield, the enemy reels,</remarks>
        /// <remarks>then everyone walks home and the audience returns.</remarks>
        public IEnumerator PlayBlocked(BlockedBeat beat)
        {
            if (beat == null) yield break;

            // Without a stage, the sound owns the beat on its own.
            var cues = VoteCombatStageCues.ForBlocked(beat);
            if (!Up)
            {
                context.PlayCues(cues);
                yield break;
            }

            var blockers = LiveIds(beat.BlockerIds);
            var staged = StageBlock(beat.EnemyActorId, blockers);
            yield return FadeOutAudience(InTheCard(beat.EnemyActorId, blockers, cheeringVoterIds: null));

            // Blocks show no target markers: the empty list marks only the enemy.
            markers.Show(beat.EnemyActorId, new string[0]);
            yield return StepAll(staged.Steps, toSpot: true);
            if (!Up) yield break;
            FaceTheDuel(staged, beat.EnemyActorId);

            // Each blocker turns to the enemy and defends through its own response, falling back
            // to the defend clip, then raises a shield.
            var enemyVisual = context.Rigs.VisualOf(beat.EnemyActorId);
            // With no enemy rig, shields and facing aim at the arena center instead.
            Vector3 enemyPosition = enemyVisual != null
                ? enemyVisual.transform.position
                : context.ArenaCenter;
            foreach (var id in blockers)
            {
                var blocker = context.Rigs.VisualOf(id);
                if (blocker == null) continue;
                blocker.SetFacingDirectionTowardsTargetPosition(enemyPosition);
                var blockResponses = blocker.Representation != null
                    ? blocker.Representation.responseHandler
                    : null;
                // ActivateResponse returning false means the rig has no defend response, so the
                // attack clip named by DefendActionId plays instead.
                if (blockResponses == null || !blockResponses.ActivateResponse(DefendResponse))
                {
                    blocker.PlayAttack(DefendActionId);
                }

                RaiseShield(blocker, enemyPosition);
                ShieldsSpawned++;
                yield return new WaitForSecondsRealtime(0.06f);
            }

            yield return new WaitForSeconds(context.Scaled(0.25f));
            if (!Up) yield break;

            // The enemy reels from the refused strike.
            enemyVisual = context.Rigs.VisualOf(beat.EnemyActorId);
            if (enemyVisual != null && !enemyVisual.IsInDownedPose)
            {
                enemyVisual.Representation?.responseHandler?.ActivateResponse(
                    CharacterRepresentation.RESPONSE_REACTION_HURT,
                    0.3f);
            }

            context.PlayCues(cues);

            if (beat.WholePartyBlocked)
            {
                // The whole party held it off: a brief screen flash.
                GridScreenFlash.Play(
                    new Color(1f, 0.95f, 0.85f, 0.12f),
                    0.3f);
            }

            if (!string.IsNullOrEmpty(beat.FloatText))
            {
                VoteCombatStageFloats.Show(context, beat.EnemyActorId, beat.FloatText, StageFloatStyle.Blocked);
            }

            // Fires only on the staged path; the no-stage branch above returns before this.
            BlockLanded?.Invoke();
            yield return new WaitForSeconds(context.Scaled(0.9f));
            markers.Clear();

            if (!Up) yield break;
            foreach (var id in blockers)
            {
                FaceOtherLine(id);
            }

            yield return ReturnHome(staged);
            FaceOtherLine(beat.EnemyActorId);
            foreach (var step in staged.Steps)
            {
                FaceOtherLine(step.CombatantId);
            }

            yield return FadeInAudience();
        }

        /// <summary>A block landed on stage. Not fired for a blocked beat played without a stage.</summary>
        public event Action BlockLanded;

        /// <summary>A combatant rose from its ghost form.</summary>
        public event Action<string> ReviveRose;

        #endregion
        #region Fizzles and impossibilities

        /// <summary>A planned card that fizzled: its reason floats over the actor, or over its last known mark.</summary>
        public IEnumerator PlayFizzle(string cardId, string actorId, string reasonText)
        {
            // The fizzle cue always plays, even with no stage or no reason text.
            context.PlayCues(VoteCombatStageCues.ForFizzle());
            if (!Up || string.IsNullOrEmpty(reasonText)) yield break;

            // Show returns false when the actor has no rig to float over; then the float goes to
            // the actor's last known mark, else the arena center, lifted 1.4 m.
            if (!VoteCombatStageFloats.Show(context, actorId, reasonText, StageFloatStyle.Fizzled))
            {
                var seat = context.Registry.LastKnownMarkOf(actorId);
                var anchor = seat != null
                    ? context.SeatToWorld(seat.Value)
                    : context.ArenaCenter;
                VoteCombatStageFloats.ShowAt(
                    anchor + Vector3.up * 1.4f,
                    reasonText,
                    StageFloatStyle.Fizzled,
                    context.FloatScale,
                    VoteCombatStageFloats.CameraOf(context));
            }

            yield return new WaitForSeconds(context.Scaled(0.6f));
        }

        #endregion

        #region Death and revival

        /// <summary>A death: the rig falls, coins fly to the pile, a human turns into a ghost and a monster vanishes.</summary>
        public IEnumerator PlayDeath(DeathBeat beat)
        {
            if (beat == null) yield break;

            // The pile is read before it is replaced, so the cues can compare before and after to
            // decide whether a loot tinkle belongs.
            var pileBeforeBeat = context.ShownPile;
            var cues = VoteCombatStageCues.ForDeath(beat, pileBeforeBeat);

            // The rules already settled pile and mortality before this step.
            bool pileGrows = Contains(cues, VoteCombatSfxCue.LootTinkle);
            // The shown pile is updated up front, so even an early return leaves the displayed
            // total matching the rules.
            if (beat.PileAfter != null) context.ShownPile = beat.PileAfter;

            if (!Up)
            {
                context.PlayCues(cues);
                yield break;
            }

            var visual = context.Rigs.VisualOf(beat.CombatantId);
            // No rig means nothing to animate: the pile is applied directly and the cues still
            // play.
            if (visual == null)
            {
                ApplyPile(beat.PileAfter, animate: true);
                context.PlayCues(cues);
                yield break;
            }

            // A rig already lying down is not knocked down twice.
            if (!(visual.IsInDownedPose))
            {
                visual.PlayDeath();
            }

            var ground = new Vector3(
                visual.transform.position.x,
                0f,
                visual.transform.position.z);
            // Coins leave from 30% of the way between the feet and the floating text, around the
            // body's middle.
            var coinsFrom = Vector3.Lerp(
                visual.transform.position,
                visual.FloatingTextPosition,
                0.3f);

            if (beat.IsHuman)
            {
                yield return new WaitForSeconds(context.Scaled(1.2f));
                if (!Up) yield break;

                if (pileGrows)
                {
                    SendCoins(coinsFrom, beat.GoldToPile);
                }

                GridCreaturePoof.Vanish(ground, 1f);
                yield return new WaitForSeconds(context.Scaled(0.35f));
                if (!Up) yield break;

                // SwapForm returns false when no ghost form was put in; then the puff is skipped
                // but the transform sound still plays.
                if (context.Rigs.SwapForm(beat.CombatantId, true, beat.GhostColor))
                {
                    // A small puff on the ghost as it takes its place.
                    var ghost = context.Rigs.VisualOf(beat.CombatantId);
                    GridCreaturePoof.Appear(ghost != null
                        ? new Vector3(ghost.transform.position.x, 0f, ghost.transform.position.z)
                        : ground, 0.8f);
                }

                context.PlayCue(VoteCombatSfxCue.GhostTransform);
                if (pileGrows)
                {
                    // Waits 0.25 s unscaled so the coins, sent 0.35 s of scaled time earlier with
                    // a 0.6 s flight, land at about the end of their flight when speed scaling is
                    // 1.
                    yield return new WaitForSeconds(
                        Mathf.Max(
                            0f,
                            0.6f - 0.35f));
                    LandCoins(beat);
                }
                else
                {
                    ApplyPile(beat.PileAfter, animate: true);
                }
            }
            else
            {
                yield return new WaitForSeconds(context.Scaled(0.4f));
                if (!Up) yield break;

                // Re-fetch: the wait above yields, and the rig can be withdrawn across it.
                visual = context.Rigs.VisualOf(beat.CombatantId);
                if (visual != null)
                {
                    ground = new Vector3(
                        visual.transform.position.x,
                        0f,
                        visual.transform.position.z);

                    coinsFrom = Vector3.Lerp(
                        visual.transform.position,
                        visual.FloatingTextPosition,
                        0.3f);

                    float vanishFade = context.Scaled(0.25f);
                    GridCreaturePoof.Vanish(ground, 1f);
                    visual.SetDialogueOcclusionFaded(true, vanishFade);
                    visual.TweenShadowAlpha(0f, vanishFade);
                }

                if (pileGrows)
                {
                    SendCoins(coinsFrom, beat.GoldToPile);

                    // Matches the 0.6 s coin flight in SendCoins so the pile updates as the coins
                    // land; it is unscaled, like the flight.
                    yield return new WaitForSeconds(0.6f);
                    if (!Up) yield break;

                    LandCoins(beat);
                }
                else
                {
                    ApplyPile(beat.PileAfter, animate: true);
                    yield return new WaitForSeconds(context.Scaled(0.25f));
                    if (!Up) yield break;
                }

                // Removed only after the vanish fade and pile beat above.
                context.Rigs.Despawn(beat.CombatantId);
            }

            yield return new WaitForSeconds(context.Scaled(0.3f));
        }

        /// <summary>A ghost revives: a light column, a pool, sparkles and rising stars, then the rig swaps back and hops.</summary>
        public IEnumerator PlayRevive(string combatantId)
        {
            // Without a stage only the cues play; the ghost check comes after, so the sound plays
            // even for a combatant who is no longer a ghost.
            if (!Up)
            {
                context.PlayCues(VoteCombatStageCues.ForRevive());
                yield break;
            }

            // Reviving something that is not a ghost would play the column over a living rig, so
            // nothing is staged.
            if (!context.Registry.IsGhost(combatantId)) yield break;

            var visual = context.Rigs.VisualOf(combatantId);
            var ground = visual != null ? visual.transform.position : context.ArenaCenter;
            VfxRequested?.Invoke(HealVfxKey, ground);

            var flourish = VoteCombatArenaFlourish.NewRoot(context.StageRoot, "revive");
            // Effects sit on the arena floor height, not the rig's height, so the column and pool
            // start on the ground even for a lifted rig.
            var floor = new Vector3(ground.x, context.ArenaCenter.y, ground.z);
            VoteCombatArenaFlourish.LightColumn(flourish, floor, ReviveColumnWidth, ReviveColumnHeight, StageCamera);
            VoteCombatArenaLight.Pool(flourish, "Revive light", floor, RevivePoolSize.x, RevivePoolSize.y, RevivePoolColor);
            VoteCombatArenaFlourish.Sparkles(
                flourish,
                floor + Vector3.up * 0.12f,
                ReviveRisingStarAlpha,
                ReviveHopHeight,
                205f,
                335f,
                ReviveFootStars,
                ReviveSparkleSize * 0.8f,
                StageCamera,
                20260930,
                0.05f,
                0f,
                0.45f);
            VoteCombatArenaFlourish.SpiralUp(
                flourish,
                floor,
                2f,
                ReviveRisingStarAlpha,
                ReviveSparkles,
                ReviveSparkleSize,
                StageCamera,
                20260929,
                0.06f,
                0f,
                ReviveSparkleClearance);
            VoteCombatArenaFlourish.RisingStars(
                flourish,
                floor,
                ReviveRisingStars,
                0.35999998f,
                ReviveRisingSpan.x,
                ReviveRisingSpan.y,
                ReviveRisingStarSize,
                ReviveRisingStarAlpha,
                StageCamera,
                20261001,
                0.12f,
                0.09f);

            context.PlayCues(VoteCombatStageCues.ForRevive());

            yield return new WaitForSeconds(context.Scaled(0.4f));
            // The flourish root is cleared on every exit after it is made, so no light column is
            // left standing if the stage goes down mid-revive.
            if (!Up)
            {
                VoteCombatArenaFlourish.Clear(flourish);
                yield break;
            }

            // ReviveRose fires only when the form swap worked, whether or not the risen rig is
            // found afterwards.
            if (context.Rigs.SwapForm(combatantId, false, null))
            {
                var risen = context.Rigs.VisualOf(combatantId);
                if (risen != null)
                {
                    risen.PlayRevive();
                    Hop(risen.transform, ReviveHopHeight, ReviveHopSeconds, 0f);
                    VoteCombatHeart.Of(risen)?.PlayRevive();
                }

                ReviveRose?.Invoke(combatantId);
            }

            yield return new WaitForSeconds(context.Scaled(0.8f));
            VoteCombatArenaFlourish.Clear(flourish);
        }

        #endregion

        #region Flee
        /// <summary>The side runs: every live runner leaves their mark and runs out past the frame.</summary>
        public IEnumerator PlayFlee(CombatSide side, IReadOnlyList<string> runnerIds)
        {
            context.PlayCues(VoteCombatStageCues.ForFlee());
            if (!Up) yield break;

            var ids = LiveIds(runnerIds);
            context.Cut(VoteCombatShotPlanner.ForFlee(ids), 0f);

            float seconds = context.Scaled(1.2f);

            foreach (var id in ids)
            {
                var visual = context.Rigs.VisualOf(id);
                var mark = context.Registry.MarkOf(id);
                // Only rigs that are present, on a mark and standing run; the downed stay where
                // they fell.
                if (visual == null || mark == null || visual.IsInDownedPose) continue;

                // The 10 m flee offset is meant to carry the runner past the frame edge.
                var offset = VoteCombatArenaLayout.FleeOffset(
                    side,
                    mark.Value,
                    10f);
                var spot = context.ArenaCenter
                    + GridWorldLayout.CharacterVisualOffset
                    + new Vector3(offset.Item1, 0f, offset.Item2);
                visual.MoveTo(spot, seconds, StrikeRunSpeed, false);
            }

            // The flee waits out the scaled run time, then a further scaled 0.6 s so the frame
            // stays on the emptied side.
            yield return new WaitForSeconds(seconds);
            yield return new WaitForSeconds(context.Scaled(0.6f));
        }
        #endregion
        #region Endings

        /// <summary>A player victory gathers the winners, plays their victory reactions and celebrates; a loss frames the enemies.</summary>
        public IEnumerator PlayEndBeat(EncounterOutcome outcome)
        {
            var cues = VoteCombatStageCues.ForEnd(outcome);
            // With no stage or no outcome, only the sound plays.
            if (!Up || outcome == null) { context.PlayCues(cues); yield break; }

            switch (outcome.Result)
            {
                case CombatResult.Win:
                    var winners = StandingIds(CombatSide.Player);
                    GatherForVictory(winners);
                    foreach (var id in winners)
                    {
                        var visual = context.Rigs.VisualOf(id);
                        var responses = visual != null ? visual.Representation?.responseHandler : null;
                        if (responses == null)
                        {
                            continue;
                        }
                        // A rig with no victory reaction falls back to the cheer response.
                        if (!responses.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_COMBAT_VICTORY))
                        {
                            responses.ActivateResponse(CheerResponse);
                        }
                    }

                    // The fight is over: the winners shed their bars.
                    foreach (var id in winners)
                    {
                        // Bars are hidden only after the victory reactions start.
                        context.Rigs.ShowBar(id, false);
                    }

                    context.Cut(VoteCombatShotPlanner.ForEnd(winners, true), 0f);
                    Celebrate(winners);
                    break;

                case CombatResult.Loss:
                    context.Cut(VoteCombatShotPlanner.ForEnd(StandingIds(CombatSide.Enemy), false), 0f);
                    break;
            }

            context.PlayCues(cues);

            yield return new WaitForSeconds(context.Scaled(1.8f));
        }
        #endregion

        #region Staging
        /// <summary>
        /// Who steps out for this resolved play: the actor, the first live target on the other
        /// side as its partner, and at most one flanker from the remaining targets. Plays that
        /// keep the overview stage nobody.
        /// </summary>
        VoteCombatChoreographer.Staging StageCard(string actorId, IReadOnlyList<string> liveTargets, Func<bool> stillValid)
        {
            // Plays that the shot planner keeps on the overview stage nobody, so no one walks out
            // for them.
            if (VoteCombatShotPlanner.KeepsOverview(liveTargets.Count)) return Staging.Home;

            var lead = PlanStep(actorId, stillValid);
            // With no lead step (actor invalid, unseated, or already within 0.4 m of its spot) the
            // whole card plays from home, partner and flankers included.
            if (lead == null) return Staging.Home;

            var partnerId = DuelPartner(actorId, liveTargets);
            return Staged(lead, partnerId, liveTargets);
        }

        /// <summary>
        /// An enemy act refused: the enemy steps out with the first blocker as its partner,
        /// and at most one more blocker flanks them.
        /// </summary>
        VoteCombatChoreographer.Staging StageBlock(string enemyId, IReadOnlyList<string> liveBlockers)
        {
            if (VoteCombatShotPlanner.KeepsOverview(liveBlockers.Count)) return Staging.Home;

            // Blocks pass no validity check: a refused enemy act still stages even if its card
            // rule would no longer hold.
            var lead = PlanStep(enemyId, stillValid: null);
            if (lead == null) return Staging.Home;

            var partnerId = DuelPartner(enemyId, liveBlockers);
            return Staged(lead, partnerId, liveBlockers);
        }

        VoteCombatChoreographer.Staging Staged(
            VoteCombatChoreographer.StrikeStep lead,
            string partnerId,
            IReadOnlyList<string> others)
        {
            var steps = new List<VoteCombatChoreographer.StrikeStep> { lead };
            var partner = partnerId != null ? PlanStep(partnerId, stillValid: null) : null;
            if (partner != null)
            {
                steps.Add(partner);

                // Others on the partner's side flank behind the partner, up to MaxFlankers.
                int rank = 0;
                foreach (var id in others ?? Array.Empty<string>())
                {
                    // Lead and partner are in the others list too and must not be staged twice.
                    if (id == lead.CombatantId || id == partnerId) continue;
                    if (rank >= MaxFlankers) break;
                    var flank = PlanFlankStep(id, partner, rank + 1);
                    if (flank != null)
                    {
                        steps.Add(flank);
                        rank++;
                    }
                }
            }

            return new Staging(steps);
        }

        /// <summary>The one other combatant who squares off against the actor, if there is one.</summary>
        string DuelPartner(string actorId, IReadOnlyList<string> liveTargets)
        {
            var actor = context.Registry.CombatantOf(actorId);
            // The partner must be on the other side from the actor and on its feet; allies in the
            // target list are passed over.
            if (actor == null
                || liveTargets == null
                || liveTargets.Count == 0
                || VoteCombatShotPlanner.KeepsOverview(liveTargets.Count))
            {
                return null;
            }

            foreach (var id in liveTargets)
            {
                if (id == actorId) continue;
                var other = context.Registry.CombatantOf(id);
                if (other != null
                    && other.Side != actor.Side
                    && ActorRig(id) != null)
                {
                    return id;
                }
            }

            return null;
        }

        /// <summary>A combatant's walk from its seat to its side's strike spot, or null when it need not or cannot move.</summary>
        VoteCombatChoreographer.StrikeStep PlanStep(string combatantId, Func<bool> stillValid)
        {
            if (stillValid != null && !stillValid()) return null;

            var visual = ActorRig(combatantId);
            var combatant = context.Registry.CombatantOf(combatantId);
            var seat = context.Registry.MarkOf(combatantId);
            if (visual == null || combatant == null || seat == null) return null;

            bool wide = context.IsWideBody(combatantId);
            var offset = VoteCombatArenaLayout.StrikeOffset(combatant.Side, wide, context.LinesFrontZ);
            var home = context.SeatToWorld(seat.Value);
            var spot = context.OffsetToWorld(offset);
            // Distance is measured on the ground plane so walk time is paced only by floor
            // distance.
            float distance = Vector3.Distance(
                new Vector3(home.x, 0f, home.z),
                new Vector3(spot.x, 0f, spot.z));
            // A combatant within 0.4 m of its strike spot on the ground plane is not moved; with
            // distance measured flat, height differences do not count.
            if (distance < 0.4f) return null;

            return new VoteCombatChoreographer.StrikeStep(
                combatantId,
                context.Registry.EpochOf(combatantId),
                home,
                spot,
                offset,
                seconds: context.Scaled(VoteCombatStagePacing.AdvanceSecondsFor(distance)));
        }

        /// <summary>
        /// The lead and partner face each other; every flanker faces the lead.
        /// </summary>
        void FaceTheDuel(VoteCombatChoreographer.Staging staging, string leadId)
        {
            // With fewer than two steps there is no duel to face.
            if (staging.Steps.Count < 2) return;
            var lead = ActorRig(leadId);
            // Index 1 is always the partner, because Staged adds the lead then the partner before
            // any flanker.
            var partner = ActorRig(staging.Steps[1].CombatantId);
            if (lead == null || partner == null) return;

            partner.SetFacingDirectionTowardsTargetPosition(lead.transform.position);
            lead.SetFacingDirectionTowardsTargetPosition(partner.transform.position);
            for (int i = 2; i < staging.Steps.Count; i++)
            {
                var flank = ActorRig(staging.Steps[i].CombatantId);
                if (flank != null) flank.SetFacingDirectionTowardsTargetPosition(lead.transform.position);
            }
        }

        VoteCombatChoreographer.StrikeStep PlanFlankStep(
            string combatantId,
            VoteCombatChoreographer.StrikeStep partner,
            int rank)
        {
            var visual = ActorRig(combatantId);
            var combatant = context.Registry.CombatantOf(combatantId);
            var partnerCombatant = context.Registry.CombatantOf(partner.CombatantId);
            var seat = context.Registry.MarkOf(combatantId);
            if (visual == null
                || combatant == null
                || partnerCombatant == null
                || seat == null
                || combatant.Side != partnerCombatant.Side)
            {
                return null;
            }

            var wide = context.IsWideBody(combatantId) || context.IsWideBody(partner.CombatantId);
            float sideSign = VoteCombatArenaLayout.SideSign(combatant.Side);
            // Worked example: rank 1 with a wide body gives 1.9 × 1 + 0.55 = 2.45 m across and
            // 0.55 m back from the partner's offset.
            float across = FlankAcross * rank + (wide ? WideFlankExtra : 0f);
            var offset = (
                partner.Offset.Item1 + sideSign * across,
                partner.Offset.Item2 + FlankBack * rank);

            var home = context.SeatToWorld(seat.Value);
            var spot = context.OffsetToWorld(offset);
            float distance = Vector3.Distance(
                new Vector3(home.x, 0f, home.z),
                new Vector3(spot.x, 0f, spot.z));
            if (distance < 0.4f) return null;

            return new VoteCombatChoreographer.StrikeStep(
                combatantId,
                context.Registry.EpochOf(combatantId),
                home,
                spot,
                offset,
                seconds: context.Scaled(VoteCombatStagePacing.AdvanceSecondsFor(distance)));
        }

        IEnumerator ReturnHome(VoteCombatChoreographer.Staging staging)
        {
            yield return StepAll(staging.Steps, toSpot: false);
            if (!Up) yield break;

            foreach (var step in staging.Steps)
            {
                // A combatant that changed epoch since planning is someone else now, so its home
                // is not forced on it.
                if (context.Registry.EpochOf(step.CombatantId) != step.Epoch) continue;
                var visual = context.Rigs.VisualOf(step.CombatantId);
                // Downed rigs do not walk; after the others return they are snapped to their seat
                // so they don't stay on the strike spot.
                if (visual != null && visual.IsInDownedPose)
                {
                    visual.SetWorldPosition(step.Home);
                }
            }
        }

        IEnumerator StepAll(IReadOnlyList<VoteCombatChoreographer.StrikeStep> steps, bool toSpot)
        {
            if (steps == null || steps.Count == 0 || !Up) yield break;

            var limit = 0f;
            foreach (var step in steps)
            {
                var visual = MovableRig(step);
                if (visual == null) continue;
                visual.MoveTo(toSpot ? step.Spot : step.Home, step.Seconds, StrikeRunSpeed, true);
                // The wait limit is the slowest step plus 0.5 s of slack, so a rig that never
                // reports stopping cannot hold the beat forever.
                limit = Mathf.Max(limit, step.Seconds + 0.5f);
            }

            var elapsed = 0f;
            // Stops early once no step rig is moving; the first check comes after one frame so
            // MoveTo has started.
            while (elapsed < limit)
            {
                yield return null;
                elapsed += Time.deltaTime;
                if (!Up) yield break;

                bool anyMoving = false;
                foreach (var step in steps)
                {
                    var visual = MovableRig(step);
                    if (visual != null && visual.IsMoving) anyMoving = true;
                }

                if (!anyMoving) break;
            }

            foreach (var step in steps)
            {
                var visual = MovableRig(step);
                var destination = toSpot ? step.Spot : step.Home;
                if (visual == null) continue;

                // 0.0025 is 0.05 m squared: rigs farther than 5 cm from their destination are
                // snapped there, so a cut-short walk still ends on the mark.
                if ((visual.transform.position - destination).sqrMagnitude > 0.0025f)
                {
                    visual.SetWorldPosition(destination);
                }
            }
        }

        /// <summary>
        /// The rig this step still owns, or null when there is nothing left to move: its
        /// combatant changed epoch or is downed.
        /// </summary>
        GridCharacterVisual MovableRig(VoteCombatChoreographer.StrikeStep step)
        {
            // An epoch change means the combatant was replaced or revived since planning, so this
            // step no longer owns its rig.
            if (context.Registry.EpochOf(step.CombatantId) != step.Epoch) return null;
            var visual = context.Rigs.VisualOf(step.CombatantId);
            return visual != null && !visual.IsInDownedPose ? visual : null;
        }

        /// <summary>
        /// The rig a beat may play on right now: present, not a ghost, and on its feet.
        /// Re-checked after each yield. Null means there is no one left to perform the beat.
        /// </summary>
        GridCharacterVisual ActorRig(string actorId)
        {
            // Ghosts are rejected before looking up the rig, so a ghost form never performs.
            if (context.Registry.IsGhost(actorId)) return null;
            var visual = context.Rigs.VisualOf(actorId);
            return visual != null && !visual.IsInDownedPose ? visual : null;
        }

        List<string> LiveIds(IReadOnlyList<string> ids)
        {
            var live = new List<string>();
            if (ids == null) return live;
            foreach (var id in ids)
            {
                // Live means having a rig now; ghosts count as live here, unlike in ActorRig.
                if (context.Rigs.VisualOf(id) != null) live.Add(id);
            }
            return live;
        }
        #endregion

        #region Ending formations
        /// <summary>Places the winners in an arc around the loot pile, ordered left to right, and turns them.</summary>
        int GatherForVictory(IReadOnlyList<string> winners)
        {
            if (winners == null || winners.Count == 0) return 0;

            var ready = new List<GridCharacterVisual>();
            foreach (var id in winners)
            {
                var visual = context.Rigs.VisualOf(id);
                if (visual != null) ready.Add(visual);
            }

            // Rigs and arc slots are both sorted left to right and paired by index, so nobody
            // crosses paths on the way to the arc.
            ready.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            var wide = context.Loot != null
                ? context.Loot.FootprintWidth * 0.5f
                : 0.8f;

            var offsets = new List<(float, float)>(VoteCombatArenaLayout.VictoryArc(
                ready.Count,
                context.HeapOffset.Item2,
                wide));
            offsets.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            // The innermost pair faces inward; everyone else faces outward.
            float victoryInnerX = float.MaxValue;
            foreach (var slot in offsets)
            {
                victoryInnerX = Mathf.Min(victoryInnerX, Mathf.Abs(slot.Item1));
            }

            for (int i = 0; i < ready.Count; i++)
            {
                var spot = context.OffsetToWorld(offsets[i]);
                ready[i].SetWorldPosition(spot);
                var innerPair = Mathf.Abs(offsets[i].Item1) <= victoryInnerX + 0.05f;
                // A slot right of center (x > 0.01) has inner sign −1 and faces left toward the
                // middle; the rest face right.
                float innerSign = offsets[i].Item1 > 0.01f ? -1f : 1f;
                float readSign = innerPair ? innerSign : -innerSign;
                ready[i].SetFacingDirectionTowardsTargetPosition(spot + Vector3.right * readSign);
            }
            return ready.Count;
        }

        List<string> StandingIds(CombatSide side)
        {
            var ids = new List<string>();
            foreach (var id in context.Registry.Ids)
            {
                var combatant = context.Registry.CombatantOf(id);
                if (combatant == null || combatant.Side != side || context.Registry.IsGhost(id)) continue;
                var visual = context.Rigs.VisualOf(id);
                if (visual != null && !visual.IsInDownedPose)
                {
                    ids.Add(id);
                }
            }

            // Fixed order, so the ending is the same between runs.
            ids.Sort(string.CompareOrdinal);
            return ids;
        }
        #endregion

        #region Action staging
        /// <summary>The point aimed at: the first live target's action target position, else its position, else the arena center.</summary>
        Vector3 AimPoint(CardPlayRequest request)
        {
            // Only the first target with a rig sets the aim; later targets are not considered.
            foreach (var id in request.TargetIds)
            {
                var visual = context.Rigs.VisualOf(id);
                if (visual == null) continue;

                return visual.Representation != null
                    ? visual.Representation.ActionTargetPosition
                    : visual.transform.position;
            }
            return context.ArenaCenter;
        }

        /// <summary>
        /// The actor's choreography for this impact, resolved from the card picks, the card's
        /// action and kind, and what the actor's choreography map supports.
        /// </summary>
        static VoteCombatChoreographyChoice ChooseChoreography(CardPlayRequest request, GridCharacterVisual actor)
        {
            var representation = actor != null ? actor.Representation : null;
            var map = representation != null ? representation.actionChoreographyMap : null;
            var handler = representation != null ? representation.responseHandler : null;
            var picks = VoteCardChoreographyPicksFile.Picks;
            // A null actor means no per-actor pick, and a null map means no support check is
            // passed, leaving the resolver to fall back.
            return VoteCombatChoreographyResolver.Resolve(
                actor != null
                    ? picks.Get(request.CardDefId, actor.CharacterId.ToString())
                    : null,
                picks.CardDefault(request.CardDefId),
                request.CardActionId,
                request.Kind,
                map != null ? id => map.HasChoreographyFor(id, handler) : (Func<string, bool>)null);
        }

        /// <summary>A default response strike: the response, the default pre-impact delay, the impact, the default post-impact delay.</summary>
        IEnumerator PlayDefaultResponse(
            GridCharacterVisual actor,
            string response,
            ImpactGate gate,
            CardPlayRequest request)
        {
            // Fixed map delays frame the impact because a bare response has no impact frame of its
            // own.
            actor.Representation?.responseHandler?.ActivateResponse(response, BuildTargets(request));
            yield return new WaitForSeconds(ActionChoreographyMap.DEFAULT_PRE_IMPACT_DELAY);
            yield return gate.Run();
            yield return new WaitForSeconds(ActionChoreographyMap.DEFAULT_POST_IMPACT_DELAY);
        }

        /// <summary>The aim point, and every target's representation for multi-target actions.</summary>
        ActionTargetData BuildTargets(CardPlayRequest request)
        {
            var reps = new List<CharacterRepresentation>();
            foreach (var id in request.TargetIds)
            {
                var visual = context.Rigs.VisualOf(id);
                if (visual != null && visual.Representation != null) reps.Add(visual.Representation);
            }

            return new ActionTargetData(AimPoint(request), reps, null);
        }

        void FaceOtherLine(string combatantId)
        {
            var visual = context.Rigs.VisualOf(combatantId);
            var combatant = context.Registry.CombatantOf(combatantId);
            if (visual == null || combatant == null || visual.IsInDownedPose) return;

            var lookAlong = combatant.Side == CombatSide.Enemy ? Vector3.left : Vector3.right;
            visual.SetFacingDirectionTowardsTargetPosition(visual.transform.position + lookAlong);
        }
        #endregion

        #region Loot
        /// <summary>The coin count for a sum of gold: grows with the sum, clamped.</summary>
        public static int CoinsFor(int gold) => Mathf.Clamp(
            5 + Math.Max(0, gold) / 3,
            5,
            10);

        /// <summary>
        /// A loot grab's coins fly from the pile to the combatant; the gold float is held until they land.
        /// </summary>
        public void ShowLootGrab(string combatantId, int gold)
        {
            if (gold <= 0 || !Up) return;

            var visual = context.Rigs.VisualOf(combatantId);
            var loot = context.Loot;
            if (visual == null || loot == null) return;

            // The same 0.6 s is used for the coin flight and the float hold, so the float is held
            // from now until the flight lands plus GoldFloatHoldSlackSeconds.
            float flightSeconds = 0.6f;
            var flight = loot.TakeCoins(
                PocketOf(visual),
                CoinsFor(gold),
                flightSeconds,
                () => LandLootGrab(combatantId));
            // A null flight means the loot view started none, so no float hold is set and no
            // landing callback will come.
            if (flight == null) return;

            // Hold the float until the coins are in.
            context.GoldFloats.Hold(
                combatantId,
                context.Clock.Invoke() + flightSeconds + GoldFloatHoldSlackSeconds);
            NoCastShadows(flight);
            CoinsInFlight?.Invoke(flight);
        }

        static void NoCastShadows(GameObject flight)
        {
            if (flight == null) return;
            foreach (var renderer in flight.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>Where a combatant carries a grab: partway up toward its floating text.</summary>
        public static Vector3 PocketOf(GridCharacterVisual visual) => Vector3.Lerp(
            visual.transform.position,
            visual.FloatingTextPosition,
            0.55f);

        void LandLootGrab(string combatantId)
        {
            // Release runs even when the stage is down, so held floats are never left stuck.
            var releasedIds = context.GoldFloats.Release(combatantId);
            if (!Up) return;

            var visual = context.Rigs.VisualOf(combatantId);
            if (visual == null) return;

            // Cheer itself skips rigs that are downed or moving.
            Cheer(visual);

            foreach (var id in releasedIds)
            {
                VoteCombatStageFloats.ShowAt(
                    VoteCombatStageFloats.AnchorOver(visual),
                    id,
                    StageFloatStyle.Gold,
                    context.FloatScale,
                    VoteCombatStageFloats.CameraOf(context),
                    VoteCombatStageFloats.BesideOwner(visual, StageFloatStyle.Gold));
            }
        }
        #endregion

        #region Beat helpers
        /// <summary>
        /// The actor comes first, then targets and cheerers without duplicates or empty ids;
        /// everyone in this list stays visible.
        /// </summary>
        static List<string> InTheCard(string actorId, IReadOnlyList<string> liveTargets, IReadOnlyList<string> cheeringVoterIds)
        {
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(actorId)) ids.Add(actorId);
            foreach (var source in new[] { liveTargets, cheeringVoterIds })
            {
                if (source == null) continue;
                foreach (var id in source)
                {
                    if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) ids.Add(id);
                }
            }
            return ids;
        }

        static IEnumerator Tail(Func<IEnumerator> afterImpact)
        {
            var tail = afterImpact?.Invoke();
            if (tail != null) yield return tail;
        }

        /// <summary>Fades out everyone but the kept ids, waiting only when someone actually faded.</summary>
        IEnumerator FadeOutAudience(IReadOnlyCollection<string> keep)
        {
            float seconds = context.Scaled(0.3f);
            context.FadeOutAudience(keep, seconds);

            // Only waits when the fade touched someone, so a card with no bystanders loses no
            // time.
            if (context.FadedIds.Count > 0)
            {
                yield return new WaitForSeconds(seconds);
            }
        }

        IEnumerator FadeInAudience()
        {
            // Nobody faded means nobody returns.
            if (!Up || context.FadedIds.Count == 0) yield break;

            float seconds = context.Scaled(1f);
            context.FadeInAudience(seconds);
            yield return new WaitForSeconds(seconds);
        }

        /// <summary>
        /// One cheer: a quick hop in place and the cheer response, falling back to the victory
        /// response. Skips rigs that are downed or moving.
        /// </summary>
        static void Cheer(GridCharacterVisual visual)
        {
            if (visual == null || visual.IsInDownedPose || visual.IsMoving) return;

            // Killing the previous cheer keeps repeated cheers from stacking.
            var body = visual.transform;
            // Completing the old cheer before starting a new one snaps the body back to its
            // resting height rather than jumping from mid-air.
            DOTween.Kill(body, CheerTweenId, true);
            // The jump lands where it starts, so the rig hops in place; SetLink ends the tween
            // with the rig.
            body.DOJump(
                    body.position,
                    0.15f,
                    1,
                    0.35f)
                .SetId(CheerTweenId)
                .SetLink(body.gameObject);

            var responses = visual.Representation?.responseHandler;
            if (responses != null
                && !responses.ActivateResponse(CheerResponse, 0.4f))
            {
                responses.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_COMBAT_VICTORY, 0.4f);
            }
        }

        /// <summary>
        /// Raises a shield effect on a blocker, oriented against the attacker.
        /// </summary>
        void RaiseShield(GridCharacterVisual blocker, Vector3 attacker)
        {
            VfxRequested?.Invoke(ShieldVfxKey, blocker.FloatingTextPosition);
            var spawned = VoteCombatHudFx.RaiseShield(blocker, attacker.x, VoteCombatStageFloats.CameraOf(context));
            if (spawned != null) VfxSpawned?.Invoke(ShieldVfxKey, spawned);
        }

        void SpawnVfx(string key, Vector3 position, Transform follow)
        {
            VfxRequested?.Invoke(key, position);

            var spawner = VfxSpawner.Instance;
            var spawned = spawner != null
                ? spawner.SpawnAt(key, position, follow)
                : null;
            if (spawned != null) VfxSpawned?.Invoke(key, spawned);
        }
        #endregion

        #region Shared helpers
        void SendCoins(Vector3 from, int gold)
        {
            var flight = context.Loot?.SendCoins(
                from,
                CoinsFor(gold),
                0.6f);
            NoCastShadows(flight);
            if (flight != null) CoinsInFlight?.Invoke(flight);
        }

        void LandCoins(DeathBeat beat)
        {
            SpawnVfx(CoinLandVfxKey, context.PileWorldPosition, null);
            ApplyPile(beat.PileAfter, animate: true);
            context.PlayCue(VoteCombatSfxCue.LootTinkle);

            if (!string.IsNullOrEmpty(beat.GoldFloatText))
            {
                // Anchored above the banner's top.
                float pileHeight = context.Loot != null
                    ? context.Loot.BannerTopHeight + 0.35f
                    : 0.8f;
                VoteCombatStageFloats.ShowAt(
                    context.HeapGround + Vector3.up * pileHeight,
                    beat.GoldFloatText,
                    StageFloatStyle.Gold,
                    context.FloatScale,
                    VoteCombatStageFloats.CameraOf(context));
            }
        }

        void ApplyPile(Syretec.VoteCombat.Core.LootPileSnapshot pile, bool animate)
        {
            // A null snapshot leaves both the shown pile and the loot view as they are.
            if (pile == null) return;
            context.ShownPile = pile;
            context.Loot?.Apply(pile, animate);
        }

        Camera StageCamera()
        {
            return context.Camera != null ? context.Camera.Camera : null;
        }

        void Celebrate(IReadOnlyList<string> winners)
        {
            var visuals = new List<GridCharacterVisual>();
            foreach (var id in winners)
            {
                var visual = context.Rigs.VisualOf(id);
                if (visual == null) continue;

                Hop(visual.transform, VictoryHopHeight, 0.34f, visuals.Count
                      * VictoryHopStagger);
                visuals.Add(visual);
            }

            if (visuals.Count == 0) return;

            var burst = VoteCombatArenaFlourish.NewRoot(context.StageRoot, "victory");
            // Sparkles are split across winners, at least 2 each: 12 sparkles over 5 winners gives
            // ceil(2.4) = 3 each.
            int count = Mathf.Max(
                2,
                Mathf.CeilToInt(VictorySparkles / (float)visuals.Count));
            for (int i = 0; i < visuals.Count; i++)
            {
                var visual = visuals[i];
                var heightHint = visual.transform.position.y + 1.45f;
                if (VoteCombatOverheadLift.TryMeasureArtTop(visual.Representation, out var artTop))
                {
                    // The measured art top is used but never below 0.9 m above the feet, so short
                    // or flat art still gets sparkles overhead.
                    heightHint = Mathf.Max(visual.transform.position.y + 0.9f, artTop);
                }

                var anchor = new Vector3(
                    visual.transform.position.x,
                    heightHint + ReviveRisingStarSize,
                    visual.transform.position.z);
                VoteCombatArenaFlourish.Sparkles(
                    burst,
                    anchor,
                    0.4f,
                    VictoryHopHeight,
                    125f,
                    55f,
                    count,
                    VictorySparkleSize * 0.8f,
                    StageCamera,
                    20260929 + i,
                    0.04f,
                    i * VictoryHopStagger,
                    VictoryHopHeight);
            }
        }

        static void Hop(Transform body, float height, float seconds, float delay)
        {
            if (body == null) return;

            body.DOJump(body.position, height, 1, seconds)
                .SetDelay(delay)
                .SetEase(Ease.Linear)
                .SetLink(body.gameObject);
        }

        static bool Contains(IReadOnlyList<VoteCombatSfxCue> cues, VoteCombatSfxCue cue)
        {
            foreach (var candidate in cues)
            {
                if (candidate == cue) return true;
            }
            return false;
        }
        #endregion

        #region Nested types
        /// <summary>
        /// A planned walk for one combatant, tied to the epoch it had when planned; Home is the
        /// seat and Spot the strike position, both in world space.
        /// </summary>
        sealed class StrikeStep
        {
            public StrikeStep(string combatantId, int epoch, Vector3 home, Vector3 spot, (float, float) offset, float seconds)
            {
                CombatantId = combatantId;
                Epoch = epoch;
                Home = home;
                Spot = spot;
                Offset = offset;
                Seconds = seconds;
            }

            public string CombatantId { get; }
            public int Epoch { get; }
            public Vector3 Home { get; }
            public Vector3 Spot { get; }
            public (float, float) Offset { get; }
            public float Seconds { get; }
        }

        sealed class Staging
        {
            public Staging(List<VoteCombatChoreographer.StrikeStep> steps)
            {
                // A null list becomes empty, so callers can always iterate Steps.
                Steps = steps ?? new List<VoteCombatChoreographer.StrikeStep>();
            }

            public List<VoteCombatChoreographer.StrikeStep> Steps { get; }

            /// <summary>Nobody steps out.</summary>
            public static readonly VoteCombatChoreographer.Staging Home = new VoteCombatChoreographer.Staging(null);
        }

        /// <summary>Runs the impact at most once, and only while its guard passes.</summary>
        sealed class ImpactGate
        {
            readonly VoteCombatChoreographer owner;
            readonly VoteCombatImpactGuard guard;
            readonly Func<IEnumerator> impact;
            bool consumed;

            public ImpactGate(VoteCombatChoreographer owner, VoteCombatImpactGuard guard, Func<IEnumerator> impact)
            {
                this.owner = owner;
                this.guard = guard;
                this.impact = impact;
            }

            /// <summary>
            /// Runs at most once per gate: consumed is set before the guard is checked, so a
            /// dropped impact is never retried by a later caller on the same gate. A null impact
            /// leaves consumed false, so a later call still sees nothing to run.
            /// </summary>
            public IEnumerator Run()
            {
                if (consumed || impact == null) yield break;
                consumed = true;

                if (!guard.Passes())
                {
                    // Records why the impact was dropped, and clears the reason when one runs, so
                    // it only describes the latest gate that ran.
                    owner.LastImpactDropReason = guard.LastFailure;
                    Debug.Log("[VoteCombatStage] impact dropped: " + guard.LastFailure);
                    yield break;
                }

                owner.LastImpactDropReason = null;
                var routine = impact();
                if (routine != null) yield return routine;
            }
        }
        #endregion
    }
}
